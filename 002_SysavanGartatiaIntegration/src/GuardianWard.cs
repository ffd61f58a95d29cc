/*
 * Attaches to a body on demand through For and holds that body's Guardian's Blessing. Earn grants
 * points, and Absorb spends them against incoming damage; each cleansed point queues healing into
 * a five-slot ring and marks bounty to end in the slot reached last. FixedUpdate advances the ring
 * once per second, heals from the current slot and finishes expired bounty. Transfer moves a whole
 * blessing to the nearest ally. Stack and bounty buffs are rewritten after each change so they
 * match Protection.
 */
using System;
using Sysavan.Gartatia.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>
    /// Holds a body's Guardian's Blessing, mirrors its stacks and bounty as
    /// buffs, and pays out healing from cleansed points once per second over
    /// five seconds, only while below full health.
    /// </summary>
    public sealed class GuardianWard : MonoBehaviour
    {
        internal readonly GuardianProtection Protection = new();
        /// <summary>
        /// Ring buffers indexed by cursor. Each slot is the healing or the bounty expiry due on a
        /// given one-second tick.
        /// </summary>
        private readonly float[] healing = new float[5];
        private readonly int[] expires = new int[5];
        private int cursor;
        private float next;
        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // The first payout tick comes one second after the component is added.
            next = Time.fixedTime + 1f;
        }

        internal static GuardianWard For(CharacterBody owner) =>
            owner.GetComponent<GuardianWard>() ?? owner.gameObject.AddComponent<GuardianWard>();

        /// <summary>
        /// Example: with fullCombinedHealth 500, each point carries a restore unit of 5.
        /// </summary>
        internal void Earn(int count)
        {
            // Points capture the restore unit at grant time, so a later
            // max-health change does not alter points already held.
            Protection.Grant(count, 0.01 * Math.Max(1f, body.healthComponent.fullCombinedHealth));
            Publish();
        }

        private void Publish()
        {
            // Writes only on a change, which avoids needless buff updates.
            if (body.GetBuffCount(GartatiaGear.Blessing) != Protection.Stacks)
                body.SetBuffCount(GartatiaGear.Blessing.buffIndex, Protection.Stacks);
        }

        internal float Absorb(float amount)
        {
            var absorbed = Protection.Absorb(amount, out var cleansed);
            if (cleansed > 0)
            {
                // The slot four steps ahead of cursor is processed on the fifth tick, after all
                // five healing payouts below.
                expires[(cursor + 4) % 5] += cleansed;
                // Example: fullCombinedHealth 1000 and 2 cleansed points add 2 to every slot, for
                // up to 10 health over five seconds.
                var restore = 0.001f * body.healthComponent.fullCombinedHealth * cleansed;
                for (var delay = 0; delay < healing.Length; delay++)
                    healing[delay] += restore;
                Publish();
                PublishBounty();
            }
            return (float)absorbed;
        }

        /// <summary>
        /// Gives the owner's whole blessing to the nearest living ally within
        /// four metres, if that ally has room for it.
        /// </summary>
        internal static void Transfer(GartatiaProgressionRuntime.PlayerState owner)
        {
            // Only amulet holders who are alive can give a blessing.
            var body = owner.Master.GetBody();
            if (!owner.Gear.Amulet || !ContractEvents.Live(body)) return;
            var source = body.GetComponent<GuardianWard>();
            if (!source || source.Protection.Stacks == 0)
            {
                owner.Notice = "No Guardian’s Blessing to give";
                return;
            }
            CharacterBody best = null;
            var bestDistance = 4f;
            // Keeps the closest living teammate within 4 m; on equal distance, the later member
            // wins.
            foreach (var member in TeamComponent.GetTeamMembers(body.teamComponent.teamIndex))
            {
                var mate = member.body;
                if (mate == body || !ContractEvents.Live(mate)) continue;
                var distance = Vector3.Distance(body.corePosition, mate.corePosition);
                if (distance <= bestDistance) { bestDistance = distance; best = mate; }
            }
            if (!best) { owner.Notice = "Stand within four metres of the ally you want to protect"; return; }
            var target = For(best);
            // GiveTo moves the blessing only when the target's protection has room and returns
            // false otherwise.
            if (!source.Protection.GiveTo(target.Protection))
            { owner.Notice = "That ally has no free blessing slots"; return; }
            source.Publish();
            target.Publish();
            owner.Notice = "Guardian’s Blessing given to " + Util.GetBestBodyName(best.gameObject);
        }

        private void PublishBounty()
        {
            body.SetBuffCount(GartatiaGear.Bounty.buffIndex, Protection.Bounty);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent ||
                !body.healthComponent.alive || Time.fixedTime < next) return;
            // Each slot is read and zeroed before cursor moves on, so a payout skipped at full
            // health is lost.
            var expired = expires[cursor];
            expires[cursor] = 0;
            next = Time.fixedTime + 1f;
            var restore = healing[cursor];
            healing[cursor] = 0f;
            cursor = (cursor + 1) % healing.Length;
            try
            {
                if (restore > 0f && body.healthComponent.health < body.healthComponent.fullHealth)
                    body.healthComponent.Heal(restore, default, false);
            }
            finally
            {
                // Runs in finally, so expired bounty ends even if Heal throws.
                if (expired > 0) { Protection.FinishBounty(expired); PublishBounty(); }
            }
        }
    }
}
