// Stand-in for the host game's round managers: StartOfRound (routing, landing, leaving), TimeOfDay, RoundManager, GameNetworkManager, HUDManager.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

/// <summary>
/// Runs a round through orbit, landing and take-off. ChangeLevel routes to a level only while in
/// orbit. StartGame loads that level's scene additively, has RoundManager generate the interior and
/// outside objects, and starts TimeOfDay's clock. ShipLeave waits four seconds before EndOfGame
/// unloads the level, revives and teleports players, and returns to orbit. Each manager sets its
/// static Instance in Awake and clears it in OnDestroy only if it still refers to itself.
/// HUDManager records tips in a list under a single on-screen timer.
/// </summary>
public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID, randomMapSeed;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, travellingToNewLevel, beganLoadingNewLevel, isChallengeFile;
    public bool allowLocalPlayerDeath = true, shipDoorsEnabled;
    public Collider shipInnerRoomBounds;
    public Transform elevatorTransform, shipLandingPosition;
    public Animator shipAnimator;
    public ManualCameraRenderer mapScreen;
    public int allPlayersCollideWithMask = ~(1 << 3), playersMask = 1 << 3;
    // The scene of the level the ship is on, while landed.
    public string loadedLevelScene;

    void Awake() => Instance = this;

    void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null) localPlayerController = local;
        if (currentLevel == null && levels.Length > 0) ChangeLevel(Mathf.Clamp(currentLevelID, 0, levels.Length - 1));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (localPlayerController == null && GameNetworkManager.Instance != null) localPlayerController = GameNetworkManager.Instance.localPlayerController;
    }

    // Routes the ship (in orbit) to levels[levelID].
    public void ChangeLevel(int levelID)
    {
        if (levelID < 0 || levelID >= levels.Length || levels[levelID] == null || !inShipPhase) return;
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevel = currentLevel;
    }

    // Descent from orbit and landing: loads the level's scene, generates the interior, starts the day clock.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase || currentLevel == null || string.IsNullOrEmpty(currentLevel.sceneName)) return;
        inShipPhase = false; travellingToNewLevel = false; beganLoadingNewLevel = true;
        randomMapSeed = Random.Range(1, 100000000);
        var round = RoundManager.Instance;
        if (round != null) { round.currentLevel = currentLevel; round.totalScrapValueInLevel = 0; }
        loadedLevelScene = currentLevel.sceneName;
        SceneManager.LoadScene(loadedLevelScene, LoadSceneMode.Additive);
        beganLoadingNewLevel = false;
        if (round != null && currentLevel.spawnEnemiesAndScrap) { round.GenerateNewFloor(); round.SpawnOutsideHazards(); }
        shipHasLanded = true; shipDoorsEnabled = true;
        var time = TimeOfDay.Instance;
        if (time != null)
        {
            time.currentLevel = currentLevel;
            time.currentDayTime = 0f;
            time.currentDayTimeStarted = currentLevel.planetHasTime;
            time.UpdateClock();
        }
        OnShipLandedMiscEvents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        foreach (var player in allPlayerScripts)
            if (player != null) player.SetAllItemsInElevator(player.isInHangarShipRoom, player.isInElevator);
    }

    // The ship takes off: the level stays loaded with shipIsLeaving set for a few seconds, then the day ends.
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipIsLeaving = true; shipDoorsEnabled = false;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTimeStarted = false;
        StartCoroutine(TakeOff());
    }

    IEnumerator TakeOff()
    {
        yield return new WaitForSeconds(4f);
        if (shipIsLeaving) EndOfGame();
    }

    // Unloads the level, brings everyone back aboard alive and returns the ship to orbit.
    public void EndOfGame()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.UnloadLevel();
        if (!string.IsNullOrEmpty(loadedLevelScene))
        {
            var scene = SceneManager.GetSceneByName(loadedLevelScene);
            if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
        }
        loadedLevelScene = null;
        SceneManager.SetActiveScene(gameObject.scene);
        foreach (var player in allPlayerScripts)
        {
            if (player == null) continue;
            if (player.isPlayerDead) player.Revive();
            player.isInsideFactory = false; player.isInHangarShipRoom = true; player.isInElevator = true;
            if (elevatorTransform != null) player.TeleportPlayer(elevatorTransform.position + Vector3.up * 0.5f);
        }
        shipHasLanded = false; shipIsLeaving = false; inShipPhase = true; shipDoorsEnabled = false;
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public SelectableLevel currentLevel;
    // The day runs numberOfHours from 6 AM; currentDayTime counts seconds from 0 to totalTime.
    public float lengthOfHours = 100f, currentDayTime, normalizedTimeOfDay, globalTimeSpeedMultiplier = 1f;
    public int numberOfHours = 16, hour;
    public bool currentDayTimeStarted;
    public Light sunDirect;
    public float totalTime => lengthOfHours * numberOfHours;

    void Awake() => Instance = this;

    void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || !currentDayTimeStarted) return;
        currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier);
        UpdateClock();
    }

    public void UpdateClock()
    {
        normalizedTimeOfDay = totalTime > 0f ? currentDayTime / totalTime : 0f;
        hour = Mathf.FloorToInt(normalizedTimeOfDay * numberOfHours);
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public bool dungeonIsGenerating, GotNavMeshPositionResult;
    public float scrapValueMultiplier = 0.4f;
    public int totalScrapValueInLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GameObject> spawnedSyncedObjects = new List<GameObject>();

    void Awake() => Instance = this;

    void OnDestroy() { if (Instance == this) Instance = null; }

    // Builds the interior: the generator's flow if one was chosen for this landing, else a rarity pick from the level's types.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        if (currentLevel == null || dungeonGenerator == null) return;
        var generator = dungeonGenerator.Generator;
        var seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        if (generator.DungeonFlow == null)
        {
            var pool = currentLevel.dungeonFlowTypes.Where(t => t != null && t.rarity > 0 && t.id >= 0 && t.id < dungeonFlowTypes.Length).ToList();
            int pick = new System.Random(seed).Next(System.Math.Max(1, pool.Sum(t => t.rarity)));
            var chosen = pool.FirstOrDefault(t => (pick -= t.rarity) < 0);
            if (chosen != null) generator.DungeonFlow = dungeonFlowTypes[chosen.id].dungeonFlow;
        }
        if (generator.DungeonFlow == null) return;
        generator.Seed = seed;
        dungeonIsGenerating = true;
        try { dungeonGenerator.Generate(); }
        finally { dungeonIsGenerating = false; }
    }

    // Places each of the level's outside objects at random points on the navmesh around the ship.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOutsideHazards()
    {
        if (currentLevel == null) return;
        var round = StartOfRound.Instance;
        var rng = new System.Random(round != null ? round.randomMapSeed + 2 : 2);
        Vector3 centre = round != null && round.shipLandingPosition != null ? round.shipLandingPosition.position : Vector3.zero;
        foreach (var spawnable in currentLevel.spawnableOutsideObjects)
            for (int i = 0; spawnable?.prefabToSpawn != null && i < spawnable.count; i++)
            {
                Vector3 at = GetRandomNavMeshPositionInBoxPredictable(centre, 40f, default, rng);
                spawnedSyncedObjects.Add(Instantiate(spawnable.prefabToSpawn, at, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f)));
            }
    }

    public void UnloadLevel()
    {
        foreach (var o in spawnedSyncedObjects) if (o != null) Destroy(o);
        spawnedSyncedObjects.Clear();
        SpawnedEnemies.Clear();
        totalScrapValueInLevel = 0;
        // The next landing chooses its interior again.
        if (dungeonGenerator != null) { dungeonGenerator.Clear(); dungeonGenerator.Generator.DungeonFlow = null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
        => SampleAround(pos + Random.insideUnitSphere * radius, radius, ref navHit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRandomNavMeshPositionInRadiusSpherical(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
        => SampleAround(pos + Random.onUnitSphere * radius, radius, ref navHit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10f, NavMeshHit navHit = default, System.Random randomSeed = null, int layerMask = -1)
    {
        randomSeed ??= new System.Random();
        Vector3 offset = new Vector3((float)randomSeed.NextDouble() * 2f - 1f, (float)randomSeed.NextDouble() * 2f - 1f, (float)randomSeed.NextDouble() * 2f - 1f) * radius;
        return SampleAround(pos + offset, radius, ref navHit, layerMask);
    }

    Vector3 SampleAround(Vector3 point, float radius, ref NavMeshHit navHit, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(point, out navHit, Mathf.Max(radius, 1f), areaMask);
        return GotNavMeshPositionResult ? navHit.position : point;
    }

    // A spot at least width from any drop: the position when the ground under four points around it is near, else Vector3.zero.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 PositionEdgeCheck(Vector3 position, float width)
    {
        foreach (var side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            if (!Physics.Raycast(position + side * width + Vector3.up, Vector3.down, 3f, ~(1 << 3), QueryTriggerInteraction.Ignore)) return Vector3.zero;
        return position;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool isDemo, isHostingGame;

    void Awake() => Instance = this;

    void OnDestroy() { if (Instance == this) Instance = null; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TMPro.TextMeshProUGUI weightCounter;
    public AudioSource UIAudio;
    public AudioClip shipAlarmHornSFX;
    // Stand-in gate: while false no tip may display.
    public bool tipsAllowed = true;
    // Tips shown, oldest first; a tip stays on screen for tipDisplayTime seconds.
    public readonly List<(string header, string body, bool warning)> displayedTips = new List<(string, string, bool)>();
    public float tipDisplayTime = 5f, tipTimeLeft;
    bool tipIsWarning;
    readonly HashSet<string> seenTips = new HashSet<string>();

    void Awake() => Instance = this;

    void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (tipTimeLeft > 0f) tipTimeLeft -= Time.deltaTime; }

    // A tip may show when allowed, not already seen (when saved), and no tip is on screen (a warning may replace a plain tip).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanTipDisplay(bool isWarning, bool useSave, string prefsKey)
    {
        // Seen tips are remembered only in memory for this object's lifetime, whereas the game
        // saves the key so a tip stays seen across sessions.
        if (!tipsAllowed || useSave && seenTips.Contains(prefsKey)) return false;
        return tipTimeLeft <= 0f || isWarning && !tipIsWarning;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (!CanTipDisplay(isWarning, useSave, prefsKey)) return;
        if (useSave) seenTips.Add(prefsKey);
        tipTimeLeft = tipDisplayTime; tipIsWarning = isWarning;
        // The game shows the tip on its HUD panel with a sound; here the tip is only appended to
        // displayedTips.
        displayedTips.Add((headerText, bodyText, isWarning));
    }
}
