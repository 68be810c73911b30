/*
 * Links to DawnLib only through reflection, so the plugin loads without a compile-time reference
 * to it. Initialize resolves Dawn types and members into the static fields, and it must run before
 * the other methods, which dereference those fields with !. A Harmony prefix on Dawn's moon-price
 * update, along with Refresh over all registered moons, sets each moon's cost to a zero-valued
 * provider and passes its route and receipt nodes to Plugin.FreeNode. The query methods find a
 * moon's Dawn entry by SelectableLevel and read its purchase predicate, receipt node, tags or
 * vanilla key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RandomMoonsTest;

internal static class DawnCompatibility
{
    /// <summary>
    /// One SimpleProvider&lt;int&gt; built with 0 and given to every moon as its cost. It stays
    /// null when Dawn is absent, which turns PrepareMoonPrice into a no-op.
    /// </summary>
    private static object? zeroCost;
    private static FieldInfo? moonsField;
    private static PropertyInfo? purchaseProperty;
    private static PropertyInfo? routeProperty;
    private static PropertyInfo? receiptProperty;
    private static PropertyInfo? levelProperty;
    private static PropertyInfo? predicateProperty;
    private static MethodInfo? costSetter;

    internal static void Initialize(Harmony harmony)
    {
        Type? infoType = AccessTools.TypeByName("Dawn.DawnMoonInfo");
        // Without DawnLib every field stays null and Values returns null, so CanRoute allows every
        // level and the lookups return null, an empty sequence or false.
        if (infoType is null) return;
        Type providerType = AccessTools.TypeByName("Dawn.SimpleProvider`1").MakeGenericType(typeof(int));
        zeroCost = Activator.CreateInstance(providerType, 0);
        moonsField = AccessTools.Field(AccessTools.TypeByName("Dawn.LethalContent"), "Moons");
        purchaseProperty = AccessTools.Property(infoType, "DawnPurchaseInfo");
        routeProperty = AccessTools.Property(infoType, "RouteNode");
        receiptProperty = AccessTools.Property(infoType, "ReceiptNode");
        levelProperty = AccessTools.Property(infoType, "Level");
        Type purchaseType = AccessTools.TypeByName("Dawn.DawnPurchaseInfo");
        costSetter = AccessTools.PropertySetter(purchaseType, "Cost");
        predicateProperty = AccessTools.Property(purchaseType, "PurchasePredicate");
        // Only the members that the pricing path needs are checked, and a mismatch throws before
        // any patch is installed.
        if (moonsField is null || costSetter is null || purchaseProperty is null) throw new InvalidOperationException("Installed DawnLib moon-price API does not match the audited 0.9.25 API.");
        // PrepareMoonPrice runs as a prefix, so its parameter name must match UpdateMoonPrice's
        // argument for Harmony to inject it.
        harmony.Patch(AccessTools.Method("Dawn.MoonRegistrationHandler:UpdateMoonPrice"), new HarmonyMethod(typeof(DawnCompatibility), nameof(PrepareMoonPrice)));
    }

    private static IEnumerable? Values()
    {
        object? content = moonsField?.GetValue(null);
        // Values is looked up on the runtime type of the Moons content.
        return content is null ? null : AccessTools.Property(content.GetType(), "Values")?.GetValue(content) as IEnumerable;
    }

    internal static void Refresh()
    {
        IEnumerable? moons = Values();
        if (moons is null) return;
        // Applies the zero cost to every moon already registered, apart from the patched update.
        foreach (object? moon in moons) PrepareMoonPrice(moon);
    }

    private static void PrepareMoonPrice(object? moonInfo)
    {
        if (moonInfo is null || zeroCost is null) return;
        object? purchase = purchaseProperty!.GetValue(moonInfo);
        // Cost is replaced with the shared zero provider instead of being adjusted.
        costSetter!.Invoke(purchase, [zeroCost]);
        Plugin.FreeNode(routeProperty!.GetValue(moonInfo) as TerminalNode);
        Plugin.FreeNode(receiptProperty!.GetValue(moonInfo) as TerminalNode);
    }

    internal static bool CanRoute(SelectableLevel level)
    {
        IEnumerable? moons = Values();
        if (moons is null) return true;
        foreach (object? moon in moons)
        {
            // The first entry whose Level matches decides the result, and a level with no entry
            // stays routable.
            if (levelProperty!.GetValue(moon) as SelectableLevel != level) continue;
            object? purchase = purchaseProperty!.GetValue(moon);
            object? predicate = predicateProperty!.GetValue(purchase);
            object? result = AccessTools.Method(predicate!.GetType(), "CanPurchase").Invoke(predicate, null);
            if (result is null) return false;
            string name = result.GetType().Name;
            // The result kind is judged by type name: success allows routing, a hidden result
            // allows it only when IsFailure is false, and null or any other result blocks it.
            if (name == "SuccessPurchaseResult") return true;
            if (name == "HiddenPurchaseResult") return AccessTools.Property(result.GetType(), "IsFailure").GetValue(result) is bool failure && !failure;
            return false;
        }
        return true;
    }

    private static object? FindMoon(SelectableLevel level)
    {
        // Uses the same first-match rule as CanRoute and returns null when Dawn has no entry for
        // the level.
        foreach (object? moon in Values() ?? Array.Empty<object?>()) if (levelProperty!.GetValue(moon) as SelectableLevel == level) return moon;
        return null;
    }

    internal static TerminalNode? Receipt(SelectableLevel level)
    {
        object? moon = FindMoon(level);
        return moon is null ? null : receiptProperty!.GetValue(moon) as TerminalNode;
    }

    internal static IEnumerable<string> Tags(SelectableLevel level)
    {
        object? moon = FindMoon(level);
        IEnumerable? tags = moon is null ? null : AccessTools.Method(moon.GetType(), "AllTags").Invoke(moon, null) as IEnumerable;
        // Each tag is converted to its string form, and an unknown level yields an empty sequence.
        if (tags is not null) foreach (object? tag in tags) yield return tag!.ToString()!;
    }

    internal static bool IsVanilla(SelectableLevel level)
    {
        object? moon = FindMoon(level);
        object? key = moon is null ? null : AccessTools.Property(moon.GetType(), "Key").GetValue(moon);
        object? value = key is null ? null : AccessTools.Method(key.GetType(), "IsVanilla").Invoke(key, null);
        // Returns false when the moon, its key or a bool result is missing.
        return value is bool vanilla && vanilla;
    }
}
