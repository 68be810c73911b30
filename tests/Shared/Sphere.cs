using System;
using GameNetcodeStuff;
using TalmeNex;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

// The authored moon (15Puck) as input: the radial-sphere marker at PuckWorld.AuthoredCentre holding a
// sphere collider of the surface radius on layer Room, and building entrances standing on it.
public static class Sphere
{
    public const float Radius = 37.5f;
    public static Vector3 Surface(Vector3 direction, float height = 0f) => PuckWorld.AuthoredCentre + direction.normalized * (Radius + height);
    // The direction `degrees` from the north pole, leaning towards `toward`.
    public static Vector3 From(float degrees, Vector3 toward) => Quaternion.AngleAxis(degrees, Vector3.Cross(Vector3.up, toward)) * Vector3.up;

    static Transform Build(Action<Transform> more)
    {
        var marker = Scenes.Sphere(PuckWorld.RootName, PuckWorld.AuthoredCentre, Radius).transform;
        // entranceId 0 five degrees from the south pole, the other on the equator.
        Entrance(marker, 0, From(175f, Vector3.forward));
        Entrance(marker, 1, Vector3.right);
        more?.Invoke(marker);
        return marker;
    }

    static void Entrance(Transform parent, int id, Vector3 direction)
    {
        var door = Scenes.Object("Entrance " + id, parent, Surface(direction)).AddComponent<EntranceTeleport>();
        door.isEntranceToBuilding = true;
        door.entranceId = id;
        door.entrancePoint = Scenes.Object("entrancePoint", door.transform, Surface(direction)).transform;
    }

    // Landed on Puck (a fresh lobby) or loaded on its own, with the moon and `more` as scene content.
    public static void Land(Action<Transform> more = null) => Scenes.Land(5, s => Build(more));
    public static void Load(Action<Transform> more = null) => Scenes.Load("15Puck", s => Build(more));

    // A round whose ship sits on the north cap: cabin bounds over the cabin floor, an approach floor
    // outside the cabin's min x, the elevator at the cabin.
    public static StartOfRound Ship()
    {
        var top = PuckWorld.AuthoredCentre + Vector3.up * Radius;
        var round = Scenes.Object("Ship").AddComponent<StartOfRound>();
        var cabin = Scenes.Object("ShipInnerRoomBounds", round.transform, top + new Vector3(0f, 2.5f, 0f)).AddComponent<BoxCollider>();
        cabin.isTrigger = true;
        cabin.size = new Vector3(6f, 4f, 6f);
        Scenes.Box("Cabin floor", top + Vector3.up * .25f, new Vector3(6f, .5f, 6f), round.transform);
        Scenes.Box("Approach floor", top + new Vector3(-5f, .25f, 0f), new Vector3(4f, .5f, 4f), round.transform);
        round.elevatorTransform = (round.shipInnerRoomBounds = cabin).transform;
        return round;
    }

    // An enemy of kind T at `position`: agent (Awake picks it up), network object spawned by the host, the AI.
    public static T Enemy<T>(Vector3 position, bool outside = false) where T : EnemyAI
    {
        var g = Scenes.Object(typeof(T).Name, null, position);
        g.SetActive(false);
        g.AddComponent<NavMeshAgent>();
        var network = g.AddComponent<NetworkObject>();
        var ai = g.AddComponent<T>();
        ai.isOutside = outside;
        g.SetActive(true);
        network.Spawn();
        return ai;
    }

    // Stands a player on the surface `degrees` from the north pole, outside, facing `heading`.
    public static PlayerControllerB Stand(float degrees, Vector3 toward, Vector3 heading, PlayerControllerB p = null)
    {
        p ??= Scenes.Player;
        var up = From(degrees, toward);
        p.transform.SetPositionAndRotation(Surface(up, 0.025f), PuckWorld.SurfaceFrame(up, heading));
        p.isInHangarShipRoom = p.isInElevator = p.isInsideFactory = false;
        return p;
    }
}
