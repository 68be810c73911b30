/*
 * Rotates the ring world's sky, kills a local player who leaves the ring's playable band, and runs
 * a fixture that exercises walking, jumping, scrap and door behaviour on the inner cylinder.
 * TyaurSkySpin patches HDRP's HDRI sky renderer with Harmony. Its Prefix swaps the shared
 * pixel-to-view-direction matrix for a copy rotated about world X, and its Finalizer restores the
 * saved matrix through the DrawState passed between them. TyaurSafety.Tick tests the local player
 * against fixed axial and radial limits. TyaurVerification.Run drives a fixture player through
 * PuckWorld's motor with repeated Prepare, Move and Physics.SyncTransforms calls, and throws on
 * the first failed check.
 */
using System;
using System.Linq;
using UnityEngine;
using GameNetcodeStuff;

namespace TalmeNex;
/// <summary>
/// Harmony resolves the target through TargetMethod and binds Prefix and Finalizer by name; __0 and
/// __1 are the renderer method's first two arguments by position.
/// </summary>
[HarmonyLib.HarmonyPatch]
public static class TyaurSkySpin
{
    /// <summary>
    /// When set, replaces the braking-driven sky angle in degrees; EndPreview resets it to null.
    /// </summary>
    public static float? PreviewDegrees;
    /// <summary>
    /// Holds the preview patch so EndPreview can remove it; null when no preview is active.
    /// </summary>
    private static HarmonyLib.Harmony preview;
    static System.Reflection.MethodBase TargetMethod() => HarmonyLib.AccessTools.Method(typeof(UnityEngine.Rendering.HighDefinition.HDRISky).Assembly.GetType("UnityEngine.Rendering.HighDefinition.HDRISkyRenderer"), "RenderSky", null, null);
    /// <summary>
    /// Post-multiplies by the transposed X-axis rotation, so under the row-vector product
    /// view.transpose * ray the resulting direction equals the original rotated by degrees about X;
    /// Verify checks this identity.
    /// </summary>
    public static Matrix4x4 RotateView(Matrix4x4 view, float degrees) => view * Matrix4x4.Rotate(Quaternion.AngleAxis(degrees, Vector3.right)).transpose;
    private static bool OwnSky(UnityEngine.Rendering.HighDefinition.BuiltinSkyParameters p)
    {
        // Only draws whose HDRI cubemap is the ring sky texture are claimed; any other sky, a null
        // cubemap, or an inactive or non-ring world leaves the draw alone.
        if (PuckWorld.Active && PuckWorld.RingMode && p.skySettings is UnityEngine.Rendering.HighDefinition.HDRISky hdri && hdri.hdriSky.value != null)
            return hdri.hdriSky.value == TyaurAtmosphere.RingSkyTexture;
        return false;
    }
    public static void BeginPreview()
    {
        // Discovery runs first so OwnSky can see an active ring world once the patch is live.
        PuckWorld.Discover(true); preview = new HarmonyLib.Harmony("melmetec.tyaur.sky.preview"); preview.CreateClassProcessor(typeof(TyaurSkySpin)).Patch();
    }
    /// <summary>
    /// With no preview running, preview is null and only the angle and world state are cleared.
    /// </summary>
    public static void EndPreview() { preview?.UnpatchSelf(); preview = null; PreviewDegrees = null; PuckWorld.Clear(); }

