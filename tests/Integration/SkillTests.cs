/*
 * Drives Gartatia's skills through a running game host. Each test starts a fresh run with
 * Skills.Start and feeds input through the body's input bank, the HUD's buttons or the runtime's
 * request methods. It then advances time in frames or seconds and reads the entity state machines,
 * enemy health, buffs, skill stock and player notices. Screen builds the local player's HUD and
 * any guest players and tears them down on Dispose, so tests hold it in a using declaration.
 * Skills names the "Weapon" and "Body" state machines and pairs each tap, button press and click
 * with the frames it needs to take effect.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

/// <summary>P3 the melee primary and the Doom plunge; P4 Hand of the Reaper.</summary>
public class SkillTests
{
    /// <summary>
    /// Holding the primary walks the ground combo. Each new TakaMeleeState adds its index once, and
    /// the loop stops after five swings, so the list must read 0, 1, 2, 3 and then wrap to 0. The
    /// enemy 2 m straight ahead must first lose health during step 0. The one at (2.4, 0, 1.5), off
    /// to the side, must stay untouched until step 3, which is how the finisher's wider sweep
    /// shows.
    /// </summary>
    [Fact]
    public void Job_P3_GroundComboStepsZeroToThreeAndTheFinisherSweepsWide()
    {
        var body = Skills.Start();
        var ahead = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(0f, 0f, 2f));
        var aside = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(2.4f, 0f, 1.5f));
        var steps = new List<byte>();
        int aheadHitOn = -1, asideHitOn = -1;
        TakaMeleeState seen = null;
        body.inputBank.skill1.PushState(true);
        for (int f = 0; f < 400 && steps.Count < 5; f++)
        {
            GartatiaHost.Frames(1);
            // Comparing instances rather than indices tells a new swing from the same one seen on
            // a later frame, and it also catches the wrap from 3 back to 0.
            if (Skills.Weapon(body).state is TakaMeleeState swing && !ReferenceEquals(swing, seen)) { seen = swing; steps.Add(swing.index); }
            // steps[^1] is the step in progress on the first frame this enemy shows damage; the -1
            // guard keeps only that first hit.
            if (aheadHitOn < 0 && ahead.healthComponent.health < ahead.healthComponent.fullHealth) aheadHitOn = steps[^1];
            if (asideHitOn < 0 && aside.healthComponent.health < aside.healthComponent.fullHealth) asideHitOn = steps[^1];
        }
        Assert.Equal(new byte[] { 0, 1, 2, 3, 0 }, steps);
        Assert.Equal(0, aheadHitOn);
        Assert.Equal(3, asideHitOn);
        Assert.Empty(StandInHost.Exceptions);
    }

    /// <summary>
    /// Two swings are started (index 1 after 0.7 s of holding), the key is released, the swing is
    /// let finish, and then idle seconds pass before the next press. The test expects a 0.1 s pause
    /// to keep the next swing within the name's 0.9 s, so the combo goes on to step 2, while 0.5 s
    /// pushes it past and the combo restarts at 0.
    /// </summary>
    [Theory]
    [InlineData(0.1f, 2)]
    [InlineData(0.5f, 0)]
    public void GroundComboRestartsWhenSwingsStartMoreThanNineTenthsOfASecondApart(float idle, byte next)
    {
        var body = Skills.Start();
        body.inputBank.skill1.PushState(true);
        GartatiaHost.Seconds(0.7f);
        Assert.Equal(1, ((TakaMeleeState)Skills.Weapon(body).state).index);
        body.inputBank.skill1.PushState(false);
        while (Skills.Weapon(body).state is TakaMeleeState) GartatiaHost.Frames(1);
        GartatiaHost.Seconds(idle);
        body.inputBank.skill1.PushState(true);
        // Four frames give the press time to be read and the next swing state time to be entered.
        GartatiaHost.Frames(4);
        Assert.Equal(next, ((TakaMeleeState)Skills.Weapon(body).state).index);
    }

    /// <summary>
    /// An air swing becomes the Doom plunge only when the blade is held and the aim points down.
    /// aimY -1 gives the direction (0, -1, 1), 45 degrees below level, while aimY 0 is level.
    /// Without the plunge, the air combo's swings 4 and 5 play and the enemy 8 m ahead is not hurt.
    /// </summary>
    [Theory]
    [InlineData(true, -1f, true)]
    [InlineData(false, -1f, false)]
    [InlineData(true, 0f, false)]
    public void AnAirSwingBecomesTheDoomPlungeOnlyWithTheBladeAimingDown(bool blade, float aimY, bool plunges)
    {
        var body = Skills.Start();
        // The Doom essence is acquired before BladeOfDoom is awakened; the following frames let
        // the DoomBlade buff appear for the next assertion.
        if (blade) { var p = GartatiaHost.Player(body); p.Progress.Acquire(Essence.Doom); p.Progress.Awaken(AbilityId.BladeOfDoom); }
        GartatiaHost.Frames(3);
        Assert.Equal(blade, body.HasBuff(GartatiaGear.DoomBlade));
        var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(0f, 0f, 8f));
        var flagsOnLanding = new List<CharacterBody.BodyFlags>();
        // Records the body flags at every server-side landing, so the plunge case can require
        // exactly one landing made with IgnoreFallDamage set.
        body.characterMotor.onHitGroundServer += (ref CharacterMotor.HitGroundInfo _) => flagsOnLanding.Add(body.bodyFlags);
        // Ungrounding the motor first lets the body, lifted to 12 m, start falling from there.
        body.characterMotor.Motor.ForceUnground();
        body.transform.position = new Vector3(0f, 12f, 0f);
        body.inputBank.aimDirection = new Vector3(0f, aimY, 1f);
        GartatiaHost.Frames(2);
        body.inputBank.skill1.PushState(true);
        var swings = new List<byte>();
        bool dived = false, diveShown = false, landed = false;
        TakaMeleeState seen = null;
        var animator = TakaBodyView.Find(body).Animator;
        int layer = animator.GetLayerIndex("FullBody, Override");
        // Runs until the body is grounded or 150 frames have passed.
        for (int f = 0; f < 150 && !body.characterMotor.isGrounded; f++)
        {
            GartatiaHost.Frames(1);
            if (Skills.Weapon(body).state is TakaMeleeState swing && !ReferenceEquals(swing, seen)) { seen = swing; swings.Add(swing.index); }
            // On the first plunge frame two more frames pass before the animator is read, so
            // DiveStart has had time to begin; Playing also accepts it as the target of a
            // crossfade.
            if (Skills.Locomotion(body).state is DoomPlungeState && !dived) { dived = true; GartatiaHost.Frames(2); diveShown = Skills.Playing(animator, layer, "DiveStart"); }
        }
        GartatiaHost.Frames(2);
        // Two frames after touchdown, the Body machine must already be in the landing state.
        landed = Skills.Locomotion(body).state is DoomPlungeLandState;
        body.inputBank.skill1.PushState(false);
        // Releasing and waiting half a second lets the landing finish before flags and health are
        // checked.
        GartatiaHost.Seconds(0.5f);
        Assert.Equal(plunges, dived);
        Assert.Equal(plunges, landed);
        if (plunges)
        {
            Assert.True(diveShown);
            // The landing must deal the enemy 8 m away between 3 and 6 times the body's damage
            // stat; with a damage of 12, for example, that is 36 to 72 health.
            Assert.InRange(enemy.healthComponent.fullHealth - enemy.healthComponent.health, 3f * body.damage, 6f * body.damage);
            // Exactly one landing happened, with only IgnoreFallDamage set, and that flag is
            // cleared again afterwards.
            Assert.Equal(CharacterBody.BodyFlags.IgnoreFallDamage, Assert.Single(flagsOnLanding));
            Assert.Equal(CharacterBody.BodyFlags.None, body.bodyFlags);
        }
        else
        {
            // Take(2) checks only the first two swings of the air combo, indices 4 and 5.
            Assert.Equal(new byte[] { 4, 5 }, swings.Take(2));
            Assert.Equal(enemy.healthComponent.fullHealth, enemy.healthComponent.health);
        }
        Assert.Empty(StandInHost.Exceptions);
    }

    /// <summary>
    /// A tap with the Reaper awakened spends the secondary's stock at once. Within 2.5 s it pulls
    /// Gartatia to stand 0.5 to 2.5 m across the ground from the target, with the Weapon machine
    /// back in Idle. When an enemy was aimed at, that enemy also gets one Necrotic stack.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Job_P4_ReaperTapPullsGartatiaToTheAimedEnemyOrGround(bool atEnemy)
    {
        var body = Skills.Start();
        Skills.AwakenReaper(body);
        var target = new Vector3(0f, 0f, 14f);
        var enemy = atEnemy ? GartatiaHost.SpawnEnemy("LemurianMaster", target) : null;
        // At an enemy the aim goes to its core so the aim meets its body; otherwise it goes to the
        // point on the floor.
        Skills.Tap(body, atEnemy ? enemy.corePosition : target);
        Assert.Equal(0, body.skillLocator.secondary.stock);
        GartatiaHost.Seconds(2.5f);
        // Height is dropped so only the distance across the ground counts.
        var gap = body.footPosition - target; gap.y = 0f;
        Assert.InRange(gap.magnitude, 0.5f, 2.5f);
        Assert.IsType<Idle>(Skills.Weapon(body).state);
        if (atEnemy) Assert.Equal(1, enemy.GetBuffCount(ReaperContent.Necrotic));
        Assert.Empty(StandInHost.Exceptions);
    }

    /// <summary>A tap whose enemy dies as the pull takes over: the pull ends at once and takes the tether down with it.</summary>
    [Fact]
    public void ReaperTetherEndsWhenItsEnemyDiesAtTheHandoff()
    {
        var body = Skills.Start();
        Skills.AwakenReaper(body);
        var enemy = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(0f, 0f, 14f));
        body.inputBank.aimDirection = enemy.corePosition - body.inputBank.aimOrigin;
        body.inputBank.skill2.PushState(true);
        // Three frames hold at least two fixed steps (0.02 s each at 60 frames a second): the
        // press is taken in one frame's update and the state is entered at a later fixed step.
        GartatiaHost.Frames(3);
        Assert.Contains(body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(), t => t.name == "GartatiaHandOfTheReaper");
        body.inputBank.skill2.PushState(false);
        while (!Skills.Weapon(body).HasPendingState()) GartatiaHost.Frames(1);
        enemy.healthComponent.TakeDamage(new DamageInfo { damage = 100000, position = enemy.corePosition });
        GartatiaHost.Frames(3);
        Assert.IsType<Idle>(Skills.Weapon(body).state);
        // The hand object found under the model before release must be gone along with the tether.
        Assert.DoesNotContain(body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(), t => t.name == "GartatiaHandOfTheReaper");
    }

    /// <summary>
    /// Holding the secondary past a tap enters ReaperGatherState around an aim point 10 m ahead.
    /// Only the small enemy, about 8.1 m from the anchor at (7, 0, 14), is pulled within 2 m and
    /// marked Necrotic. The Beetle Queen, about 10.2 m off, and the Lemurian 20 m off must neither
    /// move nor be marked. After release the small one stays pinned within 0.1 m for at least 2 s
    /// and is let go by 5.5 s.
    /// </summary>
    [Fact]
    public void ReaperHoldGathersSmallEnemiesAndPinsThemForFiveSeconds()
    {
        var body = Skills.Start();
        Skills.AwakenReaper(body);
        var anchor = new Vector3(0f, 0f, 10f);
        var small = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(7f, 0f, 14f));
        var boss = GartatiaHost.SpawnEnemy("BeetleQueenMaster", new Vector3(-10f, 0f, 12f));
        var far = GartatiaHost.SpawnEnemy("LemurianMaster", new Vector3(0f, 0f, 30f));
        // Ten frames let the spawned enemies settle, so the positions read next are their resting
        // ones.
        GartatiaHost.Frames(10);
        Vector3 bossAt = boss.footPosition, farAt = far.footPosition;
        body.inputBank.aimDirection = anchor - body.inputBank.aimOrigin;
        body.inputBank.skill2.PushState(true);
        GartatiaHost.Seconds(0.5f);
        Assert.IsType<ReaperGatherState>(Skills.Weapon(body).state);
        GartatiaHost.Seconds(2f);
        body.inputBank.skill2.PushState(false);
        var force = small.GetComponent<ReaperGatherForce>();
        // force && uses Unity's object truth test, so a missing or destroyed component fails the
        // check instead of throwing.
        Assert.True(force && force.IsHolding(body));
        Assert.InRange((small.footPosition - anchor).magnitude, 0f, 2f);
        Assert.Equal(1, small.GetBuffCount(ReaperContent.Necrotic));
        var pinned = small.footPosition;
        GartatiaHost.Seconds(2f);
        Assert.True(force.IsHolding(body));
        Assert.InRange((small.footPosition - pinned).magnitude, 0f, 0.1f);
        GartatiaHost.Seconds(3.5f);
        Assert.False(force.IsHolding(body));
        // Exact equality: the boss and the far enemy must not have moved at all.
        Assert.Equal(bossAt, boss.footPosition);
        Assert.Equal(farAt, far.footPosition);
        Assert.Equal(0, boss.GetBuffCount(ReaperContent.Necrotic) + far.GetBuffCount(ReaperContent.Necrotic));
    }

    /// <summary>
    /// Checks three refusals in order. First, a tap before the Reaper is awakened neither moves
    /// Gartatia nor spends stock. Second, once awakened, a tap aimed straight up hits nothing and
    /// its stock comes back. Third, after a real pull, a second tap during the cooldown leaves the
    /// body where it is. The stock, 0 two seconds after the pull, is 1 again about 4.3 s after it.
    /// </summary>
    [Fact]
    public void ReaperRefusesUnawakenedAndWhileCoolingDownAndRefundsAMissedAim()
    {
        var body = Skills.Start();
        var reaper = body.skillLocator.secondary;
        var ground = new Vector3(0f, 0f, 14f);
        Skills.Tap(body, ground);
        GartatiaHost.Seconds(0.5f);
        // The run starts the body at the world origin, so zero means the unawakened tap pulled it
        // nowhere.
        Assert.Equal(Vector3.zero, body.footPosition);
        Assert.Equal(1, reaper.stock);
        Skills.AwakenReaper(body);
        // A point 1 m straight above the aim origin makes the aim vertical, so nothing is hit and
        // the tap is refunded.
        Skills.Tap(body, body.inputBank.aimOrigin + Vector3.up);
        Assert.Equal(1, reaper.stock);
        Skills.Tap(body, ground);
        GartatiaHost.Seconds(2f);
        Assert.Equal(0, reaper.stock);
        var at = body.footPosition;
        Skills.Tap(body, at + new Vector3(0f, 0f, 12f));
        GartatiaHost.Seconds(0.5f);
        Assert.Equal(at, body.footPosition);
        GartatiaHost.Seconds(1.8f);
        Assert.Equal(1, reaper.stock);
    }
}

/// <summary>P5 Path of Shadows and the Shade; P6 the Interface window. Both need the local player's HUD.</summary>
public class ShadeAndInterfaceSkillTests
{
    /// <summary>
    /// Rank Iron is set through the test console command. Pressing 1 on the Shade selector then
    /// starts a ritual that costs FamiliarBond.Price(Iron) and draws the ring named Ritual0. After
    /// 20.6 s the Shade is summoned and the ring is hidden, and a Manifest request brings
    /// Capacity(Iron) Shades, which roam. Holding the utility key while aimed at a Shade lands
    /// Gartatia 1 to 2 m from it and spends the stock. A host teleport request 0.2 s later is
    /// refused with the waypoint notice, and one 5 s after that is accepted.
    /// </summary>
    [Fact]
    public void Job_P5_ShadeSelectorSummonsThenPathOfShadowsLandsBesideTheAimedShade()
    {
        var body = Skills.Start();
        RoR2.Console.instance.SubmitCmd((NetworkUser)null, "gartatia_test_rank Iron");
        var p = GartatiaHost.Player(body);
        // using var disposes the HUD at the end of the test even when an assertion fails.
        using var screen = new Screen(body);
        uint money = body.master.money;
        StandInHost.PressKey(KeyCode.Alpha1); GartatiaHost.Frames(2); StandInHost.ReleaseKey(KeyCode.Alpha1); GartatiaHost.Frames(3);
        Assert.Equal(FamiliarMode.Ritual, p.Shade.Bond.Mode);
        Assert.Equal(money - FamiliarBond.Price(Rank.Iron), body.master.money);
        var ring = Object.FindObjectsOfType<LineRenderer>().Single(l => l.name == "Ritual0" && l.enabled && l.gameObject.activeInHierarchy);
        // The ring's first point sits 2.4 m along x from the ritual origin and 0.07 m above it.
        Assert.Equal(p.Shade.RitualOrigin + new Vector3(2.4f, 0.07f, 0f), ring.GetPosition(0));
        GartatiaHost.Seconds(20.6f);
        Assert.Equal("Shade summoned", p.Notice);
        Assert.False(ring.enabled && ring.gameObject.activeInHierarchy);
        GartatiaHost.Runtime.RequestFamiliar(body.master, FamiliarKind.Shade, FamiliarCommand.Manifest);
        GartatiaHost.Seconds(1.2f);
        Assert.Equal(FamiliarBond.Capacity(Rank.Iron), p.Shade.Actors.Count);
        var shade = p.Shade.Actors[0].GetBody();
        var spawned = shade.footPosition;
        GartatiaHost.Seconds(2f);
        Assert.NotEqual(spawned, shade.footPosition);
        // The Shade keeps roaming, so the player keeps the aim on it while the key is held.
        body.inputBank.skill3.PushState(true);
        for (int i = 0; i < 3; i++) { body.inputBank.aimDirection = shade.corePosition - body.inputBank.aimOrigin; GartatiaHost.Frames(1); }
        body.inputBank.skill3.PushState(false);
        Assert.Equal("Path of Shadows", p.Notice);
        Assert.InRange((body.footPosition - shade.footPosition).magnitude, 1f, 2f);
        Assert.Equal(0, body.skillLocator.utility.stock);
        foreach (var (wait, notice) in new[] { (0.2f, "Path of Shadows: select a clear, living Shade waypoint"), (5f, "Path of Shadows") })
        {
            GartatiaHost.Seconds(wait);
            body.inputBank.aimDirection = shade.corePosition - body.inputBank.aimOrigin;
            // The request names the Shade by its master's network id.
            GartatiaHost.Runtime.RequestTeleport(body.master, shade.master.netId.Value);
            Assert.Equal(notice, p.Notice);
        }
        Assert.Empty(StandInHost.Exceptions);
    }

    /// <summary>
    /// A ritual 5 s in has already taken gold. Moving the body 2 m through its motor breaks the
    /// ritual within five frames, sets the bond back to Unsummoned and returns the full price.
    /// </summary>
    [Fact]
    public void ShadeRitualIsCancelledAndRefundedWhenGartatiaWalksAway()
    {
        var body = Skills.ShadeRun(out var p);
        uint money = body.master.money;
        GartatiaHost.Runtime.RequestFamiliar(body.master, FamiliarKind.Shade, FamiliarCommand.Summon);
        GartatiaHost.Seconds(5f);
        Assert.True(body.master.money < money);
        body.characterMotor.Motor.SetPosition(body.transform.position + new Vector3(2f, 0f, 0f));
        GartatiaHost.Frames(5);
        Assert.Equal("Shade ritual interrupted; gold returned", p.Notice);
        Assert.Equal(FamiliarMode.Unsummoned, p.Shade.Bond.Mode);
        Assert.Equal(money, body.master.money);
    }

    /// <summary>
    /// With no Shade aimed at, the utility press is refunded and the body stays put. A host request
    /// naming an id with no Shade behind it is refused with the waypoint notice, and the body still
    /// does not move.
    /// </summary>
    [Fact]
    public void PathOfShadowsRefundsWithoutAnAimedShadeAndTheHostRefusesALostOne()
    {
        var body = Skills.ShadeRun(out var p);
        var at = body.footPosition;
        body.inputBank.skill3.PushState(true); GartatiaHost.Frames(3); body.inputBank.skill3.PushState(false); GartatiaHost.Frames(2);
        Assert.Equal(1, body.skillLocator.utility.stock);
        Assert.Equal(at, body.footPosition);
        GartatiaHost.Runtime.RequestTeleport(body.master, 12345);
        Assert.Equal("Path of Shadows: select a clear, living Shade waypoint", p.Notice);
        Assert.Equal(at, body.footPosition);
    }

    /// <summary>
    /// Half health survives a Withdraw and a second Manifest, compared to two decimal places.
    /// Killing the Shade empties the actor list and leaves the bond Exhausted, and Manifest is then
    /// refused until a new ritual is held at the current Dark rank.
    /// </summary>
    [Fact]
    public void AWithdrawnShadeKeepsItsHealthAndADeadOneCostsItsVessel()
    {
        var body = Skills.ShadeRun(out var p);
        Skills.Command(body, FamiliarCommand.Summon);
        // 20.2 s is enough for the ritual to finish before Manifest is asked for.
        GartatiaHost.Seconds(20.2f);
        Skills.Command(body, FamiliarCommand.Manifest);
        GartatiaHost.Seconds(1.2f);
        var health = p.Shade.Actors.Single().GetBody().healthComponent;
        // Health is set directly to half so the ratio can be compared after the Shade comes back.
        health.health = health.fullHealth / 2f;
        Skills.Command(body, FamiliarCommand.Withdraw);
        Assert.Empty(p.Shade.Actors);
        Skills.Command(body, FamiliarCommand.Manifest);
        GartatiaHost.Seconds(1.2f);
        var shade = p.Shade.Actors.Single().GetBody();
        Assert.Equal(0.5f, shade.healthComponent.health / shade.healthComponent.fullHealth, 2);
        shade.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, position = shade.corePosition });
        GartatiaHost.Seconds(2f);
        Assert.Empty(p.Shade.Actors);
        Assert.Equal(FamiliarMode.Exhausted, p.Shade.Bond.Mode);
        Skills.Command(body, FamiliarCommand.Manifest);
        Assert.Equal("Shade needs a ritual at your current Dark rank", p.Notice);
    }

    /// <summary>
    /// Opens the window with the special key and checks the rank line "Shadow\nUnranked". In the
    /// Party tab it then selects the guest's entry, which reads Available. The action button, found
    /// by the name "Pin quest", adds the guest's id to the host view's Invitations and the entry
    /// reads Invited; a second click withdraws the invitation. Closing hides the window again.
    /// </summary>
    [Fact]
    public void Job_P6_SpecialKeyOpensTheInterfaceWindowWhosePartyButtonInvitesAndCancels()
    {
        var body = Skills.Start();
        using var screen = new Screen(body);
        var guest = screen.Guest(new Vector3(3f, 0f, 0f));
        var window = screen.Window;
        Skills.Open(body);
        Assert.True(window.gameObject.activeInHierarchy);
        Assert.Contains("Shadow\nUnranked", Skills.Texts(window));
        Skills.Click(window, "Party"); Skills.Click(window, "Entry Member0");
        Assert.Contains(Skills.Texts(window), t => t == "Guest   ·   Available");
        Skills.Click(window, "Pin quest");
        Assert.Contains(guest.netId.Value, GartatiaHost.Runtime.Views[body.master.netId.Value].Invitations);
        Assert.Contains(Skills.Texts(window), t => t == "Guest   ·   Invited");
        Skills.Click(window, "Pin quest");
        Assert.DoesNotContain(guest.netId.Value, GartatiaHost.Runtime.Views[body.master.netId.Value].Invitations);
        Skills.Close(body);
        Assert.False(window.gameObject.activeInHierarchy);
    }

    /// <summary>
    /// Pins the first Notice Board mission and, after closing, looks for the mission's first line
    /// on the HUD. Then, with the amulet worn and 3 ward stacks earned, the first Collection
    /// medallion's action moves all 3 protection stacks to the ally standing 2 m away and leaves
    /// Gartatia with none.
    /// </summary>
    [Fact]
    public void InterfaceWindowPinsAQuestToTheHudAndGivesTheBlessingToANearbyAlly()
    {
        var body = Skills.Start();
        using var screen = new Screen(body);
        var ally = screen.Guest(new Vector3(2f, 0f, 0f)).GetBody();
        var p = GartatiaHost.Player(body);
        p.Gear.Amulet = true;
        GuardianWard.For(body).Earn(3);
        var window = screen.Window;
        Skills.Open(body);
        Skills.Click(window, "Notice Board"); Skills.Click(window, "Entry Mission0"); Skills.Click(window, "Pin quest");
        Skills.Close(body);
        Assert.False(window.gameObject.activeInHierarchy);
        var quest = GartatiaHost.Runtime.Views[body.master.netId.Value].Missions[0];
        // window.parent is searched because the closed window's own texts are inactive and Texts
        // skips inactive texts.
        Assert.Contains(Skills.Texts(window.parent), t => t.StartsWith(quest.Split('\n')[0]));
        Skills.Open(body);
        Skills.Click(window, "Collection"); Skills.Click(window, "Entry Medallion0"); Skills.Click(window, "Pin quest");
        Assert.Equal(3, GuardianWard.For(ally).Protection.Stacks);
        Assert.Equal(0, GuardianWard.For(body).Protection.Stacks);
    }
}

/// <summary>The local player's HUD as the game makes it, with its Interface window, and any guest players; all gone on Dispose.</summary>
file sealed class Screen : System.IDisposable
{
    readonly RoR2.UI.HUD hud;
    /// <summary>
    /// Clients added by Guest, kept so Dispose can disconnect them.
    /// </summary>
    readonly List<UnityEngine.Networking.NetworkClient> guests = new();
    /// <summary>
    /// The Interface window under the HUD; it is inactive until opened.
    /// </summary>
    internal readonly Transform Window;
    internal Screen(CharacterBody body)
    {
        // The HUD is made for the body's own local user.
        hud = RoR2.UI.HUD.StandInCreate(body.master.playerCharacterMasterController.networkUser.localUser);
        // Five frames let the HUD build its children, the Interface window among them.
        GartatiaHost.Frames(5);
        // true includes inactive children, as the closed window is; Single fails the test if the
        // window is missing or appears twice.
        Window = hud.GetComponentsInChildren<Transform>(true).Single(t => t.name == "GartatiaInterface");
    }
    /// <summary>Another player, joined from a remote client, standing in a Commando body.</summary>
    internal CharacterMaster Guest(Vector3 at)
    {
        // Each guest gets its own client connection, and the master spawned for it is returned.
        var client = UnityEngine.Networking.NetworkServer.StandInAddClient(); guests.Add(client);
        return NetworkUser.StandInCreate("Guest", null, client.connection).StandInSpawnPlayer(BodyCatalog.FindBodyPrefab("CommandoBody"), at);
    }
    public void Dispose()
    {
        // Destroys the camera rig and event system the HUD uses, along with the HUD itself, so the
        // next test builds its own.
        Object.DestroyImmediate(hud.cameraRigController.gameObject); Object.DestroyImmediate(hud.eventSystemProvider.eventSystem.gameObject); Object.DestroyImmediate(hud.gameObject);
        foreach (var c in guests) UnityEngine.Networking.NetworkServer.StandInDisconnect(c);
    }
}

/// <summary>
/// Shared helpers; each pairs an action with the frames it needs to take effect.
/// </summary>
file static class Skills
{
    /// <summary>A fresh run; exceptions left by earlier tests are dropped so each test sees only its own.</summary>
    internal static CharacterBody Start() { var body = GartatiaHost.StartRun(); StandInHost.Exceptions.Clear(); return body; }
    /// <summary>
    /// The skill machines are found by custom name: "Weapon" runs the swings and the Reaper, and
    /// "Body" runs the plunge states.
    /// </summary>
    internal static EntityStateMachine Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
    internal static EntityStateMachine Locomotion(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body");
    /// <summary>
    /// Matching the next state as well makes a crossfade into the named state count as playing.
    /// </summary>
    internal static bool Playing(Animator animator, int layer, string state) =>
        animator.GetCurrentAnimatorStateInfo(layer).IsName(state) || animator.GetNextAnimatorStateInfo(layer).IsName(state);
    /// <summary>
    /// Two frames let the awakened ability reach the body before it is used.
    /// </summary>
    internal static void AwakenReaper(CharacterBody body) { GartatiaHost.Player(body).Progress.Awaken(AbilityId.HandOfTheReaper); GartatiaHost.Frames(2); }
    /// <summary>
    /// Awakens Shade and Path of Shadows and gives 5000 gold so that rituals can be paid for.
    /// </summary>
    internal static CharacterBody ShadeRun(out GartatiaProgressionRuntime.PlayerState p)
    {
        var body = Skills.Start();
        p = GartatiaHost.Player(body);
        p.Progress.Awaken(AbilityId.Shade); p.Progress.Awaken(AbilityId.PathOfShadows);
        body.master.GiveMoney(5000, true);
        GartatiaHost.Frames(2);
        return body;
    }
    /// <summary>A familiar command as the Shade selector sends it; requests closer than 0.15 s apart are dropped, so time passes first.</summary>
    internal static void Command(CharacterBody body, FamiliarCommand command) { GartatiaHost.Seconds(0.2f); GartatiaHost.Runtime.RequestFamiliar(body.master, FamiliarKind.Shade, command); }
    /// <summary>
    /// Presses a Rewired action for the local user, creating its Rewired player if it has none, and
    /// holds it for two frames before releasing it for two more.
    /// </summary>
    static void Button(CharacterBody body, int action) { var user = body.master.playerCharacterMasterController.networkUser.localUser; var input = user.inputPlayer ??= new Rewired.Player(user.id); input.StandInPress(action); GartatiaHost.Frames(2); input.StandInRelease(action); GartatiaHost.Frames(2); }
    internal static void Open(CharacterBody body) => Button(body, 10);
    internal static void Close(CharacterBody body) => Button(body, 15);
    internal static void Click(Transform window, string name)
    {
        // A target matches by its own name or its parent's, since a named entry can hold the
        // clickable part as a child; First takes the earliest match in hierarchy order.
        var target = window.GetComponentsInChildren<GartatiaInterfaceTarget>().First(t => t.name == name || t.transform.parent.name == name);
        // A left click is sent straight to the target's handler, with no event system behind the
        // event.
        target.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
        GartatiaHost.Frames(2);
    }
    /// <summary>
    /// Only active texts are returned, so hidden tabs and a closed window contribute nothing.
    /// </summary>
    internal static string[] Texts(Transform root) => root.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();
    /// <summary>A press of the secondary key aimed at a point, released at once (a tap, well under the 0.3 s hold).</summary>
    internal static void Tap(CharacterBody body, Vector3 at) { body.inputBank.aimDirection = at - body.inputBank.aimOrigin; body.inputBank.skill2.PushState(true); GartatiaHost.Frames(2); body.inputBank.skill2.PushState(false); GartatiaHost.Frames(3); }
}
