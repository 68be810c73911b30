// Stand-in for the host game's enemy species (EnemyAI subclasses the plugins name).
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Walks after the closest player it sees and turns to face it.
public class MaskedPlayerEnemy : EnemyAI
{
    public float sightRange = 30f;

    public override void DoAIInterval()
    {
        targetPlayer = GetClosestPlayer(sightRange, 1.6f);
        movingTowardsTargetPlayer = targetPlayer != null;
        base.DoAIInterval();
    }

    public override void Update()
    {
        base.Update();
        if (targetPlayer == null || inSpecialAnimation) return;
        Vector3 look = targetPlayer.transform.position - transform.position;
        if (look.sqrMagnitude > .01f) transform.eulerAngles = new Vector3(0f, Quaternion.LookRotation(look).eulerAngles.y, 0f);
    }
}

// Blind: runs to the last noise it heard.
public class MouthDogAI : EnemyAI
{
    public Vector3 lastHeardNoisePosition;
    public bool heardNoise;

    public override void DoAIInterval()
    {
        // Nothing in this stub sets heardNoise. In the game the dog's DetectNoise override records
        // where a noise came from.
        if (!heardNoise || inSpecialAnimation || !agent.enabled) { base.DoAIInterval(); return; }
        heardNoise = false;
        destination = lastHeardNoisePosition;
        moveTowardsDestination = true;
        agent.SetDestination(destination);
    }
}

// Goes after a close player; its walk animation follows the agent's speed.
public class BaboonBirdAI : EnemyAI
{
    public float walkSpeed;

    public override void DoAIInterval()
    {
        targetPlayer = GetClosestPlayer(12f);
        movingTowardsTargetPlayer = targetPlayer != null;
        base.DoAIInterval();
    }

    public override void Update()
    {
        base.Update();
        if (agent != null) walkSpeed = agent.velocity.magnitude;
    }
}

// Tall: looks from high up for players far away.
public class ForestGiantAI : EnemyAI
{
    public override void DoAIInterval()
    {
        targetPlayer = GetClosestPlayer(40f, 8f);
        movingTowardsTargetPlayer = targetPlayer != null;
        base.DoAIInterval();
    }
}

// Scatters away from a player who comes close.
public class DocileLocustBeesAI : EnemyAI
{
    public override void DoAIInterval()
    {
        PlayerControllerB near = GetClosestPlayer(8f);
        if (near != null) SetDestinationToPosition(transform.position + (transform.position - near.transform.position).normalized * 10f);
        base.DoAIInterval();
    }
}

// Chases players who come near its hive, otherwise stays at the hive.
public class RedLocustBees : EnemyAI
{
    public GameObject hive;

    public override void DoAIInterval()
    {
        targetPlayer = GetClosestPlayer(10f);
        movingTowardsTargetPlayer = targetPlayer != null;
        if (targetPlayer == null && hive != null) SetDestinationToPosition(hive.transform.position);
        base.DoAIInterval();
    }
}

// Leaps at a near player along an arc; after the leap it drops to its landing point.
public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
    public Vector3 landingPoint;
    public float leapSpeedMultiplier = 10f, leapTimeMultiplier = 1f, leapVerticalMultiplier = 2f;
    public AnimationCurve leapVerticalCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(.5f, 1f), new Keyframe(1f, 0f));
    bool leaping, hitWallInLeap, fallingFromLeap;
    Vector3 leapDirection;
    float leapTime, leapHeight, fallFromLeapTimer;

    public override void DoAIInterval()
    {
        targetPlayer = GetClosestPlayer(15f);
        if (targetPlayer != null && !leaping && !fallingFromLeap && clingingToPlayer == null && Vector3.Distance(transform.position, targetPlayer.transform.position) < 8f)
            StartLeapOnLocalClient(targetPlayer.transform.position - transform.position);
        else { movingTowardsTargetPlayer = targetPlayer != null; base.DoAIInterval(); }
    }

    public override void Update()
    {
        base.Update();
        DoLeapAndDropPhysics();
    }

    public void StartLeapOnLocalClient(Vector3 direction)
    {
        leapDirection = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
        leaping = true;
        hitWallInLeap = false;
        leapTime = leapHeight = 0f;
        inSpecialAnimation = true;
        agent.enabled = false;
    }

    public void StopLeapOnLocalClient(bool landOnGround, Vector3 landingPosition = default)
    {
        leaping = false;
        if (!landOnGround) return;
        landingPoint = landingPosition != Vector3.zero ? landingPosition
            : Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 30f, EnvironmentMask, QueryTriggerInteraction.Ignore) ? hit.point : transform.position;
        fallingFromLeap = true;
        fallFromLeapTimer = 1f;
    }

    void DoLeapAndDropPhysics()
    {
        if (fallingFromLeap)
        {
            fallFromLeapTimer -= Time.deltaTime;
            transform.position = Vector3.MoveTowards(transform.position, landingPoint, 5f * Time.deltaTime);
            if (fallFromLeapTimer <= 0f || Vector3.Distance(transform.position, landingPoint) < .02f)
            {
                if (IsOwner) agent.enabled = true;
                inSpecialAnimation = false;
                fallingFromLeap = false;
            }
        }
        if (!leaping || clingingToPlayer != null) return;
        // A wall ends the forward travel and hurries the rest of the arc.
        leapTime += Time.deltaTime * (hitWallInLeap ? 2f : 1f) / Mathf.Max(.1f, leapTimeMultiplier);
        if (leapTime > 1f) { StopLeapOnLocalClient(true); return; }
        float height = leapVerticalCurve.Evaluate(leapTime) * leapVerticalMultiplier;
        Vector3 next = transform.position + (hitWallInLeap ? Vector3.zero : leapDirection * (leapSpeedMultiplier * Time.deltaTime)) + Vector3.up * (height - leapHeight);
        if (Physics.Linecast(transform.position, next, EnvironmentMask, QueryTriggerInteraction.Ignore)) { hitWallInLeap = true; return; }
        transform.position = next;
        leapHeight = height;
    }
}

