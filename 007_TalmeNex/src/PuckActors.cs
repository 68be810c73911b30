/*
 * Moves supported outdoor enemies near the PuckWorld surface with a PuckEnemyMotor instead of
 * their NavMeshAgent, and shares their rotations over Netcode. Motor attaches the component once,
 * disables the agent and caches it per agent. Install rewrites enemy and vehicle methods with
 * Harmony so agent, path, up/down, rotation and raycast calls go to static hooks, which fall back
 * to the original call when no motor applies. Tick registers the message handler and sends owned
 * rotations every 0.1 s; the server relays what it receives into Frames. Clear restores the agents
 * and must run before motors are reattached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TalmeNex;

public static class PuckActors
{
    /// <summary>
    /// Latest rotation per NetworkObjectId, normalized on receipt; filled by Receive and emptied by
    /// Clear.
    /// </summary>
    public static readonly Dictionary<ulong, Quaternion> Frames = new();
    /// <summary>
    /// Cache keyed by agent. Entries stay until Clear, so a cached motor is checked again with
    /// Outside on every lookup.
    /// </summary>
    static readonly Dictionary<NavMeshAgent, PuckEnemyMotor> motors = new();
    const string Message = "melmetec.puck.enemies.v1";
    static NetworkManager messaging;
    static CustomMessagingManager handlers;
    /// <summary>
    /// Unscaled time before which Tick sends nothing, giving at most ten sends per second.
    /// </summary>
    static float sendAt;
    public static bool Supported(EnemyAI e) => e is MaskedPlayerEnemy || e is MouthDogAI || e is BaboonBirdAI || e is ForestGiantAI || e is FlowerSnakeEnemy || e is DoublewingAI || e is DocileLocustBeesAI || e is RedLocustBees || e is GiantKiwiAI || e is RadMechAI || RadialTransitSpecies.Matches(e);
    public static bool Outside(EnemyAI e) => e != null && Supported(e) && e.isOutside && (RadialTransitSpecies.Matches(e) ? RadialTransitSpecies.UsesSurface(e) : PuckWorld.Near(e.transform.position));
    /// <summary>
    /// A cached motor is returned only while its enemy still counts as outside. The agent is
    /// disabled and the cache filled only when the enemy has no PuckEnemyMotor yet, so later
    /// lookups of an existing component skip that setup.
    /// </summary>
    public static PuckEnemyMotor Motor(NavMeshAgent a)
    {
        if (a == null) return null;
        if (motors.TryGetValue(a, out var m) && m != null && Outside(m.Enemy)) return m;
        var e = a.GetComponentInParent<EnemyAI>();
        if (!Outside(e)) return null;
        m = e.GetComponent<PuckEnemyMotor>();
        if (m == null)
        {
            m = e.gameObject.AddComponent<PuckEnemyMotor>();
            m.Enemy = e;
            m.Destination = e.transform.position;
            motors[a] = m;
            // With transform updates and the agent itself off, the motor alone moves the enemy,
            // and the Enabled hook reports the motor's flag instead of the agent's.
            a.updatePosition = false;
            a.updateRotation = false;
            a.enabled = false;
            PuckPlugin.Log?.LogInfo("PUCK_ENEMY_ATTACHED " + e.GetType().Name);
        }
        return m;
    }
    /// <summary>
    /// Each cached agent gets transform updates back and is re-enabled only if its motor was
    /// enabled and the enemy is alive; then the motor is destroyed.
    /// </summary>
    public static void Clear()
    {
        PuckSurface.Clear(); GravitySpecies.Clear(); Frames.Clear();
        foreach (var gravity in UnityEngine.Object.FindObjectsOfType<PuckCruiserGravity>()) gravity.Restore();
        foreach (var m in motors.Values)
            if (m != null) { if (m.Enemy.agent != null) { m.Enemy.agent.updatePosition = true; m.Enemy.agent.updateRotation = true; m.Enemy.agent.enabled = m.Enabled && !m.Enemy.isEnemyDead; } UnityEngine.Object.Destroy(m); }
        motors.Clear();
    }
    public static void Tick()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        // The handler is registered once per messaging manager, which each session creates anew, so
        // a new session registers again.
        if (nm.CustomMessagingManager != handlers) { messaging = nm; handlers = nm.CustomMessagingManager; handlers.RegisterNamedMessageHandler(Message, Receive); }
        // The handler is registered before this check, so messages are received even while the
        // world is inactive.
        if (!PuckWorld.Active || !nm.IsListening || Time.unscaledTime < sendAt) return;
        sendAt = Time.unscaledTime + .1f;
        // Only the owner of a spawned enemy sends. The server sends straight to clients; a client
        // sends to the server, which relays from Receive.
        foreach (var m in motors.Values.ToArray())
            if (m != null && Outside(m.Enemy) && m.Enemy.IsOwner && m.Enemy.IsSpawned) Send(nm, m.Enemy.NetworkObjectId, m.transform.rotation, nm.IsServer);
    }
    /// <summary>
    /// The payload is an 8-byte id plus a 16-byte quaternion, 24 bytes, within the 32-byte writer,
    /// which is disposed once the sends finish.
    /// </summary>
    static void Send(NetworkManager nm, ulong id, Quaternion q, bool relay)
    {
        using var w = new FastBufferWriter(32, Unity.Collections.Allocator.Persistent);
        w.WriteValueSafe(ref id); w.WriteValueSafe(ref q);
        // Relay goes to every connected client except the server id, so the original sender also
        // gets its own rotation back.
        if (relay) { foreach (var c in nm.ConnectedClientsIds) if (c != NetworkManager.ServerClientId) nm.CustomMessagingManager.SendNamedMessage(Message, c, w, NetworkDelivery.Unreliable); }
        else nm.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, w, NetworkDelivery.Unreliable);
    }
    /// <summary>
    /// Needs at least 24 bytes. A squared length outside 0.5 to 1.5, or NaN, is dropped: (0,0,0,0)
    /// gives 0 and is rejected, identity gives 1. On the server only the object's owner may set its
    /// frame.
    /// </summary>
    static void Receive(ulong sender, FastBufferReader reader)
    {
        if (!PuckWorld.Active || reader.Length < sizeof(ulong) + 16) return;
        reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out Quaternion q);
        float strength = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (float.IsNaN(strength) || strength < .5f || strength > 1.5f || !messaging.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
        if (!Outside(no.GetComponent<EnemyAI>()) || (messaging.IsServer && no.OwnerClientId != sender)) return;
        Frames[id] = q.normalized;
        if (messaging.IsServer) Send(messaging, id, q.normalized, true);
    }
}

public static class PuckActorHooks
{
    /// <summary>
    /// A path with an entry here reports its status and corners from the stored array; a weak table
    /// lets the path objects be collected.
    /// </summary>
    public static readonly ConditionalWeakTable<NavMeshPath, Vector3[]> Paths = new();
    static readonly Dictionary<System.Reflection.MethodInfo, System.Reflection.MethodInfo> replacements = new();
    /// <summary>
    /// Add throws on an existing key, so any old entry is removed first.
    /// </summary>
    static void StorePath(NavMeshPath path, Vector3[] route) { Paths.Remove(path); Paths.Add(path, route); }
    static void Map(Type type, string method, string replacement) => replacements[AccessTools.Method(type, method)] = AccessTools.Method(typeof(PuckActorHooks), replacement);
    /// <summary>
    /// Replacements are filled before the scan, because the scan patches only methods whose body
    /// references a mapped method, the Vector3 up/down getters or the Transform.eulerAngles setter.
    /// Nested types are scanned too, and Up resolves their owner through a field. Each replacement
    /// is static and takes the original instance first, so swapping the call leaves the stack
    /// unchanged.
    /// </summary>
    public static void Install(HarmonyLib.Harmony harmony)
    {
        Map(typeof(NavMeshAgent), "get_velocity", nameof(Velocity));
        Map(typeof(NavMeshAgent), "get_destination", nameof(Destination));
        Map(typeof(NavMeshAgent), "get_isOnNavMesh", nameof(OnMesh));
        Map(typeof(Behaviour), "get_enabled", nameof(Enabled));
        Map(typeof(Behaviour), "set_enabled", nameof(SetEnabled));
        Map(typeof(NavMeshAgent), "SetDestination", nameof(SetDestination));
        Map(typeof(NavMeshAgent), "CalculatePath", nameof(CalculatePath));
        Map(typeof(NavMeshPath), "GetCornersNonAlloc", nameof(Corners));
        Map(typeof(NavMeshPath), "get_corners", nameof(AllCorners));
        Map(typeof(NavMeshPath), "get_status", nameof(PathStatus));
        Map(typeof(NavMeshAgent), "Warp", nameof(Warp));
        // The overload is given by parameter types so that only the area-mask form of
        // NavMesh.CalculatePath is mapped.
        replacements[AccessTools.Method(typeof(NavMesh), "CalculatePath", new[] { typeof(Vector3), typeof(Vector3), typeof(int), typeof(NavMeshPath) })] = AccessTools.Method(typeof(PuckActorHooks), nameof(StaticPath));
        Map(typeof(Transform), "set_rotation", nameof(Rotation));
        Map(typeof(Transform), "set_localEulerAngles", nameof(LocalEuler));
        GravitySpecies.Install(harmony);
        Type[] scan = { typeof(EnemyAI), typeof(MaskedPlayerEnemy), typeof(MouthDogAI), typeof(BaboonBirdAI), typeof(ForestGiantAI), typeof(FlowerSnakeEnemy), typeof(DoublewingAI), typeof(DocileLocustBeesAI), typeof(RedLocustBees), typeof(GiantKiwiAI), typeof(RadMechAI), typeof(CaveDwellerAI), typeof(CadaverBloomAI), typeof(VehicleController) };
        foreach (var root in scan) foreach (var type in new[] { root }.Concat(root.GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)))
            foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                if (method.GetMethodBody() != null && !method.ContainsGenericParameters && PuckVerification.ReadInstructions(method).Any(i => i.operand is System.Reflection.MethodInfo m && (replacements.ContainsKey(m) || m == AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up)) || m == AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.down)) || m == AccessTools.PropertySetter(typeof(Transform), nameof(Transform.eulerAngles))))) harmony.Patch(method, transpiler: new HarmonyMethod(typeof(PuckActorHooks), nameof(Rewrite)));
    }
    /// <summary>
    /// Receives the patched method's this. For a nested object, the first field holding an EnemyAI
    /// or VehicleController stands in; with none found the result is world up. Vehicles use surface
    /// up only near the world and when not magneted to the ship.
    /// </summary>
    public static Vector3 Up(object instance)
    {
        EnemyAI e = instance as EnemyAI; VehicleController v = instance as VehicleController;
        if (e == null && v == null && instance != null)
        {
            var field = System.Linq.Enumerable.FirstOrDefault(
                instance.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic),
                f => typeof(EnemyAI).IsAssignableFrom(f.FieldType) || typeof(VehicleController).IsAssignableFrom(f.FieldType));
            var inner = field?.GetValue(instance);
            e = inner as EnemyAI; v = inner as VehicleController;
        }
        return PuckActors.Outside(e) ? PuckWorld.UpAt(e.transform.position) : v != null && PuckWorld.Near(v.transform.position) && !v.magnetedToShip ? PuckWorld.UpAt(v.transform.position) : Vector3.up;
    }
    /// <summary>
    /// An empty stored route reads as invalid, any other as complete.
    /// </summary>
    public static NavMeshPathStatus PathStatus(NavMeshPath path) => Paths.TryGetValue(path, out var p) ? (p.Length == 0 ? NavMeshPathStatus.PathInvalid : NavMeshPathStatus.PathComplete) : path.status;
    public static bool StaticPath(Vector3 a, Vector3 b, int mask, NavMeshPath path)
    {
        // Away from the world any stale entry is removed, so the corner hooks read the native
        // path.
        if (!PuckWorld.Near(a)) { if (path != null) Paths.Remove(path); return NavMesh.CalculatePath(a, b, mask, path); }
        var p = PuckSurface.Route(a, b); if (path != null) StorePath(path, p); return p.Length > 0;
    }
    public static bool Warp(NavMeshAgent agent, Vector3 p)
    {
        var m = PuckActors.Motor(agent);
        if (m == null) return agent.Warp(p);
        // The position is snapped to the surface, and the motor's goal is set to that same point.
        agent.transform.position = PuckSurface.Sample(p);
        m.SetGoal(agent.transform.position);
        return true;
    }
    /// <summary>
    /// Only q's forward direction is kept; the frame is rebuilt around the surface up at the
    /// transform.
    /// </summary>
    public static void Rotation(Transform t, Quaternion q) { var e = t.GetComponent<EnemyAI>(); t.rotation = PuckActors.Outside(e) ? PuckWorld.SurfaceFrame(PuckWorld.UpAt(t.position), q * Vector3.forward) : q; }
    public static void LocalEuler(Transform t, Vector3 angles) { if (PuckActors.Outside(t.GetComponent<EnemyAI>())) Euler(t, angles); else t.localEulerAngles = angles; }
    /// <summary>
    /// owner comes last because Rewrite pushes this after the original six arguments. A ray within
    /// about 2.6 degrees of the actor's up (|dot| above 0.999) is re-aimed along the up at the ray
    /// origin, keeping its sign and length.
    /// </summary>
    public static bool ActorRay(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask, QueryTriggerInteraction triggers, object owner)
    {
        Vector3 up = Up(owner);
        if (up != Vector3.up && PuckWorld.Near(origin) && Mathf.Abs(Vector3.Dot(direction.normalized, up)) > .999f) direction = PuckWorld.UpAt(origin) * Mathf.Sign(Vector3.Dot(direction, up)) * direction.magnitude;
        return Physics.Raycast(origin, direction, out hit, distance, mask, triggers);
    }
    public static Vector3 Velocity(NavMeshAgent a) => PuckActors.Motor(a)?.Velocity ?? a.velocity;
    public static Vector3 Destination(NavMeshAgent a) => PuckActors.Motor(a)?.Destination ?? a.destination;
    public static bool OnMesh(NavMeshAgent a) => PuckActors.Motor(a) != null || a.isOnNavMesh;
    /// <summary>
    /// A non-agent Behaviour gives null from the cast, so Motor returns null and the real enabled
    /// value is read.
    /// </summary>
    public static bool Enabled(Behaviour a) => PuckActors.Motor(a as NavMeshAgent) is { } m ? m.Enabled : a.enabled;
    /// <summary>
    /// The real agent stays disabled; the requested state is only stored on the motor.
    /// </summary>
    public static void SetEnabled(Behaviour a, bool value) { var m = PuckActors.Motor(a as NavMeshAgent); if (m == null) a.enabled = value; else { m.Enabled = value; a.enabled = false; } }
    public static bool SetDestination(NavMeshAgent a, Vector3 p) { var m = PuckActors.Motor(a); if (m == null) return a.SetDestination(p); m.SetGoal(p); return true; }
    public static bool CalculatePath(NavMeshAgent a, Vector3 p, NavMeshPath path)
    {
        if (PuckActors.Motor(a) == null) { if (path != null) Paths.Remove(path); return a.CalculatePath(p, path); }
        // The route starts at the agent's transform, since the disabled agent has no position of
        // its own.
        var r = PuckSurface.Route(a.transform.position, p); if (path != null) StorePath(path, r); return r.Length > 0;
    }
    /// <summary>
    /// When the buffer is smaller than the route, corners are sampled evenly with both ends kept: a
    /// 10-point route into a 4-slot buffer takes indices 0, 3, 6, 9. A 1-slot buffer takes index 0;
    /// an empty route returns 0.
    /// </summary>
    public static int Corners(NavMeshPath path, Vector3[] buffer)
    {
        if (path == null) return 0; if (!Paths.TryGetValue(path, out var p)) return path.GetCornersNonAlloc(buffer);
        int count = Mathf.Min(buffer.Length, p.Length);
        for (int i = 0; i < count; i++) buffer[i] = p[Mathf.RoundToInt(i * (p.Length - 1f) / Mathf.Max(1, count - 1))];
        return count;
    }
    public static Vector3[] AllCorners(NavMeshPath path) => Paths.TryGetValue(path, out var p) ? p : path.corners;
    /// <summary>
    /// Outdoors only the yaw change is applied, as a turn about the surface up: current y 350 and
    /// requested 10 give DeltaAngle 20. Requested pitch and roll are ignored.
    /// </summary>
    public static void Euler(Transform t, Vector3 angles)
    {
        var e = t.GetComponent<EnemyAI>(); var p = t.GetComponent<PlayerControllerB>();
        if (PuckActors.Outside(e) || PuckWorld.Exterior(p)) { float delta = Mathf.DeltaAngle(t.eulerAngles.y, angles.y); t.rotation = Quaternion.AngleAxis(delta, PuckWorld.UpAt(t.position)) * t.rotation; }
        else t.eulerAngles = angles;
    }
    /// <summary>
    /// Special cases come before the general table. Each one reuses the original instruction object
    /// as ldarg_0, keeping its labels, so this is pushed after the operands the original
    /// instruction would have consumed and the helper takes them plus this.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Rewrite(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        bool instance = !__originalMethod.IsStatic;
        foreach (var instruction in instructions)
        {
            // In GiantKiwiAI the store to a Vector3's y field is replaced by KeepHeight, which
            // receives the address and value stfld would have used.
            if (instance && __originalMethod.DeclaringType == typeof(GiantKiwiAI) && instruction.opcode == System.Reflection.Emit.OpCodes.Stfld && instruction.operand is System.Reflection.FieldInfo field && field.DeclaringType == typeof(Vector3) && field.Name == "y")
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0; instruction.operand = null; yield return instruction;
                yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(GravitySpecies), nameof(GravitySpecies.KeepHeight)));
                continue;
            }
            if (instance && __originalMethod.DeclaringType == typeof(RadMechAI) && instruction.Calls(AccessTools.Method(typeof(Vector3), nameof(Vector3.MoveTowards))))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0; instruction.operand = null; yield return instruction;
                yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(GravitySpecies), nameof(GravitySpecies.FlightStep)));
                continue;
            }
            // Every three-argument Vector3 construction in RadMechAI instance methods goes through
            // FlightVector.
            if (instance && __originalMethod.DeclaringType == typeof(RadMechAI) && instruction.opcode == System.Reflection.Emit.OpCodes.Newobj && instruction.operand is System.Reflection.ConstructorInfo constructor && constructor.DeclaringType == typeof(Vector3) && constructor.GetParameters().Length == 3)
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0; instruction.operand = null; yield return instruction;
                yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(GravitySpecies), nameof(GravitySpecies.FlightVector)));
                continue;
            }
            if (instance && instruction.operand is System.Reflection.MethodInfo ray && ray.DeclaringType == typeof(Physics) && ray.Name == nameof(Physics.Raycast) && ray.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction) }))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0; instruction.operand = null; yield return instruction;
                yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(PuckActorHooks), nameof(ActorRay)));
                continue;
            }
            // The opcode becomes call even for callvirt sites, because every replacement is
            // static.
            if (instruction.operand is System.Reflection.MethodInfo method && replacements.TryGetValue(method, out var replacement))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = replacement; yield return instruction;
            }
            else
            {
                // Only instance methods are rewritten here, since Up needs this; down becomes the
                // negated Up, and static methods keep world up and down.
                if (instance && (instruction.Calls(AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up))) || instruction.Calls(AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.down)))))
                {
                    bool down = instruction.Calls(AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.down)));
                    instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0; instruction.operand = null; yield return instruction;
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(PuckActorHooks), nameof(Up)));
                    if (down) yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(Vector3), "op_UnaryNegation"));
                    continue;
                }
                // Allowed in static methods too, as Euler takes the transform itself.
                if (instruction.Calls(AccessTools.PropertySetter(typeof(Transform), nameof(Transform.eulerAngles))))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PuckActorHooks), nameof(Euler));
                }
                yield return instruction;
            }
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.Start))]
static class PuckEnemyStart
{
    /// <summary>
    /// Also run from the Awake prefix. A supported enemy near the world takes the enemyType from
    /// the first outside or daytime spawn entry whose prefab's EnemyAI has the same runtime type;
    /// with no level or no match it is unchanged.
    /// </summary>
    internal static void Prefix(EnemyAI __instance)
    {
        PuckWorld.Discover(false);
        if (!PuckWorld.Near(__instance.transform.position) || !PuckActors.Supported(__instance)) return;
        var level = StartOfRound.Instance?.currentLevel;
        var spawn = level?.OutsideEnemies.Concat(StartOfRound.Instance.currentLevel.DaytimeEnemies).FirstOrDefault(e => e.enemyType.enemyPrefab.GetComponent<EnemyAI>()?.GetType() == __instance.GetType());
        if (spawn != null) __instance.enemyType = spawn.enemyType;
    }
    static void Postfix(EnemyAI __instance)
    {
        // Runs after Start so the agent is there for the motor to attach to.
        if (PuckActors.Outside(__instance)) PuckActors.Motor(__instance.agent);
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyAI), "Awake")]
static class PuckEnemyAwake
{
    static void Prefix(EnemyAI __instance) => PuckEnemyStart.Prefix(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.NavigateTowardsTargetPlayer))]
static class PuckEnemyTarget
{
    /// <summary>
    /// The original is always skipped for outside enemies; a target inside the factory leaves the
    /// destination as it was.
    /// </summary>
    static bool Prefix(EnemyAI __instance)
    {
        if (!PuckActors.Outside(__instance)) return true;
        if (__instance.targetPlayer != null && !__instance.targetPlayer.isInsideFactory)
        {
            __instance.destination = PuckSurface.Sample(__instance.targetPlayer.transform.position);
            __instance.moveTowardsDestination = true;
        }
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.GetPathDistance))]
static class PuckEnemyDistance
{
    /// <summary>
    /// pathDistance is the sum of route segments: points (0,0,0), (3,4,0), (3,4,12) give 5 + 12 =
    /// 17. The result is true when any route exists.
    /// </summary>
    static bool Prefix(EnemyAI __instance, Vector3 targetPos, Vector3 sourcePos, ref bool __result)
    {
        if (!PuckActors.Outside(__instance)) return true;
        var path = PuckSurface.Route(sourcePos, targetPos);
        __instance.pathDistance = 0f;
        for (int i = 1; i < path.Length; i++) __instance.pathDistance += Vector3.Distance(path[i - 1], path[i]);
        __result = path.Length > 0;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.PathIsIntersectedByLineOfSight))]
static class PuckEnemyPath
{
    /// <summary>
    /// True (blocked) when no route exists. calculatePathDistance and avoidLineOfSight are ignored
    /// and pathDistance is always set. With LOS checking, any route point offset by its surface up
    /// that has a clear line to the target's camera also counts.
    /// </summary>
    static bool Prefix(EnemyAI __instance, Vector3 targetPos, bool calculatePathDistance, bool avoidLineOfSight, bool checkLOSToTargetPlayer, ref bool __result)
    {
        if (!PuckActors.Outside(__instance)) return true;
        var path = PuckSurface.Route(__instance.transform.position, targetPos);
        __instance.pathDistance = 0f;
        for (int i = 1; i < path.Length; i++) __instance.pathDistance += Vector3.Distance(path[i - 1], path[i]);
        __result = path.Length == 0;
        if (checkLOSToTargetPlayer && __instance.targetPlayer != null) __result |= path.Any(p => !Physics.Linecast(p + PuckWorld.UpAt(p), __instance.targetPlayer.gameplayCamera.transform.position, 301992193, QueryTriggerInteraction.Ignore));
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GetNavMeshPosition))]
static class PuckNavSample
{
    /// <summary>
    /// Near the world the sampled surface point is returned and the result flag is always set to
    /// found.
    /// </summary>
    static bool Prefix(RoundManager __instance, Vector3 pos, ref Vector3 __result)
    {
        if (!PuckWorld.Near(pos)) return true;
        __result = PuckSurface.Sample(pos);
        __instance.GotNavMeshPositionResult = true;
        return false;
    }
}
