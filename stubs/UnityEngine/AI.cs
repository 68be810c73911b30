// Stand-in for the Unity engine (UnityEngine.AI): NavMesh queries answered plainly (everywhere is walkable, paths are straight), agents and obstacles.
using System;

namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

public struct NavMeshHit
{
    public Vector3 position, normal;
    public float distance;
    public int mask;
    public bool hit;
}

public sealed class NavMeshPath
{
    internal Vector3[] m_Corners = new Vector3[0];
    internal NavMeshPathStatus m_Status = NavMeshPathStatus.PathInvalid;
    public Vector3[] corners => (Vector3[])m_Corners.Clone();
    public NavMeshPathStatus status => m_Status;
    public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, m_Corners.Length); Array.Copy(m_Corners, results, n); return n; }
    public void ClearCorners() { m_Corners = new Vector3[0]; m_Status = NavMeshPathStatus.PathInvalid; }
}

public static class NavMesh
{
    public const int AllAreas = -1;
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0, mask = 1, hit = true };
        return true;
    }
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.m_Corners = new[] { sourcePosition, targetPosition };
        path.m_Status = NavMeshPathStatus.PathComplete;
        return true;
    }
    public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
    {
        hit = new NavMeshHit { position = targetPosition, normal = Vector3.up, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1, hit = false };
        return false;
    }
}

// Moves straight along its path at speed while enabled, like a plain agent on an open navmesh.
public sealed class NavMeshAgent : Behaviour
{
    NavMeshPath m_Path = new();
    Vector3 m_Destination, m_Velocity;
    int corner;
    public float speed { get; set; } = 3.5f;
    public float angularSpeed { get; set; } = 120;
    public float acceleration { get; set; } = 8;
    public float stoppingDistance { get; set; }
    public bool autoBraking { get; set; } = true;
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;
    public bool isStopped { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2;
    public int areaMask { get; set; } = NavMesh.AllAreas;
    public bool isOnOffMeshLink => false;
    public bool isOnNavMesh => isActiveAndEnabled;
    public bool pathPending => false;
    public bool hasPath => m_Path.m_Status != NavMeshPathStatus.PathInvalid && corner < m_Path.m_Corners.Length;
    public NavMeshPathStatus pathStatus => m_Path.m_Status;
    public NavMeshPath path { get => m_Path; set { m_Path = value ?? new NavMeshPath(); corner = 1; } }
    public Vector3 nextPosition { get; set; }
    public Vector3 steeringTarget => hasPath ? m_Path.m_Corners[corner] : transform.position;
    public Vector3 desiredVelocity => hasPath && !isStopped ? (steeringTarget - transform.position).normalized * speed : Vector3.zero;
    public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
    public Vector3 destination { get => m_Destination; set => SetDestination(value); }
    public float remainingDistance
    {
        get
        {
            if (!hasPath) return m_Path.m_Status == NavMeshPathStatus.PathInvalid ? float.PositiveInfinity : 0;
            float d = Vector3.Distance(transform.position, m_Path.m_Corners[corner]);
            for (int i = corner + 1; i < m_Path.m_Corners.Length; i++) d += Vector3.Distance(m_Path.m_Corners[i - 1], m_Path.m_Corners[i]);
            return d;
        }
    }
    public bool SetDestination(Vector3 target)
    {
        if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
        m_Destination = target;
        NavMesh.CalculatePath(transform.position, target, areaMask, m_Path);
        corner = 1;
        return true;
    }
    public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);
    public bool Warp(Vector3 newPosition)
    {
        transform.position = newPosition; nextPosition = newPosition;
        ResetPath();
        return true;
    }
    public void ResetPath() { m_Path.ClearCorners(); corner = 0; m_Velocity = Vector3.zero; }
    public void Move(Vector3 offset) { transform.position += offset; nextPosition = transform.position; }

    void Update()
    {
        if (!hasPath || isStopped) { m_Velocity = Vector3.zero; return; }
        Vector3 pos = transform.position, target = m_Path.m_Corners[corner];
        float step = speed * Time.deltaTime;
        bool last = corner == m_Path.m_Corners.Length - 1;
        if (last && Vector3.Distance(pos, target) <= Mathf.Max(stoppingDistance, 1e-3f)) { corner++; m_Velocity = Vector3.zero; return; }
        var next = Vector3.MoveTowards(pos, target, step);
        if (next == target) corner++;
        m_Velocity = Time.deltaTime > 0 ? (next - pos) / Time.deltaTime : Vector3.zero;
        nextPosition = next;
        if (updatePosition) transform.position = next;
        var flat = new Vector3(m_Velocity.x, 0, m_Velocity.z);
        if (updateRotation && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * Time.deltaTime);
    }
}

public sealed class NavMeshObstacle : Behaviour
{
    public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2;
    public bool carving { get; set; }
    public bool carveOnlyStationary { get; set; } = true;
    public float carvingMoveThreshold { get; set; } = 0.1f;
}
