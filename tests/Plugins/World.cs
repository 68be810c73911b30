using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in world is one process-wide game: the plugins are loaded once, through the
// Chainloader, as the program joins them, and every test runs in this one collection.
[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<World> { }

public sealed class World : ILogListener
{
    public static readonly List<string> Lines = new List<string>();

    public World()
    {
        Logger.Listeners.Add(this);
        Application.logMessageReceived += (text, stack, type) => { lock (Lines) Lines.Add(text); };
        Chainloader.Load(Program.Assemblies.Select(a => Path.Combine(AppContext.BaseDirectory, a + ".dll")));
        Engine.Frames(2);
    }

    public void LogEvent(object sender, LogEventArgs e) { lock (Lines) Lines.Add(e.ToString()); }
    public void Dispose() { }

    public static bool Logged(string text) => CountSince(0, text) > 0;
    public static int Mark() { lock (Lines) return Lines.Count; }
    public static int CountSince(int mark, string text) { lock (Lines) return Lines.Skip(mark).Count(l => l.Contains(text)); }

    // Runs the example host in its own folder and process; returns what it printed.
    public static (int code, string output) RunHost(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "plugins-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        return folder;
    }
}
