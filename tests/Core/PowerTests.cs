/*
 * Tests SinRules and DoomRules, which turn an EssenceSnapshot into rank-scaled powers for an
 * awakened ability, together with the plans and texts built from them. At builds a snapshot owning
 * Sin and Doom with bits 10–19 all awake, so the boss count sets the rank. Sin fetches the
 * Castigate power and fails the test if TryAbility refuses.
 */
using System;
using System.Numerics;
using Sysavan.Gartatia.Core;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class PowerTests
{
    static EssenceSnapshot At(int bosses) => Make.Snap(bosses, Essence.Sin | Essence.Doom, 0x7C00u | 0xF8000u);
    static SinPower Sin(int bosses) { Assert.True(SinRules.TryAbility(At(bosses), AbilityId.Castigate, out var p)); return p; }

    [Fact]
    public void Job_C7_SilverSinAndDoomDrivePlansAndTexts()
    {
        // At 30 bosses, with 2 Sin and 0 penance stacks, each effect applies once with no refresh
        // price and a 2-second pause.
        var plan = SinRules.PlanPunish(Sin(30), 2, 0, true);
        Assert.Equal((1, 1, 1, 1, false, 2f), (plan.Necrotic, plan.Sin, plan.Wages, plan.Penance, plan.RefreshPrice, plan.PenancePause));
        // Texts read the same rank values: at 30 bosses the Castigate mark lasts 9 seconds and
        // Punition cools down for 20.
        Assert.EndsWith("The mark lasts 9 seconds.", InterfaceDescriptions.Effect(At(30), AbilityId.Castigate));
        Assert.EndsWith("Cooldown: 20 seconds.", InterfaceDescriptions.Effect(At(30), AbilityId.Punition));
    }

    [Fact]
    public void TryAbility_NeedsAwakenedAbilityOfItsEssence()
    {
        // Only the gifts are awake: Punish holds Sin at Iron; Castigate is off.
        var gifts = Make.Snap(30, Essence.Sin | Essence.Doom, (1u << 10) | (1u << 15));
        // A refused TryAbility leaves the out power with Enabled false.
        Assert.False(SinRules.TryAbility(gifts, AbilityId.Castigate, out var none) || none.Enabled);
        // Punition is refused by SinRules, and Castigate by DoomRules.
        Assert.False(SinRules.TryAbility(At(30), AbilityId.Punition, out _) || DoomRules.TryAbility(At(30), AbilityId.Castigate, out _));
        Assert.True(SinRules.TryAbility(gifts, AbilityId.Punish, out var held));
        Assert.Equal(Rank.Iron, held.Rank);
    }

    [Theory]
    [InlineData(0, 0, false, 8f, 30f, 4)]
    [InlineData(30, 1, false, 5f, 20f, 10)]
    [InlineData(108, 2, true, 2f, 40f, 14)]
    public void Powers_StepWithRank(int bosses, int retaliation, bool gold, float growth, float cooldown, int orbs)
    {
        var s = Sin(bosses);
        // AuraRadius grows by 2 per rank from 12, so rank 2 at 30 bosses gives 16.
        Assert.Equal((retaliation, gold, 12f + 2 * (int)s.Rank), (s.RetaliationSinStacks, s.FeastArea, s.AuraRadius));
        Assert.True(DoomRules.TryAbility(At(bosses), AbilityId.Gordon, out var d));
        // At 108 bosses FeastArea turns on and Punition gains a radius of 12.
        Assert.Equal((growth, cooldown, gold ? 12f : 0f, orbs), (d.GrowthInterval, d.PunitionCooldown, d.PunitionRadius, d.Orbs));
    }

    [Theory]
    [InlineData(6, 3, 2, 0, 0, false, 2f, 0f)]
    [InlineData(16, 3, 0, 1, 0, false, 0f, 0f)]
    [InlineData(58, 0, 0, 0, 1, true, 2f, 0f)]
    [InlineData(108, 30, 0, 1, 1, true, 2f, 1f)]
    public void PlanPunish_AddsEffectsByRank(int bosses, int sin, int penanceStacks, int wages, int penance, bool price, float pause, float direct)
    {
        var p = SinRules.PlanPunish(Sin(bosses), sin, penanceStacks, true);
        // DirectCoefficient is rounded to 4 places. Only 108 bosses with 30 Sin reach 1, and
        // RefreshPrice appears from 58 bosses on.
        Assert.Equal((wages, penance, price, pause, direct), (p.Wages, p.Penance, p.RefreshPrice, p.PenancePause, MathF.Round(p.DirectCoefficient, 4)));
    }

    [Fact]
    public void Sin_PlansNeedEligibilityAndConvertFromBronze()
    {
        // No plan is made when the last argument is false, or from a default power.
        Assert.Equal(0, SinRules.PlanPunish(Sin(58), 1, 1, false).Necrotic + SinRules.PlanPunish(default, 1, 1, true).Necrotic);
        // Feast converts penance from 16 bosses, 3 there but 0 at 6, and Integrity stops at 64
        // when 100 is asked.
        Assert.Equal((0, 0, 3, 64), (SinRules.PlanFeast(Sin(6), false, false, 3).Penance, SinRules.PlanFeast(Sin(30), true, true, 3).Resistant, SinRules.PlanFeast(Sin(16), false, false, 3).Penance, SinRules.PlanFeast(Sin(30), true, false, 100).Integrity));
        // ClampStacks keeps results within 0 to 64, even when the sum would overflow int.
        Assert.Equal((64, 0, 64), (SinRules.ClampStacks(63, 5), SinRules.ClampStacks(2, -5), SinRules.ClampStacks(int.MaxValue, 1)));
        Assert.Equal((10f, -11f), (SinRules.AuraArmor(Sin(30), true, 9), SinRules.AuraArmor(Sin(30), false, 2)));
        // Depending on the two flags, penance holds at 5, drops by one, or clears.
        Assert.Equal((5, 4, 0), (SinRules.PenanceAfterTick(5, false, true), SinRules.PenanceAfterTick(5, true, false), SinRules.PenanceAfterTick(5, false, false)));
    }

    [Fact]
    public void Doom_RewardTiersCoefficientClampsAndPlungeStart()
    {
        // Tiers split at 0.8 and 0.98, and the input must stay below 1.
        Assert.Equal((1, 2, 2, 3), (DoomRules.RewardTier(0.79f), DoomRules.RewardTier(0.8f), DoomRules.RewardTier(0.979f), DoomRules.RewardTier(0.98f)));
        Assert.Throws<ArgumentOutOfRangeException>(() => DoomRules.RewardTier(1));
        Assert.True(DoomRules.TryAbility(At(108), AbilityId.Punition, out var d));
        // PunitionCoefficient clamps its input: -3 gives 1 and 100 gives the same as 16. A NaN
        // Verdict input gives 0.
        Assert.Equal((1f, d.PunitionCoefficient(16), 0f), (d.PunitionCoefficient(-3), d.PunitionCoefficient(100), d.VerdictCoefficient(float.NaN, 0)));
        Assert.True(DoomPlunge.CanStart(false, false, false, -0.6f));
        // A plunge needs all three flags false and a Y below -0.5; exactly -0.5 is refused.
        Assert.False(DoomPlunge.CanStart(true, false, false, -1) || DoomPlunge.CanStart(false, true, false, -1) || DoomPlunge.CanStart(false, false, false, -0.5f));
        // The level input (3, 0, 4) is tilted down to exactly DownwardThreshold.
        Assert.Equal(MathF.Round(DoomPlunge.DownwardThreshold, 4), MathF.Round(DoomPlunge.Direction(new Vector3(3, 0, 4)).Y, 4));
    }
}
