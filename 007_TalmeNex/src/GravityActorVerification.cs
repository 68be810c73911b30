/*
 * Runs in-game self-checks for the radial gravity adaptation, throwing on the first failure, and
 * installs the per-species patches those checks exercise. Run and VerifyTransit each discover the
 * world, sync physics, build inactive fixture objects, assert through Check and destroy the
 * fixtures in finally blocks. GravitySpecies reads and writes private game fields by reflection,
 * and Install looks up every needed field before it patches anything. Most patches act only on
 * enemies that PuckActors.Outside admits or on positions PuckWorld.Near accepts, and otherwise let
 * the game's own code run. FlightStep keeps a per-enemy route cache that Clear empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
namespace TalmeNex;
// The project proves the same public gravity contract in Puck and Tyaur.
public static class GravityActorVerification
{
    /// <summary>
    /// Every assertion goes through here, and the fixed prefix on the exception message makes a
    /// failure easy to find in the log together with its reason.
    /// </summary>
    private static void Check(bool ok, string why)
    {
        if (!ok) throw new InvalidOperationException("GRAVITY_ACTOR_FIXTURE_FAILED " + why);
    }
    public static void Run()
    {
        // Discover(true) runs before RingMode is read, and SyncTransforms pushes pending transform
        // changes into physics so the surface queries below see them.
        PuckWorld.Discover(true);
        Check(PuckWorld.RingMode, "ring not active");
        Physics.SyncTransforms();
        PuckSurface.Clear();
        GameObject actor = new("Ring actor collision fixture");
        try
        {
            // The start lies 75 units below the centre and 8 along x, which is the angle-zero
            // point of the targets built in the loop.
            Vector3 start = PuckSurface.Sample(PuckWorld.Centre + new Vector3(8, -75, 0));
            // Each target is a further quarter turn round the ring in the y-z plane; at 180
            // degrees the cosine is -1, so the target is centre plus (8, 75, 0), opposite the
            // start.
            foreach (float theta in new[] { 90 * Mathf.Deg2Rad, 180 * Mathf.Deg2Rad, 270 * Mathf.Deg2Rad })
            {
                Vector3 to = PuckWorld.Centre + new Vector3(8, -Mathf.Cos(theta) * 75, Mathf.Sin(theta) * 75);
                Vector3[] route = PuckSurface.Route(start, to);
                Check(route.Length > 5, "no route to quarter " + theta);
                actor.transform.position = start;
                // i indexes the next waypoint, and guard caps the walk at 7000 motor steps so a
                // blocked follower ends the loop instead of hanging.
                int i = 0, guard = 0;
                while (i < route.Length && guard++ < 7000)
                {
                    // A waypoint counts as reached within 0.7 units, which is wider than the 0.15
                    // step, so the follower cannot step past it without registering.
                    if (Vector3.Distance(actor.transform.position, route[i]) < .7f) { i++; continue; }
                    Vector3 up = PuckWorld.UpAt(actor.transform.position);
                    // The heading is flattened onto the local tangent plane so the motor moves
                    // along the surface rather than into it.
                    PuckEnemyMotor.MoveSurface(actor.transform, Vector3.ProjectOnPlane(route[i] - actor.transform.position, up).normalized, .15f);
                }
                // If the guard runs out, i falls short of the route length and the message records
                // where the follower stopped.
                Check(i == route.Length, "ring follower blocked quarter=" + theta + " waypoint=" + i + " pos=" + actor.transform.position);
                // A dot product above 0.999 means the cruiser's acceleration at the target lies
                // within about 2.6 degrees of local down.
                Check(Vector3.Dot(PuckCruiserGravity.Acceleration(to).normalized, -PuckWorld.UpAt(to)) > .999f, "cruiser force");
                Debug.Log("TYAUR_ACTOR_ROUTE_OK quarter=" + theta + " nodes=" + route.Length + " steps=" + guard);
            }
            Type[] types =
            {
                typeof(MaskedPlayerEnemy), typeof(MouthDogAI), typeof(BaboonBirdAI),
                typeof(ForestGiantAI), typeof(FlowerSnakeEnemy), typeof(RadMechAI),
                typeof(GiantKiwiAI), typeof(DoublewingAI), typeof(DocileLocustBeesAI),
                typeof(RedLocustBees), typeof(CaveDwellerAI), typeof(CadaverBloomAI)
            };
            foreach (Type t in types)
            {
                GameObject gameObject = new("Gravity species fixture " + t.Name);
                // The object is made inactive before AddComponent so the enemy's Awake and Start
                // do not run inside the fixture.
                gameObject.SetActive(false);
                try
                {
                    gameObject.transform.position = start;
                    EnemyAI ai = (EnemyAI)gameObject.AddComponent(t);
                    ai.enabled = false;
                    ai.isOutside = true;
                    // isOutside alone must be enough for PuckActors.Outside to admit this type.
                    Check(PuckActors.Outside(ai), "species not enabled " + t.Name);
                    Vector3 up = PuckWorld.UpAt(start);
                    // Passing the identity rotation through the adapter must yield a root whose up
                    // matches the local surface up.
                    PuckActorHooks.Rotation(gameObject.transform, Quaternion.identity);
                    Check(Vector3.Dot(gameObject.transform.up, up) > .999f, "root rotation adapter " + t.Name);
                    // Every non-generic instance method with a body is rewritten, and at least one
                    // resulting instruction must call a method declared on PuckActorHooks or
                    // GravitySpecies.
                    Check(t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(m => m.GetMethodBody() != null && !m.ContainsGenericParameters)
                        .Any(m => PuckActorHooks.Rewrite(PuckVerification.ReadInstructions(m), m).Any(i =>
                            i.operand is MethodInfo c && (c.DeclaringType == typeof(PuckActorHooks) ||
                            c.DeclaringType == typeof(GravitySpecies)))), "no rewritten calls " + t.Name);
                    if (ai is GiantKiwiAI)
                    {
                        // The egg starts 75 units above the centre with a requested height of -2;
                        // for an admitted kiwi near the world KeepHeight leaves y alone, so it
                        // passes the over-70 check, whereas flattening would set y to -2.
                        Vector3 egg = PuckWorld.Centre + Vector3.up * 75;
                        GravitySpecies.KeepHeight(ref egg, -2, ai);
                        Check(egg.y > PuckWorld.Centre.y + 70, "kiwi ship-Y flattening");
                    }
                    if (ai is RadMechAI rad)
                    {
                        // In flight, with from equal to the bird's own position, FlightStep takes
                        // its curved branch instead of a straight MoveTowards.
                        AccessTools.Field(t, "inFlyingMode").SetValue(rad, true);
                        Vector3 landing = PuckWorld.Centre + new Vector3(8, 0, 75);
                        AccessTools.Field(t, "landingPosition").SetValue(rad, landing);
                        Vector3 step = GravitySpecies.FlightStep(start, landing, .2f, rad);
                        // The out value of Ground is the surface point under the step, so the dot
                        // product measures height along local up, which must be 2 within 0.1.
                        Check(PuckSurface.Ground(step, out Vector3 flightNormal) &&
                            Mathf.Abs(Vector3.Dot(step - flightNormal, PuckWorld.UpAt(step)) - 2) < .1f,
                            "Old Bird flight follows curved surface");
                    }
                    Debug.Log("GRAVITY_SPECIES_ADAPTER_OK " + t.Name);
                }
                finally { UnityEngine.Object.DestroyImmediate(gameObject); }
            }
            Debug.Log("TYAUR_ACTOR_FIXTURE_OK graph/follower/twelve species adapters/radial cruiser; live AI and network behaviour still require playtesting");
        }
        finally { UnityEngine.Object.DestroyImmediate(actor); PuckWorld.Clear(); }
    }
    public static void VerifyTransit()
    {
        // VerifyTransit works on either the sphere or the ring, so it only requires an active
        // radial scene.
        PuckWorld.Discover(true);
        Check(PuckWorld.Active, "radial scene not active");
        Physics.SyncTransforms();
        // The private static prefix is invoked through reflection; its second parameter is by
        // reference, so the result is written back into args[1].
        MethodInfo prefix = typeof(RadialTransitOutside).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
        // The outside point is sampled 74 units forward of the centre in ring mode and 38 units
        // below it on the sphere.
        Vector3 outsidePosition = PuckSurface.Sample(PuckWorld.Centre + (PuckWorld.RingMode ? Vector3.forward * 74 : Vector3.down * 38));
        foreach (Type type in new[] { typeof(CaveDwellerAI), typeof(CadaverBloomAI) })
        {
            GameObject gameObject = new("Transit fixture " + type.Name);
            gameObject.SetActive(false);
            try
            {
                gameObject.transform.position = outsidePosition;
                EnemyAI ai = (EnemyAI)gameObject.AddComponent(type);
                object[] args = { ai, false };
                prefix.Invoke(null, args);
                Check((bool)args[1], "outside flag did not override native altitude");
                ai.isOutside = true;
                Check(PuckActors.Outside(ai), "surface actor not admitted");
                PuckActorHooks.Rotation(gameObject.transform, Quaternion.identity);
                Check(Vector3.Dot(gameObject.transform.up, PuckWorld.UpAt(outsidePosition)) > .999f, "transit actor lost local up");
                // With the flag reset to false, the prefix must leave it false at this far
                // position, and PuckActors.Outside must refuse the enemy even though isOutside is
                // still true.
                gameObject.transform.position = new Vector3(4079, -219, 70);
                args[1] = false;
                prefix.Invoke(null, args);
                Check(!(bool)args[1] && !PuckActors.Outside(ai), "native dungeon incorrectly got radial gravity");
            }
            finally { UnityEngine.Object.DestroyImmediate(gameObject); }
        }
        GameObject player = new("Bloom death ray fixture");
        player.SetActive(false);
        try
        {
            player.transform.position = outsidePosition;
            PlayerControllerB body = player.AddComponent<PlayerControllerB>();
            body.isPlayerDead = true;
            body.isInsideFactory = false;
            // A dead outdoor player's infection ray must point opposite local up, while an indoor
            // one keeps world down.
            Check(Vector3.Dot(RadialTransitSpecies.InfectionDown(body), -PuckWorld.UpAt(outsidePosition)) > .999f, "outdoor infection ray is not radial");
            body.isInsideFactory = true;
            Check(RadialTransitSpecies.InfectionDown(body) == Vector3.down, "indoor infection ray changed");
        }
        finally { UnityEngine.Object.DestroyImmediate(player); }
        Debug.Log("RADIAL_TRANSIT_OK " + (PuckWorld.RingMode ? "Tyaur" : "Puck") + " Maneater and Bloom regions/orientation, native dungeon and infection ray");
        PuckWorld.Clear();
    }
}
// Species-local quaternions and networked vectors depend on the runtime class,
// so keep their rewritten calls on one typed adapter surface.
public static class GravitySpecies
{
    public static void Clear() { flights.Clear(); }
    /// <summary>
    /// The lookup throws MissingFieldException instead of returning null; Get and Set resolve the
    /// field on the object's runtime type.
    /// </summary>
    static FieldInfo Field(Type t, string n) => AccessTools.Field(t, n) ?? throw new MissingFieldException(t.Name, n);
    internal static T Get<T>(object obj, string name) => (T)Field(obj.GetType(), name).GetValue(obj);
    static void Set(object obj, string name, object value) => Field(obj.GetType(), name).SetValue(obj, value);
    public static void Install(Harmony h)
    {
        // These lookups run for their throwing side effect, so a missing private field makes
        // Install fail before any patch is applied.
        foreach (string name in new[] { "leaping", "leapDirection", "leapTime", "hitWallInLeap", "fallFromLeapTimer", "fallingFromLeap" }) Field(typeof(FlowerSnakeEnemy), name);
        foreach (string name in new[] { "inFlyingMode", "landingPosition", "finishingFlight" }) Field(typeof(RadMechAI), name);
        Field(typeof(GiantKiwiAI), "birdNest");
        h.Patch(AccessTools.Method(typeof(FlowerSnakeEnemy), "DoLeapAndDropPhysics"), prefix: new HarmonyMethod(typeof(GravitySpecies), nameof(Leap)));
        h.Patch(AccessTools.Method(typeof(GiantKiwiAI), "SpawnNestEggs"), prefix: new HarmonyMethod(typeof(GravitySpecies), nameof(KiwiNest)));
        h.Patch(AccessTools.Method(typeof(DoublewingAI), "TryLanding"), prefix: new HarmonyMethod(typeof(GravitySpecies), nameof(BirdLanding)));
        // The Spawn overload that takes one bool is selected by its parameter list.
        h.Patch(AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.Spawn), new[] { typeof(bool) }), prefix: new HarmonyMethod(typeof(GravitySpecies), nameof(NestSpawn)));
    }
    // Preserve relative vertical consequences while using one common reference on a shell.
    public static void KeepHeight(ref Vector3 v, float y, object owner)
    {
        // Admitted outside enemies near the world keep the vertical component they already have;
        // every other case is flattened to the requested height.
        if (!(owner is EnemyAI actor && PuckActors.Outside(actor) && PuckWorld.Near(v))) v.y = y;
    }
    static void AlignNest(GameObject g)
    {
        if (g != null && PuckWorld.Near(g.transform.position) && g.GetComponent<EnemyAINestSpawnObject>() != null)
            g.transform.rotation = PuckWorld.SurfaceFrame(PuckWorld.UpAt(g.transform.position), g.transform.forward);
    }
    /// <summary>
    /// This runs before every NetworkObject spawn, so nests created through any path get aligned.
    /// </summary>
    static void NestSpawn(NetworkObject __instance) { AlignNest(__instance.gameObject); }
    /// <summary>
    /// With a void return this prefix never skips SpawnNestEggs; it only realigns the nest and the
    /// kiwi before it.
    /// </summary>
    static void KiwiNest(GiantKiwiAI __instance)
    {
        if (!PuckActors.Outside(__instance)) return;
        AlignNest(Get<GameObject>(__instance, "birdNest"));
        Transform t = __instance.transform;
        t.rotation = PuckWorld.SurfaceFrame(PuckWorld.UpAt(t.position), t.forward);
    }
    static bool BirdLanding(DoublewingAI __instance, ref bool __result)
    {
        // Returning true runs the game's own landing; every later return is false, which skips it
        // and leaves __result false unless all the tests below pass.
        if (!PuckActors.Outside(__instance)) return true;
        __result = false;
        if (!PuckSurface.Ground(__instance.transform.position, out Vector3 landing)) return false;
        // Landing is refused when any player collider lies within 16 units of the landing point.
        if (StartOfRound.Instance != null && Physics.CheckSphere(landing, 16, StartOfRound.Instance.playersMask, QueryTriggerInteraction.Ignore)) return false;
        // A landing more than a unit away is reached by pathing there and warping the agent to the
        // destination; a nearer one lands in place.
        if (Vector3.Distance(landing, __instance.transform.position) > 1)
        {
            if (!__instance.SetDestinationToPosition(landing, true)) return false;
            PuckActorHooks.Warp(__instance.agent, __instance.destination);
        }
        __result = true; return false;
    }
    // Advance along cached shell geodesics instead of flattening above ramps.
    // The cache follows pursuit targets without spending any route search every frame.
    static readonly Dictionary<int, FlightRoute> flights = new();
    sealed class FlightRoute
    {
        public Vector3 Goal; public Vector3[] Points; public int Index; public float Expires;
    }
    public static Vector3 FlightStep(Vector3 from, Vector3 to, float distance, RadMechAI owner)
    {
        // Outside the adapted case, or when from is more than 0.01 from the bird's current
        // position, the step is a straight MoveTowards.
        if (!PuckActors.Outside(owner) || !Get<bool>(owner, "inFlyingMode") || Vector3.Distance(from, owner.transform.position) > .01f)
            return Vector3.MoveTowards(from, to, distance);
        if (!PuckSurface.Ground(from, out Vector3 groundFrom)) return from;
        Vector3 up = PuckWorld.UpAt(from);
        Vector3 tangent = Vector3.ProjectOnPlane(to - from, up);
        int id = owner.GetInstanceID();
        // A route is rebuilt after two seconds or when the goal has moved more than three units,
        // so a goal drifting by 2 units keeps the old route.
        if (!flights.TryGetValue(id, out FlightRoute route) || Time.time > route.Expires || Vector3.Distance(route.Goal, to) > 3)
            flights[id] = route = new FlightRoute { Goal = to, Points = PuckSurface.Route(groundFrom, to), Expires = Time.time + 2 };
        while (route.Index < route.Points.Length && Vector3.Distance(route.Points[route.Index], groundFrom) < 1) route.Index++;
        Vector3 target = route.Index < route.Points.Length ? route.Points[route.Index] : to;
        if (target != Vector3.zero)
            tangent = Vector3.ProjectOnPlane(target - groundFrom, up);
        // The move is capped at the tangent length: with distance 0.2 a waypoint 5 units away
        // gives a 0.2 step, one 0.1 away gives 0.1; the result is re-grounded and lifted two
        // units.
        if (!PuckSurface.Ground(groundFrom + tangent.normalized * Mathf.Min(distance, tangent.magnitude), out Vector3 ground)) return from;
        return ground + PuckWorld.UpAt(ground) * 2;
    }
    // Teleport vectors aimed at the landing position are moved to two units above the curved ground.
    public static Vector3 FlightVector(float x, float y, float z, RadMechAI owner)
    {
        Vector3 v = new(x, y, z);
        if (!PuckActors.Outside(owner) || !Get<bool>(owner, "inFlyingMode")) return v;
        Vector3 landing = Get<Vector3>(owner, "landingPosition");
        // Only a vector whose x and z match the landing point and whose y matches the bird's
        // height, each within 0.001, is replaced.
        return Mathf.Abs(x - landing.x) < .001f && Mathf.Abs(z - landing.z) < .001f &&
            Mathf.Abs(y - owner.transform.position.y) < .001f && PuckSurface.Ground(landing, out Vector3 ground) ? ground + PuckWorld.UpAt(ground) * 2 : v;
    }
    // Flower snake leaps along the tangent shell and stops short of tunnelling through a wall.
    static bool Leap(FlowerSnakeEnemy __instance)
    {
        FlowerSnakeEnemy snake = __instance;
        if (!PuckActors.Outside(snake)) return true;
        // Frame time is capped at 0.05 seconds so a long frame cannot move the snake far in one
        // step.
        float delta = Mathf.Min(Time.deltaTime, .05f);
        if (Get<bool>(snake, "fallingFromLeap"))
        {
            float timer = Get<float>(snake, "fallFromLeapTimer") - delta;
            Set(snake, "fallFromLeapTimer", timer);
            // While falling, the snake closes on its landing point at five units per second until
            // the timer runs out or it is within 0.02.
            snake.transform.position = Vector3.MoveTowards(snake.transform.position, snake.landingPoint, 5 * delta);
            if (timer <= 0 || Vector3.Distance(snake.transform.position, snake.landingPoint) < .02f)
            {
                if (snake.IsOwner) PuckActorHooks.SetEnabled(snake.agent, true);
                snake.inSpecialAnimation = false; Set(snake, "fallingFromLeap", false);
            }
        }
        if (!Get<bool>(snake, "leaping") || snake.clingingToPlayer != null) return false;
        bool wall = Get<bool>(snake, "hitWallInLeap");
        // Time runs double after a wall hit, and the multiplier is floored at 0.1: with delta 0.02
        // and multiplier 1, leapTime gains 0.02, or 0.04 after a wall hit.
        float leapTime = Get<float>(snake, "leapTime") + delta * (wall ? 2 : 1) / Mathf.Max(.1f, snake.leapTimeMultiplier);
        Set(snake, "leapTime", leapTime);
        if (!PuckSurface.Ground(snake.transform.position, out Vector3 ground) || leapTime > 1) { snake.StopLeapOnLocalClient(true, ground); return false; }
        Vector3 up = PuckWorld.UpAt(ground);
        Vector3 toward = Vector3.ProjectOnPlane(Get<Vector3>(snake, "leapDirection"), up).normalized;
        // After a wall hit the forward step is zero, so the snake only follows its height curve in
        // place; no ground ahead counts as a wall hit.
        if (!PuckSurface.Ground(ground + toward * (wall ? 0 : snake.leapSpeedMultiplier * delta), out Vector3 target))
        { Set(snake, "hitWallInLeap", true); return false; }
        float length = Mathf.Max(.1f, snake.leapVerticalCurve.Evaluate(leapTime) * snake.leapVerticalMultiplier);
        Vector3 raised = target + PuckWorld.UpAt(target) * length;
        int mask = 301992193;
        // A blocked straight path leaves the snake where it is, and past 0.45 of the leap the
        // block also counts as a wall hit.
        if (Physics.Linecast(snake.transform.position, raised, mask, QueryTriggerInteraction.Ignore)) { if (leapTime > .45f) Set(snake, "hitWallInLeap", true); return false; }
        snake.transform.position = raised;
        snake.transform.rotation = PuckWorld.SurfaceFrame(PuckWorld.UpAt(raised), toward);
        return false;
    }
}
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PositionEdgeCheck))]
static class GravityNestEdge
{
    /// <summary>
    /// Near the world the game's edge check is skipped and the surface sample at the position is
    /// returned instead.
    /// </summary>
    static bool Prefix(Vector3 position, float width, ref Vector3 __result)
    {
        if (!PuckWorld.Near(position)) return true;
        __result = PuckSurface.Sample(position); return false;
    }
}
[HarmonyPatch(typeof(EnemyAI), "Update")]
static class GravityEnemyGround
{
    // Only Old Birds are snapped back to the shell, never during an active special animation or
    // while flying, where FlightStep holds them two units up.
    static void Postfix(EnemyAI __instance)
    {
        // Only the owner corrects the position, and only when the Old Bird is more than one unit
        // from its ground point.
        if (!PuckActors.Outside(__instance) || __instance.inSpecialAnimation || !__instance.IsOwner) return;
        if (__instance is RadMechAI && !GravitySpecies.Get<bool>(__instance, "inFlyingMode") && PuckSurface.Ground(__instance.transform.position, out Vector3 g) &&
            Vector3.Distance(g, __instance.transform.position) > 1) __instance.transform.position = g;
    }
}
[HarmonyPatch(typeof(DoublewingAI), "Update")]
static class GravityBirdFrame
{
    static void Postfix(DoublewingAI __instance)
    {
        // Each frame the Body rotation is rebuilt from local up while keeping its current forward.
        if (PuckActors.Outside(__instance) && __instance.Body != null)
            __instance.Body.rotation = PuckWorld.SurfaceFrame(PuckWorld.UpAt(__instance.Body.position), __instance.Body.forward);
    }
}
