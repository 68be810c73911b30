// Stand-in for the DawnLib mod: namespaced registries of moons (purchase info, route nodes) and items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.9.25")]
    public class DawnPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("com.github.teamxiaolan.dawnlib").PatchAll(typeof(DawnPlugin).Assembly);
            SceneManager.sceneLoaded += (scene, mode) => { if (StartOfRound.Instance != null) MoonRegistrationHandler.RegisterLobby(StartOfRound.Instance); };
            Logger.LogInfo("DawnLib ready");
        }
    }

    public class NamespacedKey
    {
        public const string VanillaNamespace = "vanilla";
        public string Namespace { get; }
        public string Key { get; }
        protected NamespacedKey(string @namespace, string key) { Namespace = @namespace; Key = key; }
        public static NamespacedKey From(string @namespace, string key) => new NamespacedKey(@namespace, key);
        public bool IsVanilla() => Namespace == VanillaNamespace;
        public override string ToString() => Namespace + ":" + Key;
        public override bool Equals(object obj) => obj is NamespacedKey k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
        // Lower case, every run of other characters than letters and digits as one '_'.
        public static string Normalize(string text) => string.Join("_", new string((text ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public class NamespacedKey<T> : NamespacedKey
    {
        NamespacedKey(string @namespace, string key) : base(@namespace, key) { }
        public static new NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T>(@namespace, key);
    }

    public class Registry<T> where T : class
    {
        readonly Dictionary<NamespacedKey<T>, T> entries = new Dictionary<NamespacedKey<T>, T>();
        public IEnumerable<T> Values => entries.Values;
        public void Register(NamespacedKey<T> key, T value) => entries[key] = value;
        public bool Remove(NamespacedKey<T> key) => entries.Remove(key);
    }

    public static class LethalContent
    {
        public static Registry<DawnMoonInfo> Moons = new Registry<DawnMoonInfo>();
        public static Registry<DawnItemInfo> Items = new Registry<DawnItemInfo>();
    }

    public interface IProvider<T> { T Provide(); }

    public class SimpleProvider<T> : IProvider<T>
    {
        readonly T value;
        public SimpleProvider(T value) { this.value = value; }
        public T Provide() => value;
    }

    public abstract class PurchaseResult { public virtual bool IsFailure => false; }
    public class SuccessPurchaseResult : PurchaseResult { }
    // Purchasable but not listed; a hidden failure is both.
    public class HiddenPurchaseResult : PurchaseResult
    {
        readonly bool failure;
        public HiddenPurchaseResult(bool isFailure = false) { failure = isFailure; }
        public override bool IsFailure => failure;
    }
    public class FailedPurchaseResult : PurchaseResult
    {
        public TerminalNode ReasonNode { get; }
        public FailedPurchaseResult(TerminalNode reasonNode = null) { ReasonNode = reasonNode; }
        public override bool IsFailure => true;
    }

    public interface IPurchasePredicate { PurchaseResult CanPurchase(); }

    public class PurchasePredicate : IPurchasePredicate
    {
        readonly Func<PurchaseResult> check;
        public PurchasePredicate(Func<PurchaseResult> check) { this.check = check; }
        public static PurchasePredicate AlwaysSuccess() => new PurchasePredicate(() => new SuccessPurchaseResult());
        public PurchaseResult CanPurchase() => check();
    }

    public class DawnPurchaseInfo
    {
        public IProvider<int> Cost { get; set; }
        public IPurchasePredicate PurchasePredicate { get; set; }
        public DawnPurchaseInfo(IProvider<int> cost, IPurchasePredicate predicate) { Cost = cost; PurchasePredicate = predicate; }
    }

    public class DawnMoonInfo
    {
        public NamespacedKey<DawnMoonInfo> Key { get; internal set; }
        public SelectableLevel Level { get; internal set; }
        public DawnPurchaseInfo DawnPurchaseInfo { get; set; }
        // The node that asks to confirm the route, and the receipt that reroutes to the level's index.
        public TerminalNode RouteNode { get; set; }
        public TerminalNode ReceiptNode { get; set; }
        public HashSet<NamespacedKey> Tags { get; } = new HashSet<NamespacedKey>();
        public IEnumerable<NamespacedKey> AllTags() => Tags;
    }

    public class DawnScrapItemInfo { public int GlobalWeight; }

    public class DawnItemInfo
    {
        public NamespacedKey<DawnItemInfo> Key { get; internal set; }
        public Item Item { get; internal set; }
        public DawnScrapItemInfo ScrapInfo { get; internal set; }
    }

    public class ItemInfoBuilder
    {
        internal DawnScrapItemInfo scrap;
        public ItemInfoBuilder DefineScrap(Action<ScrapBuilder> callback)
        {
            var b = new ScrapBuilder(); callback(b);
            scrap = new DawnScrapItemInfo { GlobalWeight = b.weights.global };
            return this;
        }

        public class ScrapBuilder
        {
            internal WeightTableBuilder weights = new WeightTableBuilder();
            public ScrapBuilder SetWeights(Action<WeightTableBuilder> callback) { callback(weights); return this; }
        }

        public class WeightTableBuilder
        {
            internal int global;
            public WeightTableBuilder SetGlobalWeight(int weight) { global = weight; return this; }
        }
    }

    public static class DawnLib
    {
        public static DawnItemInfo DefineItem(NamespacedKey<DawnItemInfo> key, Item item, Action<ItemInfoBuilder> callback)
        {
            var builder = new ItemInfoBuilder(); callback?.Invoke(builder);
            var info = new DawnItemInfo { Key = key, Item = item, ScrapInfo = builder.scrap };
            if (info.ScrapInfo != null) item.isScrap = true;
            LethalContent.Items.Register(key, info);
            return info;
        }

        // Stand-in call: defines a moon for a lobby level (replacing the entry the lobby gave it).
        // Its route and receipt nodes are found among the loaded nodes when the lobby starts.
        public static DawnMoonInfo DefineMoon(NamespacedKey<DawnMoonInfo> key, SelectableLevel level, IPurchasePredicate predicate = null, params NamespacedKey[] tags)
        {
            foreach (var old in LethalContent.Moons.Values.Where(m => m.Level == level).ToList()) LethalContent.Moons.Remove(old.Key);
            var moon = new DawnMoonInfo { Key = key, Level = level, DawnPurchaseInfo = new DawnPurchaseInfo(null, predicate ?? PurchasePredicate.AlwaysSuccess()) };
            foreach (var t in tags) moon.Tags.Add(t);
            MoonRegistrationHandler.FindNodes(moon);
            LethalContent.Moons.Register(key, moon);
            return moon;
        }
    }

    public static class MoonRegistrationHandler
    {
        // Writes the moon's cost from its provider into its route and receipt nodes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateMoonPrice(DawnMoonInfo moonInfo)
        {
            var cost = moonInfo?.DawnPurchaseInfo?.Cost;
            if (cost == null) return;
            int price = cost.Provide();
            if (moonInfo.RouteNode != null) moonInfo.RouteNode.itemCost = price;
            if (moonInfo.ReceiptNode != null) moonInfo.ReceiptNode.itemCost = price;
        }

        internal static void FindNodes(DawnMoonInfo moon)
        {
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            int index = levels == null ? -1 : Array.IndexOf(levels, moon.Level);
            if (index < 0) return;
            var nodes = Resources.FindObjectsOfTypeAll<TerminalNode>();
            moon.ReceiptNode = nodes.FirstOrDefault(n => n.buyRerouteToMoon == index && !n.isConfirmationNode);
            if (moon.ReceiptNode != null) moon.RouteNode = nodes.FirstOrDefault(n => n.buyRerouteToMoon == -2 && n.terminalOptions != null && n.terminalOptions.Any(o => o != null && o.result == moon.ReceiptNode));
            // A moon without a provider costs what its nodes asked when it was found.
            moon.DawnPurchaseInfo.Cost ??= new SimpleProvider<int>(moon.ReceiptNode != null ? moon.ReceiptNode.itemCost : moon.RouteNode != null ? moon.RouteNode.itemCost : 0);
        }

        // Lobby start: moons of destroyed levels and vanilla moons of an earlier lobby go, each lobby level
        // without a moon becomes a vanilla moon, prices are written, scrap joins every level's table.
        internal static void RegisterLobby(StartOfRound round)
        {
            foreach (var gone in LethalContent.Moons.Values.Where(m => m.Level == null || m.Key.IsVanilla() && Array.IndexOf(round.levels ?? new SelectableLevel[0], m.Level) < 0).ToList()) LethalContent.Moons.Remove(gone.Key);
            foreach (var level in round.levels ?? Array.Empty<SelectableLevel>())
            {
                if (level == null) continue;
                var moon = LethalContent.Moons.Values.FirstOrDefault(m => m.Level == level);
                if (moon == null)
                {
                    moon = new DawnMoonInfo { Key = NamespacedKey<DawnMoonInfo>.From(NamespacedKey.VanillaNamespace, NamespacedKey.Normalize(level.PlanetName)), Level = level, DawnPurchaseInfo = new DawnPurchaseInfo(null, PurchasePredicate.AlwaysSuccess()) };
                    LethalContent.Moons.Register(moon.Key, moon);
                }
                FindNodes(moon);
                UpdateMoonPrice(moon);
                if (level.spawnableScrap == null) continue;
                foreach (var item in LethalContent.Items.Values)
                    if (item.ScrapInfo != null && item.Item != null && !level.spawnableScrap.Any(s => s.spawnableItem == item.Item))
                        level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item.Item, rarity = item.ScrapInfo.GlobalWeight });
            }
        }

        internal static DawnMoonInfo MoonOf(TerminalNode node) => node == null ? null : LethalContent.Moons.Values.FirstOrDefault(m => m.RouteNode == node || m.ReceiptNode == node);
    }

    [HarmonyPatch]
    static class GamePatches
    {
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start)), HarmonyPostfix]
        static void Lobby(StartOfRound __instance) => MoonRegistrationHandler.RegisterLobby(__instance);

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal)), HarmonyPostfix]
        static void Enter() { foreach (var moon in LethalContent.Moons.Values.ToList()) MoonRegistrationHandler.UpdateMoonPrice(moon); }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNode)), HarmonyPrefix]
        static void Show(TerminalNode node) { var moon = MoonRegistrationHandler.MoonOf(node); if (moon != null) MoonRegistrationHandler.UpdateMoonPrice(moon); }
    }
}
