/*
 * Adds a "random" terminal command that routes the ship to a weighted random moon, and forces
 * route prices to zero. The constructor binds settings and installs the Harmony patch classes
 * declared at the bottom, which drive the rest: TickPatch runs Update on every StartOfRound tick,
 * ParsePatch calls Parse before the terminal's own parser, and the price patches zero costs.
 * Typing random arms a pending choice, and the next word (mod, vanilla, all or cancel) is resolved
 * through Candidates and SelectionRules into the moon's existing route node. A keyword and menu
 * node are also injected into the terminal's keyword list as a second path to the same choice.
 * Landings feed LandingHistory, which is passed to each pick and cleared when the StartOfRound
 * instance changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace RandomMoonsTest;

internal sealed class Plugin
{
    public const string Guid = "melmetec.randommoonstest";
    internal static Plugin Instance;

    /// <summary>
    /// Supplied by the caller; only the two settings below are bound from it.
    /// </summary>
    private readonly ConfigFile Config;
    private readonly ManualLogSource Logger;
    /// <summary>
    /// Shared by Update and LandingPatch, which both record visits, and by every pick.
    /// </summary>
    private readonly LandingHistory history = new();
    private readonly LandingObserver landing = new();
    private readonly System.Random random = new();
    private Harmony harmony;
    private ConfigEntry<float> repeatWeight;
    private ConfigEntry<string> excludedScenes;
    private StartOfRound session;
    private Terminal choiceTerminal;
    private TerminalNode response;
    /// <summary>
    /// Set by typing random, and only honoured for choiceTerminal; cleared by cancel, a
    /// non-category word, a successful route, quitting the terminal, a session change or a parse
    /// failure.
    /// </summary>
    private bool awaitingChoice;
    private bool updateReported;
    private Terminal eventTerminal;
    private UnityEngine.Events.UnityAction<string> textListener;
    /// <summary>
    /// The terminal whose keyword list already holds nativeRandom, so RegisterNativeCommand can
    /// skip rebuilding it.
    /// </summary>
    private Terminal registeredTerminal;
    private TerminalKeyword nativeRandom;
    /// <summary>
    /// Menu node reached through the injected keyword; RefreshNativeMenu rewrites its options each
    /// time it is shown.
    /// </summary>
    private TerminalNode nativeMenu;
    /// <summary>
    /// Keywords and placeholder nodes created by RefreshNativeMenu, kept so the next refresh can
    /// destroy them; borrowed route nodes are never added here.
    /// </summary>
    private readonly List<UnityEngine.Object> nativeMenuObjects = [];
    /// <summary>
    /// Joined ids and modded flags of the last eligible list, so discovery is logged only when the
    /// list changes.
    /// </summary>
    private string catalogueSignature;

    internal Plugin(ConfigFile config, ManualLogSource logger)
    {
        // Instance is set first because the patch classes reach the plugin only through it.
        Config = config; Logger = logger; Instance = this;
        SceneManager.sceneLoaded += SceneLoaded;
        // The range keeps the weight above zero, so a more-visited moon can still be drawn; at the
        // default .01 it weighs a hundredth of a least-visited moon.
        repeatWeight = Config.Bind("Selection", "RepeatWeight", .01f, new ConfigDescription("Weight of a more-visited moon relative to a least-visited moon. Positive: repeats remain possible.", new AcceptableValueRange<float>(.000001f, 1f)));
        excludedScenes = Config.Bind("Safety", "ExcludedScenes", "CompanyBuilding", "Comma-separated scene names always excluded from random. Manual routing is still available and free.");
        harmony = new(Guid);
        // Each of the 11 patch classes is applied one at a time.
        foreach (Type type in new[] { typeof(ParsePatch), typeof(EnterPatch), typeof(ExitPatch), typeof(PricePatch), typeof(DisplayPatch), typeof(LoaderPricePatch), typeof(LoaderPriceReadPatch), typeof(LobbyPatch), typeof(LandingPatch), typeof(DescentPatch), typeof(TickPatch) })
            harmony.CreateClassProcessor(type).Patch();
        DawnCompatibility.Initialize(harmony);
        var parseInfo = Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), nameof(Terminal.ParsePlayerSentence)));
        // Everything depends on the parser prefix, so startup fails loudly if no prefix owned by
        // this Guid was recorded on ParsePlayerSentence.
        if (parseInfo == null || !parseInfo.Prefixes.Any(p => p.owner == Guid)) throw new InvalidOperationException("Random terminal parser hook was not installed.");
        Logger.LogInfo("Random Moons Test 1.0.4 ready; automatic registered moon discovery; managed runtime survives bootstrap destruction.");
    }

    private void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        var parseInfo = Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), nameof(Terminal.ParsePlayerSentence)));
        bool recorded = parseInfo != null && parseInfo.Prefixes.Any(p => p.owner == Guid);
        Logger.LogInfo($"SCENE_CALLBACK {scene.name} parserRecorded={recorded} instanceMatches={ReferenceEquals(Instance, this)} terminalAssembly={typeof(Terminal).Assembly.FullName}");
        // A new scene may bring a new Terminal object, so events and the keyword are rebound.
        BindTerminalEvents();
    }

    private void BindTerminalEvents()
    {
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Nothing is bound until a terminal with a screen text component exists; Update retries
        // while eventTerminal is null.
        if (terminal == null || terminal.screenText == null) return;
        // Registration runs on every call, even when the listener is already bound, because the
        // keyword list can be replaced.
        RegisterNativeCommand(terminal);
        if (ReferenceEquals(eventTerminal, terminal)) return;
        // The old terminal's listener is removed before switching, so at most one terminal feeds
        // this plugin.
        if (eventTerminal != null && textListener != null) eventTerminal.screenText.onValueChanged.RemoveListener(textListener);
        eventTerminal = terminal;
        // Runs on every screen text change. The keyword is re-registered first, since that returns
        // early when it is already present.
        textListener = text => {
            RegisterNativeCommand(terminal);
            if (!terminal.terminalInUse || terminal.textAdded <= 0) return;
            // Takes only the last textAdded characters, the part the player typed. For example,
            // with text length 120 and textAdded 6, characters 114 to 119 are read; Math.Max keeps
            // the start at 0 if textAdded exceeds the length.
            var added = text[Math.Max(0, text.Length - terminal.textAdded)..].Trim().ToLowerInvariant();
            if (added != "random") return;
            Logger.LogInfo("INPUT_EVENT random");
            FreeRoutes();
            // false leaves awaitingChoice alone here; only rebuilding the menu options is wanted.
            RefreshNativeMenu(terminal, false);
        };
        terminal.screenText.onValueChanged.AddListener(textListener);
        RefreshNativeMenu(terminal, false);
        Logger.LogInfo("TERMINAL_EVENTS_BOUND native keyword and menu ready");
    }

    private void Update()
    {
        if (!updateReported) { updateReported = true; Logger.LogInfo("RUNTIME_TICK managed runtime active"); }
        var round = StartOfRound.Instance;
        // A different StartOfRound instance, or null, marks a new session, so visit counts, the
        // landing observer and any pending choice are dropped.
        if (!ReferenceEquals(round, session))
        {
            session = round;
            history.Clear(); landing.Reset(); awaitingChoice = false;
        }
        if (round == null) return;
        if (eventTerminal == null) BindTerminalEvents();
        // The keyword is registered only after the loader reports levels, so the first menu is
        // built against a populated catalogue.
        if (registeredTerminal == null && LethalLevelLoader.PatchedContent.ExtendedLevels.Count > 0)
        {
            var t = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (t != null) RegisterNativeCommand(t);
        }
        // Visits are counted when landing.Observe accepts the current shipHasLanded value;
        // LandingPatch records landings through the same observer.
        if (landing.Observe(round.shipHasLanded) && round.currentLevel != null)
        {
            string id = Identity(round.currentLevel);
            history.Land(id); Logger.LogInfo($"LANDING_VISIT {id} count={history.Count(id)}");
        }
    }
    /// <summary>
    /// Name plus Unity instance id, so two level assets sharing a name get distinct counts. Null
    /// yields "", which LandingHistory.Land ignores.
    /// </summary>
    internal static string Identity(SelectableLevel level) => level == null ? "" : $"{level.name}:{level.GetInstanceID()}";
    /// <summary>
    /// Splits a comma list, trimming and dropping blanks, with case-insensitive lookup:
    /// "CompanyBuilding, ,Foo" gives {CompanyBuilding, Foo}.
    /// </summary>
    private static HashSet<string> SceneSet(string value) => new((value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the eligible moons in StartOfRound.levels order. Index records the array slot, which
    /// later selects round.levels and must equal the route node's buyRerouteToMoon.
    /// </summary>
    internal List<MoonChoice> Candidates()
    {
        if (StartOfRound.Instance?.levels == null) return [];
        var excluded = SceneSet(excludedScenes.Value);
        var result = new List<MoonChoice>();
        for (int i = 0; i < StartOfRound.Instance.levels.Length; i++)
        {
            var level = StartOfRound.Instance.levels[i];
            if (level == null) continue;
            // The loader's ExtendedLevel is matched by reference to the SelectableLevel; when none
            // matches, modded status, lock state and tags fall back to DawnCompatibility or to
            // defaults.
            var e = PatchedContent.ExtendedLevels.FirstOrDefault(e => e != null && e.SelectableLevel == level);
            string scene = level.sceneName ?? "";
            string id = Identity(level);
            bool modded = e != null ? e.ContentType != ContentType.Vanilla : !DawnCompatibility.IsVanilla(level);
            var tags = e?.ContentTags?.Where(t => t != null).Select(t => t.contentTagName) ?? [];
            bool blockedBySellingTag = SelectionRules.IsSellingDestination(scene, tags.Concat(DawnCompatibility.Tags(level)));
            // Route lock and removal count only when an ExtendedLevel exists; demo locking counts
            // only in a demo session; scenes listed in ExcludedScenes are always rejected.
            if (!SelectionRules.Eligible(scene.Length > 0, blockedBySellingTag, e?.IsRouteLocked == true, e?.IsRouteRemoved == true, GameNetworkManager.Instance != null && GameNetworkManager.Instance.isDemo && level.lockedForDemo, level.spawnEnemiesAndScrap, level.planetHasTime, excluded.Contains(scene))) continue;
            var route = ResolveRoute(level, i);
            // A moon with no resolvable purchase node is left out, so a pick can always be routed.
            if (route == null || !DawnCompatibility.CanRoute(level)) continue;
            result.Add(new() { Id = id, Name = level.PlanetName, Modded = modded, Index = i });
        }
        string signature = string.Join("|", result.Select(m => m.Id + ":" + m.Modded));
        if (signature != catalogueSignature)
        {
            catalogueSignature = signature;
            Logger.LogInfo($"AUTO_MOONS_DISCOVERED registered={StartOfRound.Instance.levels.Length} eligible={result.Count} modded={result.Count(m => m.Modded)} vanilla={result.Count(m => !m.Modded)}");
        }
        return result;
    }

    /// <summary>
    /// Returns a non-confirmation node whose buyRerouteToMoon equals the level's array index, or
    /// null.
    /// </summary>
    private static TerminalNode ResolveRoute(SelectableLevel level, int index)
    {
        var e = PatchedContent.ExtendedLevels.FirstOrDefault(e => e != null && e.SelectableLevel == level);
        var valueNode = e?.RouteConfirmNode ?? DawnCompatibility.Receipt(level);
        // The loader's confirm node, or DawnCompatibility's node, is used only if it targets
        // exactly this index; otherwise every loaded TerminalNode is scanned.
        if (valueNode != null && !valueNode.isConfirmationNode && valueNode.buyRerouteToMoon == index) return valueNode;
        return Resources.FindObjectsOfTypeAll<TerminalNode>().FirstOrDefault(n => n != null && !n.isConfirmationNode && n.buyRerouteToMoon == index);
    }

    /// <summary>
    /// Matches nodes that buy a reroute (index 0 or more, or the value -2) or show planet info;
    /// FreeNode leaves any other node untouched.
    /// </summary>
    internal static bool IsRouteNode(TerminalNode node) => node != null && (node.buyRerouteToMoon >= 0 || node.buyRerouteToMoon == -2 || node.displayPlanetInfo >= 0);
    /// <summary>
    /// Matches a dollar sign followed by digits that may include commas and must end in a digit,
    /// such as "$1,500".
    /// </summary>
    private static readonly Regex DollarPrice = new(@"\$\d(?:[\d,]*\d)?", RegexOptions.Compiled);
    internal static void FreeNode(TerminalNode node)
    {
        if (!IsRouteNode(node)) return;
        node.itemCost = 0;
        // In .NET replacement syntax "$$" is a literal dollar sign, so "$1,500" becomes "$0" and
        // the shown text matches the zero cost.
        if (!string.IsNullOrEmpty(node.displayText)) node.displayText = DollarPrice.Replace(node.displayText, "$$0");
    }
    /// <summary>
    /// Zeroes prices on the loader's levels and their route nodes, then on every loaded
    /// TerminalNode, so nodes created outside the loader are also covered.
    /// </summary>
    internal void FreeRoutes()
    {
        DawnCompatibility.Refresh();
        foreach (var level in PatchedContent.ExtendedLevels)
        {
            if (level == null) continue;
            level.RoutePrice = 0;
            FreeNode(level.RouteNode);
            FreeNode(level.RouteConfirmNode);
        }
        foreach (var node in Resources.FindObjectsOfTypeAll<TerminalNode>()) FreeNode(node);
    }

    /// <summary>
    /// Returns true to let the game's parser run; returns false with result set to replace its
    /// output.
    /// </summary>
    internal bool Parse(Terminal terminal, out TerminalNode result)
    {
        result = null;
        FreeRoutes();
        RegisterNativeCommand(terminal);
        // With nothing newly typed there is no command to read, so the game handles the input.
        if (terminal.screenText == null || terminal.textAdded <= 0) return true;
        string text = terminal.screenText.text;
        var raw = text[Math.Max(0, text.Length - terminal.textAdded)..];
        var player = raw.Trim().ToLowerInvariant();
        if (player == "random")
        {
            awaitingChoice = true; choiceTerminal = terminal;
            Logger.LogInfo("COMMAND_RECEIVED random");
            // The prompt node is returned instead of the game's result, and the next word is read
            // as the category.
            result = NewResponse(Prompt()); return false;
        }
        // Input is only treated as a category while a choice is pending on the same terminal.
        if (!awaitingChoice || !ReferenceEquals(choiceTerminal, terminal)) return true;
        if (player is "cancel" or "back" or "deny")
        {
            awaitingChoice = false; result = NewResponse("Random route cancelled.\n"); return false;
        }
        // Any other word ends the pending choice and is handed back to the game unchanged.
        if (player is not ("mod" or "vanilla" or "all"))
        {
            awaitingChoice = false;
            // Let native go/exit/other nouns consume the numeric node for their own menu.
            if (ReferenceEquals(terminal.currentNode, nativeMenu)) nativeMenu.overrideOptions = false;
            return true;
        }
        var all = Candidates();
        var candidates = SelectionRules.Filter(all, player);
        if (candidates.Count == 0)
        {
            // awaitingChoice stays set, so the player can type another category straight away.
            result = NewResponse($"No eligible {player} moons available.\n\n" + Prompt()); return false;
        }
        var round = StartOfRound.Instance;
        // Routing is refused unless the ship is idle in orbit with no level loading, no dungeon
        // generating and no credit cooldown; the choice stays pending so the category can be
        // retyped.
        if (round == null || !round.inShipPhase || round.travellingToNewLevel || round.beganLoadingNewLevel || round.shipIsLeaving || round.isChallengeFile || RoundManager.Instance == null || RoundManager.Instance.dungeonIsGenerating || terminal.useCreditsCooldown)
        {
            result = NewResponse($"Wait until the ship is idle in orbit, then enter {player} again.\n"); return false;
        }
        var choice = SelectionRules.Pick(candidates, history, Identity(round.currentLevel), repeatWeight.Value, random.NextDouble);
        // When the pick is the moon already orbited, the choice ends and nothing is routed.
        if (ReferenceEquals(round.currentLevel, round.levels[choice.Index]))
        {
            awaitingChoice = false; result = NewResponse($"Already orbiting {choice.Name}, the only eligible moon.\nLand to visit it, or type random to choose again.\n"); return false;
        }
        var route = ResolveRoute(round.levels[choice.Index], choice.Index);
        // Any mismatch between the resolved node and the chosen index is thrown, and ParsePatch
        // turns it into an error message.
        if (route == null || route.isConfirmationNode || route.buyRerouteToMoon != choice.Index) throw new InvalidOperationException("Route confirmation node does not match the installed moon index: " + choice.Id);
        FreeNode(route);
        awaitingChoice = false;
        Logger.LogInfo($"RANDOM_ROUTE category={player} scene={round.levels[choice.Index].sceneName} identity={choice.Id} landedCount={history.Count(choice.Id)} credits={terminal.groupCredits}");
        // The moon's own route node is handed back, so the game runs its normal reroute flow for
        // it, now at zero cost.
        result = route;
        return false;
    }
    private string Prompt()
    {
        // Candidates may log AUTO_MOONS_DISCOVERED here when the eligible set has changed.
        bool modded = Candidates().Any(m => m.Modded);
        return "RANDOM MOONS — all routes are free\n\n" +
            (modded ? "mod     — random modded moon\n" : "mod     — unavailable (no eligible modded moons)\n") +
            "vanilla — random vanilla moon\nall     — either kind\n\ncancel  — exit\n\nReroll with random. Only landing counts as a visit.\n";
    }

    /// <summary>
    /// Keeps a single response node: the new one is built before the previous one is destroyed.
    /// </summary>
    private TerminalNode NewResponse(string text)
    {
        var old = response;
        response = ScriptableObject.CreateInstance<TerminalNode>(); response.name = "RandomMoonsResponse";
        response.displayText = text; response.clearPreviousText = true; response.maxCharactersToType = 80;
        // -1 in every purchase and info field means showing this node buys nothing, reroutes
        // nowhere and shows no planet.
        response.buyItemIndex = response.buyVehicleIndex = response.buyRerouteToMoon = response.shipUnlockableID = response.displayPlanetInfo = -1;
        if (old != null) UnityEngine.Object.Destroy(old); return response;
    }

    /// <summary>
    /// Injects a "random" keyword whose special result is nativeMenu. It returns early only when
    /// this terminal still holds the same keyword; otherwise it rebuilds both objects.
    /// </summary>
    internal void RegisterNativeCommand(Terminal terminal)
    {
        if (terminal.terminalNodes?.allKeywords == null) return;
        if (ReferenceEquals(registeredTerminal, terminal) && nativeRandom != null && terminal.terminalNodes.allKeywords.Contains(nativeRandom)) return;
        nativeMenu = ScriptableObject.CreateInstance<TerminalNode>(); nativeMenu.name = "RandomMoonsNativeMenu";
        nativeMenu.displayText = Prompt(); nativeMenu.clearPreviousText = true; nativeMenu.maxCharactersToType = 80;
        nativeMenu.buyItemIndex = nativeMenu.buyVehicleIndex = nativeMenu.buyRerouteToMoon = nativeMenu.shipUnlockableID = nativeMenu.displayPlanetInfo = -1;
        nativeRandom = ScriptableObject.CreateInstance<TerminalKeyword>(); nativeRandom.name = "RandomMoonsKeyword";
        nativeRandom.word = "random"; nativeRandom.specialKeywordResult = nativeMenu;
        // Null entries and any other keyword spelled random, in any case, are removed before the
        // new one is appended, so exactly one random keyword remains.
        terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Where(k => k != null && !string.Equals(k.word, "random", StringComparison.OrdinalIgnoreCase)).Concat([nativeRandom]).ToArray();
        registeredTerminal = terminal;
        Logger.LogInfo($"COMMAND_REGISTERED random keywords={terminal.terminalNodes.allKeywords.Length}");
    }

    /// <summary>
    /// Rebuilds the menu's noun options. Each category word is bound in advance to a route node
    /// picked now, so every showing of the menu draws again.
    /// </summary>
    private void RefreshNativeMenu(Terminal terminal, bool activateChoice = true)
    {
        // Destroys only the objects this method created last time; route nodes belong to the game
        // and are not listed.
        foreach (var o in nativeMenuObjects) if (o != null) UnityEngine.Object.Destroy(o);
        nativeMenuObjects.Clear();
        var noun = new List<CompatibleNoun>();
        foreach (string word in new[] { "mod", "vanilla", "all", "cancel", "random" })
        {
            var key = ScriptableObject.CreateInstance<TerminalKeyword>(); key.word = word; nativeMenuObjects.Add(key);
            // "random" keeps nativeMenu as its result, so choosing it reopens and refreshes the
            // menu.
            var result = nativeMenu;
            var pool = SelectionRules.Filter(Candidates(), word);
            var round = StartOfRound.Instance;
            if (word != "random" && word != "cancel" && round != null && pool.Count > 0)
            {
                var choice = SelectionRules.Pick(pool, history, Identity(round.currentLevel), repeatWeight.Value, random.NextDouble);
                result = ResolveRoute(round.levels[choice.Index], choice.Index);
                FreeNode(result);
            }
            else if (word != "random")
            {
                // cancel, and categories with no eligible moons or no round, get a throwaway
                // message node that is tracked for destruction.
                result = ScriptableObject.CreateInstance<TerminalNode>(); result.clearPreviousText = true;
                result.displayText = word == "cancel" ? "Random route cancelled.\n" : $"No eligible {word} moons. Type random to choose again.\n";
                result.buyItemIndex = result.buyVehicleIndex = result.buyRerouteToMoon = result.shipUnlockableID = result.displayPlanetInfo = -1;
                nativeMenuObjects.Add(result);
            }
            noun.Add(new() { noun = key, result = result });
        }
        // overrideOptions makes the terminal use these nouns for the next word; Parse turns it off
        // when a non-category word arrives.
        nativeMenu.displayText = Prompt(); nativeMenu.overrideOptions = true; nativeMenu.terminalOptions = noun.ToArray();
        if (activateChoice) { awaitingChoice = true; choiceTerminal = terminal; }
        Logger.LogInfo("COMMAND_MENU_LOADED native fallback ready");
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Update))]
    private static class TickPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => Instance?.Update();
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    private static class ParsePatch
    {
        /// <summary>
        /// Runs first, so the random command is handled before other prefixes or the game's parser
        /// see it.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            if (Instance == null) return true;
            try
            {
                if (Instance.Parse(__instance, out var node)) return true;
                __result = node; return false;
            }
            catch (Exception e)
            {
                // A failed parse clears the pending choice and shows a message, so the exception
                // does not reach the terminal.
                Instance.awaitingChoice = false; Instance.Logger.LogError(e);
                __result = Instance.NewResponse("Random route failed safely. See BepInEx/LogOutput.log.\nType random to try again.\n");
                return false;
            }
        }
    }
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
    private static class EnterPatch
    {
        /// <summary>
        /// Opening the terminal frees prices and re-registers the keyword before the player types.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(Terminal __instance) { Instance?.FreeRoutes(); Instance?.RegisterNativeCommand(__instance); }
    }
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
    private static class LobbyPatch
    {
        [HarmonyPostfix] private static void Postfix()
        {
            if (Instance == null) return;
            // Storing this instance as the session stops Update from clearing the history a second
            // time for the same round.
            Instance.history.Clear(); Instance.landing.Reset(); Instance.session = StartOfRound.Instance;
            var terminal = GameObject.FindObjectOfType<Terminal>(); if (terminal != null) Instance.RegisterNativeCommand(terminal);
        }
    }
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents))]
    private static class LandingPatch
    {
        [HarmonyPostfix] private static void Postfix(StartOfRound __instance)
        {
            if (Instance == null || __instance.currentLevel == null) return;
            // The visit is recorded only when landing.Observe accepts this landing.
            if (!Instance.landing.Observe(true)) return;
            string id = Plugin.Identity(__instance.currentLevel);
            Instance.history.Land(id); Instance.Logger.LogInfo($"LANDING_VISIT {id} count={Instance.history.Count(id)}");
        }
    }
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    private static class DescentPatch
    {
        /// <summary>
        /// The observer is reset only when starting from the ship phase, so the coming landing can
        /// be counted.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(StartOfRound __instance) { if (Instance != null && __instance.inShipPhase) Instance.landing.Reset(); }
    }
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
    private static class ExitPatch
    {
        /// <summary>
        /// Leaving the terminal drops a pending choice, so an old random does not capture later
        /// input.
        /// </summary>
        [HarmonyPostfix] private static void Postfix() { if (Instance != null) Instance.awaitingChoice = false; }
    }
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
    private static class PricePatch
    {
        /// <summary>
        /// Runs last among prefixes, so the cost is zeroed after other mods adjust the node and
        /// just before the game checks credits.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Last)] private static void Prefix(TerminalNode node) => FreeNode(node);
    }
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNode))]
    private static class DisplayPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(Terminal __instance, TerminalNode node)
        {
            // Opening the injected menu rebuilds its options and arms the pending choice for this
            // terminal.
            if (Instance != null && ReferenceEquals(node, Instance.nativeMenu)) Instance.RefreshNativeMenu(__instance);
            FreeNode(node);
        }
    }
    // Loader/DawnLib code may cache or recalculate purchase prices directly.
    [HarmonyPatch(typeof(ExtendedLevel), nameof(ExtendedLevel.RoutePrice), MethodType.Setter)]
    private static class LoaderPricePatch
    {
        /// <summary>
        /// Any price written to RoutePrice is replaced with 0 before it is stored.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(ref int value) => value = 0;
    }
    [HarmonyPatch(typeof(ExtendedLevel), nameof(ExtendedLevel.RoutePrice), MethodType.Getter)]
    private static class LoaderPriceReadPatch
    {
        /// <summary>
        /// Each read also frees the level's two route nodes, and the postfix reports 0 whatever the
        /// stored value is.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(ExtendedLevel __instance) { FreeNode(__instance.RouteNode); FreeNode(__instance.RouteConfirmNode); }
        [HarmonyPostfix] private static void Postfix(ref int __result) => __result = 0;
    }
}
