/*
 * BepInEx entry point: on Awake it hands its config and logger to a new Plugin, and on destruction
 * it logs whether Plugin.Instance is still non-null.
 */
using BepInEx;

namespace RandomMoonsTest;

[BepInPlugin("melmetec.randommoonstest", "Random Moons Test", "1.0.4")]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Bootstrap : BaseUnityPlugin
{
    private void Awake()
    {
        new Plugin(Config, Logger);
    }

    private void OnDestroy()
    {
        Logger.LogInfo("BOOTSTRAP_DESTROYED runtime retained=" + (Plugin.Instance != null).ToString());
    }
}
