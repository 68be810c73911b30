// Example host: does the host game's part. The Chainloader loads the library mods and the seven
// plugins from beside this program, the game stand-in hosts a lobby, routes to and lands on each
// moon, runs frames, leaves, and the log goes to the console.
// `--without NAME` leaves an assembly out (e.g. --without LethalLevelLoader).
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static readonly string[] Assemblies =
    {
        "LethalLevelLoader", "DawnLib", "LethalLib", "001_QuavaRia", "002_RandomMoonsTest", "003_TelviTor",
        "004_ZalriTro", "005_ZenreVel", "006_JetpackSafetyProtocol", "007_TalmeNex",
    };

    public static int Main(string[] args)
    {
        var left = args.SkipWhile(a => a != "--without").Skip(1).ToHashSet();
        Chainloader.Load(Assemblies.Where(a => !left.Contains(a)).Select(a => Path.Combine(AppContext.BaseDirectory, a + ".dll")));
        Engine.Frames(2);
        Lobby.Host();
        Engine.Frames(30);
        foreach (var level in StartOfRound.Instance.levels)
        {
            Console.WriteLine($"-- routing to {level.PlanetName} ({level.sceneName})");
            Lobby.RouteTo(level.levelID);
            Engine.Frames(30);
            Lobby.Land();
            Engine.Frames(240);
            Lobby.Leave();
            Engine.Frames(30);
        }
        Lobby.Close();
        Console.WriteLine("-- session over");
        return 0;
    }
}
