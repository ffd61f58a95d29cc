/*
 * World tests for contracts. Each test starts a run on a flat ground grid, forces one contract
 * onto a player's board, and then drives real damage, shrine purchases and interact-key presses.
 * It checks the completion notice, the reward paid and the beacons left behind. Stage, Offer, Hit,
 * Interact and Paid are the shared steps. The hud and shrine fields hold objects created during a
 * test so that Dispose can destroy them, together with the scene info, before the next test.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using Sysavan.Gartatia.Core;
using Sysavan.Gartatia.Integration;
using TMPro;
using UnityEngine;
using Xunit;

namespace Sysavan.Gartatia.Tests;

public class ContractWorldTests : System.IDisposable
{
    /// <summary>Later tests run on a stage without a ground graph, as before.</summary>
    public void Dispose() { if (SceneInfo.instance) Object.DestroyImmediate(SceneInfo.instance.gameObject); if (hud) Object.DestroyImmediate(hud.gameObject); if (shrine) Object.DestroyImmediate(shrine); }
    /// <summary>
    /// Created lazily, either by Interact or by the beacon test, and reused within that test. xUnit
    /// builds a new class instance per test, so the field never carries over to another test.
    /// </summary>
    HUD hud;
    GameObject shrine;

    [Fact]
    public void Job_P15_PlainContractCompletesFromGameEventsAndPaysItsReward()
    {
        var (body, p) = Stage(ranked: false);
        // A fresh board already holds at least one real contract before Offer replaces it.
        Assert.Contains(p.Board.Slots, m => m != null && m.DefinitionId > 0);
        var mission = Offer(p, 26);
        var enemy = GartatiaHost.SpawnEnemy("BeetleMaster", body.corePosition + Vector3.forward * 3);
        // The money is read before the kill, so Paid can require that the gold reward was added on
        // top of it.
        uint money = body.master.money;
        // The beetle lands a heavy blow, then Gartatia kills it: "The Last Laugh".
        Hit(body, enemy, body.healthComponent.fullHealth * .3f);
        GartatiaHost.Frames(2);
        // The beetle's blow alone does not finish the contract; it also needs the kill on the next
        // lines.
        Assert.False(mission.Progress >= 1);
        Hit(enemy, body, 100000);
        GartatiaHost.Frames(3);
        // A completed contract posts a notice of the form "name: reward label".
        Assert.Equal("The Last Laugh: " + mission.Reward.Label, p.Notice);
        Assert.DoesNotContain(mission, p.Board.Slots);
        Paid(body, mission.Reward, money);
        Assert.Empty(StandInHost.Exceptions);
    }

    [Fact]
    public void Job_P15_EncounterContractIsAcceptedAtItsBeaconAndWon()
    {
        var (body, p) = Stage(ranked: true);
        var enemy = GartatiaHost.SpawnEnemy("BeetleMaster", new Vector3(40, 0, 40));
        var mission = Offer(p, 81);
        var beacon = Assert.Single(p.Contracts.Beacons);
        Assert.Equal("Start: The Cursed Bounty [E]", beacon.Label);
        // The HUD has to exist and draw for half a second before the beacon's world label and
        // mission list appear.
        hud ??= HUD.StandInCreate(LocalUserManager.GetFirstLocalUser());
        GartatiaHost.Seconds(.5f);
        // Only the label text up to the opening bracket is compared, so the key shown inside the
        // brackets is not checked.
        Assert.Contains(Object.FindObjectsOfType<TextMeshPro>(), t => t.gameObject.activeInHierarchy && t.text.StartsWith("Start: The Cursed Bounty ["));
        // Mission views are keyed by the master's network id value.
        Assert.Contains(GartatiaHost.Runtime.Views[body.master.netId.Value].Missions, t => t.StartsWith("The Cursed Bounty: "));
        // The interact key away from the beacon does nothing; next to it, the contract starts.
        Interact();
        Assert.Equal("Start: The Cursed Bounty [E]", beacon.Label);
        // Standing 1 m above the beacon puts the body at it; two frames then let the runtime
        // notice the body is there before the key is pressed.
        body.characterMotor.Motor.SetPosition(beacon.Position + Vector3.up);
        GartatiaHost.Frames(2);
        Interact();
        // Once started, the label drops the "Start:" prefix and the key hint.
        Assert.Equal("The Cursed Bounty", beacon.Label);
        Assert.Equal(ContractEvents.Actor(enemy), beacon.Target);
        // The marked enemy carries a ContractActor component while the encounter runs.
        Assert.NotNull(enemy.GetComponent<ContractActor>());
        uint money = body.master.money;
        Hit(enemy, body, 100000);
        GartatiaHost.Frames(3);
        Assert.Equal("The Cursed Bounty: " + mission.Reward.Label, p.Notice);
        Paid(body, mission.Reward, money);
        // After the win, no beacon for this mission remains.
        Assert.DoesNotContain(p.Contracts.Beacons, b => b.Mission == (uint)mission.Id);
        // "The Sealed Blade" finds no elite nearby, so it spawns its target and makes it elite; the target stays elite.
        mission = Offer(p, 87);
        body.characterMotor.Motor.SetPosition(p.Contracts.Beacons.Single(b => b.Mission == (uint)mission.Id).Position + Vector3.up);
        GartatiaHost.Seconds(.5f);
        Interact();
        GartatiaHost.Seconds(1);
        // The target is found by matching actor ids. Single throws unless exactly one body is the
        // beacon's target.
        var target = CharacterBody.readOnlyInstancesList.Single(b => ContractEvents.Actor(b) == p.Contracts.Beacons.Single(x => x.Mission == (uint)mission.Id).Target);
        Assert.True(target.isElite);
        Hit(target, body, 100000);
        GartatiaHost.Frames(3);
        Assert.Equal("The Sealed Blade: " + mission.Reward.Label, p.Notice);
    }

    /// <summary>"Shrine Champion": the seal refuses its skill, and beating a bought Combat shrine under it wins.</summary>
    [Fact]
    public void SealedContractWinsWhenACombatShrineIsBeatenUnderTheSeal()
    {
        var (body, p) = Stage(ranked: true);
        // A bare combat shrine bought with money, spawned on the server so the game treats it as
        // part of the world.
        shrine = new GameObject("ShrineCombat");
        shrine.transform.position = new Vector3(3, 0, 0);
        var purchase = shrine.AddComponent<PurchaseInteraction>();
        purchase.costType = CostTypeIndex.Money; purchase.cost = 25;
        shrine.AddComponent<ShrineCombatBehavior>();
        UnityEngine.Networking.NetworkServer.Spawn(shrine);
        // More than one 3 s refresh runs with the shrine in place before the contract is offered.
        GartatiaHost.Seconds(3.2f);
        var mission = Offer(p, 50);
        var beacon = Assert.Single(p.Contracts.Beacons);
        body.characterMotor.Motor.SetPosition(beacon.Position + Vector3.up);
        GartatiaHost.Frames(2);
        Interact();
        // The sealed ability is found from the beacon label "Sealed: <name>". Single fails unless
        // exactly one ability name matches.
        var sealedSkill = AbilityCatalog.All.Single(a => beacon.Label == "Sealed: " + a.Name).Id;
        Assert.True(p.Contracts.Blocks(sealedSkill));
        // The purchase is triggered directly with the player's Interactor, without walking to the
        // shrine.
        purchase.OnInteractionBegin(body.GetComponent<Interactor>());
        GartatiaHost.Frames(3);
        Assert.Equal("Shrine Champion: " + mission.Reward.Label, p.Notice);
        // Winning lifts the seal, so the ability is no longer blocked.
        Assert.False(p.Contracts.Blocks(sealedSkill));
    }

    /// <summary>A contract the board holds stays there after the next 3 s refresh only while the world allows it.</summary>
    [Theory]
    [InlineData(2, false, false)]   // Iron contract, unranked
    [InlineData(2, true, true)]
    [InlineData(20, false, false)]  // needs the glide of Cloak of Night
    [InlineData(20, true, true)]
    public void ContractsStayOfferedOnlyWithTheirCapabilitiesAndRank(int id, bool ranked, bool kept)
    {
        // Stage waits 4 s, so the 3.2 s wait after Offer covers at least one more refresh, which
        // either keeps or drops the contract.
        var (_, p) = Stage(ranked);
        Offer(p, id);
        GartatiaHost.Seconds(3.2f);
        Assert.Equal(kept, p.Board.Slots.Any(m => m?.DefinitionId == id));
    }

    /// <summary>Elite contracts ("No Mercy") count elites only, not bosses that are no elite.</summary>
    [Theory]
    [InlineData("BeetleQueenMaster", false, false)]
    [InlineData("BeetleMaster", true, true)]
    public void EliteContractsCountElitesOnly(string master, bool elite, bool completes)
    {
        var (body, p) = Stage(ranked: true);
        var mission = Offer(p, 24);
        var enemy = GartatiaHost.SpawnEnemy(master, body.corePosition + Vector3.forward * 4);
        // The red affix buff is enough to make the beetle count as elite. The Beetle Queen case
        // stays a non-elite boss and must not complete the contract.
        if (elite) enemy.AddBuff(RoR2Content.Buffs.AffixRed);
        Hit(enemy, body, 1000000);
        GartatiaHost.Frames(3);
        // A contract that completes leaves the board, so completion is read as the mission being
        // gone from the slots.
        Assert.Equal(completes, !p.Board.Slots.Contains(mission));
    }

    [Theory]
    [InlineData(MissionRewardKind.Gold)]
    [InlineData(MissionRewardKind.Item)]
    [InlineData(MissionRewardKind.TemporaryItem)]
    public void RewardsArePaidAndLentItemsAreTakenBackAfter180Seconds(MissionRewardKind kind)
    {
        var (body, p) = Stage(ranked: false);
        var reward = new MissionReward(kind);
        uint money = body.master.money;
        // The reward is granted directly, skipping any contract, and is paid at once.
        p.Contracts.Grant(p, reward);
        Paid(body, reward, money);
        // At 178 s the reward is still held. Three seconds later, past the 180 s lending time, a
        // lent item is gone.
        GartatiaHost.Seconds(178);
        Paid(body, reward, money);
        GartatiaHost.Seconds(3);
        var item = (ItemIndex)reward.ItemKey;
        // For Gold, a negative ItemKey makes both sides 0. An Item keeps its one permanent copy. A
        // TemporaryItem ends with neither permanent nor channeled copies.
        Assert.Equal(kind == MissionRewardKind.Item ? 1 : 0, reward.ItemKey < 0 ? 0 : body.inventory.GetItemCountPermanent(item));
        Assert.Equal(0, reward.ItemKey < 0 ? 0 : body.inventory.GetItemCountChanneled(item));
    }

    [Fact]
    public void EncounterFailsAndLeavesTheBoardWhenItsMarkedEnemyDiesUnreached()
    {
        var (body, p) = Stage(ranked: false);
        var enemy = GartatiaHost.SpawnEnemy("BeetleMaster", new Vector3(40, 0, 40));
        var mission = Offer(p, 37);
        Assert.Equal("Locate marked enemy", Assert.Single(p.Contracts.Beacons).Label);
        // The damage has no attacker, so the marked enemy dies before the player ever reaches it.
        enemy.healthComponent.TakeDamage(new DamageInfo { damage = 100000, position = enemy.corePosition });
        GartatiaHost.Frames(3);
        Assert.DoesNotContain(mission, p.Board.Slots);
        // The 3 s refresh may fill the freed slot with new contracts and beacons of their own.
        Assert.DoesNotContain(p.Contracts.Beacons, b => b.Mission == (uint)mission.Id);
        // A null notice is read as empty, and in either case no win notice may have been posted.
        Assert.DoesNotContain("The Hunt Begins", p.Notice ?? "");
    }

    /// <summary>The Shade's own hits count as the Shade's share of a kill ("Two Against One").</summary>
    [Fact]
    public void ShadeHitsCountAsTheShadesContribution()
    {
        var (body, p) = Stage(ranked: true);
        // The Shade is summoned and waited out for 21 s before Manifest gives it a body that can
        // deal hits.
        GartatiaHost.Runtime.RequestFamiliar(body.master, FamiliarKind.Shade, FamiliarCommand.Summon);
        GartatiaHost.Seconds(21);
        GartatiaHost.Runtime.RequestFamiliar(body.master, FamiliarKind.Shade, FamiliarCommand.Manifest);
        GartatiaHost.Seconds(2);
        var shade = p.Shade.Actors.First().GetBody();
        var enemy = GartatiaHost.SpawnEnemy("BeetleMaster", body.corePosition + Vector3.forward * 3);
        var mission = Offer(p, 72);
        // The Shade chips in 10 damage first, and Gartatia lands the kill.
        Hit(enemy, shade, 10);
        Hit(enemy, body, 100000);
        GartatiaHost.Frames(3);
        Assert.Equal("Two Against One: " + mission.Reward.Label, p.Notice);
    }

    /// <summary>A hit through barrier reaches the contracts as the health and barrier it took, the barrier counted once.</summary>
    [Fact]
    public void DamageThroughBarrierReachesTheContractsCountedOnce()
    {
        var (body, _) = Stage(ranked: false);
        var enemy = GartatiaHost.SpawnEnemy("BeetleMaster", body.corePosition + Vector3.forward * 3);
        // Twenty points of barrier make the 30-damage hit take from both barrier and health.
        enemy.healthComponent.AddBarrier(20);
        float before = enemy.healthComponent.health + enemy.healthComponent.barrier;
        var harmony = new HarmonyLib.Harmony("gartatia.tests.damage");
        // Harmony installs Reported as a prefix on ContractRuntime.Damage and binds its parameter
        // by name, so it receives Damage's total argument before the body runs.
        harmony.Patch(HarmonyLib.AccessTools.Method(typeof(ContractRuntime), nameof(ContractRuntime.Damage)), new HarmonyLib.HarmonyMethod(typeof(ContractWorldTests), nameof(Reported)));
        try { Hit(enemy, body, 30); }
        finally { harmony.UnpatchAll(harmony.Id); }
        // The reported total must equal the combined health and barrier actually lost, to two
        // decimals. A barrier counted twice would report more than that loss.
        Assert.Equal(before - enemy.healthComponent.health - enemy.healthComponent.barrier, reported, 2);
    }
    /// <summary>
    /// Static because a Harmony prefix has to be static; it is written by Reported and read after
    /// the hit.
    /// </summary>
    static float reported;
    static void Reported(float total) => reported = total;

    /// <summary>A fresh run on a stage with a walkable ground graph; ranked gives every power (the plug-in's own preview command).</summary>
    static (CharacterBody, GartatiaProgressionRuntime.PlayerState) Stage(bool ranked)
    {
        var body = GartatiaHost.StartRun();
        var graph = ScriptableObject.CreateInstance<RoR2.Navigation.NodeGraph>();
        // A 15 × 15 grid spaced 8 m apart, from −56 to 56 on x and z. Node [7,7] sits at the
        // origin, and each node links to its neighbours at x−1 and z−1.
        var nodes = new RoR2.Navigation.NodeGraph.NodeIndex[15, 15];
        for (int x = 0; x < 15; x++) for (int z = 0; z < 15; z++)
        {
            nodes[x, z] = graph.AddNode(new Vector3((x - 7) * 8, 0, (z - 7) * 8));
            if (x > 0) graph.AddLink(nodes[x - 1, z], nodes[x, z]);
            if (z > 0) graph.AddLink(nodes[x, z - 1], nodes[x, z]);
        }
        // An existing SceneInfo is reused, and Dispose destroys it afterwards.
        if (!SceneInfo.instance) new GameObject("SceneInfo").AddComponent<SceneInfo>();
        SceneInfo.instance.groundNodes = graph;
        // The rank command is sent with no user and applies to the run's Gartatia.
        if (ranked) RoR2.Console.instance.SubmitCmd((NetworkUser)null, "gartatia_test_rank Gold");
        // Four seconds covers the first 3 s board refresh before any test offers a contract.
        GartatiaHost.Seconds(4);
        return (body, GartatiaHost.Player(body));
    }

    /// <summary>The board offers one contract (as a refresh finding only it would); the runtime picks it up next frame.</summary>
    static Mission Offer(GartatiaProgressionRuntime.PlayerState p, int id)
    {
        // The board is replaced with this single contract, and two frames pass so the runtime
        // registers it and any beacon.
        p.Board.SetContracts(new[] { id });
        GartatiaHost.Frames(2);
        // Single throws if the contract did not land in exactly one slot.
        return p.Board.Slots.Single(m => m?.DefinitionId == id);
    }

    static void Hit(CharacterBody victim, CharacterBody attacker, float damage) =>
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage, position = victim.corePosition, procCoefficient = 1 });

    /// <summary>The interact key, on the local player's HUD.</summary>
    void Interact()
    {
        var user = LocalUserManager.GetFirstLocalUser();
        // A HUD is created here only if none exists yet; the half second lets it finish setting up
        // before input is read.
        if (!hud) { hud = HUD.StandInCreate(user); GartatiaHost.Seconds(.5f); }
        // A Rewired player is created for the user if none is assigned yet, so the press can be
        // simulated.
        var input = user.inputPlayer ??= new Rewired.Player(user.id);
        // The press is held for two frames and followed by one frame after release, so both edges
        // are processed.
        input.StandInPress(5); GartatiaHost.Frames(2); input.StandInRelease(5); GartatiaHost.Frames(1);
    }

    static void Paid(CharacterBody body, MissionReward reward, uint moneyBefore)
    {
        Assert.True(reward.Prepared);
        // The check is >=, because other money may arrive alongside the reward; a zero gold reward
        // fails it.
        if (reward.Kind == MissionRewardKind.Gold) Assert.True(body.master.money >= moneyBefore + reward.Gold && reward.Gold > 0);
        else if (reward.Kind == MissionRewardKind.TemporaryItem) Assert.Equal(2, body.inventory.GetItemCountChanneled((ItemIndex)reward.ItemKey));
        else Assert.Equal(1, body.inventory.GetItemCountPermanent((ItemIndex)reward.ItemKey));
    }
}
