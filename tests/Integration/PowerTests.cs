// P8-P10: the Blood, Sin and Doom powers, cast through the runtime's request path as the HUD sends them, and the
// afflictions that the player's melee hits start.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

/// <summary>
/// Grant sets up powers and rank, Cast goes through Runtime.Request, and Melee and Dealt count the
/// server damage reports raised while host frames run.
/// </summary>
file static class Powers
{
    /// <summary>Gives the tracked player an essence and its powers (all unless named) through Core's calls, and boss credit up to a rank.</summary>
    internal static GartatiaProgressionRuntime.PlayerState Grant(CharacterBody body, Essence essence, Rank rank, params AbilityId[] only)
    {
        var p = GartatiaHost.Player(body);
        p.Progress.Acquire(essence);
        // Initial gifts are skipped, so only abilities that need awakening are passed to Awaken;
        // an empty only awakens all of them.
        foreach (var a in AbilityCatalog.All) if (a.Essence == essence && !a.InitialGift && (only.Length == 0 || only.Contains(a.Id))) p.Progress.Awaken(a.Id);
        p.Progress.UnlockRanking();
        // Bosses are credited one at a time, starting from the current kill count and each with a
        // distinct id i + 1, until BossRanks.At reaches the rank. If the count already meets the
        // rank, nothing is credited.
        for (int i = p.Progress.BossKills; BossRanks.At(i) < rank; i++) p.Progress.CreditBoss((ulong)i + 1);
        return p;
    }

    /// <summary>The HUD's request for a power, aimed at a body (past the runtime's 0.15 s request throttle); returns the notice.</summary>
    internal static string Cast(CharacterBody body, AbilityId ability, CharacterBody aim = null)
    {
        // The aim points from the aim origin to the target's core; with no target the previous aim
        // direction is kept.
        if (aim) body.inputBank.aimDirection = aim.corePosition - body.inputBank.aimOrigin;
        GartatiaHost.Frames(12);
        GartatiaHost.Runtime.Request(body.master, ability);
        // Notice is read right after the request, so a request that writes none returns whatever
        // was there before, which is why the dead-player test clears it first.
        return GartatiaHost.Player(body).Notice;
    }

    internal static CharacterBody Spawn(string master, Vector3 at, TeamIndex team = TeamIndex.Monster)
    {
        var enemy = GartatiaHost.SpawnEnemy(master, at);
        // Both the master and the TeamComponent are switched, so the body counts as that team
        // everywhere the tests look.
        if (team != TeamIndex.Monster) { enemy.master.teamIndex = team; enemy.teamComponent.teamIndex = team; }
        return enemy;
    }

    /// <summary>Holds the primary on a body standing in front until that many sword hits land.</summary>
    internal static void Melee(CharacterBody body, CharacterBody enemy, int hits = 1)
    {
        int landed = 0;
        // Only reports from this body on this enemy with a nonzero proc coefficient count, which
        // leaves out reports carrying no proc.
        void Count(DamageReport r) { if (r.attackerBody == body && r.victimBody == enemy && r.damageInfo.procCoefficient > 0) landed++; }
        GlobalEventManager.onServerDamageDealt += Count;
        try
        {
            body.inputBank.aimDirection = enemy.corePosition - body.inputBank.aimOrigin;
            body.inputBank.skill1.PushState(true);
            // At most 300 frames run, stopping as soon as enough hits land; if time runs out, the
            // final assert fails with the actual count.
            for (int i = 0; i < 300 && landed < hits; i++) GartatiaHost.Frames(1);
        }
        finally { body.inputBank.skill1.PushState(false); GlobalEventManager.onServerDamageDealt -= Count; }
        Assert.Equal(hits, landed);
    }

    /// <summary>The damage reports a source deals while some seconds pass.</summary>
    internal static List<DamageReport> Dealt(CharacterBody source, float seconds)
    {
        var list = new List<DamageReport>();
        void Add(DamageReport r) { if (r.attackerBody == source) list.Add(r); }
        GlobalEventManager.onServerDamageDealt += Add;
        try { GartatiaHost.Seconds(seconds); } finally { GlobalEventManager.onServerDamageDealt -= Add; }
        return list;
    }

    internal static bool Periodic(DamageReport r) => (r.damageInfo.damageType.damageType & DamageType.DoT) != 0;
    /// <summary>
    /// The point lies m metres along the aim direction from the body's position; a negative m puts
    /// it behind.
    /// </summary>
    internal static Vector3 Ahead(CharacterBody body, float m) => body.transform.position + body.inputBank.aimDirection * m;
}

public class BloodPowerTests
{
    [Fact]
    public void Job_P8_HaemorrhageBleedsFeastOfBloodFeedsAndBloodHarvestHeals()
    {
        var body = GartatiaHost.StartRun();
        Powers.Grant(body, Essence.Blood, Rank.Iron);
        var golem = Powers.Spawn("GolemMaster", new Vector3(0, 0, 12));
        var health = body.healthComponent;
        // Taking 60 damage first leaves room for the later heals to show.
        health.TakeDamage(new DamageInfo { damage = 60 });

        Assert.StartsWith("Haemorrhage: ", Powers.Cast(body, AbilityId.Haemorrhage, golem));
        Assert.True(golem.healthComponent.health < golem.healthComponent.fullHealth);
        Assert.True(golem.HasBuff(RoR2Content.Buffs.Bleeding));
        Assert.Equal(1, golem.GetBuffCount(ReaperContent.Necrotic));
        Assert.True(golem.HasBuff(PowerEffects.LeechToxin));

        float before = health.health;
        Assert.StartsWith("Feast of Blood: 1 enemies · +", Powers.Cast(body, AbilityId.FeastOfBlood));
        // With one bleeding enemy, Feast heals 5% of full health; the 1.5 tolerance allows for
        // health changes during the cast frames.
        Assert.Equal(before + .05f * health.fullHealth, health.health, 1.5f);

        var lemurian = Powers.Spawn("LemurianMaster", new Vector3(5, 0, 5));
        // The golem, not the player, kills the lemurian, so Blood Harvest takes a fresh corpse
        // regardless of who made it.
        lemurian.healthComponent.TakeDamage(new DamageInfo { attacker = golem.gameObject, damage = 1000 });
        before = health.health;
        // The expected heal is formatted with no decimals; for example, a full health of 110 reads
        // +11 health.
        Assert.Equal($"Blood Harvest: 1 corpses · +{.1f * health.fullHealth:F0} health", Powers.Cast(body, AbilityId.BloodHarvest));
        Assert.Equal(before + .1f * health.fullHealth, health.health, 1.5f);
        GartatiaHost.Frames(30);
        var view = GartatiaHost.Runtime.Views[body.master.netId.Value];
        // The ranges are read 30 frames after the last cast and allow for the time since each
        // cast: Blood Harvest was cast last, Haemorrhage first.
        Assert.InRange(view.Cooldowns[(int)AbilityId.BloodHarvest], 11, 12);
        Assert.InRange(view.Cooldowns[(int)AbilityId.FeastOfBlood], 13, 15);
        Assert.InRange(view.Cooldowns[(int)AbilityId.Haemorrhage], 3, 6);
    }

    [Fact]
    public void Activation_RefusesLockedRechargingAndDeadCasts()
    {
        var body = GartatiaHost.StartRun();
        var p = GartatiaHost.Player(body);
        Assert.Equal("Not unlocked: Haemorrhage", Powers.Cast(body, AbilityId.Haemorrhage));
        Powers.Grant(body, Essence.Blood, Rank.Unranked, AbilityId.Haemorrhage);
        var golem = Powers.Spawn("GolemMaster", new Vector3(0, 0, 12));
        Assert.StartsWith("Haemorrhage: ", Powers.Cast(body, AbilityId.Haemorrhage, golem));
        // An immediate recast is refused, and six seconds later it works again.
        Assert.Equal("Ability is recharging", Powers.Cast(body, AbilityId.Haemorrhage, golem));
        GartatiaHost.Seconds(6);
        Assert.StartsWith("Haemorrhage: ", Powers.Cast(body, AbilityId.Haemorrhage, golem));
        // A dead player's request writes no notice, so the cleared notice stays empty.
        body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
        p.Notice = "";
        Assert.Equal("", Powers.Cast(body, AbilityId.Haemorrhage, golem));
    }

