/*
 * Tests contract eligibility and ContractTrial, which counts ContractSignal events toward one
 * definition's goal for one owner. Sig builds a signal acted and credited by Me against target
 * 100. Flags such as Owner, Enemy, Sword and Airborne decide which signals a definition counts.
 * Observe returns true only when progress changes. It ignores signals credited elsewhere, repeated
 * or zero Ids, and ones with a Delta set.
 */
using System;
using Sysavan.Gartatia.Core;
using Xunit;
using K = Sysavan.Gartatia.Core.ContractSignalKind;
using F = Sysavan.Gartatia.Core.ContractFlags;

namespace Sysavan.Gartatia.Tests;

public class ContractTests
{
    const ulong Me = 7;
    const ContractFlags Hit = F.Owner | F.Enemy | F.Sword;
    static ContractSignal Sig(ulong id, ContractSignalKind kind, ContractFlags flags, ulong target = 100, float time = 0, float value = 0)
        => new() { Id = id, Kind = kind, Flags = flags, Actor = Me, CreditOwner = Me, Target = target, Time = time, Value = value };

    [Fact]
    public void Job_C5_OfferedContractCompletesFromSignals()
    {
        Assert.Contains(3, ContractEligibility.Available(new ContractAvailability { SafeStage = true, Capabilities = ContractCapability.Combat | ContractCapability.Movement }));
        var t = new ContractTrial(3, Me);
        // Definition 3 counts only airborne kills. A grounded kill is refused, three airborne
        // kills complete it, and a kill after completion is ignored.
        Assert.False(t.Observe(Sig(1, K.Kill, Hit)));
        for (ulong i = 2; i < 5; i++) t.Observe(Sig(i, K.Kill, Hit | F.Airborne, i));
        Assert.True(t.Complete);
        Assert.False(t.Observe(Sig(9, K.Kill, Hit | F.Airborne)));
    }

    [Theory]
    [InlineData(3, "unsafe")]
    [InlineData(45, "rank")]
    [InlineData(61, "rank")]
    [InlineData(92, "solo")]
    [InlineData(31, "encounter")]
    [InlineData(5, "noElite")]
    [InlineData(1, "fewEnemies")]
    [InlineData(41, "chance")]
    [InlineData(84, "noSacrifice")]
    public void Allows_EachGateRefuses(int id, string gate)
    {
        // Builds a world that passes every gate, then spoils only the named one. The "chance" case
        // differs from the passing shrine name only in letter case, so shrine matching is
        // case-sensitive.
        ContractAvailability World(string g)
        {
            var all = (ContractCapability)ulong.MaxValue;
            var w = new ContractAvailability { SafeStage = g != "unsafe", Capabilities = g == "noSacrifice" ? all & ~ContractCapability.Sacrifice : all, Rank = g == "rank" ? Rank.Unranked : Rank.Diamond, PlayerCount = g == "solo" ? 1 : 2, ActiveEncounter = g == "encounter", EliteCount = g == "noElite" ? 0 : 1, EnemyCount = g == "fewEnemies" ? 3 : 4, TeleporterIdle = true };
            w.Shrines.Add("Mountain"); w.Shrines.Add(g == "chance" ? "chance" : "Chance");
            return w;
        }
        // Definitions 45 and 61 are refused when Unranked but allowed at Diamond.
        Assert.True(ContractEligibility.Allows(id, World("")));
        Assert.False(ContractEligibility.Allows(id, World(gate)));
    }

    [Theory]
    [InlineData(8, Audience.Shared, 1, 1)]
    [InlineData(2, Audience.GartatiaOnly, 3, 3)]
    [InlineData(61, Audience.Generalized, 2, 600)]
    public void Audience_OnlyGeneralizedGetScaledPartyGoals(int id, Audience audience, int stage, int goal)
        => Assert.Equal((audience, goal), (ContractAudience.For(id), new ContractTrial(id, Me, true, stage).Goal));

    [Fact]
    public void Observe_SkipsForeignDuplicateAndMalformedEvents()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new ContractTrial(101, Me));
        var t = new ContractTrial(6, Me);
        // A signal credited to owner 8 is refused, as is one with Delta 2, and neither moves
        // progress.
        var bad = Sig(1, K.SwordHit, Hit); bad.CreditOwner = 8;
        Assert.False(t.Observe(bad));
        bad = Sig(1, K.SwordHit, Hit); bad.Delta = 2;
        Assert.False(t.Observe(bad));
        Assert.True(t.Observe(Sig(1, K.SwordHit, Hit)));
        // Id 1 was already counted and id 0 is never counted, so progress stays 1.
        Assert.False(t.Observe(Sig(1, K.SwordHit, Hit)) || t.Observe(Sig(0, K.SwordHit, Hit)));
        Assert.Equal(1, t.Progress);
        // Genuine enemy damage taken by Me resets definition 6 to 0.
        t.Observe(new ContractSignal { Id = 2, Kind = K.Damage, Target = Me, CreditOwner = Me, Flags = F.GenuineEnemyDamage, Value = 3 });
        Assert.Equal(0, t.Progress);
    }

    [Fact]
    public void ThreefoldPact_NeedsShadeColinAndGordonOnOneKill()
    {
        var t = new ContractTrial(80, Me);
        // Hits on target 100 from the player and an unnamed ally, then a kill, do not complete the
        // pact.
        t.Observe(Sig(1, K.Damage, F.Owner | F.Player | F.Enemy, value: 5));
        t.Observe(Sig(2, K.FamiliarHit, F.Ally | F.Enemy, value: 5));
        t.Observe(Sig(3, K.Kill, F.Enemy));
        Assert.False(t.Complete);
        ulong id = 4;
        // Shade, Colin and Gordon each hit target 200, so the kill on 200 completes it.
        foreach (var familiar in new[] { F.Shade, F.Colin, F.Gordon }) t.Observe(Sig(id++, K.FamiliarHit, familiar | F.Enemy, 200, value: 5));
        t.Observe(Sig(id, K.Kill, F.Enemy, 200));
        Assert.True(t.Complete);
    }

    [Fact]
    public void Progress_SlidingWindowAndPartyDamage()
    {
        var window = new ContractTrial(1, Me);
        // Sword hits at times 0, 5 and 9 leave progress at 2, so one of the three falls outside
        // the sliding window.
        for (ulong i = 1; i < 4; i++) window.Observe(Sig(i, K.SwordHit, Hit, i, new[] { 0, 0, 5, 9 }[i]));
        Assert.Equal(2, window.Progress);
        var party = new ContractTrial(61, Me, true);
        // Definition 61 counts damage only when its Category is PartyDamage; the same value
        // without it is refused.
        var hit = Sig(1, K.Damage, Hit, value: 120); hit.Category = "PartyDamage";
        Assert.True(party.Observe(hit));
        Assert.False(party.Observe(Sig(2, K.Damage, Hit, value: 120)));
    }
}
