// Stand-in for the host game's level data: moons, weather, interiors and map objects.
using System.Collections.Generic;
using DunGen.Graph;
using UnityEngine;

/// <summary>
/// Only None, Foggy and Eclipsed exist here, so their numbers need not match the game's enum, which
/// lists more weathers.
/// </summary>
public enum LevelWeatherType { None = -1, Foggy, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string PlanetName, sceneName, riskLevel;
    public bool spawnEnemiesAndScrap = true, planetHasTime = true, lockedForDemo;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    // Interiors: id indexes RoundManager.dungeonFlowTypes.
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap = 8, maxScrap = 12, minTotalScrapValue, maxTotalScrapValue;
    public int maxEnemyPowerCount = 4, maxOutsideEnemyPowerCount = 8, maxDaytimeEnemyPowerCount = 20;
    public int maxInsideDiversityPowerCount, maxOutsideDiversityPowerCount;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int specialEnemyRarity;
    public AnimationCurve enemySpawnChanceThroughoutDay, outsideEnemySpawnChanceThroughDay, daytimeEnemySpawnChanceThroughDay;
    public float spawnProbabilityRange = 4f, daytimeEnemiesProbabilityRange = 5f;
    public SpawnableMapObject[] spawnableOutsideObjects = new SpawnableMapObject[0];
}

public class IntWithRarity
{
    public int id, rarity;
    public LevelAmbienceLibrary overrideLevelAmbience;
}

public class LevelAmbienceLibrary : ScriptableObject { }

public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
    public int count = 1;
}

public class TransformAndName
{
    public Transform transform;
    public string name;
    public TransformAndName(Transform transform, string name) { this.transform = transform; this.name = name; }
}

// The ship's monitor camera: follows one radar target (a player or another object).
public class ManualCameraRenderer : MonoBehaviour
{
    public Camera mapCamera, headMountedCam;
    public GameNetcodeStuff.PlayerControllerB targetedPlayer;
    public int targetTransformIndex;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
}
