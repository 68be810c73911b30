// Stand-in for the Unity engine (UnityEngine.Rendering, SRP core): camera render events, command buffers, volumes and their parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering;

public enum IndexFormat { UInt32 }

public static class RenderPipelineManager
{
    public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    internal static void Raise(bool begin, ScriptableRenderContext ctx, Camera cam)
    {
        var ev = begin ? beginCameraRendering : endCameraRendering;
        if (ev != null) foreach (Action<ScriptableRenderContext, Camera> h in ev.GetInvocationList()) try { h(ctx, cam); } catch (Exception e) { Debug.LogException(e); }
    }
}

public struct ScriptableRenderContext
{
    /// <summary>
    /// The empty body means the buffer's commands are never run, whereas SRP queues them for the
    /// context to execute.
    /// </summary>
    public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
}

public class CommandBuffer : IDisposable
{
    public string name { get; set; } = "";
    // Stand-in only: one line per recorded draw.
    public readonly List<string> Draws = new();
    public void Dispose() { }
    /// <summary>
    /// Only a line of text is recorded. The matrix, topology, instance count and properties are
    /// ignored and nothing is drawn, unlike a real command buffer.
    /// </summary>
    public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) =>
        Draws.Add($"DrawProcedural {material?.name} pass={shaderPass} vertices={vertexCount}");
}

public static class CoreUtils
{
    public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, MaterialPropertyBlock properties = null, int shaderPassId = 0) =>
        commandBuffer.DrawProcedural(Matrix4x4.identity, material, shaderPassId, MeshTopology.Triangles, 3, 1, properties);
}

// Volumes register while enabled; profile gives this volume its own copy of sharedProfile, like SRP.
public class Volume : MonoBehaviour
{
    /// <summary>
    /// A plain list stands in for SRP's VolumeManager registration; nothing here blends volumes by
    /// priority or weight.
    /// </summary>
    internal static readonly List<Volume> active = new();
    public bool isGlobal = true;
    [SerializeField] float m_Priority;
    public float priority { get => m_Priority; set => m_Priority = value; }
    public float weight = 1f;
    public VolumeProfile sharedProfile;
    [NonSerialized] VolumeProfile m_InternalProfile;
    public VolumeProfile profile
    {
        get
        {
            if (m_InternalProfile == null)
            {
                m_InternalProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                if (sharedProfile != null)
                {
                    m_InternalProfile.name = sharedProfile.name;
                    foreach (var c in sharedProfile.components) { var copy = Instantiate(c); copy.name = c.name; m_InternalProfile.components.Add(copy); }
                }
            }
            return m_InternalProfile;
        }
        set => m_InternalProfile = value;
    }
    public VolumeProfile profileRef => m_InternalProfile == null ? sharedProfile : m_InternalProfile;
    void OnEnable() => active.Add(this);
    void OnDisable() => active.Remove(this);
}

public sealed class VolumeProfile : ScriptableObject
{
    public List<VolumeComponent> components = new();
    [NonSerialized] public bool isDirty = true;
    public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
    public VolumeComponent Add(Type type, bool overrides = false)
    {
        if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
        var c = (VolumeComponent)CreateInstance(type);
        c.name = type.Name;
        c.SetAllOverridesTo(overrides);
        components.Add(c); isDirty = true;
        return c;
    }
    public bool Has(Type type) => components.Any(c => c != null && c.GetType() == type);
    public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);
    public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
    {
        component = components.FirstOrDefault(c => c != null && c.GetType() == type) as T;
        return component != null;
    }
}

public class VolumeComponent : ScriptableObject
{
    public bool active = true;
    public virtual void SetAllOverridesTo(bool state)
    {
        foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
    }
}

[Serializable]
public abstract class VolumeParameter
{
    [SerializeField] protected bool m_OverrideState;
    public virtual bool overrideState { get => m_OverrideState; set => m_OverrideState = value; }
}
[Serializable]
public class VolumeParameter<T> : VolumeParameter
{
    [SerializeField] protected T m_Value;
    protected VolumeParameter(T value, bool overrideState) { m_Value = value; m_OverrideState = overrideState; }
    public virtual T value { get => m_Value; set => m_Value = value; }
    public void Override(T x) { overrideState = true; value = x; }
    public override string ToString() => $"{value} ({overrideState})";
}
[Serializable] public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
[Serializable]
public class MinFloatParameter : FloatParameter
{
    public float min;
    public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
    public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
}
[Serializable]
public class ClampedFloatParameter : FloatParameter
{
    public float min, max;
    public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
    public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
}
[Serializable] public class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }
