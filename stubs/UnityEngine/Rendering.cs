// Stand-in for the Unity engine (UnityEngine): meshes, renderers, materials, shaders, textures, cameras, lights.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

public sealed class Mesh : Object
{
    Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
    Vector2[] m_UV = new Vector2[0];
    List<(int[] indices, MeshTopology topology)> subs = new() { (new int[0], MeshTopology.Triangles) };
    Bounds m_Bounds;
    public Mesh() { }
    public IndexFormat indexFormat { get; set; }
    public bool isReadable => true;
    public int vertexCount => m_Vertices.Length;
    public int subMeshCount
    {
        get => subs.Count;
        set { while (subs.Count < value) subs.Add((new int[0], MeshTopology.Triangles)); if (value > 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
    }
    public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
    public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
    public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
    public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); }
    public int[] triangles
    {
        get => subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
        set { subs = new() { ((int[])(value ?? new int[0]).Clone(), MeshTopology.Triangles) }; RecalculateBounds(); }
    }
    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
    public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
    public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
    public int[] GetTriangles(int submesh) => subs[submesh].topology == MeshTopology.Triangles ? (int[])subs[submesh].indices.Clone() : new int[0];
    public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
    public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
    {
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
    public void Clear(bool keepVertexLayout = true) { m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_UV = new Vector2[0]; subs = new() { (new int[0], MeshTopology.Triangles) }; m_Bounds = default; }
    public void MarkDynamic() { }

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
    Mesh m_Mesh;
    bool instanced;
    public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; instanced = false; } }
    public Mesh mesh
    {
        get { if (!instanced && Alive(m_Mesh)) { m_Mesh = Instantiate(m_Mesh); instanced = true; } return m_Mesh; }
        set { m_Mesh = value; instanced = true; }
    }
}

public class Renderer : Component
{
    Material[] m_Materials = new Material[0];
    MaterialPropertyBlock block;
    bool instanced;
    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public bool forceRenderingOff { get; set; }
    public bool isVisible => m_Enabled && !forceRenderingOff && gameObject.activeInHierarchy;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
    // Like Unity, reading material(s) gives this renderer its own copies of the shared materials.
    public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; instanced = true; } }
    public Material[] materials { get { Instance(); return sharedMaterials; } set { sharedMaterials = value; instanced = true; } }
    void Instance()
    {
        if (instanced) return;
        instanced = true;
        for (int i = 0; i < m_Materials.Length; i++) if (Alive(m_Materials[i])) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
    }
    internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    public Bounds bounds => BoundsMesh is { } m && Alive(m) ? ToWorld(transform, m.bounds) : new Bounds(transform.position, Vector3.zero);
    internal static Bounds ToWorld(Transform t, Bounds b)
    {
        Vector3 c = b.center, e = b.extents, min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
        for (int i = 0; i < 8; i++)
        {
            var p = t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            min = Vector3.Min(min, p); max = Vector3.Max(max, p);
        }
        var r = new Bounds(); r.SetMinMax(min, max); return r;
    }
    public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); if (block != null) foreach (var kv in block.p) properties.p[kv.Key] = kv.Value; }
    public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); if (properties != null) foreach (var kv in properties.p) block.p[kv.Key] = kv.Value; }
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
    public Transform rootBone { get; set; }
    public bool updateWhenOffscreen { get; set; }
    internal override Mesh BoundsMesh => sharedMesh;
}
public class LineRenderer : Renderer
{
    Vector3[] points = new Vector3[0];
    public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Vector3 GetPosition(int index) => points[index];
    public void SetPositions(Vector3[] positions) => points = (Vector3[])positions.Clone();
    public float startWidth { get; set; } = 1;
    public float endWidth { get; set; } = 1;
    public float widthMultiplier { get; set; } = 1;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
}
public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5;
    public bool emitting { get; set; } = true;
    public float startWidth { get; set; } = 1;
    public float endWidth { get; set; } = 1;
    public float widthMultiplier { get; set; } = 1;
    public void Clear() { }
}

