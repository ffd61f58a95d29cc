/*
 * Unit tests for the core unlock and arrival rules, run with no game loaded. Grants and reads go
 * through MemoryUnlockStore, which records any access and can refuse writes, so the tests can
 * check that arguments are validated before the store is used and that a grant which does not read
 * back is an error. The eligibility table and the spawn-gate test build their participants from
 * short letter strings through Players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sysavan.Gartatia.Core;
using Xunit;

namespace Sysavan.Gartatia.Tests;

/// <summary>Test helper: an in-memory profile unlock store.</summary>
sealed class MemoryUnlockStore : IProfileUnlockStore
{
    public readonly HashSet<string> Ids = new();
    public bool IsReady { get; set; } = true;
    /// <summary>
    /// Rejects makes GrantAndRequestSave drop the id without complaint, so a grant that does not
    /// stick can be tested. Both store methods set Touched, which lets a test prove a call failed
    /// before it reached the store.
    /// </summary>
    public bool Rejects, Touched;
    public bool HasUnlock(string id) { Touched = true; return Ids.Contains(id); }
    public void GrantAndRequestSave(string id) { Touched = true; if (!Rejects) Ids.Add(id); }
}

public class UnlockArrivalTests
{
    // Upper case is an eligible participant; L Locked, R RememberedUnlocked, J JustLearned.
    static IEnumerable<PlayerUnlockStatus> Players(string s) => s.Select(c => new PlayerUnlockStatus(char.IsUpper(c), char.ToUpper(c) switch { 'L' => UnlockKnowledge.Locked, 'R' => UnlockKnowledge.RememberedUnlocked, _ => UnlockKnowledge.JustLearned }));

    [Fact]
    public void Job_C8_GrantsReadBackAndArrivalRunsItsPhases()
    {
        var store = new MemoryUnlockStore();
        // Granting Sin a second time reports AlreadyOwned instead of Added, so repeated grants are
        // distinguishable from new ones.
        Assert.Equal((UnlockGrantResult.Added, UnlockGrantResult.Added, UnlockGrantResult.AlreadyOwned, UnlockGrantResult.Added),
            (ProfileUnlocks.GrantOtherworlder(store), ProfileUnlocks.GrantEssence(store, Essence.Sin), ProfileUnlocks.GrantEssence(store, Essence.Sin), ProfileUnlocks.GrantHegemony(store)));
        var read = ProfileUnlocks.Read(store);
        Assert.Equal((true, Essence.Sin, true), (read.OtherworlderUnlocked, read.EarnedEssences, read.HegemonyUnlocked));
        var a = new ArrivalSequence();
        // Begin is accepted only once; a second call at the same time returns false and leaves the
        // running sequence alone.
        Assert.True(a.Begin(10) && !a.Begin(10));
        // Each phase's deadline counts from the call that entered it: 13 + 1.5, then 14.5 + 1.1.
        Assert.Equal(new[] { 13.0, 14.5, 15.7 }, new[] { 12.7, 13.0, 14.4, 14.5, 15.5, 15.7, 99 }.Where(a.Advance));
        // Traced from Begin(10): 12.7 is before the first deadline of 13, so Advance returns
        // false; 13.0, 14.5 and 15.7 each cross a deadline; 14.4 and 15.5 fall short. After the
        // third crossing the sequence is Finished, so the call at 99 returns false.
        Assert.Equal(ArrivalPhase.Finished, a.Phase);
    }

    [Fact]
    public void Grants_NeedReadyStoreOtherworlderAndMustStick()
    {
        var store = new MemoryUnlockStore { IsReady = false };
        // Reading from a store that is not ready throws instead of returning empty progress.
        Assert.Throws<InvalidOperationException>(() => ProfileUnlocks.Read(store));
        store.IsReady = true;
        Assert.Throws<ArgumentException>(() => ProfileUnlocks.GrantEssence(store, Essence.Dark | Essence.Sin));
        Assert.False(store.Touched);
        // Otherworlder has not been granted to this store yet, so an essence grant is refused as
        // an invalid operation.
        Assert.Throws<InvalidOperationException>(() => ProfileUnlocks.GrantEssence(store, Essence.Dark));
        store.Rejects = true;
        // With Rejects set, the id never reaches Ids, and the grant is expected to throw because
        // it cannot read its own write back.
        Assert.Throws<InvalidOperationException>(() => ProfileUnlocks.GrantOtherworlder(store));
        // Every unlock id is expected to be unique: All holds 11 ids with no duplicates.
        Assert.Equal(("Sysavan.Gartatia.Milestone.Dark", 11), (UnlockIds.Milestone(Essence.Dark), UnlockIds.All.Distinct().Count()));
        // A starting selection must be a subset of the earned essences, and only once Otherworlder is unlocked.
        new ProfileProgress(true, Essence.Dark).ValidateStartingSelection(Essence.None);
        Assert.Throws<InvalidOperationException>(() => new ProfileProgress(true, Essence.Dark).ValidateStartingSelection(Essence.Dark | Essence.Sin));
        Assert.Throws<InvalidOperationException>(() => new ProfileProgress(false, Essence.Dark).ValidateStartingSelection(Essence.None));
    }

    /// <summary>
    /// Only upper-case letters are eligible. One eligible Locked player makes the arrival Eligible.
    /// Without one, an eligible JustLearned player makes it WaitForProfiles. "lr" is suppressed
    /// even though it contains a locked player, because neither player is eligible.
    /// </summary>
    [Theory]
    [InlineData(false, "L", ArrivalDecision.Suppress)]
    [InlineData(true, "", ArrivalDecision.Suppress)]
    [InlineData(true, "RL", ArrivalDecision.Eligible)]
    [InlineData(true, "RJ", ArrivalDecision.WaitForProfiles)]
    [InlineData(true, "lr", ArrivalDecision.Suppress)]
    public void Eligibility_LockedDecidesRememberedWaits(bool host, string players, ArrivalDecision decision)
        => Assert.Equal(decision, ArrivalEligibility.Evaluate(host, Players(players)));

    [Fact]
    public void SpawnGate_OnceNoReentryReleasedOnFailure()
    {
        var gate = new ArrivalSpawnGate();
        Func<IEnumerable<PlayerUnlockStatus>> locked = () => Players("L");
        var nested = true;
        // A non-host call, or a host whose only eligible player already has the unlock, returns
        // false without running the factory.
        Assert.False(gate.TryCreate(false, locked, () => true) || gate.TryCreate(true, () => Players("R"), () => true));
        // An exception from the factory reaches the caller, and the next lines show the gate is
        // still open afterwards.
        Assert.Throws<InvalidOperationException>(() => gate.TryCreate(true, locked, () => throw new InvalidOperationException()));
        // A factory that returns false does not use up the gate, so the following call can still
        // succeed.
        Assert.False(gate.TryCreate(true, locked, () => false));
        // While the factory is running, a nested TryCreate returns false; its result is captured
        // in nested and checked on the next line.
        Assert.True(gate.TryCreate(true, locked, () => { nested = gate.TryCreate(true, locked, () => true); return true; }));
        // After one successful creation, every later call returns false.
        Assert.False(nested || gate.TryCreate(true, locked, () => true));
    }
}