    [Fact]
    public void BloodPowers_FailWithoutTargetsAndSetNoCooldown()
    {
        var body = GartatiaHost.StartRun();
        var p = Powers.Grant(body, Essence.Blood, Rank.Iron);
        // The golem at 70 m is past the 60 m aim range. The lemurian corpse at 30 m is not found,
        // while one about 7 m away is found in other tests.
        var far = Powers.Spawn("GolemMaster", new Vector3(0, 0, 70));
        var near = Powers.Spawn("LemurianMaster", new Vector3(30, 0, 0));
        near.healthComponent.TakeDamage(new DamageInfo { attacker = far.gameObject, damage = 1000 });
        Assert.Equal("Blood Harvest: no fresh corpses in range", Powers.Cast(body, AbilityId.BloodHarvest));
        Assert.Equal("Haemorrhage: aim at an enemy within 60m", Powers.Cast(body, AbilityId.Haemorrhage, far));
        // No enemy is bleeding, because nothing has been hit yet.
        Assert.Equal("Feast of Blood: no bleeding enemies in range", Powers.Cast(body, AbilityId.FeastOfBlood));
        // ReadyAt stays at zero, so the failed casts started no recharge.
        Assert.All(new[] { AbilityId.BloodHarvest, AbilityId.Haemorrhage, AbilityId.FeastOfBlood }, a => Assert.Equal(0, p.ReadyAt[(int)a]));
    }

    [Fact]
    public void OnHit_NecroticTicksEveryHalfSecondAndLeechToxinBleedsEveryThree()
    {
        var body = GartatiaHost.StartRun();
        Powers.Grant(body, Essence.Blood, Rank.Unranked, AbilityId.LeechBite);
        var golem = Powers.Spawn("GolemMaster", Powers.Ahead(body, 1.5f));
        Powers.Melee(body, golem);
        // DeathMark-coloured reports are the Necrotic ticks, one each half second, so 10 s gives
        // about 20, allowing one either way for timing.
        var ticks = Powers.Dealt(body, 10).Where(r => r.damageInfo.damageColorIndex == DamageColorIndex.DeathMark).ToList();
        Assert.InRange(ticks.Count, 19, 21);
        Assert.All(ticks, t => Assert.Equal(body.damage * .1f, t.damageInfo.damage, 0.01f));
        Assert.True(golem.HasBuff(RoR2Content.Buffs.Bleeding)); // a 6 s bleed, renewed at 3, 6 and 9 s
        GartatiaHost.Seconds(6);
        // Six more seconds brings the total to about 16 s after the hit, past the end of the last
        // bleed renewed at 9 s, which ran out at 15 s.
        Assert.False(golem.HasBuff(RoR2Content.Buffs.Bleeding));
        Assert.False(golem.HasBuff(PowerEffects.LeechToxin));
    }
}

