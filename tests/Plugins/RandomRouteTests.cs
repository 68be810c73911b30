/*
 * Exercises the terminal's random-route command against a hosted lobby: the menu and its words,
 * free routing only while the ship is idle in orbit, weighted picks that avoid the current and
 * recently landed moons, landing counts, zeroed route prices, a single native random keyword, the
 * eligibility rules for moons, and the pure selection helpers. Most facts go through Run, which
 * sets two config entries read by reflection from the plugin's Instance, hosts, opens the
 * terminal, and then always closes added moons and restores the defaults. Say submits text and
 * returns the whole screen, so assertions match text that may also hold earlier output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using HarmonyLib;
using LethalLevelLoader;
using RandomMoonsTest;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// 002_RandomMoonsTest: the terminal's free random route, tried at the lobby's terminal.
[Collection("World")]
public class RandomRouteTests
{
    /// <summary>
    /// Looks up the first Terminal in the scene on every access, so a terminal created later in a
    /// test is not returned here.
    /// </summary>
    static Terminal T => Object.FindObjectOfType<Terminal>();
    /// <summary>
    /// The plugin type is found by name, so these tests need no compile-time reference to it;
    /// static members such as Identity are reached through this Traverse.
    /// </summary>
    static Traverse Static => Traverse.Create(AccessTools.TypeByName("RandomMoonsTest.Plugin"));
    static Traverse P => Static.Field("Instance");
    /// <summary>
    /// Reads a ConfigEntry field by name from the plugin's Instance; setting its Value is how Run
    /// changes the excluded scenes and the repeat weight.
    /// </summary>
    static ConfigEntry<T> Entry<T>(string name) => P.Field(name).GetValue<ConfigEntry<T>>();
    static string Here => StartOfRound.Instance.currentLevel.sceneName;
    /// <summary>
    /// Works on the given terminal or, when none is passed, on the scene's; it returns the full
    /// screen text after the submit, so Contains checks see the reply to this word.
    /// </summary>
    static string Say(string text, Terminal t = null) { (t ?? T).TypeAndSubmit(text); return (t ?? T).screenText.text; }
    static TerminalNode Node(string name) => Resources.FindObjectsOfTypeAll<TerminalNode>().First(n => n.name == name);
    /// <summary>
    /// Matches case-insensitively, so R5 can assert with Single that exactly one keyword of any
    /// casing is left.
    /// </summary>
    static TerminalKeyword[] Randoms => T.terminalNodes.allKeywords.Where(k => k.word.ToLower() == "random").ToArray();

    /// <summary>
    /// Makes one node per setup action, for example a buy-item node or an unlockable node, each
    /// priced 1000 with a dollar text, so R4 can check that non-route nodes keep their price.
    /// </summary>
    static TerminalNode[] Priced(params Action<TerminalNode>[] kinds) => kinds.Select(kind =>
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>(); kind(n); n.itemCost = 1000; n.displayText = "$1,000 or $25."; return n;
    }).ToArray();

    static void Host()
    {
        Lobby.Host(); Engine.Frames(2); T.BeginUsingTerminal();
    }

    /// <summary>
    /// The finally block runs even when an assertion fails, so later tests always start from
    /// "CompanyBuilding" and a weight of .01 with no leftover added moons.
    /// </summary>
    static void Run(Action test, string excluded = "CompanyBuilding", float weight = .01f)
    {
        Entry<string>("excludedScenes").Value = excluded; Entry<float>("repeatWeight").Value = weight;
        try { Host(); test(); }
        finally { Moons.Close(); Entry<string>("excludedScenes").Value = "CompanyBuilding"; Entry<float>("repeatWeight").Value = .01f; }
    }

    static void LandOn(SelectableLevel level)
    {
        // Routing, landing, one frame, leaving and one more frame makes a full visit, which R2 and
        // R3 need so the landing is recorded in the history.
        Lobby.RouteTo(level.levelID); Lobby.Land(); Engine.Frame(); Lobby.Leave(); Engine.Frame();
    }

    [Fact]
    public void R1_MenuWordsStayOnTheTerminalThatAskedAndACategoryRoutesFreeWhenIdleInOrbit() => Run(() =>
    {
        // No modded moons exist yet, so the mod line of the menu reports it as unavailable.
        var menu = Say("random");
        Assert.Contains("mod     — unavailable (no eligible modded moons)", menu);
        Assert.Contains("vanilla — random vanilla moon\nall     — either kind\n\ncancel  — exit", menu);
        var none = Say("mod");
        Assert.Contains("No eligible mod moons available.", none);
        Assert.Contains("RANDOM MOONS", none);
        // Each exit word is tried with a freshly opened menu, since a cancel closes the open
        // choice.
        foreach (var word in new[] { "cancel", "back", "deny" })
        {
            Say("random");
            Assert.Contains("Random route cancelled.", Say(word));
        }
        Say("random");
        // A word that is not a menu option falls through to the game, which shows its usual moons
        // list.
        Assert.Contains("Moons:\n* Company Building", Say("moons"));
        // A second terminal's words go to the game; the asking terminal keeps its open choice.
        var first = T;
        // The object is kept inactive while its parts are added; Unity runs a component's Awake
        // only when its object becomes active, so the terminal starts up with its screen and
        // keyword set already in place.
        var g = new GameObject("OtherTerminal"); g.SetActive(false);
        var other = g.AddComponent<Terminal>();
        other.screenText = g.AddComponent<TMP_InputField>(); other.terminalNodes = first.terminalNodes; other.unknownWordNode = first.unknownWordNode;
        g.SetActive(true); other.BeginUsingTerminal();
        try
        {
            Say("random", first);
            // The other terminal never opened the menu, so its "vanilla" reaches the game as an
            // unknown word and the ship stays on Offense.
            Assert.Contains("Unknown command.", Say("vanilla", other));
            Assert.Equal("Level7Offense", Here);
            Say("vanilla", first);
            Assert.NotEqual("Level7Offense", Here);
        }
        finally { Object.DestroyImmediate(g); }
        // With a modded moon, a category routes free, but only when the ship is idle in orbit.
        var round = StartOfRound.Instance; var mark = World.Mark();
        var zeta = Moons.Custom("Zeta");
        Assert.DoesNotContain("unavailable", Say("random"));
        // Each tuple names an object, a field and the value that makes the ship busy; note that
        // inShipPhase is busy when false. The field is set, mod is refused, and the field is put
        // back before the next case.
        foreach (var (o, field, busy) in new (object, string, bool)[] { (round, "inShipPhase", false), (round, "travellingToNewLevel", true), (round, "beganLoadingNewLevel", true),
            (round, "shipIsLeaving", true), (round, "isChallengeFile", true), (RoundManager.Instance, "dungeonIsGenerating", true), (T, "useCreditsCooldown", true) })
        {
            Traverse.Create(o).Field(field).SetValue(busy);
            Assert.Contains("Wait until the ship is idle in orbit, then enter mod again.", Say("mod"));
            Traverse.Create(o).Field(field).SetValue(!busy);
        }
        // With every flag restored, mod routes to Zeta as the only modded moon, and the credits
        // still read 300 afterwards.
        Assert.Contains("Routing to Zeta for $0.", Say("mod"));
        Assert.Equal(("Zeta", 300), (Here, T.groupCredits));
        Assert.Equal(1, World.CountSince(mark, "RANDOM_ROUTE category=mod scene=Zeta"));
        Say("random");
        // Zeta is now both current and the only eligible moon, so there is nowhere else to go.
        Assert.Contains("Already orbiting Zeta, the only eligible moon.", Say("mod"));
        Say("random");
        // The Dawn purchase predicate now throws; the "all" choice must report the failure, log
        // the exception text and leave the ship where it was.
        Moons.Moon(zeta.SelectableLevel, "test", null).DawnPurchaseInfo.PurchasePredicate = new PurchasePredicate(() => throw new InvalidOperationException("predicate broke"));
        Assert.Contains("Random route failed safely.", Say("all"));
        Assert.True(World.CountSince(mark, "predicate broke") > 0);
        Assert.Equal("Zeta", Here);
    });

    [Fact]
    public void R2_PicksFavourTheLeastVisitedAndNeverTheCurrentMoon() => Run(() =>
    {
        // Four custom moons are added; Mb and Mc get landings (Mc last), and the ship is then
        // routed to Md.
        var m = new[] { "Ma", "Mb", "Mc", "Md" }.Select(s => Moons.Custom(s).SelectableLevel).ToArray();
        LandOn(m[1]); LandOn(m[2]); Lobby.RouteTo(m[3].levelID);
        var picks = new Dictionary<string, int> { ["Ma"] = 0, ["Mb"] = 0, ["Mc"] = 0 };
        // Routing back to Md after every pick keeps Md the current moon, so it is never picked.
        // Picks only route and do not land, so the landing history stays the same across all 400
        // draws.
        for (int i = 0; i < 400; i++) { Say("random"); Say("mod"); picks[Here]++; Lobby.RouteTo(m[3].levelID); }
        // Weights 1 : .25 (visited) : .0625 (visited, last landed), so about 305 : 76 : 19.
        Assert.InRange(picks["Ma"], 262, 348);
        Assert.InRange(picks["Mb"], 40, 115);
        Assert.InRange(picks["Mc"], 3, 45);
    }, weight: .25f);

    [Fact]
    public void R3_EachLandingCountsOnceUntilANewRoundClearsTheCounts() => Run(() =>
    {
        var round = StartOfRound.Instance; var mark = World.Mark();
        // Identity is a static method on the plugin that gives the key used in the LANDING_VISIT
        // log lines.
        var a = Moons.Custom("Ha").SelectableLevel; var id = Static.Method("Identity", a).GetValue<string>();
        Func<int, int> seen = n => World.CountSince(mark, $"LANDING_VISIT {id} count={n}");
        // Two full landings log count=1 and count=2.
        LandOn(a); LandOn(a);
        // Seen by the Update poll alone, then a descent (StartGame) with no poll in between.
        Lobby.RouteTo(a.levelID); round.shipHasLanded = true; Engine.Frame();
        round.shipHasLanded = false; Lobby.Land(); Engine.Frame();
        Assert.Equal(new[] { 1, 1, 1, 1, 0 }, new[] { 1, 2, 3, 4, 5 }.Select(seen));
        // Starting a new round clears the counts, so the next landing logs count=1 again.
        Lobby.Leave(); round.Start(); LandOn(a);
        // Hosting again also starts from zero; the moon is added to the new level list so it can
        // be routed to, and its landing logs count=1 for the third time.
        Host(); StartOfRound.Instance.levels = StartOfRound.Instance.levels.Append(a).ToArray(); LandOn(a);
        Assert.Equal((3, 1), (seen(1), seen(2)));
    });

    [Fact]
    public void R4_RouteNodesCostNothingWhileItemsKeepTheirPrices() => Run(() =>
    {
        var prompt = Node("Level7OffenseLevelRoute"); var receipt = Node("134340PlutoLevelRouteConfirm");
        // The Offense route prompt already shows $0, which proves the rewrite ran before any
        // command.
        Assert.Equal((0, "The cost to route to Offense is $0.\n\nPlease CONFIRM or DENY.\n"), (prompt.itemCost, prompt.displayText));
        var kept = Priced(n => n.buyItemIndex = 0, n => n.buyVehicleIndex = 0, n => n.shipUnlockableID = 2);
        // The prompt is given a price again; the next command, "moons", must set it back to 0 and
        // "$0".
        prompt.itemCost = 1700; prompt.displayText = "$1,700";
        Say("moons");
        Assert.Equal((0, "$0"), (prompt.itemCost, prompt.displayText));
        // A receipt priced 5000 still routes to Pluto and the credits still read 300, so the price
        // is zeroed before the affordability check.
        receipt.itemCost = 5000; T.LoadNewNodeIfAffordable(receipt);
        Assert.Equal(("134340Pluto", 300), (Here, T.groupCredits));
        // Only the dollar amount in free text is replaced; the rest of the line stays as it was.
        prompt.displayText = "Cinder: landing fee $1,500, weather clear."; T.LoadNewNode(prompt);
        Assert.Contains("Cinder: landing fee $0, weather clear.", T.screenText.text);
        foreach (var n in kept) { Assert.Equal((1000, "$1,000 or $25."), (n.itemCost, n.displayText)); Object.DestroyImmediate(n); }
        // The same rule holds through LethalLevelLoader's extended level: a route price of 500
        // leaves the route node at 0, and a confirm node set to 900 reads back 0 with the route
        // price.
        var e = PatchedContent.GetExtendedLevel(StartOfRound.Instance.levels[1]);
        e.RoutePrice = 500;
        Assert.Equal(0, e.RouteNode.itemCost);
        e.RouteConfirmNode.itemCost = 900;
        Assert.Equal((0, 0), (e.RoutePrice, e.RouteConfirmNode.itemCost));
        var moon = LethalContent.Moons.Values.First(m => m.Level == e.SelectableLevel);
        moon.DawnPurchaseInfo.Cost = new SimpleProvider<int>(800);
        // For a Dawn moon, a price update after setting its cost to 800 leaves the cost provider,
        // the route node and the receipt node all at 0.
        MoonRegistrationHandler.UpdateMoonPrice(moon);
        Assert.Equal((0, 0, 0), (moon.DawnPurchaseInfo.Cost.Provide(), moon.RouteNode.itemCost, moon.ReceiptNode.itemCost));
        moon.DawnPurchaseInfo.Cost = new SimpleProvider<int>(800); moon.ReceiptNode.itemCost = 800;
        // Typing "random" is also enough to zero a cost that was set again after the last update.
        T.Type("random");
        Assert.Equal((0, 0), (moon.DawnPurchaseInfo.Cost.Provide(), moon.ReceiptNode.itemCost));
    });

    [Fact]
    public void R5_OneNativeRandomKeywordOpensTheMenuWhoseOptionsRoute() => Run(() =>
    {
        // Only one random keyword is present, and its special result is the menu node.
        var menu = Randoms.Single().specialKeywordResult;
        Assert.Equal(new[] { "mod", "vanilla", "all", "cancel", "random" }, menu.terminalOptions.Select(o => o.noun.word));
        var options = menu.terminalOptions.ToDictionary(o => o.noun.word, o => o.result);
        // The vanilla option routes straight to a moon id above 1 with no confirm step, while mod
        // shows a no-moons message because Offense is excluded in this test as well.
        Assert.True(options["vanilla"].buyRerouteToMoon > 1 && !options["vanilla"].isConfirmationNode);
        Assert.Contains("No eligible mod moons.", options["mod"].displayText);
        // The random option leads back to the same menu node, so typing it again from the menu
        // re-opens it.
        Assert.Equal(("Random route cancelled.\n", menu), (options["cancel"].displayText, options["random"]));
        // Each action is a moment when the keyword set can be replaced: starting terminal use,
        // loading and unloading a scene, and starting a round. Before each one the plugin's
        // keyword is swapped for a differently cased stale one; afterwards exactly one random
        // keyword is left and it points to the plugin's menu.
        foreach (Action again in new Action[] { T.BeginUsingTerminal, () => Scenes.Unload(Scenes.Load("RandomRouteExtra", s => { }).name), () => StartOfRound.Instance.Start() })
        {
            var old = ScriptableObject.CreateInstance<TerminalKeyword>(); old.word = "RanDom";
            T.terminalNodes.allKeywords = T.terminalNodes.allKeywords.Where(k => k.word != "random").Append(old).ToArray();
            again();
            Assert.Equal("RandomMoonsNativeMenu", Randoms.Single().specialKeywordResult.name);
            Object.DestroyImmediate(old);
        }
        menu = Randoms.Single().specialKeywordResult; var before = menu.terminalOptions;
        T.LoadNewNode(menu);
        // Loading the menu rebuilds its options array, so it is a new object; the assignment
        // inside the call keeps the new array for the next check.
        Assert.NotSame(before, before = menu.terminalOptions);
        var pluto = Node("134340PlutoLevelRouteConfirm"); pluto.itemCost = 900;
        // Typing "random" zeroes the Pluto receipt price and rebuilds the options once more.
        T.Type("random");
        Assert.Equal(0, pluto.itemCost);
        Assert.NotSame(before, menu.terminalOptions);
    }, "CompanyBuilding,Level7Offense");

    [Fact]
    public void R6_OnlyEligibleMoonsAreOfferedAndChangesAreLogged() => Run(() =>
    {
        var mark = World.Mark();
        // Each added moon breaks one eligibility rule: an empty scene, a company selling tag, a
        // Dawn selling tag, a locked or removed route, a demo lock, no scrap, no day clock, an
        // excluded scene, no confirm node, and a failed or hidden-failed Dawn purchase. Hidden,
        // DawnMod, DawnVanilla and Plain stay eligible.
        Moons.Add("NoScene").sceneName = "";
        Moons.Custom("SellTag", "x:Company-Moon");
        Moons.Moon(Moons.Custom("SellDawn").SelectableLevel, "lib", null, "selling_moon");
        Moons.Custom("Locked").IsRouteLocked = true;
        Moons.Custom("Removed").IsRouteRemoved = true;
        Moons.Custom("Demo").SelectableLevel.lockedForDemo = GameNetworkManager.Instance.isDemo = true;
        Moons.Custom("NoScrap").SelectableLevel.spawnEnemiesAndScrap = false;
        var timed = Moons.Custom("NoTime").SelectableLevel;
        timed.planetHasTime = false;
        Moons.Custom("Skipped");
        Object.DestroyImmediate(Moons.Custom("NoNode").RouteConfirmNode);
        foreach (var (name, result) in new (string, PurchaseResult)[] { ("Failed", new FailedPurchaseResult()), ("HiddenFail", new HiddenPurchaseResult(true)), ("Hidden", new HiddenPurchaseResult()) })
            Moons.Moon(Moons.Custom(name).SelectableLevel, "lib", result);
        Moons.Moon(Moons.Add("DawnMod"), "lib");
        Moons.Moon(Moons.Add("DawnVanilla"), "vanilla");
        Moons.Custom("Plain");
        Say("random");
        // Of 23 registered moons, 9 are eligible: 3 modded and 6 vanilla.
        Assert.Equal(1, World.CountSince(mark, "AUTO_MOONS_DISCOVERED registered=23 eligible=9 modded=3 vanilla=6"));
        var offered = P.Method("Candidates").GetValue<List<MoonChoice>>();
        // Candidates returns the offered moons in this order, with the vanilla moons first.
        Assert.Equal("Offense 134340 Pluto 8 Pan 2 Venus 7 Tyaur Hidden DawnMod DawnVanilla Plain", string.Join(" ", offered.Select(m => m.Name)));
        Assert.Equal("Hidden DawnMod Plain", string.Join(" ", offered.Where(m => m.Modded).Select(m => m.Name)));
        // The first Say, with nothing changed, logs no new discovery; once NoTime gets a clock,
        // the next Say logs a discovery with 10 eligible and 4 modded, so discoveries are logged
        // only when the result changes.
        Say("random"); timed.planetHasTime = true; Say("random");
        Assert.Equal(2, World.CountSince(mark, "AUTO_MOONS_DISCOVERED"));
        Assert.Equal(1, World.CountSince(mark, "eligible=10 modded=4"));
    }, " , skipped,15PUCK ,");

    [Fact]
    public void R7_DestroyingTheBootstrapKeepsTheCommand()
    {
        var bootstrap = Chainloader.PluginInfos["melmetec.randommoonstest"].Instance;
        // Unity's Destroy takes effect at the end of the frame, so a frame is run before the log
        // is checked.
        if (bootstrap != null) { Object.Destroy(bootstrap.gameObject); Engine.Frame(); }
        Assert.True(World.Logged("BOOTSTRAP_DESTROYED runtime retained=True"));
        Run(() =>
        {
            // The command still opens and routes after the bootstrap object is gone.
            Say("random"); Say("all");
            Assert.NotEqual("Level7Offense", Here);
        });
    }

    static MoonChoice C(string id, bool mod = false) => new MoonChoice { Id = id, Name = id, Modded = mod };

    [Fact]
    public void FilterKeepsTheCategoryAndTheFirstOfEachIdIgnoringCase()
    {
        // The ids "A" and "a" clash when case is ignored. "all" keeps A and B and drops a as a
        // repeat of A. "vanilla" filters first, so a is kept next to B. "Mod" yields nothing, so
        // the category name must match exactly.
        var pool = new[] { C("A", true), C("B"), C("a") };
        Assert.Equal(new[] { "A B", "A", "B a", "" }, new[] { "all", "mod", "vanilla", "Mod" }.Select(c => string.Join(" ", SelectionRules.Filter(pool, c).Select(m => m.Id))));
    }

    [Fact]
    public void PickClampsTheRepeatWeightAndTakesTheCurrentMoonOnlyWhenAlone()
    {
        // The history holds B and then C, so C is the last landing; the current moon is given as
        // "d", which still rules out D.
        var h = new LandingHistory(); h.Land("B"); h.Land("C");
        var pool = new[] { C("A"), C("B"), C("C"), C("D") };
        string Pick(double weight, double draw) => SelectionRules.Pick(pool, h, "d", weight, () => draw).Id;
        // RepeatWeight is clamped to [1e-6, 1].
        Assert.Equal(("B", "B"), (Pick(5, .5), Pick(0, .99999999)));
        // An empty pool gives null rather than throwing.
        Assert.Null(SelectionRules.Pick(new MoonChoice[0], h, "", 1, () => 0));
        // When the current moon is the only choice, even after "D" and "d" collapse into one id,
        // it is returned.
        Assert.Equal(("D", "D"), (SelectionRules.Pick(new[] { C("D") }, h, "D", 1, () => 0).Id, SelectionRules.Pick(new[] { C("D"), C("d") }, h, "D", 1, () => 0).Id));
    }

    [Theory]
    [InlineData("companybuilding", null, true)]
    [InlineData("Moon", "company:forest", false)]
    [InlineData("Moon", "sellingpoint", false)]
    public void SellingDestinationsGoByTheCompanySceneOrTheLastPartOfATag(string scene, string tag, bool selling) =>
        Assert.Equal(selling, SelectionRules.IsSellingDestination(scene, tag == null ? null : new[] { tag }));
}
