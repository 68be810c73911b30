/*
 * Adds a host-scheduled acid rain hazard to the scene named 2Venus. Scene loads and a
 * once-a-second poll from a TimeOfDay.Update postfix attach a rain controller, plus a detail
 * controller when a revision child exists. The host draws shower times from a map-seeded random
 * and resends them to clients by named message; each peer then shows the warning, rain and steam,
 * and damages its own player when no roof is overhead.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Melmetec.MoonLighting;

namespace ZenreVel;

[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("ralsavo.venus.acidrain", "ZenreVel Acid Rain", "0.3.2")]
public class VenusPlugin : BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource? Log;
    static float nextPoll;

    void Awake()
    {
        Log = Logger;
        new Harmony("ralsavo.venus.acidrain").PatchAll(typeof(VenusPlugin).Assembly);
        SceneManager.sceneLoaded += SceneLoaded;
        Logger.LogInfo("Venus acid rain ready; scene-load and game-clock attachment enabled.");
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= SceneLoaded;
    }

    static void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "2Venus")
            Attach(scene);
    }

    internal static void PollScene()
    {
        if (Time.unscaledTime < nextPoll)
            return;
        nextPoll = Time.unscaledTime + 1f;
        var scene = SceneManager.GetSceneByName("2Venus");
        if (scene.IsValid() && scene.isLoaded)
            Attach(scene);
    }

    /// <summary>
    /// Reached from scene load and polling alike, so the component checks stop duplicates; the rain
    /// controller's Start needs the droplets child matched here.
    /// </summary>
    internal static void Attach(Scene scene)
    {
        var root = scene.GetRootGameObjects()
            .SelectMany(g => g.GetComponentsInChildren<Transform>(true))
            .FirstOrDefault(t => t.name == "ZenreVel_Exterior" && t.Find("Venus acid droplets") != null)?.gameObject;
        if (root != null && root.GetComponent<VenusRainController>() == null)
        {
            root.AddComponent<VenusRainController>();
            if (Log != null) Log.LogInfo("Venus acid rain attached; host-scheduled showers with five-second warnings, roof-aware damage."); else Debug.Log("Venus acid rain attached; host-scheduled showers with five-second warnings, roof-aware damage.");
        }
        if (root != null && root.transform.Find("Venus revision v3") != null && root.GetComponent<VenusDetailController>() == null) root.AddComponent<VenusDetailController>();
    }
}

[HarmonyPatch(typeof(TimeOfDay), "Update")]
static class VenusSceneTick
{
    static void Postfix()
    {
        VenusPlugin.PollScene();
    }
}

public static class AcidRules
{
    /// <summary>
    /// All in seconds of network server time: showers last 5 to 15, the warning leads the start by
    /// 5, and broadcasts and damage repeat every 0.5.
    /// </summary>
    public const double MinDuration = 5, MaxDuration = 15, WarningLead = 5, Tick = .5;
    public static int SolidMask => LayerMask.NameToLayer("ScanNode") is var layer && layer >= 0 ? ~(1 << layer) : ~0;

    /// <summary>
    /// Gap from 30 to just under 60 seconds; Duration gives 5 to just under 15.
    /// </summary>
    public static double Interval(System.Random rng) => 30 + rng.NextDouble() * 30;
    public static double Duration(System.Random rng) => 5 + rng.NextDouble() * 10;
    /// <summary>
    /// Takes the cleared state of two negative ends, or a 5 to 15 second span: 100 to 112 passes,
    /// 100 to 121 fails.
    /// </summary>
    public static bool ValidDuration(double start, double end) => (start < 0 && end < 0) || (end - start >= MinDuration && end - start <= MaxDuration);
    /// <summary>
    /// Half-open window: true from start up to but not including end, and never while start is
    /// negative.
    /// </summary>
    public static bool Active(double now, double start, double end) => start >= 0 && now >= start && now < end;
    /// <summary>
    /// Scans 300 units up, skipping any player and the ignored player's own hierarchy; a hit is
    /// roof if it faces down or lies over 0.25 above the head.
    /// </summary>
    public static bool RoofAbove(Vector3 head, Transform? ignoredPlayer = null)
    {
        foreach (var hit in Physics.RaycastAll(head, Vector3.up, 300f, SolidMask, QueryTriggerInteraction.Ignore))
            if ((ignoredPlayer == null || !hit.transform.IsChildOf(ignoredPlayer)) &&
                hit.collider.GetComponentInParent<PlayerControllerB>() == null &&
                (hit.normal.y < -.15f || hit.point.y > head.y + .25f))
                return true;
        return false;
    }
}

public class VenusRainController : MonoBehaviour
{
    const string Message = "ZenreVel.AcidRain.v2";
    NetworkManager? network;
    System.Random? rng;
    double nextEvent, nextBroadcast;
    double start = -1, end = -1;
    /// <summary>
    /// eventId goes up once per shower; warnedId is the last one the horn played for, so each
    /// shower warns once.
    /// </summary>
    int eventId, warnedId = -1;
    bool dayActive, raining;
    double nextDamage;
    float nextSteam;
    ParticleSystem? rain, steam;
    Fog? fog;
    ExteriorLightingGate? exteriorLighting;
    bool pendingWarning;
    AudioSource? sizzle;
    AudioClip? sizzleClip;

    void Start()
    {
        // The droplet and sizzling children are required and throw here if absent; the haze and
        // atmosphere volumes are optional.
        rain = transform.Find("Venus acid droplets").GetComponent<ParticleSystem>();
        steam = transform.Find("Venus ground sizzling").GetComponent<ParticleSystem>();
        var haze = transform.Find("Venus exterior haze")?.GetComponent<Volume>();
        var atmosphere = transform.Find("Venus exterior atmosphere")?.GetComponent<Volume>();
        if (haze != null && haze.sharedProfile != null) haze.sharedProfile.TryGet(out fog);
        exteriorLighting = new ExteriorLightingGate(atmosphere, haze);
        sizzle = gameObject.AddComponent<AudioSource>();
        sizzle.loop = true; sizzle.playOnAwake = false; sizzle.volume = .1f; sizzle.spatialBlend = 0;
        // Two seconds of mono noise, 44100 samples at 22050 Hz: each sample keeps 82 percent of
        // the last and adds a step in [-0.18, 0.18), and the fixed seed repeats the clip.
        var values = new float[44100]; var noise = new System.Random(202602); float last = 0;
        for (int i = 0; i < values.Length; i++) { last = last * .82f + (float)noise.NextDouble() * .18f * 2 - .18f; values[i] = last; }
        sizzleClip = AudioClip.Create("Venus acid sizzling", values.Length, 1, 22050, false); sizzleClip.SetData(values, 0); sizzle.clip = sizzleClip;
    }

    /// <summary>
    /// Re-registers whenever NetworkManager.Singleton changes, dropping the handler from the old
    /// manager first; does nothing until a manager with messaging exists.
    /// </summary>
    void BindNetwork()
    {
        var current = NetworkManager.Singleton;
        if (network == current || current == null || current.CustomMessagingManager == null) return;
        if (network != null && network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
        network = current;
        network.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
    }

    /// <summary>
    /// Only clients take schedules and only from the server; reads must match Broadcast's order of
    /// int, double, double, and spans failing ValidDuration are dropped.
    /// </summary>
    void Receive(ulong sender, FastBufferReader reader)
    {
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out int id); reader.ReadValueSafe(out double s); reader.ReadValueSafe(out double e);
        if (!AcidRules.ValidDuration(s, e)) return;
        eventId = id; start = s; end = e;
    }

    void Broadcast()
    {
        using var writer = new FastBufferWriter(sizeof(int) + sizeof(double) * 2, Allocator.Temp);
        writer.WriteValueSafe(eventId); writer.WriteValueSafe(start); writer.WriteValueSafe(end);
        foreach (var client in network!.ConnectedClientsIds)
            if (client != NetworkManager.ServerClientId) network.CustomMessagingManager.SendNamedMessage(Message, client, writer);
    }

    void Update()
    {
        BindNetwork();
        var round = StartOfRound.Instance;
        var local = round?.localPlayerController;
        exteriorLighting?.Update(local!);
        if (network == null || !network.IsListening || round == null) return;
        double time = network.ServerTime.Time;
        bool landedDay = round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving && gameObject.scene.isLoaded;
        // Leaving the landed state clears the schedule and stops rain, so the next landing starts
        // a fresh sequence.
        if (!landedDay) { if (dayActive) { end = start = -1; eventId = 0; warnedId = -1; pendingWarning = false; } dayActive = false; SetRain(false); return; }
        if (!dayActive)
        {
            dayActive = true;
            // The first warning is 5 seconds ahead of the first shower: an interval of 40 at time
            // 0 warns at 35, rain at 40.
            if (network.IsServer) { rng = new System.Random(round.randomMapSeed ^ 220026); nextEvent = time + AcidRules.Interval(rng) - AcidRules.WarningLead; VenusPlugin.Log!.LogInfo($"Venus landed: first acid shower in {nextEvent + AcidRules.WarningLead - time:F1} seconds."); }
        }
        if (network.IsServer)
        {
            // At time 100, duration 8 and interval 45 give rain from 105 to 113 and the next
            // warning at 145, at least 10 seconds after rain ends; nextBroadcast 0 sends it at
            // once.
            if (time >= nextEvent) { start = time + AcidRules.WarningLead; end = start + AcidRules.Duration(rng!); eventId++; nextEvent = start + AcidRules.Interval(rng!) - AcidRules.WarningLead; nextBroadcast = 0; VenusPlugin.Log!.LogInfo($"ACID RAIN event {eventId}: warning now; rain in five seconds for {end - start:F1} seconds."); }
            if (time >= nextBroadcast) { Broadcast(); nextBroadcast = time + AcidRules.Tick; }
        }
        var viewer = local!;
        bool localVisible = viewer != null && !viewer.isInsideFactory && !viewer.isPlayerDead;
        // Horn plays once per eventId in the five seconds before start, only for a living player
        // outdoors.
        if (start >= 0 && time >= start - AcidRules.WarningLead && time < start && warnedId != eventId && localVisible)
        {
            warnedId = eventId;
            pendingWarning = true;
            var hud = HUDManager.Instance;
            if (hud != null && hud.UIAudio != null && hud.shipAlarmHornSFX != null) hud.UIAudio.PlayOneShot(hud.shipAlarmHornSFX, .65f);
        }
        // The tip waits until HUDManager's CanTipDisplay, reached by reflection each frame, allows
        // it, and is dropped once rain starts or the player is no longer outdoors and alive.
        if (pendingWarning && HUDManager.Instance != null)
        {
            if (time >= start || !localVisible) pendingWarning = false;
            else if ((bool)HarmonyLib.AccessTools.Method(typeof(HUDManager), "CanTipDisplay").Invoke(HUDManager.Instance, new object[] { true, false, "VenusAcidRain" }))
            { HUDManager.Instance.DisplayTip("ACID RAIN", "Seek cover!", true, false, "LC_Tip1"); pendingWarning = false; }
        }
        bool active = AcidRules.Active(time, start, end);
        var player = round.localPlayerController;
        bool exposed = player != null && !player.isPlayerDead && !player.isInsideFactory && !player.isInHangarShipRoom;
        if (exposed)
        {
            rain!.transform.position = player.transform.position + Vector3.up * 16f;
            if (active && Time.unscaledTime >= nextSteam)
            {
                EmitSteam(player.transform.position); nextSteam = Time.unscaledTime + .1f;
            }
        }
        SetRain(active && exposed);
        if (fog != null) fog.meanFreePath.value = round.currentLevel.currentWeather == LevelWeatherType.Foggy ? 65 : 230;
        // Parking nextDamage at start puts the first tick exactly at rain start.
        if (!active) { nextDamage = start; return; }
        if (nextDamage < start || nextDamage > end) nextDamage = start;
        if (time >= nextDamage)
        {
            // If behind by more than a tick, the next comes a tick from now instead of catching
            // up: 105 at time 106 gives 106.5, but 105 at time 105.1 gives 105.5.
            nextDamage = time - nextDamage > AcidRules.Tick ? time + AcidRules.Tick : nextDamage + AcidRules.Tick;
            // Each peer damages only the player it owns, 1 per tick, when nothing counts as roof
            // above the camera.
            if (exposed && player!.IsOwner && !AcidRules.RoofAbove(player.gameplayCamera.transform.position, player.transform))
                player.DamagePlayer(1, false, true);
        }
    }

    /// <summary>
    /// Five rays fall from 60 above random points within 15 units of the player; each ground hit
    /// not on a player and not roofed gets one steam particle.
    /// </summary>
    void EmitSteam(Vector3 center)
    {
        for (int i = 0; i < 5; i++)
        {
            if (Physics.Raycast(center + new Vector3(Random.Range(-15f, 15f), 60, Random.Range(-15f, 15f)), Vector3.down, out var hit, 180, AcidRules.SolidMask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<PlayerControllerB>() == null
                && !AcidRules.RoofAbove(hit.point + Vector3.up * .15f))
                steam!.Emit(new ParticleSystem.EmitParams { position = hit.point + Vector3.up * .12f, velocity = Vector3.up * Random.Range(.8f, 1.8f), startSize = Random.Range(.3f, .8f) }, 1);
        }
    }

    /// <summary>
    /// Acts only on a change; stopping also clears live rain and steam particles and silences the
    /// sizzle.
    /// </summary>
    void SetRain(bool enabled)
    {
        if (rain == null || raining == enabled) return;
        raining = enabled;
        if (enabled) { rain.Play(); if (sizzle != null) sizzle.Play(); }
        else { rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); steam!.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (sizzle != null) sizzle.Stop(); }
    }

    void OnDisable() => exteriorLighting?.Restore();
    void OnDestroy()
    {
        if (network != null && network.CustomMessagingManager != null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
        if (sizzleClip != null) Object.Destroy(sizzleClip);
    }
}
