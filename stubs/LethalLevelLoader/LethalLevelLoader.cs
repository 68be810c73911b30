// Stand-in for the LethalLevelLoader mod: level and interior registries, route prices, interior selection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("imabatby.lethallevelloader").PatchAll(typeof(Plugin).Assembly);
            // Also at each scene load, so plugins' own scene callbacks already see the lobby's content.
            SceneManager.sceneLoaded += (scene, mode) => { if (StartOfRound.Instance != null) PatchedContent.RegisterLobby(StartOfRound.Instance); };
            Logger.LogInfo("LethalLevelLoader ready");
        }
    }

    public enum ContentType { Vanilla, Custom }

    public class ContentTag : ScriptableObject
    {
        public string contentTagName;
        public static ContentTag Create(string name) { var t = CreateInstance<ContentTag>(); t.name = t.contentTagName = name; return t; }
    }

    public class ExtendedLevel : ScriptableObject
    {
        public SelectableLevel SelectableLevel;
        public ContentType ContentType;
        public List<ContentTag> ContentTags = new List<ContentTag>();
        public bool IsRouteLocked;
        public bool IsRouteRemoved;
        TerminalNode routeNode, confirmNode;

        // The route node asks for confirmation (buyRerouteToMoon -2); its confirm option leads to
        // the node that reroutes to this level's index. Both are found among the loaded nodes.
        public TerminalNode RouteNode { get { if (routeNode == null) FindNodes(); return routeNode; } set => routeNode = value; }
        public TerminalNode RouteConfirmNode { get { if (confirmNode == null) FindNodes(); return confirmNode; } set => confirmNode = value; }

        public int RoutePrice
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => RouteNode != null ? RouteNode.itemCost : RouteConfirmNode != null ? RouteConfirmNode.itemCost : 0;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { if (RouteNode != null) RouteNode.itemCost = value; if (RouteConfirmNode != null) RouteConfirmNode.itemCost = value; }
        }

        void FindNodes()
        {
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            int index = levels == null || SelectableLevel == null ? -1 : Array.IndexOf(levels, SelectableLevel);
            if (index < 0) return;
            var nodes = Resources.FindObjectsOfTypeAll<TerminalNode>();
            confirmNode = nodes.FirstOrDefault(n => n.buyRerouteToMoon == index && !n.isConfirmationNode);
            if (confirmNode != null) routeNode = nodes.FirstOrDefault(n => n.buyRerouteToMoon == -2 && n.terminalOptions != null && n.terminalOptions.Any(o => o != null && o.result == confirmNode));
        }
    }

    public class ExtendedDungeonFlow : ScriptableObject
    {
        public DungeonFlow DungeonFlow;
        public ContentType ContentType;
        // Vanilla flows: the id a level's dungeonFlowTypes entries refer to.
        public int DungeonID = -1;
        // Custom flows: rarity per level, keyed by planet name, scene name or content tag (any case).
        public Dictionary<string, int> LevelMatches = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    public class ExtendedDungeonFlowWithRarity
    {
        public ExtendedDungeonFlow extendedDungeonFlow;
        public int rarity;
        public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow extendedDungeonFlow, int rarity) { this.extendedDungeonFlow = extendedDungeonFlow; this.rarity = rarity; }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new List<ExtendedDungeonFlow>();
        public static List<ExtendedDungeonFlow> VanillaExtendedDungeonFlows => ExtendedDungeonFlows.Where(f => f.ContentType == ContentType.Vanilla).ToList();
        public static List<ExtendedDungeonFlow> CustomExtendedDungeonFlows => ExtendedDungeonFlows.Where(f => f.ContentType == ContentType.Custom).ToList();

        public static ExtendedLevel GetExtendedLevel(SelectableLevel level) => level == null ? null : ExtendedLevels.FirstOrDefault(l => l != null && l.SelectableLevel == level);

        // Stand-in call: registers a level (or updates the entry it already has) with its kind and tags.
        // The level and its route nodes are expected to be in StartOfRound.levels and the terminal.
        public static ExtendedLevel RegisterExtendedLevel(SelectableLevel level, ContentType contentType = ContentType.Custom, params string[] tags)
        {
            var e = GetExtendedLevel(level);
            if (e == null) { e = ScriptableObject.CreateInstance<ExtendedLevel>(); e.name = level.name + "ExtendedLevel"; e.SelectableLevel = level; ExtendedLevels.Add(e); }
            e.ContentType = contentType;
            foreach (var t in tags) if (!e.ContentTags.Any(c => c != null && c.contentTagName == t)) e.ContentTags.Add(ContentTag.Create(t));
            e.RouteNode = null; e.RouteConfirmNode = null;
            return e;
        }

        // Stand-in call: registers an interior. A vanilla flow gets the next id unless one is given.
        public static ExtendedDungeonFlow RegisterExtendedDungeonFlow(DungeonFlow flow, ContentType contentType = ContentType.Custom, int dungeonID = -1)
        {
            var e = ExtendedDungeonFlows.FirstOrDefault(f => f != null && f.DungeonFlow == flow);
            if (e == null) { e = ScriptableObject.CreateInstance<ExtendedDungeonFlow>(); e.name = flow.name + "ExtendedDungeonFlow"; e.DungeonFlow = flow; ExtendedDungeonFlows.Add(e); }
            e.ContentType = contentType;
            e.DungeonID = dungeonID >= 0 ? dungeonID : contentType == ContentType.Vanilla ? ExtendedDungeonFlows.Count(f => f != e && f.ContentType == ContentType.Vanilla) : -1;
            return e;
        }

        // Lobby start: drops entries whose objects are gone and vanilla levels of an earlier lobby, then
        // registers as vanilla the lobby's levels and the game's interiors (RoundManager.dungeonFlowTypes,
        // id = index) not yet known.
        internal static void RegisterLobby(StartOfRound round)
        {
            ExtendedLevels.RemoveAll(l => l == null || l.SelectableLevel == null || l.ContentType == ContentType.Vanilla && Array.IndexOf(round.levels ?? new SelectableLevel[0], l.SelectableLevel) < 0);
            ExtendedDungeonFlows.RemoveAll(f => f == null || f.DungeonFlow == null);
            var types = RoundManager.Instance != null ? RoundManager.Instance.dungeonFlowTypes : null;
            for (int i = 0; types != null && i < types.Length; i++)
                if (types[i]?.dungeonFlow != null && !ExtendedDungeonFlows.Any(f => f.DungeonFlow == types[i].dungeonFlow)) RegisterExtendedDungeonFlow(types[i].dungeonFlow, ContentType.Vanilla, i);
            if (round.levels == null) return;
            foreach (var level in round.levels)
                if (level != null && GetExtendedLevel(level) == null) RegisterExtendedLevel(level, ContentType.Vanilla);
        }
    }

    public static class DungeonManager
    {
        // The level's pool: each dungeonFlowTypes entry mapped to the vanilla flow of that id, then
        // every custom flow naming the level, its scene or one of its tags.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults = false)
        {
            var pool = new List<ExtendedDungeonFlowWithRarity>();
            var level = extendedLevel?.SelectableLevel;
            if (level == null) return pool;
            if (level.dungeonFlowTypes != null)
                foreach (var entry in level.dungeonFlowTypes)
                {
                    var flow = entry == null ? null : PatchedContent.ExtendedDungeonFlows.FirstOrDefault(f => f != null && f.ContentType == ContentType.Vanilla && f.DungeonID == entry.id);
                    if (flow != null && entry.rarity > 0) pool.Add(new ExtendedDungeonFlowWithRarity(flow, entry.rarity));
                }
            var names = new[] { level.PlanetName, level.sceneName }.Concat(extendedLevel.ContentTags.Where(t => t != null).Select(t => t.contentTagName));
            foreach (var flow in PatchedContent.CustomExtendedDungeonFlows)
            {
                int rarity = names.Where(n => n != null && flow.LevelMatches.ContainsKey(n)).Select(n => flow.LevelMatches[n]).DefaultIfEmpty(0).Max();
                if (rarity > 0) pool.Add(new ExtendedDungeonFlowWithRarity(flow, rarity));
            }
            if (debugResults) foreach (var p in pool) Debug.Log($"LethalLevelLoader: {level.PlanetName} interior {p.extendedDungeonFlow.DungeonFlow?.name} rarity {p.rarity}");
            return pool;
        }
    }

    public static class DungeonLoader
    {
        public static ExtendedDungeonFlow SelectedFlow;

        // Picks the current level's interior by rarity and hands it to the dungeon generator.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SelectDungeon()
        {
            var rounds = RoundManager.Instance;
            var level = PatchedContent.GetExtendedLevel(rounds != null ? rounds.currentLevel : null);
            if (level == null) return;
            var pool = DungeonManager.GetValidExtendedDungeonFlows(level, false);
            int total = pool.Sum(p => p.rarity);
            if (total <= 0) return;
            int pick = new System.Random(StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0).Next(total);
            SelectedFlow = pool.First(p => (pick -= p.rarity) < 0).extendedDungeonFlow;
            if (rounds.dungeonGenerator != null && rounds.dungeonGenerator.Generator != null) rounds.dungeonGenerator.Generator.DungeonFlow = SelectedFlow.DungeonFlow;
        }
    }

    [HarmonyPatch]
    static class GamePatches
    {
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start)), HarmonyPostfix]
        static void Lobby(StartOfRound __instance) => PatchedContent.RegisterLobby(__instance);

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor)), HarmonyPrefix]
        static void Floor() => DungeonLoader.SelectDungeon();
    }
}
