/*
 * Swaps a placeholder mineshaft ambience on the 8Pan, 15Puck and 7Tyaur scenes for the game's own
 * ForestTypeAmbienceMineshaft library just before a dungeon is chosen. Two Harmony prefixes call
 * the same Restore routine: one on RoundManager.GenerateNewFloor, and one on LethalLevelLoader's
 * SelectDungeon when that method exists.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TalmeNex
{
    [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
    static class NativeMineAmbience
    {
        const string Key = "Melmetec.NativeAmbience.ForestTypeAmbienceMineshaft";
        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes on GenerateNewFloor, so it sees
        /// any flows they have already set.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(RoundManager __instance)
        {
            Restore(__instance.currentLevel, StartOfRound.Instance?.levels);
        }
        internal static void Restore(SelectableLevel level, System.Collections.Generic.IEnumerable<SelectableLevel> nativeLevels)
        {
            if (level == null || (level.sceneName != "8Pan" && level.sceneName != "15Puck" && level.sceneName != "7Tyaur") || level.dungeonFlowTypes == null) return;
            // The swap happens only when a flow's override is matched by name to the placeholder
            // library; the implicit Unity bool test treats destroyed libraries as absent.
            bool hasCustomAmbience = level.dungeonFlowTypes.Any(flow => flow?.overrideLevelAmbience && flow.overrideLevelAmbience.name == Key);
            if (!hasCustomAmbience) return;
            // Takes the first ambience named ForestTypeAmbienceMineshaft across all native levels'
            // flows; the result is null when nativeLevels is null or no level carries it.
            LevelAmbienceLibrary nativeAmbience = nativeLevels?.Where(l => l != null && l.dungeonFlowTypes != null).SelectMany(l => l.dungeonFlowTypes).Select(flow => flow?.overrideLevelAmbience).FirstOrDefault(library => library != null && library.name == "ForestTypeAmbienceMineshaft");
            foreach (IntWithRarity flow in level.dungeonFlowTypes)
                if (flow?.overrideLevelAmbience && flow.overrideLevelAmbience.name == Key) flow.overrideLevelAmbience = nativeAmbience;
            if (nativeAmbience != null) PuckPlugin.Log?.LogInfo("Reusing native mineshaft ambience for " + level.PlanetName);
            else PuckPlugin.Log?.LogWarning("Native mineshaft ambience missing; using default level ambience for " + level.PlanetName);
        }
    }

    [HarmonyPatch]
    static class LoaderMineAmbience
    {
        static MethodBase TargetMethod() { return AccessTools.Method("LethalLevelLoader.DungeonLoader:SelectDungeon"); }
        /// <summary>
        /// When Prepare returns false, Harmony skips this patch, so the mod still loads without
        /// LethalLevelLoader.
        /// </summary>
        static bool Prepare() { return TargetMethod() != null; }
        static void Prefix()
        {
            NativeMineAmbience.Restore(RoundManager.Instance?.currentLevel, StartOfRound.Instance?.levels);
        }
    }
}
