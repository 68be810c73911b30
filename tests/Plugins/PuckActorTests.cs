/*
 * Checks enemy and vehicle behaviour on the radial puck world. Enemies chase along the sphere and
 * answer round-manager position queries with surface points, and enemy facing is synced over a
 * named message. Single species leap, nest, fly, burst and infect along the surface. The cruiser
 * gets radial gravity, outside hazards are skipped, and routes and paths run over a registered
 * flat surface. Each test lands a world, steps it with Engine.Frame, and counts log lines between
 * World.Mark and World.CountSince. Its finally block closes the lobby and clears PuckWorld, so the
 * next test in the shared "World" collection starts from an empty world.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TalmeNex;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

[Collection("World")]
public class PuckActorTests
{
    /// <summary>
    /// Every radius below is measured from this centre; 37.54 is the surface radius the queries are
    /// expected to return and the one used to turn angles into arc lengths.
    /// </summary>
    static readonly Vector3 C = PuckWorld.AuthoredCentre;
    /// <summary>
    /// True when the component sits height above Sphere.Radius, within .05 m, and its up is within
    /// about 2.6 degrees of the local up (dot above .999); a bird 6 m up passes with height 6.
    /// </summary>
    static bool OnGround(Component c, float height = 0.04f) => Mathf.Abs((c.transform.position - C).magnitude - Sphere.Radius - height) < .05f && Vector3.Dot(c.transform.up, PuckWorld.UpAt(c.transform.position)) > .999f;
    /// <summary>
    /// Name of the facing message; its payload is a ulong network object id followed by a rotation,
    /// as Send writes it.
    /// </summary>
    const string Facing = "melmetec.puck.enemies.v1";

    /// <summary>
    /// Writes id then rotation, 8 + 16 = 24 bytes, into a 32-byte temporary writer and sends it to
    /// client 0, the host; the using frees the Temp allocation after the send.
    /// </summary>
    static void Send(NetworkManager from, ulong id, Quaternion q)
    {
        using var w = new FastBufferWriter(32, Allocator.Temp);
        w.WriteValueSafe(id); w.WriteValueSafe(q);
        from.CustomMessagingManager.SendNamedMessage(Facing, 0, w);
    }

    [Fact]
    public void EnemiesChaseOnTheSphereAnswerSurfaceQueriesAndShareTheirFacing()
    {
        var peers = new List<NetworkManager>();
        var got = new List<(ulong id, Quaternion q)>();
        try
        {
            Sphere.Land();
            // A second session on the same network manager, which gets a new messaging manager.
            NetworkManager.Singleton.Shutdown(); NetworkManager.Singleton.StartHost();
            // The type is added to the level's outside enemies, so the spawned dog is expected to
            // pick it up and count as an outside enemy.
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.isOutsideEnemy = true;
            // The prefab is parked 500 m up with its AI disabled, so it never takes part in the
            // world itself.
            type.enemyPrefab = Scenes.Object("Dog prefab", null, Vector3.up * 500f);
            type.enemyPrefab.AddComponent<MouthDogAI>().enabled = false;
            StartOfRound.Instance.currentLevel.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = type });
            var p = Sphere.Stand(15f, Vector3.forward, Vector3.forward);
            // Marking after setup means only the dog's attach is counted.
            int mark = World.Mark();
            // The dog starts 45 degrees from the pole and the player 15 degrees on the other side,
            // so the chase runs 60 degrees over the pole.
            var dog = Sphere.Enemy<MouthDogAI>(Sphere.Surface(Sphere.From(45f, Vector3.back)));
            dog.agent.speed = 10f;
            dog.targetPlayer = p; dog.movingTowardsTargetPlayer = true;
            Engine.Frame();
            // One frame is enough for the motor to replace the nav agent, which must be disabled
            // while the motor moves the dog.
            Assert.True(dog.enemyType == type && dog.isOutside && !dog.agent.enabled && dog.GetComponent<PuckEnemyMotor>() != null);
            Assert.Equal(1, World.CountSince(mark, "PUCK_ENEMY_ATTACHED MouthDogAI"));
            // Every one of the 250 frames must keep the dog on the ground, not just the final one.
            for (int i = 0; i < 250; i++) { Engine.Frame(); Assert.True(OnGround(dog)); }
            Assert.True(Vector3.Distance(dog.transform.position, p.transform.position) < 1.5f);
            var rm = RoundManager.Instance;
            // The query origin is 2 m above the surface, so each answer must come back down onto
            // the surface.
            var o = Sphere.Surface(Sphere.From(60f, Vector3.left), 2f);
            // Each of the five queries must land on the surface radius within .02 m; the 11 m
            // bound allows the 8 m search radius plus the 2 m the origin sits above the ground.
            foreach (var q in new[] { rm.GetRandomNavMeshPositionInRadius(o, 8f), rm.GetRandomNavMeshPositionInRadiusSpherical(o, 8f), rm.GetRandomNavMeshPositionInBoxPredictable(o, 8f, default, new System.Random(3)), rm.GetNavMeshPosition(o), rm.PositionEdgeCheck(o, 1f) })
                Assert.True(Mathf.Abs((q - C).magnitude - 37.54f) < .02f && Vector3.Distance(q, o) < 11f);
            // The predictable box query with the same seed must give the same point twice.
            Assert.Equal(rm.GetRandomNavMeshPositionInBoxPredictable(o, 8f, default, new System.Random(3)), rm.GetRandomNavMeshPositionInBoxPredictable(o, 8f, default, new System.Random(3)));
            // 100 degrees apart over the pole: a surface route, longer than the chord.
            var a = Sphere.Surface(Sphere.From(50f, Vector3.right)); var b = Sphere.Surface(Sphere.From(50f, Vector3.left));
            // a and b are 100 degrees apart: the arc is 100 × π/180 × 37.54 ≈ 65.5 m and the chord
            // about 57.5 m, so a result of at least 65.4 shows the distance follows the surface.
            Assert.True(dog.GetPathDistance(b, a));
            Assert.InRange(dog.pathDistance, 65.4f, 75f);
            Assert.False(dog.PathIsIntersectedByLineOfSight(b));
            // The path distance is read again after the line-of-sight query, with the wider range
            // this test accepts at that point.
            Assert.InRange(dog.pathDistance, 20f, 80f);
            // The owner sends its facing ten times a second; another owner's facing is taken from the host.
            peers.Add(Scenes.Client()); peers.Add(Scenes.Client());
            // Peer 1 records every facing message the host relays to it.
            peers[1].CustomMessagingManager.RegisterNamedMessageHandler(Facing, (s, r) => { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Quaternion q); got.Add((id, q)); });
            // The chase is stopped before counting, so only the periodic sends are observed.
            dog.targetPlayer = null; dog.movingTowardsTargetPlayer = false;
            Engine.Frames(60);
            // Over 60 frames the range 9 to 11 allows one message either side of ten.
            Assert.InRange(got.Count, 9, 11);
            Assert.True(got.All(g => g.id == dog.NetworkObjectId) && got.Last().q == dog.transform.rotation);
            got.Clear();
            // Once ownership moves to client 1, the host no longer sends its own facing and only
            // accepts one sent by that owner.
            dog.NetworkObject.ChangeOwnership(1);
            // turned faces the dog's current right, a turn of about 90 degrees, so an applied
            // message is easy to tell from an ignored one.
            var turned = PuckWorld.SurfaceFrame(PuckWorld.UpAt(dog.transform.position), dog.transform.right);
            Send(peers[1], dog.NetworkObjectId, turned);
            Engine.Frame();
            // The message from peers[1] is neither applied nor relayed; the rotation stays more
            // than 80 degrees from turned.
            Assert.True(got.Count == 0 && Quaternion.Angle(dog.transform.rotation, turned) > 80f);
            Send(peers[0], dog.NetworkObjectId, turned);
            Engine.Frame();
            // The message from peers[0] is applied on the host and relayed, so peer 1 receives it
            // exactly once.
            Assert.True(got.Count == 1 && dog.transform.rotation == turned);
            dog.NetworkObject.ChangeOwnership(0);
            // Going inside hands the dog back to its nav agent, with position updates on and the
            // motor removed.
            dog.SetEnemyOutside(false);
            Engine.Frame();
            Assert.True(dog.agent.enabled && dog.agent.updatePosition && dog.GetComponent<PuckEnemyMotor>() == null);
        }
        finally { foreach (var peer in peers) Object.DestroyImmediate(peer.gameObject); Lobby.Close(); PuckWorld.Clear(); }
    }

    /// <summary>
    /// Makes a networked object, optionally carrying a nest-spawn marker, for use as a parked
    /// prefab or as an object to spawn.
    /// </summary>
    static GameObject Networked(string name, Vector3 at, bool nest = false)
    {
        var g = Scenes.Object(name, null, at);
        g.AddComponent<NetworkObject>();
        if (nest) g.AddComponent<EnemyAINestSpawnObject>();
        return g;
    }

    [Fact]
    public void SpeciesLeapNestLandFlyAimBurstAndInfectAlongTheSurface()
    {
        try
        {
            Sphere.Land();
            var p = Sphere.Stand(110f, Vector3.left, Vector3.forward);
            // The final true is passed to Sphere.Enemy for every species in this test except the
            // cave dweller and the bloom.
            var snake = Sphere.Enemy<FlowerSnakeEnemy>(Sphere.Surface(Vector3.right, .04f), true);
            // A wall across the leap, 5 m ahead along the surface.
            var wallUp = Sphere.From(90f, new Vector3(1f, 0f, Mathf.Tan(5f / 37.54f)));
            // A 3 m tall wall centred 1.5 m up stands on the ground; at .3 m thick, its near face
            // is 4.85 m along the arc.
            var wall = Scenes.Box("Wall", Sphere.Surface(wallUp, 1.5f), new Vector3(6f, 3f, .3f));
            wall.transform.rotation = PuckWorld.SurfaceFrame(wallUp, Vector3.forward);
            var kiwi = Sphere.Enemy<GiantKiwiAI>(Sphere.Surface(Sphere.From(60f, Vector3.back), .04f), true);
            kiwi.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            kiwi.enemyType.isOutsideEnemy = true;
            // Nest and egg prefabs are parked 500 m up and are expected to be spawned onto the
            // surface by the kiwi.
            kiwi.enemyType.nestSpawnPrefab = Networked("Nest", Vector3.up * 500f, true);
            kiwi.eggPrefab = Networked("Egg", Vector3.up * 500f);
            var bird = Sphere.Enemy<DoublewingAI>(Sphere.Surface(Sphere.From(100f, Vector3.left), 6f), true);
            // A zero flight time keeps the bird flying, at 6 m, until the player moves away later.
            bird.flying = true; bird.flightTime = 0f;
            var mech = Sphere.Enemy<RadMechAI>(Sphere.Surface(Vector3.forward, .04f), true);
            var cave = Sphere.Enemy<CaveDwellerAI>(Sphere.Surface(Sphere.From(30f, Vector3.left), .04f));
            // With zero speed the cave dweller can only turn toward the player, never move.
            cave.agent.speed = 0f;
            var bloom = Sphere.Enemy<CadaverBloomAI>(Sphere.Surface(Sphere.From(80f, Vector3.back), .04f));
            Engine.Frame();
            var nest = kiwi.birdNest.transform;
            // After one frame the nest stands on the local up and holds three eggs.
            Assert.True(Vector3.Dot(nest.up, PuckWorld.UpAt(nest.position)) > .999f && kiwi.eggs.Count == 3);
            // Every egg lies within 1 cm of the nest's plane.
            Assert.All(kiwi.eggs, e => Assert.True(Mathf.Abs(Vector3.Dot(e.transform.position - nest.position, nest.up)) < .01f));
            var spawned = Networked("Spawned nest", Sphere.Surface(Sphere.From(40f, Vector3.right)), true);
            var plain = Networked("Spawned", spawned.transform.position);
            foreach (var g in new[] { spawned, plain }) g.GetComponent<NetworkObject>().Spawn();
            // On spawn, only the object carrying a nest component is turned onto the local up; the
            // plain one keeps world up.
            Assert.True(Vector3.Dot(spawned.transform.up, PuckWorld.UpAt(spawned.transform.position)) > .999f && plain.transform.up == Vector3.up);
            snake.StartLeapOnLocalClient(Vector3.forward);
            var landing = Sphere.Surface(Sphere.From(120f, Vector3.forward));
            mech.StartFlying(landing);
            // inFlyingMode is private, so it is read through Harmony's Traverse on each frame.
            var flying = Traverse.Create(mech).Field<bool>("inFlyingMode");
            float top = 0f, far = 0f;
            for (int i = 0; i < 150; i++)
            {
                Engine.Frame();
                float r = (snake.transform.position - C).magnitude;
                // The arc travelled from the start is the angle in radians times 37.54; for
                // example 7.63 degrees gives 5 m, the distance to the wall.
                far = Mathf.Max(far, Vector3.Angle(snake.transform.position - C, Vector3.right) * Mathf.Deg2Rad * 37.54f);
                // The snake may rise at most about 2.2 m above the ground during the leap.
                Assert.InRange(r, 37.5f, 39.7f);
                top = Mathf.Max(top, r);
                // While flying, the mech is held 2 m above its ground point, within .1 m.
                if (flying.Value) Assert.True(PuckSurface.Ground(mech.transform.position, out var g) && Mathf.Abs(Vector3.Distance(g, mech.transform.position) - 2f) < .1f);
                Assert.True(bird.flying && OnGround(bird, 6f));
            }
            // The leap must rise above 38.5 and end on the ground between 2 m and 4.85 m along,
            // short of the wall's near face.
            Assert.True(top > 38.5f && OnGround(snake) && far is > 2f and < 4.85f);
            Assert.True(!flying.Value && OnGround(mech) && Vector3.Distance(mech.transform.position, landing) < 1f);
            // A mech lifted 3 m must be put back onto the ground in one frame.
            mech.transform.position += PuckWorld.UpAt(mech.transform.position) * 3f;
            Engine.Frame();
            Assert.True(OnGround(mech));
            // The player moves away from the bird's landing and up to the Maneater.
            Sphere.Stand(45f, Vector3.left, Vector3.forward);
            Engine.Frames(60);
            Assert.True(!bird.flying && OnGround(bird));
            // The player's direction is projected onto the cave dweller's tangent plane, so only
            // its heading is compared.
            var toward = Vector3.ProjectOnPlane(p.transform.position - cave.transform.position, cave.transform.up).normalized;
            Assert.True(cave.isOutside && OnGround(cave) && Vector3.Dot(cave.transform.forward, toward) > .99f);
            cave.SetEnemyOutside(false); bloom.SetEnemyOutside(false);
            // For these two species, being sent inside leaves them outside.
            Assert.True(cave.isOutside && bloom.isOutside);
            bloom.BurstForth();
            // After bursting, the bloom keeps the motor and stays off its nav agent.
            Assert.True(bloom.hasBurst && OnGround(bloom) && bloom.GetComponent<PuckEnemyMotor>() != null && !bloom.agent.enabled);
            var growth = Sphere.Enemy<CadaverGrowthAI>(Vector3.up * 500f);
            p.KillPlayer(Vector3.zero);
            // On the player's death, the growth aims its infection ray straight down the local up
            // at the body.
            Assert.True(p.isPlayerDead && Vector3.Dot(growth.infectionRay.direction, -PuckWorld.UpAt(p.transform.position)) > .999f);
            // The infection point lands on the ground, 37.5 from the centre to two decimals.
            Assert.Equal(37.5f, (growth.infectionPoint - C).magnitude, 2);
        }
        finally { Lobby.Close(); PuckWorld.Clear(); }
    }

    [Fact]
    public void CruiserGetsRadialGravityAndIsDeliveredOntoTheGround()
    {
        try
        {
            Sphere.Land();
            // The delivery point is 12 m up on this radial line; the cruiser is expected at 2.24
            // m, and the point itself must not be left moved.
            var up = Sphere.From(70f, Vector3.right);
            var ship = Scenes.Object("Dropship").AddComponent<ItemDropship>();
            ship.untetheredVehicle = true;
            var point = ship.deliverVehiclePoint = Scenes.Object("Deliver point", ship.transform, Sphere.Surface(up, 12f)).transform;
            var pose = (point.position, point.rotation);
            var release = Sphere.Surface(up, 2.24f);
            // Without a body the native FixedUpdate throws after taking the (moved) point.
            var broken = Scenes.Object("Broken cruiser").AddComponent<VehicleController>();
            Engine.Frame();
            Assert.True(Vector3.Distance(broken.transform.position, release) < .01f && point.position == pose.Item1 && point.rotation == pose.Item2);
            Object.DestroyImmediate(broken.gameObject);
            // Marking after the broken cruiser is destroyed means only the real cruiser's attach
            // is counted.
            int mark = World.Mark();
            var cruiser = Scenes.Object("Cruiser").AddComponent<VehicleController>();
            cruiser.mainRigidbody = cruiser.gameObject.AddComponent<Rigidbody>();
            // Kinematic bodies keep the physics engine from moving the cruiser, so the velocity
            // checked below is the one set on it.
            cruiser.mainRigidbody.isKinematic = true;
            var wheel = Scenes.Object("Wheel", cruiser.transform).AddComponent<Rigidbody>();
            wheel.isKinematic = true;
            Engine.Frame();
            // The spawned cruiser lands at the release point with its up along the radial up.
            Assert.True(cruiser.hasBeenSpawned && Vector3.Distance(cruiser.transform.position, release) < .01f && point.position == pose.Item1);
            Assert.True(Vector3.Dot(cruiser.transform.up, up) > .999f);
            Engine.Frames(4);
            Assert.Equal(1, World.CountSince(mark, "PUCK_CRUISER_ATTACHED"));
            // World gravity is off on the body and its wheel, and the wheel is given no velocity
            // of its own.
            Assert.True(!cruiser.mainRigidbody.useGravity && !wheel.useGravity && wheel.velocity == Vector3.zero);
            // The expected velocity is five increments of 20 × fixedDeltaTime along the local
            // down; at a .02 s step that is 2 m/s toward the centre.
            Assert.True(cruiser.mainRigidbody.velocity == -up * 20f * Time.fixedDeltaTime * 5f);
            // While magneted to the ship, world gravity comes back.
            cruiser.magnetedToShip = true;
            Engine.Frame();
            Assert.True(cruiser.mainRigidbody.useGravity && wheel.useGravity);
            cruiser.magnetedToShip = false;
            Engine.Frame();
            Assert.False(cruiser.mainRigidbody.useGravity);
            // 100 m above the surface the cruiser leaves radial gravity, and it gets it back on
            // return.
            cruiser.transform.position += up * 100f;
            Engine.Frame();
            Assert.True(cruiser.mainRigidbody.useGravity);
            cruiser.transform.position -= up * 100f;
            Engine.Frame();
            Assert.False(cruiser.mainRigidbody.useGravity);
            // Unloading the level gives world gravity back to the cruiser and its wheel.
            Scenes.Unload("15Puck");
            Assert.True(cruiser.mainRigidbody.useGravity && wheel.useGravity);
        }
        finally { Lobby.Close(); PuckWorld.Clear(); }
    }

    [Fact]
    public void OutsideHazardsAreSkippedOnlyOnARadialWorld()
    {
        try
        {
            // The same two-mine setup runs on the puck world, which spawns none, and on level 1,
            // which spawns both.
            foreach (var puck in new[] { true, false })
            {
                if (puck) Sphere.Land(); else Scenes.Land(1);
                var rm = RoundManager.Instance;
                rm.currentLevel.spawnableOutsideObjects = new[] { new SpawnableMapObject { prefabToSpawn = Scenes.Object("Mine", null, Vector3.up * 500f), count = 2 } };
                rm.SpawnOutsideHazards();
                Assert.Equal(puck ? 0 : 2, rm.spawnedSyncedObjects.Count);
            }
        }
        finally { Lobby.Close(); PuckWorld.Clear(); }
    }

    // A flat surface far from the moon: up is world up, navigation seeds on a 5 x 3 grid 4 m apart.
    sealed class Flat : IGravitySurface
    {
        public Vector3 Up(Vector3 p) => Vector3.up;
        /// <summary>
        /// Only points with x above 900 belong to this surface, so every F point (x offset by 1000)
        /// is inside it.
        /// </summary>
        public bool Contains(Vector3 p) => p.x > 900f;
        /// <summary>
        /// The ground ray starts at y 5 and, with the 10 m probe distance, reaches down to y -5.
        /// </summary>
        public Ray GroundRay(Vector3 p) => new Ray(new Vector3(p.x, 5f, p.z), Vector3.down);
        public float ProbeDistance => 10f;
        public Vector3 Interpolate(Vector3 a, Vector3 b, float t) => Vector3.Lerp(a, b, t);
        /// <summary>
        /// Seed i sits at x = i / 3 × 4 and z = i % 3 × 4, spanning x 0–16 and z 0–8; for example i
        /// = 7 gives (8, 4).
        /// </summary>
        public IEnumerable<Vector3> NavigationSeeds() => Enumerable.Range(0, 15).Select(i => F(i / 3 * 4, i % 3 * 4));
        public Vector3 FallbackFloor(Vector3 p, float offset) => p;
    }
    /// <summary>
    /// Offsets x by 1000 into the flat surface's region.
    /// </summary>
    static Vector3 F(float x, float z, float y = 0f) => new Vector3(1000f + x, y, z);
    /// <summary>
    /// The object is made inactive before the AI is added, so Unity does not call its Awake; only
    /// isOutside is set.
    /// </summary>
    static T Inactive<T>(Vector3 at) where T : EnemyAI
    {
        var g = Scenes.Object(typeof(T).Name, null, at);
        g.SetActive(false);
        var ai = g.AddComponent<T>();
        ai.isOutside = true;
        return ai;
    }

    [Fact]
    public void RoutesSamplesPathsHeightsAndFlightVectorsOnAFlatSurface()
    {
        // The root's name is both the registered surface key and the marker, and the floor is
        // parented to it.
        var root = Scenes.Object("Puck test flat");
        var wall = Scenes.Box("Wall", F(14f, 4f, 1.5f), new Vector3(.5f, 3f, 20f));
        var kiwi = Inactive<GiantKiwiAI>(F(4f, 4f));
        var mech = Inactive<RadMechAI>(F(4f, 4f, 2f));
        try
        {
            GravitySurfaces.Register(root.name, new Flat());
            GravitySurfaces.Marker = root.name; PuckWorld.Active = true;
            // Without ground there is no route and a sample stays where it is.
            Assert.Empty(PuckSurface.Route(F(0f, 0f), F(9f, 5f)));
            Assert.True(PuckSurface.Sample(F(1f, 1f)) == F(1f, 1f));
            // The route graph is cleared, so the next queries see the floor added below.
            PuckSurface.Clear();
            // The floor's top is at y 0, so grounded points sit at the .04 offset.
            Scenes.Box("Floor", F(8f, 4f, -.5f), new Vector3(30f, 1f, 20f), root.transform);
            // The wall cuts off the x = 16 column; behind it a route or sample stops at the nearest node.
            var route = PuckSurface.Route(F(0f, 0f), F(9f, 5f));
            // A route keeps its exact endpoints, lifted to .04, with at least one node between
            // them.
            Assert.True(route.Length > 2 && route[0] == F(0f, 0f, .04f) && route.Last() == F(9f, 5f, .04f));
            // The target at x 16 is behind the wall at x 14, so the route ends at the nearest
            // reachable node, (12, 8).
            Assert.True(PuckSurface.Route(F(0f, 0f), F(16f, 8f)).Last() == F(12f, 8f, .04f));
            Assert.True(PuckSurface.Sample(F(1f, 1f)) == F(1f, 1f, .04f) && PuckSurface.Sample(F(16f, 8f)) == F(12f, 8f, .04f));
            var path = new NavMeshPath();
            // StaticPath fills the NavMeshPath with the surface route, and the path then reads as
            // complete.
            Assert.True(PuckActorHooks.StaticPath(F(0f, 0f), F(9f, 5f), -1, path) && PuckActorHooks.PathStatus(path) == NavMeshPathStatus.PathComplete);
            Assert.Equal(route, PuckActorHooks.AllCorners(path));
            // The stored corners are replaced by ten points 0..9 to check how Corners copies them.
            PuckActorHooks.Paths.AddOrUpdate(path, Enumerable.Range(0, 10).Select(i => Vector3.one * i).ToArray());
            var corners = new Vector3[12];
            // With room for 12, all 10 corners are copied and 10 is returned.
            Assert.Equal(10, PuckActorHooks.Corners(path, corners));
            // With room for 4, the call returns 4 and picks corners 0, 3, 6 and 9, so the first
            // and last are kept.
            Assert.Equal(4, PuckActorHooks.Corners(path, corners = new Vector3[4]));
            Assert.Equal(new[] { 0f, 3f, 6f, 9f }, corners.Select(v => v.x));
            // A single slot receives the first corner, (0, 0, 0).
            Assert.Equal(1, PuckActorHooks.Corners(path, corners = new[] { Vector3.one }));
            Assert.Equal(Vector3.zero, corners[0]);
            // A path with no corners reads as invalid.
            PuckActorHooks.Paths.AddOrUpdate(path, new Vector3[0]);
            Assert.Equal(NavMeshPathStatus.PathInvalid, PuckActorHooks.PathStatus(path));
            // An outside actor near the surface keeps a vector's height; any other owner or place flattens it.
            var v = F(4f, 4f, 3f);
            // The kiwi is outside and on the flat surface, so y keeps its 3 instead of taking -2.
            GravitySpecies.KeepHeight(ref v, -2f, kiwi);
            Assert.Equal(3f, v.y);
            // A null owner, a transform, and the kiwi with a point at x 0 (outside the flat
            // surface) all take the passed y of -2.
            foreach (var (owner, at) in new (object, Vector3)[] { (null, v), (mech.transform, v), (kiwi, new Vector3(0f, 3f, 0f)) })
            {
                var w = at;
                GravitySpecies.KeepHeight(ref w, -2f, owner);
                Assert.Equal(-2f, w.y);
            }
            // The landing teleport of a flying Old Bird goes 2 above the ground; other vectors stay.
            var fly = Traverse.Create(mech);
            fly.Field("inFlyingMode").SetValue(true);
            fly.Field("landingPosition").SetValue(F(8f, 4f));
            // While flying, a y of 2 at the landing point is read as the landing teleport and
            // becomes ground .04 plus 2.
            Assert.True(GravitySpecies.FlightVector(1008f, 2f, 4f, mech) == F(8f, 4f, 2.04f));
            // A y of 7 is left as it is.
            Assert.True(GravitySpecies.FlightVector(1008f, 7f, 4f, mech) == F(8f, 4f, 7f));
            fly.Field("inFlyingMode").SetValue(false);
            // Out of flying mode, even y 2 is left as it is.
            Assert.True(GravitySpecies.FlightVector(1008f, 2f, 4f, mech) == F(8f, 4f, 2f));
        }
        finally { foreach (var g in new Component[] { root.transform, wall.transform, kiwi, mech }) Object.DestroyImmediate(g.gameObject); PuckWorld.Clear(); }
    }
}
