// Test helper: does the host's part as example/Program.cs does, once per test process (the plug-in
// loads its art once), and starts each run fresh on a host with one local Gartatia player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using UnityEngine.Networking;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sysavan.Gartatia.Tests;

internal static class GartatiaHost
{
    internal static readonly List<string> Log = new();
    /// <summary>The plug-in's log lines up to the end of its start.</summary>
    internal static string[] StartLog = [];
    static GartatiaPlugin plugin;
    static LocalUser local;

    internal static GartatiaPlugin Load()
    {
        if (plugin) return plugin;
        Paths.StandInSetRoot(Path.Combine(Path.GetTempPath(), "gartatia-tests", Guid.NewGuid().ToString("N")));
        BepInEx.Logging.Logger.StandInEcho = false;
        BepInEx.Logging.Logger.StandInLineWritten += (level, source, text) => { lock (Log) Log.Add(level + ": " + text); };
        plugin = StandInChainloader.Load<GartatiaPlugin>();
        RoR2Application.StandInLoad();
        StandInHost.RunFrames(2);
        lock (Log) StartLog = Log.ToArray();
        return plugin;
    }

    internal static GartatiaProgressionRuntime Runtime => GartatiaProgressionRuntime.Instance;

    /// <summary>Ends any earlier run, starts a new one and spawns the local Gartatia; frames run until the runtime tracks it.</summary>
    internal static CharacterBody StartRun(ulong seed = 1)
    {
        Load();
        EndRun();
        if (!NetworkServer.active) NetworkServer.StandInStartHost();
        local ??= LocalUserManager.StandInSignIn(null, "Host");
        var run = Run.StandInBegin(seed);
        StandInHost.RunFrames(2);
        run.BeginStage();
        var user = NetworkUser.StandInCreate("Host", local);
        var master = user.StandInSpawnPlayer(BodyCatalog.FindBodyPrefab("SysavanGartatiaBody"), Vector3.zero);
        StandInHost.RunFrames(40);
        return master.GetBody();
    }

    internal static void EndRun()
    {
        foreach (var o in UnityEngine.Object.FindObjectsOfType<CharacterBody>().Select(b => b.gameObject)
            .Concat(UnityEngine.Object.FindObjectsOfType<CharacterMaster>().Select(m => m.gameObject))
            .Concat(UnityEngine.Object.FindObjectsOfType<NetworkUser>().Select(u => u.gameObject)).ToArray())
            if (o) UnityEngine.Object.DestroyImmediate(o);
        if (Run.instance) UnityEngine.Object.DestroyImmediate(Run.instance.gameObject);
        StandInHost.RunFrames(2);
    }

    internal static GartatiaProgressionRuntime.PlayerState Player(CharacterBody body) => Runtime.Players[body.master.netId.Value];

    /// <summary>A monster of the game's own roster, on the enemy team, standing at a point.</summary>
    internal static CharacterBody SpawnEnemy(string masterName, Vector3 position)
    {
        var master = UnityEngine.Object.Instantiate(MasterCatalog.FindMasterPrefab(masterName)).GetComponent<CharacterMaster>();
        master.teamIndex = TeamIndex.Monster;
        NetworkServer.Spawn(master.gameObject);
        return master.SpawnBody(position, Quaternion.identity);
    }

    internal static void Frames(int n) => StandInHost.RunFrames(n);
    internal static void Seconds(float seconds) => StandInHost.RunFrames(Mathf.CeilToInt(seconds * 60f));
}
