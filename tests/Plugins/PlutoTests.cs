/*
 * Drives the Pluto condensation plugin through a landed day: attaching its controller, raising the
 * ice surface from noon to ten at night with chunks, a navigation blocker, snowfall and fog
 * following, the noon warning, holding players in the ice, limiting the interior pool and drawing
 * the sky. Time is moved with Pluto.At and frames with Engine, and each test closes the lobby in
 * finally so the next one lands fresh. Log checks count only lines written after a World.Mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using QuavaRia;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[Collection("World")]
public class PlutoTests
{
    const string Attached = "Attached condensation controller to 134340-Pluto; 7 terrain-resting ice chunks found.", Loaded = "Pluto scene loaded; locating condensation geometry.";
    const string Ice = "Pluto condensation/Floating ice chunks/Ice ", Done = "10 PM: condensate at rim height; ice field fully raised.";
    static CondensationController[] Controllers() => Object.FindObjectsOfType<CondensationController>();
    /// <summary>
    /// The four quicksand fields the controller changes on a held player, read as one tuple so a
    /// whole state compares at once.
    /// </summary>
    static (int, int, float, float) Hazard(PlayerControllerB p) => (p.sourcesCausingSinking, p.isMovementHindered, p.hinderedMultiplier, p.sinkingSpeedMultiplier);
    /// <summary>
    /// Free is the player's untouched state; Held is the state while the ice holds the owner.
    /// </summary>
    static readonly (int, int, float, float) Free = (0, 0, 1f, 0.15f), Held = (1, 1, 2f, 0.12f);

    [Fact]
    public void SceneGetsOneControllerOnLoadOrByThePollAndMissingGeometryIsReported()
    {
        // SceneLoaded is static, so this delegate matches the plugin's subscription and can detach
        // it.
        var handler = AccessTools.MethodDelegate<UnityAction<Scene, LoadSceneMode>>(AccessTools.Method(typeof(PlutoCondensationPlugin), "SceneLoaded"));
        try
        {
            var mark = World.Mark();
            Pluto.Land();
            Engine.Frames(130);
            Assert.Equal("Pluto", Controllers().Single().name);
            // With the handler both the attach line and the loaded line appear once.
            Assert.Equal((1, 1), (World.CountSince(mark, Attached), World.CountSince(mark, Loaded)));
            SceneManager.sceneLoaded -= handler;
            mark = World.Mark();
            Pluto.Land();
            Engine.Frames(130);
            Assert.Equal("Pluto", Controllers().Single().name);
            // Without the handler the poll still attaches once but no loaded line is written, so
            // that line comes only from the handler.
            Assert.Equal((1, 0), (World.CountSince(mark, Attached), World.CountSince(mark, Loaded)));
            SceneManager.sceneLoaded += handler;
            mark = World.Mark();
            // A scene whose only root is Rocks is reported with its root names and gets no
            // controller.
            Scenes.Land(2, s => Scenes.Object("Rocks"));
            Assert.NotEqual(0, World.CountSince(mark, "Pluto scene has no condensation geometry. Roots: Rocks"));
            Assert.Empty(Controllers());
            Pluto.Land(6);
            Assert.False(Controllers().Single().enabled);
            // Here the controller is added but left disabled, and the install hint is logged once.
            Assert.Equal(1, World.CountSince(mark, "Condensation geometry missing; install matching bundles and DLL."));
        }
        finally { SceneManager.sceneLoaded -= handler; SceneManager.sceneLoaded += handler; Lobby.Close(); }
    }

    [Fact]
    public void IceRisesFromNoonToRimWithChunksNavigationSnowAndHaze()
    {
        try
        {
            Pluto.Land();
            var surface = Pluto.Surface;
            var shown = surface.GetComponent<Renderer>();
            var snow = Pluto.Part("Pluto snowfall").GetComponent<ParticleSystem>();
            var nav = Pluto.Controller.GetComponentInChildren<NavMeshObstacle>(true);
            Pluto.Haze.profile.TryGet(out Fog fog);
            // The player stands at (150, -35, 50), which the snowfall follows at 18 above.
            var p = Pluto.Stand(150, -35, 50);
            var mark = World.Mark();
            Pluto.At(11.9f);
            Assert.False(shown.enabled || nav.enabled);
            // Before noon the surface is hidden at -33.6 with the blocker off, snow at 24 a second
            // and fog mean free path 1050.
            Assert.Equal(-33.6f, surface.localPosition.y, 3);
            Assert.Equal(24, snow.emission.rateOverTime.constant);
            Assert.True(snow.isPlaying);
            Assert.Equal(p.transform.position + Vector3.up * 18, snow.transform.position);
            Assert.Equal(1050, fog.meanFreePath.value);
            // At 15:00 the surface is at -24.8: the chunks float 0.4 below it, except the one resting higher.
            Pluto.At(15);
            // Chunk 0 sits 0.4 under the -24.8 surface at -25.2; chunk 6 stays at its resting -20
            // because the surface has not reached it.
            Assert.Equal(-25.2f, Pluto.Part(Ice + 0).position.y, 3);
            Assert.Equal(-20f, Pluto.Part(Ice + 6).position.y, 3);
            Pluto.At(17);
            Assert.True(shown.enabled && nav.enabled);
            // At 17:00 the surface is shown at local (85, -19.1, 0) and the blocker is on.
            Assert.True(Vector3.Distance(new Vector3(85, -19.1f, 0), surface.localPosition) < 1e-3f);
            // The blocker's top is at -18.65, 0.45 above the surface, and its 208 by 208 box is
            // centred at x 85, z 0.
            Assert.Equal(-18.65f, nav.transform.position.y + nav.size.y / 2, 3);
            Assert.Equal((208f, 208f, 85f, 0f), (nav.size.x, nav.size.z, nav.transform.position.x, nav.transform.position.z));
            Assert.Equal(300, snow.emission.rateOverTime.constant);
            StartOfRound.Instance.currentLevel.currentWeather = LevelWeatherType.Foggy;
            Pluto.At(14);
            // Foggy weather tightens the fog mean free path to 45.
            Assert.Equal(45, fog.meanFreePath.value);
            // Moving the clock back to 14:00 leaves the surface at -19.1, so it does not sink
            // again within the day.
            Assert.Equal(-19.1f, surface.localPosition.y, 3);
            Pluto.At(22, 5);
            Assert.Equal(-4.6f, surface.localPosition.y, 3);
            Assert.Equal(360, snow.emission.rateOverTime.constant);
            // At 22:00 the surface is at rim height -4.6 with snow at 360, and the completion line
            // is written once.
            Assert.Equal(1, World.CountSince(mark, Done));
            p.isInsideFactory = true;
            Engine.Frame();
            // Once the player is inside the factory, the snowfall stops.
            Assert.False(snow.isPlaying);
            // The take-off puts the ice back on the floor and clears the day's warning and completion; then the level unloads.
            var controller = Pluto.Controller;
            StartOfRound.Instance.ShipLeave();
            Engine.Frame();
            Assert.False(shown.enabled || nav.enabled);
            Assert.Equal(-33.6f, surface.localPosition.y, 3);
            // controller == null uses Unity's destroyed-object check; the controller must still
            // exist with its warned and completed flags cleared.
            Assert.False(controller == null || Traverse.Create(controller).Field<bool>("warned").Value || Traverse.Create(controller).Field<bool>("completed").Value);
            Lobby.Leave();
            // Leaving the lobby destroys the controller and returns the round to the ship phase.
            Assert.True(controller == null && StartOfRound.Instance.inShipPhase);
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void NoonHornSoundsOnceAndTheTipWaitsForTheGameGate()
    {
        try
        {
            Pluto.Land();
            var hud = HUDManager.Instance;
            var mark = World.Mark();
            Pluto.At(11.99f);
            // Just before noon no one-shot has played.
            Assert.Equal(0, hud.UIAudio.OneShots);
            hud.tipsAllowed = false;
            Pluto.At(12, 5);
            // At noon the ship alarm horn plays once at volume 0.8, but the tip is held while tips
            // are disallowed.
            Assert.Equal((1, hud.shipAlarmHornSFX, 0.8f), (hud.UIAudio.OneShots, hud.UIAudio.LastOneShot, hud.UIAudio.LastOneShotVolume));
            Assert.Empty(hud.displayedTips);
            hud.tipsAllowed = true;
            Engine.Frames(5);
            Assert.Equal(("ATMOSPHERE CONDENSATING", "Beware the chasm!", true), hud.displayedTips.Single());
            // The held tip is shown once tips are allowed, and the horn is not replayed.
            Assert.Equal(1, hud.UIAudio.OneShots);
            Assert.Equal(1, World.CountSince(mark, "Noon atmosphere warning delivered to this client."));
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void IceHoldsTheOwnerOnTheSurfaceAndLiftsPlayersOnSurfaceAndChunks()
    {
        // A second player the client does not own, used to show that only the owner is held.
        var other = new GameObject("Other player", typeof(CharacterController), typeof(PlayerControllerB)).GetComponent<PlayerControllerB>();
        try
        {
            Pluto.Land();
            Pluto.At(17);
            var p = Pluto.Stand(85, -19, 10);
            // Standing on the ice at 17:00 puts the owner into the Held state and lets the game's
            // sinking check pass for them alone.
            Assert.Equal(Held, Hazard(p));
            Assert.True(p.CheckConditionsForSinkingInQuicksand());
            Assert.False(other.CheckConditionsForSinkingInQuicksand());
            // Each hour the surface rises 2.9 and lifts the held player; a player on a chunk (top -16
            // at 18:00) is not held but lifted as well.
            float feet = p.thisController.bounds.min.y;
            Pluto.At(18);
            // From 17:00 to 18:00 the surface rises 2.9 and the held player's feet rise with it.
            Assert.Equal(feet + 2.9f, p.thisController.bounds.min.y, 2);
            Pluto.Stand(70, -15.9f, -20);
            // Standing at -15.9 on a chunk whose top is at -16 leaves the player Free.
            Assert.Equal(Free, Hazard(p));
            feet = p.thisController.bounds.min.y;
            Pluto.At(19);
            // The chunk rises the same 2.9 by 19:00 and carries the free player up with it.
            Assert.Equal(feet + 2.9f, p.thisController.bounds.min.y, 2);
        }
        finally { Object.DestroyImmediate(other.gameObject); Lobby.Close(); }
    }

    [Fact]
    public void JumpReleasesTheHeldPlayerAndBlocksRecaptureBriefly()
    {
        try
        {
            Pluto.Land();
            Pluto.At(17);
            var p = Pluto.Stand(85, -19, 10);
            Engine.Frames(30);
            // Thirty frames in the hold, the sinking value has started to build.
            Assert.True(p.sinkingValue > 0);
            p.Jump_performed();
            // Jumping releases the hold at once, clears sinking and sets the fall value to the
            // jump force.
            Assert.Equal((Free, 0f, p.jumpForce), (Hazard(p), p.sinkingValue, p.fallValue));
            // Landed again after 0.7 s but still inside the 0.75 s window.
            Engine.Frames(44);
            Assert.True(p.thisController.isGrounded);
            Assert.Equal(Free, Hazard(p));
            Engine.Frames(6);
            // Six more frames take the player past the 0.75 s window and the hold returns.
            Assert.Equal(Held, Hazard(p));
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void EveryChangedValueIsRestoredWhenTheHoldEnds()
    {
        try
        {
            Pluto.Land();
            Pluto.At(17);
            var p = Scenes.Player;
            var c = Pluto.Controller;
            var round = StartOfRound.Instance;
            // Each pair is an event that must end the hold and, where needed, the step that
            // reverses it; each round re-stands the player, checks Held, applies the event and
            // expects Free one frame later.
            foreach (var (end, undo) in new (Action, Action)[] {
                (() => p.TeleportPlayer(new Vector3(150, -34, 50)), null),
                (() => p.isInsideFactory = true, null),
                (() => p.KillPlayer(Vector3.zero), p.Revive),
                (() => round.inShipPhase = true, () => round.inShipPhase = false),
                (() => c.enabled = false, () => c.enabled = true) })
            {
                Pluto.Stand(85, -19, 10);
                Assert.Equal(Held, Hazard(p));
                end();
                Engine.Frame();
                Assert.Equal(Free, Hazard(p));
                undo?.Invoke();
                Engine.Frame();
            }
        }
        finally { Lobby.Close(); }
    }

    /// <summary>
    /// Formats a pool as name:rarity entries joined by commas, so a whole pool compares as one
    /// string.
    /// </summary>
    static string Names(List<ExtendedDungeonFlowWithRarity> pool) => string.Join(",", pool.Select(f => f.extendedDungeonFlow.DungeonFlow.name + ":" + f.rarity));
    static string Pool(SelectableLevel level) => Names(DungeonManager.GetValidExtendedDungeonFlows(PatchedContent.GetExtendedLevel(level)));

    [Fact]
    public void PlutoInteriorPoolIsTheVanillaFacilityAndMine()
    {
        try
        {
            Lobby.Host();
            Engine.Frame();
            var levels = StartOfRound.Instance.levels;
            // The level at index 2 gets only Level1Flow at 30 and Level3Flow at 70, while index 1
            // keeps its own three flows and rarities.
            Assert.Equal("Level1Flow:30,Level3Flow:70", Pool(levels[2]));
            Assert.Equal("Level1Flow:300,Level2Flow:100,Level3Flow:100", Pool(levels[1]));
            PatchedContent.ExtendedDungeonFlows.RemoveAll(f => f.DungeonFlow.name == "Level3Flow");
            var mark = World.Mark();
            Assert.Equal("Level1Flow:30", Pool(levels[2]));
            // With Level3Flow gone the pool keeps only Level1Flow and the whitelist error is
            // logged once.
            Assert.Equal(1, World.CountSince(mark, "Pluto interior whitelist could not find vanilla mine/facility flows."));
        }
        finally { Lobby.Close(); }
    }

    [Theory]
    [InlineData("-,Level3Flow,-", "Level3Flow:70", true)]
    public void ReplaceKeepsOnlyTheTwoNamedVanillaFlows(string flows, string pool, bool error)
    {
        // The list starts with a stray entry of rarity 5 that Replace has to drop.
        var list = new List<ExtendedDungeonFlowWithRarity> { new(null, 5) };
        // A dash becomes a flow with no DungeonFlow, so Replace must skip entries without one.
        var vanilla = flows.Split(',').Select(n => { var f = ScriptableObject.CreateInstance<ExtendedDungeonFlow>(); if (n != "-") { f.DungeonFlow = ScriptableObject.CreateInstance<DungeonFlow>(); f.DungeonFlow.name = n; } return f; });
        var mark = World.Mark();
        AccessTools.Method("QuavaRia.PlutoInteriorPool:Replace").Invoke(null, new object[] { list, vanilla.ToList() });
        Assert.Equal(pool, Names(list));
        // Level3Flow is kept at 70 and the missing Level1Flow is reported through the whitelist
        // error.
        Assert.Equal(error, World.CountSince(mark, "Pluto interior whitelist") > 0);
    }

    /// <summary>
    /// Angle in radians between a direction and the Charon axis.
    /// </summary>
    static float Off(Vector3 v) => Vector3.Angle(v, PlutoSky.CharonDirection) * Mathf.Deg2Rad;

    [Fact]
    public void SkyTracksTheSunAvoidsCharonAndDrawsItsOwnHdri()
    {
        try
        {
            Pluto.Land();
            var time = TimeOfDay.Instance;
            var sky = Pluto.Sky;
            // Pointing the light so its reverse faces Charon puts the sun exactly on the Charon
            // axis.
            time.sunDirect.transform.rotation = Quaternion.LookRotation(-PlutoSky.CharonDirection);
            Pluto.At(14);
            // The sun is pushed out to 0.33 radians from the axis, the edge of the avoided cone.
            Assert.Equal(0.33f, Off(sky.GetVector("_SunDirection")), 2);
            Assert.Equal((Vector4)PlutoSky.CharonDirection, sky.GetVector("_CharonDirection"));
            // Sun radius 0.004, Charon radius 0.28, and not eclipsed in clear weather.
            Assert.Equal((0.004f, 0.28f, 0f), (sky.GetFloat("_SunRadius"), sky.GetFloat("_CharonRadius"), sky.GetFloat("_Eclipsed")));
            var sun = GameObject.Find("SunWithShadows");
            time.sunDirect = null;
            StartOfRound.Instance.currentLevel.currentWeather = LevelWeatherType.Eclipsed;
            Pluto.At(14);
            // With no sunDirect the direction comes from the SunWithShadows object, taken as the
            // reverse of its forward.
            Assert.True(Vector3.Distance(-sun.transform.forward, sky.GetVector("_SunDirection")) < 1e-4f);
            // Eclipsed weather sets the shader's eclipse flag to 1.
            Assert.Equal(1f, sky.GetFloat("_Eclipsed"));
            // Without any light, 14:00 puts the sun 50 degrees high.
            Object.DestroyImmediate(sun);
            Pluto.At(14);
            Assert.Equal(Mathf.Sin(50 * Mathf.Deg2Rad), sky.GetVector("_SunDirection").y, 4);
            // The engine's sky step hands the Pluto HDRI to the plugin; another sky stays built-in.
            int draws = Engine.SkyDraws, renders = PlutoSky.RenderCount;
            Engine.Frame();
            Assert.Equal(draws, Engine.SkyDraws);
            // The engine draw count is unchanged while the plugin's render count grows, so the
            // plugin drew this sky in place of the engine.
            Assert.True(PlutoSky.RenderCount > renders);
            Pluto.Haze.profile.TryGet(out HDRISky hdri);
            hdri.exposure.value = 1; hdri.multiplier.value = 1.5f;
            Assert.Equal(new[] { Pluto.Own + "1 vertices=3", Pluto.Own + "0 vertices=3" }, Pluto.Draw(hdri).Draws);
            // Multiplier 1.5 at exposure 1 gives 1.5 × 2 = 3 as the sky intensity handed to the
            // shader.
            Assert.Equal(3f, Traverse.Create(typeof(PlutoSky)).Field<MaterialPropertyBlock>("properties").Value.GetFloat("_SkyIntensity"));
            // An HDRI sky that is not Pluto's still uses the built-in draw.
            Assert.Equal(Pluto.BuiltIn, Pluto.Draw(ScriptableObject.CreateInstance<HDRISky>()).Draws[0]);
            Object.DestroyImmediate(Pluto.Controller);
            // Once the controller is destroyed, even Pluto's sky falls back to the built-in draw.
            Assert.Equal(Pluto.BuiltIn, Pluto.Draw(hdri).Draws[0]);
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void SurfaceRisesLinearlyFromNoonToTenAndStaysWithinFloorAndRim()
    {
        // Before noon the surface stays at the -33.5 floor, at 17:00 it is half way at -19, and
        // past the end of the rise it holds at the -4.5 rim: -33.5 + 29 × progress.
        foreach (var (hour, progress, surface) in new[] { (11f, 0f, -33.5f), (17f, 0.5f, -19f), (30f, 1f, -4.5f) })
        {
            Assert.Equal(progress, CondensationMath.Progress(hour), 4);
            Assert.Equal(surface, CondensationMath.Surface(hour), 4);
        }
        // Half way through a 16-hour day reads as 14:00.
        Assert.Equal(14f, CondensationMath.ClockHour(0.5f, 16));
    }

    [Fact]
    public void AvoidCharonPushesOnlyNearSunsToTheConeEdge()
    {
        var c = PlutoSky.CharonDirection;
        // A sun far from Charon keeps its direction and comes back as a unit vector.
        Assert.Equal(Vector3.down, PlutoSky.AvoidCharon(Vector3.down * 5));
        // Near the axis the sun goes to the cone's edge on its own side.
        var near = Vector3.Slerp(c, Vector3.forward, 0.05f);
        var pushed = PlutoSky.AvoidCharon(near);
        Assert.Equal(0.33f, Off(pushed), 2);
        // The angle moved plus the starting offset equals the 0.33 cone edge, so the sun is pushed
        // straight away from the axis.
        Assert.Equal(0.33f, Vector3.Angle(near, pushed) * Mathf.Deg2Rad + Off(near), 2);
    }

    [Fact]
    public void TouchesSurfaceNeedsTheSurfaceUnderTheFeetWithinTolerance()
    {
        try
        {
            Pluto.Land();
            Pluto.At(17);
            var c = Pluto.Controller;
            // Calls the controller's private TouchesSurface with a feet position and a skin
            // tolerance.
            bool Touches(float x, float y, float z, float skin) => (bool)AccessTools.Method(typeof(CondensationController), "TouchesSurface").Invoke(c, new object[] { new Vector3(x, y, z), skin });
            // The top is at -19: below it counts without a ray, above it the ray must meet the surface.
            Assert.True(Touches(85, -19.7f, 10, 0.1f));
            // 0.4 above the top is reached with skin 0.1, but 0.5 above is not; a skin of 0.5
            // extends the reach to it.
            Assert.True(Touches(85, -18.6f, 10, 0.1f));
            Assert.False(Touches(85, -18.5f, 10, 0.1f));
            Assert.True(Touches(85, -18.5f, 10, 0.5f));
            // Over the chunk at x 70, z -20 the point does not count as touching the surface.
            Assert.False(Touches(70, -18.7f, -20, 0.1f));
            // Being below the top is not enough at x 120, so the horizontal position is checked as
            // well.
            Assert.False(Touches(120, -19.5f, 10, 0.1f));
            Pluto.Surface.GetComponent<Collider>().enabled = false;
            // With the surface collider off, even a point below the top no longer counts.
            Assert.False(Touches(85, -19.5f, 10, 0.1f));
        }
        finally { Lobby.Close(); }
    }
}
