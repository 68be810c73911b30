// Stand-in for the host game's ship terminal: nodes, keywords, the typed-text parser, purchases and routing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText, isConfirmationNode, overrideOptions;
    public int maxCharactersToType = 25, itemCost;
    // -1: none. buyRerouteToMoon: level index the node routes to, -2 for a route confirmation prompt.
    public int buyItemIndex = -1, buyVehicleIndex = -1, buyRerouteToMoon = -1, shipUnlockableID = -1, displayPlanetInfo = -1;
    // Words this node answers while shown (with overrideOptions).
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    // A noun typed alone is read with this verb (e.g. a moon name alone with "route").
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> terminalNodes = new List<TerminalNode>();
}

public class Terminal : MonoBehaviour
{
    public TMPro.TMP_InputField screenText;
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public TerminalNode welcomeNode, unknownWordNode, notEnoughCreditsNode, alreadyThereNode, notInOrbitNode;
    public int groupCredits;
    // Characters the player typed since the last node was shown (they end screenText.text).
    public int textAdded;
    public bool terminalInUse, useCreditsCooldown;
    public string currentText = "";
    public List<int> orderedItemsFromTerminal = new List<int>();
    bool writing;

    void Awake()
    {
        if (screenText == null) return;
        currentText = screenText.text ?? "";
        screenText.onValueChanged.AddListener(TextChanged);
    }

    void TextChanged(string newText)
    {
        newText ??= "";
        if (!writing) textAdded = Mathf.Max(0, textAdded + newText.Length - currentText.Length);
        currentText = newText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        if (welcomeNode != null) LoadNewNode(welcomeNode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal() { terminalInUse = false; }

    // Stand-in input: types the characters one by one into the screen, as a keyboard would.
    public void Type(string input)
    {
        foreach (char c in input) screenText.text += c;
    }

    public void TypeAndSubmit(string input) { Type(input); OnSubmit(); }

    // Enter: the typed sentence is parsed and the node it names is shown (purchases and routes if affordable).
    public void OnSubmit()
    {
        if (!terminalInUse || textAdded <= 0) return;
        var node = ParsePlayerSentence() ?? unknownWordNode;
        if (node == null) return;
        // Only route and item nodes are charged here; a node with only buyVehicleIndex or
        // shipUnlockableID set is shown without any payment, whereas the game's own terminal also
        // charges for vehicles and ship unlockables.
        if (node.buyRerouteToMoon >= 0 || node.buyItemIndex >= 0) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text ?? "";
        string typed = text.Substring(Mathf.Clamp(text.Length - textAdded, 0, text.Length)).Trim().ToLowerInvariant();
        var words = typed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return unknownWordNode;
        if (currentNode != null && currentNode.overrideOptions && currentNode.terminalOptions != null)
            foreach (var option in currentNode.terminalOptions)
                if (option?.noun != null && option.noun.word != null && option.noun.word.StartsWith(words[0])) return option.result;
        var keyword = FindKeyword(words[0]);
        if (keyword == null) return unknownWordNode;
        if (keyword.isVerb)
        {
            var noun = words.Length > 1 ? FindKeyword(words[1]) : null;
            var match = noun == null ? null : keyword.compatibleNouns?.FirstOrDefault(c => c != null && c.noun == noun);
            return match?.result ?? keyword.specialKeywordResult ?? unknownWordNode;
        }
        if (keyword.specialKeywordResult != null) return keyword.specialKeywordResult;
        var byVerb = keyword.defaultVerb == null ? null : keyword.defaultVerb.compatibleNouns?.FirstOrDefault(c => c != null && c.noun == keyword);
        return byVerb?.result ?? unknownWordNode;
    }

    // Exact word first, else a keyword the word (3+ letters) begins.
    TerminalKeyword FindKeyword(string word)
    {
        var all = terminalNodes?.allKeywords;
        if (all == null) return null;
        return all.FirstOrDefault(k => k != null && k.word == word)
            ?? (word.Length >= 3 ? all.FirstOrDefault(k => k != null && k.word != null && k.word.StartsWith(word)) : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        currentNode = node;
        string shown = (node.clearPreviousText ? "" : screenText.text) + "\n\n" + TextPostProcess(node.displayText) + "\n\n";
        writing = true;
        try { screenText.text = shown; }
        finally { writing = false; }
        currentText = screenText.text;
        textAdded = 0;
    }

    // Pays the node's itemCost from groupCredits when affordable, then routes the ship or orders the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        var round = StartOfRound.Instance;
        if (node.buyRerouteToMoon >= 0)
        {
            if (round == null || node.buyRerouteToMoon >= round.levels.Length) { LoadNewNode(unknownWordNode); return; }
            if (round.levels[node.buyRerouteToMoon] == round.currentLevel) { LoadNewNode(alreadyThereNode); return; }
            if (!round.inShipPhase || round.travellingToNewLevel) { LoadNewNode(notInOrbitNode); return; }
        }
        if (groupCredits < node.itemCost) { LoadNewNode(notEnoughCreditsNode); return; }
        groupCredits -= node.itemCost;
        if (node.buyRerouteToMoon >= 0) round.ChangeLevel(node.buyRerouteToMoon);
        else if (node.buyItemIndex >= 0) orderedItemsFromTerminal.Add(node.buyItemIndex);
        LoadNewNode(node);
    }

    /// <summary>
    /// Only the [moonsCatalogue] and [playerCredits] tags are filled in here, and any other
    /// bracketed tag stays in the text as written, whereas the game's own terminal fills in more
    /// tags.
    /// </summary>
    string TextPostProcess(string text)
    {
        text ??= "";
        if (text.Contains("[moonsCatalogue]") && StartOfRound.Instance != null)
            text = text.Replace("[moonsCatalogue]", string.Join("\n", StartOfRound.Instance.levels.Where(l => l != null).Select(l => "* " + l.PlanetName)));
        return text.Replace("[playerCredits]", "$" + groupCredits);
    }
}
