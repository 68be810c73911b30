// Stand-in for the Unity engine (UnityEngine): meshes, renderers, materials, shaders, textures, cameras, lights.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum MeshTopology { Triangles = 0, Lines = 3 }

public sealed class Mesh : Object
{
    Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
    List<(int[] indices, MeshTopology topology)> subs = new() { (new int[0], MeshTopology.Triangles) };
    Bounds m_Bounds;
    public Mesh() { }
    public IndexFormat indexFormat { get; set; }
    public int vertexCount => m_Vertices.Length;
    public int subMeshCount
    {
        get => subs.Count;
        set { while (subs.Count < value) subs.Add((new int[0], MeshTopology.Triangles)); if (value > 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
    }
    public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
    public int[] triangles
    {
        get => subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
        // No check that the indices fall inside the vertex array, unlike Unity, which rejects
        // out-of-range triangle indices with an error.
        set { subs = new() { ((int[])(value ?? new int[0]).Clone(), MeshTopology.Triangles) }; RecalculateBounds(); }
    }
    public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
    {
        // A submesh index past the end grows the submesh list here, unlike Unity, which rejects an
        // out-of-range submesh index with an error.
        subMeshCount = Math.Max(subMeshCount, submesh + 1);
        subs[submesh] = ((int[])indices.Clone(), topology);
        if (calculateBounds) RecalculateBounds();
    }
    public int[] GetIndices(int submesh) => (int[])subs[submesh].indices.Clone();
    public MeshTopology GetTopology(int submesh) => subs[submesh].topology;
    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0) { m_Bounds = default; return; }
        Vector3 a = m_Vertices[0], b = a;
        foreach (var v in m_Vertices) { a = Vector3.Min(a, v); b = Vector3.Max(b, v); }
        m_Bounds = new Bounds((a + b) * 0.5f, b - a);
    }
    public void RecalculateNormals()
    {
        var n = new Vector3[m_Vertices.Length];
        var t = triangles;
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            var f = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
            n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        m_Normals = n;
    }

    static readonly Dictionary<PrimitiveType, Mesh> primitives = new();
    // Built-in meshes (clockwise front faces, like Unity): cube 1, sphere radius 0.5, capsule 0.5 x 2, plane 10 x 10, quad 1 x 1.
    internal static Mesh Primitive(PrimitiveType type)
    {
        if (primitives.TryGetValue(type, out var have) && Alive(have)) return have;
        var v = new List<Vector3>(); var tri = new List<int>();
        void Quad(Vector3 c, Vector3 u, Vector3 w)
        {
            int k = v.Count;
            v.Add(c - u - w); v.Add(c - u + w); v.Add(c + u + w); v.Add(c + u - w);
            tri.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
        }
        switch (type)
        {
            case PrimitiveType.Cube:
                foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    var w = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                    Quad(n * 0.5f, Vector3.Cross(n, w) * 0.5f, w * 0.5f);
                }
                break;
            case PrimitiveType.Plane: Quad(Vector3.zero, Vector3.right * 5, Vector3.forward * 5); break;
            case PrimitiveType.Quad: Quad(Vector3.zero, Vector3.up * 0.5f, Vector3.right * 0.5f); break;
            // Every type not handled above gets this sphere of 8 rings by 16 segments. For
            // anything but Sphere, the two halves are pushed 0.5 apart, so every other type comes
            // out capsule-shaped. Unity's built-in sphere and capsule have many more vertices.
            default:
                const int rings = 8, segs = 16;
                float stretch = type == PrimitiveType.Sphere ? 0 : 0.5f;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= segs; s++)
                    {
                        float th = Mathf.PI * r / rings, ph = 2 * Mathf.PI * s / segs;
                        var p = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f;
                        p.y += p.y > 0 ? stretch : p.y < 0 ? -stretch : 0;
                        v.Add(p);
                    }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < segs; s++)
                    {
                        int a = r * (segs + 1) + s, b = a + segs + 1;
                        tri.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
                break;
        }
        var m = new Mesh { m_Name = type.ToString(), isAsset = true, vertices = v.ToArray(), triangles = tri.ToArray() };
        m.RecalculateNormals();
        return primitives[type] = m;
    }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    Material[] m_Materials = new Material[0];
    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public bool forceRenderingOff { get; set; }
    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
    }
}
public class MeshRenderer : Renderer { }

// Material properties are kept by Shader.PropertyToID and read back as set.
public class Material : Object
{
    readonly Dictionary<int, object> props = new();
    Material() { }
    public Material(Shader shader) { this.shader = shader; }
    public Shader shader { get; set; }
    T Get<T>(int id) => props.TryGetValue(id, out var v) && v is T t ? t : default;
    static int Id(string n) => Shader.PropertyToID(n);
    public void SetFloat(string name, float value) => props[Id(name)] = value;
    public float GetFloat(string name) => Get<float>(Id(name));
    public void SetVector(string name, Vector4 value) => props[Id(name)] = value;
    public Vector4 GetVector(string name) => Get<Vector4>(Id(name));
    public void SetTexture(string name, Texture value) => props[Id(name)] = value;
    public Texture GetTexture(string name) => Get<Texture>(Id(name));
    public void SetMatrix(string name, Matrix4x4 value) => props[Id(name)] = value;
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<int, object> p = new();
    static int Id(string n) => Shader.PropertyToID(n);
    T Get<T>(int id) => p.TryGetValue(id, out var v) && v is T t ? t : default;
    public void SetFloat(string name, float value) => p[Id(name)] = value;
    public float GetFloat(string name) => Get<float>(Id(name));
    public void SetMatrix(string name, Matrix4x4 value) => p[Id(name)] = value;
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, int> ids = new();
    static readonly Dictionary<string, Shader> found = new();
    Shader() { }
    // Every name resolves to a blank shader of that name.
    public static Shader Find(string name)
    {
        if (name == null) return null;
        if (!found.TryGetValue(name, out var s) || !Alive(s)) found[name] = s = new Shader { m_Name = name, isAsset = true };
        return s;
    }
    public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
}

public enum TextureFormat { RGBAHalf = 17 }
public class Texture : Object
{
    internal Texture() { }
    public int width { get; set; }
    public int height { get; set; }
}
public class Texture2D : Texture
{
    Texture2D() { }
}
public sealed class Cubemap : Texture
{
    Cubemap() { }
    /// <summary>
    /// The format and mipChain arguments are ignored, unlike Unity's Cubemap, which keeps the
    /// format it was created with.
    /// </summary>
    public Cubemap(int width, TextureFormat format, bool mipChain) { this.width = height = width; }
}
public class RenderTexture : Texture
{
    RenderTexture() { }
}

public enum CameraType { Game = 1 }
public sealed class Camera : Behaviour
{
    static readonly List<Camera> enabledCams = new();
    void OnEnable() => enabledCams.Add(this);
    void OnDisable() => enabledCams.Remove(this);
    public static Camera[] allCameras => enabledCams.Where(c => Alive(c)).OrderBy(c => c.depth).ToArray();
    public float fieldOfView { get; set; } = 60;
    public float depth { get; set; }
    public CameraType cameraType { get; set; } = CameraType.Game;
    public RenderTexture targetTexture { get; set; }
    /// <summary>
    /// This is always the whole target or screen size, unlike Unity, which narrows it by the
    /// camera's viewport rect; this stub has no viewport rect.
    /// </summary>
    public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
    public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
}

public enum LightType { Directional = 1, Point = 2 }
public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float intensity { get; set; } = 1;
}

[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour { }
