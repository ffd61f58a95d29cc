/*
 * Turns either active run time or character level, fixed by the trigger at construction, into a
 * rank. It counts how many of four ascending thresholds the value has reached.
 */
using System;

namespace Sysavan.Gartatia.Core;

public sealed class RankCurve
{
    private readonly double[] thresholds;
    public RankTrigger Trigger { get; }
    /// <summary>
    /// The thresholds are cloned, so later edits to the caller's array have no effect. Each must be
    /// finite and strictly above the one before, starting from 1.0 for level or 0.0 for time.
    /// </summary>
    public RankCurve(RankTrigger trigger, params double[] bronzeThroughDiamond) { if (trigger != RankTrigger.RunTime && trigger != RankTrigger.CharacterLevel) throw new ArgumentOutOfRangeException(nameof(trigger)); if (bronzeThroughDiamond == null || bronzeThroughDiamond.Length != 4) throw new ArgumentException("Supply four increasing rank thresholds.", nameof(bronzeThroughDiamond)); Trigger = trigger; thresholds = (double[])bronzeThroughDiamond.Clone(); var previous = trigger == RankTrigger.CharacterLevel ? 1.0 : 0.0; foreach (var value in thresholds) { ProgressionRules.RequireFiniteNonNegative(value, nameof(bronzeThroughDiamond)); if (value <= previous) throw new ArgumentException("Rank thresholds must strictly increase above the starting value."); previous = value; } }

    /// <summary>Returns the highest crossed rank.</summary>
    public Rank Evaluate(double elapsedActiveRunSeconds, double characterLevel)
    {
        ProgressionRules.RequireFiniteNonNegative(elapsedActiveRunSeconds, nameof(elapsedActiveRunSeconds));
        // Both inputs are checked even though only one is used, and a level below 1 is rejected.
        ProgressionRules.RequireFiniteNonNegative(characterLevel, nameof(characterLevel)); if (characterLevel < 1) throw new ArgumentOutOfRangeException(nameof(characterLevel));
        var value = Trigger == RankTrigger.CharacterLevel ? characterLevel : elapsedActiveRunSeconds;
        // With thresholds 60, 120, 300, 600 and value 150, two thresholds are reached, so the
        // count 2 is cast to Rank.
        var rank = 0; while (rank < thresholds.Length && value >= thresholds[rank]) rank++;
        return (Rank)rank;
    }
}
