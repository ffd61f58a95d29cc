/*
 * Tests FamiliarBond's summoning ritual, its commands and body counts for Shade and Colin, and
 * GuardianProtection's absorbing stacks. Begin starts a ritual and reports its price. Tick calls
 * must add up to 20 seconds with the condition held true and the rank unchanged, and Cancel
 * refunds the price. Summoned runs that path to give a ready familiar.
 */
using System;
using System.Linq;
using Sysavan.Gartatia.Core;
using Xunit;
using C = Sysavan.Gartatia.Core.FamiliarCommand;

namespace Sysavan.Gartatia.Tests;

public class FamiliarTests
{
    static FamiliarBond Summoned(FamiliarKind kind, Rank rank)
    {
        var f = new FamiliarBond(kind);
        // A balance of 99999 exceeds every price shown here; the top rank costs 9000.
        f.Begin(rank, true, 99999, out _);
        Assert.Equal(RitualStep.Completed, f.Tick(20, true, rank));
        return f;
    }

    [Fact]
    public void Job_C6_RitualSummonsShadeGuardianAbsorbs()
    {
        var f = new FamiliarBond(FamiliarKind.Shade);
        Assert.True(f.Begin(Rank.Iron, true, 5000, out var cost));
        Assert.Equal(RitualStep.None, f.Tick(19, true, Rank.Iron));
        Assert.Equal(RitualStep.Completed, f.Tick(1, true, Rank.Iron));
        // Iron costs 2000 and gives 3 bodies; manifesting and then losing one leaves 2.
        Assert.Equal((2000u, FamiliarMode.Internal, 3), (cost, f.Mode, f.Remaining));
        Assert.True(f.Command(C.Manifest, Rank.Iron) && f.LoseBody());
        Assert.Equal((FamiliarMode.Manifested, 2), (f.Mode, f.Remaining));
        var g = new GuardianProtection();
        g.Grant(3, 10);
        Assert.Equal(15, g.Absorb(15, out var spent));
        // After Grant(3, 10), absorbing 15 spends one stack, leaving 2, with Bounty 1 and Reserve
        // 15.
        Assert.Equal((1, 2, 1, 15.0), (spent, g.Stacks, g.Bounty, g.Reserve));
        g.Grant(99, 1);
        // Stacks are capped: granting 99 more reaches only 19.
        Assert.Equal(19, g.Stacks);
    }

    [Fact]
    public void Ritual_RefusalsCancelAndRefund()
    {
        var f = new FamiliarBond(FamiliarKind.Shade);
        // Begin is refused when the second argument is false, or with 1999 when Iron costs 2000.
        Assert.False(f.Begin(Rank.Iron, false, 5000, out _) || f.Begin(Rank.Iron, true, 1999, out _));
        Assert.True(f.Begin(Rank.Iron, true, 2000, out _));
        // A ritual already in progress blocks another Begin and any command.
        Assert.False(f.Begin(Rank.Iron, true, 9000, out _) || f.Command(C.Withdraw, Rank.Iron));
        // Ticking with the condition false, or at a different rank, cancels the ritual.
        Assert.Equal((RitualStep.Cancelled, RitualStep.Cancelled), (f.Tick(1, false, Rank.Iron), f.Tick(1, true, Rank.Bronze)));
        // Cancel refunds 2000 once; a second Cancel returns 0.
        Assert.Equal((2000u, FamiliarMode.Unsummoned, 0u), (f.Cancel(), f.Mode, f.Cancel()));
        var s = Summoned(FamiliarKind.Shade, Rank.Iron);
        Assert.False(s.Begin(Rank.Iron, true, 9000, out _));
        Assert.True(s.Begin(Rank.Bronze, true, 9000, out _));
        // A repeat ritual at the same rank is refused. At Bronze it proceeds, and cancelling
        // refunds 3000 while the familiar stays Internal.
        Assert.Equal((3000u, FamiliarMode.Internal), (s.Cancel(), s.Mode));
    }

    [Theory]
    [InlineData(Rank.Iron)]
    [InlineData(Rank.Bronze)]
    [InlineData(Rank.Silver)]
    [InlineData(Rank.Gold)]
    [InlineData(Rank.AstralNexus)]
    public void Colin_AcceptsTheSelectorMenuOfItsRank(Rank rank)
    {
        var menu = SelectorCatalog.Commands(SelectorGroup.Colin, rank);
        // Colin's menu has 3 + rank commands, at most 6: Iron, as rank 0, gets 3, and Gold and
        // above get 6.
        Assert.Equal(Math.Min(6, 3 + (int)rank), menu.Length);
        foreach (var c in Enum.GetValues<FamiliarCommand>().Skip(1))
            Assert.Equal(menu.Contains(c), Summoned(FamiliarKind.Colin, rank).Command(c, rank));
        // Issuing Swarm with the rank below is refused.
        Assert.False(Summoned(FamiliarKind.Colin, rank).Command(C.Swarm, rank - 1));
    }

    [Fact]
    public void Colin_FeedsOutsideAndMergedLosesWholeSwarm()
    {
        var c = Summoned(FamiliarKind.Colin, Rank.Bronze);
        Assert.Equal(14, c.Remaining);
        // Before Swarm, Colin can neither feed nor lose a body.
        Assert.False(c.Feed() || c.LoseBody());
        c.Command(C.Swarm, Rank.Bronze);
        // In Swarm, feeding needs a lost body first.
        Assert.True(!c.Feed() && c.LoseBody() && c.Feed());
        c.Command(C.WormThatWalks, Rank.Bronze);
        // Merged as WormThatWalks, one loss exhausts the whole swarm.
        Assert.True(c.LoseBody());
        Assert.Equal((FamiliarMode.Exhausted, 0), (c.Mode, c.Remaining));
    }

    [Fact]
    public void Shade_RegrowsInternalWithLivingOwnerKeepingLeftover()
    {
        var s = Summoned(FamiliarKind.Shade, Rank.Bronze);
        s.Command(C.Manifest, Rank.Bronze);
        for (var i = 0; i < 3; i++) s.LoseBody();
        int Grow(double seconds, bool ownerAlive) { s.Regrow(seconds, ownerAlive); return s.Remaining; }
        // With the owner alive, 65 seconds restore a body.
        Assert.Equal(4, Grow(65, true));
        s.Suspend();
        // With the owner dead, 65 seconds add nothing. After Suspend and with the owner alive,
        // regrowth reaches 6 and then 7.
        Assert.Equal((4, 6, 7, 7), (Grow(65, false), Grow(65, true), Grow(25, true), Grow(29, true)));
    }
}
