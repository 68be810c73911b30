using System.Linq;
using Dawn;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Input builders for the TelviTor items (003_TelviTor): a held item instance, another player, an enemy.
public static class Arms
{
    // Lands on Offense with the local player outside the ship at (100, 0, 0), facing +z over a floor.
    public static PlayerControllerB Land()
    {
        Scenes.Land(1, s => Scenes.Box("Floor", new Vector3(100f, -0.5f, 40f), new Vector3(60f, 1f, 120f)));
        Scenes.Player.TeleportPlayer(new Vector3(100f, 0.02f, 0f));
        Engine.Frame();
        return Scenes.Player;
    }

    // A TelviTor item by its DawnLib key "melmetec:<name>".
    public static Item Item(string name) => LethalContent.Items.Values.First(i => i.Key.ToString() == "melmetec:" + name).Item;

    // A copy of the item's spawnPrefab, spawned and grabbed by `by` (the local player if null).
    public static GrabbableObject Held(string name, PlayerControllerB by = null)
    {
        by ??= Scenes.Player;
        var g = Object.Instantiate(Item(name).spawnPrefab, by.transform.position, by.transform.rotation);
        var net = g.GetComponent<NetworkObject>();
        net.Spawn();
        by.GrabObjectServerRpc(net);
        return g.GetComponent<GrabbableObject>();
    }

    // Another player: a 1 x 2.5 x 1 body on the player layer standing at `at`.
    public static PlayerControllerB Player(Vector3 at)
    {
        var p = Scenes.Box("OtherPlayer", at + Vector3.up * 1.25f, new Vector3(1f, 2.5f, 1f), null, 3).AddComponent<PlayerControllerB>();
        p.playerClientId = 1;
        return p;
    }

    // An enemy standing at `at` with a 1 x 2.5 x 1 collision box on the enemy layer pointing at it.
    public static EnemyAI Enemy(Vector3 at, int hp = 100)
    {
        var ai = Scenes.Object("Enemy", null, at).AddComponent<EnemyAI>();
        ai.enemyHP = hp;
        Scenes.Box("EnemyCollision", at + Vector3.up * 1.25f, new Vector3(1f, 2.5f, 1f), ai.transform, 19).AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        return ai;
    }
}
