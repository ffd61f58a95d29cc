/*
 * Integration tests for the two familiars, Colin and Gordon, driven through the same familiar
 * command the selector sends. Each test starts a run at a chosen rank, sends commands and lets
 * game time pass. It then checks the bond's mode and remaining bodies, the money taken or
 * refunded, the buffs, and the bodies in the world. The file-local Familiars helper wraps these
 * steps. Faults gives a baseline count of exceptions and error lines, so a test can require that
 * none were added while it ran.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Sysavan.Gartatia.Tests;

/// <summary>Issue 9: Colin and Gordon, each from the selector's familiar command.</summary>
file static class Familiars
{
    /// <summary>A run whose Gartatia has every power, Blood and Doom at the rank given, by the plug-in's own preview command.</summary>
    internal static CharacterBody Start(string rank)
    {
        var body = GartatiaHost.StartRun();
        // The command runs with no user and affects the run's Gartatia.
        RoR2.Console.instance.SubmitCmd((NetworkUser)null, "gartatia_test_rank " + rank);
        return body;
    }

    /// <summary>The selector's familiar command, then frames past the runtime's 0.15 s request throttle.</summary>
    internal static void Send(CharacterBody body, FamiliarKind kind, FamiliarCommand command)
    {
        GartatiaHost.Runtime.RequestFamiliar(body.master, kind, command);
        // Ten frames are used as enough time past the throttle, so the next request is not
        // dropped.
        GartatiaHost.Frames(10);
    }

    /// <summary>The familiar's Summon command and its 20 s blood ritual, played out.</summary>
    internal static void Summon(CharacterBody body, FamiliarKind kind)
    {
        Send(body, kind, FamiliarCommand.Summon);
        // Twenty-one seconds outlasts the 20 s ritual, so the familiar ends in its internal form.
        GartatiaHost.Seconds(21);
    }

    /// <summary>
    /// Every kind other than Colin reads Gordon's bond.
    /// </summary>
    internal static FamiliarBond Bond(CharacterBody body, FamiliarKind kind) =>
        kind == FamiliarKind.Colin ? GartatiaHost.Player(body).Colin.Bond : GartatiaHost.Player(body).Gordon.Bond;

    internal static CharacterBody[] Colin(CharacterBody body) =>
        CharacterBody.readOnlyInstancesList.Where(b => b && GartatiaHost.Player(body).Colin.Contains(b)).ToArray();

    /// <summary>The local player's HUD, which draws the ritual views from the published snapshot, with its camera behind the character.</summary>
    internal static HUD Hud()
    {
        var hud = HUD.StandInCreate(LocalUserManager.readOnlyLocalUsersList[0]);
        // The scene camera is placed 2 m up and 6 m behind the origin, where the run's character
        // stands.
        hud.cameraRigController.sceneCam.transform.position = new Vector3(0, 2, -6);
        return hud;
    }

    internal static string[] Texts(HUD hud) => hud.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();

    /// <summary>
    /// Matches any active object with exactly this name, whatever its parent.
    /// </summary>
    internal static bool Shown(string name) => Object.FindObjectsOfType<Transform>().Any(t => t.name == name && t.gameObject.activeInHierarchy);

    /// <summary>Exceptions inside engine messages and error lines logged so far.</summary>
    internal static int Faults() { lock (GartatiaHost.Log) return StandInHost.Exceptions.Count + GartatiaHost.Log.Count(l => l.StartsWith("Error")); }

    /// <summary>
    /// Colin's stored biomass is read as the count of this buff on Gartatia.
    /// </summary>
    internal static int Biomass(CharacterBody body) => body.GetBuffCount(BuffCatalog.FindBuffIndex("SysavanColinInternal"));

    /// <summary>An enemy kills a familiar's body as the game would.</summary>
    internal static void Kill(CharacterBody victim, CharacterBody by)
    {
        // The damage is set far above these bodies' health and credited to the given attacker, so
        // it counts as a real death.
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = by.gameObject, damage = 1e6f, position = victim.corePosition });
        GartatiaHost.Frames(2);
    }
}

public class FamiliarRitualTests
{
    [Theory]
    [InlineData(FamiliarKind.Colin, "moved")]
    [InlineData(FamiliarKind.Colin, "summoned again")]
    [InlineData(FamiliarKind.Colin, "stage")]
    [InlineData(FamiliarKind.Gordon, "moved")]
    [InlineData(FamiliarKind.Gordon, "summoned again")]
    [InlineData(FamiliarKind.Gordon, "stage")]
    public void InterruptedRitual_RefundsItsPrice(FamiliarKind kind, string how)
    {
        var body = Familiars.Start("Iron");
        uint money = body.master.money;
        Familiars.Send(body, kind, FamiliarCommand.Summon);
        // The ritual price is taken as soon as Summon is accepted.
        Assert.Equal(money - FamiliarBond.Price(Rank.Iron), body.master.money);
        GartatiaHost.Seconds(5);
        // Five seconds into the ritual it is interrupted by moving 2 m, by changing stage, or by
        // summoning again.
        if (how == "moved") TeleportHelper.TeleportBody(body, body.footPosition + Vector3.right * 2f);
        else if (how == "stage") Run.instance.AdvanceStage();
        else Familiars.Send(body, kind, FamiliarCommand.Summon);
        GartatiaHost.Frames(5);
        Assert.Equal(FamiliarMode.Unsummoned, Familiars.Bond(body, kind).Mode);
        // The interruption refunds the full price, putting money back where it started.
        Assert.Equal(money, body.master.money);
        GartatiaHost.Seconds(20);
        // Twenty more seconds pass after the interruption and the bond still holds no bodies, so
        // the interrupted ritual never completes.
        Assert.Equal(0, Familiars.Bond(body, kind).Remaining);
    }

    [Theory]
    [InlineData(FamiliarKind.Colin, "poor", "Colin ritual requires $5000")]
    [InlineData(FamiliarKind.Colin, "airborne", "Stand on the ground to summon Colin")]
    [InlineData(FamiliarKind.Gordon, "poor", "Gordon ritual requires $5000")]
    [InlineData(FamiliarKind.Gordon, "airborne", "Stand on the ground to summon Gordon")]
    public void Summon_IsRefusedWithoutPriceOrGround(FamiliarKind kind, string why, string notice)
    {
        var body = Familiars.Start("Gold");
        // Poor means one unit short of the Gold-rank price; airborne clears the grounded flag
        // while leaving money untouched.
        if (why == "poor") body.master.money = FamiliarBond.Price(Rank.Gold) - 1;
        else body.characterMotor.isGrounded = false;
        uint money = body.master.money;
        // No frames pass, so the refusal notice and the unchanged mode and money are checked right
        // after the request.
        GartatiaHost.Runtime.RequestFamiliar(body.master, kind, FamiliarCommand.Summon);
        Assert.Equal(notice, GartatiaHost.Player(body).Notice);
        Assert.Equal(FamiliarMode.Unsummoned, Familiars.Bond(body, kind).Mode);
        Assert.Equal(money, body.master.money);
    }
}

public class ColinWorldTests
{
    [Fact]
    public void Job_P11_ColinRitualThenSwarmMitesLatchAndBite()
    {
        var body = Familiars.Start("Gold");
        var p = GartatiaHost.Player(body);
        // Money, health and regen are recorded before anything starts, for the ritual cost, blood
        // loss and biomass regen checks below.
        uint money = body.master.money; float health = body.healthComponent.health, regen = body.regen;
        // Baseline fault count; the last line requires that it has not grown.
        int faults = Familiars.Faults();
        var hud = Familiars.Hud();
        try
        {
            Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.Summon);
            GartatiaHost.Seconds(3);
            // Moving 3 s into the ritual interrupts it, and the HUD shows the interrupted message
            // rather than the summoned one.
            TeleportHelper.TeleportBody(body, body.footPosition + Vector3.right * 2f);
            GartatiaHost.Seconds(.5f);
            Assert.DoesNotContain(Familiars.Texts(hud), t => t.StartsWith("Colin summoned\n"));
            Assert.Contains(Familiars.Texts(hud), t => t.StartsWith("Colin ritual interrupted"));
            Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.Summon);
            Assert.Equal(FamiliarMode.Ritual, p.Colin.Bond.Mode);
            // After the refunded first attempt, money is exactly one price below the start, so
            // only the second summon is charged.
            Assert.Equal(money - FamiliarBond.Price(Rank.Gold), body.master.money);
            GartatiaHost.Seconds(10);
            // Ten seconds into the ritual, health has fallen more than 2 below its starting value
            // despite regen.
            Assert.True(body.healthComponent.health < health - 2f, "the ritual's blood cost outruns regen");
            Assert.True(Familiars.Shown("Colin blood ritual"));
            GartatiaHost.Seconds(11);
            Assert.False(Familiars.Shown("Colin blood ritual"));
            // The summoned banner appears once the ritual ends and is gone 3 s later.
            Assert.Contains("Colin summoned\nColin, come forth.", Familiars.Texts(hud));
            GartatiaHost.Seconds(3);
            Assert.DoesNotContain(Familiars.Texts(hud), t => t.StartsWith("Colin summoned\n"));
        }
        finally { Object.DestroyImmediate(hud.gameObject); }
        Assert.Equal(FamiliarMode.Internal, p.Colin.Bond.Mode);
        // A full ritual fills biomass to the rank's capacity, shown as the buff count.
        Assert.Equal(FamiliarBond.ColinCapacity(Rank.Gold), Familiars.Biomass(body));
        Assert.True(body.regen > regen, "biomass regen");
        Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.Swarm);
        GartatiaHost.Seconds(4);
        var mites = Familiars.Colin(body);
        Assert.Equal(FamiliarBond.ColinCapacity(Rank.Gold), mites.Length);
        Assert.All(mites, m => Assert.InRange(Vector3.Distance(m.footPosition, body.footPosition), 1f, 5f));
        // Swarm turns all the biomass into mites, one mite per stack, within 1 to 5 m of Gartatia,
        // leaving the buff count at 0.
        Assert.Equal(0, Familiars.Biomass(body));
        // The boss stands half a metre from a mite, so the mites latch on and bite without having
        // to travel.
        var enemy = GartatiaHost.SpawnEnemy("ClayBossMaster", mites[0].footPosition + Vector3.right * 0.5f);
        float before = enemy.healthComponent.health;
        GartatiaHost.Seconds(3);
        Assert.Contains(mites, m => m.HasBuff(ColinContent.Latched));
        Assert.True(enemy.healthComponent.health < before);
        Assert.Equal(faults, Familiars.Faults());
    }

    [Fact]
    public void Swarm_LosesDeadMites_FeedsOnHitsAndKills_UpToCapacity_AndWithdraws()
    {
        var body = Familiars.Start("Iron");
        var p = GartatiaHost.Player(body);
        Familiars.Summon(body, FamiliarKind.Colin);
        Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.Swarm);
        GartatiaHost.Seconds(3);
        var mites = Familiars.Colin(body);
        var foe = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(100, 0, 100));
        Familiars.Kill(mites[1], foe); Familiars.Kill(mites[2], foe);
        // Two dead mites leave 7, so the bond held 9 when the swarm came out.
        Assert.Equal(7, p.Colin.Bond.Remaining);
        // A kill by a mite feeds one biomass; the weak foe dies to the first bite.
        var weak = GartatiaHost.SpawnEnemy("LemurianMaster", mites[0].footPosition + Vector3.right * 0.5f);
        weak.healthComponent.Networkhealth = 1f;
        GartatiaHost.Seconds(3);
        Assert.False(weak && weak.healthComponent.alive);
        // Killing the weak foe adds one to the bond, from 7 to 8.
        Assert.Equal(8, p.Colin.Bond.Remaining);
        // Bites feed too: 6 × Gartatia's damage dealt is one biomass, and growth stops at capacity.
        var boss = GartatiaHost.SpawnEnemy("ClayBossMaster", mites[0].footPosition + Vector3.right * 0.5f);
        // Game time advances a second at a time, up to 30 s, stopping as soon as the bond reaches
        // capacity.
        for (int i = 0; i < 30 && p.Colin.Bond.Remaining < FamiliarBond.ColinCapacity(Rank.Iron); i++) GartatiaHost.Seconds(1);
        Assert.True(boss && boss.healthComponent.alive);
        // Five more seconds of biting must not push the bond past capacity.
        GartatiaHost.Seconds(5);
        Assert.Equal(FamiliarBond.ColinCapacity(Rank.Iron), p.Colin.Bond.Remaining);
        Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.Withdraw);
        GartatiaHost.Frames(2);
        Assert.Empty(Familiars.Colin(body));
        // Withdraw removes every mite and returns the whole bond to the biomass buff.
        Assert.Equal(FamiliarBond.ColinCapacity(Rank.Iron), Familiars.Biomass(body));
    }

    [Fact]
    public void Forms_FollowBloodRank_MummyDrawsEnemies_AndDiesWhole()
    {
        var body = Familiars.Start("Bronze");
        var p = GartatiaHost.Player(body);
        Familiars.Summon(body, FamiliarKind.Colin);
        Assert.Equal(FamiliarBond.ColinCapacity(Rank.Bronze), p.Colin.Bond.Remaining);
        Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.BloodClone);
        // At Bronze Blood the clone form is refused with a notice, and Colin stays internal.
        Assert.Equal("Blood Clone requires Silver Blood", p.Notice);
        Assert.Equal(FamiliarMode.Internal, p.Colin.Bond.Mode);
        var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(12, 0, 0));
        var ai = enemy.master.GetComponent<BaseAI>();
        // The lemurian is made to target Gartatia, so the test can see the mummy take that target
        // over.
        ai.currentEnemy.gameObject = body.gameObject;
        Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.WormThatWalks);
        GartatiaHost.Seconds(2);
        var mummy = Assert.Single(Familiars.Colin(body));
        Assert.Equal("SYSAVAN_COLIN_MUMMY", mummy.baseNameToken);
        Assert.InRange(Vector3.Distance(mummy.footPosition, body.footPosition), 1f, 5f);
        // The mummy becomes the enemy's target, with attention of at least 1.5.
        Assert.Same(mummy.gameObject, ai.currentEnemy.gameObject);
        Assert.True(ai.enemyAttention >= 1.5f);
        Familiars.Kill(mummy, enemy);
        Assert.Equal(FamiliarMode.Exhausted, p.Colin.Bond.Mode);
        // The mummy holds the whole bond, so its one death exhausts Colin and leaves nothing
        // remaining.
        Assert.Equal(0, p.Colin.Bond.Remaining);
        // With the mummy gone, the enemy turns back to Gartatia.
        Assert.Same(body.gameObject, ai.currentEnemy.gameObject);
    }
}

public class GordonWorldTests
{
    [Fact]
    public void Job_P12_GordonRitualThenOrbsShieldAndFire_ThenManifestsBesideGartatia()
    {
        var body = Familiars.Start("Gold");
        var p = GartatiaHost.Player(body);
        uint money = body.master.money;
        int faults = Familiars.Faults();
        var hud = Familiars.Hud();
        try
        {
            Familiars.Send(body, FamiliarKind.Gordon, FamiliarCommand.Summon);
            Assert.Equal(FamiliarMode.Ritual, p.Gordon.Bond.Mode);
            Assert.Equal(money - FamiliarBond.Price(Rank.Gold), body.master.money);
            GartatiaHost.Seconds(10);
            // The summoning portal is shown during the ritual and gone after it ends.
            Assert.True(Familiars.Shown("GordonSummoningPortal"));
            GartatiaHost.Seconds(11);
            Assert.False(Familiars.Shown("GordonSummoningPortal"));
        }
        finally { Object.DestroyImmediate(hud.gameObject); }
        Assert.Equal("Gordon summoned", p.Notice);
        Assert.Equal(FamiliarMode.Internal, p.Gordon.Bond.Mode);
        // In internal form Gordon gives Gartatia six orb stacks.
        Assert.Equal(6, body.GetBuffCount(GordonContent.Orbs));
        var enemy = GartatiaHost.SpawnEnemy("GolemMaster", new Vector3(20, 0, 0));
        float before = enemy.healthComponent.health, barrier = 0f;
        // The barrier is sampled every frame for 180 frames and its highest value kept, instead of
        // reading it once at the end.
        for (int i = 0; i < 180; i++) { GartatiaHost.Frames(1); barrier = Mathf.Max(barrier, body.healthComponent.barrier); }
        Assert.True(barrier > 0f, "orb barrier");
        Assert.True(enemy.healthComponent.health < before, "orb rays");
        Familiars.Send(body, FamiliarKind.Gordon, FamiliarCommand.Manifest);
        GartatiaHost.Seconds(2);
        var gordon = Assert.Single(p.Gordon.Actors).GetBody();
        Assert.InRange(Vector3.Distance(gordon.corePosition, body.corePosition), 2f, 5f);
        Assert.True(Familiars.Shown("GordonParticleShroud"));
        // Once manifested, Gordon's model renderers are all disabled, so only the particle shroud
        // shows him.
        Assert.All(gordon.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.Equal(0, body.GetBuffCount(GordonContent.Orbs));
        // While Gordon is manifested, Gartatia has no orbs and Gordon carries twelve.
        Assert.Equal(12, gordon.GetBuffCount(GordonContent.Orbs));
        Assert.Equal(faults, Familiars.Faults());
    }

    [Fact]
    public void Gordon_KeepsHisWoundsAcrossWithdraw_AndADeathCostsOneBody()
    {
        var body = Familiars.Start("Iron");
        var p = GartatiaHost.Player(body);
        Familiars.Summon(body, FamiliarKind.Gordon);
        Familiars.Send(body, FamiliarKind.Gordon, FamiliarCommand.Manifest);
        GartatiaHost.Seconds(2);
        var gordon = p.Gordon.Actors[0].GetBody();
        // Gordon is set to half health just before he withdraws.
        gordon.healthComponent.Networkhealth = gordon.healthComponent.fullHealth / 2f;
        Familiars.Send(body, FamiliarKind.Gordon, FamiliarCommand.Withdraw);
        Assert.Empty(p.Gordon.Actors);
        Assert.Equal(FamiliarMode.Internal, p.Gordon.Bond.Mode);
        Familiars.Send(body, FamiliarKind.Gordon, FamiliarCommand.Manifest);
        GartatiaHost.Seconds(2);
        gordon = p.Gordon.Actors[0].GetBody();
        // After he manifests again, his health fraction is still 0.5, so withdrawing does not heal
        // him.
        Assert.Equal(0.5f, gordon.healthComponent.health / gordon.healthComponent.fullHealth, 2);
        int remaining = p.Gordon.Bond.Remaining;
        var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(30, 0, 30));
        Familiars.Kill(gordon, enemy);
        // A death costs one body from the bond and leaves no manifested actor.
        Assert.Equal(remaining - 1, p.Gordon.Bond.Remaining);
        Assert.Empty(p.Gordon.Actors);
        GartatiaHost.Seconds(2);
        // Two seconds later a new body stands at full combined health, without the wounds of the
        // one that died.
        Assert.Equal(1f, Assert.Single(p.Gordon.Actors).GetBody().healthComponent.combinedHealthFraction, 2);
    }
}

public class FamiliarCommandGateTests
{
    [Fact]
    public void AnotherFamiliarsRitualHoldsCommands_AndAStageChangeLocksNone()
    {
        var body = Familiars.Start("Gold");
        Familiars.Send(body, FamiliarKind.Gordon, FamiliarCommand.Summon);
        // Colin's summon is sent while Gordon's ritual is running and is ignored, so Colin stays
        // unsummoned and uncharged.
        Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.Summon);
        Assert.Equal(FamiliarMode.Unsummoned, Familiars.Bond(body, FamiliarKind.Colin).Mode);
        GartatiaHost.Seconds(21);
        // Once Gordon's ritual has finished, the same command summons Colin.
        Familiars.Send(body, FamiliarKind.Colin, FamiliarCommand.Summon);
        GartatiaHost.Seconds(21);
        Assert.Equal(FamiliarMode.Internal, Familiars.Bond(body, FamiliarKind.Colin).Mode);
        Run.instance.AdvanceStage();
        GartatiaHost.Frames(40);
        // Forty frames after the stage change, Gordon's Manifest is still accepted, so the stage
        // change left no command locked.
        Familiars.Send(body, FamiliarKind.Gordon, FamiliarCommand.Manifest);
        Assert.Equal(FamiliarMode.Manifested, Familiars.Bond(body, FamiliarKind.Gordon).Mode);
    }
}
