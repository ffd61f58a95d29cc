using System;
using System.Collections.Generic;

namespace Sysavan.Gartatia.Core;

/// <summary>Requested unlocks. Observed game state remains the authority for actual ownership.</summary>
public static class UnlockIds
{
    public const string Otherworlder = "Sysavan.Gartatia.Otherworlder";
    public const string Dark = "Sysavan.Gartatia.Essence.Dark";
    public const string Blood = "Sysavan.Gartatia.Essence.Blood";
    public const string Sin = "Sysavan.Gartatia.Essence.Sin";
    public const string Doom = "Sysavan.Gartatia.Essence.Doom";
    public const string Amulet = "Sysavan.Gartatia.Amulet.DarkGuardian";
    public const string Hegemony = "Sysavan.Gartatia.Capstone.Hegemony";
    /// <summary>Stable per-essence milestone ID.</summary>
    public static string Milestone(Essence e) { ProgressionRules.RequireSingleEssence(e); return "Sysavan.Gartatia.Milestone." + e; }
    public static string ForEssence(Essence essence)
    {
        // Combined or empty flags throw ArgumentException here, so the default branch below can
        // never be reached.
        ProgressionRules.RequireSingleEssence(essence);
        switch (essence)
        {
            case Essence.Dark: return Dark;
            case Essence.Blood: return Blood;
            case Essence.Sin: return Sin;
            case Essence.Doom: return Doom;
            default: throw new ArgumentOutOfRangeException(nameof(essence));
        }
    }
    /// <summary>
    /// Comparison is ordinal and case-sensitive. Null matches nothing.
    /// </summary>
    public static bool Contains(string value)
    { foreach (var id in All) if (string.Equals(id, value, StringComparison.Ordinal)) return true; return false; }
    /// <summary>
    /// Milestone IDs embed the enum member name, as in "Sysavan.Gartatia.Milestone.Dark", so renaming
    /// an Essence member changes the stored ID.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[] { Otherworlder, Dark, Blood, Sin, Doom, Hegemony, Amulet, Milestone(Essence.Dark), Milestone(Essence.Blood), Milestone(Essence.Sin), Milestone(Essence.Doom) });
}
