/*
 * Tests cover the Dark Guardian quest the runtime builds on a Shrine of Combat. They check the
 * renamed shrine and its beacon, the boss whose kill grants the Amulet only when a player lands
 * it, and the Blessing stacks that hits earn and that absorb damage. Guardian.OfferShrine advances
 * to a new stage and places a bare combat shrine 3 m ahead; the runtime must relabel it.
 * Guardian.Hit applies damage and then calls OnHitEnemy, so both on-hit items and the runtime's
 * hit handling run. Boss takes the director's last spawned object, so it is read right after the
 * shrine is used.
 */
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class GuardianTests
{
    [Fact]
    public void Job_P18_GuardianShrineBossGivesTheAmuletAndHitsEarnBlessingThatAbsorbsDamage()
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        var shrine = Guardian.OfferShrine(body);
        // The vanilla combat-shrine tokens set in OfferShrine must have been replaced by the
        // runtime's own tokens.
        Assert.Equal(("SYSAVAN_GUARDIAN_SHRINE", "SYSAVAN_GUARDIAN_CHALLENGE"), (shrine.displayNameToken, shrine.contextToken));
        Assert.Contains(GartatiaHost.Runtime.Views[body.master.netId.Value].Beacons, b => b.Label == "Shrine of Combat · Dark Guardian");
        body.GetComponent<Interactor>().AttemptInteraction(shrine.gameObject);
        // Using the shrine starts the challenge: the notice names the goal and the shrine becomes
        // unavailable.
        Assert.Equal("Defeat the Dark Guardian to claim the Amulet", player.Notice);
        Assert.False(shrine.available);
        // A 1e7 hit from the player kills the boss with player credit. Two frames let the runtime
        // see the death and grant the Amulet.
        Guardian.Hit(body, Guardian.Boss(), 1e7f);
        GartatiaHost.Frames(2);
        Assert.True(player.Gear.Amulet);
        Assert.Equal("Obtained · Amulet of the Dark Guardian", player.Notice);

        // SlowOnHit gives a visible on-hit effect. After two 1-damage hits there must be exactly
        // one Slow60 stack on the enemy and one Blessing on the player.
        body.master.inventory.GiveItem(RoR2Content.Items.SlowOnHit, 1);
        var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", body.transform.position + Vector3.forward * 10f);
        Guardian.Hit(body, enemy, 1f); Guardian.Hit(body, enemy, 1f);
        Assert.Equal(1, enemy.GetBuffCount(RoR2Content.Buffs.Slow60));
        Assert.Equal(1, body.GetBuffCount(GartatiaGear.Blessing));
        var health = body.healthComponent;
        // The Blessing absorbs 1% of full combined health. With 200 full health, a 20-damage hit
        // removes 18.
        float before = health.health, absorb = 0.01f * health.fullCombinedHealth;
        Guardian.Hit(enemy, body, 20f);
        Assert.Equal(before - (20f - absorb), health.health, 3);
        // Absorbing uses up the Blessing and grants one Bounty stack, which must be gone 5.5
        // seconds later.
        Assert.Equal((0, 1), (body.GetBuffCount(GartatiaGear.Blessing), body.GetBuffCount(GartatiaGear.Bounty)));
        GartatiaHost.Seconds(5.5f);
        Assert.Equal(0, body.GetBuffCount(GartatiaGear.Bounty));
    }

    [Fact]
    public void ABossKilledWithoutPlayerCreditReopensTheShrine()
    {
        var body = GartatiaHost.StartRun();
        var shrine = Guardian.OfferShrine(body);
        body.GetComponent<Interactor>().AttemptInteraction(shrine.gameObject);
        // The killing hit has no attacker, so no player gets credit. No Amulet is given, the
        // shrine becomes available again, and the marker shows the shrine label again.
        Guardian.Boss().healthComponent.TakeDamage(new DamageInfo { damage = 1e7f, position = Vector3.zero });
        GartatiaHost.Frames(2);
        Assert.False(GartatiaHost.Player(body).Gear.Amulet);
        Assert.True(shrine.available);
        Assert.Equal("Shrine of Combat · Dark Guardian", GartatiaHost.Runtime.Guardian.Marker.Label);
    }

    /// <summary>
    /// At 3 m the ally is within four metres and both stacks move to it. At 5 m nothing moves and
    /// the notice asks the player to stand closer.
    /// </summary>
    [Theory]
    [InlineData(3f, "Guardian’s Blessing given to ")]
    [InlineData(5f, "Stand within four metres of the ally you want to protect")]
    public void TheMedallionGivesEveryBlessingToTheNearestAllyWithinFourMetres(float distance, string notice)
    {
        var body = GartatiaHost.StartRun();
        var player = GartatiaHost.Player(body);
        // Setting Amulet directly skips the shrine quest.
        player.Gear.Amulet = true;
        body.master.inventory.GiveItem(RoR2Content.Items.SlowOnHit, 1);
        // Two enemies, at 10 and 11 m, each take one hit, which earns the player two Blessing
        // stacks.
        for (int i = 0; i < 2; i++) Guardian.Hit(body, GartatiaHost.SpawnEnemy("LemurianMaster", body.transform.position + Vector3.forward * (10f + i)), 1f);
        var ally = GartatiaHost.SpawnEnemy("LemurianMaster", body.transform.position + Vector3.right * distance);
        // Moving the spawned Lemurian to the Player team makes it an ally the medallion can
        // choose.
        ally.teamComponent.teamIndex = TeamIndex.Player;
        GartatiaHost.Runtime.GiveBlessing(body.master);
        Assert.StartsWith(notice, player.Notice);
        bool given = distance < 4f;
        Assert.Equal((given ? 0 : 2, given ? 2 : 0), (body.GetBuffCount(GartatiaGear.Blessing), ally.GetBuffCount(GartatiaGear.Blessing)));
    }
}

file static class Guardian
{
    /// <summary>A free Shrine of Combat on a new stage, 3 m ahead of the player; frames run until the runtime has looked at it.</summary>
    internal static PurchaseInteraction OfferShrine(CharacterBody body)
    {
        // A fresh stage is begun first, and the shrine is then placed under the new Stage
        // instance.
        Run.instance.AdvanceStage();
        var go = new GameObject("ShrineCombat");
        go.transform.SetParent(Stage.instance.transform, false);
        go.transform.position = body.transform.position + Vector3.forward * 3f;
        var shrine = go.AddComponent<PurchaseInteraction>();
        shrine.isShrine = true; shrine.displayNameToken = "SHRINE_COMBAT_NAME"; shrine.contextToken = "SHRINE_COMBAT_CONTEXT";
        go.AddComponent<ShrineCombatBehavior>();
        GartatiaHost.Seconds(1);
        return shrine;
    }

    /// <summary>
    /// Takes the director's most recent spawn as the guardian, so it is only right when nothing
    /// else has been spawned since the shrine was used.
    /// </summary>
    internal static CharacterBody Boss() => DirectorCore.instance.spawnedObjects.Last().GetComponent<CharacterMaster>().GetBody();

    /// <summary>A hit as the game lands one: damage, then the on-hit effects.</summary>
    internal static void Hit(CharacterBody attacker, CharacterBody victim, float damage)
    {
        // procCoefficient 1 lets on-hit items trigger at full strength, so SlowOnHit and the
        // Blessing count see every hit.
        var info = new DamageInfo { attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage, position = victim.corePosition, procCoefficient = 1f };
        victim.healthComponent.TakeDamage(info);
        GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
    }
}
