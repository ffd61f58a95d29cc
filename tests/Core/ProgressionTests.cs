/*
 * Tests EssenceProgression and its snapshots. Boss credit sets a rank ceiling through BossRanks
 * thresholds. Awakening every ability of an owned essence lifts that essence to the ceiling, and
 * Notifications compares two snapshots. Make builds runs from a profile with chosen earned
 * essences, snapshots with given counts and bits, and Credit, which credits bosses with ascending
 * fresh ids.
 */
using System;
using Sysavan.Gartatia.Core;
using Xunit;

namespace Sysavan.Gartatia.Tests;

static class Make
{
    public static EssenceProgression Run(Essence earned, Essence selected) => new(Guid.NewGuid(), new ProfileProgress(true, earned), selected);
    public static EssenceSnapshot Snap(int bosses, Essence owned, uint awakened) => new(Guid.NewGuid(), 1, bosses, owned, awakened);
    /// <summary>
    /// The id BossKills + 1 is new on every call, so each credit counts while ranking is available.
    /// </summary>
    public static void Credit(EssenceProgression p, int n) { for (var i = 0; i < n; i++) p.CreditBoss((ulong)p.BossKills + 1); }
}

public class ProgressionTests
{
    [Fact]
    public void Job_C1_RankRisesOnceAllFiveAreAwake()
    {
        var p = Make.Run(Essence.Dark | Essence.Doom, Essence.Dark);
        Make.Credit(p, 16);
        var before = p.Snapshot();
        // 16 bosses give a Bronze ceiling, but Dark stays Iron until all its abilities are awake;
        // a snapshot with only bits 0–3 awake also stays Iron.
        Assert.Equal((Rank.Bronze, Rank.Iron, Rank.Iron), (before.Ceiling, before.Tier(Essence.Dark), Make.Snap(16, Essence.Dark, 0b1111).Tier(Essence.Dark)));
        foreach (var id in new[] { AbilityId.CloakOfNight, AbilityId.PathOfShadows, AbilityId.HandOfTheReaper, AbilityId.Shade }) p.Awaken(id);
        // Awakening the remaining four yields both notices, completion first, then the new rank.
        Assert.Equal(new[] { "Dark: All abilities complete", "Dark: Bronze" }, EssenceProgression.Notifications(before, p.Snapshot()));
    }

    [Fact]
    public void BossRanks_ThresholdsGiveIronToAstralNexus()
    {
        int[] at = { 6, 16, 30, 58, 108, 208, 408, 708 };
        for (var r = 0; r < 8; r++)
            Assert.Equal(((Rank)(r - 1), (Rank)r, at[r], r < 7 ? at[r + 1] : 0), (BossRanks.At(at[r] - 1), BossRanks.At(at[r]), BossRanks.Previous(at[r]), BossRanks.Next(at[r])));
        // Below the first threshold, Previous is 0 and Next is 6.
        Assert.Equal((0, 6), (BossRanks.Previous(5), BossRanks.Next(5)));
        Assert.Throws<ArgumentOutOfRangeException>(() => BossRanks.At(-1));
    }

    [Fact]
    public void AstralNexus_IsValidNamedAndSizesFamiliars()
    {
        var top = BossRanks.At(708);
        ProgressionRules.Validate(top);
        Assert.Equal(("Astral Nexus", "Half-Transcendent"), (BossRanks.Name(top), BossRanks.Name(Rank.HalfTranscendent)));
        // At the top rank Shade holds 42 bodies, Colin 44, and a ritual costs 9000.
        Assert.Equal((42, 44, 9000u), (FamiliarBond.Capacity(top), FamiliarBond.ColinCapacity(top), FamiliarBond.Price(top)));
        Assert.Throws<ArgumentOutOfRangeException>(() => BossRanks.Name((Rank)8));
    }

    [Theory]
    [InlineData(0ul, 0, 0, 0u)]
    [InlineData(1ul, -1, 0, 0u)]
    [InlineData(1ul, 0, 0, 0x100000u)]
    [InlineData(1ul, 0, 2, 0u)]
    [InlineData(1ul, 0, 16, 0u)]
    public void Snapshot_RejectsBadCountsBitsAndMissingGift(ulong revision, int bosses, int owned, uint awakened)
        => Assert.ThrowsAny<ArgumentException>(() => new EssenceSnapshot(Guid.NewGuid(), revision, bosses, (Essence)owned, awakened));

    [Fact]
    public void Awakening_BanksUntilOwnedAndRejectsGifts()
    {
        var p = Make.Run(Essence.Dark | Essence.Blood, Essence.Dark);
        // Gifts cannot be awakened.
        Assert.Throws<InvalidOperationException>(() => p.Awaken(AbilityId.BloodHarvest));
        Assert.True(p.Awaken(AbilityId.LeechBite));
        var leech = AbilityCatalog.Get(AbilityId.LeechBite);
        // A stone of an unowned essence is banked and cannot be banked twice; acquiring Blood
        // makes it Awakened.
        Assert.Equal(("Banked", false), (InterfaceDescriptions.StoneState(p.Snapshot(), leech), p.Awaken(AbilityId.LeechBite)));
        Assert.True(p.Acquire(Essence.Blood));
        Assert.Equal("Awakened", InterfaceDescriptions.StoneState(p.Snapshot(), leech));
    }

    [Fact]
    public void BossCredit_NeedsRankingCountsOnceStopsAt708()
    {
        // Owning Doom makes ranking available from the start.
        Assert.True(Make.Run(Essence.Doom, Essence.None).RankingAvailable);
        var p = Make.Run(Essence.Dark, Essence.Dark);
        Assert.False(p.CreditBoss(1));
        p.UnlockRanking();
        Assert.True(p.CreditBoss(1));
        // Without ranking, credit is refused, and a repeated id counts once.
        Assert.False(p.CreditBoss(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => p.CreditBoss(0));
        Make.Credit(p, 720);
        // Credits stop at 708 bosses.
        Assert.Equal(708, p.BossKills);
    }
}
