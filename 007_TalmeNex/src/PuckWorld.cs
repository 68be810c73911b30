/*
 * Works out whether a radial-gravity surface level is loaded and, while it is, replaces the stock
 * player movement with a custom motor that walks players around a curved surface. PuckWorld is
 * static shared state: Discover sets Active, RingMode, Centre and GravitySurfaces.Marker from a
 * marker object or from the scene names. The other helpers answer which way is up, whether a
 * player or item is out on that surface, and whether a player counts as inside the ship. Get hands
 * out one PuckMotor per player controller. That motor's Prepare switches the player into radial
 * mode each frame, Move sweeps a capsule along the surface, and Deactivate gives control back to
 * the CharacterController. Clear resets all of this state together, including the per-controller
 * motor table and the cached lights.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace TalmeNex
{
    public static class PuckWorld
    {
        /// <summary>
        /// Discover compares a found marker's name against RingRoot to choose ring mode; any other
        /// marker counts as the ordinary surface.
        /// </summary>
        public const string RootName = "TalmeNexProject_RadialSphere";
        public const string RingRoot = "MelmetecTyaurProject_InnerRing";
        /// <summary>
        /// Used as Centre only when a ring scene is loaded but no marker object was found.
        /// </summary>
        public static readonly Vector3 RingCentre = new Vector3(2.7f, 73f, -14.2f);
        /// <summary>
        /// Used as Centre only when the surface scene is loaded but no marker object was found.
        /// </summary>
        public static readonly Vector3 AuthoredCentre = new Vector3(2.7f, -39.5f, -14.2f);
        public static Vector3 Centre = AuthoredCentre;
        public static bool RingMode;
        public const float SurfaceRadius = 37.5f;
        public static bool Active;
        static Transform root;
        /// <summary>
        /// Unscaled time before which a non-forced Discover skips its scan, so scene searches run
        /// at most every 0.4 s.
        /// </summary>
        static float discoverAt;
        /// <summary>
        /// Holds back the missing-marker warning so it repeats at most every 10 s.
        /// </summary>
        static float diagnosticAt;
        static Light[] lights;
        /// <summary>
        /// Scene handle the lights array was built for; -1 means nothing is cached, and Clear sets
        /// it back to that.
        /// </summary>
        static int lightScene = -1;

        /// <summary>
        /// The directional-light list is rebuilt only when the scene handle changes, so later calls
        /// just re-clamp the cached lights. The scene comes from the marker if there is one, and
        /// otherwise from the scene name for the current mode.
        /// </summary>
        public static void ClampLighting()
        {
            if (!Active) return;
            var scene = root != null ? root.gameObject.scene : SceneManager.GetSceneByName(RingMode ? "7Tyaur" : "15Puck");
            if (!scene.IsValid() || !scene.isLoaded) return;
            if (lights == null || lightScene != scene.handle)
            {
                lightScene = scene.handle;
                // Passing true includes lights on inactive objects, so lights that are switched on
                // later are still clamped.
                lights = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(scene.GetRootGameObjects(), g => g.GetComponentsInChildren<Light>(true)), l => l.type == LightType.Directional));
            }
            foreach (var light in lights) ClampLight(light);
        }

        /// <summary>
        /// Caps both the HDRP lux intensity and the plain Light intensity. The ceiling is 60 in
        /// ring mode and 18 otherwise, so 100 lux on the ordinary surface becomes 18, while lights
        /// already below the ceiling are left alone.
        /// </summary>
        public static void ClampLight(Light light)
        {
            if (light == null) return;
            float ceiling = RingMode ? 60f : 18f;
            var hd = light.GetComponent<HDAdditionalLightData>();
            if (hd != null && hd.intensity > ceiling) hd.SetIntensity(ceiling, LightUnit.Lux);
            if (light.intensity > ceiling) light.intensity = ceiling;
        }

        public static readonly Dictionary<ulong, PuckFrame> RemoteFrames = new Dictionary<ulong, PuckFrame>();
        /// <summary>
        /// Keyed by CharacterController, so Get reuses a single motor per player; OnDestroy removes
        /// the motor's entry.
        /// </summary>
        public static readonly Dictionary<CharacterController, PuckMotor> Motors = new Dictionary<CharacterController, PuckMotor>();
        /// <summary>
        /// walkForce is read and written through reflection, so these helpers depend on that field
        /// name existing on PlayerControllerB.
        /// </summary>
        static readonly FieldInfo walk = AccessTools.Field(typeof(PlayerControllerB), "walkForce");

        public static void ResetWalk(PlayerControllerB p)
        {
            walk.SetValue(p, Vector3.zero);
        }

        public static void TangentWalk(PlayerControllerB p, Vector3 up)
        {
            // Strips the component of walkForce that lies along up. Example: a walk force of
            // (0,5,3) with up (0,1,0) becomes (0,0,3).
            walk.SetValue(p, Vector3.ProjectOnPlane((Vector3)walk.GetValue(p), up));
        }

        /// <summary>
        /// Returns the first transform, inactive ones included, whose name GravitySurfaces
        /// recognises, or null if there is none.
        /// </summary>
        public static Transform FindMarker(System.Collections.Generic.IEnumerable<GameObject> roots)
        {
            return System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.SelectMany(roots, g => g.GetComponentsInChildren<Transform>(true)),
                t => GravitySurfaces.Knows(t.name));
        }

        /// <summary>
        /// Fast path first: while the cached root survives, refresh the state from it. A destroyed
        /// root compares equal to null in Unity, so it falls through to a new scan.
        /// </summary>
        public static void Discover(bool force = false)
        {
            if (root != null) { Active = true; RingMode = root.name == RingRoot; GravitySurfaces.Marker = root.name; Centre = root.position; return; }
            // force skips the 0.4 s throttle; the fast path above is not throttled at all.
            if (!force && Time.unscaledTime < discoverAt) return;
            discoverAt = Time.unscaledTime + 0.4f; root = null;
            // The round may load a scene before LethalLevelLoader parents the prefab's root marker
            // under the generated moon.  Recognise the scene itself as the surface level too; every
            // physics/spawn path already requires an actual marker before it will use these values.
            bool set = false, ring = false;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                // The scene-name flags only cover scenes visited before the loop breaks on a found
                // marker.
                set |= scene.name == "15Puck";
                ring |= scene.name == "7Tyaur";
                root = FindMarker(scene.GetRootGameObjects());
                if (root != null) break;
            }
            // Last resort is a global lookup by the two exact root names.
            if (root == null) root = GameObject.Find(RootName)?.transform ?? GameObject.Find(RingRoot)?.transform;
            // has keeps the previous Active value, so the fallback warning is logged only when the
            // level becomes active.
            bool attached = root != null, has = Active;

            // Clean disconnects/relinks destroyed Puck's gravity objects with the old scene.  A
            // leftover global flag would make the next vanilla moon and its unattached players radial.
            if (Active && !attached && !set && !ring) Clear();
            Active = attached || set || ring;
            // With a marker, its name decides ring mode; without one, the loaded scene names
            // decide.
            RingMode = attached ? root.name == RingRoot : ring;
            GravitySurfaces.Marker = attached ? root.name : (RingMode ? RingRoot : RootName);
            // The marker's live position becomes Centre, so a marker that has moved under the
            // generated moon is followed.
            if (attached) { Centre = root.position; PuckPlugin.Log?.LogInfo("PUCK_ATTACHED centre=" + Centre + " scene=" + root.gameObject.scene.name + " parent=" + (root.parent != null ? root.parent.name : "none")); }
            else if (set || ring) { Centre = RingMode ? RingCentre : AuthoredCentre; if (!has) PuckPlugin.Log?.LogWarning("RADIAL_ATTACHED_FALLBACK ring=" + RingMode + " centre=" + Centre); }
            else if (StartOfRound.Instance?.currentLevel?.sceneName == "15Puck" &&
                     Time.unscaledTime >= diagnosticAt)
            {
                // Logged only while the current level is the surface scene but neither a marker
                // nor the scene was found.
                diagnosticAt = Time.unscaledTime + 10f;
                PuckPlugin.Log?.LogWarning("PUCK_MARKER_MISSING loaded scenes=" +
                    string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, SceneManager.sceneCount), i => SceneManager.GetSceneAt(i).name)));
            }
        }

        /// <summary>
        /// Also resets the atmosphere, braking, actor and presentation systems, so they never
        /// outlive the gravity state.
        /// </summary>
        public static void Clear()
        {
            MoonPresentation.Clear();
            TyaurAtmosphere.Clear();
            TyaurRingBraking.ClearRound();
            PuckActors.Clear();
            // Deactivates each motor from a copy of the values, and only afterwards empties the
            // dictionary itself.
            foreach (var m in System.Linq.Enumerable.ToArray(Motors.Values)) if (m != null) m.Deactivate();
            Motors.Clear(); RemoteFrames.Clear();
            Active = false; RingMode = false; GravitySurfaces.Marker = RootName; root = null;
            lights = null; lightScene = -1;
        }

        /// <summary>
        /// False whenever gravity is inactive, whatever the surface shape would say.
        /// </summary>
        public static bool Near(Vector3 p)
        {
            return Active && GravitySurfaces.Current.Contains(p);
        }

        // While the ship is landed, only the cabin's physical volume counts as the station.
        // In flight or while leaving, the stock room flags decide.
        public static bool ShipGravity(bool landed, bool leaving, bool inCabin, bool onShip,
                                       bool physicallyInside)
        {
            // Example: landed, not leaving, flagged in the cabin but physically outside the bounds
            // gives false, so the player gets surface gravity.
            if (!landed || leaving) return inCabin || onShip;
            return physicallyInside;
        }

        public static bool InShip(PlayerControllerB p)
        {
            var sr = StartOfRound.Instance;
            // Without native room bounds, Vanilla's own station state decides.
            if (sr == null || sr.shipInnerRoomBounds == null) return p.isInHangarShipRoom;
            // Tests a point 0.25 m above the player's pivot, so a player standing on the cabin
            // floor counts as inside.
            return ShipGravity(sr.shipHasLanded, sr.shipIsLeaving, p.isInHangarShipRoom, p.isInElevator,
                sr.shipInnerRoomBounds.bounds.Contains(p.transform.position + Vector3.up * 0.25f));
        }

        /// <summary>
        /// Exterior means near the surface, alive and controlled, outside the factory, and not in
        /// the ship. Every up and motor query is gated on this.
        /// </summary>
        public static bool Exterior(PlayerControllerB p)
        {
            return p != null && Near(p.transform.position) && p.isPlayerControlled && !p.isPlayerDead &&
                   !p.isInsideFactory && !InShip(p);
        }

        public static bool ExteriorItem(GrabbableObject g)
        {
            // Items use their own stored room flags instead of the cabin-bounds test that players
            // get.
            return g != null && Near(g.transform.position) && !g.isInFactory && !g.isInShipRoom && !g.isInElevator;
        }

        /// <summary>
        /// The direction comes entirely from the current GravitySurfaces shape.
        /// </summary>
        public static Vector3 UpAt(Vector3 p) { return GravitySurfaces.Current.Up(p); }

        public static Vector3 FallbackFloor(Vector3 p, float offset)
        {
            var surface = GravitySurfaces.Current;
            return surface.FallbackFloor(p, offset);
        }

        // Blend towards world up from three metres below the cabin to one metre above it,
        // fully within 1.5 m horizontally and fading out by 4 m.
        public static Vector3 ApproachUp(Vector3 position, Vector3 radial, Bounds cabin)
        {
            if (position.y < cabin.min.y - 3f || position.y > cabin.max.y + 1f) return radial;
            // Takes the closest point at the cabin's centre height, so only horizontal distance
            // counts; any position inside the box gives 0.
            Vector3 closest = cabin.ClosestPoint(new Vector3(position.x, cabin.center.y, position.z));
            float distance = new Vector2(position.x - closest.x, position.z - closest.z).magnitude;
            // Example: at 2.75 m, InverseLerp gives 0.5 and SmoothStep gives 0.5, so up is halfway
            // between radial and world up. At 1.5 m or less it is pure world up, and at 4 m or
            // more it is pure radial.
            float use = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.5f, 4f, distance));
            return Vector3.Slerp(radial, Vector3.up, use).normalized;
        }

        public static Vector3 PlayerUp(Vector3 position)
        {
            Vector3 radial = UpAt(position);
            var sr = StartOfRound.Instance;
            // The blend towards the cabin applies only while the ship sits landed and is not
            // leaving.
            if (sr == null || !sr.shipHasLanded || sr.shipIsLeaving || sr.shipInnerRoomBounds == null) return radial;
            return ApproachUp(position, radial, sr.shipInnerRoomBounds.bounds);
        }

        // Drop every layer that the physics settings say the given layer ignores.
        public static int PlayerCollisionMask(int layer, int requested)
        {
            // Example: if the layer ignores layer 3, bit 8 is cleared from the requested mask.
            for (int i = 0; i < 32; i++) if (Physics.GetIgnoreLayerCollision(layer, i)) requested &= ~(1 << i);
            return requested;
        }

        public static Vector3 Up(PlayerControllerB p)
        {
            // Players who are not exterior keep plain world up.
            return Exterior(p) ? PlayerUp(p.transform.position) : Vector3.up;
        }

        /// <summary>
        /// If the heading is almost parallel to up, it falls back to world forward and then world
        /// right, so LookRotation always gets a usable forward.
        /// </summary>
        public static Quaternion SurfaceFrame(Vector3 up, Vector3 heading)
        {
            Vector3 f = Vector3.ProjectOnPlane(heading, up);
            if (f.sqrMagnitude < 0.001f) f = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (f.sqrMagnitude < 0.001f) f = Vector3.ProjectOnPlane(Vector3.right, up);
            return Quaternion.LookRotation(f.normalized, up);
        }

        /// <summary>
        /// Reuses a PuckMotor already on the player object before adding a new one. A destroyed
        /// motor left in the table is replaced.
        /// </summary>
        public static PuckMotor Get(PlayerControllerB p)
        {
            if (p == null || p.thisController == null) return null;
            PuckMotor m;
            if (!Motors.TryGetValue(p.thisController, out m) || m == null)
            {
                m = p.gameObject.GetComponent<PuckMotor>();
                if (m == null) m = p.gameObject.AddComponent<PuckMotor>();
                m.Player = p;
                Motors[p.thisController] = m;
            }
            return m;
        }
    }

    /// <summary>
    /// Per-player capsule mover used while radial gravity is active. Prepare must run before Move
    /// each frame, and Deactivate undoes what Prepare changed.
    /// </summary>
    public sealed class PuckMotor : MonoBehaviour
    {
        public PlayerControllerB Player;
        public bool Radial;
        public bool Grounded;
        public Vector3 Velocity;
        public Vector3 GroundNormal;
        /// <summary>
        /// Set by Sweep to the nearest blocking collider; a miss leaves the previous value in
        /// place.
        /// </summary>
        public Collider LastBlocking;

        CapsuleCollider body;
        /// <summary>
        /// Only a Rigidbody this motor added itself is stored, so Deactivate never destroys one the
        /// player already had.
        /// </summary>
        Rigidbody addedBody;
        /// <summary>
        /// The CharacterController's enabled state from before radial mode, restored by Deactivate.
        /// </summary>
        bool enabledBefore;
        /// <summary>
        /// Clearance kept between the capsule and what it touches, so resting contacts do not
        /// register as hits on the next cast.
        /// </summary>
        const float Skin = 0.025f;
        /// <summary>
        /// Shared query buffers; any hits past 48 in one cast are dropped.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[48];
        readonly Collider[] overlaps = new Collider[48];

        int Mask
        {
            // Falls back to a fixed mask when there is no StartOfRound, then removes the layers
            // the physics matrix ignores.
            get
            {
                var sr = StartOfRound.Instance;
                return PuckWorld.PlayerCollisionMask(gameObject.layer,
                    sr != null ? sr.allPlayersCollideWithMask : -1111790665);
            }
        }

        public Vector3 Up { get { return PuckWorld.PlayerUp(transform.position); } }

        public void Prepare()
        {
            // Clears the ship-room flags for a player standing on the surface outside the factory
            // and the ship, and moves their items out of the elevator state too.
            if (PuckWorld.Active && StartOfRound.Instance != null && PuckWorld.Near(Player.transform.position) && !Player.isInsideFactory && !PuckWorld.InShip(Player)) {
                if (Player.isInElevator || Player.isInHangarShipRoom) {
                    // An actor outside on the surface must not keep the ship room flags.
                    Player.isInElevator = false; Player.isInHangarShipRoom = false;
                    Player.SetAllItemsInElevator(false, false);
                }
            }
            // Leaving the exterior undoes radial mode at once.
            if (!PuckWorld.Exterior(Player)) { if (Radial) Deactivate(); return; }
            if (!Radial)
            {
                enabledBefore = Player.thisController.enabled;
                if (body == null) body = gameObject.AddComponent<CapsuleCollider>();
                // The Rigidbody is kinematic and has no gravity, so the motor alone moves the
                // player.
                if (GetComponent<Rigidbody>() == null) { addedBody = gameObject.AddComponent<Rigidbody>(); addedBody.isKinematic = true; addedBody.useGravity = false; }
                Radial = true;
                PuckWorld.TangentWalk(Player, Up);
                PuckPlugin.Log?.LogInfo("PUCK_GRAVITY_ENTER player=" + Player.playerClientId);
            }
            // The CharacterController is switched off every frame, and the capsule copies its
            // dimensions; direction 1 is the Y axis.
            Player.thisController.enabled = false;
            body.enabled = true;
            body.isTrigger = false;
            body.direction = 1;
            body.center = Player.thisController.center;
            body.height = Player.thisController.height;
            body.radius = Player.thisController.radius;
            // During a vehicle animation the capsule is disabled and motion stops, so the
            // animation places the player.
            if (Player.inVehicleAnimation) { body.enabled = false; Grounded = false; Velocity = Vector3.zero; return; }
            Align();
            PuckWorld.TangentWalk(Player, Up);
            RaycastHit ground;
            Grounded = ProbeGround(out ground);
            // With no floor under the player, the ground normal falls back to the local up.
            GroundNormal = Grounded ? ground.normal : Up;
        }

        public void Align()
        {
            // Every player needs their own surface frame.
            if (Radial && !Player.inVehicleAnimation)
                transform.rotation = PuckWorld.SurfaceFrame(Up, transform.forward);
        }

        /// <summary>
        /// Restores the controller's enabled state, levels the rotation to world up, resets fall
        /// values and zeroes walk force.
        /// </summary>
        public void Deactivate()
        {
            if (!Radial) return;
            Radial = false;
            if (body != null) body.enabled = false;
            if (addedBody != null) { Object.Destroy(addedBody); addedBody = null; }
            if (Player != null && Player.thisController != null)
            {
                Player.thisController.enabled = enabledBefore;
                transform.rotation = PuckWorld.SurfaceFrame(Vector3.up, transform.forward);
                // Vanilla's native floor ray is authoritative again. Without this, the next frame
                // can see the radial-clamped uncapped value as an instant huge vertical impact.
                Player.fallValue = -7f;
                Player.fallValueUncapped = -7f;
                PuckWorld.ResetWalk(Player);
            }
            PuckPlugin.Log?.LogInfo("PUCK_GRAVITY_EXIT player=" + (Player != null ? Player.playerClientId : 0UL));
        }

        /// <summary>
        /// Treats null, the player's own hierarchy and any player's colliders as non-blocking, so
        /// players pass through each other.
        /// </summary>
        bool Own(Collider c)
        {
            return c == null || c.transform == transform || c.transform.IsChildOf(transform) || c.GetComponentInParent<PlayerControllerB>() != null;
        }

        /// <summary>
        /// Capsule endpoints lie along the local up, with the radius shrunk by Skin but never below
        /// 0.05. Example: radius 0.4 and height 2 give radius 0.375 and endpoints 0.6 m either side
        /// of the centre.
        /// </summary>
        void Ends(Vector3 at, out Vector3 low, out Vector3 high, out float radius)
        {
            var p = Player.thisController;
            radius = Mathf.Max(0.05f, p.radius - Skin);
            Vector3 centre = at + transform.rotation * p.center;
            float half = Mathf.Max(0f, p.height * 0.5f - p.radius);
            low = centre - Up * half; high = centre + Up * half;
        }

        /// <summary>
        /// Returns the closest non-own hit along the direction.
        /// </summary>
        bool Sweep(Vector3 at, Vector3 direction, float distance, out RaycastHit nearest)
        {
            Vector3 low, high; float radius; Ends(at, out low, out high, out radius);
            int count = Physics.CapsuleCastNonAlloc(low, high, radius, direction, hits, distance, Mask, QueryTriggerInteraction.Ignore);
            nearest = default(RaycastHit); float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++) if (!Own(hits[i].collider) && hits[i].distance < best) { best = hits[i].distance; nearest = hits[i]; }
            if (best < float.PositiveInfinity) LastBlocking = nearest.collider;
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Starts the cast 0.12 m above the lower sphere and accepts only surfaces whose normal has
        /// a dot above 0.55 with up, so steep walls do not count as floor.
        /// </summary>
        bool GroundHit(float range, out RaycastHit nearest)
        {
            Vector3 low, high; float radius; Ends(transform.position, out low, out high, out radius);
            int count = Physics.SphereCastNonAlloc(low + Up * 0.12f, radius, -Up, hits, range, Mask, QueryTriggerInteraction.Ignore);
            nearest = default(RaycastHit); float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++) if (!Own(hits[i].collider) && hits[i].distance < best && Vector3.Dot(hits[i].normal, Up) > 0.55f)
            { nearest = hits[i]; best = hits[i].distance; }
            return best < float.PositiveInfinity;
        }

        public bool ProbeGround(out RaycastHit nearest)
        {
            // Once player physics says the actor is falling, stop reporting a floor.
            return GroundHit(0.25f, out nearest) && nearest.distance < 0.19f && Player.fallValue <= 0f;
        }

        /// <summary>
        /// Breaks the motion into sub-steps of up to 0.2 m, each with up to five slide passes, then
        /// snaps to the ground and updates Grounded and Velocity.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position; bool latched = Grounded && Player.fallValue <= 0f;
            // While latched to the ground, keep the motion along the surface.
            if (latched)
            {
                // Removes the motion along up and then along the ground normal, keeping it on the
                // slope.
                Vector3 residual = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(motion, Up), GroundNormal);
                motion = residual;
            }
            int steps = Mathf.Max(1, Mathf.CeilToInt(motion.magnitude / 0.2f));
            // Example: 1 m gives 5 steps; 20 m would give 100 but is capped to 80 steps of 0.25 m.
            steps = Mathf.Min(steps, 80);
            var flags = (CollisionFlags)0;
            for (int s = 0; s < steps; s++)
            {
                Align();
                Vector3 part = motion / steps;
                for (int pass = 0; pass < 5 && part.sqrMagnitude > 0.000000001f; pass++)
                {
                    float len = part.magnitude; Vector3 dir = part / len; RaycastHit hit;
                    if (!Sweep(transform.position, dir, len + Skin, out hit)) { transform.position += part; break; }
                    // Moves up to the hit, minus Skin, and never further than the requested
                    // length.
                    float travel = Mathf.Clamp(hit.distance - Skin, 0f, len);
                    transform.position += dir * travel;
                    // The leftover motion slides along the hit surface for the next pass.
                    part = Vector3.ProjectOnPlane(part - dir * travel, hit.normal);
                    flags |= Vector3.Dot(hit.normal, Up) > 0.55f ? CollisionFlags.Below : CollisionFlags.Sides;
                    // Step-up: on the first pass, while grounded and not falling, against a
                    // near-vertical wall (|dot| < 0.45). The player is lifted by up to 0.35 m or
                    // stepOffset, whichever is smaller, but only if the space above and ahead is
                    // clear.
                    if (pass == 0 && Grounded && Mathf.Abs(Vector3.Dot(hit.normal, Up)) < 0.45f && Player.fallValue <= 0f)
                    {
                        Vector3 raised = Up * Mathf.Min(0.35f, Player.thisController.stepOffset);
                        RaycastHit ignored;
                        if (!Sweep(transform.position, Up, raised.magnitude + Skin, out ignored) && !Sweep(transform.position + raised, dir, len - travel + Skin, out ignored))
                        { transform.position += raised + dir * (len - travel); part = Vector3.zero; }
                    }
                }
                Align(); ResolveOverlap();
                RaycastHit g;
                // While latched, pulls the player down so a floor up to 0.47 m below ends about
                // 0.12 m plus Skin away, which keeps them on downhill slopes.
                if (latched && GroundHit(0.5f, out g) && g.distance < 0.47f)
                    transform.position -= Up * Mathf.Max(0f, g.distance - 0.12f - Skin);
            }
            RaycastHit ground;
            Grounded = ProbeGround(out ground);
            GroundNormal = Grounded ? ground.normal : Up;
            if (Grounded && Player.fallValue <= 0f) flags |= CollisionFlags.Below;
            // Velocity is the actual displacement over the frame, with the time clamped to avoid
            // dividing by zero.
            Velocity = (transform.position - start) / Mathf.Max(Time.deltaTime, 0.0001f);
            return flags;
        }

        void ResolveOverlap()
        {
            if (body == null) return;
            Vector3 low, high; float radius; Ends(transform.position, out low, out high, out radius);
            int count = Physics.OverlapCapsuleNonAlloc(low, high, radius, overlaps, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider other = overlaps[i]; Vector3 dir; float dist;
                if (Own(other) || !Physics.ComputePenetration(body, transform.position, transform.rotation,
                    other, other.transform.position, other.transform.rotation, out dir, out dist)) continue;
                // Each overlap pushes the player out by its penetration depth plus Skin, one
                // collider after another.
                transform.position += dir * (dist + Skin);
            }
        }

        void OnDestroy()
        {
            // Removes the table entry before deactivating, so Get never hands out a destroyed
            // motor.
            if (Player != null && Player.thisController != null) PuckWorld.Motors.Remove(Player.thisController);
            Deactivate();
        }
    }
}
