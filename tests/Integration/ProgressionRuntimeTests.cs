/*
 * Checks the progression runtime against run events: boss credit toward ranks, melee mission
 * progress and its reward, the Blood Harvest corpse window and the test-powers setting. Boss
 * eligibility comes from BossStage, which adds a ClassicStageInfo naming the Beetle Queen a
 * champion; tests destroy the returned selection at the end. Kill deals one huge armour-bypassing
 * hit credited to the given attacker, or to nobody when null.
 */
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class ProgressionRuntimeTests
{
    [Fact]
    public void Job_P13_TracksGartatiaAndCreditsBossKillsUpToTheRankNotice()
    {
        GartatiaHost.StartRun();
        var profile = LocalUserManager.GetFirstLocalUser().userProfile;
        var doom = UnlockableCatalog.GetUnlockableDef(UnlockIds.Milestone(Essence.Doom));
        // With the Doom milestone granted on the profile, the run started afterwards reaches the
        // Iron notice with no UnlockRanking call. The finally revokes it again.
        profile.GrantUnlockable(doom);
        try
        {
            var body = GartatiaHost.StartRun();
            var player = GartatiaHost.Player(body);
            var stage = Progression.BossStage();
            GartatiaHost.Seconds(.6f);
            for (int i = 1; i <= 6; i++)
            {
                // Before each kill the notice must not yet show Iron, so only the sixth credited
                // boss reaches that rank.
                Assert.DoesNotContain("Iron", player.Notice);
                Progression.Kill(body, GartatiaHost.SpawnEnemy("BeetleQueenMaster", new Vector3(0, 0, 10 * i)));
            }
            GartatiaHost.Frames(20);
            var view = GartatiaHost.Runtime.Views[body.master.netId.Value];
            Assert.Equal(6, view.Bosses);
            Assert.Contains(": Iron", view.Notice);
            UnityEngine.Object.DestroyImmediate(stage);
        }
        finally { profile.RevokeUnlockable(doom); }
    }

    [Fact]
    public void BossCredit_NeedsAnEligibleBossKilledByThePlayer()
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        player.Progress.UnlockRanking();
        var stage = Progression.BossStage();
        GartatiaHost.Seconds(.6f);
        Progression.Kill(body, GartatiaHost.SpawnEnemy("BeetleMaster", new Vector3(0, 0, 5)));
        // Neither a non-champion beetle killed by the player nor a queen killed with no attacker
        // earns credit.
        Progression.Kill(null, GartatiaHost.SpawnEnemy("BeetleQueenMaster", new Vector3(0, 0, 10)));
        Assert.Equal(0, player.Progress.BossKills);
        Progression.Kill(body, GartatiaHost.SpawnEnemy("BeetleQueenMaster", new Vector3(0, 0, 20)));
        Assert.Equal(1, player.Progress.BossKills);
        UnityEngine.Object.DestroyImmediate(stage);
    }

    [Fact]
    public void CompletedMeleeMission_PaysItsStone()
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        var mission = player.Board.Slots[0];
        // Six queens at 1.5 m stand within sword reach. The primary is held in half-second steps,
        // for up to 20 s, until the first mission leaves the board.
        for (int i = 0; i < 6; i++) GartatiaHost.SpawnEnemy("BeetleQueenMaster", new Vector3(0, 0, 1.5f));
        body.inputBank.skill1.PushState(true);
        for (int i = 0; i < 40 && player.Board.Slots.Contains(mission); i++) GartatiaHost.Seconds(.5f);
        body.inputBank.skill1.PushState(false);
        // The mission object is still readable after leaving Slots, and it shows a melee mission
        // that reached 100.
        Assert.Equal((MissionAction.MeleeHit, 100), (mission.Action, mission.Progress));
        Assert.Equal("Quest complete: " + mission.Reward.Label, player.Notice);
        Assert.True(player.Progress.Snapshot().Has(mission.Reward.Ability));
    }

    /// <summary>
    /// A corpse 30 s old is found, one 61 s old is not, and one from the previous run is not found
    /// even after 1 s.
    /// </summary>
    [Theory]
    [InlineData(30f, false, "Blood Harvest: 1 corpses")]
    [InlineData(61f, false, "Blood Harvest: no fresh corpses in range")]
    [InlineData(1f, true, "Blood Harvest: no fresh corpses in range")]
    public void BloodHarvest_FindsCorpsesOnlyFreshAndOfThisRun(float wait, bool newRun, string notice)
    {
        GartatiaHost.Load();
        // This setting gives every power at run start, so no Grant is needed; finally turns it
        // off.
        GartatiaPlugin.Instance.TestPowersAtRunStart = true;
        try
        {
            var body = GartatiaHost.StartRun();
            Progression.Kill(body, GartatiaHost.SpawnEnemy("BeetleMaster", new Vector3(0, 0, 3)));
            if (newRun) body = GartatiaHost.StartRun();
            GartatiaHost.Seconds(wait);
            GartatiaHost.Runtime.Request(body.master, AbilityId.BloodHarvest);
            Assert.StartsWith(notice, GartatiaHost.Player(body).Notice);
        }
        finally { GartatiaPlugin.Instance.TestPowersAtRunStart = false; }
    }

    [Fact]
    public void TestPowersSetting_AwakensEveryPowerAndPaysOncePerMaster()
    {
        GartatiaHost.Load();
        GartatiaPlugin.Instance.TestPowersAtRunStart = true;
        try
        {
            var body = GartatiaHost.StartRun();
            // Awakened is written in binary, and its set bits are counted, five per essence.
            Assert.Equal(EssenceProgression.Essences.Count * 5, GartatiaHost.Player(body).Progress.Snapshot().Awakened.ToString("b").Count(c => c == '1'));
            body.healthComponent.Suicide();
            GartatiaHost.Frames(5);
            body.master.Respawn(Vector3.zero, Quaternion.identity);
            GartatiaHost.Seconds(1);
            // After death and respawn the money is still 6000, so the run-start payment was not
            // repeated.
            Assert.Equal(6000u, body.master.money);
        }
        finally { GartatiaPlugin.Instance.TestPowersAtRunStart = false; }
    }

    [Fact]
    public void OnDamage_ASwordHitRecordsItsMeleeMissionOnce()
    {
        var body = GartatiaHost.StartRun();
        var melee = GartatiaHost.Player(body).Board.Slots.Single(m => m.Action == MissionAction.MeleeHit);
        var enemy = GartatiaHost.SpawnEnemy("GolemMaster", new Vector3(0, 0, 1.5f));
        body.inputBank.skill1.PushState(true);
        GartatiaHost.Frames(3);
        body.inputBank.skill1.PushState(false);
        GartatiaHost.Seconds(1);
        Assert.True(enemy.healthComponent.health < enemy.healthComponent.fullHealth);
        Assert.Equal(1, melee.Progress);
        // A direct hit outside the sword swing must leave progress at 1.
        enemy.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 1, procCoefficient = 1, position = enemy.corePosition });
        Assert.Equal(1, melee.Progress);
    }
}

file static class Progression
{
    /// <summary>The stage's spawn tables name the queen a champion, as a stage with bosses does.</summary>
    internal static DirectorCardCategorySelection BossStage()
    {
        var cards = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        // A single Champions category, weighted 1, holding the Beetle Queen card.
        cards.AddCard(cards.AddCategory("Champions", 1), new DirectorCard { spawnCard = LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/cscBeetleQueen") });
        Stage.instance.gameObject.AddComponent<ClassicStageInfo>().monsterCategories = cards;
        return cards;
    }

    internal static void Kill(CharacterBody attacker, CharacterBody victim) =>
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker ? attacker.gameObject : null, damage = 1e7f, position = victim.corePosition, damageType = DamageType.BypassArmor });
}
