// P23: movement diagnostics. The trace setting is read once, when the plug-in starts, and the shared test host starts it
// with the default .cfg (off). The traced run therefore starts a second host of its own (its own copies of the stand-in,
// Core, the plug-in and these tests) whose plug-in reads a .cfg with the trace on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using BepInEx;
using RoR2;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

file sealed class SecondHost : AssemblyLoadContext
{
    static readonly string[] Own = { "HostStandIn", "SysavanGartatiaCore", "SysavanGartatiaIntegration", "Gartatia.Tests" };
    static readonly string Folder = Path.GetDirectoryName(typeof(GartatiaHost).Assembly.Location);
    SecondHost() : base("Gartatia second host") { }
    protected override Assembly Load(AssemblyName name) => Own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(Folder, name.Name + ".dll")) : null;

    /// <summary>Runs a static method of DiagnosticsTests in a new host and returns its answer.</summary>
    internal static T Run<T>(string method) => (T)new SecondHost().LoadFromAssemblyPath(typeof(GartatiaHost).Assembly.Location)
        .GetType(typeof(DiagnosticsTests).FullName).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
}

public class DiagnosticsTests
{
    /// <summary>In the second host: the host's part with "Trace movement and Reaper grabs = true" in the .cfg, then a run.</summary>
    static string[] TracedRun()
    {
        Paths.StandInSetRoot(Path.Combine(Path.GetTempPath(), "gartatia-tests", Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, GartatiaPlugin.Id + ".cfg"), "[Diagnostics]\nTrace movement and Reaper grabs = true\n");
        BepInEx.Logging.Logger.StandInEcho = false;
        BepInEx.Logging.Logger.StandInLineWritten += (level, source, text) => GartatiaHost.Log.Add(level + ": " + text);
        typeof(GartatiaHost).GetField("plugin", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, StandInChainloader.Load<GartatiaPlugin>());
        RoR2Application.StandInLoad();
        StandInHost.RunFrames(2);
        Scenario(GartatiaHost.StartRun());
        return GartatiaHost.Log.ToArray();
    }

    /// <summary>A Reaper gather on a Lemurian, then a walk that a slow cuts down after 5 s, for 37 s.</summary>
    static void Scenario(CharacterBody body)
    {
        GartatiaHost.Player(body).Progress.Awaken(AbilityId.HandOfTheReaper);
        GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(7f, 0f, 14f));
        body.inputBank.aimDirection = new Vector3(0f, 0f, 10f) - body.inputBank.aimOrigin;
        body.inputBank.skill2.PushState(true); GartatiaHost.Seconds(2.5f); body.inputBank.skill2.PushState(false);
        GartatiaHost.Seconds(5.5f);
        body.inputBank.moveVector = Vector3.right;
        GartatiaHost.Seconds(5f);
        body.AddTimedBuff(RoR2Content.Buffs.Slow60, 60f);
        GartatiaHost.Seconds(32f);
    }

    [Fact]
    public void Job_P23_TracedRunLogsSpeedSamplesAtMostEveryFiveSecondsAndReaperGrabs()
    {
        // The shared host starts first: the stand-in finds some types by name among all loaded assemblies, which then
        // include the second host's copies.
        GartatiaHost.Load();
        var log = SecondHost.Run<string[]>(nameof(TracedRun));
        var samples = log.Select(l => Regex.Match(l, @"^Info: Gartatia movement \[(\S+)\] t=(\S+) .* stat=(\S+) .* horizontal=(\S+) ")).Where(m => m.Success).ToArray();
        Assert.Equal(new[] { "initial", "stat-change", "periodic" }, samples.Select(m => m.Groups[1].Value));
        var at = samples.Select(m => float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.InRange(at[1] - at[0], 5f, 14f);
        Assert.InRange(at[2] - at[1], 29.9f, 30.6f);
        Assert.Equal("7.00", samples[0].Groups[3].Value);
        Assert.Equal("2.80", samples[2].Groups[3].Value);
        Assert.Equal("2.80", samples[2].Groups[4].Value);
        Assert.Single(log, l => Regex.IsMatch(l, @"^Info: Gartatia Reaper hold: cast=\d+ target=LemurianBody\(Clone\) start=\S+ end=\S+ \(arrival\)$"));
        Assert.Single(log, l => Regex.IsMatch(l, @"^Info: Gartatia Reaper release: cast=\d+ target=LemurianBody\(Clone\) held=5\.\d\ds$"));
    }

    [Fact]
    public void TraceOff_LogsNothingAndLeavesTheDiagnosticsOff()
    {
        var body = GartatiaHost.StartRun();
        int mark = GartatiaHost.Log.Count;
        Scenario(body);
        Assert.False(body.GetComponent<GartatiaMovementDiagnostics>().enabled);
        Assert.DoesNotContain(GartatiaHost.Log.Skip(mark), l => l.Contains("Gartatia movement") || l.Contains("Gartatia Reaper"));
    }

    /// <summary>The gate's other reasons: ground speed far above the stat for 2 s (not while traversing), and a non-finite speed.</summary>
    [Theory]
    [InlineData(false, "sustained-ground-speed")]
    [InlineData(true, null)]
    public void GateLogsASustainedGroundOverrunButNotATraversal(bool traversal, string? reason)
    {
        var gate = new MovementSampleGate();
        Assert.Equal("initial", gate.Observe(0f, 7f, 7f, false, true, false));
        for (float t = 5f; t < 7f; t += .5f) Assert.Null(gate.Observe(t, 7f, 19f, false, true, traversal));
        Assert.Equal(reason, gate.Observe(7f, 7f, 19f, false, true, traversal));
        Assert.Equal("non-finite", gate.Observe(12f, 7f, float.NaN, false, true, false));
    }
}
