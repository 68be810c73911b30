/*
 * Checks plugin start-up in two ways: in the shared world, all seven plugins have loaded, logged
 * their ready lines and installed their Harmony patches, and a config edit is read on a restart;
 * in fresh host runs, plugins missing a hard dependency are skipped and an out-of-range repeat
 * weight is written back clamped.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

[Collection("World")]
public class StartTests
{
    [Fact]
    public void AllSevenPluginsStartThroughTheChainloaderWithTheirPatches()
    {
        foreach (var guid in new[] { "ralsavo.pluto.condensation", "melmetec.randommoonstest", "com.melmetec.telvitor", "ralsavo.pan.runtime", "ralsavo.venus.acidrain", "com.yourname.jetpacksafety", "melmetec.puck" })
            Assert.NotNull(Chainloader.PluginInfos[guid].Instance);
        foreach (var line in new[] { "Pluto condensation ready: ", "Random Moons Test 1.0.4 ready; ", "TelviTor has started loading!", "Pan 0.3: scene callback and game-loop fallback ready.", "Venus acid rain ready; ", "PUCK_RUNTIME_READY " })
            Assert.True(World.Logged(line), line);
        // Every Harmony patch class of the seven is installed; JetpackPatch declares no patch methods.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers)).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // Scans each loaded assembly whose name starts with "00" for classes marked HarmonyPatch
        // on the class or on any method.
        var patchClasses = Program.Assemblies.Where(a => a.StartsWith("00")).SelectMany(a => AccessTools.GetTypesFromAssembly(Assembly.Load(a)))
            .Where(t => t.IsDefined(typeof(HarmonyPatch), true) || t.GetMethods(AccessTools.all).Any(m => m.IsDefined(typeof(HarmonyPatch), true))).ToList();
        Assert.Equal(61, patchClasses.Count);
        // Compared with the installed set, the only patch class with nothing installed is
        // JetpackPatch.
        Assert.Equal(new[] { typeof(JetpackSafetyProtocol.JetpackPatch) }, patchClasses.Where(t => !applied.Contains(t)));
    }

    [Fact]
    public void JetpackConfigIsWrittenAndAnEditedValueIsReadOnTheNextStart()
    {
        var file = Path.Combine("BepInEx", "config", "com.yourname.jetpacksafety.cfg");
        var text = File.ReadAllText(file);
        Assert.Contains("[Targeting]", text);
        Assert.Contains("## A comma-separated list of usernames.", text);
        Assert.Contains("BannedUsernames = PlayerOne,PlayerTwo,PlayerThree", text);
        // Adding a fresh Plugin component makes its start-up code run again and read the edited
        // file; the finally block puts back the original text for later tests.
        File.WriteAllText(file, text.Replace("PlayerOne,PlayerTwo,PlayerThree", "Someone"));
        try
        {
            new UnityEngine.GameObject("restart").AddComponent<JetpackSafetyProtocol.Plugin>();
            Assert.Equal("Someone", JetpackSafetyProtocol.Plugin.BannedUsersConfig.Value);
        }
        finally { File.WriteAllText(file, text); }
    }

    [Fact]
    public void HostSkipsPluginsWhoseHardDependencyIsMissing()
    {
        // A new host run in an empty folder, without LethalLevelLoader; the run must still exit
        // with code 0.
        var (code, output) = World.RunHost(World.NewFolder(), "--without", "LethalLevelLoader");
        Assert.Equal(0, code);
        foreach (var name in new[] { "QuavaRia Condensation 0.8.2", "Random Moons Test 1.0.4", "Melmetec radial worlds (Puck / Tyaur) 0.5.9" })
            Assert.Contains($"Could not load [{name}] because it has missing dependencies: imabatby.lethallevelloader", output);
        // These four do not depend on LethalLevelLoader and load as usual.
        foreach (var name in new[] { "TelviTor 1.0.0", "ZalriTro Runtime 0.3.0", "ZenreVel Acid Rain 0.3.2", "Jetpack Safety Protocol 1.0.0" })
            Assert.Contains($"Loading [{name}]", output);
    }

    [Fact]
    public void RepeatWeightOutsideItsRangeIsClampedWhenRead()
    {
        var folder = World.NewFolder();
        var file = Path.Combine(folder, "BepInEx", "config", "melmetec.randommoonstest.cfg");
        // The file holds only a RepeatWeight of 5; after the run it reads 1, and the missing
        // ExcludedScenes entry has been written with its default and description.
        File.WriteAllText(file, "[Selection]\nRepeatWeight = 5\n");
        var (code, output) = World.RunHost(folder);
        Assert.Equal(0, code);
        var text = File.ReadAllText(file);
        Assert.Contains("RepeatWeight = 1\n", text);
        Assert.Contains("ExcludedScenes = CompanyBuilding", text);
        Assert.Contains("## Comma-separated scene names always excluded from random.", text);
    }
}
