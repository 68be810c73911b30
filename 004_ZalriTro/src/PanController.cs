/*
 * Attaches a controller to the loaded "8Pan" scene once its authored exterior root is found, then
 * each frame caps that scene's directional light intensity and kills the owning player who falls
 * below a height while outside the facility and ship. Attachment runs from the scene-loaded
 * callback and, at most once per second, from patched TimeOfDay and player LateUpdate postfixes.
 * PanPlugin.Active holds the attached controller so the player postfix can route checks through
 * it, and the controller clears it when destroyed.
 */
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace ZalriTro;

public static class PanRules
{
    public const float VoidHeight = -65.0f;
    public const float MaxSunLux = 35.0f;

    /// <summary>
    /// All five conditions must hold, and the height test is strict: y = -70 outdoors, alive and
    /// controlled returns true, while y = -65 exactly returns false.
    /// </summary>
    public static bool ShouldKill(float height, bool indoors, bool inShip, bool alive, bool controlled) =>
        height < VoidHeight && !indoors && !inShip && alive && controlled;

    /// <summary>
    /// Both the HDRP additional data and the Light's own intensity are capped, and values at or
    /// below 35 are left unchanged.
    /// </summary>
    public static void ClampSun(Light sun)
    {
        var hd = sun.GetComponent<HDAdditionalLightData>();
        if (hd != null && hd.intensity > MaxSunLux)
            hd.SetIntensity(MaxSunLux, LightUnit.Lux);
        if (sun.intensity > MaxSunLux)
            sun.intensity = MaxSunLux;
    }
}

[BepInPlugin("ralsavo.pan.runtime", "ZalriTro Runtime", "0.3.0")]
public sealed class PanPlugin : BaseUnityPlugin
{
    internal static ManualLogSource? Log;
    internal static PanController? Active;
    /// <summary>
    /// Shared by every Poll caller, so two hooks firing in the same frame still search at most once
    /// per second.
    /// </summary>
    private static float nextSearch;
    private Harmony? harmony;

    private void Awake()
    {
        Log = Logger;
        harmony = new Harmony("ralsavo.pan.runtime");
        harmony.PatchAll(typeof(PanPlugin).Assembly);
        SceneManager.sceneLoaded += SceneLoaded;
        Logger.LogInfo("Pan 0.3: scene callback and game-loop fallback ready.");
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= SceneLoaded;
        harmony?.UnpatchSelf();
    }

    private static void SceneLoaded(Scene scene, LoadSceneMode mode) => TryAttach(scene);

    /// <summary>
    /// Returns null for an invalid, unloaded or differently named scene, or when the root is
    /// missing. An existing component is reused, so Initialize runs only once per root, but Active
    /// is reassigned on every successful call.
    /// </summary>
    public static PanController? TryAttach(Scene scene)
    {
        if (!scene.IsValid() || !scene.isLoaded || scene.name != "8Pan") return null;
        var root = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "ZalriTro_AsteroidCluster");
        if (root == null) { Log?.LogWarning("Pan scene found without authored exterior root."); return null; }
        var c = root.GetComponent<PanController>();
        if (c == null)
        {
            c = root.AddComponent<PanController>();
            c.Initialize(scene);
            Log?.LogInfo($"Pan scene attached: {scene.name} via authored root.");
        }
        Active = c;
        return c;
    }

    internal static void Poll()
    {
        // Unscaled time keeps this throttle advancing even when the time scale is zero.
        if (Time.unscaledTime < nextSearch) return;
        nextSearch = Time.unscaledTime + 1.0f;
        // GetSceneByName yields an invalid scene when none is loaded, and TryAttach rejects that
        // case.
        TryAttach(SceneManager.GetSceneByName("8Pan"));
    }
}

[HarmonyPatch(typeof(TimeOfDay), "Update")]
internal static class PanSceneFallback
{
    private static void Postfix() => PanPlugin.Poll();
}

[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "LateUpdate")]
internal static class PanPlayerFallback
{
    private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
    {
        // Only the locally owned player instance drives polling and death checks.
        if (!__instance.IsOwner) return;
        PanPlugin.Poll();
        if (PanPlugin.Active != null) PanPlugin.Active.CheckPlayer(__instance);
    }
}

/// <summary>
/// The high order makes this LateUpdate run after scripts with lower order, so its clamp overrides
/// intensities they set earlier in the frame.
/// </summary>
[DefaultExecutionOrder(20000)]
public sealed class PanController : MonoBehaviour
{
    private Scene scene;
    private Light[] suns = [];
    private bool ticking;
    private float nextAttempt;

    public void Initialize(Scene loaded)
    {
        scene = loaded;
        // Lights are gathered only here, including inactive ones, so lights added later are never
        // clamped.
        suns = loaded.GetRootGameObjects()
            .SelectMany(g => g.GetComponentsInChildren<Light>(true))
            .Where(l => l.type == LightType.Directional)
            .ToArray();
    }

    private void LateUpdate()
    {
        if (!scene.IsValid() || !scene.isLoaded) return;
        if (!ticking)
        {
            ticking = true;
            PanPlugin.Log?.LogInfo($"Pan controller ticking; void threshold={PanRules.VoidHeight}");
        }
        foreach (var s in suns) if (s != null) PanRules.ClampSun(s);
        CheckPlayer(GameNetworkManager.Instance?.localPlayerController);
    }

    public void CheckPlayer(GameNetcodeStuff.PlayerControllerB? player)
    {
        if (!scene.IsValid() || !scene.isLoaded || player == null || !player.IsOwner) return;
        var round = StartOfRound.Instance;
        // No void deaths while the round is in its ship phase.
        if (round == null || round.inShipPhase) return;
        var indoors = player.isInsideFactory;
        if (!PanRules.ShouldKill(player.transform.position.y, indoors, player.isInHangarShipRoom,
            !player.isPlayerDead, player.isPlayerControlled)) return;
        // The throttle comes after the kill test, so while the death guard keeps refusing,
        // attempts and warnings repeat at most once per second.
        if (Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 1.0f;
        if (!player.AllowPlayerDeath())
        {
            PanPlugin.Log?.LogWarning($"Pan void reached but native death guard blocked it: allowLocalPlayerDeath={round.allowLocalPlayerDeath}, doors={round.shipDoorsEnabled}");
            return;
        }
        PanPlugin.Log?.LogInfo($"Pan void fall: native gravity death at y={player.transform.position.y}");
        player.KillPlayer(Vector3.zero, false, CauseOfDeath.Gravity, 0, default, false);
    }

    private void OnDestroy()
    {
        // A newer controller may already have replaced Active, so it is cleared only when it still
        // points here.
        if (PanPlugin.Active == this) PanPlugin.Active = null;
    }
}
