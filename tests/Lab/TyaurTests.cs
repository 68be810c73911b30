/*
 * Runs the ring fixtures in the lab and checks their success lines, then pins the rules behind the
 * ring's braking, network messages, safety band and mine ambience by calling internal TalmeNex
 * methods through reflection. Each fixture test loads the ring and unloads it in finally, and
 * reads the shared log only after cleanup. The rule tests build their own ScriptableObjects and
 * destroy them in Dispose, which xUnit calls after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using HarmonyLib;
using TalmeNex;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[Collection("Lab")]
public class TyaurLabTests
{
    [Fact]
    public void PlayerFixturePassesOnTheRing()
    {
        // Ring.Load sits outside the try, so a failed load is not followed by an unload. The
        // assert runs after finally, reading lines the Lab fixture collected while the fixture
        // ran.
        Ring.Load();
        try { TyaurVerification.Run(Ring.Drum); }
        finally { Ring.Unload(); }
        Assert.True(Lab.Logged("TYAUR_FIXTURE_OK"));
    }

    [Fact]
    public void BrakingFixturesPass()
    {
        // The factory check receives a dungeon flow with this name; it is destroyed in finally
        // even if a check throws.
        var flow = ScriptableObject.CreateInstance<DungeonFlow>();
        flow.name = "Level1Flow";
        try { TyaurBrakingVerification.Run(); TyaurBrakingVerification.VerifyFactory(flow); }
        finally { UnityEngine.Object.DestroyImmediate(flow); }
        Assert.True(Lab.Logged("TYAUR_BRAKING_PROTOCOL_OK"));
    }

    [Fact]
    public void SkyFixtureAndPreviewPassOnTheRing()
    {
        // The renderer type is fetched by name from the HDRP assembly because it is not public;
        // its RenderSky method is where the preview prefix is expected to appear.
        var render = AccessTools.Method(typeof(UnityEngine.Rendering.HighDefinition.HDRISky).Assembly.GetType("UnityEngine.Rendering.HighDefinition.HDRISkyRenderer"), "RenderSky");
        Ring.Load();
        try
        {
            TyaurSkySpin.Verify();
            TyaurSkySpin.BeginPreview();
            Assert.Contains(Harmony.GetPatchInfo(render).Prefixes, x => x.owner == "melmetec.tyaur.sky.preview");
            TyaurSkySpin.EndPreview();
            // Once no patch is left, GetPatchInfo can return null, so an empty array stands in
            // before the owner check.
            Assert.DoesNotContain("melmetec.tyaur.sky.preview", Harmony.GetPatchInfo(render)?.Owners.ToArray() ?? new string[0]);
        }
        finally { Ring.Unload(); }
        Assert.True(Lab.Logged("TYAUR_SKY_AXIS_OK"));
    }

    [Fact]
    public void BakedNavigationIsLoadedAndRoutesReachTheOppositeSide()
    {
        Ring.Load();
        try
        {
            PuckWorld.Discover(true);
            var mesh = PuckSurface.BakeNavigation();
            Assert.Equal(MeshTopology.Lines, mesh.GetTopology(0));
            Assert.Equal(2400, mesh.vertexCount);
            // Each line segment takes two indices, so more than 4 × 2400 = 9600 indices means more
            // than 4800 segments, and on average each node touches more than four lines.
            Assert.True(mesh.GetIndices(0).Length > 4 * 2400);
            // The baked mesh is placed in the ring scene and the in-memory surface is cleared
            // before routing, so the route and the loaded-nodes line have to come from the placed
            // mesh rather than the bake just made.
            Scenes.Object("Baked radial navigation", Ring.Root, Ring.Root.position).AddComponent<MeshFilter>().sharedMesh = mesh;
            PuckSurface.Clear();
            // Angle π at radius 8 is the opposite side of the ring from angle 0; the route must
            // end within 1 unit of it and have more than 50 points.
            Vector3 top = Ring.At(Mathf.PI, 8);
            var route = PuckSurface.Route(Ring.At(0, 8), top);
            Assert.True(Lab.Logged("TYAUR_NAV_LOADED nodes=2400"));
            Assert.True(Vector3.Distance(route.Last(), top) < 1 && route.Length > 50);
        }
        finally { Ring.Unload(); }
    }
}

// The rules the ring's jobs rest on.
[Collection("Lab")]
public class TyaurRuleTests : IDisposable
{
    /// <summary>
    /// Every asset made by Asset is recorded here and destroyed in Dispose.
    /// </summary>
    readonly List<ScriptableObject> made = new();
    public void Dispose() { foreach (var a in made) UnityEngine.Object.DestroyImmediate(a); }
    /// <summary>
    /// The braking type is fetched by name from the plugin assembly; Call invokes its static
    /// methods with a null target.
    /// </summary>
    static readonly Type Braking = typeof(PuckWorld).Assembly.GetType("TalmeNex.TyaurRingBraking");
    static object Call(Type type, string name, params object[] args) => AccessTools.Method(type, name).Invoke(null, args);
    /// <summary>
    /// A null start means no braking has begun, so the phase is free spin.
    /// </summary>
    static float Phase(double now, double? started) => (float)Call(Braking, "Phase", now, started);
    /// <summary>
    /// Joins the byte parts into one buffer, so a test can append a stray byte after a valid
    /// message.
    /// </summary>
    static FastBufferReader Reader(params byte[][] parts) => new FastBufferReader(parts.SelectMany(b => b).ToArray(), Allocator.Temp);

    [Fact]
    public void SpinSlowsLinearlyToAStop()
    {
        // Free spin is 6 degrees a second; braking from 100 s eases to a stop 30 degrees behind it at 110 s.
        Assert.Equal(240f, Phase(100, null), 3);
        // Before the braking start time, a set start gives the same phase as free spin.
        Assert.Equal(Phase(99, null), Phase(99, 100));
        // Five seconds in, speed has fallen from 6 to 3 degrees a second; the average 4.5 over 5 s
        // adds 22.5 to 240.
        Assert.Equal(262.5f, Phase(105, 100), 3);
        Assert.Equal(270f, Phase(110, 100), 3);
        // After the stop at 110 s the phase stays at 270 however late it is read.
        Assert.Equal(270f, Phase(500, 100), 3);
    }

    [Theory]
    [InlineData(0ul, 7, 50.0, 12, true)]
    [InlineData(1ul, 7, 50.0, 12, false)]
    [InlineData(0ul, 7, 50.0, 11, false)]
    [InlineData(0ul, 7, 55.5, 12, false)]
    [InlineData(0ul, 7, -1.0, 12, false)]
    [InlineData(0ul, 7, double.NaN, 12, false)]
    public void BrakeStateIsTakenOnlyFromTheHostForThisRoundAndNotAhead(ulong sender, int seed, double started, int length, bool taken)
    {
        // Builds a 4-byte seed, an 8-byte start time and one extra byte, then keeps the first
        // length bytes: 12 is exactly seed and start, 11 cuts the start short.
        var bytes = BitConverter.GetBytes(seed).Concat(BitConverter.GetBytes(started)).Concat(new byte[1]).Take(length).ToArray();
        // Sender, expected seed 7, current time 50, the reader and the out slot; Invoke writes the
        // out value back into args[4].
        var args = new object[] { sender, 7, 50.0, Reader(bytes), null };
        Assert.Equal(taken, (bool)Call(Braking, "TryReadState", args));
        // A refused message leaves the out start at 0. The rows refuse sender 1, a short buffer, a
        // start ahead of now (55.5 > 50), a negative start and NaN.
        Assert.Equal(taken ? started : 0, (double)args[4]);
    }

    [Fact]
    public void BrakeRequestNamesThisRoundsSeedInFourBytes()
    {
        // Only exactly four bytes holding this round's seed are taken; another seed or a trailing
        // byte is refused.
        Assert.True((bool)Call(Braking, "TryReadRequest", Reader(BitConverter.GetBytes(7)), 7));
        Assert.False((bool)Call(Braking, "TryReadRequest", Reader(BitConverter.GetBytes(8)), 7));
        Assert.False((bool)Call(Braking, "TryReadRequest", Reader(BitConverter.GetBytes(7), new byte[1]), 7));
    }

    [Theory]
    [InlineData(0, -75, 0, false)]
    [InlineData(31, -75, 0, false)]
    [InlineData(0, 0, -84, false)]
    [InlineData(35, 0, 0, true)]
    [InlineData(0, 60, 60, true)]
    public void TheBandIs31AlongTheAxisAnd84FromIt(float x, float y, float z, bool beyond) =>
        Assert.Equal(beyond, TyaurSafety.BeyondBand(PuckWorld.Centre + new Vector3(x, y, z)));

    /// <summary>
    /// Creates a named ScriptableObject and registers it for Dispose.
    /// </summary>
    T Asset<T>(string name) where T : ScriptableObject { var a = ScriptableObject.CreateInstance<T>(); a.name = name; made.Add(a); return a; }

    [Theory]
    [InlineData("15Puck", true, "ForestTypeAmbienceMineshaft")]
    [InlineData("Level7Offense", true, "Melmetec.NativeAmbience.ForestTypeAmbienceMineshaft")]
    public void MineAmbiencePlaceholderBecomesTheNativeLibraryOnTheRadialMoons(string scene, bool nativeElsewhere, string result)
    {
        var level = Asset<SelectableLevel>(scene);
        level.sceneName = scene;
        var kept = Asset<LevelAmbienceLibrary>("Other");
        // The first entry carries the prefixed placeholder, the second an unrelated library that
        // must stay, and the null entry must be skipped.
        level.dungeonFlowTypes = new[] { new IntWithRarity { overrideLevelAmbience = Asset<LevelAmbienceLibrary>("Melmetec.NativeAmbience.ForestTypeAmbienceMineshaft") }, new IntWithRarity { overrideLevelAmbience = kept }, null };
        var other = Asset<SelectableLevel>("Other");
        other.dungeonFlowTypes = new[] { new IntWithRarity { overrideLevelAmbience = Asset<LevelAmbienceLibrary>(nativeElsewhere ? "ForestTypeAmbienceMineshaft" : "Other") } };
        // The level list starts with null, so Restore has to skip missing levels while looking for
        // the native library on other levels.
        Call(typeof(PuckWorld).Assembly.GetType("TalmeNex.NativeMineAmbience"), "Restore", level, new[] { null, other });
        // On 15Puck the placeholder becomes the other level's library named
        // ForestTypeAmbienceMineshaft; on Level7Offense it keeps its placeholder name.
        Assert.Equal(result, level.dungeonFlowTypes[0].overrideLevelAmbience?.name);
        Assert.Same(kept, level.dungeonFlowTypes[1].overrideLevelAmbience);
    }
}
