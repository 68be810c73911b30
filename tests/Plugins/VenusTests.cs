/*
 * Tests the Venus level's acid rain, details, wind, vents and tunnel scrap by landing on Venus and
 * stepping simulated time, mostly in 0.05 s frames. Results are checked through log lines counted
 * since World.Mark, fields on the host rain controller read with Get, and player health and effect
 * states. The host schedules showers and sends each one to clients as an id, start and end time.
 * It also sends tunnel scrap values, and the local Send forges such messages to show what a client
 * accepts or drops. Each test closes the level in its finally block so the next one lands fresh.
 */
using System.Linq;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;
using ZenreVel;
using static Venus;

/// <summary>
/// The shared "World" collection keeps these tests from running in parallel with others using the
/// same global state.
/// </summary>
[Collection("World")]
public class VenusTests
{
    [Fact]
    public void SceneGetsOneRainAndOneDetailControllerWhenLoadedAfterOrBeforeThePlugin()
    {
        // Delegate for the plugin's private scene-loaded handler, so the test can unsubscribe it.
        var handler = AccessTools.MethodDelegate<UnityAction<Scene, LoadSceneMode>>(AccessTools.Method(typeof(VenusPlugin), "SceneLoaded"));
        try
        {
            // Pass 0 lands with the handler subscribed; pass 1 without it. Each must still end
            // with exactly one rain controller, one detail controller and one attach log line.
            for (int before = 0; before < 2; before++)
            {
                if (before == 1) SceneManager.sceneLoaded -= handler;
                var mark = World.Mark();
                Land();
                Engine.Frames(130);
                Assert.Single(Object.FindObjectsOfType<VenusRainController>());
                Assert.Single(Root.GetComponents<VenusDetailController>());
                Assert.Equal(1, World.CountSince(mark, "Venus acid rain attached; host-scheduled showers"));
            }
        }
        finally { SceneManager.sceneLoaded -= handler; SceneManager.sceneLoaded += handler; Close(); }
    }

    [Fact]
    public void HostSchedulesShowersFromTheMapSeedSendsThemToClientsAndLeavingClearsThem()
    {
        var mark = World.Mark();
        Land();
        // remote is the rain controller on the joined client; other is a separate client that only
        // records raw shower messages.
        var remote = Rain(JoinClient());
        var other = Scenes.Client();
        var got = new System.Collections.Generic.List<(int, double, double)>();
        other.CustomMessagingManager.RegisterNamedMessageHandler("ZenreVel.AcidRain.v2", (sender, r) =>
        {
            // A shower message is an int id, then the start and end times as doubles, read in that
            // order.
            r.ReadValueSafe(out int id); r.ReadValueSafe(out double s); r.ReadValueSafe(out double e);
            got.Add((id, s, e));
        });
        try
        {
            var host = Rain();
            Assert.Equal(1, World.CountSince(mark, "Venus landed: first acid shower in 30.9 seconds."));
            Until(() => Get<int>(host, "eventId") == 1);
            double warned = Now, start = Get<double>(host, "start"), end = Get<double>(host, "end");
            Assert.Equal(1, World.CountSince(mark, "ACID RAIN event 1: warning now; rain in five seconds for 12.1 seconds."));
            // Rain starts 5 s after the warning.
            Assert.Equal(warned + 5, start, 6);
            Assert.Equal((1, start, end), Schedule(remote));
            got.Clear();
            // 2 s of frames brings 4 identical messages, so the host repeats the current schedule
            // every half second.
            Engine.Frames(40, 0.05f);
            Assert.Equal(4, got.Count);
            Assert.All(got, m => Assert.Equal((1, start, end), m));
            Until(() => Get<int>(host, "eventId") == 2);
            // The next warning comes 37.1 s after the first rain start, so the second shower
            // starts 42.1 s after the first.
            Assert.Equal(start + 42.1 - 5, Now, 1);
            StartOfRound.Instance.ShipLeave();
            Engine.Frame();
            // Leaving resets both schedules to (0, -1, -1) while the host controller still exists;
            // leaving the lobby then destroys it.
            Assert.True(host != null);
            foreach (var c in new[] { host, remote })
                Assert.Equal((0, -1.0, -1.0), Schedule(c));
            Lobby.Leave();
            Assert.True(host == null);
        }
        finally { Object.DestroyImmediate(other.gameObject); Close(); }
    }

