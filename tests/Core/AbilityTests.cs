/*
 * Checks ability lookup, the per-essence bit masks and gifts, and AbilitySelector's press logic. A
 * press starts with Begin and ends with Release, which returns the chosen index for a tap. A long
 * hold or a Scroll opens the menu, and Release then returns null.
 */
using System;
using System.Linq;
using Sysavan.Gartatia.Core;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class AbilityTests
{
    [Fact]
    public void Job_C2_CatalogAndSelectorTap()
    {
        foreach (var d in AbilityCatalog.All) Assert.Same(d, AbilityCatalog.Get(d.Id));
        // Each essence owns five consecutive bits: Dark's 0x1F is bits 0–4 and Doom's 0xF8000 is
        // bits 15–19.
        Assert.Equal((0x1Fu, 0xF8000u), (AbilityCatalog.Mask(Essence.Dark), AbilityCatalog.Mask(Essence.Doom)));
        Assert.Equal(new[] { AbilityId.MidnightEyes, AbilityId.BloodHarvest, AbilityId.Punish, AbilityId.InexorableDoom }, EssenceProgression.Essences.Select(AbilityCatalog.Gift));
        Assert.Throws<ArgumentOutOfRangeException>(() => AbilityCatalog.Bit((AbilityId)32));
        var s = new AbilitySelector();
        s.Select(4, 5); s.Begin(3);
        Assert.Equal(1, s.Release(3.2, 3));
    }

    /// <summary>
    /// Hold time runs from the first press. A release at 0.1 is a tap returning 0. A release at
    /// 0.25, or at 0.3 after a second press at 0.2, leaves the menu Open and Release gives null.
    /// </summary>
    [Theory]
    [InlineData(0.0, 0.1, 0)]
    [InlineData(0.0, 0.25, null)]
    [InlineData(0.2, 0.3, null)]
    public void Selector_TapsBeforeHoldTimeOfFirstPress(double secondPress, double release, int? result)
    {
        var s = new AbilitySelector();
        s.Begin(0); s.Begin(secondPress); s.Update(release);
        Assert.Equal((result == null, result), (s.Open, s.Release(release, 3)));
    }

    [Theory]
    [InlineData(0, -1, 2)]
    [InlineData(2, 5, 0)]
    [InlineData(1, 0, 1)]
    public void Selector_ScrollWrapsAndOpensTheMenu(int start, int direction, int selected)
    {
        var s = new AbilitySelector();
        s.Select(start, 3); s.Begin(0); s.Scroll(direction, 3);
        Assert.Equal((selected, direction != 0 ? null : (int?)selected), (s.Selected, s.Release(0.1, 3)));
    }
}
