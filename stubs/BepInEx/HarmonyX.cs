// Stand-in for the two HarmonyX members the BepInEx loader ships and Lib.Harmony lacks. HarmonyX has
// them as instance members, usable wherever Harmony is, so these extensions sit in the global namespace.
using System;
using HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    // As in HarmonyX: each patch method this id applied comes off for every owner that applied it too.
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