public class SinPowerTests
{
    [Fact]
    public void Job_P9_CastigateMarksAndFeastOfAbsolutionConvertsTheMark()
    {
        var body = GartatiaHost.StartRun();
        // The HUD lives only for this test and is destroyed in finally even when an assertion
        // fails.
        var hud = HUD.StandInCreate(LocalUserManager.GetFirstLocalUser());
        try
        {
            var p = Powers.Grant(body, Essence.Sin, Rank.Bronze);
            var marked = Powers.Spawn("GolemMaster", new Vector3(0, 0, 20));
            var other = Powers.Spawn("GolemMaster", new Vector3(-20, 0, 0));
            Assert.Equal("Castigate: marked · affliction damage ×1.30", Powers.Cast(body, AbilityId.Castigate, marked));
            Assert.True(marked.HasBuff(SinEffects.CastigateMark));
            // The player applies the same bleed to both golems, so the damage ratio between them
            // isolates the mark's multiplier, 1.30.
            foreach (var e in new[] { marked, other }) DotController.InflictDot(e.gameObject, body.gameObject, null, default, DotController.DotIndex.Bleed, 1);
            var bleed = Powers.Dealt(body, 1.5f).Where(Powers.Periodic).ToList();
            // Taken sums damageDealt over the periodic reports on one victim.
            float Taken(CharacterBody e) => bleed.Where(r => r.victimBody == e).Sum(r => r.damageDealt);
            Assert.Equal(1.30f, Taken(marked) / Taken(other), 0.01f);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "GartatiaCastigateMark" && t.gameObject.activeInHierarchy);

            Assert.Equal("Feast of Absolution: 1 afflictions cleansed on 1 targets", Powers.Cast(body, AbilityId.FeastOfAbsolution, marked));
            Assert.False(marked.HasBuff(SinEffects.CastigateMark));
            Assert.Equal(1, marked.GetBuffCount(SinEffects.Penance));
            // Feast of Absolution recharges 10 s after the cast.
            Assert.Equal(10, p.ReadyAt[(int)AbilityId.FeastOfAbsolution] - Time.time, 0.5f);
        }
        finally { UnityEngine.Object.DestroyImmediate(hud.gameObject); }
    }

    /// <summary>
    /// Per rank, Bronze adds one Wages, Silver two Penance, and Gold one Price, while Sin and
    /// Necrotic counts are the same at every rank.
    /// </summary>
    [Theory]
    [InlineData(Rank.Iron, 0, 0, 0)]
    [InlineData(Rank.Bronze, 1, 0, 0)]
    [InlineData(Rank.Silver, 1, 2, 0)]
    [InlineData(Rank.Gold, 1, 2, 1)]
    public void Punish_TwoMeleeHitsAddSinAndByRankWagesPenanceAndPrice(Rank rank, int wages, int penance, int price)
    {
        var body = GartatiaHost.StartRun();
        Powers.Grant(body, Essence.Sin, rank);
        var golem = Powers.Spawn("GolemMaster", Powers.Ahead(body, 1.5f));
        Powers.Melee(body, golem, 2);
        Assert.Equal(2, golem.GetBuffCount(SinEffects.Sin));
        // Two hits give two Sin stacks and four Necrotic, two per hit.
        Assert.Equal(4, golem.GetBuffCount(ReaperContent.Necrotic));
        Assert.Equal(wages, golem.GetBuffCount(SinEffects.Wages));
        Assert.Equal(penance, golem.GetBuffCount(SinEffects.Penance));
        Assert.Equal(price, golem.GetBuffCount(SinEffects.Price));
    }

    [Fact]
    public void SinStacks_PulseEveryHalfSecondAndPriceBurstsWhenSinIsRemoved()
    {
        var body = GartatiaHost.StartRun();
        var p = Powers.Grant(body, Essence.Sin, Rank.Gold);
        var golem = Powers.Spawn("GolemMaster", Powers.Ahead(body, 1.5f));
        Powers.Melee(body, golem, 2);
        // A stack removed from outside is taken off once, however often the effects are fetched.
        golem.SetBuffCount(SinEffects.Sin.buffIndex, 1);
        SinVictimEffects.Get(golem.healthComponent).GrowExisting(p);
        Assert.Equal(2, golem.GetBuffCount(SinEffects.Sin));
        var pulses = Powers.Dealt(body, 1).Where(Powers.Periodic).ToList();
        Assert.Equal(4, pulses.Count); // Wages and Penance, twice
        // Dropping Sin to zero must burst Price within 0.1 s; with two stacks the burst is 0.45 ×
        // 2 = 0.9 times the player's damage.
        golem.SetBuffCount(SinEffects.Sin.buffIndex, 0);
        var price = Powers.Dealt(body, .1f).Where(Powers.Periodic).ToList();
        Assert.Contains(price, r => Math.Abs(r.damageInfo.damage - body.damage * .45f * 2) < .01f);
    }

    /// <summary>
    /// Iron gives no barrier, and Silver gives barrier worth 10% of full health.
    /// </summary>
    [Theory]
    [InlineData(Rank.Iron, 0f)]
    [InlineData(Rank.Silver, .1f)]
    public void SinEater_TurnsWastedHarvestIntoBarrierFromSilver(Rank rank, float barrier)
    {
        var body = GartatiaHost.StartRun();
        Powers.Grant(body, Essence.Blood, rank);
        Powers.Grant(body, Essence.Sin, rank);
        var lemurian = Powers.Spawn("LemurianMaster", new Vector3(5, 0, 5));
        // The lemurian dies with no attacker, and its corpse still counts.
        lemurian.healthComponent.TakeDamage(new DamageInfo { damage = 1000 });
        Assert.StartsWith("Blood Harvest: 1 corpses", Powers.Cast(body, AbilityId.BloodHarvest));
        // The player is at full health, so the harvest heal has nowhere to go and appears only as
        // barrier from Silver on.
        Assert.Equal(barrier * body.healthComponent.fullHealth, body.healthComponent.barrier, 0.5f);
    }

    [Theory]
    [InlineData(Rank.Silver, true)] // Feast of Absolution aimed at the ally turns the cleanse into its boons
    [InlineData(Rank.Gold, false)] // Sin Eater cleanses allies in the aura by itself and converts nothing
    public void Cleanse_TakesAnAllysPoisonAndGivesResistance(Rank rank, bool feast)
    {
        var body = GartatiaHost.StartRun();
        var ally = Powers.Spawn("CommandoMonsterMaster", new Vector3(0, 0, 10), TeamIndex.Player);
        var golem = Powers.Spawn("GolemMaster", new Vector3(30, 0, 0));
        // Ten poison stacks are on the ally before the powers are granted, so the cleanse acts on
        // an affliction that already exists.
        DotController.InflictDot(ally.gameObject, golem.gameObject, null, default, DotController.DotIndex.Poison, 10);
        Powers.Grant(body, Essence.Sin, rank);
        if (feast) Assert.Equal("Feast of Absolution: 1 afflictions cleansed on 1 targets", Powers.Cast(body, AbilityId.FeastOfAbsolution, ally));
        else GartatiaHost.Seconds(2.5f);
        Assert.False(DotController.HasDotActive(ally.gameObject, DotController.DotIndex.Poison));
        // Both paths leave Resistant on the player, but Integrity goes to the ally only after
        // Feast and to the player only after the aura's cleanse.
        Assert.Equal(feast ? 1 : 0, ally.GetBuffCount(SinEffects.Resistant));
        Assert.Equal(feast ? 1 : 0, ally.GetBuffCount(SinEffects.Integrity));
        Assert.Equal(1, body.GetBuffCount(SinEffects.Resistant));
        Assert.Equal(feast ? 0 : 1, body.GetBuffCount(SinEffects.Integrity));
    }

    [Fact]
    public void Hegemony_AuraShiftsArmourAndRetaliatesOnAnAllysAttacker()
    {
        var body = GartatiaHost.StartRun();
        Powers.Grant(body, Essence.Sin, Rank.Silver);
        var ally = Powers.Spawn("CommandoMonsterMaster", new Vector3(5, 0, 0), TeamIndex.Player);
        var golem = Powers.Spawn("GolemMaster", new Vector3(0, 0, 8));
        float armour = golem.armor, allyArmour = ally.armor;
        GartatiaHost.Frames(30);
        // After 30 frames, 40 aura stacks on each side shift armour by exactly 10, up for the ally
        // and down for the enemy.
        Assert.Equal(40, ally.GetBuffCount(SinEffects.AuraAlly));
        Assert.Equal(40, golem.GetBuffCount(SinEffects.AuraEnemy));
        Assert.Equal(allyArmour + 10, ally.armor, 0.01f);
        Assert.Equal(armour - 10, golem.armor, 0.01f);
        // A proc-carrying hit on the ally draws retaliation: one Sin on the golem and two more
        // enemy aura stacks.
        ally.healthComponent.TakeDamage(new DamageInfo { attacker = golem.gameObject, inflictor = golem.gameObject, damage = 5, procCoefficient = 1 });
        GartatiaHost.Frames(30);
        Assert.Equal(1, golem.GetBuffCount(SinEffects.Sin));
        Assert.Equal(42, golem.GetBuffCount(SinEffects.AuraEnemy));
    }
}

