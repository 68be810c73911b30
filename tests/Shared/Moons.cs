using System;
using System.Collections.Generic;
using System.Linq;
using Dawn;
using LethalLevelLoader;
using UnityEngine;
using Object = UnityEngine.Object;

// Lobby input for the terminal's routes: extra levels appended to the hosted lobby with their route
// prompt and confirm node, registered with LethalLevelLoader (content type, tags) and DawnLib.
public static class Moons
{
    static readonly List<Object> made = new List<Object>();

    static T Make<T>(string name) where T : ScriptableObject
    {
        var o = ScriptableObject.CreateInstance<T>(); o.name = name; made.Add(o); return o;
    }

    // A level at the next index; the prompt ("$1,500"-style price) confirms to the node that reroutes to it.
    public static SelectableLevel Add(string scene, int price = 1500)
    {
        var round = StartOfRound.Instance;
        var level = Make<SelectableLevel>(scene);
        level.PlanetName = level.sceneName = scene;
        level.levelID = round.levels.Length;
        var confirm = Make<TerminalNode>(scene + "Confirm");
        confirm.buyRerouteToMoon = level.levelID; confirm.itemCost = price; confirm.clearPreviousText = true;
        confirm.displayText = $"Routing to {scene} for ${price:#,0}.\n";
        var prompt = Make<TerminalNode>(scene + "Route");
        prompt.isConfirmationNode = prompt.overrideOptions = true; prompt.buyRerouteToMoon = -2;
        prompt.displayPlanetInfo = level.levelID; prompt.itemCost = price;
        prompt.displayText = $"The cost to route to {scene} is ${price:#,0}.\n";
        var word = Object.FindObjectOfType<Terminal>().terminalNodes.allKeywords.First(k => k.word == "confirm");
        prompt.terminalOptions = new[] { new CompatibleNoun { noun = word, result = confirm } };
        round.levels = round.levels.Append(level).ToArray();
        return level;
    }

    public static ExtendedLevel Custom(string scene, params string[] tags) => PatchedContent.RegisterExtendedLevel(Add(scene), ContentType.Custom, tags);

    public static DawnMoonInfo Moon(SelectableLevel level, string space, PurchaseResult result = null, params string[] tags) =>
        DawnLib.DefineMoon(NamespacedKey<DawnMoonInfo>.From(space, level.name), level, result == null ? null : new PurchasePredicate(() => result), tags.Select(t => NamespacedKey.From(space, t)).ToArray());

    // Closes the lobby and drops everything made here with its registry entries.
    public static void Close()
    {
        Lobby.Close();
        foreach (var o in made) if (o != null) Object.DestroyImmediate(o);
        made.Clear();
        PatchedContent.ExtendedLevels.RemoveAll(e => e.SelectableLevel == null);
        foreach (var m in LethalContent.Moons.Values.Where(m => m.Level == null).ToList()) LethalContent.Moons.Remove(m.Key);
    }
}
