// Stand-in for the host game's enemy base (EnemyAI), enemy types and enemy helper components.
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public GameObject enemyPrefab, nestSpawnPrefab;
    public bool isOutsideEnemy;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

// Sits on an enemy's hit colliders and points at the enemy that owns them.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

// Marks an object (a nest) that an enemy type places in the level.
public class EnemyAINestSpawnObject : MonoBehaviour { }

public class EnemyAI : NetworkBehaviour
{
    // Layers 0, 8, 11, 25 and 28: the level's walls, floors and terrain.
    public const int EnvironmentMask = 301992193;
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public NetworkObject thisNetworkObject;
    public bool isOutside, isEnemyDead, inSpecialAnimation, movingTowardsTargetPlayer, moveTowardsDestination = true;
    public PlayerControllerB targetPlayer;
    public Vector3 destination, serverPosition;
    public float AIIntervalTime = .2f, updateDestinationInterval, updatePositionThreshold = 1f, stunNormalizedTimer, pathDistance;
    public int enemyHP = 3;
    public GameObject[] allAINodes = new GameObject[0];
    public NavMeshPath path1 = new NavMeshPath();

    public virtual void Awake()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        thisNetworkObject = GetComponent<NetworkObject>();
    }

    public virtual void Start()
    {
        serverPosition = transform.position;
        destination = transform.position;
        if (enemyType != null) SetEnemyOutside(enemyType.isOutsideEnemy);
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        string node = outside ? "OutsideAINode" : "AINode";
        // Nodes are picked here by object name. The game's EnemyAI finds them by the AINode and
        // OutsideAINode tags instead.
        allAINodes = FindObjectsOfType<Transform>().Where(t => t.name == node).Select(t => t.gameObject).ToArray();
    }

    // The owner thinks every AIIntervalTime seconds and publishes its position; the agent walks.
    public virtual void Update()
    {
        // Non-owners return at once here. In the game they move the enemy toward serverPosition
        // every frame.
        if (isEnemyDead || !IsOwner) return;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
        SyncPositionToClients();
    }

    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation || agent == null || !agent.enabled) return;
        if (movingTowardsTargetPlayer) NavigateTowardsTargetPlayer();
        if (moveTowardsDestination) agent.SetDestination(destination);
    }

    public void NavigateTowardsTargetPlayer()
    {
        if (targetPlayer == null) return;
        destination = targetPlayer.transform.position;
        moveTowardsDestination = true;
    }

    public void SyncPositionToClients()
    {
        // Only serverPosition on this instance changes here. The game also sends the new position
        // to the other clients by RPC.
        if (Vector3.Distance(serverPosition, transform.position) > updatePositionThreshold) serverPosition = transform.position;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && (!agent.CalculatePath(position, path1) || path1.status != NavMeshPathStatus.PathComplete)) return false;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public bool GetPathDistance(Vector3 targetPos, Vector3 sourcePos)
    {
        pathDistance = 0f;
        if (!NavMesh.CalculatePath(sourcePos, targetPos, NavMesh.AllAreas, path1) || path1.status != NavMeshPathStatus.PathComplete) return false;
        Vector3[] corners = path1.corners;
        for (int i = 1; i < corners.Length; i++) pathDistance += Vector3.Distance(corners[i - 1], corners[i]);
        return true;
    }

    // True when no full path exists, or when a player (any when avoidLineOfSight, else the target)
    // can see a point of the path.
    public bool PathIsIntersectedByLineOfSight(Vector3 targetPos, bool calculatePathDistance = false, bool avoidLineOfSight = true, bool checkLOSToTargetPlayer = false)
    {
        pathDistance = 0f;
        if (!agent.CalculatePath(targetPos, path1) || path1.status != NavMeshPathStatus.PathComplete) return true;
        Vector3[] corners = path1.corners;
        for (int i = 0; i < corners.Length; i++)
        {
            if (calculatePathDistance && i > 0) pathDistance += Vector3.Distance(corners[i - 1], corners[i]);
            Vector3 eye = corners[i] + Vector3.up;
            if (checkLOSToTargetPlayer && targetPlayer != null && !Physics.Linecast(eye, targetPlayer.gameplayCamera.transform.position, EnvironmentMask, QueryTriggerInteraction.Ignore)) return true;
            if (avoidLineOfSight && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts.Any(p => p != null && p.isPlayerControlled && !p.isPlayerDead
                && !Physics.Linecast(eye, p.gameplayCamera.transform.position, EnvironmentMask, QueryTriggerInteraction.Ignore))) return true;
        }
        return false;
    }

    // The nearest living player in this enemy's area within range that it can see from eyeHeight.
    public PlayerControllerB GetClosestPlayer(float range, float eyeHeight = 1f)
    {
        if (StartOfRound.Instance == null) return null;
        Vector3 eye = transform.position + Vector3.up * eyeHeight;
        return StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory == !isOutside
                && Vector3.Distance(eye, p.transform.position) < range && !Physics.Linecast(eye, p.gameplayCamera.transform.position, EnvironmentMask, QueryTriggerInteraction.Ignore))
            .OrderBy(p => Vector3.Distance(eye, p.transform.position)).FirstOrDefault();
    }

    // A hit on this client: takes the force from the enemy's HP.
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // HitEnemy runs on this instance alone. The game also sends the hit to the other clients
        // by RPC.
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        // Here the base method takes the HP and kills at zero. In the game the base HitEnemy
        // leaves enemyHP alone, and each species subtracts it in its own override.
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemy();
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
        if (destroy) Destroy(gameObject);
    }
}
