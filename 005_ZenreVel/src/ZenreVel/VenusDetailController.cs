/*
 * Drives per-frame Venus moon behaviour for the local player and adds extra scrap when the ship
 * lands. Each frame it sets the ship-interior volume weight, fades the wind toward a target set by
 * where the player stands, copies balance from a level whose name contains "Offense" once per
 * Venus level, and deals periodic burn damage inside the vent colliders. On the server, each
 * landing starts one coroutine that may spawn up to three small scrap items at shuffled tunnel
 * points. It then sends their references and values to the other clients by a named message.
 * Clients register ReceiveScrap once messaging exists, and apply the values after a short delay.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ZenreVel;

public class VenusDetailController : MonoBehaviour
{
    private AudioSource wind;
    private Volume indoor;
    private Collider[] heat;
    /// <summary>
    /// Next unscaled time the heat check may run; the 0.25 s spacing gives up to four hits of 10,
    /// or 40 damage per second.
    /// </summary>
    private double nextHeat;
    /// <summary>
    /// Set once this landing's scrap coroutine has started; cleared whenever the ship is not
    /// landed, so the next landing spawns again.
    /// </summary>
    private bool populated;
    /// <summary>
    /// Level that already got donor balance, so Copy runs once per level change rather than every
    /// frame.
    /// </summary>
    private SelectableLevel balanced;
    /// <summary>
    /// Manager the handler was registered on; also used to send messages and to unregister in
    /// OnDestroy.
    /// </summary>
    private NetworkManager bound;
    private const string ScrapMessage = "ZenreVel.TunnelScrap.v1";

    private void Start()
    {
        wind = transform.Find("Venus revision v3/Venus wind ambience")
            .GetComponent<AudioSource>();
        indoor = transform.Find("Venus revision v3/Venus ship glare reduction")
            .GetComponent<Volume>();
        heat = GetComponentsInChildren<Collider>()
            .Where(c => c.name.StartsWith("Venus lethal vent core"))
            .ToArray();
    }

    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.localPlayerController == null)
            return;
        NetworkManager net = NetworkManager.Singleton;
        // Registration waits until messaging exists and happens once, since bound stays set
        // afterwards.
        if (bound == null && net != null && net.CustomMessagingManager != null)
        {
            bound = net;
            bound.CustomMessagingManager.RegisterNamedMessageHandler(ScrapMessage, ReceiveScrap);
        }

        var player = round.localPlayerController;
        indoor.weight = player.isInHangarShipRoom ? 1f : 0f;
        if (wind != null)
        {
            // Silent inside the facility, 0.16 in the ship, 0.36 when RoofAbove is true, otherwise
            // 0.66.
            float target = player.isInsideFactory ? 0f :
                player.isInHangarShipRoom ? 0.16f :
                AcidRules.RoofAbove(player.gameplayCamera.transform.position, player.transform) ?
                    0.36f : 0.66f;
            // Fades at 1.5 per second of unscaled time, so 0.66 to 0 takes about 0.44 s whatever
            // the timeScale is.
            wind.volume = Mathf.MoveTowards(wind.volume, target,
                Time.unscaledDeltaTime * 1.5f);
            if (!wind.isPlaying && wind.clip != null) wind.Play();
        }
        // If no donor level exists, balanced stays unchanged and the lookup repeats each frame.
        if (balanced != round.currentLevel && round.currentLevel != null &&
            round.currentLevel.PlanetName.Contains("Venus"))
        {
            var donor = round.levels.FirstOrDefault(l => l != null &&
                l.PlanetName.Contains("Offense"));
            if (donor != null)
            {
                VenusBalance.Copy(donor, round.currentLevel);
                balanced = round.currentLevel;
            }
        }

        if (!round.shipHasLanded || round.inShipPhase || round.shipIsLeaving)
        {
            populated = false;
            return;
        }
        var host = NetworkManager.Singleton;
        // Only the server spawns; clients learn the values through the message.
        if (!populated && host != null && host.IsServer)
        {
            populated = true;
            StartCoroutine(SpawnTunnelScrap(round.randomMapSeed));
        }

        if (!player.IsOwner || player.isPlayerDead || player.isInsideFactory ||
            player.isInHangarShipRoom || Time.unscaledTimeAsDouble < nextHeat)
            return;
        nextHeat = Time.unscaledTimeAsDouble + 0.25;
        Vector3 point = player.transform.position + Vector3.up * 0.8f;
        // ClosestPoint returns the point itself when it lies inside the collider, so a near-zero
        // distance means the chest point is in the vent.
        if (heat.Any(c => c.enabled && (c.ClosestPoint(point) - point).sqrMagnitude < 0.001f))
            player.DamagePlayer(10, false, true, CauseOfDeath.Burning);
    }

    private IEnumerator SpawnTunnelScrap(int seed)
    {
        // Let the level's own scrap spawn first.
        yield return new WaitForSeconds(15f);
        var round = StartOfRound.Instance;
        var rounds = RoundManager.Instance;
        if (round == null || rounds == null || !round.shipHasLanded || round.shipIsLeaving)
            yield break;
        // Seeding from the map seed makes the spawn choices repeat for the same seed.
        var rng = new System.Random(seed ^ 203003);
        // About 45% of landings spawn nothing.
        if (rng.NextDouble() > 0.55) yield break;
        var table = round.currentLevel.spawnableScrap
            .Where(e => e.rarity > 0 && e.spawnableItem != null && e.spawnableItem.isScrap &&
                !e.spawnableItem.twoHanded && e.spawnableItem.weight <= 1.1f &&
                e.spawnableItem.spawnPrefab != null).ToArray();
        var points = transform.Find("Venus revision v3/Venus tunnel scrap points")
            .Cast<Transform>().OrderBy(_ => rng.Next()).ToArray();
        if (table.Length == 0 || points.Length == 0) yield break;
        // Next's upper bound is exclusive, so this picks 1 to 3 items, capped by the number of
        // points.
        int count = Math.Min(points.Length, rng.Next(1, 4));
        var refs = new System.Collections.Generic.List<NetworkObjectReference>();
        var values = new System.Collections.Generic.List<int>();
        for (int i = 0; i < count; i++)
        {
            // Weighted pick: with rarities 10 and 30, pick lies in 0..39; a pick of 25 goes
            // 25-10=15, then 15-30=-15, which selects the second entry.
            int pick = rng.Next(table.Sum(e => e.rarity));
            var entry = table[0];
            foreach (var candidate in table)
            {
                pick -= candidate.rarity;
                if (pick < 0) { entry = candidate; break; }
            }
            Item item = entry.spawnableItem;
            GameObject instance = Instantiate(item.spawnPrefab,
                points[i].position + Vector3.up * 0.15f, Quaternion.Euler(item.restingRotation));
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(instance, gameObject.scene);
            GrabbableObject grabbable = instance.GetComponent<GrabbableObject>();
            NetworkObject network = instance.GetComponent<NetworkObject>();
            // Prefabs missing either component are discarded, so fewer than count items may spawn.
            if (grabbable == null || network == null) { Object.Destroy(instance); continue; }
            grabbable.fallTime = 0f;
            // Max keeps the range non-empty, so min 20 and max 20 gives 20; the multiplied result
            // is truncated to an int.
            int value = (int)(rng.Next(item.minValue, Math.Max(item.minValue + 1, item.maxValue)) *
                rounds.scrapValueMultiplier);
            grabbable.SetScrapValue(value);
            network.Spawn(destroyWithScene: false);
            refs.Add(network);
            values.Add(value);
        }
        yield return new WaitForSeconds(0.5f);
        if (refs.Count > 0)
        {
            // The server adds to its own total here; clients add theirs in ApplyScrap.
            rounds.totalScrapValueInLevel += values.Sum();
            using (var writer = new FastBufferWriter(1024, Allocator.Temp))
            {
                int writtenCount = refs.Count;
                // Layout is the count, then one reference and value pair per item; ReceiveScrap
                // reads in the same order.
                writer.WriteValueSafe(writtenCount);
                for (int i = 0; i < refs.Count; i++)
                {
                    var noRef = refs[i];
                    writer.WriteValueSafe(noRef);
                    int v = values[i];
                    writer.WriteValueSafe(v);
                }
                foreach (ulong clientId in bound.ConnectedClientsIds)
                {
                    // The server is skipped because it has already applied the values.
                    if (clientId != NetworkManager.ServerClientId)
                        bound.CustomMessagingManager.SendNamedMessage(ScrapMessage,
                            clientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            VenusPlugin.Log.LogInfo("Venus tunnel scrap: " + refs.Count);
        }
    }

    private void ReceiveScrap(ulong sender, FastBufferReader reader)
    {
        // Accepted only on non-server peers and only from the server.
        if (bound == null || bound.IsServer || sender != NetworkManager.ServerClientId)
            return;
        reader.ReadValueSafe(out int count);
        // Matches the spawn limit of three; any other count is dropped before the rest is read.
        if (count < 1 || count > 3)
            return;
        var refs = new NetworkObjectReference[count];
        var values = new int[count];
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out refs[i]);
            reader.ReadValueSafe(out values[i]);
        }
        StartCoroutine(ApplyScrap(refs, values));
    }

    private IEnumerator ApplyScrap(NetworkObjectReference[] refs, int[] values)
    {
        // Gives the spawned objects time to arrive; references that still fail TryGet are skipped.
        yield return new WaitForSeconds(0.5f);
        for (int i = 0; i < refs.Length; i++)
        {
            if (!refs[i].TryGet(out NetworkObject network))
                continue;
            var grabbable = network.GetComponent<GrabbableObject>();
            if (grabbable != null)
                grabbable.SetScrapValue(values[i]);
        }
        // The total includes every sent value, even for objects that were skipped.
        if (RoundManager.Instance != null)
            RoundManager.Instance.totalScrapValueInLevel += values.Sum();
    }

    private void OnDestroy()
    {
        // Stops the wind and removes the handler so the message name is released.
        if (wind != null) wind.Stop();
        if (bound != null && bound.CustomMessagingManager != null)
            bound.CustomMessagingManager.UnregisterNamedMessageHandler(ScrapMessage);
    }
}
