/*
 * Deals server-side damage over time that stacks per attacker on one victim. ApplyOne checks that
 * the hit is eligible, attaches or reuses a single component on the victim, adds a stack for the
 * source, and mirrors the total into the Necrotic buff. FixedUpdate reconciles that buff against
 * stacks removed from outside, drops entries whose owner is dead or no longer hostile, and deals
 * damage per owner every half second. When the victim dies or goes missing, the component empties
 * its entries, zeroes the buff and destroys itself.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    public sealed class NecroticAffliction : MonoBehaviour
    {
        /// <summary>
        /// Each tick deals owner damage × 0.2 × 0.5 per stack before the multiplier. For example,
        /// damage 12 with 3 stacks gives 3.6 per tick.
        /// </summary>
        internal const float Interval = .5f, DamagePerSecond = .2f;
        private HealthComponent victim;
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// The stack total last written to the buff. Comparing it with the live buff count reveals
        /// stacks that a cleanse removed.
        /// </summary>
        private int published;
        private float clock;

        // Server-only owner admission. Immunity and negation suppress the entire event.
        internal static bool ApplyOne(HealthComponent health, CharacterBody source)
        {
            if (!NetworkServer.active || !health || !health.alive || !health.body ||
                !source || !source.healthComponent || !source.healthComponent.alive || !ReaperContent.Necrotic)
                return false;
            if (health.godMode || health.body.HasBuff(RoR2Content.Buffs.Immune) ||
                health.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return false;
            if (!source.teamComponent || !health.body.teamComponent ||
                !TeamMask.GetEnemyTeams(source.teamComponent.teamIndex).HasTeam(health.body.teamComponent.teamIndex))
                return false;
            if (SinEffects.TryResistAffliction(health)) return false;

            var component = health.GetComponent<NecroticAffliction>();
            if (!component) component = health.gameObject.AddComponent<NecroticAffliction>();
            component.victim = health;
            component.ReconcileCleanse();
            var entry = component.entries.Find(e => e.Owner == source);
            if (entry == null) { entry = new Entry { Owner = source }; component.entries.Add(entry); }
            // Stops at int.MaxValue instead of overflowing.
            if (entry.Stacks < int.MaxValue) entry.Stacks++;
            component.Publish();
            return true;
        }

        internal int OwnedStacks(CharacterBody source) { return entries.Find(e => e.Owner == source)?.Stacks ?? 0; }
        private int Count() {
            var total = 0L; foreach (var entry in entries) total += entry.Stacks;
            // Summing as a long lets many large stack counts clamp to int.MaxValue instead of
            // wrapping.
            return (int)Math.Min(int.MaxValue, total);
        }
        private void ReconcileCleanse()
        {
            if (!victim || !victim.body || !ReaperContent.Necrotic) return;
            var actual = victim.body.GetBuffCount(ReaperContent.Necrotic);
            // Stacks removed from outside are taken from entries in insertion order. With
            // published 5, buff 2 and entries A=2, B=3, A is removed entirely and B drops to 2.
            var removed = Math.Max(0, published - actual);
            for (var i = 0; i < entries.Count && removed > 0;)
            {
                var entry = entries[i];
                var reduction = Math.Min(entry.Stacks, removed);
                entry.Stacks -= reduction; removed -= reduction;
                if (entry.Stacks == 0) entries.RemoveAt(i);
                else i++;
            }
        }
        private void Publish()
        {
            published = Count();
            if (victim && victim.body && ReaperContent.Necrotic)
                victim.body.SetBuffCount(ReaperContent.Necrotic.buffIndex, published);
        }
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!victim || !victim.alive || !victim.body) { Clear(); return; }
            ReconcileCleanse();
            entries.RemoveAll(e => !e.Owner || !e.Owner.healthComponent || !e.Owner.healthComponent.alive ||
                 !e.Owner.teamComponent || !victim.body.teamComponent ||
                 !TeamMask.GetEnemyTeams(e.Owner.teamComponent.teamIndex).HasTeam(victim.body.teamComponent.teamIndex));
            // With no entries left, the timer resets and the buff is published as zero, but the
            // component stays attached until the victim dies or goes missing.
            if (entries.Count == 0) { clock = 0f; Publish(); return; }
            if (Count() != published) Publish();
            clock += Time.fixedDeltaTime;
            // At most four ticks run per physics step, and the leftover clock is clamped to one
            // interval, so a long stall cannot queue a burst of ticks.
            for (var guard = 0; guard < 4 && clock >= Interval && victim.alive; guard++) { clock -= Interval; Tick(); }
            clock = Mathf.Min(clock, Interval);
        }
        private void Tick()
        {
            foreach (var entry in entries)
            {
                // An earlier tick may reenter a death handler and finish the affliction
                // synchronously; the remaining half interval is intentionally not refunded.
                if (!victim) break;
                if (!victim.alive) return;
                if (!entry.Owner || !entry.Owner.healthComponent || !entry.Owner.healthComponent.alive) continue;
                // Owner damage and the stat-card multiplier are read at dispatch time.
                var amount = entry.Owner.damage * DamagePerSecond * Interval * entry.Stacks
                    * SinEffects.NecroticMultiplier(entry.Owner, victim);
                if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) continue;
                // A proc coefficient of zero keeps these ticks from triggering proc effects.
                victim.TakeDamage(new DamageInfo {
                    attacker = entry.Owner.gameObject, inflictor = entry.Owner.gameObject,
                    damage = amount, crit = false, position = victim.body.corePosition, force = Vector3.zero,
                    procCoefficient = 0f,
                    damageType = DamageType.BypassBlock,
                    damageColorIndex = DamageColorIndex.DeathMark, dotIndex = DotController.DotIndex.None,
                    inflictedHurtbox = victim.body.mainHurtBox
                });
            }
        }
        private void Clear()
        {
            entries.Clear();
            Publish();
            Destroy(this);
        }
        /// <summary>
        /// Zeroes the buff whenever the component is destroyed, including destruction that does not
        /// go through Clear.
        /// </summary>
        private void OnDestroy()
        {
            if (NetworkServer.active && victim && victim.body && ReaperContent.Necrotic)
                victim.body.SetBuffCount(ReaperContent.Necrotic.buffIndex, 0);
        }

        private sealed class Entry { internal CharacterBody Owner; internal int Stacks; }
    }
}
