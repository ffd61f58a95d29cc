/*
 * Drives the party invitation flow end to end between the run's Gartatia player and a second
 * joined player. The leader clicks through the Party page of the Interface window, and the guest
 * sees an invite card on its own HUD and answers with Y or N. Afterwards the runtime's Members and
 * the leader's View are checked. Every test starts a run and joins one Guest, and always calls
 * Leave in finally, so both HUDs are destroyed and the run ends even when an assertion fails.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class PartyTests
{
    [Fact]
    public void Job_P17_InvitedPlayerAcceptsWithYAndGetsThePartyBoard()
    {
        var body = GartatiaHost.StartRun();
        var guest = Guest.Join();
        try
        {
            guest.Invite(body);
            Assert.Equal("Host invited you to a party", guest.CardText());
            // Y is held for two guest frames before release so the guest's input sees a press. The
            // 30 frames after it give the acceptance time to reach the server and the board time
            // to be built.
            StandInHost.PressKey(KeyCode.Y); guest.Frames(2); StandInHost.ReleaseKey(KeyCode.Y);
            guest.Frames(30);
            Assert.Null(guest.Card());
            var member = GartatiaHost.Runtime.Members[guest.Master.netId.Value];
            Assert.True(member.Board.IsParty);
            // Board text is split into blocks separated by blank lines, and blocks containing a
            // slash are counted as quest entries, so a party board must show one to three of them.
            Assert.InRange(guest.Board().Split("\n\n").Count(q => q.Contains("/")), 1, 3);
        }
        finally { guest.Leave(); }
    }

    [Theory]
    [InlineData("N key")]
    [InlineData("30 s pass")]
    [InlineData("guest dies")]
    public void InvitationEndsWithoutJoining(string how)
    {
        var body = GartatiaHost.StartRun();
        var guest = Guest.Join();
        try
        {
            guest.Invite(body);
            Assert.NotNull(guest.Card());
            // Each case ends the invitation a different way: the N key, 29 seconds of guest frames
            // at 60 per second, or the guest's body dying.
            if (how == "N key") { StandInHost.PressKey(KeyCode.N); guest.Frames(2); StandInHost.ReleaseKey(KeyCode.N); }
            else if (how == "30 s pass") guest.Frames(29 * 60);
            else guest.Master.GetBody().healthComponent.Suicide();
            // After 29 of the 30 seconds the card must still be up, so the next two seconds show
            // it expires between 29 and 31 s and not earlier.
            if (how == "30 s pass") Assert.NotNull(guest.Card());
            guest.Frames(2 * 60);
            Assert.Null(guest.Card());
            Assert.False(GartatiaHost.Runtime.Members.ContainsKey(guest.Master.netId.Value));
            Assert.Empty(GartatiaHost.Runtime.Views[body.master.netId.Value].Invitations);
        }
        finally { guest.Leave(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MembershipEndsWhenRemovedOrDisconnected(bool removed)
    {
        var body = GartatiaHost.StartRun();
        var guest = Guest.Join();
        try
        {
            guest.Invite(body);
            StandInHost.PressKey(KeyCode.Y); guest.Frames(2); StandInHost.ReleaseKey(KeyCode.Y); guest.Frames(30);
            Assert.NotNull(guest.Board());
            // Removal is the leader clicking the guest's Member0 entry and then Pin quest.
            // Disconnection drops the client and destroys the guest's NetworkUser object.
            if (removed) guest.Journal(body, "Entry Member0", "Pin quest");
            else { NetworkServer.StandInDisconnect(guest.Client); UnityEngine.Object.Destroy(guest.User.gameObject); }
            GartatiaHost.Frames(60);
            Assert.False(GartatiaHost.Runtime.Members.ContainsKey(guest.Master.netId.Value));
            Assert.Empty(GartatiaHost.Runtime.Views[body.master.netId.Value].Membership);
            if (removed) { guest.Frames(30); Assert.Null(guest.Board()); }
        }
        finally { guest.Leave(); }
    }
}

/// <summary>A second player, on another machine, playing another survivor, with their own HUD.</summary>
file sealed class Guest
{
    internal NetworkClient Client;
    internal LocalUser Local;
    internal NetworkUser User;
    internal CharacterMaster Master;
    /// <summary>
    /// hud belongs to the guest; leaderHud stays null until the first Journal call builds it, and
    /// Leave skips whichever is null.
    /// </summary>
    HUD hud, leaderHud;

    internal static Guest Join()
    {
        // Join builds the guest in order: a client connection, a LocalUser with its own profile
        // and keyboard input player, a NetworkUser on that client's server connection, then a
        // Commando spawned 4 m from the origin.
        var guest = new Guest { Client = NetworkServer.StandInAddClient() };
        guest.Local = new LocalUser { id = 9, userProfile = UserProfile.StandInCreate("Guest"), inputPlayer = new Rewired.Player(9) };
        guest.Local.inputPlayer.controllers.StandInAdd(Rewired.ControllerType.Keyboard);
        guest.User = NetworkUser.StandInCreate("Guest", null, guest.Client.StandInServerConnection);
        guest.Local.currentNetworkUser = guest.User;
        guest.Master = guest.User.StandInSpawnPlayer(BodyCatalog.FindBodyPrefab("CommandoBody"), new Vector3(4f, 0f, 0f));
        guest.hud = HUD.StandInCreate(guest.Local);
        guest.Frames(30);
        return guest;
    }

    /// <summary>Frames as the guest's own machine runs them.</summary>
    internal void Frames(int n) => NetworkServer.StandInRunAs(Client, () => StandInHost.RunFrames(n));

    /// <summary>The Gartatia player invites this guest from the Party page of their Interface window.</summary>
    internal void Invite(CharacterBody leader) { Journal(leader, "Party", "Entry Member0", "Pin quest"); Frames(30); }

    /// <summary>The Gartatia player opens their Interface window with the Special key (once) and clicks through it.</summary>
    internal void Journal(CharacterBody leader, params string[] clicks)
    {
        var user = leader.master.playerCharacterMasterController.networkUser.localUser;
        // The leader's keyboard and HUD are built, and the window opened with key index 10, only
        // on the first call, so later calls click into the already open window without pressing
        // again.
        if (!leaderHud)
        {
            user.inputPlayer = new Rewired.Player(user.id); user.inputPlayer.controllers.StandInAdd(Rewired.ControllerType.Keyboard);
            leaderHud = HUD.StandInCreate(user); GartatiaHost.Frames(5);
            user.inputPlayer.StandInPress(10); GartatiaHost.Frames(2); user.inputPlayer.StandInRelease(10); GartatiaHost.Frames(2);
        }
        foreach (var name in clicks)
        {
            // Each click goes to the first target whose own or parent name matches, and First
            // throws when none does, failing the test. Two host frames follow each click.
            leaderHud.GetComponentsInChildren<GartatiaInterfaceTarget>().First(t => t.name == name || t.transform.parent.name == name)
                .OnPointerClick(new PointerEventData(user.eventSystem) { button = PointerEventData.InputButton.Left });
            GartatiaHost.Frames(2);
        }
    }

    /// <summary>
    /// Only direct children of the main container are searched, and inactive ones are skipped, so a
    /// hidden card or board reads as null.
    /// </summary>
    internal Transform Card() => hud.mainContainer.transform.Cast<Transform>().FirstOrDefault(t => t.name == "Gartatia party invite" && t.gameObject.activeInHierarchy);
    internal string CardText() => Card()?.GetComponentsInChildren<TextMeshProUGUI>().First().text;
    internal string Board() => hud.mainContainer.transform.Cast<Transform>().FirstOrDefault(t => t.name == "Party quest tracker" && t.gameObject.activeInHierarchy)?.GetComponentInChildren<TextMeshProUGUI>().text;

    internal void Leave()
    {
        // The leader's borrowed local user has its inputPlayer cleared, while the guest keeps its
        // own. HUDs are destroyed immediately, before the run ends and the client disconnects.
        foreach (var h in new[] { hud, leaderHud }) if (h) { if (h.localUserViewer != Local) h.localUserViewer.inputPlayer = null; UnityEngine.Object.DestroyImmediate(h.gameObject); }
        GartatiaHost.EndRun();
        NetworkServer.StandInDisconnect(Client);
    }
}