    /// <summary>
    /// Passed from Prefix to Finalizer as Harmony's __state; changed stays false when nothing was
    /// rotated, so Finalizer writes nothing back.
    /// </summary>
    public struct DrawState { public bool changed; public Matrix4x4 original; }
    public static void Prefix(UnityEngine.Rendering.HighDefinition.BuiltinSkyParameters __0, bool __1, out DrawState __state)
    {
        __state = default;
        // A true second argument skips the rotation; Verify treats that case as the ambient
        // cubemap, which must stay static.
        if (__1 || !OwnSky(__0)) return;
        __state.changed = true;
        __state.original = __0.pixelCoordToViewDirMatrix;
        // The matrix lives on the shared parameters object, so the original is saved before it is
        // overwritten and must be put back after the draw.
        __0.pixelCoordToViewDirMatrix = RotateView(__state.original, PreviewDegrees ?? TyaurRingBraking.SkyAngle());
    }
    /// <summary>
    /// Runs even when RenderSky throws, so the matrix is restored on every path; returning the
    /// incoming exception rethrows it, and null means the call succeeded.
    /// </summary>
    public static System.Exception Finalizer(UnityEngine.Rendering.HighDefinition.BuiltinSkyParameters __0, DrawState __state, System.Exception __exception)
    {
        if (__state.changed) __0.pixelCoordToViewDirMatrix = __state.original;
        return __exception;
    }
    /// <summary>
    /// Throws InvalidOperationException on the first failure and logs one success line otherwise;
    /// it needs the ring world and its sky texture.
    /// </summary>
    public static void Verify()
    {
        PuckWorld.Discover(true);
        if (!PuckWorld.RingMode) throw new System.InvalidOperationException("Ring sky fixture requires Tyaur");
        // Overwriting the third row makes the matrix non-orthogonal, so the check cannot pass
        // merely because a transpose equals an inverse.
        Matrix4x4 view = Matrix4x4.Rotate(Quaternion.Euler(17, 31, 9)); view.m20 = 0.37f; view.m21 = -0.62f; view.m22 = 1.7f;
        foreach (float phase in new[] { 0f, 90f, 180f, 270f })
        {
            Matrix4x4 rotated = RotateView(view, phase);
            foreach (var ray in new[] { new Vector4(0, 0, 1, 1), new Vector4(.3f, .8f, 1, 1), new Vector4(-1, .2f, 1, 1) })
            {
                // Applying each transposed matrix to a column vector reproduces the renderer's
                // row-vector use; after must equal before rotated by phase within 1e-4.
                Vector4 before = view.transpose * ray, after = rotated.transpose * ray;
                Vector3 expected = Quaternion.AngleAxis(phase, Vector3.right) * new Vector3(before.x, before.y, before.z);
                if (Vector3.Distance(new Vector3(after.x, after.y, after.z), expected) > 1e-4f) throw new System.InvalidOperationException("Sky row-vector rotation wrong");
            }
        }
        Texture ringTexture = TyaurAtmosphere.RingSkyTexture;
        if (ringTexture == null) throw new System.InvalidOperationException("Actual ring cubemap missing");
        // A temporary HDRISky holding the real ring cubemap lets Prefix and Finalizer be called
        // directly without rendering; the outer finally destroys it.
        var sky = ScriptableObject.CreateInstance<UnityEngine.Rendering.HighDefinition.HDRISky>();
        sky.hdriSky.Override(ringTexture);
        try
        {
            var parameters = new UnityEngine.Rendering.HighDefinition.BuiltinSkyParameters { skySettings = sky, pixelCoordToViewDirMatrix = view };
            Prefix(parameters, false, out var state);
            if (!state.changed) throw new System.InvalidOperationException("Ring sky draw not intercepted");
            Finalizer(parameters, state, null);
            if (parameters.pixelCoordToViewDirMatrix != view) throw new System.InvalidOperationException("Shared render matrix not restored");
            Prefix(parameters, true, out state);
            if (state.changed || parameters.pixelCoordToViewDirMatrix != view) throw new System.InvalidOperationException("Ambient cubemap should remain static");
            // With no cubemap, OwnSky returns false, so the draw must not be claimed.
            sky.hdriSky.Override(null);
            Prefix(parameters, false, out state);
            if (state.changed) throw new System.InvalidOperationException("Unrelated sky changed");
            var renderer = typeof(UnityEngine.Rendering.HighDefinition.HDRISky).Assembly.GetType("UnityEngine.Rendering.HighDefinition.HDRISkyRenderer");
            // A separate Harmony id means UnpatchSelf removes only this check's patch.
            var harmony = new HarmonyLib.Harmony("melmetec.tyaur.sky.fixture");
            try
            {
                harmony.CreateClassProcessor(typeof(TyaurSkySpin)).Patch();
                // GetPatchInfo returns null for an unpatched method, so a non-null result shows
                // the class processor found RenderSky.
                if (HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(renderer, "RenderSky", null, null)) is null) throw new System.InvalidOperationException("HDRI renderer patch not installed");
            }
            finally { harmony.UnpatchSelf(); }
            UnityEngine.Debug.Log("TYAUR_SKY_AXIS_OK X-axis row-vector mapping at four phases; draw restore/cubemap/unrelated-sky isolation; HDRI Harmony hook installed");
        }
        finally { UnityEngine.Object.DestroyImmediate(sky); }
    }
}
public static class TyaurSafety
{
    /// <summary>
    /// The ring's axis runs along world X. A point is outside when it lies more than 31 units along
    /// the axis from the centre or more than 84 units from the axis. For example, centre + (35,
    /// -75, 0) is outside by axial distance, while centre + (0, -75, 0), at radius 75, is inside.
    /// </summary>
    public static bool BeyondBand(Vector3 p)
    {
        Vector3 d = p - PuckWorld.Centre;
        return Mathf.Abs(d.x) > 31 || new Vector2(d.y, d.z).magnitude > 84;
    }
    public static void Tick()
    {
        if (!PuckWorld.Active || !PuckWorld.RingMode) return;
        var p = GameNetworkManager.Instance?.localPlayerController;
        // Only the owning, living, controlled local player who is outdoors and outside the ship is
        // tested.
        if (p == null || !p.IsOwner || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory || PuckWorld.InShip(p)) return;
        if (BeyondBand(p.transform.position)) p.KillPlayer(Vector3.zero, false, CauseOfDeath.Gravity, 0);
    }
}
public static class TyaurVerification
{
    /// <summary>
    /// Every failure message starts with TYAUR_FIXTURE_FAILED, followed by the specific reason.
    /// </summary>
    static void Check(bool ok, string why) { if (!ok) throw new System.InvalidOperationException("TYAUR_FIXTURE_FAILED " + why); }

