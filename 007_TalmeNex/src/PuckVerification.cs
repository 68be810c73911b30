/*
 * Runs an in-game self-check of the radial-gravity features and throws on the first failed
 * expectation. Run first checks marker discovery. It then builds a synthetic sphere and player,
 * installs the hooks, and drives the motor through walking, jumping, a wall collision, scrap
 * settling and gravity-mode changes, then walks the loaded scene's surface to its entrances.
 * ValidateTargets runs before any patch is installed and checks light clamping, plugin lifetime,
 * ship-gravity decisions and that the patch targets exist. PuckWorld's centre and active flag, the
 * renamed markers, the spawned objects and the fixture's Harmony patches are all restored in
 * finally blocks, and the closing classes patch two enemy types to treat the sphere's surface as
 * their ground.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace TalmeNex
{
    /// <summary>Lab fixture that steps the real capsule/character-controller/scrap
    /// code on a generated sphere and restores the global world state on exit.</summary>
    public static class PuckVerification
    {
        /// <summary>
        /// Every check funnels through here; a failure throws with a searchable PUCK_FIXTURE_FAILED
        /// prefix and unwinds Run through its finally blocks, so names, spawned objects and world
        /// state are still restored.
        /// </summary>
        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PUCK_FIXTURE_FAILED " + message);
        }

        /// <summary>
        /// Returns Harmony's unpatched IL for a method. The Harmony method is found by name through
        /// reflection, and every parameter after the first gets its declared default or null, so
        /// the call does not hard-code that method's parameter list; First throws if no method has
        /// that name.
        /// </summary>
        public static List<CodeInstruction> ReadInstructions(MethodBase method)
        {
            var original = typeof(PatchProcessor).GetMethods()
                .First(x => x.Name == "GetOriginalInstructions");
            var args = original.GetParameters().Select((p,i) => i == 0 ? (object)method : envelopeDefault(p)).ToArray();
            return ((IEnumerable<CodeInstruction>)original.Invoke(null, args)).ToList();
        }

        /// <summary>
        /// Supplies the argument for a trailing parameter: its declared default when it has one,
        /// otherwise null.
        /// </summary>
        static object envelopeDefault(ParameterInfo p) { return p.HasDefaultValue ? p.DefaultValue : null; }

        /// <summary>
        /// True when at least one patch in the list was registered under this instance's id, which
        /// separates the fixture's patches from any others on the same method.
        /// </summary>
        static bool Owns(IEnumerable<Patch> installed, Harmony harmony) { return installed.Any(p => p.owner == harmony.Id); }

        public static void Run()
        {
            // Captured so the last finally in Run can put the global centre and active flag back,
            // whatever the checks set them to.
            Vector3 savedCentre = PuckWorld.Centre;
            bool savedActive = PuckWorld.Active;
            var container = new GameObject("Puck fixture loader container");
            // The marker is a child of the container rather than a scene root, so the discovery
            // check proves that nested markers are found.
            var marker = new GameObject("TalmeNexProject_RadialSphere");
            marker.transform.SetParent(container.transform);
            marker.transform.position = PuckWorld.AuthoredCentre;
            // Hide every other authored marker so discovery can only attach to
            // the fixture marker.
            Transform[] hidden = UnityEngine.Object.FindObjectsOfType<Transform>(true)
                .Where(t => t != marker.transform && t.name == "TalmeNexProject_RadialSphere").ToArray();
            // FindObjectsOfType with true also returns inactive objects, so inactive markers are
            // renamed as well.
            foreach (Transform t in hidden)
                t.name = "TalmeNexProject_RadialSphere fixture hidden";
            try {
                // Only the container is given as a root, so FindMarker must search below it to
                // return the marker.
                Require(PuckWorld.FindMarker(new[] { container }) == marker.transform,
                    "nested runtime marker not discovered");
                // Discovery must attach to the fixture marker, with Active set and Centre equal to
                // the marker's position.
                PuckWorld.Discover(true);
                Require(PuckWorld.Active && PuckWorld.Centre == marker.transform.position,
                    "production discovery did not attach");
                Debug.Log("PUCK_DISCOVERY_OK production attachment to nested loader hierarchy");
                // Only when the named scene is loaded: the marker is renamed so no marker matches,
                // and discovery must still activate, with Centre falling back to AuthoredCentre.
                if (SceneManager.GetSceneByName("15Puck").isLoaded) {
                    PuckWorld.Clear();
                    marker.name = "Puck fixture missing marker";
                    PuckWorld.Discover(true);
                    Require(PuckWorld.Active && PuckWorld.Centre == PuckWorld.AuthoredCentre,
                        "exact-scene fallback did not activate");
                    Debug.Log("PUCK_SCENE_FALLBACK_OK loaded 15Puck with unavailable marker");
                }
            } finally {
                // Clears discovery before the rest of Run sets Centre and Active by hand; renamed
                // objects destroyed in the meantime compare equal to null in Unity and are
                // skipped.
                PuckWorld.Clear();
                foreach (Transform t in hidden)
                    if (t != null) t.name = "TalmeNexProject_RadialSphere";
                UnityEngine.Object.DestroyImmediate(container);
            }

            // Synthetic world: a sphere of radius 25 far from the origin, on the Room layer, the
            // same layer the wall gets later.
            Vector3 centre = new Vector3(1500f, -25f, 1500f);
            PuckWorld.Centre = centre;
            PuckWorld.Active = true;
            var sphere = new GameObject("Puck radial physics fixture sphere");
            sphere.layer = LayerMask.NameToLayer("Room");
            sphere.transform.position = centre;
            sphere.AddComponent<SphereCollider>().radius = 25f;
            var body = new GameObject("Puck radial physics fixture player");
            body.layer = 3;
            // The player starts 0.025 m above the top of the sphere.
            body.transform.position = centre + Vector3.up * 25.025f;
            var player = body.AddComponent<PlayerControllerB>();
            // Disabled so Unity sends the component no Update calls; the fixture drives the motor
            // directly.
            player.enabled = false;
            // Adding PlayerControllerB may already have brought a CharacterController, so one is
            // added only when absent.
            var controller = body.GetComponent<CharacterController>();
            if (controller == null) controller = body.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, 1.28f, 0f);
            controller.height = 2.5f;
            controller.radius = .5f;
            controller.stepOffset = .3f;
            player.thisController = controller;
            player.thisPlayerBody = body.transform;
            player.isPlayerControlled = true;
            player.isPlayerDead = false;
            player.isInsideFactory = false;
            player.isInHangarShipRoom = false;
            player.fallValue = -7f;
            PuckMotor motor = PuckWorld.Get(player);
            GameObject wall = null, scrapObject = null;
            Item item = null;
            // A fixed id lets Owns pick out the fixture's patches and lets UnpatchSelf in the
            // final finally remove just those.
            var patches = new Harmony("melmetec.puck.fixture");
            try {
                // Runs before Install, so the target and transpiler checks see the methods before
                // the fixture patches them.
                ValidateTargets();
                PuckHooks.Install(patches);
                Require(Owns(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Update")).Prefixes, patches),
                    "production player hook not installed");
                Require(Owns(Harmony.GetPatchInfo(AccessTools.Method(typeof(TimeOfDay), "Update")).Postfixes, patches),
                    "bootstrap-independent game loop not installed");
                Require(Owns(Harmony.GetPatchInfo(AccessTools.Method(typeof(CaveDwellerAI), "Update")).Prefixes, patches),
                    "Maneater region hook not installed");
                Require(Owns(Harmony.GetPatchInfo(AccessTools.Method(typeof(CadaverBloomAI), "BurstForth")).Postfixes, patches),
                    "Bloom burst hook not installed");
                Require(Owns(Harmony.GetPatchInfo(AccessTools.Method(typeof(CadaverGrowthAI), "OnLocalPlayerDie")).Transpilers, patches),
                    "infection landing probe hook not installed");
                Debug.Log("PUCK_PATCH_INSTALL_OK production Harmony installation completed; player prefix and managed game-loop postfix confirmed");
                // Pushes the hand-set transforms into the physics scene before the motor queries
                // it; the same call follows every Move below.
                Physics.SyncTransforms();
                motor.Prepare();
                // On the sphere, Prepare must switch the motor to radial mode and disable the
                // native CharacterController.
                Require(motor.Radial && !controller.enabled, "radial motor did not take over native controller");

                // Walk a full great circle over the equator and underside.
                float minRadius = 100f, maxRadius = 0f;
                bool reachedUnderside = false, crossedEquator = false;
                // Each step moves 0.08 m along the tangent and 0.14 m inward to stay pressed to
                // the ground. 2150 × 0.08 = 172 m, more than the 2π·25 ≈ 157 m circumference.
                // Forward is Cross(right, up), so the path circles the x axis through the equator
                // and underside.
                for (int step = 0; step < 2150; step++) {
                    motor.Prepare();
                    Vector3 up = motor.Up;
                    Vector3 forward = Vector3.ProjectOnPlane(Vector3.Cross(Vector3.right, up), up).normalized;
                    motor.Move(forward * .08f - up * .14f);
                    Physics.SyncTransforms();
                    float radius = (body.transform.position - centre).magnitude;
                    minRadius = Mathf.Min(minRadius, radius);
                    maxRadius = Mathf.Max(maxRadius, radius);
                    // The underside counts once up is within about 8° of straight down (dot >
                    // 0.99); the equator counts once |up.y| < 0.01.
                    reachedUnderside |= Vector3.Dot(motor.Up, Vector3.down) > .99f;
                    crossedEquator |= Mathf.Abs(motor.Up.y) < .01f;
                    // On every step the body's up must stay within about 2.6° of the motor's up
                    // (dot > 0.999).
                    Require(Vector3.Dot(body.transform.up, motor.Up) > .999f, "player frame drifted away from radial up");
                }
                Require(reachedUnderside & crossedEquator, "did not traverse equator and underside");
                // The walk stays on the surface only if the radius never leaves the 24.9 to 25.3
                // band around the 25 m sphere.
                Require(minRadius > 24.9f && maxRadius < 25.3f, "walk lost surface: " + minRadius + ".." + maxRadius);
                Debug.Log("PUCK_FIXTURE_WALK_OK 172m full-sphere traversal; radius=" + minRadius + ".." + maxRadius);

                // Jumps at the top, side and bottom. Speed starts at 13 and drops by 0.76 per
                // step, and each step moves speed × 0.02 along up. It stays positive for 18 steps
                // (13 − 17·0.76 = 0.08), which adds up to about 2.35 m if every move is applied in
                // full, inside the required 1.5 to 3 m peak.
                foreach (Vector3 normal in new[] { Vector3.up, Vector3.right, Vector3.down }) {
                    body.transform.position = centre + normal * 25.025f;
                    body.transform.rotation = PuckWorld.SurfaceFrame(normal, Vector3.forward);
                    float speed = 13f, peak = 0f;
                    bool landed = false;
                    for (int step = 0; step < 150; step++) {
                        // fallValue tracks the simulated vertical speed; a landing counts only
                        // once that speed is negative and the motor reports Grounded.
                        player.fallValue = speed;
                        motor.Prepare();
                        motor.Move(motor.Up * speed * .02f);
                        Physics.SyncTransforms();
                        peak = Mathf.Max(peak, (body.transform.position - centre).magnitude - 25f);
                        speed -= .76f;
                        if (speed < 0f && motor.Grounded) { landed = true; break; }
                    }
                    Require(landed && peak > 1.5f && peak < 3f, "jump/landing failed at " + normal + " peak=" + peak);
                    Debug.Log("PUCK_FIXTURE_JUMP_OK " + normal + " peak=" + peak);
                }

                // Wall test on the side of the sphere, where up is +x. The wall centre sits 2 m
                // along z, and its rotation lays the 0.3 m thickness along z, so its near face is
                // at about z = 1.85. The 0.5 m capsule should stop near 1.35, and the check allows
                // up to 1.6, while the unblocked 4 m move would reach about 4.
                body.transform.position = centre + Vector3.right * 25.025f;
                body.transform.rotation = PuckWorld.SurfaceFrame(Vector3.right, Vector3.forward);
                player.fallValue = -7f;
                motor.Prepare();
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "Puck collision fixture wall";
                wall.layer = LayerMask.NameToLayer("Room");
                wall.transform.SetPositionAndRotation(body.transform.position + Vector3.forward * 2f + Vector3.right * 1.8f,
                    Quaternion.LookRotation(-Vector3.forward, Vector3.right));
                wall.transform.localScale = new Vector3(5f, 4f, .3f);
                Physics.SyncTransforms();
                motor.Move(Vector3.forward * 4f - Vector3.right * .14f);
                Require(body.transform.position.z - centre.z < 1.6f, "capsule passed through wall");
                UnityEngine.Object.DestroyImmediate(wall);
                // Nulled after destruction so the final finally does not destroy it again.
                wall = null;
                Debug.Log("PUCK_FIXTURE_WALL_OK");

                foreach (Vector3 normal in new[] { Vector3.up, Vector3.right, Vector3.down }) {
                    // Scrap is placed at radius 29 with a floor target of 25.1 and starts already
                    // grounded with fallTime 0. The prop is disabled, so only PuckScrap.Tick moves
                    // it.
                    scrapObject = new GameObject("Puck scrap fixture");
                    scrapObject.transform.position = centre + normal * 29f;
                    PhysicsProp prop = scrapObject.AddComponent<PhysicsProp>();
                    prop.enabled = false;
                    item = ScriptableObject.CreateInstance<Item>();
                    item.verticalOffset = .1f;
                    item.restingRotation = Vector3.zero;
                    prop.itemProperties = item;
                    prop.isInFactory = false;
                    prop.isInElevator = false;
                    prop.isInShipRoom = false;
                    prop.startFallingPosition = scrapObject.transform.position;
                    prop.targetFloorPosition = centre + normal * 25.1f;
                    prop.fallTime = 0f;
                    prop.hasHitGround = true;
                    PuckScrap scrap = scrapObject.AddComponent<PuckScrap>();
                    scrap.Item = prop;
                    // 100 ticks of 0.02 simulate 2 s. The prop must reach its target with fallTime
                    // ≥ 1, end within 0.05 of radius 25.125, and have its up within about 8° of
                    // the normal.
                    for (int step = 0; step < 100; step++) scrap.Tick(.02f);
                    Require(prop.reachedFloorTarget && prop.fallTime >= 1f, "scrap did not land at " + normal);
                    Require(Mathf.Abs((scrapObject.transform.position - centre).magnitude - 25.125f) < .05f, "wrong scrap radius");
                    Require(Vector3.Dot(scrapObject.transform.up, normal) > .99f, "wrong scrap resting frame");
                    Debug.Log("PUCK_FIXTURE_SCRAP_OK " + normal + " radius=" + (scrapObject.transform.position - centre).magnitude);
                    // Each object and Item is destroyed and nulled within its iteration, so the
                    // finally only handles what an exception left behind.
                    UnityEngine.Object.DestroyImmediate(scrapObject);
                    scrapObject = null;
                    UnityEngine.Object.DestroyImmediate(item);
                    item = null;
                }

                // Each Prepare re-evaluates the mode, in order: factory gives native gravity with
                // an upright body, back outside gives radial, ship gives native, and Active false
                // gives native even outdoors.
                player.isInsideFactory = true;
                motor.Prepare();
                Require(!motor.Radial && controller.enabled && Vector3.Dot(body.transform.up, Vector3.up) > .999f,
                    "facility did not restore native gravity");
                player.isInsideFactory = false;
                motor.Prepare();
                Require(motor.Radial, "exterior did not reactivate");
                player.isInHangarShipRoom = true;
                motor.Prepare();
                Require(!motor.Radial && controller.enabled, "ship did not restore native controller");
                player.isInHangarShipRoom = false;
                PuckWorld.Active = false;
                motor.Prepare();
                Require(!motor.Radial && controller.enabled, "ordinary moon fallback failed");
                Debug.Log("PUCK_FIXTURE_TRANSITIONS_OK ship/facility/other moons");

                // Walk the authored moon from the north cap towards the main entrance.
                PuckWorld.Centre = PuckWorld.AuthoredCentre;
                // Switches from the synthetic sphere to the authored centre; the player starts
                // 37.525 m above it with an identity rotation.
                PuckWorld.Active = true;
                player.isInsideFactory = false;
                player.isInHangarShipRoom = false;
                player.fallValue = -7f;
                body.transform.position = PuckWorld.AuthoredCentre + Vector3.up * 37.525f;
                body.transform.rotation = Quaternion.identity;
                // bestAngle keeps the smallest angle seen between up and world down. At the start
                // up is +y, so Cross(up, forward) points along +x. The loop circles the z axis for
                // at most 2000 steps (160 m) and stops once that angle is under 15°.
                float bestAngle = 180f;
                for (int step = 0; step < 2000; step++) {
                    motor.Prepare();
                    Vector3 forward = Vector3.Cross(motor.Up, Vector3.forward).normalized;
                    motor.Move(forward * .08f - motor.Up * .14f);
                    Physics.SyncTransforms();
                    bestAngle = Mathf.Min(bestAngle, Vector3.Angle(motor.Up, Vector3.down));
                    if (bestAngle < 15f) break;
                }
                // Single throws unless exactly one building entrance with id 0 exists in the scene
                // named 15Puck, so this part needs that scene loaded.
                EntranceTeleport mainEntrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .Single(d => d.isEntranceToBuilding && d.entranceId == 0 && d.gameObject.scene.name == "15Puck");
                PuckSurface.Clear();
                // Route must return at least one waypoint from the current position to the main
                // entrance point.
                Vector3[] route = PuckSurface.Route(body.transform.position, mainEntrance.entrancePoint.position);
                Require(route.Length != 0, "no saved-mesh approach to main entrance");
                int reached = 0;
                // A step that finds the body within 0.85 m of the current waypoint only advances
                // the index and does not move. Otherwise the body moves 0.08 m toward the waypoint
                // in the tangent plane and 0.14 m inward. All waypoints share one 4000-step
                // budget.
                for (int step = 0; step < 4000 && reached < route.Length; step++) {
                    if (Vector3.Distance(body.transform.position, route[reached]) < .85f) reached++;
                    else {
                        motor.Prepare();
                        Vector3 forward = Vector3.ProjectOnPlane(route[reached] - body.transform.position, motor.Up).normalized;
                        motor.Move(forward * .08f - motor.Up * .14f);
                        Physics.SyncTransforms();
                        bestAngle = Mathf.Min(bestAngle, Vector3.Angle(motor.Up, Vector3.down));
                    }
                }
                Require(reached == route.Length,
                    "player blocked on graph approach " + reached + "/" + route.Length + " position=" + body.transform.position);
                // Also requires that up came within 7° of world down at some point on either walk;
                // the message names the motor's last blocking collider.
                Require(bestAngle < 7f,
                    "saved ship cap/mesh route did not reach underside; angle=" + bestAngle + " pos=" + body.transform.position +
                    " blocker=" + (motor.LastBlocking != null ? motor.LastBlocking.name : "none"));
                Debug.Log("PUCK_AUTHORED_MESH_ROUTE_OK north cap to south approach angle=" + bestAngle);

                // For each building entrance in the scene, the body is placed 0.2 m above the
                // entrance point along local up and faced along the entrance's forward. It is then
                // lowered 0.07 m per step for at most 20 steps (1.4 m), and must end grounded and
                // within 1.6 m of the point.
                foreach (EntranceTeleport door in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .Where(d => d.isEntranceToBuilding && d.gameObject.scene.name == "15Puck")) {
                    Vector3 point = door.entrancePoint.position;
                    body.transform.position = point + PuckWorld.UpAt(point) * .2f;
                    body.transform.rotation = PuckWorld.SurfaceFrame(PuckWorld.UpAt(point), door.entrancePoint.forward);
                    player.fallValue = -7f;
                    for (int step = 0; step < 20; step++) {
                        motor.Prepare();
                        motor.Move(-motor.Up * .07f);
                        Physics.SyncTransforms();
                        if (motor.Grounded) break;
                    }
                    Require(motor.Grounded, "door return point has no accessible radial ground id=" + door.entranceId);
                    Require(Vector3.Distance(body.transform.position, point) < 1.6f,
                        "door return point penetrates a wall id=" + door.entranceId);
                    Debug.Log("PUCK_DOOR_RETURN_OK id=" + door.entranceId + " settled=" + body.transform.position);
                }
                Debug.Log("PUCK_FIXTURE_OK production capsule and radial scrap routines; native game integration remains unverified");
            } finally {
                // Removes only the patches under the fixture id, destroys whatever is left, and
                // restores the centre and active flag saved at entry.
                patches.UnpatchSelf();
                if (wall != null) UnityEngine.Object.DestroyImmediate(wall);
                if (scrapObject != null) UnityEngine.Object.DestroyImmediate(scrapObject);
                if (item != null) UnityEngine.Object.DestroyImmediate(item);
                UnityEngine.Object.DestroyImmediate(body);
                UnityEngine.Object.DestroyImmediate(sphere);
                PuckWorld.Centre = savedCentre;
                PuckWorld.Active = savedActive;
            }
        }

        public static void ValidateTargets()
        {
            // A fully lit HDRP sun must clamp to 18 lux while dim fills stay untouched.
            GameObject lightObject = new GameObject("Puck lighting fixture");
            try {
                Light sun = lightObject.AddComponent<Light>();
                sun.type = LightType.Directional;
                var hd = lightObject.AddComponent<HDAdditionalLightData>();
                // Intensity is set in lux through the HDRP data; ClampLight must bring both the
                // HDRP intensity and Light.intensity down to 18 or below.
                hd.SetIntensity(180f, LightUnit.Lux);
                PuckWorld.ClampLight(sun);
                Require(hd.intensity <= 18f && sun.intensity <= 18f, "sun cap failed");
                // Writes only Light.intensity, so it disagrees with the HDRP value, and ClampLight
                // must still cap it.
                sun.intensity = 180f;
                PuckWorld.ClampLight(sun);
                Require(sun.intensity <= 18f,
                    "animation/cached-HDRP mismatch bypasses dim cap");
                // 6 lux is under the cap, and exact equality proves ClampLight left it unchanged.
                hd.SetIntensity(6f, LightUnit.Lux);
                PuckWorld.ClampLight(sun);
                Require(hd.intensity == 6f, "dim fill was raised");
                Debug.Log("PUCK_LIGHTING_OK 18lux cap, animation mismatch and dim fills");
            } finally { UnityEngine.Object.DestroyImmediate(lightObject); }

            // Scans the IL of PuckPlugin.OnDestroy. No instruction operand may be a method named
            // UnpatchSelf, Clear or UnregisterNamedMessageHandler, or an accessor whose name
            // begins with remove_scene; a method named Clear fails the check whatever type
            // declares it. The cast keeps only instructions whose operand is a method.
            Require(!ReadInstructions(AccessTools.Method(typeof(PuckPlugin), "OnDestroy")).Any(i => {
                    var m = i.operand as MethodBase;
                    return m != null && (m.Name == "UnpatchSelf" || m.Name == "Clear" ||
                        m.Name.StartsWith("remove_scene") || m.Name == "UnregisterNamedMessageHandler");
                }), "bootstrap destruction removes process-lifetime runtime");
            // Plugin destruction must leave the hooks in place and the game-loop
            // tick must be static.  Also prove the ship/hangar exclusion inputs.
            Require(AccessTools.Method(typeof(PuckPlugin), "Tick").IsStatic,
                "game-loop callback requires destroyed bootstrap instance");
            Debug.Log("PUCK_LIFETIME_OK bootstrap cleanup retains hooks/events; static production tick");
            // Pins ShipGravity's result for three combinations of its five flags, with each
            // expected outcome given by its message.
            Require(PuckWorld.ShipGravity(true,false,false,false,true),
                "landed cabin must use native gravity");
            Require(!PuckWorld.ShipGravity(true,false,true,true,false),
                "stale exterior ship flags must not suppress radial gravity");
            Require(PuckWorld.ShipGravity(false,true,true,true,false),
                "takeoff crew must retain native gravity even if sampled bounds lag");
            // AccessTools.Method returns null when a member is absent, so each name the hooks rely
            // on must resolve.
            foreach (string name in new[] { "Update", "LateUpdate", "Crouch",
                "GetCurrentMaterialStandingOn", "DropItemAheadOfPlayer", "DropAllHeldItems",
                "CalculateGroundNormal", "IsPlayerNearGround", "CalculateSmoothLookingInput",
                "CalculateNormalLookingInput", "TeleportPlayer" })
                Require(AccessTools.Method(typeof(PlayerControllerB), name) != null,
                    "missing player target " + name);
            foreach (string name in new[] { "Update", "FallToGround", "GetItemFloorPosition",
                "GetPhysicsRegionOfDroppedObject", "GetPhysicsRegionOfDroppedObjectSynced" })
                Require(AccessTools.Method(typeof(GrabbableObject), name) != null,
                    "missing scrap target " + name);
            Require(AccessTools.Field(typeof(PlayerControllerB), "walkForce") != null &&
                    AccessTools.Field(typeof(PlayerControllerB), "playerGroundNormal") != null,
                "missing movement fields");
            // Run the transpilers over the original IL and make sure no
            // instruction is dropped.
            foreach (string name in new[] { "Update", "LateUpdate", "Crouch",
                "GetCurrentMaterialStandingOn", "DropItemAheadOfPlayer", "DropAllHeldItems" }) {
                // Chains RadialVectors and then ControllerProperties over the original IL; the
                // output may gain instructions but must not lose any.
                MethodInfo m = AccessTools.Method(typeof(PlayerControllerB), name);
                var source = ReadInstructions(m);
                var transformed = PuckHooks.ControllerProperties(PuckHooks.RadialVectors(source, m)).ToList();
                Require(transformed.Count >= source.Count, "transpiler dropped instructions " + name);
            }
            Debug.Log("PUCK_PATCH_TARGETS_OK local lab symbols and transpiled streams");
        }
    }
    /// <summary>
    /// Matches accepts only CaveDwellerAI and CadaverBloomAI.
    /// </summary>
    static class RadialTransitSpecies { internal static bool Matches(EnemyAI enemy) { return enemy is CaveDwellerAI || enemy is CadaverBloomAI; }
        /// <summary>
        /// The point is raised 0.25 m before the test against the ship's inner room bounds; the
        /// result is false when there is no round instance or no bounds.
        /// </summary>
        internal static bool InCabin(Vector3 position) { Collider cabin = StartOfRound.Instance?.shipInnerRoomBounds; return cabin != null && cabin.bounds.Contains(position + Vector3.up * .25f); }
        /// <summary>
        /// True only for a non-null enemy near the world that is not inside the cabin.
        /// </summary>
        internal static bool UsesSurface(EnemyAI enemy) { return enemy != null && PuckWorld.Near(enemy.transform.position) && !InCabin(enemy.transform.position); }
        internal static Vector3 InfectionDown(PlayerControllerB player) {
            // Returns world down when the player is null, in the factory, away from the world or
            // in the ship; otherwise it returns the inward radial direction, the negation of UpAt.
            if (player == null || player.isInsideFactory || !PuckWorld.Near(player.transform.position) || PuckWorld.InShip(player)) return Vector3.down;
            return -PuckWorld.UpAt(player.transform.position);
        }
    }
    /// <summary>
    /// Void prefix: for the two species near the world it rewrites the outside argument to true
    /// before the original runs; in every other case the argument is left as given, so false is
    /// never forced.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "SetEnemyOutside")] static class RadialTransitOutside
    { static void Prefix(EnemyAI __instance, ref bool outside) { if (RadialTransitSpecies.Matches(__instance) && PuckWorld.Near(__instance.transform.position)) outside = true; } }

    [HarmonyPatch(typeof(CaveDwellerAI), "Update")] static class RadialManeaterRegion
    {
        /// <summary>
        /// ___wasOutsideLastFrame is Harmony's by-name injection of the private field, taken by ref
        /// so the writes stick.
        /// </summary>
        static void Prefix(CaveDwellerAI __instance, ref bool ___wasOutsideLastFrame) {
            // Does nothing while radial gravity is inactive or the enemy is dead.
            if (!PuckWorld.Active || __instance.isEnemyDead) return; Vector3 p = __instance.transform.position;
            // Near the world the enemy is forced outside, and wasOutsideLastFrame is true only at
            // y ≥ -80. Away from it, the enemy is sent back inside only if it is outside and below
            // y = -100. For example, at y = -90 away from the world nothing changes.
            if (PuckWorld.Near(p)) { if (!__instance.isOutside) __instance.SetEnemyOutside(true); ___wasOutsideLastFrame = p.y >= -80f;
                if (PuckActors.Outside(__instance)) PuckActors.Motor(__instance.agent); }
            else if (__instance.isOutside && p.y < -100f) { __instance.SetEnemyOutside(false); ___wasOutsideLastFrame = false; }
        }
    }
    [HarmonyPatch(typeof(CaveDwellerAI), "LookAtTargetPlayer")] static class RadialManeaterAim
    {
        static bool Prefix(CaveDwellerAI __instance) {
            // Returning true lets the original aim run; returning false skips it.
            if (!PuckActors.Outside(__instance) || __instance.targetPlayer == null) return true;
            Transform t = __instance.transform; Vector3 up = PuckWorld.UpAt(t.position);
            Vector3 dir = Vector3.ProjectOnPlane(__instance.targetPlayer.transform.position - t.position, up);
            // Turns toward the target within the tangent plane with a Lerp factor of 14·deltaTime,
            // about 0.23 per frame at 60 fps. The rotation is skipped when the flattened direction
            // has squared length ≤ 0.0001, but the original stays skipped.
            if (dir.sqrMagnitude > .0001f) t.rotation = Quaternion.Lerp(t.rotation, Quaternion.LookRotation(dir, up), 14f * Time.deltaTime);
            return false;
        }
    }
    [HarmonyPatch(typeof(CadaverBloomAI), "BurstForth")] static class RadialBloomBurst
    { static void Postfix(CadaverBloomAI __instance) {
            // After the burst, realigns the enemy to the local surface with its current forward as
            // a hint, then passes its agent to PuckActors.Motor.
            if (!PuckActors.Outside(__instance)) return; Transform t = __instance.transform;
            t.rotation = PuckWorld.SurfaceFrame(PuckWorld.UpAt(t.position),t.forward); PuckActors.Motor(__instance.agent);
    } }
}