// Lays its eggs around its nest, level with the nest.
public class GiantKiwiAI : EnemyAI
{
    public GameObject birdNest, eggPrefab;
    public int eggCount = 3;
    public List<GameObject> eggs = new List<GameObject>();

    public override void Start()
    {
        base.Start();
        if (IsServer) SpawnNestEggs();
    }

    public void SpawnNestEggs()
    {
        if (birdNest == null && enemyType != null && enemyType.nestSpawnPrefab != null)
        {
            birdNest = Instantiate(enemyType.nestSpawnPrefab, transform.position, transform.rotation);
            Spawn(birdNest);
        }
        if (birdNest == null || eggPrefab == null) return;
        Vector3 nest = birdNest.transform.position;
        for (int i = 0; i < eggCount; i++)
        {
            Vector3 position = nest + Quaternion.AngleAxis(i * 360f / eggCount, Vector3.up) * birdNest.transform.forward * .4f;
            position.y = nest.y;
            GameObject egg = Instantiate(eggPrefab, position, birdNest.transform.rotation);
            Spawn(egg);
            eggs.Add(egg);
        }
    }

    void Spawn(GameObject g)
    {
        NetworkObject networkObject = g.GetComponent<NetworkObject>();
        if (networkObject != null && IsServer) networkObject.Spawn();
    }
}

// Glides about and, when asked to land, settles on the ground below it.
public class DoublewingAI : EnemyAI
{
    public Transform Body;
    public bool flying;
    public float flightTime = 5f;
    float flyTimer;

    public override void Update()
    {
        base.Update();
        if (Body != null) Body.rotation = Quaternion.LookRotation(transform.forward, Vector3.up);
        if (!flying || !IsOwner) return;
        flyTimer += Time.deltaTime;
        if (flyTimer >= flightTime && TryLanding()) { flying = false; flyTimer = 0f; }
    }

    public bool TryLanding()
    {
        if (!Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 100f, EnvironmentMask, QueryTriggerInteraction.Ignore)) return false;
        if (!SetDestinationToPosition(hit.point, true)) return false;
        agent.Warp(destination);
        return true;
    }
}

// Flies to a landing position and hands back to its agent once there.
public class RadMechAI : EnemyAI
{
    public float flySpeed = 20f;
    bool inFlyingMode, finishingFlight;
    Vector3 landingPosition;

    public void StartFlying(Vector3 target)
    {
        landingPosition = target;
        inFlyingMode = true;
        finishingFlight = false;
        agent.enabled = false;
    }

    public override void Update()
    {
        base.Update();
        if (inFlyingMode && IsOwner) DoFlight();
    }

    void DoFlight()
    {
        if (!finishingFlight)
        {
            transform.position = Vector3.MoveTowards(transform.position, landingPosition, flySpeed * Time.deltaTime);
            if (Vector3.Distance(transform.position, landingPosition) < 3f) finishingFlight = true;
            return;
        }
        // Hover straight over the landing spot, then land.
        transform.position = new Vector3(landingPosition.x, transform.position.y, landingPosition.z);
        inFlyingMode = finishingFlight = false;
        destination = landingPosition;
        agent.enabled = true;
        agent.Warp(landingPosition);
    }
}

// Counts as outside while above y -80; turns toward its target.
public class CaveDwellerAI : EnemyAI
{
    public bool holdingBaby;
    bool wasOutsideLastFrame;

    public override void DoAIInterval()
    {
        targetPlayer = holdingBaby ? null : GetClosestPlayer(20f);
        movingTowardsTargetPlayer = targetPlayer != null;
        base.DoAIInterval();
    }

    public override void Update()
    {
        bool outside = transform.position.y >= -80f;
        if (outside != wasOutsideLastFrame) SetEnemyOutside(outside);
        wasOutsideLastFrame = outside;
        base.Update();
        if (targetPlayer != null && !isEnemyDead) LookAtTargetPlayer();
    }

    public void LookAtTargetPlayer()
    {
        Vector3 look = targetPlayer.transform.position - transform.position;
        look.y = 0f;
        if (look.sqrMagnitude > .0001f) transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(look), 14f * Time.deltaTime);
    }
}

// Bursts up out of the ground, upright, and starts walking.
public class CadaverBloomAI : EnemyAI
{
    public bool hasBurst;

    public void BurstForth()
    {
        hasBurst = true;
        inSpecialAnimation = false;
        Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        transform.rotation = Quaternion.LookRotation(forward.sqrMagnitude > .0001f ? forward : Vector3.forward, Vector3.up);
        if (IsOwner) agent.enabled = true;
    }
}

// When the local player dies, the growth takes root on the ground below the body.
public class CadaverGrowthAI : EnemyAI
{
    public Ray infectionRay;
    public Vector3 infectionPoint;

    public void OnLocalPlayerDie(PlayerControllerB player)
    {
        if (player == null) return;
        Vector3 down = Vector3.down;
        infectionRay = new Ray(player.transform.position - down * .5f, down);
        infectionPoint = Physics.Raycast(infectionRay.origin, down, out RaycastHit hit, 20f, EnvironmentMask, QueryTriggerInteraction.Ignore) ? hit.point : player.transform.position;
    }
}
