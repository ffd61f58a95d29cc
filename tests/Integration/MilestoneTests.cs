/*
 * Tests run milestone trials pinned from the in-game journal. The runtime then builds the trial's
 * arena and enemies, and the trial completes, fails or advances from game events. Journal swaps in
 * a keyboard input player and creates a HUD. It presses an input to open the interface and clicks
 * targets by their name or their parent's name, and Dispose removes the HUD and restores the
 * earlier input player. Arena.Enemies lists living monster-team bodies, and Arena.Kill lands a
 * lethal player hit. StartRunWith grants milestone unlocks and then starts a new run that sees
 * them. Forget revokes all milestone unlocks afterwards so later tests start clean.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Sysavan.Gartatia.Tests.Arena;

namespace Sysavan.Gartatia.Tests;

public class MilestoneTests
{
    [Fact]
    public void Job_P16_EliteOnslaughtFromTheJournalGrantsThePermanentEssence()
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        using var journal = new Journal(body);
        // Entries are named "Entry Trial" plus the TrialKind value, as the Theory builds them, so
        // Trial0 is Waves.
        journal.Click("Milestones", "Entry Trial0", "Pin quest", "Pin quest");
        GartatiaHost.Frames(5);
        Assert.Equal(TrialKind.Waves, player.Milestones.Active);
        Assert.NotNull(player.Arena);
        var granted = UnlockableCatalog.GetUnlockableDef(UnlockIds.Milestone(Essence.Dark));
        var profile = body.master.playerCharacterMasterController.networkUser.localUser.userProfile;
        try
        {
            // For each of five waves, after one second the living count must match
            // LobbyProfiles.Waves for that wave, every enemy must carry AffixRed, and all are
            // killed by the player to bring the next wave.
            for (int wave = 1; wave <= 5; wave++)
            {
                GartatiaHost.Seconds(1);
                var enemies = Enemies();
                Assert.Equal(LobbyProfiles.Waves[wave - 1], enemies.Length);
                Assert.All(enemies, e => Assert.Equal(RoR2Content.Equipment.AffixRed.equipmentIndex, e.inventory.currentEquipmentIndex));
                foreach (var e in enemies) Kill(e, body);
            }
            GartatiaHost.Frames(20);
            Assert.Null(player.Milestones.Active);
            Assert.Equal(TrialStatus.Completed, player.Milestones.Status(TrialKind.Waves));
            // Completion must log a line naming the master's net id. The log is read under its
            // lock while the check scans it.
            lock (GartatiaHost.Log) Assert.Contains(GartatiaHost.Log, l => l.Contains($"Milestone Waves completed for master {body.master.netId.Value}: Shadow mastery completed"));
            Assert.True(profile.HasUnlockable(granted));
            // The unlock is granted without asking for a profile save.
            Assert.False(profile.saveRequested);
        }
        finally { profile.RevokeUnlockable(granted); }
    }

    [Fact]
    public void EliteOnslaughtFailsWhenGartatiaLeavesTheRing()
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        using var journal = new Journal(body);
        journal.Click("Milestones", "Entry Trial0", "Pin quest", "Pin quest");
        GartatiaHost.Seconds(1);
        Assert.Equal(3, Enemies().Length);
        // Teleporting 80 m away leaves the ring. Within five frames the trial must fail, the arena
        // must be cleared, and no monster may be left alive.
        TeleportHelper.TeleportBody(body, new Vector3(80f, 0f, 0f), false);
        GartatiaHost.Frames(5);
        Assert.Equal(TrialStatus.Failed, player.Milestones.Status(TrialKind.Waves));
        Assert.Null(player.Arena);
        Assert.Empty(Enemies());
    }

    [Fact]
    public void EliteEnduranceFailsBelowHalfHealth()
    {
        // Endurance, Trial3, needs three essences earned and brings three champion bosses.
        var body = StartRunWith(Essence.Dark | Essence.Blood | Essence.Sin, out var profile);
        try
        {
            var player = GartatiaHost.Player(body);
            using var journal = new Journal(body);
            journal.Click("Milestones", "Entry Trial3", "Pin quest", "Pin quest");
            GartatiaHost.Seconds(1);
            var bosses = Enemies();
            Assert.Equal(3, bosses.Length);
            Assert.All(bosses, b => Assert.True(b.isChampion));
            var health = body.healthComponent;
            // HitTo deals exactly combined health minus fraction × full health, ignoring armor and
            // block. With 200 health, no shield and fraction 0.55, it deals 90 and leaves 110.
            void HitTo(float fraction) { health.TakeDamage(new DamageInfo { attacker = bosses[0].gameObject, damage = health.combinedHealth - fraction * health.fullHealth, damageType = DamageType.BypassArmor | DamageType.BypassBlock, position = body.corePosition }); GartatiaHost.Frames(2); }
            // 55% keeps the trial active; 40% drops below half and must fail it with the notice.
            HitTo(.55f);
            Assert.Equal(TrialKind.Endurance, player.Milestones.Active);
            HitTo(.4f);
            Assert.Equal(TrialStatus.Failed, player.Milestones.Status(TrialKind.Endurance));
            Assert.Equal("Elite Endurance failed: health fell below 50%.", player.Notice);
            Assert.Empty(Enemies());
        }
        finally { Forget(profile); }
    }

    [Theory]
    [InlineData(Essence.Dark, TrialKind.Healing)]
    [InlineData(Essence.Dark | Essence.Blood, TrialKind.Afflictions)]
    public void TrialsAdvanceFromTheirEvents(Essence earned, TrialKind trial)
    {
        // Healing needs Dark earned, and Afflictions needs Dark and Blood.
        var body = StartRunWith(earned, out var profile);
        try
        {
            var player = GartatiaHost.Player(body);
            using var journal = new Journal(body);
            journal.Click("Milestones", "Entry Trial" + (int)trial, "Pin quest");
            Assert.Equal(trial, player.Milestones.Active);
            if (trial == TrialKind.Healing)
            {
                // The 50 damage first makes room, so the 30 heal restores its full amount and
                // Amount reads 30.
                body.healthComponent.TakeDamage(new DamageInfo { damage = 50f, position = body.corePosition });
                body.healthComponent.Heal(30f, default);
            }
            else
            {
                var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(5f, 0f, 0f));
                // One three-second Bleed from the player on an enemy must count as one affliction.
                var dot = new InflictDotInfo { victimObject = enemy.gameObject, attackerObject = body.gameObject, dotIndex = DotController.DotIndex.Bleed, duration = 3f, damageMultiplier = 1f };
                DotController.InflictDot(ref dot);
            }
            Assert.Equal(trial == TrialKind.Healing ? 30 : 1, player.Milestones.Amount, 3);
        }
        finally { Forget(profile); }
    }

    static CharacterBody StartRunWith(Essence earned, out UserProfile profile)
    {
        // The first run is used only to reach the local profile. The unlocks are granted to it,
        // and a second run then begins with them.
        profile = GartatiaHost.StartRun().master.playerCharacterMasterController.networkUser.localUser.userProfile;
        foreach (var e in EssenceProgression.Essences.Where(e => (earned & e) != 0)) profile.GrantUnlockable(UnlockableCatalog.GetUnlockableDef(UnlockIds.Milestone(e)));
        return GartatiaHost.StartRun();
    }

    /// <summary>
    /// Revokes the milestone unlock of every essence, whichever ones were granted.
    /// </summary>
    static void Forget(UserProfile profile) { foreach (var e in EssenceProgression.Essences) profile.RevokeUnlockable(UnlockableCatalog.GetUnlockableDef(UnlockIds.Milestone(e))); }
}

file static class Arena
{
    /// <summary>
    /// The truth check on b drops bodies that are already destroyed. Only living Monster-team
    /// bodies are returned.
    /// </summary>
    internal static CharacterBody[] Enemies() => CharacterBody.readOnlyInstancesList.Where(b => b && b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive).ToArray();
    /// <summary>
    /// procCoefficient 0 keeps the kill from triggering on-hit items.
    /// </summary>
    internal static void Kill(CharacterBody victim, CharacterBody killer) =>
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = killer.gameObject, inflictor = killer.gameObject, damage = 1e7f, position = victim.corePosition, procCoefficient = 0f });
}

/// <summary>The Interface window of a local player, opened with the Special key and clicked as a mouse would; gone on Dispose.</summary>
file sealed class Journal : IDisposable
{
    readonly LocalUser user;
    readonly HUD hud;
    readonly Rewired.Player previous;
    internal Journal(CharacterBody body)
    {
        user = body.master.playerCharacterMasterController.networkUser.localUser;
        previous = user.inputPlayer;
        // A new input player with a keyboard receives the presses. The user's own input player is
        // kept in previous for Dispose.
        user.inputPlayer = new Rewired.Player(user.id); user.inputPlayer.controllers.StandInAdd(Rewired.ControllerType.Keyboard);
        hud = HUD.StandInCreate(user);
        GartatiaHost.Frames(5);
        // Frames run around the press and the release so the HUD sees each one and opens the
        // window.
        user.inputPlayer.StandInPress(10); GartatiaHost.Frames(2); user.inputPlayer.StandInRelease(10); GartatiaHost.Frames(2);
    }
    internal void Click(params string[] names)
    {
        foreach (var name in names)
        {
            // Matches a target by its own name or its parent's name; First throws if none is
            // found.
            var target = hud.GetComponentsInChildren<GartatiaInterfaceTarget>().First(t => t.name == name || t.transform.parent.name == name);
            // A left-button pointer event through the user's event system clicks the target, and
            // two frames let the window update.
            target.OnPointerClick(new PointerEventData(user.eventSystem) { button = PointerEventData.InputButton.Left });
            GartatiaHost.Frames(2);
        }
    }
    /// <summary>
    /// Destroys the HUD and restores the saved input player, so later tests get the user's own
    /// input again.
    /// </summary>
    public void Dispose() { UnityEngine.Object.DestroyImmediate(hud.gameObject); user.inputPlayer = previous; }
}