    [Fact]
    public void WarningOncePerEventThenRainAndSteamOnlyForAnExposedPlayer()
    {
        Land();
        try
        {
            var p = Outside();
            var hud = HUDManager.Instance;
            var rain = Rain();
            // With tips blocked, the warning plays the horn once at 0.65 but shows no tip; once
            // tips are allowed, the held tip appears on the next frame.
            hud.tipsAllowed = false;
            Until(() => Get<int>(rain, "eventId") == 1);
            Engine.Frames(20, 0.05f);
            Assert.Equal((1, hud.shipAlarmHornSFX, 0.65f), (hud.UIAudio.OneShots, hud.UIAudio.LastOneShot, hud.UIAudio.LastOneShotVolume));
            Assert.Empty(hud.displayedTips);
            hud.tipsAllowed = true;
            Engine.Frame();
            Assert.Equal(("ACID RAIN", "Seek cover!", true), hud.displayedTips.Single());
            Assert.False(Droplets.isPlaying);
            Until(() => Now >= Get<double>(rain, "start"));
            var sizzle = Root.GetComponent<AudioSource>();
            Assert.True(Droplets.isPlaying && sizzle.isPlaying && Sizzling.particleCount > 0);
            // The droplet emitter follows the player 16 units above.
            Assert.Equal(p.transform.position + Vector3.up * 16f, Droplets.transform.position);
            // Ground under a roof (higher than the casts start) gives no steam.
            var roof = Scenes.Box("Cave roof", new Vector3(50f, 70.5f, 50f), new Vector3(200f, 1f, 200f));
            Sizzling.Clear();
            Engine.Frames(10, 0.05f);
            Assert.Equal(0, Sizzling.particleCount);
            Object.DestroyImmediate(roof);
            // Fog mean free path is 230 normally and 65 under Foggy weather.
            Assert.Equal(230f, Fog.meanFreePath.value);
            StartOfRound.Instance.currentLevel.currentWeather = LevelWeatherType.Foggy;
            Engine.Frame();
            Assert.Equal(65f, Fog.meanFreePath.value);
            // Inside for two frames: the lighting gate keeps the states it saved first.
            p.isInsideFactory = true;
            Engine.Frames(2);
            // Inside, every effect is off and both particle systems are emptied.
            Assert.False(Droplets.isPlaying || sizzle.isPlaying || Atmosphere.enabled || Haze.enabled);
            Assert.Equal((0, 0), (Droplets.particleCount, Sizzling.particleCount));
            p.isInsideFactory = false;
            Engine.Frame();
            Assert.True(Droplets.isPlaying && Atmosphere.enabled && Haze.enabled);
            p.isInsideFactory = true;
            Engine.Frame();
            // Disabling the controller while the player is inside puts the atmosphere and haze
            // back on.
            rain.enabled = false;
            Assert.True(Atmosphere.enabled && Haze.enabled);
            rain.enabled = true;
            // Next event: the tip waits for the gate and is dropped once the rain starts.
            p.isInsideFactory = false;
            // A dead local player watching someone inside gets the inside state, so the gate
            // follows the viewed player.
            var watched = Scenes.Object("Watched").AddComponent<GameNetcodeStuff.PlayerControllerB>();
            watched.isInsideFactory = true;
            (p.isPlayerDead, p.spectatedPlayerScript) = (true, watched);
            Engine.Frame();
            Assert.False(Atmosphere.enabled);
            p.isPlayerDead = false;
            hud.tipsAllowed = false;
            Until(() => Get<int>(rain, "eventId") == 2);
            Until(() => Now >= Get<double>(rain, "start"));
            hud.tipsAllowed = true;
            Engine.Frame();
            // By the time tips are allowed again the second shower has started, so its horn plays
            // but its tip is dropped.
            Assert.Equal((2, 1), (hud.UIAudio.OneShots, hud.displayedTips.Count));
        }
        finally { Close(); }
    }

