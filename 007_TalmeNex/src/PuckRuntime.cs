/*
 * Adapts the game's runtime to a spherical moon whose gravity points toward PuckWorld.Centre.
 * Harmony patches move random NavMesh positions onto the sphere's surface, place the dropship's
 * vehicle delivery point on the ground while a cruiser's FixedUpdate runs, and attach a
 * radial-gravity component to vehicles near the moon. PuckPlugin installs the hooks in Awake.
 * TimeOfDay.Update then drives it through Tick, which runs the per-frame world, actor and
 * presentation updates and exchanges each player's body rotation and camera pitch over a named
 * Netcode message; the server relays client frames to the other clients. Two verification classes
 * build throwaway fixtures, override the shared PuckWorld state while they run, and restore it in
 * finally blocks.
 */
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace TalmeNex;

// NavMesh random-position queries whose origin is near the spherical moon are
// answered on its surface: a uniform point in a disc of the requested radius in
// the origin's tangent plane, sampled back onto the terrain.
[HarmonyPatch]
static class PuckNavRandom
{
    /// <summary>
    /// Matches every public overload whose name starts with GetRandomNavMeshPosition, so one prefix
    /// serves them all. That is why the prefix reads its inputs through __args and the parameter
    /// list rather than through a fixed signature.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() =>
        typeof(RoundManager).GetMethods().Where(m => m.Name.StartsWith("GetRandomNavMeshPosition"));

    static bool Prefix(RoundManager __instance, MethodBase __originalMethod, object[] __args,
                       ref Vector3 __result)
    {
        // Every matched overload is taken to have the Vector3 origin as its first argument.
        // Returning true for origins away from the moon lets the original method run unchanged.
        var origin = (Vector3)__args[0];
        if (!PuckWorld.Near(origin)) return true;

        var parameters = __originalMethod.GetParameters();
        // The seeded Random is found by parameter name, so overloads with and without a seed both
        // work. A missing or null seed falls back to Unity's global random.
        int si = Array.FindIndex(parameters, p => p.Name == "randomSeed");
        var rng = si >= 0 ? __args[si] as System.Random : null;
        // The radius is read only when the second parameter is a float; otherwise 10 is used.
        float radius = parameters.Length > 1 && parameters[1].ParameterType == typeof(float)
                     ? (float)__args[1] : 10f;

        double angle = rng != null ? rng.NextDouble() : UnityEngine.Random.value;
        // The square root of d scales the radius so that points are uniform over the disc's area
        // instead of crowding its centre. For example, d = 0.25 gives 0.5 × radius, so a quarter
        // of the samples land within half the radius. Multiplying angle by 6.283 (about 2π) turns
        // [0,1) into a full turn.
        double d = rng != null ? rng.NextDouble() : UnityEngine.Random.value;
        // The frame's local y is the surface up at the origin, so the xz disc offset, rotated by
        // it, lies in the tangent plane.
        var frame = PuckWorld.SurfaceFrame(PuckWorld.UpAt(origin), Vector3.forward);
        var offset = frame * new Vector3(Mathf.Cos((float)angle * 6.283f), 0f,
                                         Mathf.Sin((float)angle * 6.283f))
                   * (Mathf.Sqrt((float)d) * radius);
        // A tangent-plane point floats above or cuts into curved ground, so it is sampled back
        // onto the terrain. Returning false skips the original, and the result flag is set here in
        // its place.
        __result = PuckSurface.Sample(origin + offset);
        __instance.GotNavMeshPositionResult = true;
        return false;
    }
}

