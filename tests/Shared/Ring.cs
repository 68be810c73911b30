using System;
using System.Collections.Generic;
using TalmeNex;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

// The Tyaur ring input: under "MelmetecTyaurProject_InnerRing" at PuckWorld.RingCentre, an inner
// drum (radius 75 about the world x axis, half width 21, faces toward the axis, layer Room), the
// "Ring exterior starfield" sky volume, the named directional fills and two building entrances
// near the top of the drum.
public static class Ring
{
    public const string Name = "7Tyaur";
    // The six fills the plugin names, then the atmosphere light that keeps its fog.
    public static readonly string[] Fills = { "Ring diffuse fill -1", "Ring diffuse fill 1", "Ring habitat ambient fill 0", "Ring habitat ambient fill 1", "Ring habitat ambient fill 2", "Ring habitat ambient fill 3", "Blue atmosphere lighting" };
    public static Transform Root;
    public static MeshCollider Drum;
    public static Volume Starfield;
    public static Cubemap Sky;
    static readonly List<UnityEngine.Object> assets = new();

    // Point on the drum at angle a (radians) from the bottom toward +z, x along the axis from the centre.
    public static Vector3 At(float a, float x) => PuckWorld.RingCentre + new Vector3(x, -Mathf.Cos(a) * 75, Mathf.Sin(a) * 75);

    static GameObject Child(string name) => Scenes.Object(name, Root, Root.position);

    public static void Build(Scene scene)
    {
        Root = Scenes.Object(PuckWorld.RingRoot, null, PuckWorld.RingCentre).transform;
        const int around = 240, along = 10;
        var v = new List<Vector3>(); var t = new List<int>();
        for (int i = 0; i <= around; i++) for (int j = 0; j <= along; j++) v.Add(At(i * 2 * Mathf.PI / around, -21 + 42f * j / along) - PuckWorld.RingCentre);
        // (x0,a0),(x0,a1),(x1,a0) has (v1-v0)x(v2-v0) toward the axis.
        for (int i = 0; i < around; i++) for (int j = 0; j < along; j++)
        {
            int k = i * (along + 1) + j, n = k + along + 1;
            t.AddRange(new[] { k, n, k + 1, k + 1, n, n + 1 });
        }
        var drum = Child("Inner drum"); drum.layer = 8;
        Drum = drum.AddComponent<MeshCollider>();
        Drum.sharedMesh = new Mesh { name = "Inner drum", vertices = v.ToArray(), triangles = t.ToArray() };
        Sky = new Cubemap(16, TextureFormat.RGBAHalf, false) { name = "Ring starfield" };
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var sky = profile.Add<HDRISky>();
        sky.hdriSky.Override(Sky);
        assets.AddRange(new UnityEngine.Object[] { Drum.sharedMesh, Sky, profile, sky });
        Starfield = Child("Ring exterior starfield").AddComponent<Volume>();
        Starfield.sharedProfile = profile;
        foreach (var name in Fills)
        {
            var light = Child(name).AddComponent<Light>();
            light.type = LightType.Directional;
            light.gameObject.AddComponent<HDAdditionalLightData>();
        }
        foreach (var id in new[] { 0, 1 })
        {
            var door = Child("Entrance " + id).AddComponent<EntranceTeleport>();
            door.isEntranceToBuilding = true; door.entranceId = id;
            door.entrancePoint = Scenes.Object("entrancePoint", door.transform, At(Mathf.PI - .12f + .24f * id, 12 - 24 * id)).transform;
        }
    }

    public static Scene Load() => Scenes.Load(Name, Build);

    // Lands a round on 7Tyaur (level 6) with the ring as its scene.
    public static void Land(Action<Scene> more = null) => Scenes.Land(6, s => { Build(s); more?.Invoke(s); });

    // Stands the local player on the drum at angle a and axial offset x, outside, facing along the circumference.
    public static GameNetcodeStuff.PlayerControllerB Stand(float a, float x)
    {
        var p = Scenes.Player;
        Vector3 up = PuckWorld.RingCentre + Vector3.right * x - At(a, x);
        p.transform.SetPositionAndRotation(At(a, x) + up.normalized * .025f, PuckWorld.SurfaceFrame(up, new Vector3(0, Mathf.Sin(a), Mathf.Cos(a))));
        p.isInHangarShipRoom = p.isInElevator = p.isInsideFactory = false;
        Physics.SyncTransforms();
        return p;
    }

    // Closes the lobby (or unloads the scene loaded on its own) and clears the radial world.
    public static void Unload()
    {
        if (StartOfRound.Instance != null) Lobby.Close();
        if (SceneManager.GetSceneByName(Name).isLoaded) Scenes.Unload(Name);
        PuckWorld.Clear();
        foreach (var asset in assets) UnityEngine.Object.DestroyImmediate(asset);
        assets.Clear();
    }
}
