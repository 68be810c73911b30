/*
 * Raises a condensate surface and its floating ice chunks in the Pluto scene over the afternoon,
 * and makes a local player who stands on that surface sink as in quicksand. Start finds the
 * geometry once and records each chunk's resting height. LateUpdate then reads the game clock
 * every frame, stops the hour from moving backwards, and drives the sky, the snowfall, the noon
 * warning, SetHeight and UpdateHazard in that order. SetHeight lifts the player along with any
 * surface or chunk they stand on before it moves the geometry, then resizes a carving navigation
 * obstacle. Hazard state is shared with the jump and sinking patches through static fields, and
 * ClearHazard undoes each change that UpdateHazard made.
 */
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace QuavaRia;

/// <summary>
/// An execution order of 10000 runs LateUpdate after scripts with a lower order in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class CondensationController : MonoBehaviour
{
    /// <summary>
    /// Current surface height in local space. It starts at the floor, so the first SetHeight call
    /// sees a zero delta.
    /// </summary>
    private float surfaceHeight = CondensationMath.Floor;
    private Transform mechanic, surface;
    private Transform[] chunks;
    private Collider[] chunkColliders;
    /// <summary>
    /// Each chunk's local y from Start. A chunk never goes below this height, so it stays on the
    /// terrain until the surface rises past it.
    /// </summary>
    private float[] restingHeights;
    private Rigidbody[] chunkBodies;
    private Vector3[] chunkAnchors;
    private Renderer surfaceRenderer;
    private Collider surfaceCollider;
    private Rigidbody surfaceBody;
    private PlayerControllerB affected;
    private bool warned, alarmPlayed, wasActive, initialized, completed;
    /// <summary>
    /// Highest clock hour seen in this cycle. It starts at StartHour minus 6, which is 6, the value
    /// ClockHour returns for zero elapsed time. escapeUntil is the Time.time before which sinking
    /// is held off after an escape jump.
    /// </summary>
    private float highestHour = CondensationMath.StartHour - 6f, escapeUntil;
    /// <summary>
    /// Factor that UpdateHazard multiplies into hinderedMultiplier and that ClearHazard divides
    /// back out.
    /// </summary>
    private const float Hindrance = 2.0f;
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> Jumping = AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");
    /// <summary>
    /// Shared with the Harmony patches: the player who is sinking now, whether this controller is
    /// holding them up, and the controller that owns that state.
    /// </summary>
    internal static PlayerControllerB HazardPlayer;
    internal static bool HazardSupported;
    internal static CondensationController ActiveHazard;
    private float previousSinkingSpeed;
    private ParticleSystem snow;
    private bool surfaceVisible;
    private bool heightApplied;
    private Fog haze;
    private NavMeshObstacle snowNavigation;
    private Bounds exteriorBounds;
    private float navigationBottom;
    /// <summary>
    /// NaN means no obstacle is published. Mathf.Approximately never matches NaN, so the next
    /// visible update always rebuilds the box.
    /// </summary>
    private float navigationHeight = float.NaN;

    void Start()
    {
        mechanic = transform.Find("Pluto condensation");
        surface = mechanic != null ? mechanic.Find("Condensate surface") : null;
        Transform group = mechanic != null ? mechanic.Find("Floating ice chunks") : null;
        // At least seven chunks are required. Without them the component disables itself, and
        // initialized stays false, so LateUpdate does nothing.
        if (surface == null || group == null || group.childCount < 7)
        {
            PlutoCondensationPlugin.Log.LogError("Condensation geometry missing; install matching bundles and DLL.");
            enabled = false;
            return;
        }
        chunks = Enumerable.Range(0, group.childCount).Select(i => group.GetChild(i)).ToArray();
        chunkColliders = chunks.Select(c => c.GetComponent<Collider>()).ToArray();
        // Resting heights are taken in local space because SetHeight also places chunks through
        // localPosition.
        restingHeights = chunks.Select(c => c.localPosition.y).ToArray();
        chunkBodies = chunks.Select(c => c.GetComponent<Rigidbody>()).ToArray();
        chunkAnchors = chunks.Select(c => c.position).ToArray();
        surfaceRenderer = surface.GetComponent<Renderer>();
        surfaceCollider = surface.GetComponent<Collider>();
        surfaceBody = surface.GetComponent<Rigidbody>();
        snow = transform.Find("Pluto snowfall")?.GetComponent<ParticleSystem>();
        Volume vs = GetComponentInChildren<Volume>();
        if (vs != null) vs.profile.TryGet(out haze);
        Collider exterior = transform.Find("Hilly ice field and central chasm")?.GetComponent<Collider>();
        // Without the exterior collider, the area falls back to a 1500 by 150 by 1500 box centred
        // on the surface.
        exteriorBounds = exterior != null ? exterior.bounds : new Bounds(surface.position, new Vector3(1500, 150, 1500));
        // The navigation box bottom is at least 3 below the exterior and never above -36.5, which
        // is 3 below the -33.5 floor.
        navigationBottom = Mathf.Min(exteriorBounds.min.y - 3, -36.5f);
        GameObject block = new("Rising snow navigation exclusion");
        block.transform.SetParent(transform, false);
        block.transform.rotation = Quaternion.identity;
        snowNavigation = block.AddComponent<NavMeshObstacle>();
        snowNavigation.enabled = false;
        snowNavigation.shape = NavMeshObstacleShape.Box;
        // With carving on and carveOnlyStationary off, the obstacle re-carves while it grows;
        // moves shorter than 0.1 do not trigger a re-carve.
        snowNavigation.carving = true;
        snowNavigation.carveOnlyStationary = false;
        snowNavigation.carvingMoveThreshold = 0.1f;
        PlutoSky.Initialize(gameObject);
        initialized = true;
        // Puts the geometry at the floor, hidden, before the first frame. heightApplied is still
        // false, so this call is not skipped.
        SetHeight(CondensationMath.Floor, false, null);
        PlutoCondensationPlugin.Log.LogInfo($"Attached condensation controller to 134340-Pluto; {chunks.Length} terrain-resting ice chunks found.");
    }

    void LateUpdate()
    {
        if (!initialized) return;
        StartOfRound round = StartOfRound.Instance;
        TimeOfDay time = TimeOfDay.Instance;
        // The controller is active only in the Pluto scene, after landing, while the ship is not
        // leaving and the clock is running.
        bool active = round != null && gameObject.scene.name == "134340Pluto" && !round.inShipPhase && !round.shipIsLeaving && time != null && time.totalTime > 0;
        if (!active)
        {
            ClearHazard();
            SetSnow(6, Vector3.zero, false);
            // Begin a later time cycle at zero rather than retaining yesterday's terminal ice state.
            if (wasActive) { warned = false; alarmPlayed = false; completed = false; highestHour = CondensationMath.StartHour - 6f; SetHeight(CondensationMath.Floor, false, null); }
            wasActive = false;
            return;
        }
        wasActive = true;
        // Example: with numberOfHours at 18, a normalized time of 0.5 gives 6 + 0.5 × 18 = 15,
        // which is 3 PM.
        float hour = CondensationMath.ClockHour(time.currentDayTime / time.totalTime, time.numberOfHours);
        // The hour never drops within a cycle, so the surface cannot sink back if the clock value
        // dips.
        highestHour = Mathf.Max(highestHour, hour); hour = highestHour;
        bool rising = hour >= CondensationMath.StartHour;
        PlayerControllerB player = round.localPlayerController;
        // Foggy weather shortens the fog's mean free path from 1050 to 45.
        if (haze != null) haze.meanFreePath.value = round.currentLevel.currentWeather == LevelWeatherType.Foggy ? 45 : 1050;
        PlutoSky.SetState(hour, round.currentLevel.currentWeather == LevelWeatherType.Eclipsed);
        SetSnow(hour, player != null ? player.transform.position : Vector3.zero, player != null && !player.isInsideFactory && !player.isInHangarShipRoom && !player.isPlayerDead);
        // The horn plays once per cycle. The tip is retried every frame until CanTipDisplay,
        // called through reflection with the key PlutoCondensation, allows it.
        if (rising && !warned && HUDManager.Instance != null)
        {
            HUDManager hud = HUDManager.Instance;
            if (!alarmPlayed && hud.UIAudio != null && hud.shipAlarmHornSFX != null) { hud.UIAudio.PlayOneShot(hud.shipAlarmHornSFX, 0.8f); alarmPlayed = true; }
            var display = AccessTools.Method(typeof(HUDManager), "CanTipDisplay");
            bool canDisplay = (bool)display.Invoke(hud, new object[] { true, false, "PlutoCondensation" });
            if (canDisplay)
            {
                hud.DisplayTip("ATMOSPHERE CONDENSATING", "Beware the chasm!", true, false, "LC_Tip1");
                warned = true;
                PlutoCondensationPlugin.Log.LogInfo("Noon atmosphere warning delivered to this client.");
            }
        }
        // Before noon the hazard is cleared and the flags reset, so the next crossing of StartHour
        // rearms the horn and the warning.
        if (!rising) { ClearHazard(); warned = false; alarmPlayed = false; completed = false; }
        // Example: at 17:00 progress is (17 - 12) / 10 = 0.5, so the target is -33.5 + 29 × 0.5 =
        // -19.
        float target = CondensationMath.Surface(hour);
        SetHeight(target, rising, player);
        if (hour >= CondensationMath.EndHour && !completed) { completed = true; PlutoCondensationPlugin.Log.LogInfo("10 PM: condensate at rim height; ice field fully raised."); }
        UpdateHazard(player, rising);
    }

    /// <summary>
    /// Only the owning, living, controlled player who is outdoors, has an enabled
    /// CharacterController, and is not on a ladder, in the elevator, in the ship room, or in a
    /// special or enemy animation can sink or be carried.
    /// </summary>
    private bool Eligible(PlayerControllerB player)
        => player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead && !player.isInsideFactory && !player.isInElevator && !player.isInHangarShipRoom && !player.isClimbingLadder && !player.inSpecialInteractAnimation && player.inAnimationWithEnemy == null && player.thisController != null && player.thisController.enabled;
    private bool OnChunk(PlayerControllerB player)
    {
        if (!Eligible(player)) return false;
        Vector3 feet = player.thisController.bounds.min, position = player.transform.position;
        for (int i = 0; i < chunkColliders.Length; i++)
        {
            Collider c = chunkColliders[i]; Bounds b = c.bounds;
            if (position.x < b.min.x || position.x > b.max.x || position.z < b.min.z || position.z > b.max.z) continue;
            // The feet must be within the tolerance (at least 0.45) of the chunk top. A downward
            // ray of length 1.1, cast from 0.6 above the feet, must also hit this chunk's own
            // collider, so overlapping bounds alone do not count.
            if (Mathf.Abs(feet.y - b.max.y) <= Mathf.Max(0.45f, player.thisController.skinWidth + 0.2f) && c.Raycast(new Ray(new Vector3(position.x, feet.y + 0.6f, position.z), Vector3.down), out _, 1.1f)) return true;
        }
        return false;
    }

    private void SetHeight(float height, bool visible, PlayerControllerB player)
    {
        float delta = height - surfaceHeight;
        // After the first call, this skips all work when the height and visibility are unchanged.
        if (heightApplied && Mathf.Abs(delta) < 1e-5f && surfaceVisible == visible && surfaceRenderer.enabled == visible)
            return;
        heightApplied = true;
        surfaceVisible = visible;
        bool onSurface = false;
        // A player standing on the surface is lifted by the full height change. The check uses the
        // old surfaceHeight because it is only updated further down.
        if (surfaceCollider.enabled && Eligible(player))
        {
            Vector3 feet = player.thisController.bounds.min;
            onSurface = TouchesSurface(feet, player.thisController.skinWidth) && Mathf.Abs(feet.y - surfaceHeight) < 0.6f;
        }
        float lift = onSurface ? delta : 0;
        // On a chunk, the lift is the largest rise of any chunk under the player. Example: a
        // height of -20 moves a chunk to max(rest, -20 + 0.2 - 0.6 = -20.4), so the lift is that
        // value minus its current local y.
        if (OnChunk(player))
        {
            for (int i = 0; i < chunks.Length; i++)
            {
                Bounds b = chunkColliders[i].bounds; Vector3 p = player.transform.position;
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
                if (Mathf.Abs(player.thisController.bounds.min.y - b.max.y) < 0.45f)
                    lift = Mathf.Max(lift, Mathf.Max(restingHeights[i], height + CondensationMath.PlatformFreeboard - 0.6f) - chunks[i].localPosition.y);
            }
        }
        // The player is moved before the geometry, so their feet end up above the new surface and
        // not inside it.
        if (lift > 1e-5f) player.thisController.Move(Vector3.up * lift);

        surfaceHeight = height;
        // The surface sits 0.1 below the nominal height, at a fixed local x of 85.
        surface.localPosition = new Vector3(85, height - 0.1f, 0);
        surfaceRenderer.enabled = visible; surfaceCollider.enabled = visible;
        // Rigidbody positions are set to match the moved transforms, so the physics pose agrees
        // with them.
        if (surfaceBody != null)
            surfaceBody.position = surface.position;
        for (int i = 0; i < chunks.Length; i++)
        {
            Transform chunk = chunks[i];
            Vector3 p = chunk.localPosition;
            // Once the surface rises past a chunk's resting height, the chunk sits 0.4 below the
            // surface height (0.2 freeboard minus 0.6).
            p.y = Mathf.Max(restingHeights[i], height + CondensationMath.PlatformFreeboard - 0.6f);
            chunk.localPosition = p;
            Rigidbody body = chunkBodies[i];
            if (body != null) body.position = chunk.position;
        }
        UpdateSnowNavigation(height, visible);
        // Pushes the moved transforms into physics, so the raycasts later in this frame, in
        // UpdateHazard, see the new positions.
        Physics.SyncTransforms();
    }

    // Publish a fixed allowance above the current surface, with bounded redistribution events.
    // This preserves pathfinding data under the snow; the carver prevents that obsolete data from
    // producing impossible waypoints or traversal links on new terrain.
    private void UpdateSnowNavigation(float height, bool visible)
    {
        if (snowNavigation == null) return;
        if (!visible) { snowNavigation.enabled = false; navigationHeight = float.NaN; return; }
        const float step = 0.5f;
        // Example: a height of -19.3 rounds up to -19.0 in half-unit steps, giving a top of
        // -18.65. The box changes only when the height crosses a step.
        float top = Mathf.Ceil(height / step) * step + 0.35f;
        if (!snowNavigation.enabled || !Mathf.Approximately(top, navigationHeight))
        {
            // The box spans from navigationBottom to top and reaches 4 units past the exterior on
            // each side.
            snowNavigation.transform.position = new Vector3(exteriorBounds.center.x, (top + navigationBottom) * 0.5f, exteriorBounds.center.z);
            snowNavigation.size = new Vector3(exteriorBounds.size.x + 8, top - navigationBottom, exteriorBounds.size.z + 8);
            navigationHeight = top; snowNavigation.enabled = true;
        }
    }

    private void SetSnow(float hour, Vector3 position, bool outside)
    {
        if (snow == null) return;
        snow.transform.position = position + Vector3.up * 18;
        var e = snow.emission;
        // Example: at 17:00 a progress of 0.5 gives 240 + 60 = 300 particles per second. Before
        // noon the rate is 24, with smaller flakes and less noise.
        e.rateOverTime = hour < CondensationMath.StartHour ? 24 : 240 + 120 * CondensationMath.Progress(hour);
        var m = snow.main; m.startSize = new ParticleSystem.MinMaxCurve(hour < CondensationMath.StartHour ? 0.035f : 0.08f, hour < CondensationMath.StartHour ? 0.09f : 0.2f);
        var n = snow.noise; n.strength = hour < CondensationMath.StartHour ? 0.3f : 0.85f;
        // Snow plays only while the player is outside. Stopping it also clears the particles
        // already present.
        if (outside) { if (!snow.isPlaying) snow.Play(); }
        else if (snow.isPlaying) snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    /// <summary>
    /// True when the feet are inside the surface's horizontal bounds and either below its top, or
    /// within the tolerance above it with a downward ray whose first hit is the surface collider.
    /// </summary>
    internal bool TouchesSurface(Vector3 feet, float skinWidth)
    {
        if (!surfaceCollider.enabled) return false;
        Bounds b = surfaceCollider.bounds;
        if (feet.x < b.min.x || feet.x > b.max.x || feet.z < b.min.z || feet.z > b.max.z) return false;
        float tolerance = Mathf.Max(0.45f, skinWidth + 0.2f);
        if (feet.y > b.max.y + tolerance) return false;
        if (feet.y < b.max.y) return true;
        return Physics.Raycast(new Ray(feet + Vector3.up * 0.6f, Vector3.down), out RaycastHit h, 0.6f + tolerance, -1, QueryTriggerInteraction.Ignore)
            && h.collider == surfaceCollider;
    }

    private void UpdateHazard(PlayerControllerB player, bool active)
    {
        bool sinking = false;
        // No sinking happens during the escape window, while jumping or falling from a jump, or
        // while standing on a chunk.
        if (active && Time.time >= escapeUntil && Eligible(player) && !Jumping(player) && !player.isFallingFromJump && !OnChunk(player))
            sinking = TouchesSurface(player.thisController.bounds.min, player.thisController.skinWidth);
        if (!sinking) { ClearHazard(); return; }
        // A new player is registered once. The counters are incremented and the old sinking speed
        // is saved, so ClearHazard can undo exactly these changes.
        if (affected != player)
        {
            ClearHazard();
            affected = player; HazardPlayer = player; ActiveHazard = this; previousSinkingSpeed = player.sinkingSpeedMultiplier;
            player.sourcesCausingSinking++; player.isMovementHindered++; player.hinderedMultiplier *= Hindrance;
        }
        HazardSupported = true;
        // Set again every frame while sinking. ClearHazard looks for this 0.12 value before it
        // restores the saved speed.
        player.sinkingSpeedMultiplier = 0.12f;
        player.statusEffectAudioIndex = 0;
    }
    /// <summary>
    /// Called by the jump prefix. Only the player this controller is sinking may escape, and the
    /// hazard is released before the jump runs.
    /// </summary>
    internal bool PrepareEscapeJump(PlayerControllerB player)
    {
        if (affected != player || !Eligible(player)) return false;
        ClearHazard();
        return true;
    }
    internal void FinishEscapeJump(PlayerControllerB player, bool released)
    {
        if (!released) return;
        // If the jump started, sinking is held off for 0.75 seconds and sinkingValue is reset.
        // Otherwise the hazard is applied again at once.
        if (Jumping(player)) { escapeUntil = Time.time + 0.75f; player.sinkingValue = 0; }
        else UpdateHazard(player, true);
    }
    private void ClearHazard()
    {
        if (affected != null)
        {
            // The counters are floored at zero and the multiplier at one, which keeps them in
            // range on repeated clears.
            affected.sourcesCausingSinking = Mathf.Max(0, affected.sourcesCausingSinking - 1);
            affected.isMovementHindered = Mathf.Max(0, affected.isMovementHindered - 1);
            affected.hinderedMultiplier = Mathf.Max(1, affected.hinderedMultiplier / Hindrance);
            // The saved speed is restored only while the value is still the 0.12 set by
            // UpdateHazard.
            if (Mathf.Approximately(affected.sinkingSpeedMultiplier, 0.12f)) affected.sinkingSpeedMultiplier = previousSinkingSpeed;
        }
        // The static state is cleared only when it names the player this controller affected.
        if (HazardPlayer == affected) { HazardPlayer = null; ActiveHazard = null; }
        HazardSupported = false;
        affected = null;
    }
    /// <summary>
    /// Disabling removes the hazard and turns off the carve. Destroying also calls PlutoSky.Clear
    /// for this object.
    /// </summary>
    void OnDisable() { ClearHazard(); if (snowNavigation != null) snowNavigation.enabled = false; }
    void OnDestroy() { PlutoSky.Clear(gameObject); ClearHazard(); }
}
