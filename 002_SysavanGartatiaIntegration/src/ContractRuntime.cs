/*
 * Turns one player's gameplay events (damage, kills, heals, purchases, combo swings and per-frame
 * movement) into ContractSignal values and feeds them to a trial for each active mission on that
 * player's board. When a trial changes, the board is updated and any rewards it returns are
 * granted as gold, a permanent item, or two temporary items leased for 180 seconds. Tick is the
 * per-frame driver: it retries pending rewards, resets state on stage change or body loss, counts
 * down leases, runs ObserveFrame, and records travel distance and combat seconds. ObserveFrame
 * rebuilds the eligible contract list every 3 seconds and calls Synchronize each frame so the
 * trials keep matching the board slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace Sysavan.Gartatia.Integration;

internal sealed class ContractRuntime
{
    /// <summary>
    /// Keyed by Mission.Id. Synchronize fills it with one entry per board mission whose
    /// DefinitionId is positive and whose RequiredStage is 0.
    /// </summary>
    readonly Dictionary<ulong, ActiveTrial> trials = [];
    /// <summary>
    /// Refers to the trials entry for definition 44, if there is one. Every path that removes that
    /// entry from trials also sets this to null, so Purchased and Healed never use a disposed
    /// trial.
    /// </summary>
    ActiveTrial sacredGround;
    /// <summary>
    /// Groups a mission with its progress tracker, its optional encounter world and its optional
    /// shrine watch. Dispose releases only the world and the shrine watch. The Mission and Trial
    /// objects stay as they are.
    /// </summary>
    private sealed class ActiveTrial : IDisposable
    {
        internal Mission Mission;
        internal ContractTrial Trial;
        internal ContractEncounter World;
        internal SacredGroundWatch Shrine;

        /// <summary>
        /// Setting each field to null after disposing it means a second Dispose call does nothing.
        /// The shrine watch is released before the world.
        /// </summary>
        public void Dispose()
        {
            Shrine?.Dispose();
            Shrine = null;
            World?.Dispose();
            World = null;
        }
    }
    /// <summary>
    /// Per-victim records keyed by ContractEvents.Actor(victim). ObserveFrame drops a record once
    /// its target is no longer live. BodyLost and a stage change clear all of them.
    /// </summary>
    readonly Dictionary<ulong, TargetHistory> history = [];
    /// <summary>
    /// SwordOnly starts true and can only be ANDed to false. MeleeLanded starts false and can only
    /// be ORed to true. DroneAssists holds the ids of registered drone masters that hit this
    /// target. Killed later emits one DroneAssist kill for each of them.
    /// </summary>
    private sealed class TargetHistory
    {
        internal CharacterBody Target;
        internal readonly HashSet<ulong> Contributors = [];
        internal bool MeleeLanded, SwordOnly = true;
        internal ContractFlags Familiar;
        internal string LastSource = "";
        internal float LastHeal, Started;
        internal readonly HashSet<ulong> DroneAssists = [];
    }
    /// <summary>
    /// Ids of purchased interactables in the "Mountain" category. MountainFinished sends a
    /// successful Encounter signal for each one.
    /// </summary>
    readonly HashSet<ulong> mountains = [];
    /// <summary>
    /// Maps shrine and void cradle ids to their purchase time. Observe only checks whether a key is
    /// present, and gives Encounter signals on those targets to the owner.
    /// </summary>
    readonly Dictionary<ulong, float> shrineOwners = [];
    /// <summary>
    /// Drone masters by id. They are registered when the owner emits a Drone signal, and Damage and
    /// Killed check them to record drone assists.
    /// </summary>
    readonly Dictionary<ulong, CharacterMaster> drones = [];
    /// <summary>
    /// Bodies whose death has already been processed, so a second Killed call for the same body
    /// does nothing. ObserveFrame removes bodies that are live again.
    /// </summary>
    readonly HashSet<CharacterBody> completedDeaths = [];
    /// <summary>
    /// Definition id mapped to the time until which it stays off the board. Unavailable sets it to
    /// the current time plus 60 seconds.
    /// </summary>
    readonly Dictionary<int, float> unavailableUntil = [];
    /// <summary>
    /// Starts at negative infinity, so the "combat within the last 5 seconds" test in ObserveFrame
    /// fails until the first real exchange of damage.
    /// </summary>
    float lastCombatAt = float.NegativeInfinity;
    /// <summary>
    /// Swing index read from the current TakaMeleeState, or -1 before any swing. Steps 0 to 3 form
    /// the tracked chain. Steps 4 and above are ignored by BeginCombo's order check and by
    /// EndCombo.
    /// </summary>
    int comboStep = -1;
    bool comboGood = true;
    /// <summary>
    /// Rebuilt at the end of every ObserveFrame from the beacons of each encounter world.
    /// </summary>
    internal readonly List<ContractBeacon> Beacons = [];
    /// <summary>
    /// The eligible ids from the last RefreshContracts. Unavailable narrows this set instead of
    /// recomputing it.
    /// </summary>
    readonly HashSet<int> lastEligible = [];
    /// <summary>
    /// Holds each reward once it has been paid, so the same reward is never paid twice.
    /// </summary>
    readonly HashSet<MissionReward> granted = [];
    /// <summary>
    /// Rewards that could not be paid yet. Tick retries every one of them at the start of each
    /// tick.
    /// </summary>
    readonly HashSet<MissionReward> pendingItems = [];
    readonly List<Lease> leases = [];
    /// <summary>
    /// A temporary item grant. Count is the number the inventory actually gained, at most 2. Tick
    /// lowers Remaining only while the body is live and the run stopwatch is running, so paused or
    /// dead time does not use up the 180 seconds.
    /// </summary>
    private sealed class Lease
    {
        internal Inventory Inventory;
        internal ItemIndex Item;
        internal int Count;
        internal float Remaining = 180f;
    }
    /// <summary>
    /// Starts at -1, so the first Tick always sees a stage change but skips ReleaseSceneTrials,
    /// because there is no earlier stage to clean up.
    /// </summary>
    int stage = -1;

    /// <summary>
    /// Central entry point for signals. The signal is dropped unless this runs on the server, the
    /// player has a master, CreditOwner equals the owner's id and the owner's body is live. Emit
    /// and Healed set CreditOwner themselves so their signals pass this check. The checked signal
    /// is then offered to every active trial, and the board is updated only for trials that
    /// changed.
    /// </summary>
    internal void Observe(GartatiaProgressionRuntime.PlayerState p, ContractSignal incoming)
    {
        var signal = incoming.Copy();
        if (!NetworkServer.active || !p.Master || signal.CreditOwner != ContractEvents.Owner(p) || !ContractEvents.Live(p.Master.GetBody())) return;
        // The Owner flag is always recomputed from Actor, so a caller cannot set or clear it.
        if (signal.Actor != ContractEvents.Owner(p)) signal.Flags &= ~ContractFlags.Owner;
        else signal.Flags |= ContractFlags.Owner;
        // For a Drone signal, Target holds the drone master's id. The master is looked up among
        // all live masters and kept so that its later hits count as assists.
        if (signal.Kind == ContractSignalKind.Drone && signal.Actor == ContractEvents.Owner(p))
        {
            var drone = CharacterMaster.readOnlyInstancesList.FirstOrDefault(m => ContractEvents.Id(m) == signal.Target);
            if (drone) drones[signal.Target] = drone;
        }
        // Records when the owner was last healed. History copies this into LastHeal at first
        // contact, and Killed compares against it to set NoHealing.
        if (signal.Kind == ContractSignalKind.Heal && signal.Target == ContractEvents.Owner(p)) observedHeal = UnityEngine.Time.time;
        // An Encounter on a shrine or void cradle this player bought is credited to the owner,
        // whoever the actor was.
        if (signal.Kind == ContractSignalKind.Encounter && shrineOwners.ContainsKey(signal.Target))
        {
            signal.Actor = ContractEvents.Owner(p);
            signal.Flags |= ContractFlags.Owner;
        }
        // Loops over a snapshot of the trials so that the dictionary can change during the loop
        // without breaking enumeration.
        foreach (var active in trials.Values.ToArray())
        {
            // DroneAssist kills are offered only to the trial for definition 55. Every other trial
            // skips them.
            if (signal.Category == "DroneAssist" && active.Mission.DefinitionId != 55) continue;
            // The encounter world sees every signal before it decides whether the trial may count
            // it.
            active.World?.Observe(signal);
            if (active.World?.Allows(signal) == false) continue;
            var before = active.Trial.Status;
            var changed = active.Trial.Observe(signal);
            // A completed trial has no further use for its shrine watch, so the watch is released
            // as soon as the trial completes.
            if (active.Trial.Complete && active.Shrine != null) { active.Shrine.Dispose(); active.Shrine = null; }
            // The board is only touched when Observe reported a change, when the trial is
            // complete, or when its status text moved.
            if (!changed && !active.Trial.Complete && before == active.Trial.Status) continue;

            // Once the trial is complete, a fresh id from ContractEvents.Next() is passed to the
            // board. While it is still in progress, 0 is passed. Each reward the board yields is
            // paid, shown as the player's notice and logged.
            foreach (var reward in p.Board.UpdateChallenge(active.Mission.Id, active.Trial.Progress,
                active.Trial.Goal, active.Trial.Complete,
                active.Trial.Status,
                active.Trial.Complete ? ContractEvents.Next() : 0UL))
            {
                Grant(p, reward);
                p.Notice = active.Mission.Title + ": " + reward.Label;
                GartatiaPlugin.Log("Contract " + active.Mission.DefinitionId + " completed by master " + p.Master.netId + "; " + reward.Label);
            }
        }
    }

    /// <summary>
    /// Tick state. lastBody is the body seen on the last tick, distance holds the unreported
    /// fraction of travelled units, and combat holds the partial second spent near hostiles.
    /// </summary>
    CharacterBody lastBody;
    float distance, combat;
    /// <summary>
    /// ReleaseAll increments this. Grant compares it before and after giving items, so a release
    /// that happens during a grant is not followed by a lease that outlives it.
    /// </summary>
    uint leaseGeneration;

    /// <summary>
    /// Reads the swing index from the melee state's "index" field and gives the swing a new attack
    /// id. Step 0 starts a new chain. Any step below 4 that is not the expected next step breaks
    /// the chain. Example: swings 0, 1, 3 give expectedCombo 2 at step 3, so comboGood becomes
    /// false.
    /// </summary>
    internal void BeginCombo(TakaMeleeState state)
    {
        comboState = state;
        comboStep = ContractEvents.Read<byte>(state, "index");
        attack = ContractEvents.Next();
        comboContact = false;
        if (comboStep == 0) { comboGood = true; expectedCombo = 0; }
        if (comboStep != expectedCombo && comboStep < 4) comboGood = false;
    }

    /// <summary>
    /// Ignores a state other than the one from the last BeginCombo, and steps 4 and above. The
    /// chain stays good only if this swing connected, because Damage sets comboContact on a natural
    /// sword hit. If all of 0, 1, 2 and 3 connect, one Successful Combo signal is sent after step
    /// 3. If step 1 misses, a flagless Combo signal is sent after steps 1, 2 and 3.
    /// </summary>
    internal void EndCombo(GartatiaProgressionRuntime.PlayerState p, TakaMeleeState state)
    {
        if (!ReferenceEquals(state, comboState) || comboStep >= 4) return;
        comboGood &= comboContact;
        expectedCombo = comboStep + 1;
        if (!comboGood || comboStep == 3)
        {
            ContractEvents.Owned(p, new ContractSignal
            {
                Kind = ContractSignalKind.Combo,
                Flags = comboGood && comboStep == 3 ? ContractFlags.Successful : 0
            });
        }
    }

    /// <summary>
    /// Every target is flagged Enemy, and elite targets are flagged Elite as well.
    /// </summary>
    ContractFlags TargetFlags(CharacterBody b)
    {
        return ContractFlags.Enemy | (b.isElite ? ContractFlags.Elite : 0);
    }

    /// <summary>
    /// Targets are keyed by actor id. LastHeal takes the owner's last heal time at first contact;
    /// Killed compares against it to decide NoHealing.
    /// </summary>
    TargetHistory History(CharacterBody victim)
    {
        var id = ContractEvents.Actor(victim);
        // Later calls return the stored record as it is, so Target, Started and LastHeal keep
        // their values from first contact.
        if (!history.TryGetValue(id, out var item))
            history[id] = item = new()
            {
                Target = victim, Started = UnityEngine.Time.time, LastHeal = observedHeal
            };
        return item;
    }

    /// <summary>
    /// Sorts a damage event by how it relates to the owner and emits Damage signals. There are five
    /// cases: the owner was hit; a hostile hit one of the owner's teammates; a familiar attack with
    /// its own id; an ally's hit; or the owner's own hit. Only ally and owner hits update the
    /// victim's history. Only owner hits are checked as natural sword hits.
    /// </summary>
    internal void Damage(GartatiaProgressionRuntime.PlayerState p, CharacterBody source, CharacterBody victim, DamageInfo damage, ContractSignal template, float lost, float barrier, float total)
    {
        var owner = p.Master.GetBody();
        if (!ContractEvents.Live(owner) || !source) return;
        var hostile = GartatiaProgressionRuntime.Hostile(owner, victim);
        var ownerSource = source == owner;
        var ally = source.teamComponent && owner.teamComponent && source.teamComponent.teamIndex == owner.teamComponent.teamIndex;
        // lastCombatAt moves only for positive damage between the owner and a hostile, in either
        // direction. Damage done by teammates does not count.
        if (total > 0 && (ownerSource && hostile || victim == owner && GartatiaProgressionRuntime.Hostile(source, owner))) lastCombatAt = UnityEngine.Time.time;
        var signal = new ContractSignal
        {
            Kind = ContractSignalKind.Damage, Actor = template.Actor, Target = template.Target, Value = total,
            Value2 = template.Value2, Source = template.Source, Flags = template.Flags,
            Attack = template.Attack, Position = template.Position,
            Health = owner.healthComponent.health / Mathf.Max(1f, owner.healthComponent.fullHealth)
        };
        if (victim == owner)
        {
            // When the owner is the victim, Value is replaced by the fraction of full health lost.
            // Example: losing 30 of 120 gives 0.25.
            signal.Value = lost / Mathf.Max(1f, owner.healthComponent.fullHealth);
            if (source.isElite) signal.Flags |= ContractFlags.Elite;
            Emit(p, signal);
            return;
        }
        // For a non-hostile victim, only the case of a hostile hitting a member of the owner's
        // team is reported, with the Ally flag. Every other non-hostile hit is dropped.
        if (!hostile)
        {
            if (GartatiaProgressionRuntime.Hostile(source, owner) && victim.teamComponent && victim.teamComponent.teamIndex == owner.teamComponent.teamIndex)
            {
                signal.Flags |= ContractFlags.Ally;
                Emit(p, signal);
            }
            return;
        }
        // A hit on a hostile counts only if the owner dealt it or the source is on the owner's
        // team. Hits from anyone else are dropped.
        if (!ownerSource && !ally) return;
        // A Shade, Colin or Gordon hit that carries an attack id is emitted with that id as its
        // actor. It skips the history record and the sword checks.
        if (template.Attack != 0 && (template.Flags & (ContractFlags.Shade | ContractFlags.Colin | ContractFlags.Gordon)) != 0)
        {
            signal.Actor = template.Attack; signal.Flags |= TargetFlags(victim); Emit(p, signal); return;
        }
        // The owner's Dark hits also emit the contribution signals returned by ContractProvenance
        // for this damage, before the main signal is sent.
        if (ownerSource && signal.Source == "Dark")
            foreach (var projected in ContractProvenance.Contributions(source, victim.healthComponent, total)) Emit(p, projected);
        signal.Flags |= TargetFlags(victim) | (ownerSource ? ContractFlags.Owner : ContractFlags.Ally) | (p.Shade.Contains(source) ? ContractFlags.Shade : 0);
        var record = History(victim);
        if (source.master && drones.ContainsKey(ContractEvents.Id(source.master)))
            record.DroneAssists.Add(ContractEvents.Id(source.master));
        if (source.master && source.master.playerCharacterMasterController)
            signal.Flags |= ContractFlags.Player;
        // Contributors records the template's actor id. Familiar collects any familiar flags seen
        // on hits against this target.
        record.Contributors.Add(signal.Actor);
        record.Familiar |= signal.Flags & (ContractFlags.Shade | ContractFlags.Colin | ContractFlags.Gordon);
        // Any hit not dealt by the owner rules out a sword-only kill of this target.
        if (!ownerSource) { record.SwordOnly = false; Emit(p, signal); return; }
        var weapon = EntityStateMachine.FindByCustomName(owner.gameObject, "Weapon");
        var body = EntityStateMachine.FindByCustomName(owner.gameObject, "Body");
        // A natural hit has an empty or "Sword" source, its inflictor is the owner's own
        // GameObject, it has a proc coefficient, it is not an affliction, and the owner's Weapon
        // machine is in TakaMeleeState or the Body machine is in DoomPlungeLandState.
        var natural = (string.IsNullOrEmpty(signal.Source) || signal.Source == "Sword")
            && damage.inflictor == owner.gameObject && damage.procCoefficient > 0 && !signal.Has(ContractFlags.Affliction)
            && (weapon && weapon.state is TakaMeleeState || body && body.state is DoomPlungeLandState);
        record.MeleeLanded |= natural || signal.Source == "SwordOnHit";
        // The target stays SwordOnly only while every owner hit is natural, an affliction, Dark,
        // SwordOnHit, or item damage. Any other kind of owner hit sets it to false for good.
        record.SwordOnly &= natural || signal.Has(ContractFlags.Affliction) || signal.Source == "Dark" || signal.Source == "SwordOnHit"
            || ContractEvents.ItemDamage(damage) != "";
        // A natural hit is stamped with the current swing's attack id and marks the swing as
        // connected for EndCombo. If the chain is at step 3, the hit also gets the Finisher flag.
        if (natural)
        {
            signal.Flags |= ContractFlags.Sword;
            if (comboStep == 3) signal.Flags |= ContractFlags.Finisher;
            comboContact = true;
            signal.Attack = attack;
            signal.Source = "Sword";
        }
        record.LastSource = signal.Source;
        if (owner.characterMotor && !owner.characterMotor.isGrounded) signal.Flags |= ContractFlags.Airborne;
        // Height is the fall distance tracked by ObserveFrame, not the owner's absolute height.
        signal.Height = fallen;
        signal.Count = AfflictionCount(p, victim);
        // Value2 measures the target's full health in owner damage units. Example: 1200 health
        // against 12 damage gives 100. The divisor is at least 1.
        signal.Value2 = victim.healthComponent.fullHealth / Mathf.Max(1f, owner.damage);
        Emit(p, signal);
        // A natural hit is sent twice, first as Damage and then as SwordHit, with the same flags.
        // Emit gives each send its own id.
        if (natural)
        {
            signal.Kind = ContractSignalKind.SwordHit;
            Emit(p, signal);
        }
    }

    /// <summary>
    /// Gives each signal a new id, the current time and the owner's id as CreditOwner, then passes
    /// it to the player's Contracts.Observe.
    /// </summary>
    private static void Emit(GartatiaProgressionRuntime.PlayerState p, ContractSignal e)
    {
        e.Id = ContractEvents.Next();
        e.Time = UnityEngine.Time.time;
        e.CreditOwner = ContractEvents.Owner(p);
        p.Contracts.Observe(p, e);
    }

    /// <summary>
    /// Turns a kill of a hostile into a final Damage signal and a Kill signal. It also sends one
    /// DroneAssist kill for each registered drone that hit the victim. The kill is processed only
    /// if the owner or a teammate landed it, and it is processed once per body.
    /// </summary>
    internal void Killed(GartatiaProgressionRuntime.PlayerState p, DamageReport report)
    {
        var owner = p.Master.GetBody();
        var victim = report.victimBody;
        var attacker = report.attackerBody;
        if (!ContractEvents.Live(owner) || !victim || !attacker || !GartatiaProgressionRuntime.Hostile(owner, victim)) return;
        var victimId = ContractEvents.Actor(victim);
        // The body is marked as processed before the team check, so a kill by a third party also
        // blocks any later processing of that body.
        if (!completedDeaths.Add(victim)) return;
        // If nothing recorded this victim before, a record is created now with LastHeal equal to
        // the current observedHeal, so such a kill always gets NoHealing.
        var record = History(victim);
        var ownerKill = attacker == owner;
        var ally = attacker.teamComponent && attacker.teamComponent.teamIndex == owner.teamComponent.teamIndex;
        if (!ownerKill && !ally) return;
        if (ownerKill && report.damageDealt > 0) lastCombatAt = UnityEngine.Time.time;
        var weapon = EntityStateMachine.FindByCustomName(attacker.gameObject, "Weapon");
        var body = EntityStateMachine.FindByCustomName(attacker.gameObject, "Body");
        var damage = report.damageInfo;
        // A kill counts as damage over time if it has a dot index or the DoT damage type bit is
        // set. Such a kill can never be natural.
        var dot = damage.dotIndex != DotController.DotIndex.None || (damage.damageType.damageType & DamageType.DoT) != 0;
        // Unlike Damage, the source is taken from ContractEvents.Origin, and the attacker's own
        // state machines are checked.
        var natural = (string.IsNullOrEmpty(ContractEvents.Origin) || ContractEvents.Origin == "Sword")
            && damage.procCoefficient > 0 && !dot && damage.inflictor == attacker.gameObject
            && (weapon && weapon.state is TakaMeleeState || body && body.state is DoomPlungeLandState);
        var flags = TargetFlags(victim) | (ownerKill ? ContractFlags.Owner : ContractFlags.Ally)
            | (natural ? ContractFlags.Sword : 0) | (dot ? ContractFlags.Affliction : 0);
        if (attacker.master && attacker.master.playerCharacterMasterController)
            flags |= ContractFlags.Player;
        if (natural && comboStep == 3) flags |= ContractFlags.Finisher;
        var swordOnHit = ContractEvents.Origin == "SwordOnHit";
        // A sword-only kill needs the owner as killer and a victim record that is still SwordOnly.
        // The lethal hit must also be natural, SwordOnHit, or a DoT or item hit on a target that a
        // melee strike already reached.
        if (ownerKill && record.SwordOnly
            && (natural || swordOnHit || record.MeleeLanded && (dot || ContractEvents.ItemDamage(damage) != "")))
            flags |= ContractFlags.SwordOnly;
        // NoHealing means no owner heal was seen since first contact with this target. Equal times
        // still count as no heal.
        if (observedHeal <= record.LastHeal) flags |= ContractFlags.NoHealing;
        if (owner.characterMotor && !owner.characterMotor.isGrounded) flags |= ContractFlags.Airborne;
        var cloakedKill = GartatiaCloakGlide.Observed(owner);
        if (cloakedKill) flags |= ContractFlags.Glide;
        // NearbyAlly is set when another living player is within 15 units of the owner.
        if (PlayerCharacterMasterController.instances.Any(pc => pc && pc.master && pc.master != p.Master
            && ContractEvents.Live(pc.master.GetBody()) && Vector3.Distance(pc.master.GetBody().corePosition, owner.corePosition) < 15)) flags |= ContractFlags.NearbyAlly;
        var victimAI = victim.master ? victim.master.GetComponent<RoR2.CharacterAI.BaseAI>() : null;
        var enemy = victimAI ? victimAI.currentEnemy?.gameObject : null;
        var target = enemy ? enemy.GetComponent<CharacterBody>() : null;
        // TargetingAlly is set when the victim's AI was targeting a member of the owner's team
        // other than the owner.
        if (target && target != owner && target.teamComponent && target.teamComponent.teamIndex == owner.teamComponent.teamIndex)
            flags |= ContractFlags.TargetingAlly;
        // When a familiar family is recorded as the source, its flags replace the Owner flag on
        // both signals that follow.
        if (ContractEvents.SourceFamily != ContractFlags.None)
        {
            flags &= ~ContractFlags.Owner;
            flags |= ContractEvents.SourceFamily;
        }
        var lethalSource = ContractEvents.ItemDamage(damage);
        // The lethal source is chosen in this order: the item damage name, then a non-null Origin,
        // then "Sword" for a natural kill, then the last source recorded on the target. An empty
        // but non-null Origin still wins over the last two.
        if (lethalSource == "") lethalSource = ContractEvents.Origin ?? (natural ? "Sword" : record.LastSource);
        if (lethalSource == "Dark")
            foreach (var projected in ContractProvenance.Contributions(attacker, victim.healthComponent, Mathf.Max(0, report.damageDealt)))
                Emit(p, projected);
        // The lethal hit is emitted as a Damage signal first, with SourceActor as its actor when
        // that is set.
        Emit(p, new ContractSignal
        {
            Kind = ContractSignalKind.Damage, Actor = ContractEvents.SourceActor != 0
                ? ContractEvents.SourceActor : ContractEvents.Actor(attacker),
            Target = victimId, Value = Mathf.Max(0, report.damageDealt), Flags = flags,
            Source = lethalSource, Count = AfflictionCount(p, victim)
        });
        if (attacker.master && drones.ContainsKey(ContractEvents.Id(attacker.master)))
            record.DroneAssists.Add(ContractEvents.Id(attacker.master));
        // Encounter worlds may rewrite flags and lethalSource by reference. This happens after the
        // Damage signal, so only the Kill signal carries their changes.
        foreach (var active in trials.Values) active.World?.BeforeKill(victim, ref flags, ref lethalSource);
        // The Kill signal's Height is the glide height above ground when the kill was made while
        // gliding, and otherwise the current fall distance.
        Emit(p, new ContractSignal
        {
            Kind = ContractSignalKind.Kill, Actor = ContractEvents.Actor(attacker), Target = victimId,
            Flags = flags, Source = lethalSource, Category = Ranged(victim) ? "Ranged" : "Melee",
            Health = owner.healthComponent.health / Mathf.Max(1f, owner.healthComponent.fullHealth),
            Height = cloakedKill ? GartatiaCloakGlide.HeightAboveGround(owner) : fallen
        });
        // Every drone that hit the victim produces one owner-credited Kill, with the drone's id in
        // Attack and Category "DroneAssist".
        foreach (var droneId in record.DroneAssists)
            Emit(p, new ContractSignal { Kind = ContractSignalKind.Kill, Actor = ContractEvents.Owner(p),
                Target = victimId, Attack = droneId, Category = "DroneAssist",
                Flags = ContractFlags.Enemy | ContractFlags.Owner });
    }

    /// <summary>
    /// Reports a purchase as an Interact signal, and as an extra Printed signal when a printer took
    /// items. It also records mountain shrines and owned shrines, and binds the sacred ground
    /// watch. The encounter worlds are told about the purchase last.
    /// </summary>
    internal void Purchased(GartatiaProgressionRuntime.PlayerState p, CostTypeDef.PayCostContext c, CostTypeDef.PayCostResults result)
    {
        var purchase = c.purchaseInteraction;
        var category = StagePurchases.Category(purchase);
        // When definition 44 is on the board, a "Woods" purchase first synchronizes the trials.
        // This makes sure sacredGround exists before the binding check below.
        if (category == "Woods" && p.Board.Slots.Any(m => m?.DefinitionId == 44)) Synchronize(p);
        var id = ContractEvents.Id(purchase.gameObject);
        var flags = ContractFlags.Successful
            | (purchase.costType == CostTypeIndex.Money ? ContractFlags.PaidGold : 0);
        if (category == "Mountain") mountains.Add(id);
        if (purchase.isShrine || category == "VoidCradle") shrineOwners[id] = UnityEngine.Time.time;
        ContractEvents.Owned(p, new ContractSignal
        {
            Kind = ContractSignalKind.Interact, Target = id, Category = category,
            Source = purchase.isShrine ? "Shrine" : "Purchase", Value = c.cost,
            Flags = flags
        });
        // The shrine watch is attached only when this purchase is the target bound to the
        // unfinished sacred ground trial. Any earlier watch is released first.
        if (category == "Woods" && sacredGround != null && !sacredGround.Trial.Complete && sacredGround.Trial.BoundTarget == id)
        {
            var healing = purchase.GetComponent<ShrineHealingBehavior>();
            if (healing)
            {
                sacredGround.Shrine?.Dispose();
                sacredGround.Shrine = new SacredGroundWatch(healing, id);
            }
        }
        if (category == "Printer" && c.costTypeDef != null
            && result != null && result.itemStacksTaken.Count > 0)
        {
            // The source is "Scrap" when any item stack taken is an item whose internal name
            // starts with "Scrap". Otherwise it is "Item".
            var scrap = result.itemStacksTaken.Select(t => ItemCatalog.GetItemDef(t.itemIndex))
                .Any(item => item && item.name?.StartsWith("Scrap", StringComparison.Ordinal) == true);
            ContractEvents.Owned(p, new ContractSignal
            {
                Kind = ContractSignalKind.Printed, Target = id,
                Category = c.costTypeDef.itemTier.ToString(),
                Source = scrap ? "Scrap" : "Item", Flags = flags
            });
        }
        foreach (var active in trials.Values) active.World?.Purchased(purchase, category);
    }

    /// <summary>
    /// Sends a Heal signal straight to Observe, filling in the id, time and CreditOwner by hand.
    /// While the sacred ground watch is the heal's source and its mission is still on the board,
    /// the heal is credited to the shrine's actor with source "Woods".
    /// </summary>
    internal void Healed(GartatiaProgressionRuntime.PlayerState owner, float fraction)
    {
        var actor = ContractEvents.Owner(owner);
        var shrine = sacredGround?.Shrine;
        bool activeShrine = shrine != null && shrine.IsSource
            && owner.Board.Slots.Contains(sacredGround.Mission);
        var source = activeShrine ? shrine.Actor : ContractEvents.SourceActor;
        Observe(owner, new ContractSignal { Id = ContractEvents.Next(), Time = UnityEngine.Time.time,
            CreditOwner = actor, Kind = ContractSignalKind.Heal,
            Actor = source == 0 ? actor : source,
            Target = actor, Value = fraction,
            Source = activeShrine ? "Woods" : ContractEvents.Origin ?? "" });
    }

    /// <summary>
    /// A body counts as ranged when its master has any AI skill driver with an assigned slot and a
    /// maximum distance above 20. A body without a master never counts as ranged.
    /// </summary>
    internal static bool Ranged(CharacterBody b)
    {
        return b.master && b.master.GetComponents<RoR2.CharacterAI.AISkillDriver>()
            .Any(d => d.maxDistance > 20 && d.skillSlot != SkillSlot.None);
    }
    /// <summary>
    /// Counts affliction kinds on the target, not stacks. The maximum is 11: necrotic, leech,
    /// bleeding, four sin values and four doom values. Necrotic and leech count only when they
    /// belong to the owner. Bleeding counts whoever applied it.
    /// </summary>
    internal static int AfflictionCount(GartatiaProgressionRuntime.PlayerState p, CharacterBody target)
    {
        var count = 0;
        var b = target;
        var owner = p.Master.GetBody();
        if (!b || !owner) return 0;
        if ((b.healthComponent.GetComponent<NecroticAffliction>()?.OwnedStacks(owner) ?? 0) > 0) count++;
        if (b.healthComponent.GetComponent<LeechToxinEffect>()?.OwnedBy(owner) == true) count++;
        if (b.HasBuff(RoR2.RoR2Content.Buffs.Bleeding)) count++;
        var sin = b.healthComponent.GetComponent<SinVictimEffects>()?.Find(p);
        if (sin != null)
        {
            if (sin.Sin > 0) count++;
            if (sin.Wages > 0) count++;
            if (sin.Penance > 0) count++;
            if (sin.Legacy > 0) count++;
        }
        var doom = b.healthComponent.GetComponent<DoomVictimEffects>()?.Find(p);
        if (doom != null)
        {
            if (doom.Vulnerable > 0) count++;
            if (doom.Spirit > 0) count++;
            if (doom.Blood > 0) count++;
            if (doom.Flesh > 0) count++;
        }
        return count;
    }

    /// <summary>
    /// scanAt is the next contract refresh time. observedHeal is when the owner was last healed.
    /// peakY is the highest point since leaving the ground, and fallen is the largest drop from it.
    /// scanClock accumulates time for the quarter-second affliction scan.
    /// </summary>
    private float scanAt, observedHeal, peakY, fallen, scanClock;
    int expectedCombo;
    bool comboContact;
    TakaMeleeState comboState;
    ulong attack;
    Vector3 lastPosition;
    bool positioned;
    /// <summary>
    /// Familiar modes from the previous frame, used to spot the move from Ritual to Internal.
    /// </summary>
    FamiliarMode previousShadeMode, previousGordonMode, previousColinMode;
    /// <summary>
    /// The owner's position on the previous Tick, used to measure travel.
    /// </summary>
    Vector3 previous;

    /// <summary>
    /// Per-frame signal source. It refreshes contracts every 3 seconds and synchronizes the trials
    /// each frame. It then emits movement, teleporter, per-target, affliction, reaper, shade and
    /// ritual signals, ticks the encounter worlds and rebuilds Beacons.
    /// </summary>
    internal void ObserveFrame(GartatiaProgressionRuntime.PlayerState p, float dt)
    {
        var owner = p.Master.GetBody();
        if (!ContractEvents.Live(owner)) return;
        if (UnityEngine.Time.time >= scanAt)
        {
            scanAt = UnityEngine.Time.time + 3f;
            ContractProvenance.Prune();
            RefreshContracts(p);
        }
        Synchronize(p);

        var position = owner.corePosition;
        var grounded = owner.characterMotor && owner.characterMotor.isGrounded;
        // The first frame after positioned is reset measures 0, so a respawn or stage change does
        // not count as travel.
        var measuredDistance = positioned ? Vector3.Distance(lastPosition, position) : 0;
        lastPosition = position;
        positioned = true;
        if (!grounded)
        {
            // Example: jumping from the ground at y 0 to y 10 and falling to y 4 gives fallen 6.
            // Landing resets both values.
            peakY = Mathf.Max(peakY, position.y);
            fallen = Mathf.Max(fallen, peakY - position.y);
        }
        else { peakY = position.y; fallen = 0; }
        var travel = new ContractSignal {
            Kind = ContractSignalKind.FrameTick, Delta = dt,
            Flags = (grounded ? 0 : ContractFlags.Airborne) | (owner.isSprinting ? ContractFlags.Sprinting : 0),
            Health = owner.healthComponent.health / Mathf.Max(1f, owner.healthComponent.fullHealth),
            Count = ContractEvents.Nearby(owner, 15), Distance = measuredDistance > Mathf.Max(2f, owner.moveSpeed * dt * 1.5f) ? 0 : measuredDistance,
            Value = p.Master.money, Height = fallen, Position = ContractEvents.Point(position)
        };
        ContractEvents.Owned(p, travel);
        // A Visit signal is sent every frame the owner stands within 8 units of an idle
        // teleporter.
        if (TeleporterInteraction.instance && TeleporterInteraction.instance.isIdle
            && Vector3.Distance(position, TeleporterInteraction.instance.transform.position) < 8f)
            ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Visit,
                Category = "TeleporterIdle" });
        // Emits a distance signal for each remembered target and drops the records of targets that
        // are no longer live.
        foreach (var state in history.ToArray())
        {
            if (!ContractEvents.Live(state.Value.Target)) { history.Remove(state.Key); continue; }
            var memory = state.Value;
            ContractEvents.Owned(p, new ContractSignal {
                Kind = ContractSignalKind.FrameTick, Target = ContractEvents.Actor(memory.Target),
                Category = Ranged(memory.Target) ? "Ranged" : "", Distance = Vector3.Distance(position, memory.Target.corePosition),
                Health = travel.Health
            });
        }
        scanClock += dt;
        // Every 0.25 seconds, each live hostile carrying afflictions gets an Afflictions signal.
        // Its source is "DoomGrowth" when the doom on it grew within the last 12 seconds. Ranged
        // hostiles also get a distance signal. The SimultaneousTargets count is sent even when it
        // is 0.
        if (scanClock >= 0.25f)
        {
            scanClock = 0;
            var afflicted = 0;
            foreach (var target in CharacterBody.readOnlyInstancesList
                .Where(t => ContractEvents.Live(t) && GartatiaProgressionRuntime.Hostile(owner, t)).ToArray())
            {
                var count = AfflictionCount(p, target);
                if (count > 0) afflicted++;
                var doom = target.healthComponent.GetComponent<DoomVictimEffects>()?.Find(p);
                if (count > 0)
                    ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Afflictions,
                        Target = ContractEvents.Actor(target), Count = count,
                        Value = count, Value2 = target.healthComponent.fullHealth / Mathf.Max(1f, owner.damage),
                        Source = doom != null && UnityEngine.Time.time - doom.LastGrowthTime < 12 ? "DoomGrowth" : "" });
                if (Ranged(target))
                    ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.FrameTick,
                        Target = ContractEvents.Actor(target), Category = "Ranged", Distance = Vector3.Distance(position, target.corePosition), Health = travel.Health });
            }
            ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Afflictions,
                Category = "SimultaneousTargets", Count = afflicted });
        }
        // Bodies that are live again are forgotten, so a later death of the same body can be
        // processed.
        completedDeaths.RemoveWhere(b => ContractEvents.Live(b));
        // Counts the bodies whose gather force is holding the owner, but only while a definition
        // 74 trial is running.
        if (trials.Values.Any(t => t.Mission.DefinitionId == 74 && !t.Trial.Complete))
        {
            var held = 0;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && body.GetComponent<ReaperGatherForce>()?.IsHolding(owner) == true) held++;
            ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.FrameTick,
                Category = "ReaperBind", Count = held, Delta = dt, Health = travel.Health });
        }
        // While the shade is manifested, Count is the number of nearby bodies only if combat
        // happened within the last 5 seconds, and 0 otherwise. Value is the number of live shade
        // actors.
        if (p.Shade.Bond.Mode == FamiliarMode.Manifested)
            ContractEvents.Owned(p, new ContractSignal {
                Kind = ContractSignalKind.FrameTick, Flags = ContractFlags.Shade,
                Count = UnityEngine.Time.time - lastCombatAt <= 5 ? travel.Count : 0,
                Value = p.Shade.Actors.Count(a => a && ContractEvents.Live(a.GetBody())),
                Delta = dt, Health = travel.Health });
        // Ritual is signalled on the frame any familiar moves from Ritual to Internal. The previous
        // modes must be saved after this check.
        if ((previousColinMode == FamiliarMode.Ritual && p.Colin.Bond.Mode == FamiliarMode.Internal)
            || (previousShadeMode == FamiliarMode.Ritual && p.Shade.Bond.Mode == FamiliarMode.Internal)
            || (previousGordonMode == FamiliarMode.Ritual && p.Gordon.Bond.Mode == FamiliarMode.Internal))
            ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Ritual,
                Flags = ContractFlags.Successful, Count = travel.Count });
        previousColinMode = p.Colin.Bond.Mode;
        previousShadeMode = p.Shade.Bond.Mode;
        previousGordonMode = p.Gordon.Bond.Mode;
        // Loops over a snapshot of the trials. A world that stops being valid makes its mission
        // unavailable and replaces it on the board.
        foreach (var active in trials.Values.ToArray())
        {
            active.World?.Tick(dt);
            if (active.World != null && !active.World.Valid) Unavailable(p, active.Mission);
        }
        Beacons.Clear();
        foreach (var active in trials.Values)
            if (active.World != null) Beacons.AddRange(active.World.Beacons);
    }

    /// <summary>
    /// Makes trials match the board. Trials whose mission has left are disposed. New missions get a
    /// trial, a required amount and an encounter world. Encounter missions whose world could not be
    /// created are marked unavailable.
    /// </summary>
    void Synchronize(GartatiaProgressionRuntime.PlayerState p)
    {
        var missions = p.Board.Slots.Where(m => m != null && m.DefinitionId > 0 && m.RequiredStage == 0).ToArray();
        foreach (var key in trials.Keys.Where(k => !missions.Any(m => m.Id == k)).ToArray())
        {
            if (trials[key] == sacredGround) sacredGround = null;
            trials[key].Dispose(); trials.Remove(key);
        }
        foreach (var mission in missions)
        {
            if (trials.ContainsKey(mission.Id)) continue;
            var active = new ActiveTrial { Mission = mission, Trial = new ContractTrial(
                mission.DefinitionId, ContractEvents.Owner(p), mission.Variant, p.Board.StageNumber) };
            // Definition 51 needs a difficulty-scaled 300. Definition 52 needs the cheapest gold
            // chest still available, or a scaled 100 if there is none. Definition 67 needs eight
            // times the owner's damage. Every other definition needs 100.
            active.Trial.RequiredAmount = mission.DefinitionId == 51 ? Run.instance.GetDifficultyScaledCost(300)
                : mission.DefinitionId == 52 ? StagePurchases.Active()
                    .Where(x => x && x.available && x.GetComponent<ChestBehavior>() && x.costType == CostTypeIndex.Money)
                    .Select(x => x.cost).DefaultIfEmpty(Run.instance.GetDifficultyScaledCost(100)).Min()
                : mission.DefinitionId == 67 ? p.Master.GetBody().damage * 8 : 100;
            trials.Add(mission.Id, active);
            if (mission.DefinitionId == 44) sacredGround = active;
            active.World = ContractEncounter.Create(p, mission, active.Trial);
            if (Sysavan.Gartatia.Core.ContractCatalog.Get(mission.DefinitionId).Encounter
                || mission.DefinitionId == 47 || mission.DefinitionId == 77)
            {
                if (active.World == null) Unavailable(p, mission);
            }
        }
    }


    /// <summary>
    /// Keeps the definition off the board for 60 seconds. It re-sends the last eligible set without
    /// any blocked ids, in catalog order, and asks the board to replace the mission.
    /// </summary>
    void Unavailable(GartatiaProgressionRuntime.PlayerState p, Mission mission)
    {
        unavailableUntil[mission.DefinitionId] = UnityEngine.Time.time + 60f;
        p.Board.SetContracts(ContractCatalog.All.Select(d => d.Id)
            .Where(id => lastEligible.Contains(id)
                && (!unavailableUntil.TryGetValue(id, out var until) || until <= UnityEngine.Time.time)));
        p.Board.ReplaceChallenge(mission.Id);
    }

    /// <summary>
    /// Takes a snapshot of stage and player conditions, turns it into a list of eligible definition
    /// ids, and sends that list to the board before preparing rewards. Nothing happens while the
    /// owner's body is not live.
    /// </summary>
    void RefreshContracts(GartatiaProgressionRuntime.PlayerState p)
    {
        var b = p.Master.GetBody();
        if (!ContractEvents.Live(b)) return;
        var snapshot = p.Progress.Snapshot();
        var purchases = StagePurchases.Active().Where(x => x && x.available).ToArray();
        var categories = purchases.Select(StagePurchases.Category).ToArray();
        // enemies holds the live bodies hostile to the owner. It feeds EnemyCount, EliteCount and
        // DurableEnemies.
        var enemies = CharacterBody.readOnlyInstancesList.Where(t => ContractEvents.Live(t) && GartatiaProgressionRuntime.Hostile(b, t)).ToArray();
        var availability = new ContractAvailability {
            Capabilities = ContractEvents.Hooks | ContractCapability.Movement | ContractCapability.Encounters
                | ContractCapability.Navigation,
            SafeStage = SceneInfo.instance && SceneInfo.instance.groundNodes && !Run.instance.isRunStopwatchPaused,
            Grounded = b.characterMotor && b.characterMotor.isGrounded,
            Rank = p.Board.IsParty ? (Rank)Math.Min(7, Run.instance.stageClearCount - 1)
                : snapshot.Tier(Essence.Dark) ?? Rank.Unranked,
            PlayerCount = PlayerCharacterMasterController.instances.Count(pc => pc && pc.master && ContractEvents.Live(pc.master.GetBody())),
            EnemyCount = enemies.Length,
            EliteCount = enemies.Count(t => t.isElite),
            ChestCount = categories.Count(c => c == "Chest"),
            BarrelCount = UnityEngine.Object.FindObjectsOfType<BarrelInteraction>().Count(x => x && !ContractEvents.Read<bool>(x, "opened")),
            ContainerCategories = purchases.Where(x => x.GetComponent<ChestBehavior>()).Select(x => x.name).Distinct().Count(),
            InteractableCategories = categories.Distinct().Count(),
            HasEquipment = b.equipmentSlot && b.equipmentSlot.equipmentIndex != EquipmentIndex.None,
            HasPrinter = categories.Contains("Printer"),
            HasMultishopEffect = purchases.Where(x => StagePurchases.Category(x) == "Multishop").Any(x =>
            { var t = x.GetComponent<ShopTerminalBehavior>(); var pickup = t ? PickupCatalog.GetPickupDef(t.CurrentPickup().pickupIndex) : null; return pickup != null && pickup.itemIndex != ItemIndex.None && ContractEvents.SupportedItem(pickup.itemIndex); }),
            HasCleansingPool = categories.Contains("Offering"),
            HasVoidCradle = categories.Contains("VoidCradle"),
            TeleporterIdle = TeleporterInteraction.instance && TeleporterInteraction.instance.isIdle,
            ActiveEncounter = trials.Values.Any(t => t.World?.Valid == true),
            HasScrappableItem = b.inventory && b.inventory.itemAcquisitionOrder.Count > 0
                && categories.Contains("Scrapper"),
            DroneCount = categories.Count(c => c == "Drone")
        };
        // Only these five shrine categories are put in the Shrines list.
        foreach (var shrine in categories.Where(c => new[] { "Chance", "Combat", "Mountain", "Woods", "Blood" }.Contains(c)))
            availability.Shrines.Add(shrine);
        if (snapshot.Has(AbilityId.PathOfShadows)) availability.Capabilities |= ContractCapability.Teleport;
        if (!snapshot.Has(AbilityId.InexorableDoom)) availability.Capabilities &= ~ContractCapability.DoomGrowth;
        if (snapshot.Has(AbilityId.CloakOfNight)) availability.Capabilities |= ContractCapability.Glide;
        if (snapshot.Has(AbilityId.Shade) && OwnerShadeAvailable(p)) availability.Capabilities |= ContractCapability.Shade | ContractCapability.ShadeDamage;
        if (snapshot.Has(AbilityId.Hegemony) && SinEffects.Ready) availability.Capabilities |= ContractCapability.AllyDefense;
        if (snapshot.Has(AbilityId.Punition)) availability.Capabilities |= ContractCapability.Punition;
        if (snapshot.Has(AbilityId.Verdict)) availability.Capabilities |= ContractCapability.Verdict;
        if (snapshot.Has(AbilityId.LeechBite)) availability.Capabilities |= ContractCapability.Sacrifice;
        if (snapshot.Has(AbilityId.Gordon) && GordonContent.MasterPrefab && p.Gordon.Bond.Remaining > 0
            && p.Gordon.Bond.Usable(snapshot.Tier(Essence.Doom) ?? Rank.Unranked))
            availability.Capabilities |= ContractCapability.Gordon | ContractCapability.GordonShield;
        if (snapshot.Has(AbilityId.Colin) && ColinContent.Ready
            && p.Colin.Bond.Usable(snapshot.Tier(Essence.Blood) ?? Rank.Unranked))
            availability.Capabilities |= ContractCapability.Colin;
        availability.DurableEnemies = enemies.Count(t => t.healthComponent.fullHealth >= b.damage * 15f);
        // Afflictions start at 1 and grow by 2, 2 and 3 with the three abilities, for a maximum of
        // 8. Damage essences range from 1 to 4.
        availability.AvailableAfflictions = 1 + (snapshot.Has(AbilityId.LeechBite) ? 2 : 0)
            + (snapshot.Has(AbilityId.Punish) ? 2 : 0) + (snapshot.Has(AbilityId.BladeOfDoom) ? 3 : 0);
        availability.DamageEssences = 1 + (snapshot.Has(AbilityId.Haemorrhage) || snapshot.Has(AbilityId.FeastOfBlood) ? 1 : 0)
            + (snapshot.Has(AbilityId.Punish) ? 1 : 0)
            + (snapshot.Has(AbilityId.Punition) || snapshot.Has(AbilityId.Verdict) ? 1 : 0);
        availability.ActiveSkills = new[] { AbilityId.Punition, AbilityId.Verdict, AbilityId.Haemorrhage, AbilityId.Castigate }.Count(snapshot.Has);
        // Allied sources are live players plus live non-player masters on the owner's team.
        availability.AlliedSources = availability.PlayerCount
            + CharacterMaster.readOnlyInstancesList.Count(m => m && ContractEvents.Live(m.GetBody()) && m.GetBody().teamComponent
                && m.GetBody().teamComponent.teamIndex == b.teamComponent.teamIndex && !m.playerCharacterMasterController);
        if (!snapshot.Has(AbilityId.BloodHarvest) && !snapshot.Has(AbilityId.FeastOfBlood))
            availability.Capabilities &= ~ContractCapability.Blood;
        if ((ColinContent.Ready && Activatable(p.Colin.Bond, AbilityId.Colin, Essence.Blood))
            || Activatable(p.Shade.Bond, AbilityId.Shade, Essence.Dark)
            || Activatable(p.Gordon.Bond, AbilityId.Gordon, Essence.Doom))
            availability.Capabilities |= ContractCapability.Ritual;
        // A familiar can be activated by ritual when the ability is owned, the bond is not usable
        // at the current essence tier, and the player can pay that tier's price.
        bool Activatable(FamiliarBond bond, AbilityId ability, Essence essence) =>
            snapshot.Has(ability) && !bond.Usable(snapshot.Tier(essence) ?? Rank.Unranked)
                && p.Master.money >= FamiliarBond.Price(snapshot.Tier(essence) ?? Rank.Unranked);
        var eligible = ContractEligibility.Available(availability)
            .Where(id => !p.Board.IsParty || ContractAudience.For(id) == Audience.Shared)
            .Where(id => !unavailableUntil.TryGetValue(id, out var time) || time <= UnityEngine.Time.time)
            .ToList();
        // These party extras are added after the audience and unavailability filters, so neither
        // filter removes them.
        if (p.Board.IsParty && availability.SafeStage)
        {
            if (availability.Has(ContractCapability.Combat) && availability.EnemyCount > 0)
            { eligible.Add(1); eligible.Add(7); eligible.Add(61);
              if (availability.EliteCount > 0) eligible.Add(68); }
            if ((ContractEvents.Hooks & ContractCapability.Blood) != 0) eligible.Add(64);
        }
        if (!snapshot.Has(AbilityId.BloodHarvest)) eligible.Remove(65);
        if (!ContractContent.Mirror) eligible.Remove(89);
        if (!ContractEvents.WardPulsesAvailable) eligible.Remove(44);
        // A mission whose world is still valid, or whose shrine still exists, stays eligible, so
        // the board does not drop a trial that is in progress.
        foreach (var active in trials.Values)
            if ((active.World?.Valid == true || active.Shrine?.ShrineExists == true)
                && !eligible.Contains(active.Mission.DefinitionId)) eligible.Add(active.Mission.DefinitionId);
        lastEligible.Clear(); lastEligible.UnionWith(eligible);
        p.Board.SetContracts(eligible);
        this.Prepare(p);
    }

    /// <summary>
    /// Marks every recorded mountain shrine as finished with a successful Encounter.
    /// </summary>
    internal void MountainFinished(GartatiaProgressionRuntime.PlayerState p)
    {
        foreach (var id in mountains)
            ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Encounter, Target = id, Flags = ContractFlags.Successful });
    }
    internal void ParticipantDied(CharacterMaster master)
    {
        foreach (var active in trials.Values.ToArray()) active.World?.ParticipantDied(master);
    }
    internal void Teleported(GartatiaProgressionRuntime.PlayerState p, uint target)
    {
        ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Teleport,
            Target = target, Flags = ContractFlags.Successful });
    }
    internal void Grappled(GartatiaProgressionRuntime.PlayerState p, ulong target, bool success)
    {
        ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Grapple,
            Target = target, Flags = success ? ContractFlags.Successful : 0 });
    }
    internal void Harvested(GartatiaProgressionRuntime.PlayerState p, int count)
    {
        ContractEvents.Owned(p, new ContractSignal { Kind = ContractSignalKind.Interact,
            Source = "BloodHarvest", Count = count, Flags = ContractFlags.Successful });
    }
    static bool OwnerShadeAvailable(GartatiaProgressionRuntime.PlayerState p) => p.Shade.Bond.Remaining > 0
        && p.Shade.Bond.Usable(p.Progress.Snapshot().Tier(Essence.Dark) ?? Rank.Unranked);
    internal bool Blocks(AbilityId ability) => trials.Values.Any(t => t.World?.Blocks(ability) == true);
    /// <summary>
    /// Accepted only when the mission has a trial and its world accepts the master.
    /// </summary>
    internal bool Accept(CharacterMaster p, ulong mission)
    {
        return trials.TryGetValue(mission, out var active) && active.World?.Accept(p) == true;
    }

    /// <summary>
    /// Resets trial and per-stage tracking. Leases, combo state and the stage counter are left
    /// alone.
    /// </summary>
    void ClearTrials()
    {
        foreach (var active in trials.Values) active.Dispose();
        trials.Clear(); sacredGround = null; history.Clear(); shrineOwners.Clear(); mountains.Clear();
        completedDeaths.Clear(); drones.Clear(); unavailableUntil.Clear(); lastEligible.Clear();
        Beacons.Clear(); positioned = false; scanAt = 0; lastCombatAt = float.NegativeInfinity;
    }

    internal void Prepare(GartatiaProgressionRuntime.PlayerState owner)
    { foreach (var m in owner.Board.Slots) if (m != null) Prepare(m.Reward, owner.Board.IsParty); }

    /// <summary>
    /// Gives a reward its item or gold once. The gold amount is a difficulty-scaled 400, 100 or 40
    /// by quality, with a minimum of 1. Gold rewards and solo rewards with no usable item get gold.
    /// A party reward with no usable item stays unprepared so a later call can try again.
    /// </summary>
    private static void Prepare(MissionReward reward, bool party)
    {
        if (!Run.instance || reward.IsProgression || reward.Prepared) return;
        var gold = (uint)Math.Max(1,Run.instance.GetDifficultyScaledCost(
            reward.Quality > 1 ? 400 : reward.Quality > 0 ? 100 : 40));
        if (reward.Kind == MissionRewardKind.Gold)
        { reward.Prepare(-1, gold, "$" + gold + " gold"); return; }
        var pool = reward.Quality > 1 ? Run.instance.availableTier3DropList
            : reward.Quality > 0 ? Run.instance.availableTier2DropList : Run.instance.availableTier1DropList;
        // Solo play falls back to the tier 1 list when the tier list for the quality is missing or
        // empty. Party play keeps its own tier.
        if (!party && (pool == null || pool.Count == 0)) pool = Run.instance.availableTier1DropList;
        var rewards = pool?.Select(p => RewardItems.Resolve(p)).Where(item => item.Item2).ToArray();
        if (rewards == null || rewards.Length == 0)
        {
            if (party) return;
            reward.Prepare(-1, gold, "$" + gold + " gold (item pool unavailable)"); return;
        }
        var selected = rewards[UnityEngine.Random.Range(0, rewards.Length)];
        var item = selected.Item1;
        var name = string.IsNullOrEmpty(selected.Item2.nameToken) ? "" : Language.GetString(selected.Item2.nameToken);
        if (string.IsNullOrWhiteSpace(name)) name = selected.Item2.name ?? "Item";
        if (name.Length > 90) name = name[..90];
        // Party labels start with the tier name, indexed by Quality 0 to 2.
        if (party) name = new[]{"Common","Uncommon","Legendary"}[reward.Quality] + " · " + name;
        reward.Prepare((int)item, 0, reward.Kind == MissionRewardKind.TemporaryItem
            ? "2 × " + name + " · 180s" : name);
    }
    /// <summary>
    /// Pays a reward at most once. A prepared item that no longer exists is forgotten and prepared
    /// again. An unprepared reward, or an item reward with no inventory, waits in pendingItems. The
    /// reward is added to granted before payment, so a payment that fails is not retried.
    /// </summary>
    internal void Grant(GartatiaProgressionRuntime.PlayerState owner, MissionReward reward)
    {
        if (!NetworkServer.active || !owner.Master || reward.IsProgression || granted.Contains(reward)) return;
        if (reward.Prepared && reward.ItemKey >= 0 && !RewardItems.Exists((ItemIndex)reward.ItemKey)) reward.ForgetUnavailableItem();
        Prepare(reward, owner.Board.IsParty);
        var inventory = owner.Master.inventory;
        if (!reward.Prepared || (reward.Gold == 0 && !inventory)) { pendingItems.Add(reward); return; }
        pendingItems.Remove(reward);
        if (!granted.Add(reward)) return;
        try
        {
            if (reward.Gold > 0) { owner.Master.GiveMoney(reward.Gold, true); return; }
            var index = (ItemIndex)reward.ItemKey;
            if (reward.Kind != MissionRewardKind.TemporaryItem) { inventory.GiveItemPermanent(index, 1); return; }
            var generation = leaseGeneration;
            // The lease covers only what the inventory actually gained, at most 2. Example: a
            // count going from 1 to 3 gives a lease of 2.
            var before = inventory.GetItemCountChanneled(index);
            try { inventory.GiveItemChanneled(index, 2); }
            finally
            {
                if (inventory && RewardItems.Exists(index))
                {
                    var added = Math.Min(2, inventory.GetItemCountChanneled(index) - before);
                    // If ReleaseAll ran while the items were being given, the new lease is
                    // released at once instead of being tracked.
                    if (added > 0) { var lease = new Lease { Inventory = inventory, Item = index, Count = added }; if (leaseGeneration == generation) leases.Add(lease); else Release(lease); }
                }
            }
        }
        catch (Exception ex) when (EffectFailure.Recoverable(ex)) { EffectFailure.Reject("quest payout", ex); }
    }
    /// <summary>
    /// Per-tick driver. The order matters: stage change and body loss cleanup run before the pause
    /// check, leases count down only while the body is live, and a new body resets tracking and
    /// skips the rest of that tick.
    /// </summary>
    internal void Tick(GartatiaProgressionRuntime service, GartatiaProgressionRuntime.PlayerState owner, float delta)
    {
        if (!NetworkServer.active || !Run.instance) return;
        if (!owner.Master || !PlayerCharacterMasterController.instances.Any(pc => pc && pc.master == owner.Master))
        {
            // If the master is gone, or no player controller holds it, everything is released and
            // cleared.
            Clear(); lastBody = null; return;
        }
        foreach (var pending in pendingItems.ToArray()) Grant(owner, pending);
        Prepare(owner);
        var body = owner.Master ? owner.Master.GetBody() : null;
        var changed = stage != Run.instance.stageClearCount;
        if (changed)
        {
            if (stage >= 0) ReleaseSceneTrials(owner, true);
            stage = Run.instance.stageClearCount; lastBody = null; positioned = false; distance = combat = 0;
        }
        var live = ContractEvents.Live(body);
        if (!live && (lastBody is not null || leases.Count > 0)) BodyLost(owner);
        if (Run.instance.isRunStopwatchPaused || !float.IsFinite(delta) || delta <= 0) return;
        // Delta is capped at 1 second, so one long frame cannot add several seconds of progress at
        // once.
        delta = Math.Min(delta, 1); owner.Board.Tick(delta);
        if (!live) return;
        foreach (var lease in leases.ToArray())
        {
            lease.Remaining -= delta;
            if (lease.Remaining <= 0 && leases.Remove(lease)) Release(lease);
        }
        if (body != lastBody || changed)
        {
            if (lastBody is not null) BodyLost(owner);
            lastBody = body; previous = body.corePosition; positioned = false; distance = combat = 0;
            return;
        }
        Prepare(owner);
        // After a fault, trials are dropped and the board gets an empty contract set. Otherwise
        // ObserveFrame runs under ContractEvents.Protect.
        if (ContractEvents.Faulted) { ClearTrials(); owner.Board.SetContracts(Array.Empty<int>()); }
        else ContractEvents.Protect(() => ObserveFrame(owner, delta), "Tick");
        var moved = Vector3.Distance(previous, body.corePosition);
        previous = body.corePosition;
        var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
        var travelState = weapon && (weapon.state is ReaperTravelState || weapon.state is ReaperGatherState);
        // Travel counts only on the ground, outside the reaper travel and gather states, with a
        // step no longer than max(2, speed × delta × 1.5). Whole units are reported and the
        // remainder is kept. Example: 2.7 reports 2 and keeps 0.7.
        if (body.characterMotor && body.characterMotor.isGrounded && !travelState && float.IsFinite(moved) && float.IsFinite(body.moveSpeed) && moved <= Math.Max(2, body.moveSpeed * delta * 1.5f))
        {
            distance += moved;
            if (distance >= 1)
            {
                var whole = Math.Floor(distance);
                distance = (float)(distance - whole);
                service.RecordTravel(owner, (int)Math.Min(int.MaxValue, whole));
            }
        }
        // Each whole second spent within 20 units of a live hostile records one CombatSeconds. A
        // partial second is lost once no hostile is near.
        if (CharacterBody.readOnlyInstancesList.Any(b => b && b.healthComponent && b.healthComponent.alive && GartatiaProgressionRuntime.Hostile(body, b) && Vector3.Distance(body.corePosition, b.corePosition) <= 20))
        {
            combat += delta;
            while (combat >= 1)
            {
                combat -= 1;
                service.RecordContract(owner, MissionAction.CombatSeconds);
            }
        }
        else combat = 0;
    }
    /// <summary>
    /// Releases all leases and the trials that have worlds, and resets motion, combo and target
    /// memory. Shrine-only trials stay, because they are dropped only on stage change.
    /// </summary>
    internal void BodyLost(GartatiaProgressionRuntime.PlayerState owner)
    {
        ReleaseAll(); ReleaseSceneTrials(owner, false); lastBody = null; positioned = false;
        distance = combat = 0; peakY = fallen = 0;
        comboState = null; history.Clear();
        lastCombatAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Removes and disposes trials that have worlds, and on a stage change also trials that have
    /// shrine watches. Each removed mission is replaced on the board. A stage change also clears
    /// the per-stage tracking and forces an immediate refresh.
    /// </summary>
    private void ReleaseSceneTrials(GartatiaProgressionRuntime.PlayerState owner, bool stageChanged)
    {
        foreach (var trial in trials.Values.Where(t => t.World != null || (stageChanged && t.Shrine != null)).ToArray())
        {
            if (trial == sacredGround) sacredGround = null;
            trials.Remove(trial.Mission.Id); trial.Dispose(); owner.Board.ReplaceChallenge(trial.Mission.Id);
        }
        Beacons.Clear();
        if (!stageChanged) return;
        history.Clear(); shrineOwners.Clear(); mountains.Clear(); completedDeaths.Clear(); drones.Clear();
        unavailableUntil.Clear(); lastEligible.Clear(); scanAt = 0;
    }
    /// <summary>
    /// Removes at most the leased count and never more than the inventory holds. Example: with a
    /// lease of 2 and 1 item left, 1 is removed.
    /// </summary>
    static void Release(Lease lease)
    {
        if (!lease.Inventory || !RewardItems.Exists(lease.Item)) return;
        try
        {
            var count = Math.Min(lease.Count, lease.Inventory.GetItemCountChanneled(lease.Item));
            if (count > 0) lease.Inventory.RemoveItemChanneled(lease.Item, count);
        }
        catch (Exception ex) when (EffectFailure.Recoverable(ex)) { EffectFailure.Reject("temporary item cleanup", ex); }
    }
    /// <summary>
    /// The generation is incremented even when there are no leases, so a grant in progress still
    /// notices the release. Items are removed only on the server. Elsewhere the leases are just
    /// dropped.
    /// </summary>
    void ReleaseAll()
    {
        ++leaseGeneration;
        if (leases.Count == 0) return;
        var active = leases.ToArray(); leases.Clear();
        if (NetworkServer.active) foreach (var lease in active) Release(lease);
    }
    internal void Clear() { ReleaseAll(); ClearTrials(); }
}
