  /*
   * Adds held-item weapons and damage-reducing gear through components placed on items, plus
   * Harmony prefixes on the game's item activation and player damage methods. Pressing use runs
   * WeaponUsePatch. For a SimpleWeaponComponent it fires a hitscan ray; for a
   * ProjectileWeaponComponent it builds a local object driven by ProjectileBehavior.
   * ContinuousWeaponPatch switches a ContinuousWeaponComponent on and off, and that component then
   * drains ammo and sphere-casts on a timer. Sounds, particles and ammo counts change wherever the
   * prefix runs, but damage is only sent from the holder's own client. PlayerDamagePatch shrinks
   * incoming damage using modifier components on whatever the damaged player is holding.
   */
  using DunGen;
  using HarmonyLib;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using UnityEngine;
  
  namespace TelviTor
  {
      /// <summary>
      /// Percentage-style reduction that PlayerDamagePatch reads from the held item; it has no
      /// behaviour of its own.
      /// </summary>
      public class DamageModifierComponent : MonoBehaviour
      {
          /// <summary>
          /// Fraction of damage removed before the flat reduction, so 0.25 turns 40 into 30. The
          /// patch ignores zero or negative values, and values of 1 or more drive the result to 0
          /// through the final clamp.
          /// </summary>
          public float damageReductionMultiplier = 0f;
      }
  
      public class FlatDamageModifierComponent : MonoBehaviour
      {
          /// <summary>
          /// Subtracted after the multiplier, and only positive values apply. The result cannot go
          /// below 0, so 10 against a 6-point hit gives 0.
          /// </summary>
          public int flatDamageReduction = 0;
      }
  
      /// <summary>
      /// Settings for a weapon that spawns travelling projectiles. Initialize copies them into each
      /// projectile at the shot, so changing them later does not alter projectiles already in
      /// flight.
      /// </summary>
      public class ProjectileWeaponComponent : MonoBehaviour
      {
          /// <summary>
          /// Decremented once per accepted shot on every client that runs the use prefix; nothing
          /// shown refills it.
          /// </summary>
          public int ammo = 5;
          public float fireCooldown = 1.0f; // Time between shots in seconds
          /// <summary>
          /// Set to fireCooldown when a shot fires and counted down in Update. It is not
          /// serialized, so each instance starts from its initializer of 0, which means ready.
          /// </summary>
          [System.NonSerialized] public float cooldownTimer = 0f;
          public float projectileSpeed = 30f;
          public AudioClip shootSound;
          public GameObject shootParticlePrefab;
          public Transform barrelLocation;
          
          public GameObject projectileModelPrefab;
          /// <summary>
          /// Multiplier on Physics.gravity, added to the projectile's velocity each frame; 0 gives
          /// a straight flight.
          /// </summary>
          public float projectileGravity = 0f;
          public GameObject projectileParticlePrefab;
          public AudioClip projectileLoopSound;
  
          public int impactDamagePlayer = 40;
          public int impactDamageEntity = 2;
          public GameObject impactParticlePrefab;
          public AudioClip impactSound;
  
          /// <summary>
          /// Zero or less disables the explosion, which only runs on the owner's client after an
          /// impact.
          /// </summary>
          public float explosionRadius = 5f;
          public int explosionDamagePlayer = 100;
          public int explosionDamageEntity = 5;
  
          /// <summary>
          /// Radius of the sphere searched each frame for a homing target; 0 turns homing off.
          /// </summary>
          public float trackingRange = 0f;
          /// <summary>
          /// Fraction per second passed to Slerp, so a value of 2 with a 0.02 s frame turns the
          /// flight 4% of the way toward the target that frame.
          /// </summary>
          public float trackingStrength = 0f;
  
          /// <summary>
          /// The timer can end slightly below zero; the fire check only blocks while it is above 0,
          /// so that still counts as ready.
          /// </summary>
          private void Update()
          {
              if (cooldownTimer > 0)
              {
                  cooldownTimer -= Time.deltaTime;
              }
          }
      }
  
      /// <summary>
      /// Moves one spawned projectile by hand each frame: optional homing, then gravity, then a
      /// raycast from the previous position. That raycast covers the whole path travelled in the
      /// frame, and the first valid hit triggers OnImpact, which destroys the object. The component
      /// is added to a plain container object and receives its settings through Initialize.
      /// </summary>
      public class ProjectileBehavior : MonoBehaviour
      {
          private float speed;
          private float gravityMultiplier;
          private Vector3 velocity;
          private bool isLocalOwner;
          private GameNetcodeStuff.PlayerControllerB ownerPlayer;
          private GrabbableObject weaponItem;
          
          private int impactDamagePlayer;
          private int impactDamageEntity;
          private float explosionRadius;
          private int explosionDamagePlayer;
          private int explosionDamageEntity;
          private GameObject impactParticlePrefab;
          private AudioClip impactSound;
          
          private Vector3 lastPosition;
          private float age = 0f;
          /// <summary>
          /// A projectile that hits nothing destroys itself after 15 seconds of accumulated frame
          /// time.
          /// </summary>
          private const float maxLifetime = 15f;
          
          private float trackingRange;
          private float trackingStrength;
  
          /// <summary>
          /// Call this right after AddComponent, once the container is placed, because lastPosition
          /// is taken from the current transform. Callers pass a unit direction, so a speed of 30
          /// gives a velocity of length 30.
          /// </summary>
          public void Initialize(Vector3 direction, ProjectileWeaponComponent config, bool isLocalOwner, GameNetcodeStuff.PlayerControllerB ownerPlayer, GrabbableObject weaponItem)
          {
              this.speed = config.projectileSpeed;
              this.gravityMultiplier = config.projectileGravity;
              this.velocity = direction * this.speed;
              // Only the owner applies damage on impact; other clients run the same flight purely
              // for visuals.
              this.isLocalOwner = isLocalOwner;
              this.ownerPlayer = ownerPlayer;
              this.weaponItem = weaponItem;
              
              this.impactDamagePlayer = config.impactDamagePlayer;
              this.impactDamageEntity = config.impactDamageEntity;
              this.explosionRadius = config.explosionRadius;
              this.explosionDamagePlayer = config.explosionDamagePlayer;
              this.explosionDamageEntity = config.explosionDamageEntity;
              this.impactParticlePrefab = config.impactParticlePrefab;
              this.impactSound = config.impactSound;
              this.trackingRange = config.trackingRange;
              this.trackingStrength = config.trackingStrength;
              
              this.lastPosition = transform.position;
          }
  
          private void Update()
          {
              // The age check runs before anything else, so an expired projectile never moves or
              // hits in its last frame.
              age += Time.deltaTime;
              if (age >= maxLifetime)
              {
                  Destroy(gameObject);
                  return;
              }
              
              if (trackingRange > 0f)
              {
                  // Homing only considers colliders on these two layers, trigger colliders
                  // included.
                  int trackingMask = 1 << 19 | 1 << 21; // Layers 19, 21
                  Collider[] hits = Physics.OverlapSphere(transform.position, trackingRange, trackingMask, QueryTriggerInteraction.Collide);
                  
                  Transform closestTarget = null;
                  // Starting at the squared range means only candidates strictly inside it can be
                  // chosen. Comparing squared distances also avoids a square root per collider.
                  float closestDist = trackingRange * trackingRange;
                  
                  foreach (var hit in hits)
                  {
                      EnemyAICollisionDetect enemyCollider = hit.GetComponent<EnemyAICollisionDetect>();
                      // Skips colliders without an enemy link and enemies already flagged dead.
                      if (enemyCollider != null && enemyCollider.mainScript != null && !enemyCollider.mainScript.isEnemyDead)
                      {
                          // Distance is measured to the enemy's serverPosition, while the steering
                          // below aims at its transform.
                          float distSq = (enemyCollider.mainScript.serverPosition - transform.position).sqrMagnitude;
                          if (distSq < closestDist)
                          {
                              closestDist = distSq;
                              closestTarget = enemyCollider.mainScript.transform;
                          }
                      }
                  }
                  
                  if (closestTarget != null)
                  {
                      // Aims one unit above the enemy's root position.
                      Vector3 targetDirection = (closestTarget.position + Vector3.up * 1f - transform.position).normalized;
                      // Only the direction is blended; the next line restores the previous speed,
                      // so homing bends the path without changing speed. Slerp clamps its fraction
                      // to 1, so a large strength snaps straight onto the target.
                      Vector3 currentDirection = Vector3.Slerp(velocity.normalized, targetDirection, trackingStrength * Time.deltaTime).normalized;
                      velocity = currentDirection * velocity.magnitude;
                  }
              }

              // Apply gravity simulation for heavy projectiles
              velocity += Physics.gravity * gravityMultiplier * Time.deltaTime;
              
              // LookRotation needs a non-zero vector, so the facing is only updated while the
              // projectile is actually moving.
              if (velocity.sqrMagnitude > 0.001f)
              {
                  transform.rotation = Quaternion.LookRotation(velocity.normalized);
              }
              
              // The ray length equals this frame's travel: at speed 30 and a 0.02 s frame, 0.6
              // units beyond lastPosition are tested.
              Vector3 moveDelta = velocity * Time.deltaTime;
              float dist = moveDelta.magnitude;
              
              if (dist > 0)
              {
                  Vector3 dir = moveDelta.normalized;
                  
                  // Layers 0, 3, 8, 11, 19, 21
                  int layerMask = 1 << 0 | 1 << 3 | 1 << 8 | 1 << 11 | 1 << 19 | 1 << 21;
                  // Cast from lastPosition; it matches transform.position because both are updated
                  // together at the end of each frame and in Initialize.
                  RaycastHit[] hits = Physics.RaycastAll(lastPosition, dir, dist, layerMask, QueryTriggerInteraction.Collide);
                  
                  if (hits.Length > 0)
                  {
                      // Sort by distance to process collisions sequentially
                      System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                      
                      // Hits are processed nearest first, skipping anything in the shooter's or
                      // the weapon's hierarchy. If every hit is skipped, the projectile keeps
                      // moving normally.
                      foreach (var hit in hits)
                      {
                          // Ignore shooter or weapon itself
                          if (ownerPlayer != null && hit.transform.IsChildOf(ownerPlayer.transform)) continue;
                          if (weaponItem != null && hit.transform.IsChildOf(weaponItem.transform)) continue;
                          
                          // Moves the object onto the hit point before impact handling; the return
                          // then skips the normal move below.
                          transform.position = hit.point; // Position snap to impact
                          OnImpact(hit);
                          return;
                      }
                  }
              }
              
              // Reached only when nothing valid was hit; lastPosition follows so the next frame's
              // ray starts where this one ended.
              transform.position += moveDelta;
              lastPosition = transform.position;
          }
          
          /// <summary>
          /// Effects play on every client, but damage and the explosion run only on the owner's
          /// client. The projectile is destroyed in every case.
          /// </summary>
          private void OnImpact(RaycastHit hit)
          {
              if (impactParticlePrefab != null)
              {
                  GameObject particleObj = Instantiate(impactParticlePrefab, hit.point, Quaternion.LookRotation(hit.normal));
                  // The impact effect removes itself after 3 seconds.
                  Destroy(particleObj, 3f);
              }
              if (impactSound != null)
              {
                  AudioSource.PlayClipAtPoint(impactSound, hit.point, 1f);
              }
              
              // Limiting damage to the owner keeps it from being applied once per client.
              if (isLocalOwner && ownerPlayer != null)
              {
                  GameObject hitObj = hit.collider.gameObject;
                  
                  // The player lookup walks up from the hit collider, so a hit on any child part
                  // of a player counts.
                  GameNetcodeStuff.PlayerControllerB playerHit = hitObj.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                  if (playerHit == null)
                  {
                      playerHit = hitObj.GetComponent<GameNetcodeStuff.PlayerControllerB>();
                  }
                  
                  // A direct hit on the shooter deals no player damage and falls through to the
                  // enemy check instead.
                  if (playerHit != null && playerHit != ownerPlayer)
                  {
                      // The hit player is damaged through the server RPC, tagged with the
                      // shooter's client id and pushed along the flight direction.
                      playerHit.DamagePlayerFromOtherClientServerRpc(impactDamagePlayer, velocity.normalized, (int)ownerPlayer.playerClientId);
                  }
                  else
                  {
                      EnemyAICollisionDetect enemyCollider = hitObj.GetComponent<EnemyAICollisionDetect>();
                      if (enemyCollider != null && enemyCollider.mainScript != null)
                      {
                          // Enemy damage uses the entity value, with the owner passed as the
                          // attacker.
                          enemyCollider.mainScript.HitEnemyOnLocalClient(impactDamageEntity, velocity.normalized, ownerPlayer, true, -1);
                      }
                  }
                  
                  // The explosion runs after the direct hit, so a target at the impact point takes
                  // both impact and blast damage.
                  if (explosionRadius > 0)
                  {
                      Explode(hit.point);
                  }
              }
              
              // Immediately destroy the visual projectile object upon impact.
              Destroy(gameObject);
          }
          
          /// <summary>
          /// Damages each player or enemy found on the masked layers inside explosionRadius once,
          /// pushing them away from center. Only OnImpact calls it, on the owner's client with
          /// ownerPlayer set.
          /// </summary>
          private void Explode(Vector3 center)
          {
              int explosionMask = 1 << 3 | 1 << 19 | 1 << 21; // Layers 3, 19, 21
              Collider[] hits = Physics.OverlapSphere(center, explosionRadius, explosionMask, QueryTriggerInteraction.Collide);
              
              // One player or enemy can have several colliders inside the sphere. The set records
              // which scripts were already damaged, so the blast counts once per target.
              HashSet<object> damagedEntities = new HashSet<object>();
              
              foreach (var hit in hits)
              {
                  GameObject hitObj = hit.gameObject;
                  
                  GameNetcodeStuff.PlayerControllerB playerHit = hitObj.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                  if (playerHit == null)
                  {
                      playerHit = hitObj.GetComponent<GameNetcodeStuff.PlayerControllerB>();
                  }
                  
                  if (playerHit != null)
                  {
                      if (!damagedEntities.Contains(playerHit))
                      {
                          Vector3 damageDirection = (playerHit.transform.position - center).normalized;
                          // The shooter is on the running client, so its own damage is applied
                          // locally with the Blast cause instead of through the other-client RPC.
                          if (playerHit == ownerPlayer)
                          {
                              // The shooter takes the blast damage directly
                              playerHit.DamagePlayer(explosionDamagePlayer, true, true, CauseOfDeath.Blast, 0, false, damageDirection);
                          }
                          else
                          {
                              // Other players in range take the same full damage regardless of
                              // their distance from center.
                              playerHit.DamagePlayerFromOtherClientServerRpc(explosionDamagePlayer, damageDirection, (int)ownerPlayer.playerClientId);
                          }
                          damagedEntities.Add(playerHit);
                      }
                  }
                  else
                  {
                      EnemyAICollisionDetect enemyCollider = hitObj.GetComponent<EnemyAICollisionDetect>();
                      // Enemies are deduplicated by their main script, since several collision
                      // detectors can point to the same enemy.
                      if (enemyCollider != null && enemyCollider.mainScript != null && !damagedEntities.Contains(enemyCollider.mainScript))
                      {
                          Vector3 damageDirection = (enemyCollider.transform.position - center).normalized;
                          enemyCollider.mainScript.HitEnemyOnLocalClient(explosionDamageEntity, damageDirection, ownerPlayer, true, -1);
                          damagedEntities.Add(enemyCollider.mainScript);
                      }
                  }
              }
          }
      }
  
      /// <summary>
      /// Hitscan weapon settings that WeaponUsePatch reads on each press; the component has no
      /// update logic of its own.
      /// </summary>
      public class SimpleWeaponComponent : MonoBehaviour
      {
          /// <summary>
          /// Decremented per press on each client running the prefix; at 0 a press does nothing for
          /// this weapon.
          /// </summary>
          public int ammo = 6;
          public int playerDamage = 30;
          public int entityDamage = 2;
          public AudioClip shootSound;
          public GameObject shootParticlePrefab;
          public Transform barrelLocation;
      }
  
      /// <summary>
      /// Hold-to-fire weapon whose ammo is measured in seconds. ContinuousWeaponPatch switches it
      /// on and off from item use. Update drains ammo and stops firing when ammo runs out or the
      /// item is put away. Only the holding client's copy deals damage, on a fixed interval.
      /// </summary>
      public class ContinuousWeaponComponent : MonoBehaviour
      {
          public float maxAmmoSeconds = 10f;
          /// <summary>
          /// Seconds of firing left: 10 means ten seconds of held fire, reduced by frame time while
          /// firing.
          /// </summary>
          public float currentAmmo = 10f;
          public int playerDamage = 2;
          public int entityDamage = 1;
          public float hitboxWidth = 4f;
          public float hitboxLength = 8f;
          public GameObject shootParticlePrefab;
          public AudioClip firingSound;
          /// <summary>
          /// Seconds between sphere casts; 0.25 gives about four damage ticks per second, each
          /// hitting every target in the cast.
          /// </summary>
          public float damageInterval = 0.25f;
          public Transform barrelLocation;
  
          private bool isFiring = false;
          private float damageTickTimer = 0f;
          private ParticleSystem spawnedParticles;
          private AudioSource audioSource;
          private GrabbableObject itemScript;
  
          /// <summary>
          /// Gets the item script and adds a 3D audio source, falling off linearly to silence at 30
          /// units, for the looping firing sound.
          /// </summary>
          private void Start()
          {
              itemScript = GetComponent<GrabbableObject>();
              
              audioSource = gameObject.AddComponent<AudioSource>();
              audioSource.playOnAwake = false;
              audioSource.spatialBlend = 1f; // 3D sound
              audioSource.rolloffMode = AudioRolloffMode.Linear;
              audioSource.maxDistance = 30f;
              
              if (itemScript != null && itemScript.itemProperties != null)
              {
                  // Sets the hold-button flag on the item's properties; the use prefix treats
                  // buttonDown false as the release that stops firing.
                  itemScript.itemProperties.holdButtonUse = true;
              }
          }
  
          /// <summary>
          /// Runs on every client, so effects and ammo drain follow the firing state wherever the
          /// patch set it, while damage ticks are limited to the holder's client.
          /// </summary>
          private void Update()
          {
              // Stop firing when the item is no longer held or is pocketed
              if (itemScript != null)
              {
                  // Dropping or pocketing the item stops firing and clears isBeingUsed. Nothing
                  // else runs while the item is not actively held.
                  if (!itemScript.isHeld || itemScript.isPocketed)
                  {
                      if (isFiring)
                      {
                          SetFiringState(false);
                          itemScript.isBeingUsed = false;
                      }
                      return;
                  }
              }

              // If it's not firing, do nothing
              if (!isFiring) return;

              // If it's out of ammo, stop
              if (currentAmmo <= 0)
              {
                  // Clamps the small negative remainder left by the last frame's subtraction back
                  // to 0.
                  currentAmmo = 0;
                  SetFiringState(false);
                  if (itemScript != null) itemScript.isBeingUsed = false;
                  return;
              }

              // Consume ammo linearly based on real-time duration
              currentAmmo -= Time.deltaTime;

              // Damage processing (only performed by the owner client)
              if (itemScript.playerHeldBy != null && itemScript.playerHeldBy == GameNetworkManager.Instance.localPlayerController)
              {
                  // The timer resets to zero instead of keeping the overshoot, so ticks land on
                  // frame boundaries. With 0.1 s frames and a 0.25 interval, casts fire every 0.3
                  // s.
                  damageTickTimer += Time.deltaTime;
                  if (damageTickTimer >= damageInterval)
                  {
                      damageTickTimer = 0f;
                      FireSphereCast(itemScript.playerHeldBy);
                  }
              }
          }

          /// <summary>
          /// Casts a sphere forward from the holder's camera, with radius half the hitbox width,
          /// over hitboxLength units. It damages each player other than the holder and each enemy
          /// it touches; the defaults give a 2-unit radius over 8 units.
          /// </summary>
          private void FireSphereCast(GameNetcodeStuff.PlayerControllerB player)
          {
              Ray ray = new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward);
              float radius = hitboxWidth / 2f;
              
              // Layers 3, 19, 21
              int hitMask = 1 << 3 | 1 << 19 | 1 << 21;
              
              // No blocking check is made: every masked collider along the sweep, triggers
              // included, is processed.
              RaycastHit[] hits = Physics.SphereCastAll(ray.origin, radius, ray.direction, hitboxLength, hitMask, QueryTriggerInteraction.Collide);
              foreach (var hit in hits)
              {
                  GameObject hitObj = hit.collider.gameObject;
                  
                  GameNetcodeStuff.PlayerControllerB hitPlayer = hitObj.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                  if (hitPlayer == null)
                  {
                      hitPlayer = hitObj.GetComponent<GameNetcodeStuff.PlayerControllerB>();
                  }
                  
                  if (hitPlayer != null)
                  {
                      if (hitPlayer != player)
                      {
                          // Players take damage through the server RPC, tagged with the holder's
                          // client id and pushed along the camera direction.
                          hitPlayer.DamagePlayerFromOtherClientServerRpc(playerDamage, ray.direction, (int)player.playerClientId);
                      }
                  }
                  else
                  {
                      EnemyAICollisionDetect enemyCollider = hitObj.GetComponent<EnemyAICollisionDetect>();
                      if (enemyCollider != null && enemyCollider.mainScript != null)
                      {
                          enemyCollider.mainScript.HitEnemyOnLocalClient(entityDamage, ray.direction, player, true, -1);
                      }
                  }
              }
          }
          
          /// <summary>
          /// Creates the muzzle particle system once, parented to the barrel or the item, and
          /// reuses it for every later start and stop. When turning on, it loops the firing clip
          /// and only starts playback if it is not already playing, so repeated calls do not
          /// restart it.
          /// </summary>
          public void SetFiringState(bool state)
          {
              isFiring = state;
              
              if (spawnedParticles == null && shootParticlePrefab != null)
              {
                  Transform t = barrelLocation != null ? barrelLocation : transform;
                  GameObject go = Instantiate(shootParticlePrefab, t.position, t.rotation, t);
                  spawnedParticles = go.GetComponent<ParticleSystem>();
              }
              
              if (isFiring)
              {
                  if (spawnedParticles != null) spawnedParticles.Play();
                  
                  if (audioSource != null && firingSound != null)
                  {
                      audioSource.clip = firingSound;
                      audioSource.loop = true;
                      if (!audioSource.isPlaying)
                      {
                          audioSource.Play();
                      }
                  }
              }
              else
              {
                  if (spawnedParticles != null) spawnedParticles.Stop();
                  if (audioSource != null) audioSource.Stop();
              }
          }
      }
  
      /// <summary>
      /// Harmony prefix on GrabbableObject.ItemActivate that turns the continuous weapon on while
      /// the button is down and off on release.
      /// </summary>
      [HarmonyPatch(typeof(GrabbableObject))]
      public class ContinuousWeaponPatch
      {
          [HarmonyPatch("ItemActivate")]
          [HarmonyPrefix]
          public static bool ItemActivatePrefix(GrabbableObject __instance, bool used, bool buttonDown)
          {
              ContinuousWeaponComponent comp = __instance.GetComponent<ContinuousWeaponComponent>();
              if (comp != null)
              {
                  if (buttonDown && comp.currentAmmo > 0)
                  {
                      __instance.isBeingUsed = true; // Keeps the hold button active visually/animation wise
                      comp.SetFiringState(true);
                  }
                  else if (!buttonDown)
                  {
                      __instance.isBeingUsed = false;
                      comp.SetFiringState(false);
                  }
                  return true; // Let base class handle item state
              }
              return true;
          }
      }
  
      /// <summary>
      /// Harmony prefix on PlayerControllerB.DamagePlayer that rewrites the damage amount before
      /// the game applies it, using modifier components on the item the player currently holds.
      /// </summary>
      [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB))]
      public class PlayerDamagePatch
      {
          [HarmonyPatch("DamagePlayer")]
          [HarmonyPrefix]
          public static void Prefix(GameNetcodeStuff.PlayerControllerB __instance, ref int damageNumber)
          {
              if (__instance == null || __instance.currentlyHeldObjectServer == null)
              {
                  return;
              }
  
              // Check for and apply all attached damage modifier components
              var reductionScript = __instance.currentlyHeldObjectServer.GetComponent<DamageModifierComponent>();
              var flatScript = __instance.currentlyHeldObjectServer.GetComponent<FlatDamageModifierComponent>();
              
              float finalDamage = damageNumber;
              
              if (reductionScript != null && reductionScript.damageReductionMultiplier > 0f)
              {
                  finalDamage *= (1.0f - reductionScript.damageReductionMultiplier);
              }
              
              if (flatScript != null && flatScript.flatDamageReduction > 0)
              {
                  finalDamage -= flatScript.flatDamageReduction;
              }
              
              // Mathf.RoundToInt rounds halves to the even integer, so 22.5 becomes 22.
              damageNumber = Mathf.Max(0, Mathf.RoundToInt(finalDamage));
          }
      }
  
      /// <summary>
      /// Harmony prefix on GrabbableObject.ItemActivate that fires simple hitscan and projectile
      /// weapons on each button press; releases return early. An item carrying both components
      /// fires both.
      /// </summary>
      [HarmonyPatch(typeof(GrabbableObject))]
      public class WeaponUsePatch
      {
          [HarmonyPatch("ItemActivate")]
          [HarmonyPrefix]
          public static void Prefix(GrabbableObject __instance, bool used, bool buttonDown)
          {
              if (!buttonDown) return;
              
              // Simple Hitscan Weapon
              var simpleWeapon = __instance.GetComponent<SimpleWeaponComponent>();
              // The ammo decrement, sound and muzzle effect happen on every client that runs this
              // prefix; only the hitscan and its damage are limited to the local holder.
              if (simpleWeapon != null && simpleWeapon.ammo > 0)
              {
                  simpleWeapon.ammo--;
                  
                  if (simpleWeapon.shootSound != null)
                  {
                      AudioSource audioSrc = __instance.GetComponent<AudioSource>();
                      // Prefers the item's own AudioSource; otherwise plays a one-off clip at the
                      // item's position.
                      if (audioSrc != null) audioSrc.PlayOneShot(simpleWeapon.shootSound);
                      else AudioSource.PlayClipAtPoint(simpleWeapon.shootSound, __instance.transform.position, 1f);
                  }
                  
                  if (simpleWeapon.shootParticlePrefab != null)
                  {
                      Transform emitLoc = simpleWeapon.barrelLocation != null ? simpleWeapon.barrelLocation : __instance.transform;
                      GameObject particleObj = UnityEngine.Object.Instantiate(simpleWeapon.shootParticlePrefab, emitLoc.position, emitLoc.rotation);
                      // The muzzle effect is not parented and is removed after 2 seconds.
                      UnityEngine.Object.Destroy(particleObj, 2f);
                  }
                  
                  if (__instance.playerHeldBy != null && __instance.playerHeldBy == GameNetworkManager.Instance.localPlayerController)
                  {
                      GameNetcodeStuff.PlayerControllerB player = __instance.playerHeldBy;
                      Ray ray = new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward);
                      
                      int hitMask = 1 << 0 | 1 << 3 | 1 << 8 | 1 << 11 | 1 << 19 | 1 << 21; // Layers 0, 3, 8, 11, 19, 21
                      // A 50-unit ray from the holder's camera that includes trigger colliders.
                      RaycastHit[] hits = Physics.RaycastAll(ray, 50f, hitMask, QueryTriggerInteraction.Collide);
                      
                      // Sort hits by distance to find the first valid target
                      System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                      
                      // Walks hits nearest first. The first other player or enemy takes damage and
                      // ends the search, and a layer 0, 8 or 11 collider without an enemy link
                      // also stops it. Anything else, including the shooter's own colliders, is
                      // passed through.
                      foreach (var hit in hits)
                      {
                          GameObject hitObj = hit.collider.gameObject;
                          
                          // Check if it's a player
                          GameNetcodeStuff.PlayerControllerB hitPlayer = hitObj.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                          if (hitPlayer == null)
                          {
                              hitPlayer = hitObj.GetComponent<GameNetcodeStuff.PlayerControllerB>();
                          }
                          
                          if (hitPlayer != null)
                          {
                              if (hitPlayer != player)
                              {
                                  hitPlayer.DamagePlayerFromOtherClientServerRpc(simpleWeapon.playerDamage, ray.direction, (int)player.playerClientId);
                                  break;
                              }
                          }
                          else
                          {
                              EnemyAICollisionDetect enemyCollider = hitObj.GetComponent<EnemyAICollisionDetect>();
                              if (enemyCollider != null && enemyCollider.mainScript != null)
                              {
                                  enemyCollider.mainScript.HitEnemyOnLocalClient(simpleWeapon.entityDamage, ray.direction, player, true, -1);
                                  break;
                              }
                              else if (hitObj.layer == 8 || hitObj.layer == 11 || hitObj.layer == 0)
                              {
                                  // Hit a wall / environment, stop searching
                                  break;
                              }
                          }
                      }
                  }
              }
              
              // Projectile Weapon
              var projWeapon = __instance.GetComponent<ProjectileWeaponComponent>();
              if (projWeapon != null)
              {
                  GameNetcodeStuff.PlayerControllerB player = __instance.playerHeldBy;
                  bool isLocalOwner = player != null && player == GameNetworkManager.Instance.localPlayerController;
                  
                  // The cooldown only blocks the holder's own client. Other clients accept the
                  // shot whenever ammo remains, and they still restart their cooldown.
                  if (isLocalOwner && projWeapon.cooldownTimer > 0f)
                  {
                      return;
                  }
                  
                  // Ammo is checked on every client, so a client whose count reached 0 spawns no
                  // visual projectile.
                  if (projWeapon.ammo <= 0)
                  {
                      return;
                  }
                  
                  projWeapon.ammo--;
                  projWeapon.cooldownTimer = projWeapon.fireCooldown;
                  
                  if (projWeapon.shootSound != null)
                  {
                      AudioSource audioSrc = __instance.GetComponent<AudioSource>();
                      if (audioSrc != null) audioSrc.PlayOneShot(projWeapon.shootSound);
                      else AudioSource.PlayClipAtPoint(projWeapon.shootSound, __instance.transform.position, 1f);
                  }
                  
                  // Uses the barrel transform if set, otherwise the item root, for both the muzzle
                  // effect and the projectile's start.
                  Transform emitLoc = projWeapon.barrelLocation != null ? projWeapon.barrelLocation : __instance.transform;
                  
                  if (projWeapon.shootParticlePrefab != null)
                  {
                      GameObject particleObj = UnityEngine.Object.Instantiate(projWeapon.shootParticlePrefab, emitLoc.position, emitLoc.rotation);
                      UnityEngine.Object.Destroy(particleObj, 2f);
                  }
                  
                  Vector3 fireDirection;
                  // There are three aim cases. The local holder aims from the barrel toward the
                  // crosshair point. Other clients use the holder's camera forward. With no holder
                  // or camera, the emit point's forward is used.
                  if (player != null && player.gameplayCamera != null)
                  {
                      if (isLocalOwner)
                      {
                          // Client aims straight exactly where crosshair is pointing
                          Ray camRay = new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward);
                          // Default aim point 100 units ahead, used when the camera ray finds
                          // nothing valid.
                          Vector3 aimTarget = camRay.GetPoint(100f);
                          
                          int aimMask = 1 << 0 | 1 << 8 | 1 << 11 | 1 << 19 | 1 << 21; // Layers 0, 8, 11, 19, 21
                          // The aim ray has its own mask; it skips hits on the weapon or the
                          // shooter and takes the nearest remaining point.
                          RaycastHit[] aimHits = Physics.RaycastAll(camRay, 100f, aimMask, QueryTriggerInteraction.Collide);
                          
                          if (aimHits.Length > 0)
                          {
                              System.Array.Sort(aimHits, (x, y) => x.distance.CompareTo(y.distance));
                              foreach (var h in aimHits)
                              {
                                  if (!h.transform.IsChildOf(__instance.transform) && !h.transform.IsChildOf(player.transform))
                                  {
                                      aimTarget = h.point;
                                      break;
                                  }
                              }
                          }
                          
                          // Aiming from the barrel to the aim point lets a barrel offset from the
                          // camera still send the shot to the crosshair point. If the two points
                          // nearly coincide, camera forward replaces what would be a near-zero
                          // vector.
                          Vector3 diff = aimTarget - emitLoc.position;
                          if (diff.sqrMagnitude > 0.001f)
                          {
                              fireDirection = diff.normalized;
                          }
                          else
                          {
                              fireDirection = player.gameplayCamera.transform.forward;
                          }
                      }
                      else
                      {
                          // Other clients fire along the holder's camera direction
                          fireDirection = player.gameplayCamera.transform.forward;
                      }
                  }
                  else
                  {
                      fireDirection = emitLoc.forward;
                  }
                  
                  // Local visual projectile container
                  GameObject projectileContainer = new GameObject("ProjectileContainer");
                  // The container is placed and turned before ProjectileBehavior is added, since
                  // Initialize records this position as the first raycast origin.
                  projectileContainer.transform.position = emitLoc.position;
                  projectileContainer.transform.rotation = Quaternion.LookRotation(fireDirection);
                  
                  if (projWeapon.projectileModelPrefab != null)
                  {
                      // The model copy has its network object, item script and weapon components
                      // removed at once with DestroyImmediate, leaving it a plain local visual.
                      // Only components on the copy's root are checked.
                      GameObject modelObj = UnityEngine.Object.Instantiate(projWeapon.projectileModelPrefab);
                      
                      Unity.Netcode.NetworkObject netObj = modelObj.GetComponent<Unity.Netcode.NetworkObject>();
                      if (netObj != null) UnityEngine.Object.DestroyImmediate(netObj);
                      
                      GrabbableObject childGrabbable = modelObj.GetComponent<GrabbableObject>();
                      if (childGrabbable != null) UnityEngine.Object.DestroyImmediate(childGrabbable);
                      
                      SimpleWeaponComponent childSimple = modelObj.GetComponent<SimpleWeaponComponent>();
                      if (childSimple != null) UnityEngine.Object.DestroyImmediate(childSimple);
                      
                      ContinuousWeaponComponent childCont = modelObj.GetComponent<ContinuousWeaponComponent>();
                      if (childCont != null) UnityEngine.Object.DestroyImmediate(childCont);
                      
                      ProjectileWeaponComponent childProj = modelObj.GetComponent<ProjectileWeaponComponent>();
                      if (childProj != null) UnityEngine.Object.DestroyImmediate(childProj);
                      
                      // Parented with zero local offset and rotation, so the model follows the
                      // container exactly.
                      modelObj.transform.SetParent(projectileContainer.transform, false);
                      modelObj.transform.localPosition = Vector3.zero;
                      modelObj.transform.localRotation = Quaternion.identity;
                      
                      // Disable colliders on prefab parts
                      foreach (var col in modelObj.GetComponentsInChildren<Collider>())
                      {
                          // Disabled colliders are ignored by raycasts, so the projectile's own
                          // sweep does not hit its model.
                          col.enabled = false;
                      }
                      
                      // Remove rigidbody from the visual model
                      if (modelObj.GetComponent<Rigidbody>() != null)
                      {
                          // Removes the root Rigidbody so physics does not move the model away
                          // from the container.
                          UnityEngine.Object.DestroyImmediate(modelObj.GetComponent<Rigidbody>());
                      }
                  }
                  
                  if (projWeapon.projectileParticlePrefab != null)
                  {
                      // The flight effect is parented to the container, so it travels with it and
                      // is destroyed with it.
                      GameObject partObj = UnityEngine.Object.Instantiate(projWeapon.projectileParticlePrefab, projectileContainer.transform);
                      partObj.transform.localPosition = Vector3.zero;
                      partObj.transform.localRotation = Quaternion.identity;
                  }
                  
                  if (projWeapon.projectileLoopSound != null)
                  {
                      // Looping 3D flight sound on the container, heard between 2 and 20 units,
                      // that ends when the container is destroyed.
                      AudioSource loopSrc = projectileContainer.AddComponent<AudioSource>();
                      loopSrc.clip = projWeapon.projectileLoopSound;
                      loopSrc.loop = true;
                      loopSrc.spatialBlend = 1f;
                      loopSrc.minDistance = 2f;
                      loopSrc.maxDistance = 20f;
                      loopSrc.Play();
                  }
                  
                  // ProjectileBehavior is added last, once the container is fully built;
                  // Initialize copies the weapon settings and the owner flag that decides whether
                  // this client applies damage.
                  ProjectileBehavior behavior = projectileContainer.AddComponent<ProjectileBehavior>();
                  behavior.Initialize(fireDirection, projWeapon, isLocalOwner, player, __instance);
              }
          }
      }
  }
