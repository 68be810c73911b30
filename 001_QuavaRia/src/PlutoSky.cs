/*
 * Replaces the HDRI sky's rendering with a custom sky material that draws a sun and Charon, but
 * only when the active HDRI sky uses that material's own cubemap. Initialize or InstallPreview
 * must run first, to capture the material, its cubemap and a fallback directional light from the
 * scene. SetState then writes the sun and Charon directions, radii and eclipse flag into the
 * shared material. The Harmony prefix asks Render first and skips the stock HDRI renderer whenever
 * Render drew the sky.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace QuavaRia;

public static class PlutoSky
{
    public static readonly Vector3 CharonDirection =
        (Quaternion.Euler(0f, -25f, 0f) * new Vector3(-1.00f, 0.59f, -0.18f)).normalized;
    public const float CharonRadius = 0.280f, SunRadius = 0.004f;
    public const float MinimumSunSeparation = 0.33f;
    private static readonly MaterialPropertyBlock properties = new();
    private static Material material; private static Cubemap background; private static Light sourceLight;
    public static int RenderCount;

    /// <summary>
    /// Keeps the sun at least MinimumSunSeparation radians (about 19 degrees) from Charon by
    /// swinging a too-close direction onto that cone, keeping its side of Charon.
    /// </summary>
    public static Vector3 AvoidCharon(Vector3 direction)
    {
        direction.Normalize();
        float along = Vector3.Dot(direction, CharonDirection);
        if (along <= Mathf.Cos(MinimumSunSeparation)) return direction;
        Vector3 lateral = direction - CharonDirection * along;
        // If the direction lies on Charon's axis there is no side to keep, so world up with its
        // Charon component removed serves as the side.
        if (lateral.sqrMagnitude < 1e-6f) lateral = Vector3.up - CharonDirection * CharonDirection.y;
        return (CharonDirection * Mathf.Cos(MinimumSunSeparation) + lateral.normalized * Mathf.Sin(MinimumSunSeparation)).normalized;
    }

    /// <summary>
    /// Uses TimeOfDay's sun if present, then the scene light found in Initialize, and only then an
    /// arc from the hour.
    /// </summary>
    public static Vector3 SunDirection(float hour)
    {
        Light l = TimeOfDay.Instance != null ? TimeOfDay.Instance.sunDirect : null;
        if (l == null) l = sourceLight;
        if (l != null) return AvoidCharon(-l.transform.forward);
        // Hours 6 to 22 map to t from 0 to 1; hour 14 gives t 0.5, altitude 50 degrees and azimuth
        // 287.5 degrees.
        float t = Mathf.Clamp01((hour - 6f) / 16f);
        // After hour 22 the sun sinks 8 degrees per hour, so hour 23 gives minus 2 degrees.
        float altitude = 6f + 44f * Mathf.Sin(t * Mathf.PI) - Mathf.Max(0f, hour - 22f) * 8f;
        float az = Mathf.Lerp(335f, 240f, t) * Mathf.Deg2Rad, el = altitude * Mathf.Deg2Rad;
        return AvoidCharon(new Vector3(Mathf.Cos(az) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Sin(az) * Mathf.Cos(el)));
    }

    public static void Initialize(GameObject root)
    {
        Transform slot = root.transform.Find("Pluto dynamic sky references");
        if (slot == null) return;
        sourceLight = root.scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Light>(true))
            .FirstOrDefault(l => l.type == LightType.Directional && l.name == "SunWithShadows");
        material = slot.GetComponent<MeshRenderer>().sharedMaterial;
        background = (Cubemap)material.GetTexture("_Cubemap");
        SetState(6f, false);
    }

    public static void SetState(float hour, bool eclipsed)
    {
        if (material == null) return;
        material.SetVector("_SunDirection", SunDirection(hour));
        material.SetVector("_CharonDirection", CharonDirection);
        material.SetFloat("_SunRadius", SunRadius); material.SetFloat("_CharonRadius", CharonRadius);
        material.SetFloat("_Eclipsed", eclipsed ? 1f : 0f);
    }

    public static void Clear(GameObject root)
    {
        Transform slot = root.transform.Find("Pluto dynamic sky references");
        // Only forgets the cached state when this root owns the current material, so clearing a
        // different root leaves the active sky alone.
        if (slot != null && slot.GetComponent<MeshRenderer>().sharedMaterial == material)
        { material = null; background = null; sourceLight = null; }
    }

    public static bool Render(BuiltinSkyParameters p, bool cubemap)
    {
        HDRISky hdri = p.skySettings as HDRISky;
        // Returning false lets the stock HDRI renderer draw any other sky.
        if (material == null || hdri == null || hdri.hdriSky.value != background) return false;
        properties.SetMatrix("_PixelCoordToViewDirWS", p.pixelCoordToViewDirMatrix);
        // Matches the HDRI intensity: exposure 1 and multiplier 1.5 give 3.
        properties.SetFloat("_SkyIntensity", Mathf.Pow(2f, hdri.exposure.value) * hdri.multiplier.value);
        RenderCount++;
        CoreUtils.DrawFullScreen(p.commandBuffer, material, properties, !cubemap ? 1 : 0);
        return true;
    }

    public static void InstallPreview(GameObject root)
    {
        Initialize(root);
        new Harmony("moonmod.pluto.sky.preview").PatchAll(typeof(PlutoSkyRenderHook));
    }

    public static void RemovePreview(GameObject root)
    {
        new Harmony("moonmod.pluto.sky.preview").UnpatchSelf(); Clear(root);
    }
}

[HarmonyPatch]
internal static class PlutoSkyRenderHook
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(AccessTools.TypeByName("UnityEngine.Rendering.HighDefinition.HDRISkyRenderer"),
            "RenderSky");
    /// <summary>
    /// Returning false skips the original RenderSky whenever Render drew the sky.
    /// </summary>
    private static bool Prefix(BuiltinSkyParameters builtinParams, bool renderForCubemap)
        => !PlutoSky.Render(builtinParams, renderForCubemap);
}
