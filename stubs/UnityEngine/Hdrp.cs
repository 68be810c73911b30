// Stand-in for HDRP (UnityEngine.Rendering.HighDefinition): light data, fog, the HDRI sky and its built-in renderer.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.HighDefinition;

public enum LightUnit { Lux }

public class HDAdditionalLightData : MonoBehaviour
{
    [SerializeField] float m_Intensity = 1;
    public float intensity { get => m_Intensity; set => SetIntensity(value); }
    public LightUnit lightUnit { get; set; } = LightUnit.Lux;
    // Like HDRP, the value is also written to the Light component.
    public void SetIntensity(float intensity) { m_Intensity = intensity; var l = GetComponent<Light>(); if (l != null) l.intensity = intensity; }
    public void SetIntensity(float intensity, LightUnit unit) { lightUnit = unit; SetIntensity(intensity); }
    public float volumetricDimmer { get; set; } = 1;
}

public sealed class Fog : VolumeComponent
{
    public MinFloatParameter meanFreePath = new(400, 1);
}

public abstract class SkySettings : VolumeComponent
{
    public ClampedFloatParameter rotation = new(0, 0, 360);
    public FloatParameter exposure = new(0);
    public MinFloatParameter multiplier = new(1, 0);
}
public sealed class HDRISky : SkySettings
{
    public TextureParameter hdriSky = new(null);
}

public class HDCamera
{
    public Camera camera;
    internal HDCamera(Camera camera) { this.camera = camera; }
}

public class BuiltinSkyParameters
{
    public HDCamera hdCamera;
    public Matrix4x4 pixelCoordToViewDirMatrix;
    public Vector3 worldSpaceCameraPos;
    public Matrix4x4 viewMatrix;
    public Vector4 screenSize;
    public CommandBuffer commandBuffer;
    public SkySettings skySettings;
    public int frameIndex;
}

// The built-in HDRI sky renderer; not public, like HDRP's.
class HDRISkyRenderer
{
    static readonly HDRISkyRenderer instance = new();
    Material material;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderSky(BuiltinSkyParameters builtinParams, bool renderForCubemap, bool renderSunDisk)
    {
        material ??= new Material(Shader.Find("Hidden/HDRP/Sky/HDRISky")) { name = "HDRISky", isAsset = true };
        var sky = builtinParams.skySettings as HDRISky;
        material.SetTexture("_Cubemap", sky?.hdriSky.value);
        material.SetFloat("_SkyIntensity", sky == null ? 1 : Mathf.Pow(2, sky.exposure.value) * sky.multiplier.value);
        material.SetMatrix("_PixelCoordToViewDirWS", builtinParams.pixelCoordToViewDirMatrix);
        CoreUtils.DrawFullScreen(builtinParams.commandBuffer, material, null, renderForCubemap ? 0 : 1);
        Engine.SkyDraws++;
    }

    // Per camera: the HDRISky of the highest-priority enabled Volume with weight, drawn for the cubemap then the screen.
    internal static void SkyStep(ScriptableRenderContext ctx, Camera cam)
    {
        Volume best = null; HDRISky sky = null;
        // Only one volume's sky is used, with no blending by weight and no check of bounds or
        // layers; HDRP blends the overrides of every volume that affects the camera.
        foreach (var v in Volume.active.ToArray())
            if (v != null && v.weight > 0 && v.profileRef is { } p && p.TryGet(out HDRISky s) && s.active && (best == null || v.priority > best.priority)) { best = v; sky = s; }
        if (sky == null) return;
        var cmd = new CommandBuffer { name = "HDRP Sky" };
        var prm = new BuiltinSkyParameters
        {
            hdCamera = new HDCamera(cam), commandBuffer = cmd, skySettings = sky, worldSpaceCameraPos = cam.transform.position, viewMatrix = cam.worldToCameraMatrix,
            screenSize = new Vector4(cam.pixelWidth, cam.pixelHeight, 1f / cam.pixelWidth, 1f / cam.pixelHeight), frameIndex = Time.frameCount,
            pixelCoordToViewDirMatrix = PixelCoordToViewDir(cam)
        };
        foreach (var cube in new[] { true, false })
            try { instance.RenderSky(prm, cube, !cube); } catch (Exception e) { Debug.LogException(e); }
        ctx.ExecuteCommandBuffer(cmd);
    }
    static Matrix4x4 PixelCoordToViewDir(Camera cam)
    {
        float t = Mathf.Tan(0.5f * cam.fieldOfView * Mathf.Deg2Rad), aspect = (float)cam.pixelWidth / cam.pixelHeight;
        var raster = new Matrix4x4(new Vector4(-2f / cam.pixelWidth * t * aspect, 0, 0, 0), new Vector4(0, -2f / cam.pixelHeight * t, 0, 0), new Vector4(t * aspect, t, -1, 0), new Vector4(0, 0, 0, 1));
        var view = cam.worldToCameraMatrix;
        view.SetColumn(3, new Vector4(0, 0, 0, 1));
        view.SetRow(2, -view.GetRow(2));
        return (view.transpose * raster).transpose;
    }
}