public class DoomPowerTests
{
    [Fact]
    public void Job_P10_PunitionStrikesTheAfflictedAndVerdictKillsForAnItem()
    {
        var body = GartatiaHost.StartRun();
        var p = Powers.Grant(body, Essence.Doom, Rank.Iron);
        var golem = Powers.Spawn("GolemMaster", Powers.Ahead(body, 1.5f));
        // One sword hit afflicts the golem, which Punition needs before it will strike.
        Powers.Melee(body, golem);
        float before = golem.healthComponent.health;
        Assert.StartsWith("Punition: 1 targets · ", Powers.Cast(body, AbilityId.Punition, golem));
        Assert.True(golem.healthComponent.health < before);
        // At Iron, Punition recharges in 30 s and Verdict in 120 s.
        Assert.Equal(30, p.ReadyAt[(int)AbilityId.Punition] - Time.time, 0.5f);

        var lemurian = Powers.Spawn("LemurianMaster", new Vector3(0, 0, -20));
        int drops = UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Length;
        // The damage shown is the health and barrier the kill took.
        lemurian.healthComponent.AddBarrier(20);
        Assert.Equal($"Verdict: 1 targets · {lemurian.healthComponent.health + 20:F0} damage · 1 items awarded", Powers.Cast(body, AbilityId.Verdict, lemurian));
        Assert.False(lemurian.healthComponent.alive);
        // Exactly one new pickup droplet appears: the item the kill awarded.
        Assert.Equal(drops + 1, UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Length);
        Assert.Equal(120, p.ReadyAt[(int)AbilityId.Verdict] - Time.time, 0.5f);
    }

