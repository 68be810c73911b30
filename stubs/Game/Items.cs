// Stand-in for the host game's items (Item, GrabbableObject and kinds) and building entrances.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, holdButtonUse, saveItemVariable;
    public float weight = 1f;
    public int minValue, maxValue;
    public Vector3 restingRotation;
    public float verticalOffset;
    public int floorYOffset;
    public AudioClip dropSFX;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isPocketed, isBeingUsed, heldByPlayerOnServer;
    public bool isInFactory, isInShipRoom, isInElevator;
    public int scrapValue;
    // The object this one follows while held (null when free).
    public Transform parentObject;
    // Fall from startFallingPosition to targetFloorPosition, both in the parent's space; fallTime runs 0..1.
    public Vector3 startFallingPosition, targetFloorPosition;
    public float fallTime = 1f;
    public bool hasHitGround, reachedFloorTarget;
    public int floorYRot = -1;

    public virtual void Start()
    {
        if (itemProperties != null && !isHeld && parentObject == null && fallTime < 1f) FallToGround(false, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isHeld || parentObject != null || fallTime >= 1f) return;
        reachedFloorTarget = false;
        float distance = Vector3.Distance(startFallingPosition, targetFloorPosition);
        // Accelerates like a free fall over the distance to the floor target.
        float duration = Mathf.Sqrt(2f * Mathf.Max(0.001f, distance) / 38f);
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / duration);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        if (fallTime < 1f) return;
        reachedFloorTarget = true;
        if (itemProperties != null)
            transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x, floorYRot == -1 ? transform.eulerAngles.y : floorYRot + itemProperties.floorYOffset + 90, itemProperties.restingRotation.z);
        if (!hasHitGround) { PlayDropSFX(); OnHitGround(); }
        hasHitGround = true;
    }

    public virtual void LateUpdate()
    {
        if (parentObject == null || parentObject == transform) return;
        transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallToGround(bool randomizePosition = false, bool justSpawned = false, Vector3 overrideStartPos = default)
    {
        Vector3 start = overrideStartPos != Vector3.zero ? overrideStartPos : transform.position;
        Vector3 floor = GetItemFloorPosition(start);
        if (randomizePosition) floor += new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-0.3f, 0.3f));
        Transform parent = transform.parent;
        startFallingPosition = parent != null ? parent.InverseTransformPoint(start) : start;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
        fallTime = 0f;
        hasHitGround = false;
        InitializeAfterPositioning();
    }

    // Nearest floor below the start (own, item and player colliders ignored), raised by the item's vertical offset.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        float best = float.PositiveInfinity; Vector3 floor = startPosition;
        foreach (var hit in Physics.RaycastAll(startPosition, Vector3.down, 80f, ~(1 << 3), QueryTriggerInteraction.Ignore))
            if (hit.distance < best && hit.collider.GetComponentInParent<GrabbableObject>() == null && hit.collider.GetComponentInParent<PlayerControllerB>() == null)
            { best = hit.distance; floor = hit.point; }
        return floor + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
    }

    public void InitializeAfterPositioning() => reachedFloorTarget = false;

    public void PlayDropSFX()
    {
        var source = GetComponent<AudioSource>();
        if (source != null && itemProperties != null && itemProperties.dropSFX != null) source.PlayOneShot(itemProperties.dropSFX);
    }

    public virtual void OnHitGround() { }
    public virtual void GrabItem() { }
    public virtual void EquipItem() { isPocketed = false; }
    public virtual void PocketItem() { isPocketed = true; }

    public virtual void DiscardItem()
    {
        playerHeldBy = null; isHeld = false; isPocketed = false; isBeingUsed = false; heldByPlayerOnServer = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true) { isBeingUsed = used; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int GetItemDataToSave() => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadItemSaveData(int saveData) { }

    /// <summary>
    /// Only the number is stored here. In the game it is also written into the item's scan node
    /// text.
    /// </summary>
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    // A dropped object is parented to the physics region (a NetworkObject such as a moving platform) under the drop point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObject GetPhysicsRegionOfDroppedObject(PlayerControllerB playerDropping, out Vector3 hitPoint)
    {
        hitPoint = Vector3.zero;
        Vector3 from = playerDropping != null ? playerDropping.transform.position + Vector3.up * 0.5f : transform.position;
        if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 80f, ~(1 << 3), QueryTriggerInteraction.Ignore)) return null;
        var region = hit.collider.GetComponentInParent<NetworkObject>();
        if (region == null || region.GetComponentInChildren<GrabbableObject>() == this) return null;
        hitPoint = region.transform.InverseTransformPoint(hit.point);
        return region;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObject GetPhysicsRegionOfDroppedObjectSynced(PlayerControllerB playerDropping, out Vector3 hitPoint) => GetPhysicsRegionOfDroppedObject(playerDropping, out hitPoint);
}

public class PhysicsProp : GrabbableObject { }

public class LungProp : GrabbableObject
{
    public bool isLungPowered = true, isLungDocked = true, isLungDockedInElevator;

    /// <summary>
    /// Only the dock flags are cleared here. In the game, pulling a docked apparatus also starts
    /// its disconnect sequence, which cuts the facility's power.
    /// </summary>
    public override void GrabItem() { isLungDocked = false; isLungDockedInElevator = false; }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;

    public bool FindExitPoint()
    {
        foreach (var door in FindObjectsOfType<EntranceTeleport>())
            if (door != this && door.entranceId == entranceId && door.isEntranceToBuilding != isEntranceToBuilding) { exitScript = door; return true; }
        return false;
    }

    // Moves the local player through this door to its other side.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || exitScript == null && !FindExitPoint()) return;
        // Only the local player moves here. The game also tells the other clients of the teleport
        // through an RPC.
        player.TeleportPlayer(exitScript.entrancePoint != null ? exitScript.entrancePoint.position : exitScript.transform.position);
        player.isInsideFactory = isEntranceToBuilding;
        foreach (var item in player.ItemSlots) if (item != null) item.isInFactory = isEntranceToBuilding;
    }
}
