/*
 * Tests MeleeSequencer's combo cycles and two clocks. AttackContactClock fires each contact time
 * once as time advances, and AttackWindowClock samples its windows. Both need strictly increasing,
 * non-overlapping times and go silent after Cancel.
 */
using System;
using System.Linq;
using Sysavan.Gartatia.Core;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class MeleeTests
{
    [Fact]
    public void Job_C9_ComboCyclesAndContactsFireOnce()
    {
        // BeginAttack observes grounding: the same grounding keeps the combo going, a switch restarts it.
        var m = new MeleeSequencer();
        Assert.Equal(new[] { "Primary_01", "Primary_02", "Primary_03", "Primary_04", "Primary_01" }, Enumerable.Range(0, 5).Select(_ => m.BeginAttack(true).AnimationRole));
        Assert.Equal(new[] { "AirSlash1", "AirSlash2", "AirSlash1" }, Enumerable.Range(0, 3).Select(_ => m.BeginAttack(false).AnimationRole));
        var c = new AttackContactClock(new[] { 0.1f, 0.2f, 0.5f });
        Assert.Empty(c.Advance(0.05));
        // Advance takes an absolute time, not a delta. Reaching 0.2 fires contacts 0 and 1, and
        // reaching 0.3 fires nothing new.
        Assert.Equal(new[] { 0, 1 }, c.Advance(0.2f));
        Assert.Empty(c.Advance(0.3));
        Assert.Equal(new[] { 2 }, c.Advance(5));
    }

    [Fact]
    public void Clocks_RejectBadTimesAndCancelSilences()
    {
        Assert.Throws<ArgumentException>(() => new AttackContactClock(new[] { 0.1f, 0.1f }));
        // Windows that touch at 0.5 are rejected.
        Assert.Throws<ArgumentException>(() => new AttackWindowClock(new[] { (0f, 0.5f), (0.5f, 1f) }));
        var c = new AttackContactClock(new[] { 0.1f });
        c.Advance(0.05);
        // Time cannot go backward: 0.04 after 0.05 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => c.Advance(0.04));
        // About sixty samples a second, both ends included: 0-0.5 s gives 31.
        var w = new AttackWindowClock(new[] { (0f, 0.5f) });
        // A second Advance to 0.5 yields no new samples.
        Assert.Equal((31, 0), (w.Advance(0.5).Count, w.Advance(0.5).Count));
        c.Cancel(); w.Cancel();
        Assert.Empty(c.Advance(1));
        Assert.Empty(w.Advance(1));
    }
}
