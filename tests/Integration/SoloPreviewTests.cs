/*
 * Checks the gartatia_test_rank console command, which gives a lone host a preview of a chosen
 * rank. The tests cover what the preview grants, that it turns off profile awards for the rest of
 * the run, and that it refuses an unknown rank or a run with a second player. Commands go through
 * the game console as the first local user.
 */
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine.Networking;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class SoloPreviewTests
{
    static void Command(string line) => Console.instance.SubmitCmd(LocalUserManager.readOnlyLocalUsersList[0], line);

    /// <summary>
    /// Gold must give its complete rank and every ability in the catalog. It must also give exactly
    /// as many boss kills as that rank needs, since one fewer ranks below Gold. The player must end
    /// up with 12000 gold and the preview notice, and the console log must show no failure.
    /// </summary>
    [Fact]
    public void Job_P20_RankPreviewGrantsEssencesAbilitiesBossKillsAndMoney()
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        Command("gartatia_test_rank Gold");
        var state = player.Progress.Snapshot();
        Assert.Equal(Rank.Gold, state.CompleteRank);
        Assert.All(AbilityCatalog.All, a => Assert.True(state.Has(a.Id), a.Id.ToString()));
        Assert.True(BossRanks.At(state.BossKills - 1) < Rank.Gold);
        Assert.Equal(12000u, body.master.money);
        Assert.Equal("Solo preview · Gold · further profile awards disabled this run", player.Notice);
        Assert.DoesNotContain(Console.instance.log, l => l.Contains("not found") || l.Contains("failed"));
    }

    [Fact]
    public void PreviewDisablesLaterProfileAwardsForTheRun()
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        var profile = LocalUserManager.readOnlyLocalUsersList[0].userProfile;
        var milestones = EssenceProgression.Essences.Select(e => UnlockableCatalog.GetUnlockableDef(UnlockIds.Milestone(e))).ToArray();
        Command("gartatia_test_rank Iron");
        try
        {
            // The first trial still Available is started and driven straight to its goal.
            var trial = new[] { TrialKind.Waves, TrialKind.Healing, TrialKind.Afflictions, TrialKind.Endurance }.First(t => player.Milestones.Status(t) == TrialStatus.Available);
            Assert.True(player.Milestones.Start(trial, true) && player.Milestones.Advance(trial, MilestoneRun.Goal(trial), player.Progress));
            GartatiaHost.Seconds(1);
            // No milestone unlockable may reach the profile; the finally revokes them anyway so
            // that a failure here does not carry into later tests.
            Assert.DoesNotContain(milestones, profile.HasUnlockable);
        }
        finally { foreach (var def in milestones) profile.RevokeUnlockable(def); }
    }

    [Theory]
    [InlineData("gartatia_test_rank Bogus")]
    [InlineData("gartatia_test_rank Unranked")]
    public void WrongRankIsRefusedWithTheChoices(string line)
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        Command(line);
        // Bogus is not a rank and Unranked is below the range, so both get the list of choices and
        // grant nothing.
        Assert.Equal("Choose Iron through AstralNexus", player.Notice);
        Assert.False(player.SoloPreview);
        Assert.Equal(0, player.Progress.BossKills);
    }

    [Fact]
    public void PreviewNeedsASinglePlayerHost()
    {
        var body = GartatiaHost.StartRun();
        var client = NetworkServer.StandInAddClient();
        try
        {
            // A second network user, joined from another client, makes the run multiplayer, so the
            // preview is refused and the 12000 gold is never paid.
            NetworkUser.StandInCreate("Guest", null, client.StandInServerConnection);
            Command("gartatia_test_rank Gold");
            Assert.False(GartatiaHost.Player(body).SoloPreview);
            Assert.NotEqual(12000u, body.master.money);
        }
        finally { NetworkServer.StandInDisconnect(client); }
    }
}
