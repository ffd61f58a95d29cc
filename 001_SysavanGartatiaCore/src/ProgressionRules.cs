using System;

namespace Sysavan.Gartatia.Core;

/// <summary>Validation shared by observed profile state and requests.</summary>
public static class ProgressionRules
{
    public const Essence AllEssences = Essence.Dark | Essence.Blood | Essence.Sin | Essence.Doom;

    /// <summary>Validates an essence selection state; zero is valid.</summary>
    public static void Validate(Essence value)
    {
        // Any bit outside the four essences is rejected.
        if ((value & ~AllEssences) != Essence.None) throw new ArgumentOutOfRangeException(nameof(value));
    }
    /// <summary>Validates a rank observation. Unranked is accepted only as observational input.</summary>
    public static void Validate(Rank value) { if (value < Rank.Unranked || value > Rank.AstralNexus) throw new ArgumentOutOfRangeException(nameof(value)); }
    /// <summary>Requires exactly one essence.</summary>
    public static void RequireSingleEssence(Essence value)
    {
        Validate(value);
        // bits & (bits - 1) clears the lowest set bit, so a nonzero result means more than one
        // essence is set.
        var bits = (int)value; if (bits == 0 || (bits & (bits - 1)) != 0) throw new ArgumentException("A single essence is required.", nameof(value));
    }
    /// <summary>Rejects NaN, infinities, and negative observations at mod boundaries.</summary>
    public static void RequireFiniteNonNegative(double value, string name)
    { if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) throw new ArgumentOutOfRangeException(name); }
}
