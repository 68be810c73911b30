/*
 * Checks the player side of the puck world. The plugin's bootstrap and the world's attaching and
 * detaching follow scene loads, with ring mode on 7Tyaur and a marker object naming the centre. A
 * player walks on the sphere and is handed back to flat control indoors and aboard the leaving
 * ship. Scrap falls along the local down, and lighting and renderer hiding follow whoever is
 * viewing. Player frames go over a named message that the host checks and relays. The last tests
 * cover the pure helpers ShipGravity, ApproachUp and SurfaceFrame with fixed inputs.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TalmeNex;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

[Collection("World")]
public class PuckTests
{
    static readonly Vector3 C = PuckWorld.AuthoredCentre;

    [Fact]
    public void TickDiscoveryAndClearingFollowTheScenes()
    {
        try
        {
            int mark = World.Mark();
            // Destroying the plugin's own object must log its destruction exactly once.
            Object.DestroyImmediate(((Component)Chainloader.PluginInfos["melmetec.puck"].Instance).gameObject);
            Assert.Equal(1, World.CountSince(mark, "PUCK_BOOTSTRAP_DESTROYED"));
            // 15Puck without a marker falls back to the authored centre; the time of day drives the tick.
            Scenes.Land(5);
            // The fallback attach is not ring mode and is centred on the authored centre.
            Assert.True(PuckWorld.Active && !PuckWorld.RingMode && PuckWorld.Centre == C);
            Assert.Equal(1, World.CountSince(mark, "RADIAL_ATTACHED_FALLBACK"));
            // tickReported is reset so the next tick is logged again even if an earlier test
            // already logged it.
            Traverse.Create(typeof(PuckPlugin)).Field("tickReported").SetValue(false);
            mark = World.Mark();
            TimeOfDay.Instance.Update();
            Engine.Frames(3);
            Assert.Equal(1, World.CountSince(mark, "PUCK_RUNTIME_TICK"));
            Scenes.Unload("15Puck");
            Assert.False(PuckWorld.Active);
            // Loading 7Tyaur attaches the world in ring mode, centred on RingCentre.
            Scenes.Load("7Tyaur", s => { });
            Assert.True(PuckWorld.Active && PuckWorld.RingMode && PuckWorld.Centre == PuckWorld.RingCentre);
            Scenes.Unload("7Tyaur");
            Assert.False(PuckWorld.Active || PuckWorld.RingMode);
            // A marker at any depth of any loaded scene attaches the world at its position.
            mark = World.Mark();
            // The marker sits two levels deep, under a and then b, at (5, 6, 7); the log line
            // names the scene and the direct parent b.
            Scenes.Load("Marked", s => Scenes.Object(PuckWorld.RootName, Scenes.Object("b", Scenes.Object("a").transform).transform, new Vector3(5f, 6f, 7f)));
            Assert.True(PuckWorld.Active && PuckWorld.Centre == new Vector3(5f, 6f, 7f));
            Assert.Equal(1, World.CountSince(mark, "PUCK_ATTACHED centre=(5.00, 6.00, 7.00) scene=Marked parent=b"));
        }
        finally { Scenes.Unload("Marked"); Lobby.Close(); PuckWorld.Clear(); }
    }

    [Fact]
    public void PlayerWalksOnTheSphereAndHandsBackIndoorsAndAboard()
    {
        try
        {
            Sphere.Land();
            int mark = World.Mark();
            var p = Sphere.Stand(45f, Vector3.forward, Vector3.down);
            // Forward input is held, so the player keeps walking.
            p.moveInputVector = new Vector2(0f, 1f);
            for (int i = 0; i < 500; i++)
            {
                Engine.Frame();
                // Through all 500 frames the player stays within 5 cm of radius 37.5 and upright
                // on the local up.
                Assert.InRange((p.transform.position - C).magnitude, 37.45f, 37.55f);
                Assert.True(Vector3.Dot(p.transform.up, PuckWorld.UpAt(p.transform.position)) > .999f);
            }
            // Going past 100 degrees from the pole means walking at least 55 degrees, about 36 m
            // of arc, from the start at 45.
            Assert.True(Vector3.Angle(p.transform.position - C, Vector3.up) > 100f);
            Assert.Equal(1, World.CountSince(mark, "PUCK_GRAVITY_ENTER"));
            // Motors are keyed by the player's character controller.
            var motor = PuckWorld.Motors[p.thisController];
            p.moveInputVector = Vector2.zero;
            p.isInsideFactory = true;
            Engine.Frame();
            // Inside the factory the motor drops radial mode, re-enables the controller and
            // restores world up.
            Assert.True(!motor.Radial && p.thisController.enabled && p.transform.up == Vector3.up);
            Assert.Equal(1, World.CountSince(mark, "PUCK_GRAVITY_EXIT"));
            p.isInsideFactory = false;
            Engine.Frame();
            Assert.True(motor.Radial);
            // Aboard the ship as it takes off, then in orbit with the level unloaded.
            p.isInHangarShipRoom = true;
            StartOfRound.Instance.ShipLeave();
            Engine.Frame();
            // While the ship leaves, the motor stays registered but not radial.
            Assert.True(!motor.Radial && p.thisController.enabled && PuckWorld.Motors.Count == 1);
            // Leaving the lobby removes the motor, and the controller is left enabled.
            Lobby.Leave();
            Assert.True(!motor.Radial && p.thisController.enabled && PuckWorld.Motors.Count == 0);
        }
        finally { Lobby.Close(); PuckWorld.Clear(); }
    }

    [Fact]
    public void ScrapFallsAlongTheLocalDownAndRestsOnTheSurface()
    {
        try
        {
            Sphere.Land();
            var p = Sphere.Stand(30f, Vector3.right, Vector3.forward);
            var up = Sphere.From(30f, Vector3.right);
            // A .2 m slab centred .1 m below the surface has its top flush with the ground where
            // the player stands.
            var platform = Scenes.Box("Platform", Sphere.Surface(up, -0.1f), new Vector3(2f, 0.2f, 2f));
            platform.transform.rotation = PuckWorld.SurfaceFrame(up, Vector3.forward);
            var region = platform.AddComponent<NetworkObject>();
            var down = Sphere.From(60f, Vector3.back);
            // The item starts 4 m above the surface, 60 degrees from the pole.
            var item = Scenes.Object("Scrap", null, Sphere.Surface(down, 4f)).AddComponent<PhysicsProp>();
            var audio = item.gameObject.AddComponent<AudioSource>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.verticalOffset = 0.2f;
            item.itemProperties.dropSFX = AudioClip.Create("drop", 10, 1, 1000, false);
            Engine.Frame();
            // The floor position from 9 m up is the point on the same radial line .225 m above the
            // surface.
            Assert.True(Vector3.Distance(item.GetItemFloorPosition(Sphere.Surface(down, 9f)), Sphere.Surface(down, 0.225f)) < .01f);
            item.FallToGround();
            for (int i = 0; i < 90; i++)
            {
                Engine.Frame();
                // Every frame of the fall, the item stays on its radial line, within 1 cm of it.
                Assert.True(Vector3.Cross(item.transform.position - C, down).magnitude < .01f);
            }
            // The item rests at the floor target with its up along the local up, and the drop
            // sound played once.
            Assert.True(item.reachedFloorTarget && Vector3.Distance(item.transform.position, Sphere.Surface(down, 0.225f)) < .01f && Vector3.Dot(item.transform.up, down) > .999f && audio.OneShots == 1);
            // floorYRot -1 (no yaw): the item keeps its landing pose, turned onto the local up only.
            Assert.True(Quaternion.Angle(item.transform.rotation, Quaternion.FromToRotation(Vector3.up, down)) < .1f);
            // Both region lookups are called through reflection with the player and a ref
            // position.
            foreach (var name in new[] { "GetPhysicsRegionOfDroppedObject", "GetPhysicsRegionOfDroppedObjectSynced" })
            {
                var args = new object[] { p, Vector3.one };
                var method = AccessTools.Method(typeof(GrabbableObject), name);
                // Outdoors, both return no region and set the ref position to zero.
                Assert.Null(method.Invoke(item, args));
                Assert.Equal(Vector3.zero, args[1]);
                p.isInsideFactory = true;
                // With the player inside the factory, the platform's NetworkObject is returned.
                Assert.Equal(region, method.Invoke(item, args));
                p.isInsideFactory = false;
            }
        }
        finally { Lobby.Close(); PuckWorld.Clear(); }
    }

    /// <summary>
    /// Adds a directional light whose HD intensity is set in lux.
    /// </summary>
    static Light Lamp(string name, Transform parent, float lux)
    {
        var light = Scenes.Object(name, parent).AddComponent<Light>();
        light.type = LightType.Directional;
        light.gameObject.AddComponent<HDAdditionalLightData>().SetIntensity(lux, LightUnit.Lux);
        return light;
    }

    /// <summary>
    /// Places each renderer 200 m below the origin.
    /// </summary>
    static Renderer Shown(string name, Transform parent = null) => Scenes.Object(name, parent, new Vector3(0f, -200f, 0f)).AddComponent<MeshRenderer>();

    [Fact]
    public void LightingAndPresentationFollowTheViewer()
    {
        Light sun = null, dim = null, side = null, under = null;
        Volume sky = null;
        var offset = new Vector3(1f, 0f, 2f);
        var seen = new List<bool[]>();
        Renderer[] renderers = null;
        // At the start of each gameplay-camera render, the renderers' forceRenderingOff flags are
        // recorded, showing what is hidden while the frame draws.
        System.Action<ScriptableRenderContext, Camera> record = (c, camera) => { if (camera == Scenes.Player.gameplayCamera) seen.Add(renderers.Select(r => r.forceRenderingOff).ToArray()); };
        try
        {
            Sphere.Land(m =>
            {
                sun = Lamp("Sun", null, 100f); dim = Lamp("Dim", null, 6f);
                side = Lamp("Side test fill", m, 5f); under = Lamp("Underside test fill", m, 5f);
                under.enabled = false;
                sky = Scenes.Object("Puck Uranus sky", m).AddComponent<Volume>();
                // An object with this name is expected to offset the ship, and the player with it,
                // horizontally.
                Scenes.Object("Melmetec ship placement offset", null, offset);
            });
            var p = Scenes.Player;
            var ship = StartOfRound.Instance.shipAnimator.transform.parent;
            Engine.Frames(3);
            Assert.Equal(offset, ship.position);
            Assert.Equal(new Vector2(offset.x, offset.z), new Vector2(p.transform.position.x, p.transform.position.z));
            // The sun is clamped to 18 on both Light and HD data, while the 6-lux light is left as
            // it is.
            Assert.True(sun.intensity == 18f && sun.GetComponent<HDAdditionalLightData>().intensity == 18f && dim.intensity == 6f);
            sun.intensity = 180f;
            // The clamp is reapplied after the player's LateUpdate and after TimeOfDay.Update.
            p.LateUpdate();
            Assert.Equal(18f, sun.intensity);
            sun.intensity = 180f;
            TimeOfDay.Instance.Update();
            Assert.Equal(18f, sun.intensity);
            Assert.True(sky.priority == 100000f && sky.isGlobal);
            // Renderers of the dungeon, an inside enemy and an in-factory item; an outside enemy and item stay.
            var inside = Shown("Inside enemy").gameObject.AddComponent<EnemyAI>();
            var outside = Shown("Outside enemy").gameObject.AddComponent<EnemyAI>();
            outside.isOutside = true;
            var indoors = Shown("Factory item").gameObject.AddComponent<PhysicsProp>();
            indoors.isInFactory = true;
            // The renderers are the dungeon room, the inside enemy, the factory item, the outside
            // enemy and a plain item, in that order, matching the flags asserted below.
            renderers = new[] { Shown("Room", RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.transform), inside.GetComponent<Renderer>(), indoors.GetComponent<Renderer>(), outside.GetComponent<Renderer>(), Shown("Item").gameObject.AddComponent<PhysicsProp>().GetComponent<Renderer>() };
            Sphere.Stand(40f, Vector3.left, Vector3.forward);
            // The recorder is hooked only after these frames, so the first recorded frame already
            // has the player outdoors.
            Engine.Frames(61);
            RenderPipelineManager.beginCameraRendering += record;
            Engine.Frame();
            // While the frame draws, the dungeon, the inside enemy and the factory item are
            // hidden; the last two stay visible.
            Assert.Equal(new[] { true, true, true, false, false }, seen.Last());
            // After rendering, every renderer has its flag restored.
            Assert.All(renderers, r => Assert.False(r.forceRenderingOff));
            Assert.True(sky.enabled && side.enabled && !under.enabled);
            p.isInsideFactory = true;
            Engine.Frame();
            // Indoors, nothing is hidden, and the sky and both fills are off.
            Assert.All(seen.Last(), Assert.False);
            Assert.False(sky.enabled || side.enabled || under.enabled);
            p.isInsideFactory = false;
            Engine.Frame();
            Assert.True(sky.enabled && side.enabled && !under.enabled);
            // A dead player views through the spectated one.
            var watched = Scenes.Object("Watched").AddComponent<PlayerControllerB>();
            watched.isInsideFactory = true;
            // The dead player views through the spectated player, who is inside, so outdoor
            // lighting goes off.
            p.isPlayerDead = true; p.spectatedPlayerScript = watched;
            Engine.Frame();
            Assert.False(sky.enabled || side.enabled);
            p.isPlayerDead = false;
            Engine.Frame();
            Assert.True(sky.enabled && side.enabled);
            Scenes.Unload("15Puck");
            // Unloading the level puts the ship back at the origin.
            Assert.Equal(Vector3.zero, ship.position);
        }
        finally { RenderPipelineManager.beginCameraRendering -= record; Lobby.Close(); PuckWorld.Clear(); }
    }

    /// <summary>
    /// Name of the player-frame message: player id, rotation and, in a whole message, a camera
    /// pitch.
    /// </summary>
    const string Frame = "melmetec.puck.frame.v1";

    /// <summary>
    /// A whole message is 8 + 16 + 4 = 28 bytes; with whole false the pitch is left out, making a
    /// short message.
    /// </summary>
    static void Send(NetworkManager from, ulong player, Quaternion rotation, bool whole = true)
    {
        using var w = new FastBufferWriter(48, Allocator.Temp);
        w.WriteValueSafe(player); w.WriteValueSafe(rotation);
        if (whole) w.WriteValueSafe(12f);
        from.CustomMessagingManager.SendNamedMessage(Frame, 0, w);
    }

    [Fact]
    public void PlayerFramesAreSentCheckedRelayedAndEased()
    {
        var peers = new List<NetworkManager>();
        var got = new List<(ulong id, Quaternion q, float pitch)>();
        try
        {
            Sphere.Land();
            // A second session on the same network manager, which gets a new messaging manager.
            NetworkManager.Singleton.Shutdown(); NetworkManager.Singleton.StartHost();
            var p = Sphere.Stand(30f, Vector3.right, Vector3.forward);
            peers.Add(Scenes.Client()); peers.Add(Scenes.Client());
            // Peer 1 records every frame the host relays.
            peers[1].CustomMessagingManager.RegisterNamedMessageHandler(Frame, (s, r) => { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Quaternion q); r.ReadValueSafe(out float f); got.Add((id, q, f)); });
            // A remote player, owned by client 1, standing on the surface.
            var body = Scenes.Object("Remote");
            body.layer = 3;
            var cc = body.AddComponent<CharacterController>();
            cc.center = new Vector3(0f, 1.28f, 0f); cc.height = 2.5f; cc.radius = 0.5f;
            // The remote body is spawned owned by client 1.
            body.AddComponent<NetworkObject>().SpawnWithOwnership(1);
            var remote = body.AddComponent<PlayerControllerB>();
            remote.playerClientId = 1; remote.isPlayerControlled = true;
            remote.gameplayCamera = Scenes.Object("Camera", body.transform).AddComponent<Camera>();
            Sphere.Stand(20f, Vector3.left, Vector3.forward, remote);
            StartOfRound.Instance.allPlayerScripts = new[] { p, remote };
            Engine.Frames(60);
            // Over 60 frames the host sends 12 or 13 frames of its own player 0, each matching its
            // rotation and camera pitch.
            Assert.InRange(got.Count, 12, 13);
            Assert.True(got.All(g => g.id == 0 && Quaternion.Angle(g.q, p.transform.rotation) < .1f && g.pitch == p.gameplayCamera.transform.localEulerAngles.x));
            got.Clear();
            var target = PuckWorld.SurfaceFrame(Sphere.From(20f, Vector3.left), Vector3.right);
            Send(peers[0], 0, target);
            Send(peers[1], 1, target);
            // A frame sent for player 0 from peers[0], or for player 1 from peers[1], is not
            // relayed.
            Assert.Empty(got);
            Send(peers[0], 1, target);
            // Only peers[0] sending for player 1 is relayed, unchanged, with pitch 12.
            Assert.Equal(1, got.Count(g => g.id == 1 && g.q == target && g.pitch == 12f));
            // A zero quaternion, one containing NaN and a non-unit one are all dropped.
            foreach (var bad in new[] { new Quaternion(0f, 0f, 0f, 0f), new Quaternion(float.NaN, 0f, 0f, 1f), new Quaternion(1f, 1f, 0f, 0f) })
                Send(peers[0], 1, bad);
            // A short message without the pitch is dropped as well, so only the one good frame was
            // received.
            Send(peers[0], 1, Quaternion.identity, false);
            Assert.Single(got);
            // The checked frame is stored for player 1.
            Assert.Equal(target, PuckWorld.RemoteFrames[1].rotation);
            float before = Quaternion.Angle(remote.transform.rotation, target);
            Engine.Frame();
            float after = Quaternion.Angle(remote.transform.rotation, target);
            // One frame closes more than 20 percent of the angle but does not snap to the target.
            Assert.True(after < before * .8f && after > 1f);
            Engine.Frames(30);
            Assert.True(Quaternion.Angle(remote.transform.rotation, target) < 1f);
            // After 30 more frames the body has reached the target within 1 degree, and the camera
            // carries the 12-degree pitch.
            Assert.Equal(Quaternion.Euler(12f, 0f, 0f), remote.gameplayCamera.transform.localRotation);
        }
        finally { foreach (var peer in peers) Object.DestroyImmediate(peer.gameObject); Lobby.Close(); PuckWorld.Clear(); }
    }

    /// <summary>
    /// In both cases ship gravity comes from the flags given: landed and not leaving with the
    /// player inside gives true, and leaving while on the ship gives true.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false, true, true)]
    [InlineData(true, true, false, true, false, true)]
    public void ShipGravityFollowsTheCabinWhileLandedAndTheFlagsOtherwise(bool landed, bool leaving, bool inCabin, bool onShip, bool inside, bool ship)
        => Assert.Equal(ship, PuckWorld.ShipGravity(landed, leaving, inCabin, onShip, inside));

    [Fact]
    public void ApproachUpAndSurfaceFrameEdges()
    {
        // The cabin spans x and z from -2 to 2 and y from 0 to 4.
        var cabin = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(4f, 4f, 4f));
        var r = Vector3.right;
        // At 3.1 m below or 1.1 m above the cabin, the up stays the radial up.
        Assert.True(PuckWorld.ApproachUp(new Vector3(0f, -3.1f, 0f), r, cabin) == r && PuckWorld.ApproachUp(new Vector3(0f, 5.1f, 0f), r, cabin) == r);
        // Beside the cabin just below it, the up is world up; 4 m out to the side at mid-height it
        // stays radial.
        Assert.True(PuckWorld.ApproachUp(new Vector3(3.5f, -3f, 0f), r, cabin) == Vector3.up && PuckWorld.ApproachUp(new Vector3(-6f, 1f, 0f), r, cabin) == r);
        // At the height of (0, 5, 4.75) the up is blended halfway, 45 degrees from world up.
        Assert.Equal(45f, Vector3.Angle(PuckWorld.ApproachUp(new Vector3(0f, 5f, 4.75f), r, cabin), Vector3.up), 2);
        // A heading along up gives world forward, and when that lies along up too, world right.
        var f = PuckWorld.SurfaceFrame(r, r * 2f);
        // A heading along r gives world forward.
        Assert.True(f * Vector3.up == r && f * Vector3.forward == Vector3.forward);
        f = PuckWorld.SurfaceFrame(Vector3.forward, Vector3.back);
        // A heading opposite to a forward up gives world right.
        Assert.True(f * Vector3.up == Vector3.forward && f * Vector3.forward == r);
        // With world up, the heading is flattened onto the plane before use: (1, 5, 0) becomes
        // right.
        Assert.True(PuckWorld.SurfaceFrame(Vector3.up, new Vector3(1f, 5f, 0f)) * Vector3.forward == r);
    }
}