// Cruiser gravity is separate from grounded actors.  Near the spherical moon the
// vehicle's rigidbodies lose their native down gravity and receive a radial
// acceleration instead; magneted, unspawned or distant vehicles get their
// original gravity back.
public sealed class PuckCruiserGravity : MonoBehaviour
{
    /// <summary>
    /// Set by whoever adds the component; while it is unset, Apply only restores.
    /// </summary>
    public VehicleController Vehicle;
    /// <summary>
    /// Holds each rigidbody's useGravity as it was the first time Apply took the body over. Later
    /// calls see false and must not overwrite it, hence the ContainsKey check.
    /// </summary>
    readonly Dictionary<Rigidbody, bool> gravity = new();
    /// <summary>
    /// Fixed magnitude of 20 toward the centre. At Centre + right × 40 the actor verification
    /// expects (-20, 0, 0).
    /// </summary>
    public static Vector3 Acceleration(Vector3 position) => -PuckWorld.UpAt(position) * 20f;
    /// <summary>
    /// Must be called every physics step, because an Acceleration-mode AddForce lasts only for the
    /// current step; PuckCruiserFixed.Postfix does this.
    /// </summary>
    public void Apply()
    {
        if (Vehicle && PuckWorld.Near(Vehicle.transform.position) && !Vehicle.magnetedToShip
            && Vehicle.hasBeenSpawned)
        {
            // Children are queried on each call, so rigidbodies added later are also taken over.
            foreach (var rigidbody in Vehicle.GetComponentsInChildren<Rigidbody>())
            {
                if (!gravity.ContainsKey(rigidbody)) gravity[rigidbody] = rigidbody.useGravity;
                rigidbody.useGravity = false;
                // Kinematic bodies ignore forces, so only their gravity flag changes.
                // ForceMode.Acceleration ignores mass, so every body falls at the same rate.
                if (!rigidbody.isKinematic) rigidbody.AddForce(Acceleration(rigidbody.worldCenterOfMass),
                                                               ForceMode.Acceleration);
            }
        }
        else Restore();
    }
    /// <summary>
    /// Bodies that have since been destroyed compare equal to null in Unity and are skipped.
    /// Clearing the map makes the next Apply capture fresh original values.
    /// </summary>
    public void Restore()
    {
        foreach (var row in gravity)
            if (row.Key != null) row.Key.useGravity = row.Value;
        gravity.Clear();
    }
    /// <summary>
    /// Destroying the helper hands the vehicle back its stored gravity.
    /// </summary>
    void OnDestroy() => Restore();
}

// The dropship's vehicle delivery point is moved onto the ground for one
// FixedUpdate; the finalizer restores it even if an exception is thrown.
public static class PuckDelivery
{
    /// <summary>
    /// When ground is found, returns a point 2.2 units above it along the local up; otherwise
    /// returns the animated point unchanged.
    /// </summary>
    public static Vector3 ReleasePoint(Vector3 animatedPoint) =>
        PuckSurface.Ground(animatedPoint, out var ground)
            ? ground + PuckWorld.UpAt(ground) * 2.2f : animatedPoint;
}

/// <summary>
/// Snapshot of the delivery point's transform. Harmony passes it as __state from the prefix to the
/// postfix and the finalizer.
/// </summary>
public struct PuckDeliveryFrame
{
    public Transform point;
    public Vector3 position;
    public Quaternion rotation;
    /// <summary>
    /// The default value has a null point, so Restore does nothing when the prefix moved nothing.
    /// </summary>
    public void Restore()
    {
        if (point != null)
        {
            point.position = position;
            point.rotation = rotation;
        }
    }
}
[HarmonyPatch(typeof(VehicleController), "FixedUpdate")]
static class PuckCruiserFixed
{
    /// <summary>
    /// Acts only while the world is active and the vehicle is not yet spawned, that is, while it is
    /// still being delivered.
    /// </summary>
    static void Prefix(VehicleController __instance, out PuckDeliveryFrame __state)
    {
        // An out __state must be assigned on every path; default means nothing to restore.
        __state = default;
        if (!PuckWorld.Active || __instance.hasBeenSpawned) return;
        var ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
        // Only an untethered vehicle whose delivery point is near the moon is handled.
        if (ship == null || !ship.untetheredVehicle || !PuckWorld.Near(ship.deliverVehiclePoint.position)) return;
        var point = ship.deliverVehiclePoint;
        // The animated transform is saved before it is overwritten, so the postfix or finalizer
        // can put it back.
        __state = new PuckDeliveryFrame { point = point, position = point.position, rotation = point.rotation };
        point.position = PuckDelivery.ReleasePoint(point.position);
        // Up is taken at the already moved ground point, with the point's own forward as the
        // reference direction.
        point.rotation = PuckWorld.SurfaceFrame(PuckWorld.UpAt(point.position), point.forward);
    }
    static void Postfix(VehicleController __instance, PuckDeliveryFrame __state)
    {
        // Restoring first means the point sits on the ground only while the native FixedUpdate
        // runs.
        __state.Restore();
        var owned = __instance.GetComponent<PuckCruiserGravity>();
        // The helper is added lazily, once per vehicle, the first time the vehicle is near the
        // moon. Away from the moon, an existing helper hands back gravity.
        if (PuckWorld.Near(__instance.transform.position))
        {
            if (owned == null)
            {
                owned = __instance.gameObject.AddComponent<PuckCruiserGravity>();
                owned.Vehicle = __instance;
                PuckPlugin.Log?.LogInfo("PUCK_CRUISER_ATTACHED radial wheel physics");
            }
            owned.Apply();
        }
        else owned?.Restore();
    }

