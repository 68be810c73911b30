/*
 * Defines a sphere walked on from outside, a cylinder walked on from inside, and a registry that
 * picks one by the scene's root marker. Each surface provides local up, a containment test, a
 * downward ground ray with its probe length, path interpolation, navigation seed points and a
 * fallback floor point, all measured from a centre read through a delegate on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace TalmeNex;
// Gravity surface of a sphere: up points away from its centre.
public sealed class SphereGravitySurface : IGravitySurface
{
    readonly Func<Vector3> centre;
    readonly float radius, range;
    public SphereGravitySurface(Func<Vector3> centre, float radius, float range)
    { this.centre = centre; this.radius = radius; this.range = range; }
    /// <summary>
    /// At the exact centre direction is undefined, so world up is returned.
    /// </summary>
    public Vector3 Up(Vector3 p) { Vector3 v = p - centre(); return v.sqrMagnitude < .0001f ? Vector3.up : v.normalized; }
    public bool Contains(Vector3 p) { return (p - centre()).sqrMagnitude < range * range; }
    /// <summary>
    /// With radius 37.5 the ray starts 65 units from the centre, and the probe length of 67.5 ends
    /// 2.5 units past the centre.
    /// </summary>
    public Ray GroundRay(Vector3 p) { return new Ray(centre() + Up(p) * (radius + 27.5f), -Up(p)); }
    public float ProbeDistance { get { return radius + 30; } }
    /// <summary>
    /// Path points sit 2.5 units above the radius on the great circle between the two directions.
    /// </summary>
    public Vector3 Interpolate(Vector3 a, Vector3 b, float t) { return centre() + Vector3.Slerp(Up(a), Up(b), t) * (radius + 2.5f); }
    public IEnumerable<Vector3> NavigationSeeds()
    {
        // 31 latitude bands, which skip both poles, times 64 longitudes give 1984 seeds, and the
        // two poles are added once afterwards.
        for (int i = 1; i < 32; i++) for (int j = 0; j < 64; j++)
        {
            float ph = i * Mathf.PI / 32, th = j * Mathf.PI * 2 / 64;
            yield return centre() + new Vector3(Mathf.Sin(ph) * Mathf.Cos(th), Mathf.Cos(ph), Mathf.Sin(ph) * Mathf.Sin(th)) * (radius + 2.5f);
        }
        yield return centre() + Vector3.up * (radius + 2.5f);
        yield return centre() + Vector3.down * (radius + 2.5f);
    }
    public Vector3 FallbackFloor(Vector3 p, float offset) { return centre() + Up(p) * (radius + offset); }
}
// A straight finite cylinder walked on from the inside; up points toward its axis.
public sealed class InnerCylinderGravitySurface : IGravitySurface
{
    readonly Func<Vector3> centre;
    readonly Vector3 axis;
    readonly float radius, halfWidth;
    public InnerCylinderGravitySurface(Func<Vector3> centre, Vector3 axis, float radius, float halfWidth)
    { this.centre = centre; this.axis = axis.normalized; this.radius = radius; this.halfWidth = halfWidth; }
    Vector3 AxisPoint(Vector3 p) { return centre() + axis * Vector3.Dot(p - centre(), axis); }
    /// <summary>
    /// A point lying on the axis gets world up flattened off the axis as its up.
    /// </summary>
    public Vector3 Up(Vector3 p) { Vector3 v = AxisPoint(p) - p; return v.sqrMagnitude < .0001f ? Vector3.ProjectOnPlane(Vector3.up, axis).normalized : v.normalized; }
    /// <summary>
    /// Capture extends 48 units past each end and 45 units beyond the radius.
    /// </summary>
    public bool Contains(Vector3 p) { return Mathf.Abs(Vector3.Dot(p - centre(), axis)) < halfWidth + 48 && (p - AxisPoint(p)).sqrMagnitude < (radius + 45) * (radius + 45); }
    public Ray GroundRay(Vector3 p) { return new Ray(AxisPoint(p), -Up(p)); }
    public float ProbeDistance { get { return radius + 25; } }
    /// <summary>
    /// Path points advance linearly along the axis and sit 2 units inside the floor radius.
    /// </summary>
    public Vector3 Interpolate(Vector3 a, Vector3 b, float t) { return Vector3.Lerp(AxisPoint(a), AxisPoint(b), t) - Vector3.Slerp(Up(a), Up(b), t) * (radius - 2); }
    public IEnumerable<Vector3> NavigationSeeds()
    {
        Vector3 radial = Vector3.ProjectOnPlane(Vector3.up, axis).normalized;
        Vector3 third = Vector3.Cross(axis, radial);
        // 160 rings by 15 columns give 2400 seeds; with halfWidth 21 the columns run from -20 to
        // 20 along the axis.
        for (int ring = 0; ring < 160; ring++) for (int col = 0; col <= 14; col++)
        {
            float a = ring * Mathf.PI * 2 / 160;
            float x = Mathf.Lerp(-halfWidth + 1, halfWidth - 1, col / 14f);
            yield return centre() + axis * x + (radial * Mathf.Cos(a) + third * Mathf.Sin(a)) * (radius - 2);
        }
    }
    public Vector3 FallbackFloor(Vector3 p, float offset) { return AxisPoint(p) - Up(p) * (radius - offset); }
}
// Gravity surfaces looked up by the scene's root marker.
public static class GravitySurfaces
{
    static readonly Dictionary<string, IGravitySurface> providers = new Dictionary<string, IGravitySurface>
    {
        {"TalmeNexProject_RadialSphere", new SphereGravitySurface(() => PuckWorld.Centre, 37.5f, 90)},
        {"MelmetecTyaurProject_InnerRing", new InnerCylinderGravitySurface(() => PuckWorld.Centre, Vector3.right, 75, 21)}
    };
    /// <summary>
    /// Current falls back to the sphere when this marker has no provider.
    /// </summary>
    public static string Marker = "TalmeNexProject_RadialSphere";
    public static void Register(string rootMarker, IGravitySurface surface)
    {
        if (string.IsNullOrEmpty(rootMarker) || surface == null) throw new ArgumentException("Marker and gravity surface required");
        // Registering replaces any surface under the same marker and clears PuckSurface.
        providers[rootMarker] = surface; PuckSurface.Clear();
    }
    public static bool Knows(string rootMarker) { return providers.ContainsKey(rootMarker); }
    public static IGravitySurface Current { get { IGravitySurface s; return providers.TryGetValue(Marker, out s) ? s : providers["TalmeNexProject_RadialSphere"]; } }
}
