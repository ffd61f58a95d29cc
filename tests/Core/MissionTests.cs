/*
 * Tests MissionBoard, which offers one job per action family in five slots, or three in party
 * play. The board counts events by id, rotates expired jobs and pays rewards such as stones that
 * awaken abilities. MilestoneRun and EssenceOrder sequence the essence trials. Finish completes a
 * slot: a travel job in one RecordTravel call, and other jobs by recording fresh event ids until
 * the slot holds a different mission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sysavan.Gartatia.Core;
using Xunit;
using A = Sysavan.Gartatia.Core.MissionAction;
using T = Sysavan.Gartatia.Core.TrialKind;
using S = Sysavan.Gartatia.Core.TrialStatus;

namespace Sysavan.Gartatia.Tests;

public class MissionTests
{
    /// <summary>
    /// Shared by all tests so that each recorded event id is new, since Record counts an id at most
    /// once per stage.
    /// </summary>
    static ulong events = 1;
    static MissionBoard Board(EssenceProgression p = null, bool party = false, int seed = 1) => new(p ?? Make.Run(Essence.Dark, Essence.Dark), seed, party);
    static List<MissionReward> Finish(MissionBoard b, int slot)
    {
        var m = b.Slots[slot]; var rewards = new List<MissionReward>();
        if (m.Action == A.TravelMeters) return b.RecordTravel(m.Goal).ToList();
        // Stops after 999 events, or once the slot holds another mission object.
        for (var i = 0; i < 999 && b.Slots[slot] == m; i++) rewards.AddRange(b.Record(m.Action, events++));
        return rewards;
    }

    [Fact]
    public void Job_C3_FirstJobAwakensItsStone()
    {
        var p = Make.Run(Essence.Dark, Essence.Dark);
        var b = Board(p);
        Assert.Equal((A.MeleeHit, A.Kill, "Stars stone: Cloak of Night"), (b.Slots[0].Action, b.Slots[1].Action, b.Slots[0].Reward.Label));
        Assert.Equal(AbilityId.CloakOfNight, Assert.Single(Finish(b, 0)).Ability);
        Assert.True(p.Snapshot().Has(AbilityId.CloakOfNight));
    }

    [Fact]
    public void Board_OneJobPerFamilyAndExpiredJobsRotate()
    {
        var b = Board();
        // Air and affliction variants fold onto 0 and 1, so five distinct values mean no two slots
        // share a family.
        Assert.Equal(5, b.Slots.Select(m => m.Action switch { A.AirMeleeHit => 0, A.AirKill or A.AfflictionKill => 1, var a => (int)a }).Distinct().Count());
        var before = b.Slots.Select(m => m.Action).ToArray();
        // After 180 seconds every slot holds a new action, and slot 0 still pays an Awakening.
        b.Tick(180);
        Assert.All(Enumerable.Range(0, 5), i => Assert.NotEqual(before[i], b.Slots[i].Action));
        Assert.Equal(MissionRewardKind.Awakening, b.Slots[0].Reward.Kind);
    }

    [Fact]
    public void Stones_SkipAwakenedOwnedFirstAndPastLimitWait()
    {
        var p = Make.Run(Essence.Blood, Essence.Blood);
        var b = Board(p);
        // LeechBite is awakened first, so it is skipped as a stone.
        p.Awaken(AbilityId.LeechBite);
        var got = Enumerable.Range(0, 7).SelectMany(_ => Finish(b, 0)).Select(r => r.Ability);
        // The owned Blood's other stones first, then Dark's, in catalog order; gifts (0, 5) are never stones.
        Assert.Equal(new[] { 7, 8, 9, 1, 2, 3, 4 }, got.Select(a => (int)a));
        // Past seven stones nothing is paid. FeastOfAbsolution waits as PendingStone until
        // SetStage releases it, and only once.
        Assert.Empty(Finish(b, 0));
        Assert.Equal(AbilityId.FeastOfAbsolution, b.PendingStone.Ability);
        Assert.Equal(AbilityId.FeastOfAbsolution, Assert.Single(b.SetStage(1)).Ability);
        Assert.Equal((8, 14), (b.ProgressionRewards, b.ProgressionLimit));
        Assert.Empty(b.SetStage(1));
        // A gift such as Punish cannot be a reward.
        Assert.Throws<ArgumentException>(() => new MissionReward(AbilityId.Punish));
        // Rarity splits definition ids: 79 gives 0, 98 gives 1, 99 gives 2.
        Assert.Equal((0, 1, 2), (ContractAudience.Rarity(79), ContractAudience.Rarity(98), ContractAudience.Rarity(99)));
    }

    [Fact]
    public void Record_CountsAnEventOncePerStage()
    {
        var b = Board();
        // Event 5 counts once; after SetStage(1) the same id counts again.
        b.Record(A.MeleeHit, 5); b.Record(A.MeleeHit, 5);
        Assert.Equal(1, b.Slots[0].Progress);
        b.SetStage(1);
        b.Record(A.MeleeHit, 5);
        Assert.Equal(2, b.Slots[0].Progress);
        // Event id 0 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => b.Record(A.Kill, 0));
        var flawless = b.Slots.Single(m => m.Action == A.FlawlessKill);
        b.Record(A.FlawlessKill, 7);
        // Taking damage resets flawless-kill progress to 0.
        b.Damaged();
        Assert.Equal(0, flawless.Progress);
    }

    [Fact]
    public void Contracts_ReplacePlainJobsAndNeedANewEvent()
    {
        var b = Board();
        // Unknown definition id 101 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => b.SetContracts(new[] { 3, 101 }));
        b.SetContracts(new[] { 3 });
        var c = Assert.Single(b.Slots, m => m.DefinitionId > 0);
        // The contract replaces a plain job, while slot 0 keeps its MeleeHit job.
        Assert.Equal(("Death from Above", A.MeleeHit), (c.Title, b.Slots[0].Action));
        Assert.Empty(b.Record(A.Contract, 50));
        // A reported goal of 12.3 becomes 13.
        b.UpdateChallenge(c.Id, 0, 12.3f, false, "", 0);
        Assert.Equal(13, c.Goal);
        // Completion pays nothing with event id 0, and pays once with the fresh id 51.
        Assert.Empty(b.UpdateChallenge(c.Id, 13, 13, true, "", 0));
        Assert.Single(b.UpdateChallenge(c.Id, 13, 13, true, "", 51));
        var party = Board(party: true);
        // A party board has three slots, starting with a Hit job of goal 30.
        Assert.Equal((3, A.Hit, 30), (party.Slots.Count, party.Slots[0].Action, party.Slots[0].Goal));
        party.SetStage(2); party.Tick(180);
        // Party goals grow by max(1, goal / 5) per cleared stage: Kill 20 at stage 3 is 28.
        Assert.All(party.Slots, m => Assert.Equal(m.Action switch { A.Kill => 28, A.Hit => 42, A.TravelMeters => 350, _ => 10 }, m.Goal));
        party.SetContracts(new[] { 3, 7 });
        // Only definition 7 is placed on the party board, as a variant with goal 14.
        Assert.Equal((7, true, 14), party.Slots.Where(m => m.DefinitionId > 0).Select(m => (m.DefinitionId, m.Variant, m.Goal)).Single());
    }

    [Fact]
    public void Job_C4_WavesTrialCompletesDarkGrantsBlood()
    {
        var p = Make.Run(Essence.Dark, Essence.Dark);
        // Order entries are accepted in any letter case and with surrounding spaces.
        var run = new MilestoneRun(new EssenceOrder("shadow, BLOOD,Sin,Doom"), Essence.None, Essence.Dark);
        Assert.Equal(S.Locked, run.Status(T.Healing));
        Assert.True(run.Start(T.Waves, false));
        Assert.False(run.Advance(T.Waves, 4, p));
        // The first advance of 4 does not complete Waves, but the second does, marking Dark
        // completed and granting Blood.
        Assert.True(run.Advance(T.Waves, 4, p));
        Assert.Equal((Essence.Dark, Essence.Dark | Essence.Blood), (run.Completed, p.Owned));
        Assert.Equal((S.Completed, S.Available), (run.Status(T.Waves), run.Status(T.Healing)));
    }

    [Theory]
    [InlineData(0, 4, 1)]
    [InlineData(1, 4, 3)]
    [InlineData(7, 8, 7)]
    [InlineData(0, 0, 2)]
    public void Order_StartingWalksCompletedTiersToPreference(int completed, int preference, int start)
        => Assert.Equal((Essence)start, new EssenceOrder(preference == 0 ? "Doom,Blood,Sin,Dark" : "Dark,Blood,Sin,Doom").Starting((Essence)completed, (Essence)preference));

    [Theory]
    [InlineData(3, 3, 1)]
    [InlineData(7, 7, 7)]
    [InlineData(15, 7, 3)]
    public void Milestones_DropLastStartingTierIfAnotherFollows(int permanent, int starting, int completed)
        => Assert.Equal((Essence)completed, new MilestoneRun(new EssenceOrder("Dark,Blood,Sin,Doom"), (Essence)permanent, (Essence)starting).Completed);

    [Fact]
    public void Trials_OneAtATimeConfirmedEnduranceFailsBelowHalf()
    {
        var p = Make.Run(Essence.Dark, Essence.Dark);
        // Repeated entries are rejected.
        Assert.Throws<ArgumentException>(() => new EssenceOrder("Dark,Dark,Sin,Doom"));
        var run = new MilestoneRun(new EssenceOrder("Dark,Blood,Sin,Doom"), (Essence)7, (Essence)7);
        Assert.Equal(S.Locked, run.Status(T.Verdict));
        // Endurance is refused without confirmation, and Waves is refused even with it.
        Assert.False(run.Start(T.Endurance, false) || run.Start(T.Waves, true));
        Assert.True(run.Start(T.Endurance, true));
        run.CheckHealth(50, 100);
        // Health at exactly half keeps Endurance running, so a second Start is refused.
        Assert.False(run.Start(T.Endurance, true));
        run.CheckHealth(49, 100);
        Assert.Equal(S.Failed, run.Status(T.Endurance));
        // At 49 of 100 it fails, after which it can start again and complete.
        Assert.True(run.Start(T.Endurance, true) && run.Advance(T.Endurance, 10, p));
        // Completing Endurance grants Doom and makes ranking available.
        Assert.True(p.RankingAvailable && p.Snapshot().Owns(Essence.Doom));
        Assert.True(run.Start(T.Verdict, true) && run.Advance(T.Verdict, 500, p));
        Assert.Equal(S.Completed, run.Status(T.Verdict));
    }
}
