// Stand-in for the Unity engine (UnityEngine.AI): NavMesh queries answered plainly (everywhere is walkable, paths are straight), agents and obstacles.
using System;

namespace UnityEngine.AI;

/// <summary>
/// This enum has no PathPartial value, unlike Unity's, where it is 1.
/// </summary>
public enum NavMeshPathStatus { PathComplete = 0, PathInvalid = 2 }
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
    /// <summary>
    /// This stub always succeeds at the source point itself and ignores maxDistance and areaMask,
    /// whereas Unity returns false when no navmesh lies within maxDistance.
    /// </summary>
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0, mask = 1, hit = true };
        return true;
    }
    /// <summary>
    /// This stub always gives a straight two-corner complete path that ignores areaMask, obstacles
    /// and geometry, whereas Unity routes around them and can fail or give a partial path.
    /// </summary>
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.m_Corners = new[] { sourcePosition, targetPosition };
        path.m_Status = NavMeshPathStatus.PathComplete;
        return true;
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
    public float stoppingDistance { get; set; }
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;
    public bool isStopped { get; set; }
    public int areaMask { get; set; } = NavMesh.AllAreas;
    /// <summary>
    /// This stub counts any active, enabled agent as placed, whereas Unity checks that the agent is
    /// bound to a navmesh.
    /// </summary>
    public bool isOnNavMesh => isActiveAndEnabled;
    public bool hasPath => m_Path.m_Status != NavMeshPathStatus.PathInvalid && corner < m_Path.m_Corners.Length;
    public Vector3 nextPosition { get; set; }
    public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
    public Vector3 destination { get => m_Destination; set => SetDestination(value); }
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

    /// <summary>
    /// The agent moves at full speed straight away, with no acceleration or avoidance, unlike
    /// Unity's agent.
    /// </summary>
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

/// <summary>
/// Carving settings are only stored here; no path query in this stub takes obstacles into account.
/// </summary>
public sealed class NavMeshObstacle : Behaviour
{
    public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
    public Vector3 size { get; set; } = Vector3.one;
    public bool carving { get; set; }
    public bool carveOnlyStationary { get; set; } = true;
    public float carvingMoveThreshold { get; set; } = 0.1f;
}
