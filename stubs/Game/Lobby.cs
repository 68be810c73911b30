// Stand-in only (no counterpart in the host game's code): hosts a lobby the way the game does - ship scene, levels, terminal, local player, host network - and drives routing, landing and leaving.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Lobby
{
    public const string ShipScene = "SampleSceneRelay";
    // Level index = levelID: planet name, scene, terminal word, route price.
    static readonly (string planet, string scene, string word, int price)[] Moons =
    {
        ("Company Building", "CompanyBuilding", "company", 0),
        ("Offense", "Level7Offense", "offense", 700),
        ("134340 Pluto", "134340Pluto", "pluto", 0),
        ("8 Pan", "8Pan", "pan", 0),
        ("2 Venus", "2Venus", "venus", 0),
        ("15 Puck", "15Puck", "puck", 0),
        ("7 Tyaur", "7Tyaur", "tyaur", 0),
    };
    public const int StartLevel = 1;
    public static readonly string[] VanillaFlows = { "Level1Flow", "Level2Flow", "Level3Flow" };
    static readonly List<Object> made = new List<Object>();
    static NetworkManager network;

    // Loads the ship scene with everything wired; a caller's own SceneManager.Content for it runs after.
    public static void Host()
    {
        Close();
        SceneManager.Content.TryGetValue(ShipScene, out var extra);
        SceneManager.Content[ShipScene] = scene => { Build(); extra?.Invoke(scene); };
        // Content is restored right after LoadScene, so its callback must already have run by
        // then. Unity's own LoadScene finishes loading only on the next frame, and Unity's
        // SceneManager has no Content table.
        try { SceneManager.LoadScene(ShipScene, LoadSceneMode.Additive); }
        finally { if (extra != null) SceneManager.Content[ShipScene] = extra; else SceneManager.Content.Remove(ShipScene); }
    }

    public static void RouteTo(int levelId) => StartOfRound.Instance.ChangeLevel(levelId);
    public static void Land() => StartOfRound.Instance.StartGame();
    // Runs frames through the take-off until the ship is in orbit.
    public static void Leave()
    {
        var round = StartOfRound.Instance;
        round.ShipLeave();
        while (round.shipIsLeaving) Engine.Frame();
    }

    public static void Close()
    {
        var round = StartOfRound.Instance;
        if (round != null && !string.IsNullOrEmpty(round.loadedLevelScene)) Unload(round.loadedLevelScene);
        if (network != null) { network.Shutdown(); if (NetworkManager.Singleton == network) NetworkManager.SetSingleton(null); }
        network = null;
        // Objects first (their OnDestroy clears the managers' Instance statics), then the assets.
        foreach (var o in made.OfType<GameObject>()) if (o != null) Object.DestroyImmediate(o);
        foreach (var o in made) if (o != null) Object.DestroyImmediate(o);
        made.Clear();
        Unload(ShipScene);
    }

    static void Unload(string name)
    {
        var scene = SceneManager.GetSceneByName(name);
        if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
    }

    static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        made.Add(asset);
        return asset;
    }

    // Objects are built inactive, wired, then activated, so Awake sees the wiring as with a prefab.
    static GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        made.Add(go);
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static void Build()
    {
        var netObject = Root("NetworkManager");
        network = netObject.AddComponent<NetworkManager>();
        netObject.SetActive(true);
        network.StartHost();
        NetworkManager.SetSingleton(network);

        // The ship: floor, cabin bounds and landing point under one assembly.
        var environment = Root("Environment");
        var hangar = Child(environment, "HangarShip", Vector3.zero);
        var animator = hangar.AddComponent<Animator>();
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "ShipFloor";
        floor.transform.SetParent(hangar.transform, false);
        floor.transform.localPosition = new Vector3(0f, -0.25f, 0f);
        floor.transform.localScale = new Vector3(16f, 0.5f, 8f);
        var cabin = Child(hangar, "ShipInnerRoomBounds", new Vector3(0f, 2f, 0f)).AddComponent<BoxCollider>();
        cabin.isTrigger = true;
        cabin.size = new Vector3(12f, 4f, 7f);
        var landing = Child(environment, "ShipLandingPosition", Vector3.zero);
        environment.SetActive(true);

        // The local player, owned by the host (client 0).
        var playerObject = Root("Player");
        playerObject.layer = 3;
        playerObject.transform.position = new Vector3(0f, 0.02f, 0f);
        var controller = playerObject.AddComponent<CharacterController>();
        controller.center = new Vector3(0f, 1.28f, 0f);
        controller.height = 2.5f;
        controller.radius = 0.5f;
        controller.stepOffset = 0.3f;
        var playerNetwork = playerObject.AddComponent<NetworkObject>();
        var player = playerObject.AddComponent<PlayerControllerB>();
        var container = Child(playerObject, "CameraContainer", new Vector3(0f, 2.2f, 0f));
        player.gameplayCamera = Child(container, "MainCamera", Vector3.zero).AddComponent<Camera>();
        player.cameraContainerTransform = container.transform;
        player.playerModelArmsMetarig = Child(playerObject, "ArmsMetarig", new Vector3(0f, 2.2f, 0f)).transform;
        player.thisController = controller;
        player.thisPlayerBody = playerObject.transform;
        player.isPlayerControlled = true;
        player.isInHangarShipRoom = true;
        player.isInElevator = true;
        playerObject.SetActive(true);
        playerNetwork.SpawnAsPlayerObject(NetworkManager.ServerClientId);

        var levels = Moons.Select((m, i) => Level(i, m.planet, m.scene)).ToArray();

        var systems = Root("Systems");
        var round = Child(systems, "StartOfRound", Vector3.zero).AddComponent<StartOfRound>();
        round.levels = levels;
        round.currentLevelID = StartLevel;
        round.currentLevel = levels[StartLevel];
        round.localPlayerController = player;
        round.allPlayerScripts = new[] { player };
        round.shipInnerRoomBounds = cabin;
        round.elevatorTransform = hangar.transform;
        round.shipLandingPosition = landing.transform;
        round.shipAnimator = animator;
        var map = Child(systems, "MapScreen", Vector3.zero).AddComponent<ManualCameraRenderer>();
        map.mapCamera = Child(map.gameObject, "MapCamera", new Vector3(0f, 100f, 0f)).AddComponent<Camera>();
        map.mapCamera.enabled = false;
        map.radarTargets.Add(new TransformAndName(player.transform, player.playerUsername));
        map.targetedPlayer = player;
        round.mapScreen = map;

        var time = Child(systems, "TimeOfDay", Vector3.zero).AddComponent<TimeOfDay>();
        time.currentLevel = round.currentLevel;
        time.sunDirect = Child(time.gameObject, "SunDirect", Vector3.zero).AddComponent<Light>();
        time.sunDirect.type = LightType.Directional;

        var rounds = Child(systems, "RoundManager", Vector3.zero).AddComponent<RoundManager>();
        rounds.currentLevel = round.currentLevel;
        rounds.dungeonGenerator = Child(systems, "DungeonGenerator", new Vector3(0f, -200f, 0f)).AddComponent<RuntimeDungeon>();
        rounds.dungeonFlowTypes = VanillaFlows.Select(f => new IndoorMapType { dungeonFlow = Asset<DungeonFlow>(f) }).ToArray();

        var hud = Child(systems, "HUDManager", Vector3.zero).AddComponent<HUDManager>();
        var canvas = Child(systems, "Canvas", Vector3.zero).AddComponent<Canvas>();
        hud.weightCounter = Child(canvas.gameObject, "WeightCounter", Vector3.zero).AddComponent<TextMeshProUGUI>();
        hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
        hud.shipAlarmHornSFX = AudioClip.Create("ShipAlarmHorn", 22050, 1, 22050, false);
        made.Add(hud.shipAlarmHornSFX);

        var game = Child(systems, "GameNetworkManager", Vector3.zero).AddComponent<GameNetworkManager>();
        game.localPlayerController = player;
        game.isHostingGame = true;

        var terminal = Child(systems, "Terminal", Vector3.zero).AddComponent<Terminal>();
        terminal.screenText = Child(terminal.gameObject, "ScreenText", Vector3.zero).AddComponent<TMP_InputField>();
        terminal.groupCredits = 300;
        BuildNodes(terminal, levels);
        systems.SetActive(true);
    }

    static SelectableLevel Level(int id, string planet, string scene)
    {
        var level = Asset<SelectableLevel>(scene + "Level");
        level.levelID = id;
        level.PlanetName = planet;
        level.sceneName = scene;
        bool company = scene == "CompanyBuilding";
        level.spawnEnemiesAndScrap = level.planetHasTime = !company;
        level.riskLevel = company ? "Safe" : "B";
        if (!company)
            level.dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 300 }, new IntWithRarity { id = 1, rarity = 100 }, new IntWithRarity { id = 2, rarity = 100 } };
        return level;
    }

    static TerminalNode Node(string name, string text, bool clear = true)
    {
        var node = Asset<TerminalNode>(name);
        node.displayText = text;
        node.clearPreviousText = clear;
        return node;
    }

    static TerminalKeyword Word(string word, bool verb = false, TerminalNode result = null)
    {
        var keyword = Asset<TerminalKeyword>(word + "Keyword");
        keyword.word = word;
        keyword.isVerb = verb;
        keyword.specialKeywordResult = result;
        return keyword;
    }

    // For each level: a route prompt (confirmation, buyRerouteToMoon -2) whose "confirm" option leads
    // to the node that routes to the level's index; "route <moon>" or the moon's word alone opens it.
    static void BuildNodes(Terminal terminal, SelectableLevel[] levels)
    {
        var list = Asset<TerminalNodesList>("TerminalNodesList");
        terminal.welcomeNode = Node("WelcomeNode", "Welcome to the ship terminal.\nType \"moons\" to see where the autopilot can route.\n");
        terminal.unknownWordNode = Node("UnknownWordNode", "Unknown command.\n");
        terminal.notEnoughCreditsNode = Node("NotEnoughCreditsNode", "You cannot afford this.\nYour balance is [playerCredits].\n");
        terminal.alreadyThereNode = Node("AlreadyThereNode", "The ship is already at this moon.\n");
        terminal.notInOrbitNode = Node("NotInOrbitNode", "The ship must be in orbit to route.\n");
        var cancel = Node("CancelRouteNode", "You have cancelled the order.\n", false);
        var confirm = Word("confirm");
        var deny = Word("deny");
        var route = Word("route", true);
        var keywords = new List<TerminalKeyword> { route, confirm, deny, Word("moons", false, Node("MoonsCatalogue", "Moons:\n[moonsCatalogue]\n")) };
        var nouns = new List<CompatibleNoun>();
        for (int i = 0; i < levels.Length; i++)
        {
            var level = levels[i];
            int price = Moons[i].price;
            string cost = "$" + price.ToString("#,0", CultureInfo.InvariantCulture);
            var receipt = Node(level.name + "RouteConfirm", $"Routing autopilot to {level.PlanetName}.\nYour new balance is [playerCredits].\n");
            receipt.buyRerouteToMoon = i;
            receipt.itemCost = price;
            var prompt = Node(level.name + "Route", $"The cost to route to {level.PlanetName} is {cost}.\n\nPlease CONFIRM or DENY.\n");
            prompt.isConfirmationNode = true;
            prompt.buyRerouteToMoon = -2;
            prompt.displayPlanetInfo = i;
            prompt.itemCost = price;
            prompt.overrideOptions = true;
            prompt.terminalOptions = new[] { new CompatibleNoun { noun = confirm, result = receipt }, new CompatibleNoun { noun = deny, result = cancel } };
            var moon = Word(Moons[i].word);
            moon.defaultVerb = route;
            keywords.Add(moon);
            nouns.Add(new CompatibleNoun { noun = moon, result = prompt });
        }
        route.compatibleNouns = nouns.ToArray();
        list.allKeywords = keywords.ToArray();
        list.terminalNodes = made.OfType<TerminalNode>().ToList();
        terminal.terminalNodes = list;
    }
}
