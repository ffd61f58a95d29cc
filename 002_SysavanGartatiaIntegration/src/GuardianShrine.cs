/*
 * Works as a per-stage state machine. Observe is called with the stage's purchase interactions: on
 * a new stage it resets, while a challenge is live it tracks or retries it, and otherwise it picks
 * at most one free Shrine of Combat per stage and relabels it. Purchase is a Harmony-style prefix
 * that takes over activation of that shrine, and Challenge spawns a boss from BossRegistry near
 * it. Died awards the amulet for a credited kill; any other outcome goes through Retry, which
 * destroys the boss and reopens the shrine. The offered flag outlives stage resets, and only Reset
 * clears it.
 */
using System.Linq;
using R2API;
using HG;
using Sysavan.Gartatia.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>
    /// Turns a free Shrine of Combat into a Dark Guardian challenge; a Gartatia
    /// without the amulet who defeats the spawned boss earns it. The first
    /// offer is certain, later stages roll a one-in-three chance.
    /// </summary>
    internal sealed class GuardianShrine
    {
        private const string Name = "SYSAVAN_GUARDIAN_SHRINE", Prompt = "SYSAVAN_GUARDIAN_CHALLENGE";
        private PurchaseInteraction shrine;
        /// <summary>
        /// Saved before relabelling and written back in ClearStage.
        /// </summary>
        private string originalName = "", originalPrompt = "";
        private CharacterMaster boss;
        private GartatiaProgressionRuntime.PlayerState challenger;
        /// <summary>
        /// Compared by reference, so the same array passed again is not rescanned.
        /// </summary>
        private PurchaseInteraction[] inspected;
        private int stage = -1;
        /// <summary>
        /// rolled and finished reset every stage; offered persists so only the first offer of a run
        /// is guaranteed.
        /// </summary>
        private bool rolled, offered, finished;
        /// <summary>
        /// An 8 second window after spawning during which a boss that is not yet live is not
        /// treated as lost.
        /// </summary>
        private float grace;
        internal ContractBeacon Marker;

        internal static void Register()
        {
        }

        internal void Observe(GartatiaProgressionRuntime runtime, PurchaseInteraction[] purchases)
        {
            if (!NetworkServer.active || !Run.instance) return;
            if (stage != Run.instance.stageClearCount)
            {
                ClearStage();
                stage = Run.instance.stageClearCount;
            }
            // While a challenge is running, it retries if the challenger left the runtime or the
            // boss master is gone, and otherwise keeps the marker on the boss.
            if (challenger != null)
            {
                if (!challenger.Master || !runtime.Players.ContainsKey(challenger.Master.netId.Value) ||
                    !boss)
                {
                    Retry();
                    return;
                }
                var body = boss.GetBody();
                if (ContractEvents.Live(body)) { if (Marker != null) Marker.Position = body.corePosition; }
                else if (Time.time >= grace) Retry();
                return;
            }
            if (finished) return;
            // When every player already holds the amulet, any relabelled shrine is restored and no
            // new offer is made.
            if (!runtime.Players.Values.Any(p => !p.Gear.Amulet && p.Master))
            {
                if (shrine) ClearStage();
                return;
            }
            if (rolled || inspected == purchases) return;
            inspected = purchases;
            // Only available combat shrines that cost nothing qualify.
            var open = purchases.Where(p => p && p.available && p.GetComponent<ShrineCombatBehavior>() &&
                (p.costType == CostTypeIndex.None || p.cost == 0)).ToArray();
            if (open.Length == 0 || BossRegistry.Cards(true).Length == 0) return;
            // Set before the chance roll, so a failed roll still uses up this stage's single
            // attempt.
            rolled = true;
            // Later offers go ahead only when the draw is at most 1/3.
            if (offered && Run.instance.spawnRng.nextNormalizedFloat > 1f / 3f) return;
            offered = true;
            shrine = open[Run.instance.spawnRng.RangeInt(0, open.Length)];
            originalName = shrine.NetworkdisplayNameToken;
            originalPrompt = shrine.NetworkcontextToken;
            shrine.NetworkdisplayNameToken = Name;
            shrine.NetworkcontextToken = Prompt;
            SetMarker("Shrine of Combat · Dark Guardian", shrine.transform.position);
        }

        /// Display-only beacon that cannot be accepted and matches no mission.
        private void SetMarker(string text, Vector3 position) => Marker = new ContractBeacon
        {
            Label = text, Position = position, Radius = 3f,
            Accept = false, Mission = unchecked((uint)-2)
        };

        /// <summary>
        /// Returns false to skip the shrine's normal activation when it is the relabelled one;
        /// other interactables proceed as usual.
        /// </summary>
        internal static bool Purchase(PurchaseInteraction __instance, Interactor __0)
        {
            var runtime = GartatiaProgressionRuntime.Instance;
            if (!NetworkServer.active || !runtime || runtime.Guardian.shrine != __instance) return true;
            runtime.Guardian.Challenge(runtime, __instance, __0);
            return false;
        }

        private void Challenge(GartatiaProgressionRuntime runtime, PurchaseInteraction purchase, Interactor actor)
        {
            if (!actor || !purchase.available || challenger != null || finished) return;
            var body = actor.GetComponent<CharacterBody>();
            // The challenger must be a live, untransformed Gartatia without the amulet, within 8 m of
            // the shrine.
            if (!GartatiaProgressionRuntime.IsGartatia(body) || !ContractEvents.Live(body) || !body.master ||
                GartatiaGear.Transformed(body) ||
                !runtime.Players.TryGetValue(body.master.netId.Value, out var owner) || owner.Gear.Amulet ||
                Vector3.Distance(body.corePosition, purchase.transform.position) > 8f) return;
            var cards = BossRegistry.Cards(true);
            if (cards.Length == 0 || !DirectorCore.instance)
            {
                owner.Notice = "No guardian can deploy here yet";
                return;
            }
            // Starts at a random card and wraps around: with 3 cards and first = 2, the order is
            // 2, 0, 1. The second pass widens placement from 45 m to 100 m.
            var first = Run.instance.spawnRng.RangeInt(0, cards.Length);
            for (var pass = 0; pass < 2; pass++)
            {
                for (var chosen = 0; chosen < cards.Length; chosen++)
                {
                    var card = cards[(first + chosen) % cards.Length];
                    if (!card) continue;
                    var placement = new DirectorPlacementRule
                    {
                        placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                        position = purchase.transform.position, minDistance = 8f,
                        maxDistance = pass == 0 ? 45 : 100, IgnoreSwarmsArtifact = true
                    };
                    var request = new DirectorSpawnRequest(card, placement, Run.instance.spawnRng)
                    { teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
                    var master = DirectorCore.instance.TrySpawnObject(request);
                    if (!master) continue;
                    var actual = master.GetComponent<CharacterMaster>();
                    // Spawned objects without a CharacterMaster are destroyed and the next card is
                    // tried.
                    if (!actual) { NetworkServer.Destroy(master); continue; }
                    boss = actual; challenger = owner;
                    grace = Time.time + 8f;
                    // Gives the boss BoostHp stacks to raise its health.
                    if (actual.inventory) actual.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 10);
                    // Locked while the fight lasts; Retry unlocks it.
                    purchase.SetAvailable(false);
                    SetMarker("Dark Guardian", master.transform.position);
                    owner.Notice = "Defeat the Dark Guardian to claim the Amulet";
                    return;
                }
            }
            owner.Notice = "The guardian could not deploy. The shrine is ready to retry.";
        }

        internal void Died(CharacterBody victim, bool playerCredit)
        {
            // Ignores deaths from a previous stage and any body other than the current boss.
            if (!Run.instance || stage != Run.instance.stageClearCount || challenger == null || !boss ||
                !victim || victim.master != boss) return;
            var owner = challenger;
            boss = null; challenger = null;
            // A challenger who is no longer a networked player, or a kill without player credit,
            // reopens the shrine instead of awarding the amulet.
            if (!owner.Master || !owner.Master.playerCharacterMasterController ||
                !owner.Master.playerCharacterMasterController.networkUser) { Retry(); return; }
            if (!playerCredit) { Retry(); return; }
            // The shrine stays unavailable and, because finished is set, no further offer is made
            // this stage.
            finished = true;
            Marker = null;
            owner.Gear.Amulet = true;
            owner.Notice = "Obtained · Amulet of the Dark Guardian";
        }

        private void Retry()
        {
            Retire();
            if (shrine)
            {
                shrine.SetAvailable(true);
                SetMarker("Shrine of Combat · Dark Guardian", shrine.transform.position);
            }
        }

        /// <summary>
        /// Clears the fields before destroying anything, so a Died callback fired by the
        /// destruction no longer matches the boss.
        /// </summary>
        private void Retire()
        {
            var master = boss; boss = null; challenger = null;
            if (master && NetworkServer.active)
            {
                var body = master.GetBody(); if (body) NetworkServer.Destroy(body.gameObject);
                NetworkServer.Destroy(master.gameObject);
            }
        }

        /// <summary>
        /// Leaves offered untouched, so the one-in-three rule still applies to the next stage.
        /// </summary>
        private void ClearStage()
        {
            Retire();
            if (shrine)
            {
                shrine.NetworkdisplayNameToken = originalName;
                shrine.NetworkcontextToken = originalPrompt;
            }
            shrine = null;
            inspected = null;
            Marker = null;
            rolled = finished = false;
        }

        /// <summary>
        /// The -1 stage forces a fresh ClearStage on the next Observe, and clearing offered makes
        /// the next offer certain again.
        /// </summary>
        internal void Reset()
        {
            ClearStage();
            stage = -1;
            offered = false;
        }
    }
}
