/*
 * Runs a server-side familiar built from units of biomass, which the player summons through a
 * health-draining blood ritual and which then lives either inside the summoner or as summoned
 * bodies in the world. Command starts or cancels the ritual and switches modes. Tick drains the
 * ritual, places waiting biomass as bodies and reconciles them on timers. Hit turns damage from
 * those bodies into more biomass, and Died returns that biomass to the pool. Units that are not
 * deployed wait in a queue as health fractions, so a body that is recalled and placed again keeps
 * its damage. ContractContent separately registers an inert, high-health clone of a body and
 * master for later use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    internal sealed class ColinWorld
    {
        /// <summary>
        /// One summoned body and the biomass it carries. Mass is how many units it holds, and
        /// Fraction is their health as a share of full health. Deadline is when Reconcile gives up
        /// waiting for a live body, and Placed is set once a live body has been seen and bound.
        /// </summary>
        private sealed class Vessel
        {
            internal CharacterMaster Master;
            internal int Mass;
            internal float Fraction;
            internal float Deadline;
            internal CharacterBody Body;
            internal CharacterBody Owner;
            internal bool Placed;
        }

        /// <summary>
        /// Counts vessels whose bodies have been observed and bound. Reconcile recounts it every
        /// half second, and Died and Recall adjust it in between.
        /// </summary>
        internal readonly FamiliarBond Bond = new FamiliarBond(FamiliarKind.Colin);
        internal int Deployed { get; private set; }
        private readonly List<Vessel> vessels = new List<Vessel>();
        /// <summary>
        /// byBody and byMaster index the same Vessel objects as the list, and Forget must remove a
        /// vessel from both maps whenever it leaves the list.
        /// </summary>
        private readonly Dictionary<CharacterBody, Vessel> byBody = new Dictionary<CharacterBody, Vessel>();
        private readonly Dictionary<CharacterMaster, Vessel> byMaster = new Dictionary<CharacterMaster, Vessel>();
        /// <summary>
        /// Biomass units that are not in the world, one health fraction each. The ritual fills it
        /// with 1f values, and Store puts back a recalled vessel's last fraction.
        /// </summary>
        private readonly Queue<float> resting = new Queue<float>();
        /// <summary>
        /// Records each DamageReport already handled, so the same report never feeds biomass twice;
        /// the weak table lets reports be collected normally.
        /// </summary>
        private readonly ConditionalWeakTable<DamageReport, object> contacts = new ConditionalWeakTable<DamageReport, object>();
        private static readonly object seen = new object();
        private CharacterBody ritualBody;
        private CharacterBody regenHost;
        private float bloodCost, nextPlacement, nextReconcile;
        private float food;
        /// <summary>
        /// Holds the stageClearCount when the ritual began; Tick suspends everything once the count
        /// moves on.
        /// </summary>
        private int stage = -1;
        /// <summary>
        /// Caches the Blood rank, which is read again only when the progress revision changes.
        /// </summary>
        private ulong revision;
        private Rank rank;
        private bool reportedPlacement;
        internal UnityEngine.Vector3 Origin;
        private int regenBiomass;

        internal CharacterMaster ActorAt(int index) { return vessels[index].Master; }

        /// <summary>
        /// Also accepts a body not yet in byBody because ObserveBody hasn't bound it. Its master
        /// must be known and must still point at this body.
        /// </summary>
        internal bool Contains(CharacterBody body)
        {
            if (!body) return false;
            if (byBody.ContainsKey(body)) return true;
            CharacterMaster master = body.master;
            return master && byMaster.ContainsKey(master) && master.GetBody() == body;
        }

        private void Forget(Vessel vessel)
        {
            byMaster.Remove(vessel.Master);
            if (vessel.Body != null) byBody.Remove(vessel.Body);
        }

        /// <summary>
        /// Returns true only when the command took effect, and sets owner.Notice to explain most
        /// refusals. Summon either cancels a running ritual or pays the price and starts one. The
        /// other accepted commands switch Bond's mode.
        /// </summary>
        internal bool Command(GartatiaProgressionRuntime.PlayerState owner, FamiliarCommand command)
        {
            if (!NetworkServer.active || !Run.instance) return false;
            if (!ColinContent.Ready)
            {
                owner.Notice = "Colin is unavailable · familiar registration failed";
                return false;
            }
            CharacterBody body = owner.Master.GetBody();
            EssenceSnapshot snapshot = owner.Progress.Snapshot();
            if (!GartatiaProgressionRuntime.IsGartatia(body)) return false;
            if (!ContractEvents.Live(body) || !snapshot.Has(AbilityId.Colin))
            {
                owner.Notice = "Awaken Sanguine Horror with the Apocalypse stone";
                return false;
            }
            RemoveDead();
            Rank rank = snapshot.Tier(Essence.Blood).Value;
            if (command == FamiliarCommand.Summon)
            {
                if (Bond.Mode == FamiliarMode.Ritual) { Cancel(owner, "cancelled by player"); return true; }
                if (!body.characterMotor || !body.characterMotor.isGrounded || body.healthComponent.health <= 0f)
                {
                    owner.Notice = "Stand on the ground to summon Colin";
                    return false;
                }
                uint price;
                if (!Bond.Begin(rank, true, owner.Master.money, out price))
                {
                    owner.Notice = Bond.Usable(rank)
                        ? "Colin is already summoned"
                        : "Colin ritual requires $" + FamiliarBond.Price(rank);
                    return false;
                }
                // Any deployed bodies are stored back into the queue and internal regen is removed
                // before the ritual takes over.
                Recall(); SetHost(null);
                owner.Master.money -= price;
                ritualBody = body; Origin = body.footPosition;
                // The whole ritual costs half the health the summoner has at this moment; Tick
                // drains it over the ritual's duration.
                bloodCost = body.healthComponent.health * 0.5f;
                stage = Run.instance.stageClearCount;
                owner.Notice = "Sanguine Horror · blood ritual started";
                GartatiaProgressionRuntime.Diagnostic(owner, "Colin ritual started at " + rank);
                return true;
            }
            if (command != FamiliarCommand.Withdraw && command != FamiliarCommand.Swarm &&
                command != FamiliarCommand.BloodClone && command != FamiliarCommand.WormThatWalks &&
                command != FamiliarCommand.ApocalypseBeast)
                return false;
            if (command == FamiliarCommand.WormThatWalks && !ColinContent.Mummy ||
                command == FamiliarCommand.ApocalypseBeast && !ColinContent.Beast)
            { owner.Notice = SelectorCatalog.Label(command) + " is unavailable"; return false; }
            FamiliarMode before = Bond.Mode;
            if (!Bond.Command(command, rank))
            {
                owner.Notice = command == FamiliarCommand.BloodClone && rank < Rank.Silver
                    ? "Blood Clone requires Silver Blood"
                    : command == FamiliarCommand.WormThatWalks && rank < Rank.Bronze
                        ? "The Worm That Walks requires Bronze Blood"
                    : command == FamiliarCommand.ApocalypseBeast && rank < Rank.Gold
                        ? "Apocalypse Beast requires Gold Blood"
                        : "Summon Colin at your current Blood rank";
                return false;
            }
            // On a real mode change, the bodies of the old mode are recalled into the queue.
            // Zeroing the timers lets the next Tick reconcile and place at once.
            if (before != Bond.Mode)
            {
                Recall(); SetHost(Bond.Mode == FamiliarMode.Internal ? body : null);
                nextPlacement = nextReconcile = 0f; reportedPlacement = false;
            }
            owner.Notice = "Colin · " + FamiliarBond.ModeName(Bond.Mode);
            return true;
        }

        /// <summary>
        /// The early returns run in order: stage or summoner changes suspend first, then the ritual
        /// drain, then modes that can no longer be used, then internal hosting, and only after that
        /// placement.
        /// </summary>
        internal void Tick(GartatiaProgressionRuntime.PlayerState owner, float dt)
        {
            if (!NetworkServer.active || !Run.instance || !float.IsFinite(dt) || dt <= 0f) return;
            if (Bond.Mode == FamiliarMode.Unsummoned || Bond.Mode == FamiliarMode.Exhausted) return;
            CharacterBody body = owner.Master ? owner.Master.GetBody() : null;
            if (revision != owner.Progress.Revision)
            {
                rank = owner.Progress.Snapshot().Tier(Essence.Blood) ?? Rank.Unranked;
                revision = owner.Progress.Revision;
            }
            if (stage != Run.instance.stageClearCount || !GartatiaProgressionRuntime.IsGartatia(body) ||
                !ContractEvents.Live(body))
            {
                if (Bond.Mode == FamiliarMode.Ritual) Cancel(owner, "stage or summoner changed");
                Recall(); Bond.Suspend(); SetHost(null);
                stage = Run.instance.stageClearCount; return;
            }
            if (Bond.Mode == FamiliarMode.Ritual)
            {
                // The ritual lasts 20 seconds. The step is clamped to the time that remains, so
                // the last tick never charges past the total. With bloodCost 50 and dt 0.5, cost
                // is 50 × 0.5 / 20 = 1.25 health.
                double realSeconds = Math.Min(dt, 20d - Bond.Elapsed);
                float cost = (float)(bloodCost * realSeconds / 20d);
                // Stepping more than 1.25 units from the starting spot, leaving the ground, or
                // switching to a different body cancels the ritual and refunds it.
                if (body != ritualBody || !body.characterMotor || !body.characterMotor.isGrounded ||
                    UnityEngine.Vector3.Distance(body.footPosition, Origin) > 1.25f)
                    Cancel(owner, "summoner moved or left the ground");
                else if (Bond.RitualRank != rank) Cancel(owner, "Blood rank changed");
                else if (body.healthComponent.health - cost <= 0f) Cancel(owner, "insufficient health");
                else
                {
                    body.healthComponent.Networkhealth = body.healthComponent.health - cost;
                    if (Bond.Tick(realSeconds, true, rank) == RitualStep.Completed)
                    {
                        // On completion, every unit starts at full health, and the new biomass
                        // begins inside the summoner (Internal mode).
                        food = 0f; resting.Clear();
                        for (int i = 0; i < Bond.Remaining; i++) resting.Enqueue(1f);
                        ritualBody = null; SetHost(body);
                        owner.Notice = "Colin summoned · " + Bond.Remaining + " mites · Internal";
                        GartatiaProgressionRuntime.Diagnostic(owner, owner.Notice);
                    }
                }
                return;
            }
            if (!Bond.Usable(rank)) { Recall(); SetHost(null); Bond.Suspend(); return; }
            if (Bond.Mode == FamiliarMode.Internal) { SetHost(body); return; }
            // Reconcile runs every 0.5 s, and at most one placement is tried every 0.125 s. A
            // failed placement pushes the next try back to 1 s.
            if (Time.time >= nextReconcile) { nextReconcile = Time.time + 0.5f; Reconcile(); }
            if (resting.Count == 0 || Time.time < nextPlacement) return;
            nextPlacement = Time.time + 0.125f;
            bool merged = FamiliarBond.IsColinMerged(Bond.Mode);
            // Merged modes keep a single body, so no new placement happens while one exists.
            if (merged && vessels.Count != 0) return;
            UnityEngine.Vector3 position;
            if (!ColinPlacement.TryFind(body, vessels.Count, Bond.Mode, out position)) { PlacementFailed(owner); return; }
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = Bond.Mode == FamiliarMode.BloodClone ? ColinContent.Clone :
                    Bond.Mode == FamiliarMode.WormThatWalks ? ColinContent.Mummy :
                    Bond.Mode == FamiliarMode.ApocalypseBeast ? ColinContent.Beast : ColinContent.Mite,
                position = position,
                rotation = body.transform.rotation,
                summonerBodyObject = body.gameObject,
                teamIndexOverride = body.teamComponent.teamIndex,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                inventoryToCopy = null
            };
            CharacterMaster summoned = summon.Perform();
            if (!summoned) { PlacementFailed(owner); return; }
            // A merged body takes all queued units, and its fraction is their average. For
            // example, queued values 1 and 0.5 give Mass 2 and Fraction 0.75. Other modes place
            // one unit per body.
            int mass = merged ? resting.Count : 1;
            float fraction = 0f;
            for (int i = 0; i < mass; i++) fraction += resting.Dequeue();
            Vessel vessel = new Vessel
            {
                Master = summoned,
                Owner = body,
                Mass = mass,
                Fraction = fraction / mass,
                Deadline = Time.time + 5f
            };
            // ObserveBody runs at once, so a body that is already alive is bound and counted in
            // the same tick.
            vessels.Add(vessel); byMaster.Add(summoned, vessel); ObserveBody(vessel);
            if (vessel.Placed) Deployed++;
            reportedPlacement = false;
        }

        /// <summary>
        /// Walks backwards because entries are removed during the loop. A vessel without a live
        /// body is kept while its master exists and its 5 s deadline hasn't passed. After that, its
        /// biomass goes back to the queue and its objects are destroyed.
        /// </summary>
        private void Reconcile()
        {
            RemoveDead(); Deployed = 0;
            for (int i = vessels.Count - 1; i >= 0; i--)
            {
                Vessel vessel = vessels[i];
                if (ObserveBody(vessel)) { Deployed++; continue; }
                if (vessel.Master && Time.time < vessel.Deadline) continue;
                vessels.RemoveAt(i); Forget(vessel); Store(vessel); DestroyVessel(vessel);
            }
        }

        /// <summary>
        /// Catches bodies that died without Died being called. It iterates backwards because Died
        /// removes entries from the list.
        /// </summary>
        private void RemoveDead()
        {
            for (int i = vessels.Count - 1; i >= 0; i--)
            {
                CharacterBody body = vessels[i].Body;
                if (body && body.healthComponent && !body.healthComponent.alive) Died(body);
            }
        }

        /// <summary>
        /// Returns true only for a live body with finite, positive health. This check guards the
        /// fraction division below.
        /// </summary>
        private bool ObserveBody(Vessel v)
        {
            if (!v.Master) return false;
            CharacterBody body = v.Master.GetBody();
            if (!ContractEvents.Live(body)) return false;
            HealthComponent health = body.healthComponent;
            if (!float.IsFinite(health.fullHealth) || health.fullHealth <= 0f ||
                !float.IsFinite(health.health) || health.health <= 0f) return false;
            // A clone body copies the owner's CloakForm buff as a count of 0 or 1, and the count
            // is written only when it differs.
            if (body.baseNameToken == "SYSAVAN_COLIN_CLONE" && GartatiaGear.CloakForm)
            {
                int form = v.Owner && v.Owner.HasBuff(GartatiaGear.CloakForm) ? 1 : 0;
                if (body.GetBuffCount(GartatiaGear.CloakForm) != form)
                    body.SetBuffCount(GartatiaGear.CloakForm.buffIndex, form);
            }
            // On first sight, or when the master has a new body, the body gets its leader. Its
            // health is capped to the stored fraction: at Fraction 0.4 and fullHealth 200, health
            // becomes at most 80. byBody is then re-keyed to the new body.
            if (!v.Placed || v.Body != body)
            {
                ColinContent.BindLeader(v.Master, v.Owner);
                health.Networkhealth = Mathf.Min(health.health, health.fullHealth * v.Fraction);
                if (v.Body != null) byBody.Remove(v.Body);
                v.Body = body; byBody[body] = v; v.Placed = true;
            }
            // The fraction is refreshed on every observation, so Store and Recall put back the
            // latest health.
            if (health.fullHealth > 0f) v.Fraction = Mathf.Clamp01(health.health / health.fullHealth);
            v.Deadline = Time.time + 5f;
            return true;
        }

        /// <summary>
        /// The notice is shown once per run of failures; reportedPlacement is reset after a
        /// successful placement.
        /// </summary>
        private void PlacementFailed(GartatiaProgressionRuntime.PlayerState owner)
        {
            if (!reportedPlacement) owner.Notice = "Colin is waiting for clear ground nearby · biomass retained";
            reportedPlacement = true; nextPlacement = Time.time + 1f;
        }

        /// <summary>
        /// Each qualifying hit by a Colin body on a hostile target first emits a contract signal,
        /// whatever the mode. Biomass is gained only from direct hits with a proc coefficient that
        /// are not damage over time, and whose inflictor is either absent or the attacker itself.
        /// </summary>
        internal void Hit(GartatiaProgressionRuntime.PlayerState owner, DamageReport report)
        {
            DamageInfo info = report.damageInfo;
            CharacterBody attacker = report.attackerBody, victim = report.victimBody;
            if (!NetworkServer.active || info == null || info.rejected || !float.IsFinite(report.damageDealt) ||
                report.damageDealt <= 0f || !Contains(attacker) || !victim ||
                !GartatiaProgressionRuntime.Hostile(attacker, victim) || contacts.TryGetValue(report, out object _)) return;
            contacts.Add(report, seen);
            ContractSignal signal = new ContractSignal
            {
                Kind = ContractSignalKind.FamiliarHit, Actor = ContractEvents.Actor(attacker),
                Target = ContractEvents.Actor(victim), CreditOwner = ContractEvents.Owner(owner),
                Id = ContractEvents.Next(), Time = Time.time, Value = report.damageDealt,
                Flags = ContractFlags.Colin | ContractFlags.Enemy
            };
            owner.Contracts.Observe(owner, signal);

            CharacterBody gartatia = owner.Master.GetBody();
            if (info.procCoefficient <= 0f || !GartatiaProgressionRuntime.IsGartatia(gartatia) ||
                !ContractEvents.Live(gartatia) || info.dotIndex != DotController.DotIndex.None ||
                (info.damageType.damageType & DamageType.DoT) != 0 ||
                (info.inflictor && info.inflictor != attacker.gameObject)) return;
            if (Bond.Mode == FamiliarMode.BloodClone)
            {
                // In BloodClone mode, only hits landed while the clone's Weapon machine is in
                // TakaMeleeState count as feeding hits.
                EntityStateMachine weapon = EntityStateMachine.FindByCustomName(attacker.gameObject, "Weapon");
                if (!weapon || weapon.state as TakaMeleeState == null) return;
            }
            // Each biomass costs six of Gartatia's own damage stats, and fractions carry over in
            // food. With Gartatia's damage at 12, a familiar hit of 180 gives 180 / 12 / 6 = 2.5, so
            // 2 mites now and 0.5 kept. The Max guards against a damage stat below 1.
            float available = food + report.damageDealt / Mathf.Max(1f, gartatia.damage) / 6f;
            int capacity = FamiliarBond.ColinCapacity(rank);
            // Gains are capped at the rank's capacity; with capacity 10 and 9 held, available 2.5
            // accepts 1. Leftover food is dropped once the cap is reached, so it cannot pile up
            // while full.
            int accepted = (int)Math.Min(capacity - Bond.Remaining, Math.Floor(available));
            for (int i = 0; i < accepted; i++) Feed();
            food = Bond.Remaining >= capacity ? 0f : available - accepted;
            if (Bond.Mode == FamiliarMode.BloodClone && ContractEvents.Live(victim))
                using (new ContractEvents.Scope("Colin", signal.Actor, ContractFlags.Colin))
                    PowerEffects.OnHit(owner, victim.healthComponent, false, true);
        }

        /// <summary>
        /// In a merged mode with one body, a new unit joins that body's Mass directly without
        /// changing its health. Otherwise the unit waits in the queue at full health.
        /// </summary>
        internal void Feed() { if (Bond.Feed()) { if (FamiliarBond.IsColinMerged(Bond.Mode) && vessels.Count == 1) vessels[0].Mass++; else resting.Enqueue(1f); } }

        /// <summary>
        /// Looks the vessel up by body, or by a master whose current body is the victim. Bodies it
        /// doesn't know are ignored. Bond.LoseBody is called once per death, whatever the vessel's
        /// Mass. The master is destroyed here as well.
        /// </summary>
        internal void Died(CharacterBody victim)
        {
            Vessel v;
            if (!byBody.TryGetValue(victim, out v))
            {
                CharacterMaster master = victim.master;
                if (!master || !byMaster.TryGetValue(master, out v) || master.GetBody() != victim) return;
            }
            vessels.Remove(v); Forget(v); if (v.Placed) Deployed = Math.Max(0, Deployed - 1);
            ColinMiteHunt hunt = victim.GetComponent<ColinMiteHunt>();
            if (hunt) hunt.Stop(); ColinTankGuard guard = victim.GetComponent<ColinTankGuard>();
            if (guard) guard.Stop();
            Bond.LoseBody(); if (v.Master) NetworkServer.Destroy(v.Master.gameObject);
            // Once no biomass is left, the queued units, partial food and internal regen are
            // cleared.
            if (Bond.Remaining == 0) { resting.Clear(); food = 0; SetHost(null); }
        }
        /// <summary>
        /// Returns each of the vessel's units to the queue at the vessel's last health fraction.
        /// </summary>
        private void Store(Vessel v) { for (int i = 0; i < v.Mass; i++) resting.Enqueue(v.Fraction); }
        private static void DestroyVessel(Vessel v)
        {
            if (!v.Master) return;
            CharacterBody body = v.Master.GetBody();
            if (body)
            {
                ColinMiteHunt hunt = body.GetComponent<ColinMiteHunt>();
                if (hunt) hunt.Stop(); ColinTankGuard guard = body.GetComponent<ColinTankGuard>();
                if (guard) guard.Stop(); NetworkServer.Destroy(body.gameObject);
            }
            NetworkServer.Destroy(v.Master.gameObject);
        }
        /// <summary>
        /// Pops vessels from the end. ObserveBody runs first so the fraction stored is the body's
        /// current health, and then the vessel is unindexed, stored and destroyed.
        /// </summary>
        private void Recall()
        {
            while (vessels.Count > 0)
            {
                int last = vessels.Count - 1;
                Vessel v = vessels[last];
                vessels.RemoveAt(last);
                ObserveBody(v); Forget(v); Store(v); DestroyVessel(v);
            }
            Deployed = 0;
        }
        /// <summary>
        /// Only one body gets internal regen at a time, scaled by the biomass still held. A call
        /// with the same host and amount does nothing. Moving to a new host sets the old one to 0
        /// first.
        /// </summary>
        private void SetHost(CharacterBody body)
        {
            int biomass = body ? Bond.Remaining : 0;
            if (regenHost == body && regenBiomass == biomass) return;
            if (regenHost && regenHost != body) ColinContent.SetInternal(regenHost, 0);
            regenHost = body; regenBiomass = biomass;
            if (body) ColinContent.SetInternal(body, biomass);
        }

        /// <summary>
        /// Elapsed is read before Bond.Cancel runs, so the log shows the time as it stood when the
        /// ritual was interrupted. Any refund from Bond.Cancel is paid back to the player's master.
        /// </summary>
        private void Cancel(GartatiaProgressionRuntime.PlayerState p, string reason)
        {
            double elapsed = Bond.Elapsed;
            uint refund = Bond.Cancel();
            if (refund > 0 && p.Master) p.Master.GiveMoney(refund, true);
            ritualBody = null;
            p.Notice = "Colin ritual interrupted · " + reason + " · gold returned";
            GartatiaProgressionRuntime.Diagnostic(p, p.Notice + " at " + elapsed.ToString("F1") + "s");
        }

        /// <summary>
        /// Recall puts the biomass back in the queue, and then the queue is cleared, so no units
        /// are left behind.
        /// </summary>
        internal void Dispose() { SetHost(null); Recall(); resting.Clear(); }
    }

    /// <summary>
    /// Builds a copy of a body with eight times the base max health, and a master for it whose AI
    /// is disabled and whose state machines all start and stay in Idle.
    /// </summary>
    internal static class ContractContent
    {
        internal static GameObject Mirror;
        internal static void Register(GameObject source, GameObject master)
        {
            try
            {
                GameObject body = PrefabAPI.InstantiateClone(source, "SysavanGartatiaMirrorBody", true);
                body.GetComponent<CharacterBody>().baseNameToken = "SYSAVAN_GARTATIA_MIRROR";
                GartatiaSkinFactory.AssignClone(body);
                body.GetComponent<CharacterBody>().baseMaxHealth *= 8f;
                Mirror = PrefabAPI.InstantiateClone(master, "SysavanGartatiaMirrorMaster", true);
                Mirror.GetComponent<CharacterMaster>().bodyPrefab = body;
                foreach (BaseAI ai in Mirror.GetComponents<BaseAI>()) ai.enabled = false;
                foreach (EntityStateMachine state in Mirror.GetComponents<EntityStateMachine>())
                {
                    state.initialStateType = new SerializableEntityStateType(typeof(Idle));
                    state.mainStateType = state.initialStateType;
                }
                // If either registration is rejected, or any earlier step throws, Mirror is left
                // null and a warning is logged instead of failing.
                if (!ContentAddition.AddBody(body) || !ContentAddition.AddMaster(Mirror))
                    throw new InvalidOperationException("Mirror content rejected");
            }
            catch (Exception e) { Mirror = null; GartatiaPlugin.Warning("Contract mirror unavailable: " + e.Message); }
        }
    }
}
