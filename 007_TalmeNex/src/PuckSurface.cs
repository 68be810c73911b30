/*
 * Gives enemies outside a navigation graph on curved gravity surfaces and moves them along it.
 * PuckSurface builds the graph once and caches it in the static points, edges and valid arrays
 * until Clear runs. The graph is a sphere grid, a ring layout, a custom seed set, or a mesh loaded
 * from the scene. Ground and Edge decide which nodes and links exist, and Route runs A* over them.
 * PuckEnemyMotor takes each owned enemy's goal, asks Route for waypoints and walks them in short
 * checked steps with MoveSurface. It hands control back to the NavMesh agent and removes itself
 * once the enemy is no longer outside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace TalmeNex;

public static class PuckSurface
{
    /// <summary>
    /// Layer mask used by every ground raycast and body sphere cast in this file, including
    /// MoveSurface.
    /// </summary>
    public const int Mask = 301992193;
    /// <summary>
    /// Sample only snaps to real terrain within this many units of the nearest graph node.
    /// </summary>
    private const float MaximumNodeDistance = 3f;
    /// <summary>
    /// Node positions in world space, indexed the same as edges and valid; null until a build or
    /// load runs.
    /// </summary>
    private static Vector3[] points;
    /// <summary>
    /// Adjacency lists; every link is added in both directions.
    /// </summary>
    private static List<int>[] edges;
    /// <summary>
    /// False for nodes without ground or outside the largest connected region; Nearest also skips
    /// nodes with no edges.
    /// </summary>
    private static bool[] valid;
    public static int Count => points?.Length ?? 0;

    /// <summary>
    /// Sphere grid size: rows 1..31 are used (the poles are separate nodes) with 64 columns each.
    /// </summary>
    private const int Rows = 32;
    private const int Columns = 64;

    /// <summary>
    /// Rebuilds the ring graph and exports it as a line mesh, one segment per kept edge. Only valid
    /// nodes are exported, so remap turns old node ids into the packed vertex order. Vertices are
    /// stored relative to PuckWorld.Centre.
    /// </summary>
    public static Mesh BakeNavigation()
    {
        // Clear comes first so BuildRing fills fresh arrays and cached routes are dropped.
        Clear();
        BuildRing();
        var indices = Enumerable.Range(0, points.Length).Where(i => valid[i]).ToArray();
        var remap = indices.Select((id, n) => new { id, n }).ToDictionary(p => p.id, p => p.n);
        var triangles = new List<int>();
        foreach (var i in indices)
        foreach (var j in edges[i])
            if (j > i && valid[j])
            {
                triangles.Add(remap[i]);
                triangles.Add(remap[j]);
            }

        var mesh = new Mesh
        {
            name = "Tyaur baked navigation",
            indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            vertices = indices.Select(i => points[i] - PuckWorld.Centre).ToArray(),
        };
        mesh.SetIndices(triangles.ToArray(), MeshTopology.Lines, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Loads a baked line mesh from the scene and turns each index pair into a two-way edge.
    /// Vertices are moved to world space with the filter's transform. Returns false when the
    /// object, filter or mesh is missing, so Build falls back to BuildRing.
    /// </summary>
    private static bool LoadNavigation()
    {
        var root = GameObject.Find("MelmetecTyaurProject_InnerRing");
        var filter = root?.transform.Find("Baked radial navigation")?.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null)
            return false;
        var total = Stopwatch.StartNew();
        var mesh = filter.sharedMesh;
        points = mesh.vertices.Select(p => filter.transform.TransformPoint(p)).ToArray();
        edges = points.Select(_ => new List<int>()).ToArray();
        // All loaded nodes count as valid; no ground or connectivity check runs on them.
        valid = Enumerable.Repeat(true, points.Length).ToArray();
        var indices = mesh.GetIndices(0);
        for (var i = 0; i < indices.Length; i += 2)
        {
            edges[indices[i]].Add(indices[i + 1]);
            edges[indices[i + 1]].Add(indices[i]);
        }

        UnityEngine.Debug.Log($"TYAUR_NAV_LOADED nodes={points.Length} milliseconds={total.ElapsedMilliseconds}");
        return points.Length > 0;
    }

    /// <summary>
    /// Drops the cached graph so the next Build starts over, and clears the stored actor paths that
    /// were made from it.
    /// </summary>
    public static void Clear()
    {
        points = null;
        edges = null;
        valid = null;
        PuckActorHooks.Paths.Clear();
    }
    /// <summary>
    /// Casts the current surface's ground ray and checks hits nearest first. Hits on enemies,
    /// vehicles, players and grabbable items are skipped, as are colliders with no ancestor named
    /// GravitySurfaces.Marker. The first remaining hit decides the result. If its normal is less
    /// than 0.55 aligned with local up, the method returns false instead of looking further. On
    /// failure, ground stays at the input position.
    /// </summary>
    public static bool Ground(Vector3 position, out Vector3 ground)
    {
        var up = PuckWorld.UpAt(position);
        ground = position;
        foreach (var hit in Physics.RaycastAll(GravitySurfaces.Current.GroundRay(position), GravitySurfaces.Current.ProbeDistance, Mask, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance))
        {
            if (hit.collider.GetComponentInParent<EnemyAI>() != null
                || hit.collider.GetComponentInParent<VehicleController>() != null
                || hit.collider.GetComponentInParent<global::GameNetcodeStuff.PlayerControllerB>() != null
                || hit.collider.GetComponentInParent<GrabbableObject>() != null)
                continue;
            if (!hit.collider.GetComponentsInParent<Transform>().Any(t => t.name == GravitySurfaces.Marker))
                continue;
            if (Vector3.Dot(hit.normal, up) < 0.55f)
                return false;
            // Lifts the point 0.04 along up so it sits just above the collider.
            ground = hit.point + up * .04f;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tests whether a body can walk from a to b. The path is sampled about every 0.7 units along
    /// the surface's Interpolate. Each sample must find ground, must not rise or fall too much, and
    /// must have a clear sphere sweep at body height. For example, 2 units gives ceil(2.86) = 3
    /// steps.
    /// </summary>
    public static bool Edge(Vector3 a, Vector3 b, float radius = .55f)
    {
        var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / .7f));
        var previous = a;
        for (var step = 1; step <= steps; step++)
        {
            if (!Ground(GravitySurfaces.Current.Interpolate(a, b, step / (float)steps), out var next))
                return false;
            var up = PuckWorld.UpAt(next);
            var tangent = next - previous;
            var drop = Mathf.Abs(Vector3.Dot(tangent, up));
            // Allowed height change is 0.9 of the horizontal move, but never less than 0.4. A 0.3
            // horizontal step may therefore climb 0.4.
            var allowable = Mathf.Max(.4f, Vector3.ProjectOnPlane(tangent, up).magnitude * .9f);
            if (drop > allowable)
                return false;
            // The sweep runs 1.05 above the feet so small bumps in the floor do not block it.
            var bodyA = previous + PuckWorld.UpAt(previous) * 1.05f;
            var bodyB = next + up * 1.05f;
            if (Physics.SphereCast(bodyA, radius, (bodyB - bodyA).normalized, out _, Vector3.Distance(bodyA, bodyB),
                    Mask, QueryTriggerInteraction.Ignore))
                return false;
            previous = next;
        }
        return true;
    }

    /// <summary>
    /// Fills the cache once per Clear and picks the builder by surface type. Inner cylinders use
    /// the baked mesh, or BuildRing if none is found. Surfaces that are not spheres use
    /// BuildCustom. Spheres get the grid built inline below.
    /// </summary>
    public static void Build()
    {
        if (points != null)
            return;
        var surface = GravitySurfaces.Current;
        if (surface is InnerCylinderGravitySurface)
        {
            if (!LoadNavigation())
                BuildRing();
            return;
        }

        if (surface is not SphereGravitySurface)
        {
            BuildCustom();
            return;
        }

        // 31 used rows times 64 columns is 1984 grid nodes, plus two poles.
        var count = 1986;
        points = new Vector3[count];
        edges = new List<int>[count];
        valid = new bool[count];
        for (var r = 1; r < Rows; r++)
        for (var c = 0; c < Columns; c++)
        {
            var a = r * Mathf.PI / Rows;
            var b = c * Mathf.PI * 2 / Columns;
            // Row 1 starts at index 0. For example, r = 2, c = 5 gives index 69.
            var i = (r - 1) * Columns + c;
            // Spherical-to-Cartesian point at radius 40; a is the angle from the top pole and b
            // the angle around the axis.
            var point = PuckWorld.Centre + new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * 40;
            valid[i] = Ground(point, out points[i]);
        }
        valid[count - 2] = Ground(PuckWorld.Centre + Vector3.up * 40, out points[count - 2]);
        valid[count - 1] = Ground(PuckWorld.Centre + Vector3.down * 40, out points[count - 1]);
        for (var i = 0; i < count; i++)
            edges[i] = new List<int>();
        // Links a pair only when a < b. Self-pairs are rejected, and because neighbour links are
        // symmetric, every pair is tested once from its lower index. Both ends must be valid and
        // pass Edge.
        void Link(int a, int b)
        {
            if (a >= b || !valid[a] || !valid[b] || !Edge(points[a], points[b]))
                return;
            edges[a].Add(b);
            edges[b].Add(a);
        }
        for (var r = 1; r < Rows; r++)
        for (var c = 0; c < Columns; c++)
        {
            var i = (r - 1) * Columns + c;
            // The 3x3 neighbourhood, with columns wrapping; rows outside 1..31 are skipped.
            for (var row = -1; row <= 1; row++)
            for (var sweep = -1; sweep <= 1; sweep++)
            {
                var nextRow = r + row;
                if (nextRow > 0 && nextRow < Rows)
                    Link(i, (nextRow - 1) * Columns + (c + sweep + Columns) % Columns);
            }
            // Join the first and last rows to the pole points.
            if (r == 1)
                Link(i, count - 2);
            if (r == Rows - 1)
                Link(i, count - 1);
        }
        // Keep only the largest connected region.
        var grouped = new bool[count];
        var best = new List<int>();
        for (var start = 0; start < count; start++)
        {
            if (!valid[start] || grouped[start])
                continue;
            var component = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(start);
            grouped[start] = true;
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                component.Add(i);
                foreach (var j in edges[i])
                    if (!grouped[j])
                    {
                        grouped[j] = true;
                        queue.Enqueue(j);
                    }
            }
            if (component.Count > best.Count)
                best = component;
        }
        var keep = new HashSet<int>(best);
        for (var i = 0; i < count; i++)
            valid[i] &= keep.Contains(i);
        UnityEngine.Debug.Log($"PUCK_NAV_GRAPH connected nodes={valid.Count(v => v)} edges={edges.Where((e,i)=>valid[i]).Sum(e => e.Count) / 2}");
    }

    /// <summary>
    /// Builds the graph from the surface's seed points. Each valid seed tries up to its 12 nearest
    /// higher-index seeds closer than 7 units (squared distance under 49), and keeps the pair if
    /// Edge passes. Only the largest connected component stays valid.
    /// </summary>
    private static void BuildCustom()
    {
        var seeds = GravitySurfaces.Current.NavigationSeeds().ToArray();
        var count = seeds.Length;
        points = new Vector3[count];
        edges = new List<int>[count];
        valid = new bool[count];
        for (var i = 0; i < count; i++)
        {
            valid[i] = Ground(seeds[i], out points[i]);
            edges[i] = new List<int>();
        }

        for (var a = 0; a < count; a++)
        {
            if (!valid[a])
                continue;
            // Local nearest-neighbour bake.
            foreach (var b in Enumerable.Range(0, count).Where(b => b > a && valid[b] &&
                         (points[a] - points[b]).sqrMagnitude < 49f).OrderBy(b => (points[a] - points[b]).sqrMagnitude).Take(12))
                if (Edge(points[a], points[b]))
                {
                    edges[a].Add(b);
                    edges[b].Add(a);
                }
        }
        var graphSeen = new bool[count];
        var biggest = new List<int>();
        for (var start = 0; start < count; start++)
        {
            if (!valid[start] || graphSeen[start]) continue;
            var component = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(start); graphSeen[start] = true;
            while (queue.Count > 0)
            {
                var i = queue.Dequeue(); component.Add(i);
                foreach (var j in edges[i]) if (!graphSeen[j]) { graphSeen[j] = true; queue.Enqueue(j); }
            }
            if (component.Count > biggest.Count) biggest = component;
        }
        var keepGraph = new HashSet<int>(biggest);
        for (var i = 0; i < count; i++) valid[i] &= keepGraph.Contains(i);
        UnityEngine.Debug.Log($"GRAVITY_CUSTOM_NAV_GRAPH connected={biggest.Count}");
    }

    /// <summary>
    /// Treats the seeds as consecutive groups of 15: the group number is the ring and the position
    /// in the group is the sweep. Rings wrap around, so the last links to the first, but sweep
    /// positions do not wrap. Seeds after the last full group of 15 get no links.
    /// </summary>
    private static void BuildRing()
    {
        var seeds = GravitySurfaces.Current.NavigationSeeds().ToArray();
        var count = seeds.Length;
        points = new Vector3[count];
        valid = new bool[count];
        edges = new List<int>[count];

        for (var i = 0; i < count; i++)
        {
            valid[i] = Ground(seeds[i], out points[i]);
            edges[i] = new List<int>();
        }

        var rings = count / 15;
        for (var ring = 0; ring < rings; ring++)
        for (var sweep = 0; sweep < 15; sweep++)
        {
            var i = ring * 15 + sweep;
            if (!valid[i])
                continue;
            for (var row = -1; row <= 1; row++)
            for (var side = -1; side <= 1; side++)
            {
                var nextSweep = sweep + side;
                if (nextSweep < 0 || nextSweep >= 15)
                    continue;
                // Adding rings before the modulo keeps row = -1 on ring 0 from going negative.
                var j = ((ring + row + rings) % rings) * 15 + nextSweep;
                // Wrapped pairs are skipped from the higher index and linked when the lower index
                // visits them, so each pair is tried once.
                if (j <= i || !valid[j])
                    continue;
                if (!Edge(points[i], points[j]))
                    continue;
                edges[i].Add(j);
                edges[j].Add(i);
            }
        }

        // Keep only the largest connected band.
        var seen = new bool[count];
        var best = new List<int>();
        for (var start = 0; start < count; start++)
        {
            if (!valid[start] || seen[start])
                continue;
            var path = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(start);
            seen[start] = true;
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                path.Add(i);
                foreach (var j in edges[i])
                    if (!seen[j])
                    {
                        seen[j] = true;
                        queue.Enqueue(j);
                    }
            }
            if (path.Count > best.Count)
                best = path;
        }
        var keep = new HashSet<int>(best);
        for (var i = 0; i < count; i++)
            valid[i] &= keep.Contains(i);
        UnityEngine.Debug.Log($"TYAUR_NAV_GRAPH connected={best.Count} / {count}");
    }

    /// <summary>
    /// Linear scan for the closest usable node by squared distance; returns -1 when none exists.
    /// </summary>
    private static int Nearest(Vector3 p)
    {
        var found = -1;
        var distance = float.MaxValue;
        for (var i = 0; i < points.Length; i++)
        {
            if (!valid[i] || edges[i].Count == 0)
                continue;
            var d = (points[i] - p).sqrMagnitude;
            if (d < distance)
            {
                distance = d;
                found = i;
            }
        }
        return found;
    }

    /// <summary>
    /// Builds the graph if needed, then picks a stand-point near p. Real ground under p is used
    /// only if it is within 3 units of the nearest node and Edge connects them. Otherwise the node
    /// itself is used. p comes back unchanged when the graph has no usable node.
    /// </summary>
    public static Vector3 Sample(Vector3 p)
    {
        Build();
        var node = Nearest(p);
        if (node < 0)
            return p;
        // Use actual terrain or the supplied navigation point; never teleport a monster through the
        // shell to a disconnected anchor.
        return Ground(p, out var actual) && Vector3.Distance(actual, points[node]) < MaximumNodeDistance
               && Edge(points[node], actual)
            ? actual
            : points[node];
    }

    /// <summary>
    /// A* from the node nearest start to the node nearest destination, using straight-line distance
    /// as the heuristic. Returns an empty array if either node is missing or the goal cannot be
    /// reached. If both ends map to the same node, the path is that single point.
    /// </summary>
    public static Vector3[] Route(Vector3 start, Vector3 destination)
    {
        Build();
        var from = Nearest(start);
        var to = Nearest(destination);
        if (from < 0 || to < 0)
            return Array.Empty<Vector3>();

        var distance = Enumerable.Repeat(float.PositiveInfinity, points.Length).ToArray();
        var previous = Enumerable.Repeat(-1, points.Length).ToArray();
        var done = new bool[points.Length];
        distance[from] = 0;
        // The set is ordered by score, with ties broken by node id. Entries are found and removed
        // by their exact stored score, which is recomputed from distance[other] plus the
        // heuristic.
        var set = new SortedSet<(float score, int node)>();
        set.Add((Vector3.Distance(points[from], points[to]), from));
        while (set.Count > 0)
        {
            var (_, node) = set.Min;
            set.Remove(set.Min);
            // A node that is already done can still come up here; it is skipped.
            if (done[node])
                continue;
            if (node == to)
                break;
            done[node] = true;
            foreach (var other in edges[node])
            {
                if (done[other])
                    continue;
                var tentative = distance[node] + Vector3.Distance(points[node], points[other]);
                if (tentative >= distance[other])
                    continue;
                var heuristic = Vector3.Distance(points[other], points[to]);
                set.Remove((distance[other] + heuristic, other));
                distance[other] = tentative;
                previous[other] = node;
                set.Add((tentative + heuristic, other));
            }
        }
        if (float.IsPositiveInfinity(distance[to]))
            return Array.Empty<Vector3>();
        var path = new List<Vector3>();
        // Walks back through previous until the start node, whose previous is -1.
        for (var i = to; i >= 0; i = previous[i]) path.Add(points[i]);
        path.Reverse();
        // The sampled goal is added last only if it can be walked to from the final node.
        var goal = Sample(destination);
        if (Edge(path.Last(), goal))
            path.Add(goal);
        return path.ToArray();
    }
}

/// <summary>Owner-only surface motion. The game's AI still computes the desired destination;
/// this component replaces the planar navigation step.</summary>
public sealed class PuckEnemyMotor : MonoBehaviour
{
    /// <summary>
    /// The game AI whose choices are followed and whose agent speed and turn rate are used.
    /// </summary>
    public EnemyAI Enemy;
    public bool Enabled = true;
    /// <summary>
    /// Measured displacement per second from the last Step, not a command.
    /// </summary>
    public Vector3 Velocity;
    public Vector3 Destination;
    /// <summary>
    /// Current waypoints and the index of the next one to reach.
    /// </summary>
    private Vector3[] route = Array.Empty<Vector3>();
    private int waypoint;
    /// <summary>
    /// Time before which a new goal close to the requested one does not trigger a repath.
    /// </summary>
    private float repathAt;
    /// <summary>
    /// Seconds spent barely moving while speed is above 1.
    /// </summary>
    private float blockedFor;
    /// <summary>
    /// Goal used for the last Route call.
    /// </summary>
    private Vector3 requested;

    // Feet follow terrain; the body stays above the ground and may yaw about local up.
    public static void MoveSurface(Transform actor, Vector3 tangent, float travel)
    {
        // Splits travel into sub-steps of at most 0.2. For example, 0.5 becomes 3 steps of about
        // 0.167. Each sub-step must find ground, change height by at most 0.5 and pass a body
        // sweep of radius 0.5. The first failing sub-step stops the move, and earlier progress is
        // kept.
        var steps = Mathf.Max(1, Mathf.CeilToInt(travel / .2f));
        for (var i = 0; i < steps; i++)
        {
            var before = actor.position;
            if (!PuckSurface.Ground(before + tangent * (travel / steps), out var next))
                break;
            if (Mathf.Abs(Vector3.Dot(next - before, PuckWorld.UpAt(before))) > .5f)
                break;
            var bodyBefore = before + PuckWorld.UpAt(before) * 1.05f;
            var bodyAfter = next + PuckWorld.UpAt(next) * 1.05f;
            if (Physics.SphereCast(bodyBefore, .5f, (bodyAfter - bodyBefore).normalized,
                    out _, Vector3.Distance(bodyBefore, bodyAfter), PuckSurface.Mask, QueryTriggerInteraction.Ignore))
                break;
            actor.position = next;
        }
    }

    /// <summary>
    /// Destination always updates. The route is only recomputed when the goal is 2 or more units
    /// from the last request, or once a second has passed.
    /// </summary>
    public void SetGoal(Vector3 goal)
    {
        Destination = goal;
        if ((requested - goal).sqrMagnitude < 4 && Time.time < repathAt)
            return;
        requested = goal;
        repathAt = Time.time + 1;
        route = PuckSurface.Route(transform.position, goal);
        waypoint = 0;
    }

    /// <summary>
    /// Runs one frame of surface movement for an enemy that is outside. Non-owners only fix
    /// rotation, from the synced frame if one exists. The owner turns off the agent, stops for the
    /// listed states, refreshes the goal and moves toward the current waypoint. It then realigns to
    /// the surface, measures velocity and forces a repath when stuck.
    /// </summary>
    public void Step(float dt)
    {
        if (!PuckActors.Outside(Enemy))
            return;
        var up = PuckWorld.UpAt(transform.position);
        if (!Enemy.IsOwner)
        {
            if (PuckActors.Frames.TryGetValue(Enemy.NetworkObjectId, out var frame))
                transform.rotation = frame;
            else
                transform.rotation = PuckWorld.SurfaceFrame(up, transform.forward);
            return;
        }
        // Keep the NavMesh agent disabled so it cannot move the body on its plane.
        if (Enemy.agent != null)
        {
            Enemy.agent.updatePosition = false;
            Enemy.agent.updateRotation = false;
            Enemy.agent.enabled = false;
        }
        if (Enemy is CaveDwellerAI carry && carry.holdingBaby)
        {
            Velocity = Vector3.zero;
            return;
        }
        if (Enemy.isEnemyDead || Enemy.inSpecialAnimation || !Enabled || Enemy.stunNormalizedTimer > 0)
        {
            Velocity = Vector3.zero;
            return;
        }

        // Follow the game's own target and destination choices.
        if (Enemy.movingTowardsTargetPlayer && Enemy.targetPlayer != null && !Enemy.targetPlayer.isInsideFactory)
            SetGoal(Enemy.targetPlayer.transform.position);
        else if (Enemy.moveTowardsDestination)
            SetGoal(Enemy.destination);

        // With no agent the speed is 0, so the movement block below, which reads
        // agent.angularSpeed, only runs when an agent exists.
        var speed = Enemy.agent != null ? Mathf.Max(0, Enemy.agent.speed) : 0;
        var before = transform.position;
        // Waypoints within 0.7 count as reached, which matches Edge's sampling step.
        while (waypoint < route.Length && Vector3.Distance(transform.position, route[waypoint]) < .7f)
            waypoint++;
        if (waypoint < route.Length && speed > 0)
        {
            var tangent = Vector3.ProjectOnPlane(route[waypoint] - transform.position, up).normalized;
            // Travel is clamped to the distance to the waypoint so the move does not overshoot it.
            MoveSurface(transform, tangent, Mathf.Min(speed * dt, Vector3.Distance(transform.position, route[waypoint])));
            up = PuckWorld.UpAt(transform.position);
            // Rotate the body only; the ground plane already carries its normal.
            if (Enemy.agent.angularSpeed > 0)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    PuckWorld.SurfaceFrame(up, tangent), Enemy.agent.angularSpeed * dt);
        }
        // Applied every frame, even without movement, so the body stays upright to the local
        // surface.
        transform.rotation = PuckWorld.SurfaceFrame(up, transform.forward);
        // The 0.001 floor keeps a zero dt from dividing by zero.
        Velocity = (transform.position - before) / Mathf.Max(.001f, dt);

        // Force a new route after a second without progress.
        if (speed > 1 && Velocity.magnitude < .1f)
        {
            blockedFor += dt;
            if (blockedFor > 1)
            {
                // Zeroing repathAt makes the time check fail, so the next SetGoal always calls
                // Route.
                repathAt = 0;
                requested = Vector3.zero;
                blockedFor = 0;
            }
        }
        else
            blockedFor = 0;
    }

    /// <summary>
    /// While the enemy is outside, it steps with dt capped at 0.05 so a long frame cannot cause one
    /// large jump. Otherwise it restores the agent (enabled only if Enabled is set) and removes
    /// this component. It stays if the enemy is null, has no agent, or is dead.
    /// </summary>
    private void LateUpdate()
    {
        if (PuckActors.Outside(Enemy))
        {
            Step(Mathf.Min(Time.deltaTime, .05f));
            return;
        }
        if (Enemy != null && Enemy.agent != null && !Enemy.isEnemyDead)
        {
            Enemy.agent.updatePosition = true;
            Enemy.agent.updateRotation = true;
            Enemy.agent.enabled = Enabled;
            Destroy(this);
        }
    }
}
