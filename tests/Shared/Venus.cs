using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using ZenreVel;

// Input builders for Venus (005_ZenreVel): the 2Venus scene, its scrap table, a client peer and view.
public static class Venus
{
    public static Transform Root;
    public static ParticleSystem Droplets, Sizzling;
    public static Volume Haze, Atmosphere, Glare;
    public static Fog Fog;
    public static AudioSource Wind;
    public static Collider Vent;
    public static Item Small;
    public static NetworkManager Host, Client;

    // Lands on Venus with the map seed `seed` (160: first warning 25.9 s after landing, rain 12.1 s,
    // next warning 42.1 s after that rain's start, three tunnel items: two of DawnLib's KatzenAMR and a
    // Bolt; 17: no tunnel scrap). The items below join the scrap table of the balance donor Offense,
    // which Venus takes.
    public static void Land(int seed = 160)
    {
        Scenes.Land(4, scene =>
        {
            var table = StartOfRound.Instance.levels[1].spawnableScrap;
            StartOfRound.Instance.randomMapSeed = seed;
            Root = Exterior("ZenreVel_Exterior");
            Scenes.Box("Ground", new Vector3(50f, -0.5f, 50f), new Vector3(200f, 1f, 200f));
            Small = Scrap(table, "Bolt", 1000, 20, 40);
            Scrap(table, "Engine", 100, 90, 99).twoHanded = true;
            Scrap(table, "Anvil", 100, 90, 99).weight = 1.5f;
            Scrap(table, "Shovel", 100, 90, 99).isScrap = false;
        });
        Host = NetworkManager.Singleton;
    }

    public static Transform Exterior(string name)
    {
        var root = Scenes.Object(name).transform;
        Droplets = Particles("Venus acid droplets", root);
        Sizzling = Particles("Venus ground sizzling", root);
        Haze = Scenes.Object("Venus exterior haze", root).AddComponent<Volume>();
        Haze.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        Fog = Haze.sharedProfile.Add<Fog>();
        Atmosphere = Scenes.Object("Venus exterior atmosphere", root).AddComponent<Volume>();
        var details = Scenes.Object("Venus revision v3", root).transform;
        Wind = Scenes.Object("Venus wind ambience", details).AddComponent<AudioSource>();
        Wind.clip = AudioClip.Create("wind", 22050, 1, 22050, false);
        Wind.volume = 0f;
        Glare = Scenes.Object("Venus ship glare reduction", details).AddComponent<Volume>();
        Vent = Scenes.Box("Venus lethal vent core 1", new Vector3(80f, 1f, 50f), new Vector3(2f, 3f, 2f), details).GetComponent<Collider>();
        Vent.isTrigger = true;
        var points = Scenes.Object("Venus tunnel scrap points", details).transform;
        for (int i = 0; i < 3; i++) Scenes.Object("Point", points, new Vector3(60f + i * 3f, 0f, 70f));
        return root;
    }

    static ParticleSystem Particles(string name, Transform parent)
    {
        var p = Scenes.Object(name, parent).AddComponent<ParticleSystem>();
        p.Stop();
        return p;
    }

    // An item of the level's scrap table whose prefab is an inactive template holding a NetworkObject and a GrabbableObject.
    static Item Scrap(List<SpawnableItemWithRarity> table, string name, int rarity, int min, int max)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name; item.isScrap = true; item.minValue = min; item.maxValue = max;
        item.spawnPrefab = Scenes.Object(name);
        item.spawnPrefab.SetActive(false);
        item.spawnPrefab.AddComponent<NetworkObject>();
        item.spawnPrefab.AddComponent<GrabbableObject>().itemProperties = item;
        table.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = rarity });
        return item;
    }

    // The local player standing outside on open ground.
    public static PlayerControllerB Outside(float x = 50f, float z = 50f) => Scenes.Stand(new Vector3(x, 0.02f, z), 1);

    public static VenusRainController Rain(Transform root = null) => (root ?? Root).GetComponent<VenusRainController>();
    public static T Get<T>(Component c, string field) => Traverse.Create(c).Field<T>(field).Value;
    public static (int, double, double) Schedule(VenusRainController c) => (Get<int>(c, "eventId"), Get<double>(c, "start"), Get<double>(c, "end"));
    public static double Now => Host.ServerTime.Time;

    public static void Close()
    {
        if (Client != null) UnityEngine.Object.DestroyImmediate(Client.gameObject);
        Lobby.Close();
    }

    // Runs frames of dt until done() holds (at most 200 s).
    public static void Until(Func<bool> done, float dt = 0.05f)
    {
        for (int i = 0; i < 200f / dt && !done(); i++) Engine.Frame(dt);
        if (!done()) throw new TimeoutException();
    }

    // A client peer and a second exterior (Root of the client) whose rain and detail controllers run
    // with that peer as Singleton: its Update sits between two components that switch the view.
    public static Transform JoinClient()
    {
        Client = Scenes.Client();
        var keep = (Droplets, Sizzling, Haze, Atmosphere, Fog, Wind, Glare, Vent);
        Scenes.Object("As client").AddComponent<AsPeer>().peer = Client;
        var root = Exterior("Client exterior");
        root.gameObject.AddComponent<VenusRainController>();
        root.gameObject.AddComponent<VenusDetailController>();
        Scenes.Object("As host").AddComponent<AsPeer>().peer = Host;
        (Droplets, Sizzling, Haze, Atmosphere, Fog, Wind, Glare, Vent) = keep;
        Engine.Frame();
        return root;
    }
}

public class AsPeer : MonoBehaviour
{
    public NetworkManager peer;
    void Update() => NetworkManager.SetSingleton(peer);
}