    /// <summary>
    /// Harmony runs the finalizer even when the method or postfix throws. A second Restore after
    /// the postfix writes the same saved values again. Returning __exception rethrows it unchanged.
    /// </summary>
    static System.Exception Finalizer(System.Exception __exception, PuckDeliveryFrame __state)
    {
        __state.Restore();
        return __exception;
    }
}
public static class PuckActorVerification
{
    /// <summary>
    /// Every failed check throws with a common prefix, so the whole run stops at the first failure.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException("PUCK_ACTOR_FIXTURE_FAILED " + message); }

    public static void Run()
    {
        // Saves the global world state, which the fixture overwrites; the finally block puts it
        // back.
        var centre = PuckWorld.Centre;
        bool active = PuckWorld.Active;
        var fixture = new GameObject("Puck navigation fixture");
        try
        {
            PuckWorld.Centre = PuckWorld.AuthoredCentre;
            PuckWorld.Active = true;
            PuckSurface.Clear();
            Physics.SyncTransforms();
            // The start is sampled 40 units above the centre; the goals lie 40 units along +x and
            // -z.
            var start = PuckSurface.Sample(PuckWorld.Centre + Vector3.up * 40f);
            var goals = new[]{
                PuckWorld.Centre + Vector3.right * 40f, PuckWorld.Centre + Vector3.back * 40f }
                // The building entrances of the moon scene are required targets as well.
                .Concat(UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(d => d.isEntranceToBuilding && d.gameObject.scene.name=="15Puck").Select(d=>d.entrancePoint.position)).ToArray();
            foreach (var goal in goals)
            {
                var route = PuckSurface.Route(start, goal);
                Require(route.Length > 2, "no spherical route to " + goal);
                fixture.transform.position = start;
                int index = 0, guard = 0;
                // The follower steps 0.15 toward the next waypoint, projected onto the local
                // tangent plane, and counts a waypoint as reached within 0.7. The guard caps the
                // loop at 6000 steps (at most 900 units), so a blocked follower fails instead of
                // looping forever.
                while (index < route.Length && guard++ < 6000)
                {
                    if (Vector3.Distance(fixture.transform.position, route[index]) < .7f) index++;
                    else
                    {
                        var up = PuckWorld.UpAt(fixture.transform.position);
                        PuckEnemyMotor.MoveSurface(fixture.transform,
                            Vector3.ProjectOnPlane(route[index] - fixture.transform.position, up).normalized,.15f);
                    }
                }
                // index equals route.Length only after every waypoint is reached; the message
                // clamps index so it stays printable.
                Require(index == route.Length, "follower blocked at waypoint " + index + " / " + route.Length
                    + " pos=" + fixture.transform.position + " next=" + route[Mathf.Min(index, route.Length-1)]);
                Require(Vector3.Distance(fixture.transform.position, route.Last()) < 1f, "follower did not reach target");
                Debug.Log("PUCK_ENEMY_ROUTE_OK goal=" + goal + " nodes=" + route.Length + " steps=" + guard);
            }

            // At 40 units up, right and down from the centre, the force must point back at the
            // centre within about 2.6 degrees (dot above 0.999) and have magnitude 20.
            foreach (var offset in new[] { Vector3.up, Vector3.right, Vector3.down })
            {
                var force = PuckCruiserGravity.Acceleration(PuckWorld.Centre + offset * 40f);
                Require(Vector3.Dot(force.normalized, -offset) > .999f && Mathf.Abs(force.magnitude - 20f) < .001f,
                        "cruiser gravity not radial");
            }
            // A disabled agent that was never set up must not count as on the spherical mesh, and
            // a null actor must keep world up.
            var unrelated = fixture.AddComponent<NavMeshAgent>();
            unrelated.enabled = false;
            Require(!PuckActorHooks.OnMesh(unrelated), "unrelated agents acquired spherical navigation");
            Require(PuckActorHooks.Up(null) == Vector3.up, "ordinary actor up changed");

            // The vehicle stays disabled so its native FixedUpdate never runs;
            // only the gravity helper changes the rigidbody.
            var vehicle = fixture.AddComponent<VehicleController>();
            vehicle.enabled = false;
            // hasBeenSpawned is set so Apply's spawned condition passes.
            vehicle.hasBeenSpawned = true;
            var rb = fixture.AddComponent<Rigidbody>();
            rb.useGravity = true;
            rb.isKinematic = true; // Kinematic, so the helper only toggles gravity
                                   // and adds no force.
            vehicle.mainRigidbody = rb;
            var owned = fixture.AddComponent<PuckCruiserGravity>();
            owned.Vehicle = vehicle;
            fixture.transform.position = PuckWorld.Centre + Vector3.right * 40f;
            owned.Apply();
            Require(!rb.useGravity, "native vehicle gravity not disabled");
            // A magneted vehicle makes Apply take the Restore branch, so the original true comes
            // back.
            vehicle.magnetedToShip = true;
            owned.Apply();
            Require(rb.useGravity, "magneted vehicle gravity not restored");
            vehicle.magnetedToShip = false;
            // The map was cleared, so this Apply captures true again before the world is
            // deactivated.
            owned.Apply();
            // Leaving the active world must restore the vehicle's native gravity too.
            PuckWorld.Active = false;
            owned.Apply();
            Require(rb.useGravity, "other moon vehicle gravity not restored");

            // For each of the four types, at least one declared, non-generic method with a body
            // must contain a call into PuckActorHooks after Rewrite.
            foreach (var type in new[] { typeof(MaskedPlayerEnemy), typeof(MouthDogAI),
                                         typeof(BaboonBirdAI), typeof(VehicleController) })
                Require(type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                            BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Where(m => m.GetMethodBody() != null && !m.ContainsGenericParameters)
                        .Any(method => PuckActorHooks.Rewrite(PuckVerification.ReadInstructions(method), method)
                            .Any(i => i.operand is MethodInfo info && info.DeclaringType == typeof(PuckActorHooks))),
                        "actor streams lack adapters " + type.Name);
            Debug.Log("PUCK_ACTOR_FIXTURE_OK saved-terrain A* routes and collision follower; cruiser radial force, magnet/ordinary fallback; native behaviors require in-game testing");
        }
        finally
        {
            // DestroyImmediate removes the fixture together with the agent, vehicle, rigidbody and
            // helper added to it.
            UnityEngine.Object.DestroyImmediate(fixture);
            PuckSurface.Clear();
            PuckWorld.Centre = centre;
            PuckWorld.Active = active;
        }
    }
}
public static class PuckMovementVerification
{
    static void Require(bool value, string why) { if (!value) throw new InvalidOperationException("PUCK_MOVEMENT_FAILED " + why); }
    /// <summary>
    /// Builds a disabled player with a sized capsule. fallValue starts negative here and is set to
    /// 13 before the jump check.
    /// </summary>
    static PlayerControllerB Player(GameObject actor)
    {
        actor.layer = 3;
        var player = actor.AddComponent<PlayerControllerB>();
        player.enabled = false;
        var controller = actor.GetComponent<CharacterController>();
        if (controller == null) controller = actor.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 1.28f, 0f);
        controller.height = 2.5f;
        controller.radius = .5f;
        controller.stepOffset = .3f;
        player.thisController = controller;
        player.thisPlayerBody = actor.transform;
        player.isPlayerControlled = true;
        player.fallValue = -7f;
        return player;
    }

    public static void Friction()
    {
        var centre = PuckWorld.Centre;
        bool active = PuckWorld.Active;
        var actor = new GameObject("Puck idle slope fixture");
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            PuckWorld.Active = true;
            // The centre is moved to a fixed point for this fixture only.
            PuckWorld.Centre = new Vector3(1700f, 1700f, 1700f);
            var player = Player(actor);
            floor.layer = LayerMask.NameToLayer("Room");
            // normal is the radial tilted 18 degrees about z. The 0.4-thick cube is placed 0.2
            // below the point along that normal, so its top face passes through the point.
            Vector3 radial = Vector3.right, normal = Quaternion.AngleAxis(18f, Vector3.forward) * radial;
            Vector3 point = PuckWorld.Centre + radial * 40f;
            floor.transform.SetPositionAndRotation(point - normal * .2f, PuckWorld.SurfaceFrame(normal, Vector3.forward));
            floor.transform.localScale = new Vector3(30f, .4f, 30f);
            // The actor stands along the radial, not along the slope normal, so the floor is
            // inclined under it.
            actor.transform.SetPositionAndRotation(point, PuckWorld.SurfaceFrame(radial, Vector3.forward));
            Physics.SyncTransforms();
            var motor = PuckWorld.Get(player);
            // Twenty frames that each push down 0.14 must leave the motor grounded.
            for (int i = 0; i < 20; i++) { motor.Prepare(); motor.Move(-motor.Up * .14f); Physics.SyncTransforms(); }
            Require(motor.Grounded, "slope fixture did not ground");
            Vector3 settled = actor.transform.position;
            // Six hundred more frames of downward push must move the actor less than 0.025 within
            // the slope's plane. Motion along the normal is left out of the measure.
            for (int i = 0; i < 600; i++) { motor.Prepare(); motor.Move(-motor.Up * .14f); Physics.SyncTransforms(); }
            Require(Vector3.ProjectOnPlane(actor.transform.position - settled, normal).magnitude < .025f,
                    "standing slides laterally " + (actor.transform.position - settled));
            motor.Prepare();
            // A 0.2 forward input must still move it more than 0.15 in z, so friction does not eat
            // input.
            motor.Move(Vector3.forward * .2f - motor.Up * .14f);
            Require(actor.transform.position.z - settled.z > .15f, "friction blocked input");
            player.fallValue = 13f;
            motor.Prepare();
            Vector3 beforeJump = actor.transform.position;
            // With fallValue positive, a 0.26 upward move must lift it more than 0.2 along up.
            motor.Move(motor.Up * .26f);
            Require(Vector3.Dot(actor.transform.position - beforeJump, motor.Up) > .2f, "friction blocked jump");
            Debug.Log("PUCK_IDLE_FRICTION_OK 600 descending-gravity frames on an 18-degree slope; input and jump remain free");
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(actor);
            UnityEngine.Object.DestroyImmediate(floor);
            PuckWorld.Centre = centre;
            PuckWorld.Active = active;
        }
    }
    public static void Ship(StartOfRound round)
    {
        var original = StartOfRound.Instance;
        var centre = PuckWorld.Centre;
        bool active = PuckWorld.Active;
        var actor = new GameObject("Puck native ship door fixture");
        // StartOfRound.Instance has a non-public setter; the fixture points it at
        // the given round and restores the original afterwards.
        var instanceSetter = AccessTools.PropertySetter(typeof(StartOfRound), nameof(StartOfRound.Instance));
        // The ship flags are saved because the fixture forces a landed, non-leaving ship.
        bool hadLanded = round.shipHasLanded, wasLeaving = round.shipIsLeaving;
        try
        {
            instanceSetter.Invoke(null, new object[] { round });
            round.shipHasLanded = true;
            round.shipIsLeaving = false;
            PuckWorld.Active = true;
            PuckWorld.Centre = PuckWorld.AuthoredCentre;
            var player = Player(actor);
            var bounds = round.shipInnerRoomBounds.bounds;
            Debug.Log("PUCK_SHIP_BOUNDS centre=" + bounds.center + " size=" + bounds.size +
                      " elevator=" + round.elevatorTransform.position);
            // Start on the nearest upward-facing floor just outside the cabin's
            // inner bounds.
            var floor = Physics.RaycastAll(new Vector3(bounds.min.x - 1.2f, bounds.center.y + 3f,
                    bounds.center.z), Vector3.down, 15f, round.allPlayersCollideWithMask,
                    QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.GetComponentInParent<PlayerControllerB>() == null && h.normal.y > .65f)
                .OrderBy(h => h.distance).FirstOrDefault();
            // The ray starts 1.2 beyond the cabin's min x, 3 above its centre, and reaches 15
            // down. It ignores player colliders and surfaces steeper than about 49 degrees
            // (normal.y ≤ 0.65).
            Require(floor.collider != null, "no native ship approach floor");
            // The actor is lifted 0.04 so it does not start inside the floor. It faces +x, which
            // points into the cabin from that start.
            actor.transform.SetPositionAndRotation(floor.point + Vector3.up * .04f,
                                                   Quaternion.LookRotation(Vector3.right));
            Physics.SyncTransforms();
            var motor = PuckWorld.Get(player);
            motor.Prepare();
            Require(Vector3.Dot(actor.transform.up, Vector3.up) > .995f, "door approach not upright");
            // At most 120 steps of 0.045 along +x (5.4 units), stopping as soon as the player
            // counts as in the ship.
            for (int i = 0; i < 120 && !PuckWorld.InShip(player); i++)
            {
                motor.Prepare();
                motor.Move(Vector3.right * .045f - motor.Up * .14f);
                Physics.SyncTransforms();
            }
            Require(PuckWorld.InShip(player), "native doorway blocked at " + actor.transform.position +
                    " collider=" + motor.LastBlocking?.name);
            motor.Prepare();
            // Inside the cabin the motor must leave radial mode and the native controller must be
            // enabled.
            Require(!motor.Radial && player.thisController.enabled, "cabin did not restore native controller");
            Debug.Log("PUCK_SHIP_REENTRY_OK native approach/frame/floor traversed; full upright capsule and native controller inside");
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(actor);
            round.shipHasLanded = hadLanded;
            round.shipIsLeaving = wasLeaving;
            // The original singleton is restored even if a check threw.
            instanceSetter.Invoke(null, new object[] { original });
            PuckWorld.Centre = centre;
            PuckWorld.Active = active;
        }
    }
}
[BepInEx.BepInPlugin("melmetec.puck", "Melmetec radial worlds (Puck / Tyaur)", "0.5.9")]
[BepInEx.BepInDependency("imabatby.lethallevelloader", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
public sealed class PuckPlugin : BepInEx.BaseUnityPlugin
{
    /// <summary>
    /// Static so the patch classes can log; it is null before Awake, hence the ?. uses.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;
    static HarmonyLib.Harmony patches;
    static Unity.Netcode.NetworkManager messaging;
    static Unity.Netcode.CustomMessagingManager handlers;
    /// <summary>
    /// Unscaled time before which no frame is sent; it throttles sending to one frame every 0.08 s,
    /// about 12.5 per second.
    /// </summary>
    static float sendAt;
    /// <summary>
    /// initialized makes a second Awake return early, so hooks and scene handlers are installed
    /// once.
    /// </summary>
    static bool initialized, tickReported;
    /// <summary>
    /// The same name is used for registering, sending and relaying.
    /// </summary>
    const string Message = "melmetec.puck.frame.v1";

    void Awake()
    {
        if (initialized) return;
        initialized = true;
        Log = Logger;
        MoonPresentation.Install();
        patches = new HarmonyLib.Harmony("melmetec.puck");
        PuckHooks.Install(patches);
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded += SceneUnloaded;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
        Logger.LogInfo("PUCK_RUNTIME_READY radial capsule / scrap / supported enemies / cruiser; vanilla gravity unchanged elsewhere");
    }

    /// <summary>
    /// Driven by the TimeOfDay.Update postfix rather than the plugin's own loop, so it keeps
    /// running after the plugin object is destroyed.
    /// </summary>
    public static void Tick()
    {
        if (!tickReported)
        {
            tickReported = true;
            Log?.LogInfo("PUCK_RUNTIME_TICK managed game-loop active independently of bootstrap");
        }
        PuckWorld.Discover(false);
        PuckWorld.ClampLighting();
        PuckActors.Tick();
        TyaurSafety.Tick();
        TyaurRingBraking.Tick();
        TyaurAtmosphere.Tick();
        MoonPresentation.Tick();
        var manager = Unity.Netcode.NetworkManager.Singleton;
        // An existing manager without a messaging manager skips the rest. With no manager at all,
        // the old handler is unregistered and handlers becomes null.
        if (manager != null && manager.CustomMessagingManager == null) return;
        // Re-registers the handler whenever the manager or its messaging manager changes (a new
        // session on the same manager gets a new one), removing it from the old one first so a new
        // session never keeps a stale handler.
        if (handlers != manager?.CustomMessagingManager)
        {
            handlers?.UnregisterNamedMessageHandler(Message);
            messaging = manager; handlers = manager?.CustomMessagingManager;
            manager?.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
        }
        var local = GameNetworkManager.Instance?.localPlayerController;
        // A frame is sent only for a controlled local player on an active world with a listening
        // manager, and only once the throttle has elapsed.
        if (!PuckWorld.Active || manager == null || !manager.IsListening || local == null || !local.isPlayerControlled ||
            UnityEngine.Time.unscaledTime < sendAt) return;
        sendAt = UnityEngine.Time.unscaledTime + .08f;
        // The host broadcasts its own frame directly. A client sends to client id 0, the server,
        // which relays it in Receive.
        if (manager.IsServer)
        {
            Broadcast(local.playerClientId, local.transform.rotation,
                      local.gameplayCamera.transform.localEulerAngles.x);
        }
        else
        {
            // 8 bytes of id, 16 of quaternion and 4 of pitch make 28 bytes, which fit the 48-byte
            // buffer.
            using var writer = new Unity.Netcode.FastBufferWriter(48, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(ref local.playerClientId);
            var q = local.transform.rotation; writer.WriteValueSafe(ref q);
            var angle = local.gameplayCamera.transform.localEulerAngles; writer.WriteValueSafe(ref angle.x);
            manager.CustomMessagingManager.SendNamedMessage(Message, 0UL, writer,
                Unity.Netcode.NetworkDelivery.UnreliableSequenced);
        }
    }

    static void Receive(ulong sender, Unity.Netcode.FastBufferReader reader)
    {
        // 28 is the size of one frame; shorter payloads are dropped.
        if (!PuckWorld.Active || messaging == null || reader.Length < 28) return;
        reader.ReadValueSafe(out ulong player);
        reader.ReadValueSafe(out Quaternion rotation);
        reader.ReadValueSafe(out float pitch);
        var match = StartOfRound.Instance?.allPlayerScripts
            ?.FirstOrDefault(x => x != null && x.playerClientId == player);
        // Frames for unknown players are dropped, as are those whose squared norm is NaN or
        // outside 0.5–1.5 and those with non-finite pitch. Accepted rotations are normalized
        // before they are stored.
        float norm = rotation.x*rotation.x+rotation.y*rotation.y+rotation.z*rotation.z+rotation.w*rotation.w;
        if (match == null || float.IsNaN(norm) || norm < .5f || norm > 1.5f || float.IsNaN(pitch) ||
            float.IsInfinity(pitch)) return;
        // On the server, a sender may only update the player it owns.
        if (messaging.IsServer && match.OwnerClientId != sender) return;
        PuckWorld.RemoteFrames[player] = new PuckFrame { rotation = rotation.normalized, pitch = pitch };
        // The server relays to every non-server client, the original sender included.
        if (messaging.IsServer) Broadcast(player, rotation.normalized, pitch);
    }

    static void Broadcast(ulong player, Quaternion rotation, float pitch)
    {
        // Serialized once; the same writer is sent to each client, skipping the server's own id.
        using var writer = new Unity.Netcode.FastBufferWriter(48, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(ref player); writer.WriteValueSafe(ref rotation); writer.WriteValueSafe(ref pitch);
        foreach (var client in messaging.ConnectedClientsIds)
            if (client != Unity.Netcode.NetworkManager.ServerClientId)
                messaging.CustomMessagingManager.SendNamedMessage(Message, client, writer,
                    Unity.Netcode.NetworkDelivery.UnreliableSequenced);
    }

    static void SceneUnloaded(Scene scene)
    {
        // Leaving either radial scene clears the shared world state.
        if (scene.name == "15Puck" || scene.name == "7Tyaur") PuckWorld.Clear();
    }
    static void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Every scene load forces discovery and restores mine ambience for the current level.
        PuckWorld.Discover(true);
        NativeMineAmbience.Restore(RoundManager.Instance?.currentLevel,
                                   StartOfRound.Instance?.levels);
    }

    void OnDestroy() => Log?.LogInfo("PUCK_BOOTSTRAP_DESTROYED retaining managed runtime and Harmony hooks");
}

[HarmonyPatch(typeof(TimeOfDay), "Update")]
static class PuckGameLoop
{
    /// <summary>
    /// This postfix is the runtime's game loop.
    /// </summary>
    static void Postfix() => PuckPlugin.Tick();
}

[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
static class PuckLateLighting
{
    /// <summary>
    /// Clamps lighting again after the player's LateUpdate, in addition to the clamp in Tick.
    /// </summary>
    static void Postfix() => PuckWorld.ClampLighting();
}
