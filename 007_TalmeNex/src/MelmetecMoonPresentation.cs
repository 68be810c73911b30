/*
 * While PuckWorld is active, MoonPresentation hides interior geometry, indoor enemies and
 * in-factory items from any game camera whose viewer is outside the factory. It does this by
 * setting forceRenderingOff, recording each renderer's prior value, and undoing the change at both
 * the start and end of every camera render. Tick also builds and updates an exterior lighting gate
 * and drives MoonShipPlacement. MoonShipPlacement shifts the ship assembly once by a marker's
 * offset. Clear resets both classes and moves the ship back.
 */
using DunGen;
using Melmetec.MoonLighting;
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace TalmeNex
{
    public static class MoonPresentation
    {
        /// <summary>
        /// Maps each renderer forced off to its previous forceRenderingOff value, so Restore can
        /// put back exactly what was there.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Guards Install so the render callbacks are subscribed only once.
        /// </summary>
        private static bool installed;
        private static ExteriorLightingGate puckLighting;
        private static Transform dungeon;
        private static Renderer[] rooms;
        /// <summary>
        /// Unscaled time after which the cached renderer list is rebuilt.
        /// </summary>
        private static float next;
        public static void Install() { if (installed) return; installed = true; RenderPipelineManager.beginCameraRendering += Begin; RenderPipelineManager.endCameraRendering += End; }
        /// <summary>
        /// Hides only when the world is active and the viewer is outside, e.g. (true, false) gives
        /// true and (true, true) gives false.
        /// </summary>
        public static bool HideInterior(bool active, bool inside) { return active && !inside; }
        public static void Tick()
        {
            if (!PuckWorld.Active) return;
            if (!PuckWorld.RingMode)
            {
                // The gate is built once the root object appears and is retried on each Tick until
                // then; fill lights that are missing or not directional enter the array as null.
                if (puckLighting == null)
                {
                    GameObject root = GameObject.Find("TalmeNexProject_RadialSphere");
                    if (root != null)
                    {
                        Volume volume = root.GetComponentsInChildren<Volume>(true).FirstOrDefault(v => v.name == "Puck Uranus sky");
                        // Making the sky volume global with a very high priority lets its settings
                        // win over other volumes wherever the camera is.
                        if (volume != null) { volume.isGlobal = true; volume.priority = 100000f; }
                        puckLighting = new ExteriorLightingGate(new Behaviour[] { volume, DirectionalFill(root.transform, "Side test fill"), DirectionalFill(root.transform, "Underside test fill") });
                    }
                }
                puckLighting?.Update(GameNetworkManager.Instance?.localPlayerController);
            }
            MoonShipPlacement.Tick();
        }
        private static Light DirectionalFill(Transform root, string name)
        {
            Light light = root.Find(name)?.GetComponent<Light>();
            return light != null && light.type == LightType.Directional ? light : null;
        }
        private static void Begin(ScriptableRenderContext context, Camera camera)
        {
            // Restoring first undoes hiding left from the previous camera, so each camera starts
            // from original visibility.
            Restore();
            if (!PuckWorld.Active || camera.cameraType != CameraType.Game) return;
            Tick();
            PlayerControllerB player = camera.GetComponentInParent<PlayerControllerB>() ?? GameNetworkManager.Instance?.localPlayerController;
            bool inside = player?.isInsideFactory ?? false;
            // A dead player who is spectating takes the inside state of the spectated player.
            if (player != null && player.isPlayerDead && player.spectatedPlayerScript != null) inside = player.spectatedPlayerScript.isInsideFactory;
            ManualCameraRenderer terminal = StartOfRound.Instance?.mapScreen;
            // Map and head-mounted cameras follow the terminal's target; a non-player radar target
            // counts as inside only if it is a GrabbableObject marked in-factory.
            if (terminal != null && (camera == terminal.mapCamera || camera == terminal.headMountedCam))
            {
                if (terminal.targetedPlayer != null) inside = terminal.targetedPlayer.isInsideFactory;
                else if (terminal.targetTransformIndex >= 0 && terminal.targetTransformIndex < terminal.radarTargets.Count) inside = terminal.radarTargets[terminal.targetTransformIndex].transform?.GetComponentInParent<GrabbableObject>()?.isInFactory == true;
            }
            if (!HideInterior(PuckWorld.Active, inside)) return;
            Dungeon active = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            Transform tree = active != null ? active.transform : null;
            if (tree == null) return;
            // The scan is costly, so it runs when the dungeon changes or once a second; built at
            // 10.2s, it next refreshes at 11.2s.
            if (dungeon != tree || Time.unscaledTime >= next)
            {
                dungeon = tree;
                rooms = tree.GetComponentsInChildren<Renderer>(true)
                    .Concat(UnityEngine.Object.FindObjectsOfType<EnemyAI>().Where(e => !e.isOutside).SelectMany(e => e.GetComponentsInChildren<Renderer>(true)))
                    .Concat(UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInFactory).SelectMany(g => g.GetComponentsInChildren<Renderer>(true))).Distinct().ToArray();
                next = Time.unscaledTime + 1f;
            }
            HideRenderers(rooms);
        }
        private static void End(ScriptableRenderContext context, Camera camera) { Restore(); }
        public static void HideRenderers(Renderer[] renderers)
        {
            foreach (Renderer renderer in renderers)
            {
                // Skipping renderers already recorded keeps the first, true original value instead
                // of the forced true.
                if (renderer != null && !hidden.ContainsKey(renderer))
                {
                    hidden[renderer] = renderer.forceRenderingOff;
                    renderer.forceRenderingOff = true;
                }
            }
        }
        public static void Restore()
        {
            // The Unity null check skips renderers destroyed since they were hidden.
            foreach (KeyValuePair<Renderer, bool> item in hidden) if (item.Key != null) item.Key.forceRenderingOff = item.Value;
            hidden.Clear();
        }
        public static void Clear()
        {
            Restore();
            puckLighting?.Restore();
            puckLighting = null;
            dungeon = null;
            rooms = null;
            // Zeroing next forces a fresh scan on the next hidden render.
            next = 0f;
            MoonShipPlacement.Clear();
        }
    }
    public static class MoonShipPlacement
    {
        private static Transform parent;
        private static Transform anchor;
        private static Vector3 offset;
        private static bool applied;
        public static void Tick()
        {
            // Applies the shift once per session; it waits until the marker object and the ship
            // animator's parent both exist.
            if (applied || !PuckWorld.Active) return;
            GameObject measured = GameObject.Find("Melmetec ship placement offset");
            if (measured == null) return;
            StartOfRound round = StartOfRound.Instance;
            if (round?.shipAnimator == null || round.shipAnimator.transform.parent == null) return;
            // The marker's local position is the displacement applied to the ship.
            offset = measured.transform.localPosition;
            parent = round.shipAnimator.transform.parent;
            anchor = round.shipLandingPosition;
            TranslateShipAssembly(round, offset);
            applied = true;
        }
        public static void TranslateShipAssembly(StartOfRound r, Vector3 delta)
        {
            Transform assembly = r.shipAnimator.transform.parent;
            Transform landing = r.shipLandingPosition;
            // Players inside the ship's room bounds but not parented to it are moved with it; the
            // test point is 0.25 units above each player's position.
            if (r.shipInnerRoomBounds != null && r.allPlayerScripts != null)
                foreach (PlayerControllerB player in r.allPlayerScripts)
                    if (player != null && !player.transform.IsChildOf(assembly) && r.shipInnerRoomBounds.bounds.Contains(player.transform.position + Vector3.up * 0.25f)) player.transform.position += delta;
            assembly.position += delta;
            // A landing point that is a child of the assembly already moved with it and would
            // otherwise be shifted twice.
            if (landing != null && !landing.IsChildOf(assembly)) landing.position += delta;
            // Syncs transforms so physics queries see the moved colliders straight away.
            Physics.SyncTransforms();
        }
        public static void Clear()
        {
            if (applied && parent != null)
            {
                StartOfRound live = StartOfRound.Instance;
                // Undoes the shift with the negated offset; without a StartOfRound, only the
                // stored assembly root is moved back.
                if (live != null) TranslateShipAssembly(live, -offset);
                else parent.position -= offset;
            }
            applied = false;
            anchor = null;
            parent = null;
            offset = Vector3.zero;
        }
    }
}
