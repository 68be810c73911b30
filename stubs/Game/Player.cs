// Stand-in for the host game's player controller (GameNetcodeStuff.PlayerControllerB): movement, fall, sinking, damage, death, held items.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Simulates a player controller on its owner's copy: each Update reads look and move input, steps
/// the jump and fall value and quicksand sinking, and applies a single CharacterController.Move. A
/// hard landing, full sinking, or damage down to zero health ends in Die, which drops held items
/// and marks the player dead. Items enter slots through GrabObjectServerRpc and leave through
/// Release, which both DiscardHeldObject and DropAllHeldItems use. The server RPC methods here are
/// plain calls that run where they are called. DamagePlayerFromOtherClientServerRpc sets a static
/// flag so that DamagePlayer skips its owner check for that one call.
/// </summary>
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Suffocation, Burning }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled, isInsideFactory, isInHangarShipRoom, isInElevator;
        public bool isClimbingLadder, inSpecialInteractAnimation, inVehicleAnimation, isFallingFromJump, isCrouching, isSprinting;
        public EnemyAI inAnimationWithEnemy;
        public PlayerControllerB spectatedPlayerScript;
        public CauseOfDeath causeOfDeath;
        public CharacterController thisController;
        public Transform thisPlayerBody, cameraContainerTransform, playerModelArmsMetarig;
        public Camera gameplayCamera;
        // Input the controller reads each frame (a stand-in caller writes these as the input system would).
        public Vector2 moveInputVector, lookInput;
        public bool smoothLookingEnabled = true;
        public float movementSpeed = 4.6f, lookSensitivity = 0.4f, jumpForce = 13f;
        public float fallValue = -7f, fallValueUncapped = -7f;
        public bool isSinking;
        public float sinkingValue, sinkingSpeedMultiplier = 0.15f, hinderedMultiplier = 1f;
        public int sourcesCausingSinking, isMovementHindered, statusEffectAudioIndex;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public Collider standingOnCollider;
        private bool isJumping;
        private Vector3 walkForce, playerGroundNormal = Vector3.up;
        private Vector2 smoothLook;
        private float cameraUp;
        // Set while a damage RPC is delivered to the owner's copy.
        private static bool deliveringRpc;

        int GroundMask => StartOfRound.Instance != null ? StartOfRound.Instance.allPlayersCollideWithMask : ~(1 << 3);

        protected virtual void Awake()
        {
            if (thisController == null) thisController = GetComponent<CharacterController>();
            if (thisPlayerBody == null) thisPlayerBody = transform;
        }

        // Owner-side movement: look, walk, jump arc and fall, quicksand sinking, then one CharacterController.Move.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || thisController == null) return;
            CalculateGroundNormal();
            if (smoothLookingEnabled) CalculateSmoothLookingInput(lookInput);
            else CalculateNormalLookingInput(lookInput);
            bool grounded = thisController.isGrounded;
            float speed = movementSpeed * (isSprinting ? 2.25f : 1f) * (isCrouching ? 0.5f : 1f);
            if (isMovementHindered > 0) speed /= Mathf.Max(1f, hinderedMultiplier);
            if (isSinking) speed *= 1f - sinkingValue;
            Vector3 wish = (thisPlayerBody.right * moveInputVector.x + thisPlayerBody.forward * moveInputVector.y) * speed;
            walkForce = Vector3.MoveTowards(walkForce, wish, (grounded ? 60f : 12f) * Time.deltaTime);
            if (grounded && fallValue <= 0f)
            {
                // Landing: a hard impact hurts, then the fall resets to a small downward push.
                if (fallValueUncapped < -38f) DamagePlayer(Mathf.RoundToInt((-38f - fallValueUncapped) * 3f), true, true, CauseOfDeath.Gravity, 0, true);
                isJumping = false; isFallingFromJump = false;
                fallValue = -7f; fallValueUncapped = -7f;
            }
            else
            {
                // Inside a sinking medium the fall is lighter and capped low.
                if (sourcesCausingSinking > 0) fallValue = Mathf.Clamp(fallValue - 26f * Time.deltaTime, -20f, jumpForce);
                else fallValue = Mathf.Clamp(fallValue - 38f * Time.deltaTime, -150f, jumpForce);
                fallValueUncapped = fallValueUncapped - 38f * Time.deltaTime;
                if (isJumping && fallValue < 0f) isFallingFromJump = true;
            }
            if (sourcesCausingSinking > 0 && CheckConditionsForSinkingInQuicksand())
            {
                isSinking = true;
                sinkingValue = Mathf.Clamp01(sinkingValue + Time.deltaTime * sinkingSpeedMultiplier);
                if (sinkingValue >= 1f) KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
            }
            else
            {
                isSinking = false;
                sinkingValue = Mathf.Clamp01(sinkingValue - Time.deltaTime);
            }
            Vector3 walk = grounded ? Vector3.ProjectOnPlane(walkForce, playerGroundNormal) : walkForce;
            thisController.Move((walk + new Vector3(0f, fallValue, 0f)) * Time.deltaTime);
            // Aboard while inside the ship's cabin bounds; held items follow.
            var round = StartOfRound.Instance;
            if (round != null && round.shipInnerRoomBounds != null)
            {
                bool aboard = round.shipInnerRoomBounds.bounds.Contains(transform.position);
                if (aboard != isInHangarShipRoom || aboard != isInElevator) { isInHangarShipRoom = isInElevator = aboard; SetAllItemsInElevator(aboard, aboard); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            // The camera container keeps its place and follows the arms rig's height.
            if (cameraContainerTransform == null || playerModelArmsMetarig == null) return;
            Vector3 c = cameraContainerTransform.position;
            cameraContainerTransform.position = new Vector3(c.x, playerModelArmsMetarig.position.y, c.z);
        }

        // Stand-in input entry: the jump action was performed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed()
        {
            if (!isPlayerControlled || isPlayerDead || inSpecialInteractAnimation || isClimbingLadder || isJumping || thisController == null) return;
            if (!thisController.isGrounded && !IsPlayerNearGround()) return;
            // A player held by quicksand cannot jump out.
            if (sourcesCausingSinking > 0 && CheckConditionsForSinkingInQuicksand()) return;
            isJumping = true;
            fallValue = jumpForce; fallValueUncapped = jumpForce;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckConditionsForSinkingInQuicksand()
            => thisController != null && thisController.isGrounded && !isInsideFactory && !isClimbingLadder && !inSpecialInteractAnimation && inAnimationWithEnemy == null && !isInElevator && !isInHangarShipRoom;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateGroundNormal()
        {
            if (Physics.Raycast(transform.position + Vector3.up * 0.2f, -Vector3.up, out RaycastHit hit, 6f, GroundMask, QueryTriggerInteraction.Ignore)) playerGroundNormal = hit.normal;
            else playerGroundNormal = Vector3.up;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPlayerNearGround()
            => Physics.Raycast(transform.position + Vector3.up * 0.1f, -Vector3.up, 0.35f, GroundMask, QueryTriggerInteraction.Ignore);

        // Turns the body about world up (yaw written as Euler angles) and pitches the camera.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateSmoothLookingInput(Vector2 inputVector)
        {
            smoothLook = Vector2.Lerp(smoothLook, inputVector * lookSensitivity, Mathf.Clamp01(Time.deltaTime * 20f));
            if (smoothLook.sqrMagnitude < 1e-8f) return;
            thisPlayerBody.eulerAngles = new Vector3(0f, thisPlayerBody.eulerAngles.y + smoothLook.x, 0f);
            Pitch(smoothLook.y);
        }

        // Turns the body about its own up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateNormalLookingInput(Vector2 inputVector)
        {
            if (inputVector == Vector2.zero) return;
            thisPlayerBody.rotation = thisPlayerBody.rotation * Quaternion.Euler(0f, inputVector.x * lookSensitivity, 0f);
            Pitch(inputVector.y * lookSensitivity);
        }

        void Pitch(float delta)
        {
            cameraUp = Mathf.Clamp(cameraUp - delta, -80f, 60f);
            if (gameplayCamera != null) gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch(bool crouch) => isCrouching = crouch;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetCurrentMaterialStandingOn()
        {
            standingOnCollider = Physics.Raycast(new Ray(thisPlayerBody.position + Vector3.up, -Vector3.up), out RaycastHit hit, 6f, GroundMask, QueryTriggerInteraction.Ignore) ? hit.collider : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            fallValue = -7f; fallValueUncapped = -7f;
            Physics.SyncTransforms();
        }

        public bool AllowPlayerDeath()
        {
            var round = StartOfRound.Instance;
            return round == null || round.allowLocalPlayerDeath && round.shipDoorsEnabled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // Only health and death change here: hasDamageSFX, callRPC, deathAnimation and
            // fallDamage are ignored. The game's version also plays hurt sounds and updates the
            // health HUD.
            if (!IsOwner && !deliveringRpc || isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) Die(force, true, causeOfDeath, false);
        }

        // The server passes the hit on to the owner of this player, whose copy takes the damage.
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            // In the game this server RPC passes the hit to the owning client through a client
            // RPC. Here the copy it is called on takes the damage at once, and the flag lets
            // DamagePlayer accept it even when that copy is not the owner.
            deliveringRpc = true;
            try { DamagePlayer(damageAmount, true, false, CauseOfDeath.Bludgeoning, 0, false, hitDirection); }
            finally { deliveringRpc = false; }
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool keepHeldItems = false)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            // spawnBody, deathAnimation and positionOffset are ignored here and no dead body is
            // ever spawned, unlike the game, which spawns a body when spawnBody is true.
            Die(bodyVelocity, spawnBody, causeOfDeath, keepHeldItems);
        }

        void Die(Vector3 bodyVelocity, bool spawnBody, CauseOfDeath cause, bool keepHeldItems)
        {
            if (!keepHeldItems) DropAllHeldItems();
            isPlayerDead = true; isPlayerControlled = false; health = 0; causeOfDeath = cause;
            isSinking = false; sinkingValue = 0f;
            // Growths in the level take root under the local player's body.
            foreach (var growth in FindObjectsOfType<CadaverGrowthAI>()) growth.OnLocalPlayerDie(this);
        }

        public void Revive()
        {
            isPlayerDead = false; isPlayerControlled = true; health = 100; causeOfDeath = CauseOfDeath.Unknown;
            fallValue = -7f; fallValueUncapped = -7f; sinkingValue = 0f; isSinking = false;
        }

        // Server side of a grab: the item becomes held by this player, who owns it, in the first free slot.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out NetworkObject network, NetworkManager.Singleton)) return;
            var item = network.GetComponentInChildren<GrabbableObject>();
            if (item == null || item.heldByPlayerOnServer || isPlayerDead) return;
            int slot = System.Array.IndexOf(ItemSlots, null);
            if (slot < 0) return;
            item.heldByPlayerOnServer = true;
            if (network.IsSpawned) network.ChangeOwnership(actualClientId);
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.PocketItem();
            ItemSlots[slot] = item; currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this; item.isHeld = true; item.isPocketed = false; item.hasHitGround = false;
            item.parentObject = thisPlayerBody;
            item.isInFactory = isInsideFactory; item.isInShipRoom = isInHangarShipRoom; item.isInElevator = isInElevator;
            item.GrabItem(); item.EquipItem();
        }

        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            Vector3 at = DropItemAheadOfPlayer();
            Release(item);
            item.transform.position = at;
            item.FallToGround();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 DropItemAheadOfPlayer()
        {
            Vector3 forward = gameplayCamera != null ? gameplayCamera.transform.forward : transform.forward;
            var ray = new Ray(transform.position + Vector3.up * 0.4f, Vector3.ProjectOnPlane(forward, Vector3.up).normalized);
            float distance = Physics.Raycast(ray, out RaycastHit hit, 1.7f, GroundMask, QueryTriggerInteraction.Ignore) ? Mathf.Max(0f, hit.distance - 0.3f) : 1.7f;
            return ray.GetPoint(distance) + Vector3.up * 0.2f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                var item = ItemSlots[i];
                if (item == null) continue;
                Release(item);
                if (itemsFall) { item.transform.position = transform.position + Vector3.up * 0.5f; item.FallToGround(true); }
            }
        }

        void Release(GrabbableObject item)
        {
            int slot = System.Array.IndexOf(ItemSlots, item);
            if (slot >= 0) ItemSlots[slot] = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            item.parentObject = null;
            item.DiscardItem();
        }

        public void SetAllItemsInElevator(bool inShipRoom, bool inElevator)
        {
            foreach (var item in ItemSlots)
                if (item != null) { item.isInShipRoom = inShipRoom; item.isInElevator = inElevator; }
        }
    }
}