    [Fact]
    public void ExposedOwnerTakesOneDamagePerHalfSecondOfRainUnlessRoofedAndSkipsStalledTicks()
    {
        Land();
        try
        {
            var p = Outside();
            var rain = Rain();
            Until(() => Get<int>(rain, "eventId") == 1);
            Until(() => Now >= Get<double>(rain, "start"));
            // 1.45 s of exposed rain costs 3 health.
            Engine.Frames(29, 0.05f);
            Assert.Equal(97, p.health);
            // A 4 by 4 roof over the player stops the damage.
            var roof = Scenes.Box("Roof", new Vector3(50f, 4.5f, 50f), new Vector3(4f, 1f, 4f));
            Engine.Frames(20, 0.05f);
            Assert.Equal(97, p.health);
            Object.DestroyImmediate(roof);
            // After the roof is removed, one 2 s frame costs a single point rather than four,
            // because missed ticks are not made up.
            Engine.Frame(2f);
            Assert.Equal(96, p.health);
            // The next point is lost only after another half second: nothing after 0.45 s, one
            // point by 0.55 s.
            Engine.Frames(9, 0.05f);
            Assert.Equal(96, p.health);
            Engine.Frames(2, 0.05f);
            Assert.Equal(95, p.health);
        }
        finally { Close(); }
    }

    [Fact]
    public void WindFadesByShelterVentsBurnGlareCutsInTheShipAndOffenseBalanceIsCopiedOncePerLevel()
    {
        Land();
        try
        {
            var round = StartOfRound.Instance;
            var (offense, venus) = (round.levels[1], round.currentLevel);
            // Venus shares its enemy list with the level at index 1.
            Assert.Same(offense.Enemies, venus.Enemies);
            // Changed after Venus has already copied its balance, so Venus keeps 8 until a new
            // level object is copied from scratch and gets 3.
            offense.minScrap = 3;
            var p = Outside();
            Assert.Equal(0f, Glare.weight);
            // From silence, wind reaches 0.3 after 0.2 s and 0.66 after 1.2 s; under a roof it
            // falls to 0.36.
            Wind.volume = 0f;
            Engine.Frames(4, 0.05f);
            Assert.Equal(0.3f, Wind.volume, 4);
            Assert.True(Wind.isPlaying);
            Engine.Frames(20, 0.05f);
            Assert.Equal(0.66f, Wind.volume, 4);
            Scenes.Box("Roof", new Vector3(50f, 4.5f, 50f), new Vector3(4f, 1f, 4f));
            Engine.Frames(20, 0.05f);
            Assert.Equal(0.36f, Wind.volume, 4);
            // At (0, 0.02, 0) the wind drops to 0.16 and the glare weight reaches 1; inside, the
            // wind goes to 0.
            p.TeleportPlayer(new Vector3(0f, 0.02f, 0f));
            Engine.Frames(20, 0.05f);
            Assert.Equal(0.16f, Wind.volume, 4);
            Assert.Equal(1f, Glare.weight);
            p.isInsideFactory = true;
            Engine.Frames(20, 0.05f);
            Assert.Equal(0f, Wind.volume);
            Assert.Equal(8, venus.minScrap);
            round.currentLevel = Object.Instantiate(venus);
            Engine.Frame();
            Assert.Equal(3, round.currentLevel.minScrap);
            // With the vent disabled, a player at this spot stays at full health for 60 frames;
            // once it is enabled, health is 50 one second after the first damage, and death by
            // burning follows 1.25 s later.
            Vent.enabled = false;
            p = Outside(80f, 50f);
            Engine.Frames(60);
            Assert.Equal(100, p.health);
            Vent.enabled = true;
            Until(() => p.health < 100);
            Engine.Frames(20, 0.05f);
            Assert.Equal(50, p.health);
            Engine.Frames(25, 0.05f);
            Assert.Equal(CauseOfDeath.Burning, p.causeOfDeath);
        }
        finally { Close(); }
    }

