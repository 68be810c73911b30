// Stand-in for the two HarmonyX members the BepInEx loader ships and Lib.Harmony lacks. HarmonyX has
// them as instance members, usable wherever Harmony is, so these extensions sit in the global namespace.
using System;
using System.Linq;
using HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    // Only this instance's patches: Lib.Harmony's UnpatchAll(id) removes a patch method from every owner that shares it.
    public static void UnpatchSelf(this Harmony harmony)
    {
        foreach (var method in harmony.GetPatchedMethods().ToList()) harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
    }
}
