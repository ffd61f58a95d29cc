/*
 * Tests RankCurve, which maps a trigger value through four thresholds to a Rank. Also tests
 * MantleEvolution, which picks a MantleStage from the active essence, hegemony and rank.
 * MantleTransition blends the mantle's look toward a target stage over TransitionSeconds.
 */
using System;
using Sysavan.Gartatia.Core;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class MantleTests
{
    [Fact]
    public void Job_C10_RankCurveRanksAndMantleFollows()
    {
        // Run time 150 passes 60 and 120 but not 300, giving Silver.
        var rank = new RankCurve(RankTrigger.RunTime, 60, 120, 300, 600).Evaluate(150, 1);
        var stage = MantleEvolution.Resolve(new ProgressionSnapshot(Essence.Dark, false, rank));
        Assert.Equal((Rank.Silver, MantleStage.Silver), (rank, stage));
        var t = new MantleTransition();
        // SetTarget returns false when the target is unchanged.
        Assert.True(t.SetTarget(stage) && !t.SetTarget(stage));
        // Smoothstep: half the blend time gives half the change, then the target look.
        Assert.Equal(0.1125f, t.Advance(MantleEvolution.TransitionSeconds / 2).Surface, 5);
        Assert.Equal(MantleEvolution.Look(stage).Depth, t.Advance(1).Depth);
    }

    [Fact]
    public void RankCurve_TriggerThresholdsAndBadInput()
    {
        var thresholds = new double[] { 60, 120, 300, 600 };
        var curve = new RankCurve(RankTrigger.RunTime, thresholds);
        // Changing the caller's array afterwards does not move the curve's thresholds.
        thresholds[0] = 1;
        Assert.Equal((Rank.Iron, Rank.Bronze), (curve.Evaluate(59.9, 50), curve.Evaluate(60, 1)));
        // For CharacterLevel the second argument decides: level 4.5 passes 2 and 4, giving Silver.
        Assert.Equal(Rank.Silver, new RankCurve(RankTrigger.CharacterLevel, 2, 4, 8, 16).Evaluate(1e9, 4.5));
        // A second argument of 0.5 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => curve.Evaluate(30, 0.5));
        // Thresholds of 1, 2, 3 and 4 are refused for CharacterLevel.
        Assert.Throws<ArgumentException>(() => new RankCurve(RankTrigger.CharacterLevel, 1, 2, 3, 4));
    }

    [Theory]
    [InlineData(Essence.Blood, true, Rank.Diamond, MantleStage.Ordinary)]
    [InlineData(Essence.Dark, true, Rank.Iron, MantleStage.Hegemony)]
    [InlineData(Essence.Dark, false, Rank.Unranked, MantleStage.Iron)]
    [InlineData(Essence.Dark, false, Rank.AstralNexus, MantleStage.Diamond)]
    public void Mantle_NeedsDarkHegemonyOutranksRank(Essence active, bool hegemony, Rank rank, MantleStage stage)
        => Assert.Equal(stage, MantleEvolution.Resolve(new ProgressionSnapshot(active, hegemony, rank)));
}
