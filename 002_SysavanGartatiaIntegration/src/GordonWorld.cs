/*
 * Runs one player's Gordon familiar on the server. Command handles summon, manifest and withdraw
 * requests and charges gold to start a ritual. Tick advances the ritual, checks every frame that
 * the owner and Doom rank still qualify, and spawns the familiar's master once the bond is
 * manifested. FamiliarBond holds the mode and counters, while this class owns the spawned masters
 * in Actors. Despawn saves each actor's health fraction so a later spawn is capped to it. A stage
 * change cancels any ritual, despawns and suspends the bond.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using Sysavan.Gartatia.Core;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    internal sealed class GordonWorld
    {
        internal readonly FamiliarBond Bond = new(FamiliarKind.Gordon);
        internal readonly List<CharacterMaster> Actors = new();
        /// <summary>
        /// Health fractions from 0.01 to 1 saved by Despawn and used oldest first by later spawns.
        /// Completing a ritual clears the list, so a freshly summoned Gordon gets no cap.
        /// </summary>
        private readonly List<float> healthReserve = new();
        /// <summary>
        /// Health fractions for spawned masters that had no body yet; Tick applies each one once
        /// the body exists and then drops the entry.
        /// </summary>
        private readonly Dictionary<CharacterMaster, float> pendingHealth = new();
        internal Vector3 RitualOrigin;
        internal CharacterBody OrbHost;
        internal float NextRay, NextShield, NextButterfly;
        private CharacterBody ritualBody;
        /// <summary>
        /// Starts at -1 so the first Tick always runs the stage-change reset, because
        /// stageClearCount is never negative.
        /// </summary>
        private int stage = -1;
        /// <summary>
        /// Time gate: spawn attempts in Tick happen at most once per second.
        /// </summary>
        private float spawnRetry;
        internal const int LiveLimit = 1;

        internal bool Contains(CharacterBody body) =>
            body && body.master && Actors.Contains(body.master);

        /// <summary>
        /// Returns true when the command took effect and leaves a player-facing message in
        /// owner.Notice. Summon while a ritual is running cancels it instead, and the cancel
        /// refunds the gold.
        /// </summary>
        internal bool Command(GartatiaProgressionRuntime.PlayerState owner, FamiliarCommand command)
        {
            if (!NetworkServer.active || !DoomEffects.Ready || !GordonContent.MasterPrefab)
                return false;
            var body = owner.Master.GetBody();
            var snap = owner.Progress.Snapshot();
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                return false;
            if (!snap.Has(AbilityId.Gordon))
            {
                owner.Notice = "Gordon is not unlocked";
                return false;
            }
            var doom = snap.Tier(Essence.Doom).Value;
            if (command == FamiliarCommand.Summon)
            {
                if (Bond.Mode == FamiliarMode.Ritual)
                {
                    Cancel(owner, "Gordon ritual cancelled");
                    return true;
                }
                if (!body.characterMotor || !body.characterMotor.isGrounded)
                {
                    owner.Notice = "Stand on the ground to summon Gordon";
                    return false;
                }
                // Begin reports the gold to deduct through charge. When it refuses, Usable tells
                // apart an already summoned Gordon from a player who cannot afford the price for
                // this Doom rank.
                if (!Bond.Begin(doom, true, owner.Master.money, out var charge))
                {
                    owner.Notice = Bond.Usable(doom)
                        ? "Gordon is already summoned"
                        : "Gordon ritual requires $" + FamiliarBond.Price(doom);
                    return false;
                }
                // Recording the stage here stops the next Tick from treating the summon as a stage
                // change and cancelling the ritual it just started.
                stage = Run.instance.stageClearCount;
                owner.Master.money -= charge;
                // Removes any live Gordon and saves its health. The saved value is discarded if
                // the ritual completes but kept if the ritual is cancelled.
                Despawn(true);
                // Tick requires this same body to stay grounded within 1.25 m of this point for
                // the ritual to count as valid.
                RitualOrigin = body.footPosition;
                ritualBody = body;
                owner.Notice = "Avatar of Doom — summoning Gordon (20s)";
                return true;
            }
            if (!Bond.Command(command, doom))
            {
                owner.Notice = "Gordon needs a ritual at your current Doom rank";
                return false;
            }
            // Withdraw saves health, so a later manifest without a new ritual returns Gordon
            // capped to its earlier fraction.
            if (command == FamiliarCommand.Withdraw) Despawn(true);
            owner.Notice = command == FamiliarCommand.Withdraw ? "Gordon withdrawn" : "Gordon manifested";
            return true;
        }

        /// <summary>
        /// Order matters: stage reset, ritual progress, owner checks, health fixes, orbit update,
        /// and spawning last.
        /// </summary>
        internal void Tick(GartatiaProgressionRuntime.PlayerState owner, float dt)
        {
            if (!NetworkServer.active || !Run.instance) return;
            var body = owner.Master ? owner.Master.GetBody() : null;
            var alive = body && body.healthComponent && body.healthComponent.alive;
            if (stage != Run.instance.stageClearCount)
            {
                stage = Run.instance.stageClearCount;
                if (Bond.Mode == FamiliarMode.Ritual) Cancel(owner, "Ritual interrupted by stage transition");
                Despawn(true);
                Bond.Suspend();
            }
            // Falls back to Unranked when the player has no Doom tier, so the Usable and Tick
            // checks still get a rank.
            var doom = owner.Progress.Snapshot().Tier(Essence.Doom) ?? Rank.Unranked;
            if (Bond.Mode == FamiliarMode.Ritual)
            {
                GordonOrbit.Clear(owner);
                // Example: an owner who drifts 1.3 m from RitualOrigin, or who jumps, makes this
                // false, and Bond.Tick decides whether that cancels the ritual.
                var valid = alive && body == ritualBody && body.characterMotor &&
                    body.characterMotor.isGrounded &&
                    Vector3.Distance(body.footPosition, RitualOrigin) <= 1.25f;
                var step = Bond.Tick(dt, valid, doom);
                if (step == RitualStep.Cancelled)
                    Cancel(owner, "Gordon ritual interrupted; gold returned");
                else if (step == RitualStep.Completed)
                {
                    healthReserve.Clear();
                    owner.Notice = "Gordon summoned";
                }
                // Nothing spawns on the frame the ritual ends; spawning happens on later ticks in
                // manifested mode.
                return;
            }
            // If the owner is dead or Doom no longer supports Gordon, the familiar is removed with
            // its health remembered and the bond suspended.
            if (!alive || !Bond.Usable(doom))
            {
                Despawn(true); Bond.Suspend(); GordonOrbit.Clear(owner); return;
            }
            Bond.Regrow(dt, true);
            // Drops masters already destroyed elsewhere, which Unity's overloaded bool reports as
            // false.
            Actors.RemoveAll(a => !a);
            // Iterates a copy because entries are removed inside the loop. Min only lowers health:
            // with fullHealth 400 and fraction 0.25, health is capped at 100.
            foreach (var actor in pendingHealth.Keys.ToArray())
            {
                if (!actor) { pendingHealth.Remove(actor); continue; }
                var actorBody = actor.GetBody();
                if (actorBody && actorBody.healthComponent)
                {
                    actorBody.healthComponent.health = Mathf.Min(
                        actorBody.healthComponent.health,
                        actorBody.healthComponent.fullHealth * pendingHealth[actor]);
                    pendingHealth.Remove(actor);
                }
            }
            GordonOrbit.UpdateOwner(owner, this);
            if (Bond.Mode != FamiliarMode.Manifested) return;
            if (Time.time < spawnRetry) return;
            spawnRetry = Time.time + 1f;
            // With LiveLimit 1, at most one actor is kept; when Bond.Remaining is 0, nothing
            // spawns.
            var target = Math.Min(LiveLimit, Bond.Remaining);
            while (Actors.Count < target)
            {
                // The slot index is passed to FindAir and to GordonFlight.Attach.
                var slot = Actors.Count;
                if (!FindAir(body, slot, out var point))
                {
                    owner.Notice = "Gordon: no clear ground nearby";
                    return;
                }
                // The master joins the owner's team, bypasses the team size limit and copies no
                // items.
                var actor = new MasterSummon
                {
                    masterPrefab = GordonContent.MasterPrefab,
                    position = point,
                    rotation = body.transform.rotation,
                    summonerBodyObject = body.gameObject,
                    teamIndexOverride = body.teamComponent.teamIndex,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = false,
                    inventoryToCopy = null
                }.Perform();
                if (!actor)
                {
                    owner.Notice = "Gordon could not manifest; withdraw and retry";
                    return;
                }
                Actors.Add(actor); GordonFlight.Attach(actor, owner.Master, slot);
                // Uses the oldest saved fraction. If the body does not exist yet, the fraction
                // waits in pendingHealth for the next Tick.
                if (healthReserve.Count > 0)
                {
                    var life = healthReserve[0]; healthReserve.RemoveAt(0);
                    var actorBody = actor.GetBody();
                    if (actorBody && actorBody.healthComponent)
                        actorBody.healthComponent.health = Mathf.Min(
                            actorBody.healthComponent.health,
                            actorBody.healthComponent.fullHealth * life);
                    else pendingHealth[actor] = life;
                }
            }
        }

        /// <summary>
        /// Forgets the dead actor and any health waiting for it, tells the bond a body was lost,
        /// then destroys the master object.
        /// </summary>
        internal void Died(CharacterBody body)
        {
            if (!NetworkServer.active || !Contains(body)) return;
            Actors.Remove(body.master); pendingHealth.Remove(body.master);
            Bond.LoseBody();
            if (body.master) NetworkServer.Destroy(body.master.gameObject);
        }

        internal void Cancel(GartatiaProgressionRuntime.PlayerState owner, string reason)
        {
            // Bond.Cancel returns the gold to refund, and the amount is given back only while the
            // owner's master still exists.
            var refund = Bond.Cancel();
            if (refund > 0 && owner.Master) owner.Master.GiveMoney(refund, true);
            ritualBody = null;
            owner.Notice = reason;
        }

        /// <summary>
        /// Copies and clears Actors before destroying anything, so Actors never holds a master that
        /// is being destroyed.
        /// </summary>
        internal void Despawn(bool rememberHealth)
        {
            var live = Actors.ToArray();
            Actors.Clear();
            foreach (var actor in live)
            {
                if (!actor) continue;
                var body = actor.GetBody();
                // A pending fraction wins over the body's current health, because that body was
                // never capped. Otherwise, for example, 30 of 400 gives 0.075; the clamp keeps at
                // least 0.01, and Max(1, …) avoids dividing by zero.
                if (rememberHealth && pendingHealth.TryGetValue(actor, out var pending))
                    healthReserve.Add(pending);
                else if (body && body.healthComponent && rememberHealth)
                    healthReserve.Add(Mathf.Clamp(
                        body.healthComponent.health / Mathf.Max(1, body.healthComponent.fullHealth),
                        .01f, 1f));
                if (body) NetworkServer.Destroy(body.gameObject);
                NetworkServer.Destroy(actor.gameObject);
            }
            // Every actor is gone by now, so no pending entry can still apply.
            pendingHealth.Clear();
        }

        /// Tries eight points around and above the owner that are clear of
        /// world geometry and in line of sight; fails if none is free.
        private bool FindAir(CharacterBody owner, int slot, out Vector3 point)
        {
            for (var attempt = 0; attempt < 8; attempt++)
            {
                // Successive attempts step 2.399 radians around a 3 m circle set 3 m above the
                // owner's core.
                var angle = attempt * 2.399f;
                point = owner.corePosition + Vector3.up * 3f +
                    new Vector3(Mathf.Cos(angle) * 3f, 0f, Mathf.Sin(angle) * 3f);
                // A point is accepted only if a 1.2 m sphere there touches no world geometry and
                // the line from the owner's core to it is unobstructed.
                if (!Physics.CheckSphere(point, 1.2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                    !Physics.Linecast(owner.corePosition, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    return true;
            }
            point = default;
            return false;
        }
    }
}
