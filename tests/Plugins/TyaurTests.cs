/*
 * Exercises the Tyaur ring level by landing it, driving the simulated engine frame by frame and
 * checking what the player, network peers and renderer see. The tests cover walking on the inside
 * of the drum and spin braking once the docked apparatus is lifted. Braking is measured as a
 * reduced fall acceleration and shared between host and guest over named messages. They also cover
 * the sky rotation, read through a Harmony postfix on the HDRI sky renderer, lights that follow
 * the viewed player, death in the void, and which interior and ambience the level gets. The
 * braking type is internal, so its state and sky angle are read by reflection. Each test unloads
 * the ring in its finally block so the next one starts from an empty world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using TalmeNex;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, which matters because they all share
/// one global world and singletons.
/// </summary>
[Collection("World")]
public class TyaurTests
{
    /// <summary>
    /// Looked up by name because the type is not public; BrakeStart reads its static field, which
    /// stays null on a peer until that peer has accepted a brake state.
    /// </summary>
    static readonly Type Braking = typeof(PuckWorld).Assembly.GetType("TalmeNex.TyaurRingBraking");
    static double? BrakeStart => Traverse.Create(Braking).Field("brakeStart").GetValue<double?>();
    /// <summary>
    /// Distance from the ring's axis, which runs along x through RingCentre, so x is ignored; for
    /// example, RingCentre + (5, 0, 75) gives 75.
    /// </summary>
    static float Axis(Vector3 p) => new Vector2(p.y - PuckWorld.RingCentre.y, p.z - PuckWorld.RingCentre.z).magnitude;

    [Fact]
    public void LocalPlayerWalksOnTheInnerDrum()
    {
        try
        {
            Ring.Land();
            var p = Ring.Stand(Mathf.PI / 2, 8);
            var start = p.transform.position;
            p.moveInputVector = new Vector2(0, 1);
            // Over 300 frames of forward input the player must stay within 74.8 to 75.05 of the
            // axis, with up within about 2.6 degrees (dot above .999) of the inward radial
            // direction.
            for (int i = 0; i < 300; i++)
            {
                Engine.Frame();
                var at = p.transform.position;
                Assert.InRange(Axis(at), 74.8f, 75.05f);
                // (at.x, centre.y, centre.z) is the nearest point on the axis, so this vector
                // points straight inward from the player.
                Assert.True(Vector3.Dot(p.transform.up, (new Vector3(at.x, PuckWorld.RingCentre.y, PuckWorld.RingCentre.z) - at).normalized) > .999f);
            }
            Assert.True(Vector3.Distance(start, p.transform.position) > 10 && !p.isPlayerDead);
        }
        finally { Ring.Unload(); }
    }

    // One frame in the ship with the player rising: the fall acceleration applied, over its native 38.
    static float Fall()
    {
        var p = Scenes.Player;
        // Setting both values to 10 starts the player rising; a 0.1 s frame of unbraked gravity at
        // 38 leaves 6.2, and (10 - 6.2) / 3.8 returns 1.
        p.fallValue = p.fallValueUncapped = 10;
        Engine.Frame(.1f);
        return (10 - p.fallValue) / 3.8f;
    }

    static void Send(NetworkManager from, NetworkManager to, byte[] bytes)
    {
        // The writer is sized to the payload exactly, and `using` disposes its temporary
        // allocation after the send.
        using var w = new FastBufferWriter(bytes.Length, Allocator.Temp);
        foreach (var b in bytes) w.WriteValueSafe(b);
        from.CustomMessagingManager.SendNamedMessage("melmetec.tyaur.brake.state.v1", to.LocalClientId, w);
    }

    /// <summary>
    /// Counts each display of the outage tip, whose entries are stored as (title, body, warning
    /// flag).
    /// </summary>
    static int Tips() => HUDManager.Instance.displayedTips.Count(t => t == ("RING POWER OUTAGE", "Emergency spin braking initiated!", true));

    [Fact]
    public void LiftingTheDockedApparatusBrakesTheSpinOnHostAndGuest()
    {
        var lungs = new List<LungProp>();
        NetworkManager host = null, guest = null;
        try
        {
            // Two apparatus are spawned so that lifting both can show braking starts once only.
            Ring.Land(s => { for (int i = 0; i < 2; i++) { var g = new GameObject("Apparatus"); g.AddComponent<NetworkObject>(); lungs.Add(g.AddComponent<LungProp>()); } });
            host = NetworkManager.Singleton;
            guest = Scenes.Client();
            var states = new List<byte[]>();
            // Records every brake state the guest receives, as raw bytes.
            guest.CustomMessagingManager.RegisterNamedMessageHandler("melmetec.tyaur.brake.state.v1", (s, r) => states.Add(r.ToArray()));
            Assert.InRange(Fall(), .999f, 1.001f);
            int mark = World.Mark(), seed = StartOfRound.Instance.randomMapSeed;
            foreach (var lung in lungs) Scenes.Player.GrabObjectServerRpc(new NetworkObjectReference(lung.NetworkObject));
            // Exactly one braking log line, even though both apparatus were grabbed.
            Assert.Equal(1, World.CountSince(mark, "TYAUR_RING_BRAKING seed=" + seed + " serverTime="));
            double start = BrakeStart.Value;
            // The state is 12 bytes: the 4-byte map seed followed by the 8-byte start time.
            Assert.Equal(BitConverter.GetBytes(seed).Concat(BitConverter.GetBytes(start)), Assert.Single(states));
            // Right after braking starts gravity is still near full; after 4.9 s more it is .57 to
            // .6, and from then on it holds at about one sixth.
            Assert.InRange(Fall(), .98f, 1f);
            Engine.Frames(48, .1f);
            Assert.InRange(Fall(), .57f, .6f);
            Engine.Frames(50, .1f);
            Assert.InRange(Fall(), .166f, .167f);
            Engine.Frames(50, .1f);
            Assert.InRange(Fall(), .166f, .167f);
            Assert.Equal(1, Tips());

            // The guest's view: it asks every 3 s until the first valid state arrives.
            NetworkManager.SetSingleton(guest);
            Engine.Frame();
            var asks = new List<byte[]>();
            host.CustomMessagingManager.RegisterNamedMessageHandler("melmetec.tyaur.brake.request.v1", (s, r) => asks.Add(r.ToArray()));
            // 6.1 s of guest frames yields two requests, each carrying only the 4-byte seed.
            Engine.Frames(61, .1f);
            Assert.Equal(new[] { BitConverter.GetBytes(seed), BitConverter.GetBytes(seed) }, asks);
            // A state for a different seed is refused, so the guest keeps no start time.
            Send(host, guest, BitConverter.GetBytes(seed + 1).Concat(BitConverter.GetBytes(start)).ToArray());
            Assert.Null(BrakeStart);
            Send(host, guest, states[0]);
            // Once a start time is accepted, a later state with the same seed and another start
            // does not replace it.
            Send(host, guest, BitConverter.GetBytes(seed).Concat(BitConverter.GetBytes(1.0)).ToArray());
            Assert.Equal(start, BrakeStart);
            // 4 s more without a new request shows the asking stops after a valid state.
            Engine.Frames(40, .1f);
            Assert.Equal(2, asks.Count);
            Assert.Equal(2, Tips());
            NetworkManager.SetSingleton(host);
            Lobby.Leave();
            Assert.InRange(Fall(), .999f, 1.001f);
        }
        finally
        {
            // The host singleton is restored before the guest is shut down, so the rest of the
            // cleanup sees the host.
            if (host != null) NetworkManager.SetSingleton(host);
            if (guest != null) { guest.Shutdown(); UnityEngine.Object.DestroyImmediate(guest.gameObject); }
            Ring.Unload();
        }
    }

    /// <summary>
    /// Static, because the Harmony postfix that fills it is a static method; each entry keeps the
    /// matrix as it was during that draw, since Matrix4x4 is a value type.
    /// </summary>
    static readonly List<(BuiltinSkyParameters p, bool cube, Matrix4x4 drawn, float angle)> draws = new();
    static bool throwInDraw;
    /// <summary>
    /// Harmony passes arguments to a postfix by parameter name, so these names must match the
    /// patched RenderSky parameters.
    /// </summary>
    static void Drawn(BuiltinSkyParameters builtinParams, bool renderForCubemap)
    {
        if (builtinParams.hdCamera.camera == Scenes.Player.gameplayCamera)
            draws.Add((builtinParams, renderForCubemap, builtinParams.pixelCoordToViewDirMatrix, (float)AccessTools.Method(Braking, "SkyAngle").Invoke(null, null)));
        // Throwing after recording simulates a failing draw, to check the spin still puts the
        // matrix back.
        if (throwInDraw) throw new InvalidOperationException("draw failed");
    }

    // Draws of one frame's sky step: the cubemap pass and the screen pass.
    static (Matrix4x4 original, Matrix4x4 cube, Matrix4x4 screen, float angle) Sky()
    {
        draws.Clear();
        Engine.Frame();
        // Exactly two draws per frame for the gameplay camera: the cubemap pass first, then the
        // screen pass.
        Assert.Equal(new[] { true, false }, draws.Select(d => d.cube));
        // The parameters' matrix is read after the frame, so it is the value left behind once
        // drawing is done.
        return (draws[1].p.pixelCoordToViewDirMatrix, draws[0].drawn, draws[1].drawn, draws[1].angle);
    }

    [Fact]
    public void RingSkySpinsWhileDrawnAndIsPutBack()
    {
        var render = AccessTools.Method(typeof(HDRISky).Assembly.GetType("UnityEngine.Rendering.HighDefinition.HDRISkyRenderer"), "RenderSky");
        var harmony = new Harmony("tests.tyaur.sky");
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var otherCube = new Cubemap(4, TextureFormat.RGBAHalf, false);
        try
        {
            Ring.Land();
            harmony.Patch(render, postfix: new HarmonyMethod(typeof(TyaurTests), nameof(Drawn)));
            Engine.Frames(60);
            // Whether or not the draw throws, the cubemap pass sees the unrotated matrix, the
            // screen pass sees it rotated by an angle more than 1 degree from zero, and the stored
            // matrix is restored afterwards.
            foreach (var fails in new[] { false, true })
            {
                throwInDraw = fails;
                var (original, cube, screen, angle) = Sky();
                Assert.True(cube == original && screen != original && Mathf.Abs(Mathf.DeltaAngle(angle, 0)) > 1);
                Assert.Equal(TyaurSkySpin.RotateView(original, angle), screen);
            }
            throwInDraw = false;
            // A priority-10 volume overriding the HDRI cubemap must stop the spin, leaving both
            // passes on the unchanged matrix.
            var other = Scenes.Object("Other sky").AddComponent<Volume>();
            other.priority = 10;
            other.sharedProfile = profile;
            profile.Add<HDRISky>().hdriSky.Override(otherCube);
            var plain = Sky();
            Assert.True(plain.screen == plain.original && plain.cube == plain.original);
        }
        finally
        {
            throwInDraw = false; harmony.UnpatchSelf(); Ring.Unload();
            // Destroys the profile's components, then the profile, then the cubemap created for
            // the test.
            foreach (var o in profile.components.Append<UnityEngine.Object>(profile).Append(otherCube)) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    [Fact]
    public void AtmosphereFollowsTheViewedPlayerAndTheVoidKills()
    {
        try
        {
            Ring.Land();
            var p = Scenes.Player;
            var lights = Ring.Fills.Select(n => Ring.Root.Find(n).GetComponent<Light>()).ToArray();
            // The first six named lights are fills and are grouped with the starfield; the seventh
            // is the blue light, which stays on inside.
            var fills = lights.Take(6).Cast<Behaviour>().Append(Ring.Starfield).ToArray();
            var blue = lights[6];
            Assert.True(fills.Take(6).All(l => l.GetComponent<HDAdditionalLightData>().volumetricDimmer == 0) && blue.GetComponent<HDAdditionalLightData>().volumetricDimmer == 1);
            var watched = Scenes.Object("Watched").AddComponent<PlayerControllerB>();
            // Runs first for the local player and then for a watched player while the local one is
            // dead, so the lights follow whoever is being viewed.
            foreach (var viewer in new[] { p, watched })
            {
                if (viewer == watched) { p.isPlayerDead = true; p.spectatedPlayerScript = watched; }
                viewer.isInsideFactory = true;
                Engine.Frame();
                Assert.True(fills.All(f => !f.enabled) && blue.enabled);
                viewer.isInsideFactory = false;
                Engine.Frame();
                Assert.True(fills.All(f => f.enabled));
            }
            p.isPlayerDead = false; p.spectatedPlayerScript = null;
            Ring.Stand(0, 8);
            Engine.Frames(5);
            Assert.False(p.isPlayerDead);
            // This spot is 70 from the axis, five units inside the 75 drum surface, and one frame
            // there is a death by gravity.
            p.TeleportPlayer(PuckWorld.RingCentre + new Vector3(35, -70, 0));
            Engine.Frame();
            Assert.True(p.isPlayerDead && p.causeOfDeath == CauseOfDeath.Gravity);
            // Clearing the world puts every listed light's volumetric dimmer back to 1.
            PuckWorld.Clear();
            Assert.True(lights.All(l => l.GetComponent<HDAdditionalLightData>().volumetricDimmer == 1));
        }
        finally { Ring.Unload(); }
    }

    [Fact]
    public void TyaurInteriorIsTheFactoryAndMineAmbienceIsTheNativeOne()
    {
        var placeholder = ScriptableObject.CreateInstance<LevelAmbienceLibrary>();
        var native = ScriptableObject.CreateInstance<LevelAmbienceLibrary>();
        placeholder.name = "Melmetec.NativeAmbience.ForestTypeAmbienceMineshaft";
        native.name = "ForestTypeAmbienceMineshaft";
        try
        {
            Ring.Land();
            Assert.Equal("Level1Flow", DungeonLoader.SelectedFlow.DungeonFlow.name);
            var levels = StartOfRound.Instance.levels;
            var pool = DungeonManager.GetValidExtendedDungeonFlows(PatchedContent.GetExtendedLevel(levels[6]));
            Assert.True(pool.Single().extendedDungeonFlow.DungeonFlow.name == "Level1Flow" && pool[0].rarity == 300);
            var factory = PatchedContent.VanillaExtendedDungeonFlows.Single(f => f.DungeonFlow.name == "Level1Flow").DungeonFlow;
            // With the factory flow renamed, lookup by name fails: one log line, and the pool
            // becomes the renamed flow at 300 plus two flows at 100.
            factory.name = "Renamed";
            int mark = World.Mark();
            pool = DungeonManager.GetValidExtendedDungeonFlows(PatchedContent.GetExtendedLevel(levels[6]));
            Assert.Equal(new[] { "Renamed:300", "Level2Flow:100", "Level3Flow:100" }, pool.Select(f => f.extendedDungeonFlow.DungeonFlow.name + ":" + f.rarity));
            factory.name = "Level1Flow";
            Assert.Equal(1, World.CountSince(mark, "Tyaur could not find the native Factory interior"));

            var slot = levels[6].dungeonFlowTypes[1];
            levels[2].dungeonFlowTypes[2].overrideLevelAmbience = native;
            // Each of the three paths (floor generation, dungeon selection and a scene load) must
            // by itself swap the placeholder for the native library and log once.
            foreach (var run in new Action[] { RoundManager.Instance.GenerateNewFloor, DungeonLoader.SelectDungeon, () => { Scenes.Load("Tyaur ambience", s => { }); Scenes.Unload("Tyaur ambience"); } })
            {
                // Reset before every run so a replacement left by an earlier path cannot pass for
                // this one.
                slot.overrideLevelAmbience = placeholder;
                mark = World.Mark();
                run();
                Assert.Same(native, slot.overrideLevelAmbience);
                Assert.Equal(1, World.CountSince(mark, "Reusing native mineshaft ambience for 7 Tyaur"));
            }
            // With no native library on the mineshaft slot, the placeholder is cleared to null and
            // a different line is logged.
            levels[2].dungeonFlowTypes[2].overrideLevelAmbience = null;
            slot.overrideLevelAmbience = placeholder;
            mark = World.Mark();
            DungeonLoader.SelectDungeon();
            Assert.Null(slot.overrideLevelAmbience);
            Assert.Equal(1, World.CountSince(mark, "Native mineshaft ambience missing; using default level ambience for 7 Tyaur"));
        }
        finally { Ring.Unload(); UnityEngine.Object.DestroyImmediate(placeholder); UnityEngine.Object.DestroyImmediate(native); }
    }
}
