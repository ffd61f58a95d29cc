/*
 * Integration tests start a run, raise the player to a boss rank, and check the gear the
 * progression runtime then grants: buff counts, damage scaling, a one-time revive, held-jump
 * flight and the spread-wings pose. Every test first calls Gear.Reach. It fills the player's
 * progress with every essence and every non-gift ability, then credits bosses until the rank is
 * met. It also runs frames so the runtime's tick has applied the gear before any buff is read. The
 * test then feeds input or damage and advances frames or seconds so the runtime can react before
 * the assertions.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class GearTests
{
    /// <summary>
    /// At Gold the body carries four Hands, three Sword stacks, Wings and the cloak form, and no
    /// Diamond. One primary tap must then land 1 + 4 primary hits on the enemy: the swing itself
    /// plus one hit per Hands stack.
    /// </summary>
    [Fact]
    public void Job_P14_RanksSetTheGearAndEachSwingStrikesOncePerCloakHandAtSwordDamage()
    {
        var body = GartatiaHost.StartRun();
        var player = Gear.Reach(body, Rank.Gold);
        Assert.Equal(new[] { 4, 3, 1, 0, 1 }, new[] { GartatiaGear.Hands, GartatiaGear.Sword, GartatiaGear.Wings, GartatiaGear.Diamond, GartatiaGear.CloakForm }.Select(body.GetBuffCount));
        Assert.True(player.Gear.Charge);
        var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", body.transform.position + body.transform.forward * 2f);
        // The BoostHp stack and the health refill keep the enemy alive through all five hits, so
        // no hit is lost to its death.
        enemy.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 1000); enemy.RecalculateStats(); enemy.healthComponent.health = enemy.healthComponent.fullHealth;
        var swings = new List<DamageInfo>();
        // Only primary-sourced damage on this enemy is recorded, so other damage in the frame
        // window is not counted.
        System.Action<DamageReport> record = r => { if (r.victimBody == enemy && r.damageInfo.damageType.damageSource == DamageSource.Primary) swings.Add(r.damageInfo); };
        GlobalEventManager.onServerDamageDealt += record;
        // A one-frame press followed by a release makes a single tap, and 60 frames leave time for
        // the extra strikes. The finally removes the handler so later tests don't add hits to this
        // list.
        try { body.inputBank.skill1.PushState(true); GartatiaHost.Frames(1); body.inputBank.skill1.PushState(false); GartatiaHost.Frames(60); }
        finally { GlobalEventManager.onServerDamageDealt -= record; }
        Assert.Equal(1 + 4, swings.Count);
        // Crits are skipped because their damage is scaled further. Each other hit must equal 2 ×
        // body.damage × 1.6 to three decimals; for example, body.damage 12 gives 38.4.
        Assert.All(swings.Where(s => !s.crit), s => Assert.Equal(2f * body.damage * 1.6f, s.damage, 3));
    }

    [Fact]
    public void DreadSalvationFromBronzeAndHegemonsWillDoublesDamageFromDiamond()
    {
        var body = GartatiaHost.StartRun();
        Gear.Reach(body, Rank.Bronze);
        // Bronze, with one Sword stack and no Diamond, gives the baseline damage that the Diamond
        // rank must double.
        float bronze = body.damage;
        Assert.Equal((1, 0), (body.GetBuffCount(GartatiaGear.Sword), body.GetBuffCount(GartatiaGear.Diamond)));
        // Calling Reach again on the same body raises it to Diamond. Sword rises to four stacks
        // and Diamond appears, and damage must be exactly twice the baseline, for example 12 to
        // 24.
        Gear.Reach(body, Rank.Diamond);
        Assert.Equal((4, 1), (body.GetBuffCount(GartatiaGear.Sword), body.GetBuffCount(GartatiaGear.Diamond)));
        Assert.Equal(2f * bronze, body.damage, 3);
    }

    [Fact]
    public void StarPhoenixRevivesOnceAndReformsAfterTenSeconds()
    {
        var body = GartatiaHost.StartRun();
        var player = Gear.Reach(body, Rank.Bronze);
        var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(0f, 0f, 30f));
        // Blow is a million-damage hit from the enemy. The body must survive it with the Phoenix
        // buff and the reforming notice.
        Gear.Blow(body, enemy);
        Assert.True(body.healthComponent.alive && body.HasBuff(GartatiaGear.Phoenix));
        Assert.Equal("Star Phoenix · reforming", player.Notice);
        // 10.2 s is just past the ten-second window: the buff must be gone and health back to
        // full.
        GartatiaHost.Seconds(10.2f);
        Assert.False(body.HasBuff(GartatiaGear.Phoenix));
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        // After the reform, a second lethal hit must kill the body, so the revive is not given
        // again.
        Gear.Blow(body, enemy);
        Assert.False(body.healthComponent.alive);
    }

    /// <summary>
    /// Silver has no Wings, so the held jump glides and vertical speed settles at -(4.5 - 0.35 × 3)
    /// = -3.45. Gold has Wings and an upward aim, so the body rises at 8.
    /// </summary>
    [Theory]
    [InlineData(Rank.Silver, -(4.5f - 0.35f * 3))]
    [InlineData(Rank.Gold, 8f)]
    public void HeldJumpGlidesAtTheDarkRankCapOrFliesUpTheAimWithWings(Rank rank, float vertical)
    {
        var body = GartatiaHost.StartRun();
        Gear.Reach(body, rank);
        // The body starts high and already falling at 20, so after three seconds of held jump the
        // measured velocity is the one the runtime set.
        body.transform.position = new Vector3(0f, 60f, 0f);
        body.characterMotor.velocity = new Vector3(0f, -20f, 0f);
        body.inputBank.aimDirection = Vector3.up;
        body.inputBank.jump.PushState(true);
        GartatiaHost.Seconds(3f);
        body.inputBank.jump.PushState(false);
        Assert.Equal(vertical, body.characterMotor.velocity.y, 2);
    }

    [Fact]
    public void WingsSpreadOnlyWhileWingsAreWorn()
    {
        var body = GartatiaHost.StartRun();
        Gear.Reach(body, Rank.Silver);
        // At Silver no wings are worn, so a request for the spread pose leaves WingsSpread off. At
        // Gold the same request sets it, and false clears it.
        GartatiaHost.Runtime.SendFlightPose(body.master, body.netId.Value, true);
        Assert.False(body.HasBuff(GartatiaGear.WingsSpread));
        Gear.Reach(body, Rank.Gold);
        GartatiaHost.Runtime.SendFlightPose(body.master, body.netId.Value, true);
        Assert.True(body.HasBuff(GartatiaGear.WingsSpread));
        GartatiaHost.Runtime.SendFlightPose(body.master, body.netId.Value, false);
        Assert.False(body.HasBuff(GartatiaGear.WingsSpread));
    }
}

file static class Gear
{
    /// <summary>Every essence and ability, and boss kills up to the rank; frames run so the runtime's tick sees it.</summary>
    internal static GartatiaProgressionRuntime.PlayerState Reach(CharacterBody body, Rank rank)
    {
        var player = GartatiaHost.Player(body);
        foreach (var e in EssenceProgression.Essences) player.Progress.Acquire(e);
        foreach (var a in AbilityCatalog.All) if (!a.InitialGift) player.Progress.Awaken(a.Id);
        player.Progress.UnlockRanking();
        // Bosses are credited with ids 1, 2, 3… until BossRanks.At of the kill count reaches the
        // rank. If the rank is already met, no boss is credited.
        for (ulong id = 1; BossRanks.At(player.Progress.BossKills) < rank; id++) player.Progress.CreditBoss(id);
        GartatiaHost.Frames(3);
        return player;
    }

    /// <summary>
    /// A hit with only an attacker and a million damage is enough to be lethal at any tested rank
    /// unless the runtime steps in.
    /// </summary>
    internal static void Blow(CharacterBody body, CharacterBody enemy) =>
        body.healthComponent.TakeDamage(new DamageInfo { attacker = enemy.gameObject, damage = 1e6f, position = body.corePosition });
}
