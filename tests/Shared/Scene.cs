using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

// Input builders shared by both test projects. Scene content is input: each test builds what its
// job needs and tears it down again.
public static class Scenes
{
    public static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

    // A fresh lobby (the previous one closed), then the level landed with `build` as its scene content.
    public static void Land(int levelId, Action<Scene> build = null)
    {
        Lobby.Host();
        Engine.Frames(2);
        var scene = StartOfRound.Instance.levels[levelId].sceneName;
        if (build != null) SceneManager.Content[scene] = build; else SceneManager.Content.Remove(scene);
        Lobby.RouteTo(levelId);
        Lobby.Land();
        SceneManager.Content.Remove(scene);
        Engine.Frames(2);
    }

    // Loads a scene on its own (no round) with `build` as its content.
    public static Scene Load(string name, Action<Scene> build)
    {
        SceneManager.Content[name] = build;
        try { SceneManager.LoadScene(name, LoadSceneMode.Additive); }
        finally { SceneManager.Content.Remove(name); }
        return SceneManager.GetSceneByName(name);
    }

    public static void Unload(string name) => SceneManager.UnloadSceneAsync(name);

    // The local player teleported to `at`, outside the ship and the factory, after `frames` frames.
    public static PlayerControllerB Stand(Vector3 at, int frames = 0)
    {
        var p = Player;
        p.TeleportPlayer(at);
        p.isInHangarShipRoom = p.isInElevator = p.isInsideFactory = false;
        Engine.Frames(frames);
        return p;
    }

    // A client peer joined to the listening host in this process; destroy its object to leave.
    public static Unity.Netcode.NetworkManager Client()
    {
        var peer = Object("Client").AddComponent<Unity.Netcode.NetworkManager>();
        peer.StartClient();
        return peer;
    }

    public static GameObject Object(string name, Transform parent = null, Vector3 position = default)
    {
        var g = new GameObject(name);
        if (parent != null) g.transform.SetParent(parent, false);
        g.transform.position = position;
        return g;
    }

    public static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null, int layer = 8)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = name; g.layer = layer;
        if (parent != null) g.transform.SetParent(parent, false);
        g.transform.position = position; g.transform.localScale = size;
        return g;
    }

    public static GameObject Sphere(string name, Vector3 position, float radius, Transform parent = null, int layer = 8)
    {
        var g = Object(name, parent, position);
        g.layer = layer;
        g.AddComponent<SphereCollider>().radius = radius;
        return g;
    }
}