// Material properties are kept by Shader.PropertyToID and read back as set.
public class Material : Object
{
    readonly Dictionary<int, object> props = new();
    readonly List<string> keywords = new();
    Material() { }
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        shader = source.shader; m_Name = source.m_Name; renderQueue = source.renderQueue;
        foreach (var kv in source.props) props[kv.Key] = kv.Value;
        keywords.AddRange(source.keywords);
    }
    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); keywords.AddRange(value ?? new string[0]); } }
    T Get<T>(int id) => props.TryGetValue(id, out var v) && v is T t ? t : default;
    static int Id(string n) => Shader.PropertyToID(n);
    public bool HasProperty(string name) => props.ContainsKey(Id(name));
    public bool HasProperty(int nameID) => props.ContainsKey(nameID);
    public void SetFloat(string name, float value) => props[Id(name)] = value;
    public void SetFloat(int nameID, float value) => props[nameID] = value;
    public float GetFloat(string name) => Get<float>(Id(name));
    public float GetFloat(int nameID) => Get<float>(nameID);
    public void SetInteger(string name, int value) => props[Id(name)] = (float)value;
    public int GetInteger(string name) => (int)Get<float>(Id(name));
    public void SetVector(string name, Vector4 value) => props[Id(name)] = value;
    public Vector4 GetVector(string name) => Get<Vector4>(Id(name));
    public void SetColor(string name, Color value) => props[Id(name)] = (Vector4)value;
    public Color GetColor(string name) => Get<Vector4>(Id(name));
    public void SetTexture(string name, Texture value) => props[Id(name)] = value;
    public Texture GetTexture(string name) => Get<Texture>(Id(name));
    public void SetMatrix(string name, Matrix4x4 value) => props[Id(name)] = value;
    public Matrix4x4 GetMatrix(string name) => Get<Matrix4x4>(Id(name));
    public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    public void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.props) props[kv.Key] = kv.Value; }
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<int, object> p = new();
    static int Id(string n) => Shader.PropertyToID(n);
    T Get<T>(int id) => p.TryGetValue(id, out var v) && v is T t ? t : default;
    public bool isEmpty => p.Count == 0;
    public void Clear() => p.Clear();
    public void SetFloat(string name, float value) => p[Id(name)] = value;
    public float GetFloat(string name) => Get<float>(Id(name));
    public void SetVector(string name, Vector4 value) => p[Id(name)] = value;
    public Vector4 GetVector(string name) => Get<Vector4>(Id(name));
    public void SetColor(string name, Color value) => p[Id(name)] = (Vector4)value;
    public void SetTexture(string name, Texture value) => p[Id(name)] = value;
    public Texture GetTexture(string name) => Get<Texture>(Id(name));
    public void SetMatrix(string name, Matrix4x4 value) => p[Id(name)] = value;
    public Matrix4x4 GetMatrix(string name) => Get<Matrix4x4>(Id(name));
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

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
public class Texture : Object
{
    internal Texture() { }
    public int width { get; set; }
    public int height { get; set; }
    public virtual TextureDimension dimension => TextureDimension.Tex2D;
}
public class Texture2D : Texture
{
    Texture2D() { }
    public Texture2D(int width, int height) { this.width = width; this.height = height; }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { format = textureFormat; }
    public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
}
public sealed class Cubemap : Texture
{
    Cubemap() { }
    public Cubemap(int width, TextureFormat format, bool mipChain) { this.width = height = width; }
    public override TextureDimension dimension => TextureDimension.Cube;
}
public class RenderTexture : Texture
{
    RenderTexture() { }
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
}
public sealed class Sprite : Object { }

public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
public sealed class Camera : Behaviour
{
    static readonly List<Camera> enabledCams = new();
    void OnEnable() => enabledCams.Add(this);
    void OnDisable() => enabledCams.Remove(this);
    public static Camera[] allCameras => enabledCams.Where(c => Alive(c)).OrderBy(c => c.depth).ToArray();
    public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
    public float fieldOfView { get; set; } = 60;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000;
    public float aspect { get; set; } = 16f / 9f;
    public float depth { get; set; }
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; }
    public CameraType cameraType { get; set; } = CameraType.Game;
    public RenderTexture targetTexture { get; set; }
    public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
    public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
    public void Render() { }
}

public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
public enum LightShadows { None, Hard, Soft }
public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float intensity { get; set; } = 1;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10;
    public float spotAngle { get; set; } = 30;
    public LightShadows shadows { get; set; }
    public float shadowStrength { get; set; } = 1;
    public int cullingMask { get; set; } = -1;
    public float bounceIntensity { get; set; } = 1;
    public float colorTemperature { get; set; } = 6570;
    public bool useColorTemperature { get; set; }
    public Texture cookie { get; set; }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
    public int sortingOrder { get; set; }
}
public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
}
