using GameNetcodeStuff;
using QuavaRia;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

// Input builders for the Pluto moon (001_QuavaRia): the condensation mechanic under one parent,
// snowfall, haze and sky volume, terrain (top at -35), the sky reference material and a sun.
public static class Pluto
{
    public static Material Sky;
    public static Volume Haze;

    // Lands on Pluto with `chunks` ice chunks (one rests high, at -20) and stops the clock.
    public static void Land(int chunks = 7)
    {
        Scenes.Land(2, scene =>
        {
            var root = Scenes.Object("Pluto").transform;
            var mechanic = Scenes.Object("Pluto condensation", root).transform;
            Scenes.Box("Condensate surface", new Vector3(85, -33.6f, 0), new Vector3(60, 0.2f, 60), mechanic);
            var group = Scenes.Object("Floating ice chunks", mechanic).transform;
            for (int i = 0; i < chunks; i++)
                Scenes.Box("Ice " + i, new Vector3(70 + 5 * i, i == 6 ? -20 : -34.5f, -20), new Vector3(3, 1, 3), group).AddComponent<Rigidbody>();
            Scenes.Object("Pluto snowfall", root).AddComponent<ParticleSystem>();
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<Fog>();
            var cube = new Cubemap(8, TextureFormat.RGBAHalf, false);
            profile.Add<HDRISky>().hdriSky.value = cube;
            Haze = Scenes.Object("Pluto haze", root).AddComponent<Volume>();
            Haze.sharedProfile = profile; Haze.priority = 100;
            Scenes.Box("Hilly ice field and central chasm", new Vector3(85, -40, 0), new Vector3(200, 10, 200), root);
            Sky = new Material(Shader.Find("Pluto/Sky")) { name = "PlutoSky" };
            Sky.SetTexture("_Cubemap", cube);
            Scenes.Object("Pluto dynamic sky references", root).AddComponent<MeshRenderer>().sharedMaterial = Sky;
            var sun = Scenes.Object("SunWithShadows").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(40, 120, 0);
        });
        TimeOfDay.Instance.globalTimeSpeedMultiplier = 0;
    }

    public static CondensationController Controller => Object.FindObjectOfType<CondensationController>();
    public static Transform Part(string path) => Controller.transform.Find(path);
    public static Transform Surface => Part("Pluto condensation/Condensate surface");

    // Sets the clock to `hour` and runs `frames` frames.
    public static void At(float hour, int frames = 1)
    {
        TimeOfDay.Instance.currentDayTime = (hour - 6) * 100;
        Engine.Frames(frames);
    }

    // The first draw of the built-in HDRI sky, and the start of the plugin's own sky draws.
    public const string BuiltIn = "DrawProcedural HDRISky pass=1 vertices=3", Own = "DrawProcedural PlutoSky pass=";

    // The engine's HDRI sky step for `sky`, screen pass then cubemap pass, into one command buffer.
    public static CommandBuffer Draw(HDRISky sky)
    {
        var renderer = typeof(HDRISky).Assembly.GetType("UnityEngine.Rendering.HighDefinition.HDRISkyRenderer");
        var cmd = new CommandBuffer();
        foreach (var cube in new[] { false, true })
            renderer.GetMethod("RenderSky").Invoke(System.Activator.CreateInstance(renderer, true), new object[] { new BuiltinSkyParameters { skySettings = sky, commandBuffer = cmd }, cube, !cube });
        return cmd;
    }

    // The local player outside, standing at (x, y, z) after a few frames.
    public static PlayerControllerB Stand(float x, float y, float z) => Scenes.Stand(new Vector3(x, y, z), 3);
}
