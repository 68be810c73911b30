/*
 * Harmony patches that tie the Pluto level to the vanilla interiors and to the condensation
 * hazard. The interior postfix replaces whatever flows were chosen for the Pluto scene. The jump
 * and sinking patches read CondensationController's static HazardPlayer, ActiveHazard and
 * HazardSupported, so an affected player can jump free or keep sinking.
 */
using HarmonyLib;
using LethalLevelLoader;

namespace QuavaRia;

[HarmonyPatch(typeof(DungeonManager), "GetValidExtendedDungeonFlows")]
internal static class PlutoInteriorPool
{
    static void Postfix(ExtendedLevel extendedLevel, System.Collections.Generic.List<ExtendedDungeonFlowWithRarity> __result)
    { if (extendedLevel?.SelectableLevel == null || extendedLevel.SelectableLevel.sceneName != "134340Pluto") return; Replace(__result, PatchedContent.VanillaExtendedDungeonFlows); }
    /// <summary>
    /// Weights are 70 for Level3Flow and 30 for Level1Flow, and every other flow is dropped. The
    /// error is logged unless exactly two entries were added.
    /// </summary>
    internal static void Replace(System.Collections.Generic.List<ExtendedDungeonFlowWithRarity> pool, System.Collections.Generic.IEnumerable<ExtendedDungeonFlow> vanilla)
    { pool.Clear(); foreach (var f in vanilla) { if (f.DungeonFlow == null) continue; string n = f.DungeonFlow.name; if (n == "Level3Flow") pool.Add(new(f, 70)); if (n == "Level1Flow") pool.Add(new(f, 30)); }
      if (pool.Count != 2) PlutoCondensationPlugin.Log.LogError("Pluto interior whitelist could not find vanilla mine/facility flows."); }
}

// Vanilla's jump applies its velocity before a postfix can clear sinking state. Make the action
// itself the single point at which occupied ice becomes mobile again.
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Jump_performed")]
internal static class IceEscapeJump
{
    /// <summary>
    /// __state carries the controller from the prefix to the postfix. It is null unless this player
    /// is the one sinking and PrepareEscapeJump accepted the jump.
    /// </summary>
    static void Prefix(GameNetcodeStuff.PlayerControllerB __instance, out CondensationController __state)
    { __state = CondensationController.HazardPlayer == __instance ? CondensationController.ActiveHazard : null; if (__state != null && !__state.PrepareEscapeJump(__instance)) __state = null; }
    /// <summary>
    /// released is passed as true, so FinishEscapeJump decides only by whether the jump flag was
    /// set.
    /// </summary>
    static void Postfix(GameNetcodeStuff.PlayerControllerB __instance, CondensationController __state)
    { if (__state != null) __state.FinishEscapeJump(__instance, true); }
}

[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "CheckConditionsForSinkingInQuicksand")]
internal static class IceSinkingConditions
{
    /// <summary>
    /// For the sinking player only, the result is recomputed so that the hazard's support flag
    /// counts as ground, with the same exclusions that Eligible uses.
    /// </summary>
    static void Postfix(GameNetcodeStuff.PlayerControllerB __instance, ref bool __result)
    {
        if (CondensationController.HazardPlayer != __instance) return;
        __result = __instance.thisController != null && (__instance.thisController.isGrounded || CondensationController.HazardSupported) &&
            !__instance.isInsideFactory && !__instance.isClimbingLadder && !__instance.inSpecialInteractAnimation && __instance.inAnimationWithEnemy == null && !__instance.isInElevator && !__instance.isInHangarShipRoom;
    }
}