    /// <summary>
    /// Grabbable items among the host's spawned network objects.
    /// </summary>
    static GrabbableObject[] Spawned() => Host.SpawnManager.SpawnedObjectsList.Select(o => o.GetComponent<GrabbableObject>()).Where(g => g != null).ToArray();

    [Fact]
    public void HostSpawnsSeededTunnelScrapAfter15SecondsAndClientsTakeTheValues()
    {
        // Landing with 17 spawns no scrap within 17 s; the default landing spawns it between 15.5
        // and 15.7 s.
        Land(17);
        try
        {
            var mark = World.Mark();
            Engine.Frames(340, 0.05f);
            Assert.Empty(Spawned());
            Land();
            var rounds = RoundManager.Instance;
            JoinClient();
            Until(() => World.CountSince(mark, "Venus tunnel scrap: ") > 0);
            Assert.InRange(Now, 15.5, 15.7);
            Assert.Equal(1, World.CountSince(mark, "Venus tunnel scrap: 3"));
            var items = Spawned();
            Assert.Equal(3, items.Length);
            int sum = items.Sum(g => g.scrapValue);
            Assert.Equal(sum, rounds.totalScrapValueInLevel);
            var points = Root.Find("Venus revision v3/Venus tunnel scrap points").Cast<Transform>().Select(t => t.position);
            foreach (var g in items)
            {
                var item = g.itemProperties;
                Assert.True(item.isScrap && !item.twoHanded && item.weight <= 1.1f);
                // Each value lies between 40% of the item's minimum and 40% of its maximum less
                // one, truncated to int.
                Assert.InRange(g.scrapValue, (int)(item.minValue * 0.4f), (int)((item.maxValue - 1) * 0.4f));
                Assert.Contains(points, t => Vector3.Distance(g.transform.position, t) <= 0.151f);
                // Zeroed on the host so the check below shows the values written back from the
                // scrap message.
                g.scrapValue = 0;
            }
            Assert.Equal(2, items.Count(g => g.itemProperties.name == "KatzenAMRScrap"));
            // After 0.6 s the client's handling has restored every value and added the sum to the
            // level total a second time.
            Engine.Frames(12, 0.05f);
            Assert.Equal(sum, items.Sum(g => g.scrapValue));
            Assert.Equal(2 * sum, rounds.totalScrapValueInLevel);
        }
        finally { Close(); }
    }

    static void Send(string name, NetworkManager from, int first, params System.ValueType[] rest)
    {
        // Writes the leading int, then each extra value as an int, a double, or otherwise a
        // network object reference, in the order given.
        using var w = new FastBufferWriter(1024, Allocator.Temp);
        w.WriteValueSafe(first);
        foreach (var v in rest)
            if (v is int i) w.WriteValueSafe(i); else if (v is double d) w.WriteValueSafe(d); else w.WriteValueSafe((NetworkObjectReference)v);
        from.CustomMessagingManager.SendNamedMessage(name, Client.LocalClientId, w);
    }

    [Fact]
    public void ClientTakesOnlySchedulesFromTheServerWithAValidDuration()
    {
        Land();
        var remote = Rain(JoinClient());
        try
        {
            // A host shower lasting 15 s is taken; a 4.9 s shower, or any message sent by the
            // client, leaves the schedule unchanged.
            Send("ZenreVel.AcidRain.v2", Host, 7, 100.0, 115.0);
            Assert.Equal((7, 100.0, 115.0), Schedule(remote));
            Send("ZenreVel.AcidRain.v2", Host, 8, 100.0, 104.9);
            Send("ZenreVel.AcidRain.v2", Client, 9, 100.0, 110.0);
            Assert.Equal((7, 100.0, 115.0), Schedule(remote));
            // (-1, -1) from the host is accepted, clearing the shower.
            Send("ZenreVel.AcidRain.v2", Host, 10, -1.0, -1.0);
            Assert.Equal((10, -1.0, -1.0), Schedule(remote));
        }
        finally { Close(); }
    }

