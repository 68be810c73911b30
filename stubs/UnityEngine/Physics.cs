// Stand-in for the Unity engine (UnityEngine): physics query API, layers, Rigidbody state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [System.Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    /// <summary>
    /// Force and Acceleration are applied at once as one fixed step of velocity change. In Unity
    /// they accumulate and act at the next physics step.
    /// </summary>
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1 }

    public struct LayerMask
    {
        // Unity's built-in layers plus the project layers the plugins name (3 = players, 8 = level
        // geometry, as their masks use them).
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[3] = "Player";
            names[4] = "Water"; names[5] = "UI"; names[8] = "Room"; names[22] = "ScanNode";
        }
        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        internal int m_Tri;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    // No dynamics run: the body keeps the state it is given; pose writes go to the transform.
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        /// <summary>
        /// This defaults to zero and is never worked out from colliders. Unity computes the centre
        /// of mass from the attached colliders until a value is set.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        // Applied to velocity at once as one fixed step would; kinematic bodies ignore forces.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            velocity += mode switch
            {
                ForceMode.Force => force * (dt / m),
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / m,
                _ => force
            };
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        // Queries read transforms live, so there is nothing to sync.
        public static void SyncTransforms() { }

        /// <summary>
        /// Nothing here writes these entries or the pair set below, so both Get methods report
        /// false for every pair. In Unity they report what IgnoreLayerCollision, IgnoreCollision
        /// and the project's layer matrix have set, and the pair test does not depend on argument
        /// order.
        /// </summary>
        static readonly bool[] ignoreLayers = new bool[32 * 32];
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoreLayers[layer1 * 32 + layer2];
        static readonly HashSet<(Collider, Collider)> ignorePairs = new HashSet<(Collider, Collider)>();
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignorePairs.Contains((collider1, collider2));

        const float Inf = float.PositiveInfinity;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;

        // The single-hit casts do not detect colliders that the shape overlaps at the start.
        static bool First(Vector3 a, Vector3 b, float r, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q)
        {
            var list = Query.Cast(a, b, r, dir, max, mask, q, null, false);
            hit = default;
            for (int i = 0; i < list.Count; i++) if (hit.m_Collider == null || list[i].distance < hit.distance) hit = list[i];
            return hit.m_Collider != null;
        }
        static int Fill(List<RaycastHit> list, RaycastHit[] results)
        {
            int n = System.Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }
        static int Fill(List<Collider> list, Collider[] results)
        {
            int n = System.Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(origin, origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(origin, origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(ray.origin, ray.origin, 0f, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(ray.origin, ray.origin, 0f, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Query.Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        {
            Vector3 d = end - start;
            return First(start, start, 0f, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => First(origin, origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Query.Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Fill(Query.Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null), results);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Fill(Query.Cast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, null), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Query.Overlap(position, position, radius, layerMask, queryTriggerInteraction, false).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Fill(Query.Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, false), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
            => Query.Overlap(position, position, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        // Supported: sphere/capsule/CharacterController/box A against sphere/capsule/box/mesh B.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null || !colliderA.Shape(positionA, rotationA, out var a) || !colliderB.Shape(positionB, rotationB, out var b)) return false;
            return Query.Penetration(a, b, out direction, out distance);
        }
    }
}
