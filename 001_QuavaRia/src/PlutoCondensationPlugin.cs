/*
 * Holds the timing curve for the condensate and the plugin entry point that finds the Pluto scene
 * and attaches CondensationController. Awake applies every Harmony patch in the assembly and
 * subscribes to scene loads. A TimeOfDay.Update postfix also polls about once per unscaled second,
 * so a loaded Pluto scene gets its controller whether or not the load event fired. TryAttach
 * reuses an existing controller, so repeated calls add at most one.
 */
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuavaRia;

public static class CondensationMath
{
    public const float Floor = -33.5f;
    public const float Rim = -4.5f;
    public const float StartHour = 12f;
    public const float EndHour = 22f;
    public const float PlatformFreeboard = 0.2f;
    public static float ClockHour(float normalizedTime, float numberOfHours) => 6f + normalizedTime * numberOfHours;
    /// <summary>
    /// Progress is 0 before noon and 1 from 22:00, and linear between them; for example, 15:00
    /// gives (15 - 12) / 10 = 0.3.
    /// </summary>
    public static float Progress(float clockHour) => Mathf.Clamp01((clockHour - StartHour) / (EndHour - StartHour));
    /// <summary>
    /// Example: at 15:00 the surface is -33.5 + 29 × 0.3 = -24.8.
    /// </summary>
    public static float Surface(float clockHour) => Floor + (Rim - Floor) * Progress(clockHour);
}

[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("ralsavo.pluto.condensation", "QuavaRia Condensation", "0.8.2")]
public sealed class PlutoCondensationPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Created when the type loads, so static members can log before Awake; Awake then replaces it
    /// with the plugin's own logger.
    /// </summary>
    internal static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("PlutoCondensation");

    void Awake()
    {
        Log = Logger;
        new Harmony("ralsavo.pluto.condensation").PatchAll(typeof(PlutoCondensationPlugin).Assembly);
        SceneManager.sceneLoaded += SceneLoaded;
        Logger.LogInfo("Pluto condensation ready: noon warning, rising ice until 10 PM, snowfall.");
    }
    void OnDestroy() => SceneManager.sceneLoaded -= SceneLoaded;

    private static void SceneLoaded(Scene scene, LoadSceneMode mode) { if (scene.name != "134340Pluto") return; Log.LogInfo("Pluto scene loaded; locating condensation geometry."); TryAttach(scene); }

    private static float nextSearch;
    internal static void PollScene()
    {
        // Limited to one search per unscaled second.
        if (Time.unscaledTime < nextSearch) return;
        nextSearch = Time.unscaledTime + 1f;
        Scene scene = SceneManager.GetSceneByName("134340Pluto");
        if (scene.IsValid() && scene.isLoaded) TryAttach(scene);
    }

    internal static CondensationController TryAttach(Scene scene)
    {
        // Searches inactive objects too, and requires the Floating ice chunks child, so an object
        // that only shares the name is not picked.
        Transform mechanic = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true))
            .FirstOrDefault(t => t.name == "Pluto condensation" && t.Find("Floating ice chunks") != null);
        if (mechanic == null)
        {
            Log.LogError("Pluto scene has no condensation geometry. Roots: " + string.Join(", ", scene.GetRootGameObjects().Select(r => r.name)));
            return null;
        }
        // The controller goes on the mechanic's parent, which is where Start looks for the Pluto
        // condensation child.
        GameObject gameObject = mechanic.parent.gameObject;
        return gameObject.GetComponent<CondensationController>() ?? gameObject.AddComponent<CondensationController>();
    }
}

[HarmonyPatch(typeof(TimeOfDay), "Update")]
internal static class CondensationSceneTick
{
    private static void Postfix() => PlutoCondensationPlugin.PollScene();
}
