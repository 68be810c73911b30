using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The lab fixtures install their own hooks, so they run where the plugins have not started: the
// plugin assemblies are loaded (referenced), no Chainloader and no Awake.
[CollectionDefinition("Lab")]
public class LabCollection : ICollectionFixture<Lab> { }

public sealed class Lab
{
    public static readonly List<string> Lines = new List<string>();
    public Lab() { Application.logMessageReceived += (text, stack, type) => { lock (Lines) Lines.Add(text); }; }
    public static bool Logged(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
}
