using System.Collections.Generic;
using UnityEngine;

namespace TalmeNex;

/// <summary>
/// Shared motion contract for native curved gravity bodies.
///
/// Every motion path asks a body's native surface for the radial normal, floor
/// ray, ray extent, plane transition and navigation seeds.
/// </summary>
public interface IGravitySurface
{
    /// <summary>
    /// Unit normal pointing away from the surface at this position, toward the body's interior
    /// space.
    /// </summary>
    Vector3 Up(Vector3 position);
    bool Contains(Vector3 position);
    Ray GroundRay(Vector3 position);
    float ProbeDistance { get; }
    /// <summary>
    /// Blends two positions along the surface, not along a straight chord.
    /// </summary>
    Vector3 Interpolate(Vector3 a, Vector3 b, float fraction);
    IEnumerable<Vector3> NavigationSeeds();
    /// <summary>
    /// Gives a floor point when the ground ray finds nothing.
    /// </summary>
    Vector3 FallbackFloor(Vector3 position, float offset);
}

/// <summary>
/// Pairs an orientation with a separate pitch angle.
/// </summary>
public struct PuckFrame
{
    public Quaternion rotation;
    public float pitch;
}
