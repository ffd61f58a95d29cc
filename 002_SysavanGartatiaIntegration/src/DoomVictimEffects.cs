/*
 * Keeps, for each victim, the doom conditions that each hostile caster has applied, and mirrors
 * their summed counts onto the victim's buffs. Get attaches or reuses the component and registers
 * it in a static set. Reconcile notices stacks that other code removed, trims the entries to match
 * and lets Penitence pay penance. Publish writes the totals back. On the server, Tick reconciles
 * every fixed update, and every half second it grows stacks and deals ruination damage. Price
 * buffs on caster bodies are recomputed across all registered victims, and EffectFailure decides
 * which exceptions a tick may swallow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    public sealed class DoomVictimEffects : MonoBehaviour
    {
        /// <summary>
        /// One caster's share on this victim: four stack counts, two expiry times compared with
        /// Time.time, and a Price that is summed onto both victim and caster.
        /// </summary>
        internal sealed class Entry
        {
            internal GartatiaProgressionRuntime.PlayerState Owner;
            internal CharacterBody Source;
            internal int Vulnerable, Spirit, Blood, Flesh, Price;
            internal float PenitenceUntil, SanctionUntil, NextGrowth;
            /// <summary>
            /// Set only by Grow when the combined stacks actually rose; negative infinity until
            /// then.
            /// </summary>
            internal float LastGrowthTime = float.NegativeInfinity;
        }
        HealthComponent victim;
        readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Last counts written for the six fields, indexed as in Count and Buff; Reconcile compares
        /// live buff counts against these to detect outside removal.
        /// </summary>
        readonly int[] published = new int[6];
        /// <summary>
        /// Every component handed out by Get, until OnDestroy; RefreshPrices and ClearAll walk it.
        /// </summary>
        static readonly HashSet<DoomVictimEffects> active = new HashSet<DoomVictimEffects>();
        /// <summary>
        /// Caster bodies whose Price buff may be nonzero, so they get revisited and reset to zero
        /// after their entries vanish.
        /// </summary>
        static readonly HashSet<CharacterBody> priceSources = new HashSet<CharacterBody>();
        float nextTick;

        /// <summary>
        /// Re-sets victim and reconciles on every call, so stale entries are gone before the caller
        /// reads or adds.
        /// </summary>
        internal static DoomVictimEffects Get(HealthComponent target)
        {
            var component = target.GetComponent<DoomVictimEffects>();
            if (!component) component = target.gameObject.AddComponent<DoomVictimEffects>();
            component.victim = target;
            active.Add(component);
            component.Reconcile();
            return component;
        }
        /// <summary>
        /// An entry counts only while the owner's master still has the recorded body, so a
        /// respawned body invalidates it, and while both sides are alive and hostile.
        /// </summary>
        bool Valid(Entry e) => victim && victim.alive && e.Owner.Master && e.Owner.Master.GetBody() == e.Source && e.Source && e.Source.healthComponent &&
            e.Source.healthComponent.alive && GartatiaProgressionRuntime.Hostile(e.Source, victim.body);
        internal Entry Find(GartatiaProgressionRuntime.PlayerState owner) => entries.Find(e => e.Owner == owner && Valid(e));
        /// <summary>
        /// Drops this owner's entries from an older body, then reuses the valid one or adds a new
        /// one whose first growth comes 8 seconds later.
        /// </summary>
        internal Entry Own(GartatiaProgressionRuntime.PlayerState owner, CharacterBody source)
        {
            entries.RemoveAll(e => e.Owner == owner && e.Source != source);
            var entry = Find(owner);
            if (entry == null) entries.Add(entry = new Entry { Owner = owner, Source = source, NextGrowth = Time.time + 8f });
            return entry;
        }
        /// <summary>
        /// Fields 0 to 3 are stack counts; 4 and 5 are 1 while the timer is running, for example
        /// PenitenceUntil = Time.time + 3 gives 1.
        /// </summary>
        static int Count(Entry e, int field) => field == 0 ? e.Vulnerable : field == 1 ? e.Spirit : field == 2 ? e.Blood : field == 3 ? e.Flesh : field == 4 ? e.PenitenceUntil > Time.time ? 1 : 0 : e.SanctionUntil > Time.time ? 1 : 0;
        static BuffDef Buff(int field) => field == 0 ? DoomEffects.Vulnerable : field == 1 ? DoomEffects.Spirit : field == 2 ? DoomEffects.Blood : field == 3 ? DoomEffects.Flesh : field == 4 ? DoomEffects.Penitence : DoomEffects.Sanction;
        internal void Publish()
        {
            if (!victim || !victim.body) return;
            for (int field = 0; field < 6; ++field)
            {
                // Casters' stacks add up: Blood 3 and Blood 2 publish 5.
                int total = entries.Sum(e => Count(e, field));
                if (field >= 4) total = total > 0 ? 1 : 0; // Penitence and Sanction are independently applied markers
                published[field] = total;
                SinEffects.Set(victim.body, Buff(field), total);
            }
            // The victim shows every entry's Price, while each caster's own Price buff is rebuilt
            // by RefreshPrices from all victims.
            SinEffects.Set(victim.body, DoomEffects.Price, entries.Sum(e => e.Price));
            foreach (var e in entries) if (e.Source) priceSources.Add(e.Source);
            RefreshPrices();
        }
        static void RefreshPrices()
        {
            // Iterates a copy because bodies are removed inside the loop.
            foreach (var body in priceSources.ToArray())
            {
                if (!body) { priceSources.Remove(body); continue; }
                int total = 0;
                foreach (var effects in active)
                {
                    if (!effects || !effects.victim || !effects.victim.alive) continue;
                    foreach (var entry in effects.entries) if (entry.Source == body && effects.Valid(entry)) total += entry.Price;
                }
                SinEffects.Set(body, DoomEffects.Price, total);
                // Set to zero first, then forgotten, so the buff is cleared once.
                if (total == 0) priceSources.Remove(body);
            }
        }
        /// <summary>
        /// When a buff count falls below what was published, the shortfall is taken from entries in
        /// list order. Example: Blood published as 5 (3 + 2), live count 1, delta -4: the first
        /// entry loses 3, the second loses 1.
        /// </summary>
        void Reconcile()
        {
            if (!victim || !victim.body) return;
            foreach (var e in entries.ToArray()) if (!Valid(e)) entries.Remove(e);
            for (int field = 0; field < 6; ++field)
            {
                int delta = victim.body.GetBuffCount(Buff(field)) - published[field];
                // Surplus stacks from elsewhere are not adopted.
                if (delta >= 0) continue;
                int remove = -delta;
                foreach (var e in entries)
                {
                    int cut = Math.Min(remove, Count(e, field));
                    if (cut == 0) continue;
                    // A marker's shortfall of 1 clears every entry's timer.
                    if (field < 4) remove -= cut;
                    if (field == 0) e.Vulnerable -= cut; else if (field == 1) e.Spirit -= cut;
                    else if (field == 2) e.Blood -= cut; else if (field == 3) e.Flesh -= cut;
                    else if (field == 4) e.PenitenceUntil = 0f; else e.SanctionUntil = 0f;
                    if (field < 4) Cleansed(e, cut); // Penitence pays for condition removal, not its own consumption
                }
            }
            // Republishes so published matches the trimmed entries.
            Publish();
        }
        /// <summary>
        /// Only a valid entry with running Penitence pays, at most 16 conditions per call.
        /// </summary>
        void Cleansed(Entry e, int conditions) { if (e.PenitenceUntil > Time.time && Valid(e) && conditions > 0) SinVictimEffects.Get(victim).AddPenance(e.Owner, e.Source, Math.Min(conditions, 16)); }
        /// <summary>
        /// Lets other effect code report removed conditions; each entry receives the same count.
        /// </summary>
        internal void OtherConditionsCleansed(int conditions) { foreach (var e in entries.ToArray()) Cleansed(e, conditions); }
        /// <summary>
        /// Returns distinct condition kinds removed, each field counted once however many casters
        /// hold it. Stacks are zeroed before Penitence is cleared, so Penitence still pays for
        /// them. An ally cleanse also ends Penitence, and ends Sanction only while the victim has
        /// no Penance buff.
        /// </summary>
        internal int Cleanse(bool ally)
        {
            Reconcile();
            int conditions = 0;
            for (int field = 0; field < 4; ++field) if (entries.Any(e => Count(e, field) > 0)) ++conditions;
            foreach (var e in entries)
            {
                int removed = (e.Vulnerable > 0 ? 1 : 0) + (e.Spirit > 0 ? 1 : 0) + (e.Blood > 0 ? 1 : 0) + (e.Flesh > 0 ? 1 : 0);
                e.Vulnerable = e.Spirit = e.Blood = e.Flesh = 0;
                Cleansed(e, removed);
            }
            if (ally)
            {
                if (entries.Any(e => e.PenitenceUntil > Time.time)) ++conditions;
                bool noPenance = victim.body.GetBuffCount(SinEffects.Penance) == 0;
                if (noPenance && entries.Any(e => e.SanctionUntil > Time.time)) ++conditions;
                foreach (var e in entries) { e.PenitenceUntil = 0f; if (noPenance) e.SanctionUntil = 0f; }
            }
            Publish();
            return conditions;
        }
        /// <summary>
        /// Counts kinds, not stacks: up to four doom kinds, three sin kinds, Necrotic only if owned
        /// by the owner's current body, Leech Toxin whoever applied it, plus poison types.
        /// </summary>
        internal int ConditionCount(GartatiaProgressionRuntime.PlayerState owner)
        {
            Reconcile();
            int total = 0;
            var doom = Find(owner);
            if (doom != null) total += (doom.Vulnerable > 0 ? 1 : 0) + (doom.Spirit > 0 ? 1 : 0) + (doom.Blood > 0 ? 1 : 0) + (doom.Flesh > 0 ? 1 : 0);
            var sin = victim.GetComponent<SinVictimEffects>()?.Find(owner);
            if (sin != null) // Wages passes only from its caster to its beneficiary, not any other Gartatia.
                total += (sin.Sin > 0 ? 1 : 0) + (sin.Wages > 0 ? 1 : 0) + (sin.MarkedUntil > Time.time ? 1 : 0);
            if (owner.Master && victim.body.GetBuffCount(ReaperContent.Necrotic) > 0 &&
                (victim.GetComponent<NecroticAffliction>()?.OwnedStacks(owner.Master.GetBody()) ?? 0) > 0) ++total;
            if (victim.body.HasBuff(PowerEffects.LeechToxin)) ++total;
            return total + SinNativeAccess.CountPoisonTypes(victim.body);
        }
        /// <summary>
        /// Measures the entry's stacks plus Necrotic owned by the source before and after clamping
        /// each present count, and reports the difference to the runtime. The extra Necrotic stack
        /// added afterwards is left out of that report but still counts toward LastGrowthTime.
        /// </summary>
        void Grow(Entry e, DoomPower power)
        {
            int own = e.Vulnerable + e.Spirit + e.Blood + e.Flesh + (victim.GetComponent<NecroticAffliction>()?.OwnedStacks(e.Source) ?? 0);
            if (e.Vulnerable > 0) e.Vulnerable = SinRules.ClampStacks(e.Vulnerable, 1, SinRules.MaxStacks);
            if (e.Spirit > 0) e.Spirit = SinRules.ClampStacks(e.Spirit, 1, SinRules.MaxStacks);
            if (e.Blood > 0) e.Blood = SinRules.ClampStacks(e.Blood, 1, SinRules.MaxStacks);
            if (e.Flesh > 0) e.Flesh = SinRules.ClampStacks(e.Flesh, 1, SinRules.MaxStacks);
            int gained = e.Vulnerable + e.Spirit + e.Blood + e.Flesh + (victim.GetComponent<NecroticAffliction>()?.OwnedStacks(e.Source) ?? 0) - own;
            GartatiaProgressionRuntime.Instance?.Applied(e.Source, gained);
            var wages = victim.GetComponent<SinVictimEffects>(); if (wages) wages.GrowExisting(e.Owner);
            int necrotic = victim.GetComponent<NecroticAffliction>()?.OwnedStacks(e.Source) ?? 0;
            if (necrotic > 0 && necrotic < 256 && victim.body.HasBuff(ReaperContent.Necrotic)) NecroticAffliction.ApplyOne(victim, e.Source);
            if (e.Vulnerable + e.Spirit + e.Blood + e.Flesh + (victim.GetComponent<NecroticAffliction>()?.OwnedStacks(e.Source) ?? 0) > own) e.LastGrowthTime = Time.time;
        }
        void FixedUpdate() { Tick(); }
        internal void Tick()
        {
            // Only the server changes state; clients return here.
            if (!NetworkServer.active) return;
            // Clear empties the entries and publishes zeros.
            if (!DoomEffects.Ready || !victim || !victim.alive) { Clear(); return; }
            try
            {
                // Runs every fixed update, before the throttle, so outside removals are caught at
                // once; growth and damage run at most every 0.5 seconds.
                Reconcile();
                if (Time.time < nextTick) return;
                nextTick = Time.time + 0.5f;
                foreach (var e in entries.ToArray())
                {
                    if (!Valid(e)) continue;
                    // NextGrowth moves only when the ability resolves; otherwise the next tick
                    // tries again.
                    if (Time.time >= e.NextGrowth && DoomRules.TryAbility(e.Owner.Progress.Snapshot(), AbilityId.InexorableDoom, out var power))
                    {
                        e.NextGrowth = Time.time + power.GrowthInterval;
                        Grow(e, power);
                    }
                    // Vulnerable is left out. Example: damage 20, marked 3, RuinationTick 0.4
                    // gives 20 × 3 × 0.4 × 0.5 = 12 before the Necrotic multiplier.
                    int marked = e.Spirit + e.Blood + e.Flesh;
                    if (marked > 0 && DoomRules.TryAbility(e.Owner.Progress.Snapshot(), AbilityId.BladeOfDoom, out var ruin))
                        SinEffects.Deal(e.Source, victim, e.Source.damage * marked * ruin.RuinationTick * 0.5f * SinEffects.NecroticMultiplier(e.Source, victim), true);
                }
                Publish();
            }
            catch (Exception error)
            {
                // Recoverable errors are logged once per operation and the next fixed update ticks
                // again; others are rethrown.
                if (!EffectFailure.Recoverable(error)) throw;
                EffectFailure.Reject("Doom target tick", error);
            }
        }
        /// <summary>
        /// Healing is cut only while a valid Sanction runs. Example: 25/100 health leaves missing
        /// 0.75, so 0.1 + 0.5625 × 0.7 = 0.49375 and the result is 0.50625. Full health gives 0.9,
        /// and the floor of 0.2 is reached only at zero health. Max(1, fullHealth) avoids dividing
        /// by zero.
        /// </summary>
        internal float HealingMultiplier()
        {
            if (!victim || !victim.alive || !entries.Any(e => Valid(e) && e.SanctionUntil > Time.time)) return 1f;
            float missing = 1f - Mathf.Clamp01(victim.health / Mathf.Max(1f, victim.fullHealth));
            return 1f - Mathf.Min(.8f, .1f + missing * missing * .7f);
        }
        /// <summary>
        /// Takes the largest Price either way: the source's entries on the target, or the target's
        /// entries on the source when the attacker is itself a victim. It is capped at MaxStacks
        /// and worth 1.5% each, so a price of 10 gives 1.15.
        /// </summary>
        internal static float DamageMultiplier(CharacterBody source, HealthComponent target)
        {
            if (!source || !target || !DoomEffects.Ready) return 1f;
            int price = 0;
            var victim = target.GetComponent<DoomVictimEffects>();
            if (victim) foreach (var e in victim.entries) if (e.Source == source && victim.Valid(e)) price = Math.Max(price, e.Price);
            var attacker = source.healthComponent ? source.healthComponent.GetComponent<DoomVictimEffects>() : null;
            if (attacker) foreach (var e in attacker.entries) if (e.Source == target.body && attacker.Valid(e)) price = Math.Max(price, e.Price);
            return 1f + Math.Min(SinRules.MaxStacks, price) * .015f;
        }
        void Clear() { entries.Clear(); Publish(); }
        /// <summary>
        /// After every victim is cleared and forgotten, RefreshPrices finds no active entries and
        /// zeroes each remembered caster's Price.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var effects in active.ToArray()) if (effects) effects.Clear();
            active.Clear();
            RefreshPrices();
        }
        /// <summary>
        /// Deregisters first, so RefreshPrices in Clear no longer counts this victim.
        /// </summary>
        void OnDestroy() { active.Remove(this); if (NetworkServer.active) Clear(); }
    }

    static class EffectFailure
    {
        static readonly HashSet<string> warned = new HashSet<string>();
        // Never mask process-critical failures or host cancellation.
        internal static bool Recoverable(Exception error)
        {
            while (error is System.Reflection.TargetInvocationException && error.InnerException != null) error = error.InnerException;
            // Reflection wrappers are unwrapped so the inner exception is judged.
            return !(error is OutOfMemoryException) && !(error is StackOverflowException) && !(error is AccessViolationException) && !(error is System.Threading.ThreadAbortException);
        }
        internal static void Reject(string operation, Exception error)
        {
            // The first failure per operation name is logged; later ones stay silent until Reset.
            lock (warned) if (!warned.Add(operation)) return;
            GartatiaPlugin.Warning("Gartatia skipped " + operation + ". Further warnings here are suppressed for this run. " + error);
        }
        internal static void Reset() { lock (warned) warned.Clear(); }
    }
}
