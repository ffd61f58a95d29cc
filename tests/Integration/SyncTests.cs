/*
 * Each test runs in a session set up by Sync.Run, with a local Gartatia and a remote client's
 * Gartatia, and checks the progression traffic between them. Requests from the client must reach
 * the host, and a request counts only from its sender's own connection. Snapshot packets are kept
 * only when they are newer, belong to the current run and are well formed.
 */
using System;
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class SyncTests
{
    [Fact]
    public void Job_P21_ClientRequestReachesTheHostAndItsRitualShowsToOthers()
    {
        Sync.Run((client, remote) =>
        {
            var runtime = GartatiaHost.Runtime;
            var before = runtime.SnapshotSequence;
            GartatiaHost.Seconds(1);
            // Within 1 s the remote's view must have taken at least four snapshots beyond the
            // sequence read before, but none past the host's current one.
            Assert.InRange(runtime.Views[remote.netId.Value].Serial, before + 4, runtime.SnapshotSequence);
            // The summon runs as the client's connection, and the host's record switches to Ritual
            // at once.
            NetworkServer.StandInRunAs(client, () => runtime.RequestFamiliar(remote, FamiliarKind.Shade, FamiliarCommand.Summon));
            Assert.Equal(FamiliarMode.Ritual, runtime.Players[remote.netId.Value].Shade.Bond.Mode);
            GartatiaHost.Seconds(.5f);
            // Half a second later the remote body shows a single TextMeshPro chant holding the
            // first line of the Shade chant string.
            var chant = remote.GetBody().GetComponentsInChildren<TextMeshPro>().Single();
            Assert.Equal(Language.GetString("SYSAVAN_GARTATIA_CHANT_SHADE").Split('\n')[0], chant.text);
        });
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void Request_IsHonouredOnlyFromTheSendersOwnConnection(bool own, bool honoured)
    {
        Sync.Run((client, remote) =>
        {
            var other = NetworkServer.StandInAddClient();
            // The extra client runs a frame first, as Sync.Run does for the main one, so that it
            // has joined before it sends.
            NetworkServer.StandInRunAs(other, () => GartatiaHost.Frames(1));
            NetworkServer.StandInRunAs(own ? client : other, () => GartatiaHost.Runtime.Request(remote, AbilityId.BloodHarvest));
            NetworkServer.StandInDisconnect(other);
            // Only a request run from the remote's own client leaves a Blood Harvest notice.
            Assert.Equal(honoured, GartatiaHost.Runtime.Players[remote.netId.Value].Notice.StartsWith("Blood Harvest"));
        });
    }

    /// <summary>
    /// A copy of the remote's current view is made by serialising it, then changed and sent back
    /// from the client. A serial one newer in the same run is kept. The same serial or a different
    /// run number is dropped. A negative cooldown is dropped and logged as malformed.
    /// </summary>
    [Theory]
    [InlineData(1, 0, false, true)]
    [InlineData(0, 0, false, false)]
    [InlineData(1, 1, false, false)]
    [InlineData(1, 0, true, false)]
    public void ClientKeepsOnlyValidNewerPacketsOfTheCurrentRun(int serial, uint run, bool malformed, bool kept)
    {
        Sync.Run((client, remote) =>
        {
            var views = GartatiaHost.Runtime.Views;
            var shown = views[remote.netId.Value];
            var writer = new NetworkWriter(); shown.Serialize(writer);
            var packet = new ProgressionPacket(); packet.Deserialize(new NetworkReader(writer.ToArray()));
            packet.Serial += (ulong)serial; packet.RunNetwork += run;
            if (malformed) packet.Cooldowns[0] = -1;
            // The log count is read under the log's lock, so only lines written after the send are
            // searched for the rejection.
            int logged; lock (GartatiaHost.Log) logged = GartatiaHost.Log.Count;
            client.StandInServerConnection.Send(GartatiaProgressionRuntime.SnapshotMessage, packet);
            // A kept packet raises the view's serial by exactly one.
            Assert.Equal(kept ? shown.Serial + 1 : shown.Serial, views[remote.netId.Value].Serial);
            lock (GartatiaHost.Log) Assert.Equal(malformed, GartatiaHost.Log.Skip(logged).Any(l => l.Contains("Rejected malformed progression snapshot")));
        });
    }
}

file static class Sync
{
    /// <summary>A run with the test powers, a local Gartatia and a remote client's Gartatia whose client has joined the transport.</summary>
    internal static void Run(Action<NetworkClient, CharacterMaster> test)
    {
        GartatiaHost.Load();
        // Set before StartRun so the run starts with the test powers.
        GartatiaPlugin.Instance.TestPowersAtRunStart = true;
        NetworkClient client = null;
        try
        {
            GartatiaHost.StartRun();
            client = NetworkServer.StandInAddClient();
            var master = NetworkUser.StandInCreate("Remote", null, client.StandInServerConnection).StandInSpawnPlayer(BodyCatalog.FindBodyPrefab("SysavanGartatiaBody"), new Vector3(5, 0, 0));
            GartatiaHost.Seconds(1);
            // One frame run as the client lets it join the transport before the test sends
            // anything.
            NetworkServer.StandInRunAs(client, () => GartatiaHost.Frames(1));
            test(client, master);
        }
        finally
        {
            // Runs even when the test fails, so later runs start without the test powers or this
            // client.
            GartatiaPlugin.Instance.TestPowersAtRunStart = false;
            if (client != null) NetworkServer.StandInDisconnect(client);
        }
    }
}
