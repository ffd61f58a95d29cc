/*
 * Tests cover the lobby: a client picks a starting essence on the character select screen, the
 * choice is saved for its profile, and the host starts the run with that essence owned. Lobby.Join
 * adds a client connection and signs in a fresh profile. It grants the Otherworlder unlock if
 * asked and the milestone unlock of each earned essence, then builds the select screen and loadout
 * panel with Gartatia selected. AsClient runs frames and clicks as that client, and Tiles reads
 * the essence preview buttons in sibling order. Leave signs out, destroys the screen, ends the run
 * and disconnects, so each test calls it in finally.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class LobbyTests
{
    [Fact]
    public void Job_P2_EssenceSelectionConfirmReachesTheHostAndStartsTheRun()
    {
        // Any earlier run is ended and a host is started if none is active, so the client joins a
        // running server.
        GartatiaHost.Load(); GartatiaHost.EndRun();
        if (!NetworkServer.active) NetworkServer.StandInStartHost();
        // Exceptions are cleared after a second of frames, so the final check sees only errors
        // from this test's flow.
        GartatiaHost.Seconds(1); StandInHost.Exceptions.Clear();
        Assert.NotEmpty(GartatiaPlugin.RegisteredSurvivor.displayPrefab.GetComponentInChildren<ModelSkinController>(true).skins);
        var lobby = Lobby.Join("Guest", Essence.Dark);
        try
        {
            lobby.AsClient(() => GartatiaHost.Seconds(1));
            lobby.AsClient(() => lobby.Click("Essence Selection"));
            // With Dark earned there are four tiles in panel order, and only the first two are
            // open. Labels are compared after Tiles drops their first three characters.
            Assert.Equal(new[] { "Shadow\nUnlocked", "Blood\nSelected", "Sin\nLocked", "Doom\nLocked" }, lobby.Tiles());
            lobby.AsClient(() => { lobby.Click("Preview Dark"); lobby.Click("Confirm"); });
            // Confirm saves the essence in PlayerPrefs under a key ending in the profile's file
            // name, which the Guid in Join makes unique to this test.
            Assert.Equal((int)Essence.Dark, PlayerPrefs.GetInt("Sysavan.Gartatia.StartingTier." + lobby.Local.userProfile.fileName));
            var master = lobby.StartRun();
            // The host's state for the spawned master must own exactly Dark, which shows the
            // choice crossed from client to host.
            Assert.Equal(Essence.Dark, GartatiaHost.Runtime.Players[master.netId.Value].Progress.Snapshot().Owned);
            Assert.Empty(StandInHost.Exceptions);
        }
        finally { lobby.Leave(); }
    }

    [Fact]
    public void GartatiaStaysLockedWithoutTheOtherworlderUnlock()
    {
        GartatiaHost.Load(); GartatiaHost.EndRun();
        if (!NetworkServer.active) NetworkServer.StandInStartHost();
        var lobby = Lobby.Join("Stranger", Essence.Dark, otherworlder: false);
        try
        {
            lobby.AsClient(() => GartatiaHost.Seconds(1));
            // Without the unlock, Gartatia is not the user's preference and no active Essence
            // Selection button exists.
            Assert.NotSame(GartatiaPlugin.RegisteredSurvivor, lobby.User.GetSurvivorPreference());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>(), b => b.name == "Essence Selection" && b.gameObject.activeInHierarchy);
        }
        finally { lobby.Leave(); }
    }

    [Fact]
    public void TheHostsEssenceOrderReachesTheClientsPanel()
    {
        GartatiaHost.Load(); GartatiaHost.EndRun();
        if (!NetworkServer.active) NetworkServer.StandInStartHost();
        // Bind returns the plugin's shared config entry, which the finally resets to the default
        // order.
        var entry = GartatiaPlugin.Instance.Config.Bind("Progression", "Essence order", "");
        var lobby = Lobby.Join("Guest", Essence.Blood);
        try
        {
            // The Blood-first order is configured and frames run on both host and client, so the
            // client receives it.
            entry.Value = "Blood,Shadow,Sin,Doom"; LobbyProfiles.Configure(GartatiaPlugin.Instance.Config);
            GartatiaHost.Seconds(1);
            lobby.AsClient(() => GartatiaHost.Seconds(1));
            // The Shadow-first change has no frames to reach the client before the click, so the
            // panel must still show Blood first.
            entry.Value = "Shadow,Blood,Sin,Doom"; LobbyProfiles.Configure(GartatiaPlugin.Instance.Config);
            lobby.AsClient(() => lobby.Click("Essence Selection"));
            Assert.Equal(new[] { "Blood\nUnlocked", "Shadow\nSelected", "Sin\nLocked", "Doom\nLocked" }, lobby.Tiles());
        }
        finally { entry.Value = "Shadow,Blood,Sin,Doom"; LobbyProfiles.Configure(GartatiaPlugin.Instance.Config); lobby.Leave(); }
    }
}

/// <summary>
/// Holds one joined client's connection, local user, network user and select screen for the length
/// of a test.
/// </summary>
file sealed class Lobby
{
    internal NetworkClient Client;
    internal LocalUser Local;
    internal NetworkUser User;
    internal CharacterSelectController Screen;

    internal static Lobby Join(string name, Essence earned, bool otherworlder = true)
    {
        var lobby = new Lobby { Client = NetworkServer.StandInAddClient() };
        // A Guid suffix makes a new profile name, so unlocks and PlayerPrefs from earlier tests
        // don't carry over.
        var profile = UserProfile.StandInCreate(name + Guid.NewGuid().ToString("N"));
        if (otherworlder) profile.GrantUnlockable(UnlockableCatalog.GetUnlockableDef(UnlockIds.Otherworlder));
        lobby.Local = LocalUserManager.StandInSignIn(profile, name);
        lobby.User = NetworkUser.StandInCreate(name, null, lobby.Client.StandInServerConnection);
        lobby.Local.currentNetworkUser = lobby.User;
        // Each essence flag set in earned is granted on the profile and passed to
        // ServerHandleUnlock, so both the profile and the server side have it.
        foreach (var e in EssenceProgression.Essences.Where(e => (earned & e) != 0))
        {
            var def = UnlockableCatalog.GetUnlockableDef(UnlockIds.Milestone(e));
            profile.GrantUnlockable(def); lobby.User.ServerHandleUnlock(def);
        }
        lobby.Screen = CharacterSelectController.StandInCreate(lobby.Local);
        // Gartatia is selected as the client, before the loadout panel is built for its body.
        lobby.AsClient(() => lobby.Screen.SelectSurvivor(GartatiaPlugin.RegisteredSurvivor));
        LoadoutPanelController.StandInCreate(lobby.Screen.transform, profile, GartatiaPlugin.RegisteredBody);
        return lobby;
    }

    internal void AsClient(Action action) => NetworkServer.StandInRunAs(Client, action);

    internal void Click(string name)
    {
        // Only active buttons count, and First throws if no active button has the name.
        var button = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().First(b => b.name == name && b.gameObject.activeInHierarchy);
        // OnSubmit fires the button's click without needing a pointer event.
        button.OnSubmit(null);
    }

    internal string[] Tiles() => UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Where(b => b.name.StartsWith("Preview ") && b.gameObject.activeInHierarchy)
        .OrderBy(b => b.transform.GetSiblingIndex()).Select(b => b.GetComponentInChildren<TextMeshProUGUI>().text.Substring(3)).ToArray();

    /// <summary>The lobby ends: the host starts the run and spawns this player as Gartatia.</summary>
    internal CharacterMaster StartRun()
    {
        LocalUserManager.StandInSignOut(Local);
        var run = Run.StandInBegin(7);
        StandInHost.RunFrames(2);
        run.BeginStage();
        var master = User.StandInSpawnPlayer(GartatiaPlugin.RegisteredSurvivor.bodyPrefab, Vector3.zero);
        StandInHost.RunFrames(40);
        return master;
    }

    internal void Leave()
    {
        // Screen may already be destroyed, hence the check, and the client disconnects only after
        // the run has ended.
        LocalUserManager.StandInSignOut(Local);
        if (Screen) UnityEngine.Object.DestroyImmediate(Screen.gameObject);
        GartatiaHost.EndRun();
        NetworkServer.StandInDisconnect(Client);
    }
}
