// Stand-in for the LethalLib mod: network prefab registration.
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Update() => Modules.NetworkPrefabs.Flush();
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly HashSet<NetworkManager> registeredOn = new HashSet<NetworkManager>();

        // Kept until NetworkManager.Singleton exists; each manager that becomes Singleton gets every prefab once.
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || prefabs.Contains(prefab)) return;
            prefabs.Add(prefab);
            foreach (var manager in registeredOn) if (manager != null) manager.AddNetworkPrefab(prefab);
            Flush();
        }

        internal static void Flush()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !registeredOn.Add(manager)) return;
            foreach (var prefab in prefabs) if (prefab != null) manager.AddNetworkPrefab(prefab);
        }
    }

    // Scrap is defined through DawnLib in this project; nothing here is called yet.
    public static class Items { }
}
