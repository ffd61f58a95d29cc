/*
 * Integration tests that play the Otherworlder arrival inside a hosted run. A seed chosen by
 * Arrival.Seed decides whether the second stage rolls an arrival. Arrival.NextStage gives the host
 * a fresh profile and lays a line of ground nodes for the figure to spawn on. Interacting with the
 * figure raises it, grants the unlock, saves the profile once and posts the award line to chat.
 * The helper keeps the host's first profile so Dispose can put it back after each test.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.Navigation;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class ArrivalTests : IDisposable
{
    /// <summary>
    /// The exact chat line posted when the unlock is awarded; the replay test checks that it is
    /// never posted.
    /// </summary>
    const string Award = "<color=#eccb80>Survivor unlocked: Gartatia Asano (Otherworlder)</color>";

    [Fact]
    public void Job_P19_ArrivalOnAnEligibleStageRisesAndUnlocksTheOtherworlder()
    {
        var body = GartatiaHost.StartRun(Arrival.Seed(wins: true));
        var profile = Arrival.NextStage(hostUnlocked: false);
        // The figure is looked for only after 1.1 s of game time has passed on the new stage.
        GartatiaHost.Seconds(1.1f);
        var figure = Arrival.Figure();
        // The figure spawns on a ground node between 20 and 65 m from the player, never right
        // beside them.
        Assert.InRange(Vector3.Distance(figure.transform.position, body.footPosition), 20f, 65f);
        Arrival.Interact(body, figure);
        GartatiaHost.Seconds(3.2f);
        // About 3.2 s after the interaction the standing model is shown and the prone one is
        // hidden.
        Assert.True(figure.Standing.activeSelf && !figure.Prone.activeSelf);
        GartatiaHost.Seconds(3f);
        Assert.True(profile.HasUnlockable(Arrival.Unlock) && profile.saveCount == 1);
        Assert.Contains(Award, Chat.readOnlyLog);
        // Assert.False on a Unity object relies on Unity's bool conversion, so this passes once
        // the figure has been destroyed.
        Assert.False(figure);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void NoArrivalWhenTheRollIsLostOrEveryoneHasTheUnlock(bool rollWins, bool hostUnlocked)
    {
        // A lost roll or a host who already owns the unlock must both leave the stage with no
        // figure, even after 10 s.
        GartatiaHost.StartRun(Arrival.Seed(rollWins));
        Arrival.NextStage(hostUnlocked);
        GartatiaHost.Seconds(10f);
        Assert.Null(Arrival.Figure());
    }

    [Fact]
    public void AClientReportsItsOwnStatusAndSavesTheGrantOnce()
    {
        GartatiaHost.StartRun(Arrival.Seed(wins: true));
        StandInHost.Exceptions.Clear();
        // A second connection with its own signed-in profile joins, so its status can differ from
        // the host's.
        var client = NetworkServer.StandInAddClient();
        var profile = UserProfile.StandInCreate("Guest" + Guid.NewGuid().ToString("N"));
        var local = LocalUserManager.StandInSignIn(profile, "Guest");
        try
        {
            var user = local.currentNetworkUser = NetworkUser.StandInCreate("Guest", null, client.StandInServerConnection);
            var guest = user.StandInSpawnPlayer(BodyCatalog.FindBodyPrefab("CommandoBody"), new Vector3(0f, 0f, 2f)).GetBody();
            // The host already owns the unlock, so only the guest's report can make the stage
            // eligible.
            Arrival.NextStage(hostUnlocked: true);
            GartatiaHost.Seconds(2.2f);
            // The server's own steps alone do not spawn a figure, because it has not yet received
            // the guest's status.
            Assert.Null(Arrival.Figure());
            // Running one step as the client lets the guest report its own status; the server then
            // spawns the figure near the guest.
            NetworkServer.StandInRunAs(client, () => GartatiaHost.Seconds(1.1f));
            GartatiaHost.Seconds(1.1f);
            var figure = Arrival.Figure();
            Assert.InRange(Vector3.Distance(figure.transform.position, guest.footPosition), 20f, 65f);
            Arrival.Interact(guest, figure);
            GartatiaHost.Seconds(9f);
            Assert.True(profile.HasUnlockable(Arrival.Unlock));
            // The grant is saved on the guest's profile exactly once, not once per peer.
            Assert.Equal(1, profile.saveCount);
            Assert.Empty(StandInHost.Exceptions);
        }
        finally { LocalUserManager.StandInSignOut(local); NetworkServer.StandInDisconnect(client); }
    }

    [Fact]
    public void TheSoloTestCommandPlacesAReplayAheadThatAwardsNothing()
    {
        // The roll loses and the host already owns the unlock, so any figure here must come from
        // the console command.
        var body = GartatiaHost.StartRun(Arrival.Seed(wins: false));
        var profile = Arrival.NextStage(hostUnlocked: true);
        RoR2.Console.instance.SubmitCmd(LocalUserManager.readOnlyLocalUsersList[0], "gartatia_test_arrival");
        var figure = Arrival.Figure();
        // The test command places the figure 2.9 to 5.2 m from the player instead of out on the
        // ground nodes.
        Assert.InRange(Vector3.Distance(figure.transform.position, body.footPosition), 2.9f, 5.2f);
        Assert.Equal("Check on the stranger ahead.", Chat.readOnlyLog.Last());
        Arrival.Interact(body, figure);
        GartatiaHost.Seconds(6f);
        Assert.False(figure);
        Assert.DoesNotContain(Award, Chat.readOnlyLog);
        // The replay removes the figure but never posts the award line or saves the profile.
        Assert.Equal(0, profile.saveCount);
    }

    /// <summary>
    /// xUnit calls Dispose after each test, so every test starts with the host's real profile back
    /// in place.
    /// </summary>
    public void Dispose() => Arrival.RestoreHostProfile();
}

file static class Arrival
{
    /// <summary>
    /// The host profile as it was before the first NextStage call; null when nothing has been
    /// swapped.
    /// </summary>
    static UserProfile original;
    /// <summary>
    /// The profile is restored only if one was captured, and the field is then cleared so the next
    /// test captures again.
    /// </summary>
    internal static void RestoreHostProfile() { if (original != null) LocalUserManager.readOnlyLocalUsersList[0].userProfile = original; original = null; }

    internal static UnlockableDef Unlock => UnlockableCatalog.GetUnlockableDef(UnlockIds.Otherworlder);

    /// <summary>A run seed whose seeded one-in-three roll on the second stage wins or loses.</summary>
    internal static ulong Seed(bool wins)
    {
        // Seeds are tried from 1 upward. The loop stops at the first seed whose first float from
        // this generator is below one third exactly when wins is set. The < comparison binds
        // before !=.
        ulong seed = 1;
        while (new Xoroshiro128Plus(seed + 5904153UL + 1UL).nextNormalizedFloat < 1f / 3f != wins) seed++;
        return seed;
    }

    /// <summary>The host's profile with or without the unlock, then the second stage with a line of ground nodes along +x.</summary>
    internal static UserProfile NextStage(bool hostUnlocked)
    {
        var profile = UserProfile.StandInCreate("Host");
        if (hostUnlocked) profile.GrantUnlockable(Unlock);
        // ??= captures the profile only on the first swap, so a second NextStage in the same test
        // cannot save a test profile as the original.
        original ??= LocalUserManager.readOnlyLocalUsersList[0].userProfile;
        LocalUserManager.readOnlyLocalUsersList[0].userProfile = profile;
        // Clearing chat first means the log assertions see only lines posted on this stage.
        Chat.Clear();
        Run.instance.AdvanceStage();
        var graph = ScriptableObject.CreateInstance<NodeGraph>();
        var last = NodeGraph.NodeIndex.invalid;
        // Fifteen nodes at x = 0, 5, … 70, each linked to the one before, form a single 70 m
        // walkable line.
        for (int i = 0; i <= 14; i++) { var node = graph.AddNode(new Vector3(i * 5f, 0f, 0f)); if (last.isValid) graph.AddLink(last, node); last = node; }
        var nodes = new GameObject("SceneInfo");
        nodes.transform.SetParent(Stage.instance.transform, false);
        // The new SceneInfo hands the figure's placement this graph as its ground nodes.
        nodes.AddComponent<SceneInfo>().groundNodes = graph;
        return profile;
    }

    /// <summary>
    /// SingleOrDefault returns null when there is no figure and throws if there are two, so every
    /// lookup also checks that at most one exists.
    /// </summary>
    internal static GartatiaArrivalInteraction Figure() => UnityEngine.Object.FindObjectsOfType<GartatiaArrivalInteraction>().SingleOrDefault();

    internal static void Interact(CharacterBody body, GartatiaArrivalInteraction figure)
    {
        // The body is moved 2 m behind and 1 m above the figure before the interaction is
        // attempted on it directly, with no input.
        body.transform.position = figure.transform.position + new Vector3(0f, 1f, -2f);
        body.GetComponent<Interactor>().AttemptInteraction(figure.gameObject);
    }
}
