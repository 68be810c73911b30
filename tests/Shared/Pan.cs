using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

// Input builders for the Pan moon (004_ZalriTro): the landed 8Pan scene with its authored root and suns.
public static class Pan
{
    public static Light Bright, Dim, Hidden;

    // Lands on Pan; the scene holds the authored root (unless left out), a 100 lux sun, a 20 lux fill
    // light and an inactive 80 lux sun.
    public static void Land(bool root = true) => Scenes.Land(3, scene =>
    {
        if (root) Scenes.Object("ZalriTro_AsteroidCluster");
        Bright = Sun("Sun", 100f); Dim = Sun("Fill", 20f); Hidden = Sun("Second sun", 80f);
        Hidden.gameObject.SetActive(false);
    });

    public static Light Sun(string name, float lux)
    {
        var light = Scenes.Object(name).AddComponent<Light>();
        light.type = LightType.Directional;
        light.gameObject.AddComponent<HDAdditionalLightData>().intensity = lux;
        return light;
    }

    // The local player outside the ship and factory at height y.
    public static PlayerControllerB Outside(float y) => Scenes.Stand(new Vector3(40f, y, 40f));
}