    /// <summary>
    /// Every rank adds one Vulnerable; from Bronze the hit adds one each of Spirit, Blood and
    /// Flesh, and from Silver one Price on both golem and player.
    /// </summary>
    [Theory]
    [InlineData(Rank.Iron, 0, 0)]
    [InlineData(Rank.Bronze, 1, 0)]
    [InlineData(Rank.Silver, 1, 1)]
    public void BladeOfDoom_AMeleeHitAddsOneStackOfEachByRank(Rank rank, int ruination, int price)
    {
        var body = GartatiaHost.StartRun();
        Powers.Grant(body, Essence.Doom, rank);
        var golem = Powers.Spawn("GolemMaster", Powers.Ahead(body, 1.5f));
        Powers.Melee(body, golem);
        Assert.Equal(1, golem.GetBuffCount(DoomEffects.Vulnerable));
        Assert.All(new[] { DoomEffects.Spirit, DoomEffects.Blood, DoomEffects.Flesh }, b => Assert.Equal(ruination, golem.GetBuffCount(b)));
        Assert.Equal(price, golem.GetBuffCount(DoomEffects.Price));
        Assert.Equal(price, body.GetBuffCount(DoomEffects.Price));
    }

    [Fact]
    public void Ruination_TicksEveryHalfSecondAndInexorableDoomGrowsTheStacks()
    {
        var body = GartatiaHost.StartRun();
        Powers.Grant(body, Essence.Doom, Rank.Bronze);
        var golem = Powers.Spawn("GolemMaster", Powers.Ahead(body, 1.5f));
        Powers.Melee(body, golem);
        var ticks = Powers.Dealt(body, 2).Where(Powers.Periodic).ToList();
        // Two seconds at one tick per half second gives four or five ticks, depending on phase.
        Assert.InRange(ticks.Count, 4, 5);
        // Each tick is damage × 3 × 0.056 × 0.5; for example, a damage stat of 12 gives 1.008.
        Assert.All(ticks, t => Assert.Equal(body.damage * 3 * .056f * .5f, t.damageInfo.damage, 0.01f));
        Assert.Equal(1, golem.GetBuffCount(DoomEffects.Vulnerable));
        // After 6.5 more seconds, Vulnerable, Spirit and Necrotic have each grown from one to two.
        GartatiaHost.Seconds(6.5f);
        Assert.Equal(2, golem.GetBuffCount(DoomEffects.Vulnerable));
        Assert.Equal(2, golem.GetBuffCount(DoomEffects.Spirit));
        Assert.Equal(2, golem.GetBuffCount(ReaperContent.Necrotic));
    }

    [Fact]
    public void DoomCasts_FailOutOfRangeOrOnTheUnafflictedAndReachTheAreaFromGold()
    {
        var body = GartatiaHost.StartRun();
        var p = Powers.Grant(body, Essence.Doom, Rank.Gold);
        var far = Powers.Spawn("GolemMaster", new Vector3(0, 0, 70));
        // Range is refused first: 70 m is beyond 60.
        Assert.Equal("Verdict: aim at an enemy within 60m", Powers.Cast(body, AbilityId.Verdict, far));
        var golem = Powers.Spawn("GolemMaster", Powers.Ahead(body, 1.5f));
        // beside stands 1.5 m behind the player along the aim line, so Melee has to turn to reach
        // it.
        var beside = Powers.Spawn("GolemMaster", Powers.Ahead(body, -1.5f));
        // Before any hit, Punition refuses and starts no recharge.
        Assert.Equal("Punition: no confirmed hit on an afflicted target", Powers.Cast(body, AbilityId.Punition, golem));
        Assert.Equal(0, p.ReadyAt[(int)AbilityId.Punition]);
        Powers.Melee(body, golem);
        Powers.Melee(body, beside);
        // At Gold, Punition reaches both afflicted golems, and its recharge rises from Iron's 30 s
        // to 40 s.
        Assert.StartsWith("Punition: 2 targets · ", Powers.Cast(body, AbilityId.Punition, golem));
        Assert.Equal(40, p.ReadyAt[(int)AbilityId.Punition] - Time.time, 0.5f);
    }
}