    /// <summary>
    /// Requires the Tyaur scene and its terrain MeshCollider; surface checks raycast that collider
    /// directly, up to 90 units. The player object and world state are cleared in the final finally
    /// even when a check throws.
    /// </summary>
    public static void Run(MeshCollider terrain)
    {
        PuckWorld.Clear();
        PuckWorld.Discover(true);
        Check(PuckWorld.Active && PuckWorld.RingMode, "ring marker discovery");
        Vector3 centre = PuckWorld.Centre;

        var playerObject = new GameObject("Tyaur fixture player") { layer = 3 };
        var player = playerObject.AddComponent<PlayerControllerB>();
        // The player component is disabled so its own update never moves the body; only the motor
        // does.
        player.enabled = false;
        var controller = playerObject.GetComponent<CharacterController>();
        if (controller == null) controller = playerObject.AddComponent<CharacterController>();
        controller.center = new Vector3(0, 1.28f, 0);
        controller.height = 2.5f;
        controller.radius = .5f;
        controller.stepOffset = .3f;
        player.thisController = controller;
        player.thisPlayerBody = playerObject.transform;
        player.isPlayerControlled = true;
        player.fallValue = -7f;
        try
        {
            // One motor serves every phase; each Move is preceded by Prepare and followed by
            // Physics.SyncTransforms so later raycasts see the new position.
            var motor = PuckWorld.Get(player);
            // The lower inside surface is the only native floor/wall. Drive both
            // senses by dot product, never by local coordinate sign.
            foreach (int direction in new[] { -1, 1 })
            {
                Vector3 bottom = centre + Vector3.right * 8;
                Check(terrain.Raycast(new Ray(bottom, Vector3.down), out var bottomHit, 90), "bottom ground");
                playerObject.transform.position = bottomHit.point + Vector3.up * .03f;
                playerObject.transform.rotation = Quaternion.identity;
                Physics.SyncTransforms();
                // worstAngle starts at 180 because at the bottom the surface up is world up,
                // opposite Vector3.down; reaching the top of the drum drives it toward 0.
                float worstAngle = 180, minRadius = 100, maxRadius = 0;
                for (int step = 0; step < 3600; step++)
                {
                    player.fallValue = -7f;
                    motor.Prepare();
                    // Crossing the X axis with the surface up gives the tangent around the drum;
                    // direction chooses which way round.
                    Vector3 tangent = (Vector3.Cross(Vector3.right, motor.Up)).normalized * direction;
                    // The 0.14 push along -Up keeps the controller pressed onto the curved floor.
                    motor.Move(tangent * .1f - motor.Up * .14f);
                    Physics.SyncTransforms();
                    Vector3 offset = playerObject.transform.position - centre;
                    float radial = new Vector2(offset.y, offset.z).magnitude;
                    minRadius = Mathf.Min(minRadius, radial);
                    maxRadius = Mathf.Max(maxRadius, radial);
                    worstAngle = Mathf.Min(worstAngle, Vector3.Angle(motor.Up, Vector3.down));
                    // The ray starts on the drum axis at the player's X and runs along -Up, so it
                    // meets the floor under the player; a hit within 0.4 shows the player is still
                    // on that inner surface.
                    Vector3 sourceAxis = new(playerObject.transform.position.x, centre.y, centre.z);
                    bool sameSurface = terrain.Raycast(new Ray(sourceAxis, -motor.Up), out var sourceHit, 90)
                        && Vector3.Distance(playerObject.transform.position, sourceHit.point) < .4f;
                    Check(sameSurface, "lost authored inner surface r=" + radial + " pos=" + playerObject.transform.position + " blocker=" + (motor.LastBlocking != null ? motor.LastBlocking.name : "none"));
                    // A dot above 0.999 allows less than about 2.6 degrees between the body's up
                    // and the motor's up.
                    Check(Vector3.Dot(playerObject.transform.up, motor.Up) > .999f, "frame alignment");
                    // Below 2 degrees the surface up points almost straight down, so the player
                    // has reached the top of the drum.
                    if (worstAngle < 2) break;
                }
                Check(worstAngle < 2, "opposite side unreachable sign=" + direction + " angle=" + worstAngle + " pos=" + playerObject.transform.position + " blocker=" + (motor.LastBlocking != null ? motor.LastBlocking.name : "none"));
                Debug.Log("TYAUR_WALK_OK direction=" + direction + " radius=" + minRadius + ".." + maxRadius + " opposite=" + worstAngle);

                // Prove that the continuous drum leads the player to a facility
                // door, not merely the solitary local teleport ray. The off-axis
                // direction is deliberately generic, and stopping within the
                // native exit trigger range is the transition contract.
                var entrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .Single(d => d.isEntranceToBuilding && d.entranceId == 0 && d.gameObject.scene.name == "7Tyaur");
                // Compare approach quality without the terrain's tiny local bumps.
                const float approachAngle = 0.14f;
                // 0.14 radians is about 8 degrees, tilting the ray from world up toward forward by
                // direction.
                Vector3 axialApproach =
                    Vector3.up * Mathf.Cos(approachAngle) + Vector3.forward * direction * Mathf.Sin(approachAngle);
                // The three goals are walked in order, each from where the last stopped: a surface
                // point at x+8, a surface point at the door's X, then the door itself.
                var starts = new Vector3[3];
                for (int i = 0; i < 2; i++)
                {
                    float x = i == 0 ? centre.x + 8f : entrance.entrancePoint.position.x;
                    Vector3 origin = new(x, centre.y, centre.z);
                    Check(terrain.Raycast(new Ray(origin, axialApproach), out var entranceSurface, 90f), "facility approach ground");
                    // Pulling back 0.03 toward the axis puts the goal just above the ground.
                    starts[i] = entranceSurface.point - axialApproach * .03f;
                }
                starts[2] = entrance.entrancePoint.position;

                foreach (var start in starts)
                {
                    bool stopped = false;
                    for (int step = 0; step < 700; step++)
                    {
                        if (Vector3.Distance(playerObject.transform.position, start) < .55f) { stopped = true; break; }
                        player.fallValue = -7f;
                        motor.Prepare();
                        // The direction to the goal is flattened onto the current surface plane so
                        // the step runs along the floor.
                        Vector3 tangent = Vector3.ProjectOnPlane(start - playerObject.transform.position, motor.Up).normalized;
                        motor.Move(tangent * .08f - motor.Up * .14f);
                        Physics.SyncTransforms();
                    }
                    Check(stopped, "facility approach blocked sign=" + direction + " goal=" + start + " pos=" + playerObject.transform.position + " blocker=" + (motor.LastBlocking != null ? motor.LastBlocking.name : "none"));
                }
                Debug.Log("TYAUR_FACILITY_APPROACH_OK direction=" + direction);
            }

            // An ordinary leap in every cardinal wall direction must move only
            // along that plane's own normal, land on its lower inner surface,
            // and travel through drop + scrap items without per-item tuning.
            foreach (var outward in new[] { Vector3.down, Vector3.forward, Vector3.up, Vector3.back })
            {
                // Each outward direction selects one quarter of the drum: down the floor, up the
                // ceiling, forward and back the side walls.
                Vector3 ring = centre + Vector3.right * 8;
                Check(terrain.Raycast(new Ray(ring, outward), out var side, 90), "quarter ground");
                Vector3 inward = -outward;
                playerObject.transform.position = side.point + inward * .03f;
                playerObject.transform.rotation = PuckWorld.SurfaceFrame(inward, Vector3.right);
                player.fallValue = -7f;
                Physics.SyncTransforms();
                motor.Prepare();
                // With rise starting at 13 and falling 0.76 per step, the move stays positive for
                // 18 steps (13 down to 0.08). An unobstructed peak is therefore 0.02 × 117.72 ≈
                // 2.35 units, inside the accepted 1.5 to 3 range.
                float rise = 13f, maxAway = 0;
                bool grounded = false;
                for (int step = 0; step < 160; step++)
                {
                    player.fallValue = rise;
                    motor.Prepare();
                    motor.Move(motor.Up * rise * .02f);
                    Physics.SyncTransforms();
                    maxAway = Mathf.Max(maxAway, Vector3.Dot(playerObject.transform.position - side.point, inward));
                    // Landing counts only after rise turns negative, so contact at launch does not
                    // end the loop.
                    rise -= .76f;
                    if (rise < 0 && motor.Grounded) { grounded = true; break; }
                }
                Check(grounded && maxAway > 1.5f && maxAway < 3f, "jump quarter=" + outward + " peak=" + maxAway);

                var scrapObject = new GameObject("Tyaur fixture scrap");
                var item = ScriptableObject.CreateInstance<Item>();
                try
                {
                    // The scrap starts 4 units inward from the same quarter, so it must settle
                    // radially onto that wall rather than fall along world down.
                    scrapObject.transform.position = side.point + inward * 4f;
                    var prop = scrapObject.AddComponent<PhysicsProp>();
                    prop.enabled = false;
                    item.verticalOffset = .1f;
                    prop.itemProperties = item;
                    prop.startFallingPosition = scrapObject.transform.position;
                    prop.fallTime = 0;
                    prop.hasHitGround = true;
                    var managed = scrapObject.AddComponent<PuckScrap>();
                    managed.Item = prop;
                    // 120 ticks of 0.02 cover 2.4 seconds; the item must report reachedFloorTarget
                    // and rest within 0.15 of a point 0.125 inward from the surface.
                    for (int i = 0; i < 120; i++) managed.Tick(.02f);
                    Check(prop.reachedFloorTarget
                        && Vector3.Distance(scrapObject.transform.position, side.point + inward * .125f) < .15f,
                        "radial scrap quarter=" + outward);
                }
                finally { UnityEngine.Object.DestroyImmediate(scrapObject); UnityEngine.Object.DestroyImmediate(item); }
                Debug.Log("TYAUR_JUMP_SCRAP_OK outward=" + outward + " jump=" + maxAway);
            }

            // Both native door directions return through their real radial criteria.
            foreach (var entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(d => d.isEntranceToBuilding && d.gameObject.scene.name == "7Tyaur"))
            {
                Vector3 up = PuckWorld.UpAt(entrance.entrancePoint.position);
                playerObject.transform.position = entrance.entrancePoint.position + up * .2f;
                playerObject.transform.rotation = PuckWorld.SurfaceFrame(up, Vector3.right);
                player.fallValue = -7f;
                // Up to 25 steps of 0.07 allow 1.75 units of descent, enough to cover the 0.2
                // lift; the loop stops at the first grounded step.
                for (int i = 0; i < 25; i++) { Physics.SyncTransforms(); motor.Prepare(); motor.Move(-motor.Up * .07f); if (motor.Grounded) break; }
                Check(motor.Grounded && Vector3.Distance(playerObject.transform.position, entrance.entrancePoint.position) < 1.5f, "door return id=" + entrance.entranceId);
            }

            // Interior/native state must fully restore the normal controller.
            player.isInsideFactory = true;
            // Setting isInsideFactory must switch radial motion off at the next Prepare and leave
            // the CharacterController enabled; clearing it must switch radial motion back on.
            motor.Prepare();
            Check(!motor.Radial && controller.enabled, "native interior restore");
            player.isInsideFactory = false;
            motor.Prepare();
            Check(motor.Radial, "exterior return");
            // x+35 passes the 31 axial limit, while radius 75 alone stays within 84, so both
            // outcomes of the band test are exercised.
            Check(TyaurSafety.BeyondBand(centre + Vector3.right * 35 + Vector3.down * 75) && !TyaurSafety.BeyondBand(centre + Vector3.down * 75), "void boundary");
            Debug.Log("TYAUR_FIXTURE_OK inner-cylinder player/scrap/doors/regions; live game and multiplayer pending");
        }
        finally { UnityEngine.Object.DestroyImmediate(playerObject); PuckWorld.Clear(); }
    }
}