    [Fact]
    public void ClientDropsATunnelScrapMessageWithMoreThanThreeItems()
    {
        Land(17);
        JoinClient();
        try
        {
            var net = Object.Instantiate(Small.spawnPrefab).GetComponent<NetworkObject>();
            net.Spawn();
            foreach (int count in new[] { 4, 3 })
            {
                // A message claiming 4 items is dropped, while 3 entries of the same object at 30
                // are applied, giving 30 on the object and 90 in the level total.
                Send("ZenreVel.TunnelScrap.v1", Host, count, Enumerable.Repeat(new System.ValueType[] { (NetworkObjectReference)net, count * 10 }, count).SelectMany(x => x).ToArray());
                Engine.Frames(12, 0.05f);
            }
            Assert.Equal((30, 90), (net.GetComponent<GrabbableObject>().scrapValue, RoundManager.Instance.totalScrapValueInLevel));
        }
        finally { Close(); }
    }

    [Fact]
    public void RoofAboveCountsSurfacesFacingDownOrHigherThanAQuarterButNoPlayersOrScanNodes()
    {
        Transform body = null;
        // Each case gets its own head position 10 units apart along x, so each check sees only its
        // own obstacle.
        static Vector3 Head(int i) => new Vector3(1000f + 10f * i, 0f, 1000f);
        Scenes.Load("VenusRoofs", s =>
        {
            body = Scenes.Object("Body").transform;
            Scenes.Box("Slab", Head(1) + Vector3.up * 3f, Vector3.one);
            // Spheres grazed near their side: the normal points almost sideways.
            Scenes.Sphere("High", Head(2) + new Vector3(0.995f, 3f, 0f), 1f);
            // The two spheres differ only in height: a near-sideways surface counts as a roof at 3
            // units up but not at 0.3.
            Scenes.Sphere("Low", Head(3) + new Vector3(0.995f, 0.3f, 0f), 1f);
            Scenes.Box("Node", Head(4) + Vector3.up * 3f, Vector3.one, null, 22);
            Scenes.Box("Own", Head(5) + Vector3.up * 3f, Vector3.one, body);
            Scenes.Box("Other", Head(6) + Vector3.up * 3f, Vector3.one).AddComponent<GameNetcodeStuff.PlayerControllerB>();
        });
        // Index 0 has nothing above it; the box made with the extra 22 argument, the box under the
        // given body, and the box carrying a player are all ignored.
        try { Assert.Equal(new[] { false, true, true, false, false, false, false }, Enumerable.Range(0, 7).Select(i => AcidRules.RoofAbove(Head(i), body))); }
        finally { Scenes.Unload("VenusRoofs"); }
    }

    [Fact]
    public void BalanceCopyThrowsOnAMissingFieldAfterCopyingTheOnesBefore()
    {
        var (from, to) = (ScriptableObject.CreateInstance<SelectableLevel>(), ScriptableObject.CreateInstance<SelectableLevel>());
        var last = VenusBalance.Fields[^1];
        // Renaming the last field makes Copy throw, but only after the earlier minScrap has been
        // copied; the finally block puts the name back.
        VenusBalance.Fields[^1] = "noSuchField";
        try
        {
            from.minScrap = 1;
            Assert.Throws<System.MissingFieldException>(() => VenusBalance.Copy(from, to));
            Assert.Equal(1, to.minScrap);
        }
        finally { VenusBalance.Fields[^1] = last; Object.DestroyImmediate(from); Object.DestroyImmediate(to); }
    }
}
