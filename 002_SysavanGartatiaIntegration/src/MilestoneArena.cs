/*
 * Runs one server-side milestone trial for a single player. It spawns elite enemies around a ring
 * fixed at Begin, arms each one with an elite affix and stat items once it stands inside the ring,
 * and advances progression as the player's kills are reported to Died. Tick is called repeatedly
 * to prepare waves, retry refused spawns and check that the player is alive, in the same scene,
 * inside the ring and, for Endurance, at half health or more. Any failure stores a reason on the
 * owner, and Dispose despawns every master this arena spawned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using RoR2;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration
{
    internal sealed class MilestoneArena : IDisposable
    {
        private readonly GartatiaProgressionRuntime.PlayerState owner;
        private readonly List<CharacterMaster> owned = new List<CharacterMaster>();
        private readonly TrialKind trial;
        internal ContractBeacon Beacon { get; private set; }
        private int scene;
        private EnemySlot[] slots = Array.Empty<EnemySlot>();
        private CharacterSpawnCard[] cards = Array.Empty<CharacterSpawnCard>();
        private int wave, attemptLimit, refused, unready, outside;
        private string lastCard = "", lastException = "";
        /// <summary>
        /// nextWave starts true so the first Tick prepares wave 1. retire defers disposal to the
        /// next Tick once progression has moved past this trial.
        /// </summary>
        private bool disposed, retire, assembled, nextWave = true;
        private const float BodyStartGrace = 5f, RetryDelay = .25f;
        internal MilestoneArena(GartatiaProgressionRuntime.PlayerState owner, TrialKind trial) { this.owner = owner; this.trial = trial; }

        internal void Begin()
        {
            var body = owner.Master.GetBody();
            var teleporter = TeleporterInteraction.instance;
            var zone = teleporter ? teleporter.GetComponent<HoldoutZoneController>() : null;
            // The ring reuses the teleporter holdout zone's base radius when it is positive and
            // otherwise falls back to 60 units, centred on the player's feet at Begin.
            var radius = zone && zone.baseRadius > 0f ? zone.baseRadius : 60f;
            scene = SceneManager.GetActiveScene().handle;
            Beacon = new ContractBeacon {
                Owner = owner.Master.netId.Value, Mission = uint.MaxValue, Target = owner.Master.netId.Value,
                Position = body.footPosition, Radius = radius, Label = "Preparing milestone encounter"
            };
            Tick();
        }

        private void PrepareWave()
        {
            nextWave = false; assembled = false; wave++; refused = unready = outside = 0;
            lastCard = lastException = "";
            var bosses = trial == TrialKind.Endurance;
            cards = BossRegistry.MilestoneCards(bosses);
            if (cards.Length == 0) { PlacementFailed("This stage has no eligible " + (bosses ? "elite boss" : "elite monster") + " spawn card."); return; }
            // Endurance always fields three bosses. Onslaught takes its enemy count from
            // LobbyProfiles.Waves for the current wave.
            var count = bosses ? 3 : LobbyProfiles.Waves[wave - 1];
            // Later Onslaught waves skip the start of the card array. With 11 cards, wave 3 gives
            // (2*10)/5 = 4, so each slot's first card is drawn from indices 4 to 10.
            var easedOffset = bosses ? 0 : ((wave - 1) * (cards.Length - 1)) / 5;
            slots = new EnemySlot[count];
            for (var i = 0; i < count; i++) slots[i] = new EnemySlot { FirstCard = UnityEngine.Random.Range(easedOffset, cards.Length) };
            // Each slot may try at least six spawns, or twice the card count if that is larger;
            // for example, 5 cards allow 10 attempts.
            attemptLimit = Math.Max(6, cards.Length * 2);
        }

        private void SpawnWave()
        {
            var beacon = Beacon;
            for (var i = 0; i < slots.Length; i++)
            {
                var s = slots[i];
                if (s.Defeated || s.Armed) continue;
                if (s.Master) { CheckBody(s); continue; }
                if (Time.time < s.RetryAt) continue;
                if (s.Attempts >= attemptLimit) { PlacementFailed("The stage could not deploy the full encounter after trying its eligible spawns. You can retry."); return; }
                // Each attempt moves one card past the slot's random start and wraps around the
                // array, so repeated refusals cycle through the other cards.
                var card = cards[(s.FirstCard + s.Attempts) % cards.Length];
                s.Attempts++;
                s.RetryAt = Time.time + RetryDelay;
                lastCard = card ? card.name : "missing card";
                if (!card) { refused++; continue; }
                // Spawns land between 12 units from the centre (or a fifth of the radius, if
                // smaller) and 90% of the radius. With radius 60, that range is 12 to 54.
                var placement = new DirectorPlacementRule {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = beacon.Position,
                    minDistance = Mathf.Min(12f, beacon.Radius * .2f),
                    maxDistance = beacon.Radius * .9f,
                    IgnoreSwarmsArtifact = true
                };
                var request = new DirectorSpawnRequest(card, placement, Run.instance.spawnRng)
                {
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                };
                GameObject result;
                try { result = DirectorCore.instance.TrySpawnObject(request); }
                catch (Exception ex) { refused++; lastException = lastCard + " " + ex.Message; continue; }
                var master = result ? result.GetComponent<CharacterMaster>() : null;
                if (!master)
                {
                    // A spawned object without a CharacterMaster is destroyed and counted as
                    // refused, and the slot retries after RetryDelay.
                    if (result) NetworkServer.Destroy(result);
                    refused++;
                    continue;
                }
                s.Master = master;
                // The body then has five seconds to be alive and inside the ring before CheckBody
                // reclaims it.
                s.ReadyBy = Time.time + BodyStartGrace;
                owned.Add(master);
                CheckBody(s);
            }
            // The label switches to the wave banner only once, when every slot is armed or
            // defeated; until then it shows deployment progress.
            if (!assembled && slots.All(s => s.Armed || s.Defeated))
            {
                assembled = true;
                beacon.Label = trial == TrialKind.Endurance
                    ? "Elite Endurance · stay above or at 50% HP"
                    : "Elite Onslaught · wave " + wave + " / 5";
                GartatiaPlugin.Log("Milestone " + trial + " wave " + wave + " deployed " + slots.Length + " elites. " + Diagnostics());
            }
            else if (!assembled)
                beacon.Label = (trial == TrialKind.Endurance ? "Deploying elite bosses" : "Deploying wave " + wave) + " · " + slots.Count(s => s.Armed || s.Defeated) + " / " + slots.Length;
        }

        private void CheckBody(EnemySlot slot)
        {
            var master = slot.Master;
            var body = master.GetBody();
            // Readiness needs a live body with a health component and an inventory. Arming also
            // needs the body inside the ring.
            var ready = body && body.healthComponent && body.healthComponent.alive && master.inventory;
            if (ready && Vector3.Distance(body.footPosition, Beacon.Position) <= Beacon.Radius)
            {
                master.inventory.SetEquipmentIndex(RoR2Content.Equipment.AffixRed.equipmentIndex);
                // Onslaught buffs scale with the wave: wave 2 gives 14 BoostHp and 4 BoostDamage.
                // Endurance bosses get a fixed 30 and 10.
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, trial == TrialKind.Endurance ? 30 : 6 + wave * 4);
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, trial == TrialKind.Endurance ? 10 : 2 + wave);
                slot.Armed = true;
            }
            else if (Time.time >= slot.ReadyBy)
            {
                // Once the grace period has passed, the spawn is counted as outside or unready and
                // reclaimed, so SpawnWave tries another card for the slot.
                if (ready) outside++; else unready++;
                Reclaim(slot);
            }
        }
        private void Reclaim(EnemySlot slot)
        {
            var master = slot.Master;
            // With the slot cleared before the despawn, a death raised by that despawn no longer
            // matches this slot in Died.
            slot.Master = null;
            slot.Armed = false;
            if (master) { owned.Remove(master); Despawn(master); }
        }

        private bool OwnerInArena()
        {
            var body = owner.Master ? owner.Master.GetBody() : null;
            return ContractEvents.Live(body) && scene == SceneManager.GetActiveScene().handle && Vector3.Distance(body.footPosition, Beacon.Position) <= Beacon.Radius
                && (trial != TrialKind.Endurance || body.healthComponent.health >= body.healthComponent.fullHealth * .5f);
        }

        internal void Tick()
        {
            if (disposed) return;
            if (retire) { Dispose(); return; }
            if (!OwnerInArena()) { Fail(); return; }
            try
            {
                if (nextWave) PrepareWave();
                if (disposed) return;
                // An armed, undefeated slot whose master reference is gone means an enemy vanished
                // without a reported death, and that fails the trial.
                if (slots.Any(s => s.Armed && !s.Defeated && !s.Master)) { Fail("An encounter enemy disappeared."); return; }
                if (!assembled) SpawnWave();
            }
            catch (Exception ex) { PlacementFailed("Encounter deployment was interrupted. You can retry.", ex.ToString()); }
        }

        internal void Died(CharacterBody victim, bool credited)
        {
            if (disposed || retire || !victim.master) return;
            var s = Array.Find(slots, x => !x.Defeated && x.Master == victim.master);
            if (s == null) return;            // a reclaimed placeholder is not ours
            if (!OwnerInArena()) { Fail(); return; }
            // Deaths of unarmed spawns, or of an Endurance boss before the whole set is armed,
            // earn no credit. The slot is reclaimed instead so SpawnWave refills it.
            if (!s.Armed || (trial == TrialKind.Endurance && !assembled)) { Reclaim(s); return; }
            if (!credited) { Fail("An encounter enemy was defeated by another source."); return; }
            s.Defeated = true;
            var complete = slots.All(x => x.Defeated);
            if (trial == TrialKind.Endurance) GartatiaPlugin.Log("Elite Endurance credited boss " + slots.Count(x => x.Defeated) + "/" + slots.Length + " for master " + owner.Master.netId.Value + ".");
            // Endurance advances progression on every credited boss kill; Onslaught advances only
            // when the whole wave is cleared.
            if (trial == TrialKind.Endurance || complete)
                GartatiaProgressionRuntime.Instance.Advance(owner, trial, 1);
            // If the advance ended this trial, the arena retires: the beacon is cleared now and
            // disposal happens on the next Tick.
            if (owner.Milestones.Active != trial) { retire = true; Beacon = null; return; }
            if (complete) nextWave = true;
        }

        private string Diagnostics()
        {
            return "Scene=" + SceneManager.GetActiveScene().name + ", cards=" + cards.Length + ", refused=" + refused + ", body/inventory unavailable=" + unready + ", outside ring=" + outside + ", last card=" + lastCard + "." + (lastException.Length == 0 ? "" : " Last director exception: " + lastException);
        }
        private void PlacementFailed(string message, string detail = "")
        {
            GartatiaPlugin.Warning("Milestone " + trial + " wave " + wave + ": " + message + " " + Diagnostics() + " " + detail);
            Fail(message);
        }
        internal void Fail(string reason = "Arena boundary, health or survival condition failed.")
        {
            // Fail does nothing once the arena is disposed or retiring, so a trial that has
            // already advanced cannot be marked failed afterwards.
            if (disposed || retire) return;
            owner.Milestones.Fail();
            owner.Notice = reason;
            // The master may already be gone, for example when its player left.
            GartatiaPlugin.Log("Milestone " + trial + " ended for master " + (owner.Master ? owner.Master.netId.Value : 0u) + " on wave " + wave + ": " + reason);
            Dispose();
        }
        private static void Despawn(CharacterMaster master)
        {
            var body = master.GetBody();
            if (body) NetworkServer.Destroy(body.gameObject);
            NetworkServer.Destroy(master.gameObject);
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;  // first in the chain: no synchronous callback may re-enter
            Beacon = null;
            foreach (var m in owned) if (m) Despawn(m);
            owned.Clear();
            slots = Array.Empty<EnemySlot>();
            owner.Arena = null;
        }
        private sealed class EnemySlot
        {
            internal CharacterMaster Master;
            internal int FirstCard;
            /// <summary>
            /// Attempts is not reset by Reclaim, so it bounds the total spawn tries for a slot
            /// across every reclaim.
            /// </summary>
            internal int Attempts;
            internal float ReadyBy, RetryAt;
            internal bool Armed, Defeated;
        }
    }
}
