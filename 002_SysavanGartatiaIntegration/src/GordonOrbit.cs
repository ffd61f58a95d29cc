/*
 * Runs Gordon's orb behaviour on the server, one owner per call. It decides whether orbs should
 * exist and on which body, and keeps the buff stacks that drive GordonOrbView in line. It also
 * tops up a barrier on the host, fires rays at nearby foes, and from Silver rank spreads
 * afflictions between them. State kept between calls lives in GordonWorld: OrbHost plus the
 * NextShield, NextRay and NextButterfly times. Clear is the common exit, so a failed check never
 * leaves orbs on a stale body.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration {
    internal static class GordonOrbit {
        internal static void Clear(GartatiaProgressionRuntime.PlayerState owner) {
            GordonWorld world = owner.Gordon;
            if (world.OrbHost) {
                // Zero stacks on both buffs; GordonOrbView then disposes its visuals on its next
                // frame.
                SinEffects.Set(world.OrbHost, GordonContent.Orbs, 0);
                SinEffects.Set(world.OrbHost, GordonContent.Internal, 0);
            }
            world.OrbHost = null;
        }
        /// <summary>
        /// Server only. Orbs exist only in Internal or Manifested mode while the bond is usable at the
        /// current rank. Any other case clears them.
        /// </summary>
        internal static void UpdateOwner(GartatiaProgressionRuntime.PlayerState owner, GordonWorld world) {
            DoomPower power = default;
            // power stays default if a check before TryAbility fails, but Clear returns before it
            // is read.
            if (!NetworkServer.active || !DoomEffects.Ready || !owner.Master ||
                    !DoomRules.TryAbility(owner.Progress.Snapshot(), AbilityId.Gordon, out power)) {
                Clear(owner); return;
            }
            CharacterBody source = owner.Master.GetBody();
            if (!source || !source.healthComponent || !source.healthComponent.alive ||
                    !world.Bond.Usable(power.Rank) ||
                    (world.Bond.Mode != FamiliarMode.Internal && world.Bond.Mode != FamiliarMode.Manifested)) {
                Clear(owner); return;
            }
            bool self = world.Bond.Mode == FamiliarMode.Internal;
            // In Manifested mode the orbs circle the first actor that has a body.
            CharacterBody host = self ? source : world.Actors.FirstOrDefault(a => a && a.GetBody())?.GetBody();
            if (!host || !host.healthComponent || !host.healthComponent.alive) { Clear(owner); return; }
            // When the host changes, the old host is cleared first and then the new one is
            // recorded.
            if (world.OrbHost != host) { Clear(owner); world.OrbHost = host; }
            // Internal mode gets half the orbs: 7 become 3.
            int orbs = self ? power.Orbs / 2 : power.Orbs;
            SinEffects.Set(host, GordonContent.Orbs, orbs);
            // Internal gives the owner's own body one stack only in Internal mode, and zero
            // otherwise.
            SinEffects.Set(source, GordonContent.Internal, self ? 1 : 0);
            // The view is added once and stays on the host; it hides itself whenever the Orbs
            // count returns to zero.
            if (!host.GetComponent<GordonOrbView>()) host.gameObject.AddComponent<GordonOrbView>();
            if (Time.time >= world.NextShield) {
                world.NextShield = Time.time + 0.5f;
                // The cap is 2.5% of full health per orb, at most 35%, and each 0.5 s tick adds
                // 0.1% per orb without passing it. With 1000 full health and 7 orbs, the cap is
                // 175 and each tick adds 7.
                float cap = host.healthComponent.fullHealth * Mathf.Min(0.35f, orbs * 0.025f);
                host.healthComponent.AddBarrier(Mathf.Min(host.healthComponent.fullHealth * orbs * 0.001f,
                    Mathf.Max(0f, cap - host.healthComponent.barrier)));
            }
            // Only the ray timer gates everything below, so spreading is also checked only on
            // ticks that fire rays.
            if (Time.time < world.NextRay) return;
            world.NextRay = Time.time + power.RayCooldown;
            // Takes up to 12 eligible bodies within 35 units with an unblocked line from the host,
            // nearest first.
            CharacterBody[] targets = CharacterBody.readOnlyInstancesList.Where(b =>
                SinEffects.Eligible(source, b ? b.healthComponent : null) &&
                Vector3.Distance(host.corePosition, b.corePosition) <= 35f &&
                !Physics.Linecast(host.corePosition, b.corePosition, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                .OrderBy(b => Vector3.Distance(host.corePosition, b.corePosition)).Take(12).ToArray();
            if (targets.Length == 0) return;
            // Only a manifested Gordon turns to face the nearest target; orbs on the owner's own
            // body do not.
            if (!self && orbs > 0) GordonFlight.FaceShot(host, targets[0].corePosition);
            for (int i = 0; i < orbs; i++) {
                // Each hit can kill or change bodies, so host and source are checked again before
                // every ray.
                if (!host || !source || !host.healthComponent || !host.healthComponent.alive) break;
                // Orbs take targets in turn, so 5 orbs and 2 targets hit targets 0, 1, 0, 1, 0.
                CharacterBody target = targets[i % targets.Length];
                HealthComponent health = target ? target.healthComponent : null;
                if (!SinEffects.Eligible(source, health)) continue;
                Vector3 origin = GordonOrbView.Position(host.corePosition, i, orbs, GordonOrbView.OrbitTime);
                // Health plus barrier is recorded before the hit, so OnHit runs only when the hit
                // actually lowered it.
                float before = health.combinedHealth + health.barrier;
                DoomCastVisual.EmitRay(origin, target.corePosition,
                    (i & 1) != 0);
                // Damage scales with Step: at Step 5, each ray deals 0.7 + 0.4 = 1.1 times the
                // owner's damage.
                if (SinEffects.Deal(source, health, source.damage * (0.7f + 0.08f * power.Step), false)) {
                    // The target must still own the same eligible HealthComponent after the damage
                    // call.
                    if (target && health && target.healthComponent == health &&
                            SinEffects.Eligible(source, health) && health.combinedHealth + health.barrier < before)
                        PowerEffects.OnHit(owner, health, false);
                }
            }
            // From Silver rank: every 6 s, or every 3 s at Gold, spreads effects from one
            // foe to others. This needs at least two targets.
            if (power.Rank >= Rank.Silver && Time.time >= world.NextButterfly && targets.Length > 1) {
                // The interval is set only when spreading runs, which needs more than one target
                // in this volley.
                world.NextButterfly = Time.time + (power.Rank >= Rank.Gold ? 3 : 6);
                // The origin is the nearest target still alive, because targets are sorted by
                // distance.
                CharacterBody origin = System.Array.Find(targets, b =>
                    b && b.healthComponent && b.healthComponent.alive);
                if (!origin) return;
                int jumps = power.Rank >= Rank.Gold ? 3 : 1;
                // Jumps go to up to 1 foe (3 at Gold) within 15 units of the origin, taken in
                // targets' order.
                foreach (CharacterBody next in targets.Where(b => origin &&
                        origin.healthComponent &&
                        b != origin && b && b.healthComponent && b.healthComponent.alive &&
                        Vector3.Distance(origin.corePosition, b.corePosition) < 15f).Take(jumps)) {
                    Vector3 from = origin.corePosition, to = next.corePosition;
                    Transfer(owner, origin.healthComponent, next.healthComponent);
                    DoomCastVisual.EmitRay(from, to, false);
                }
            }
        }
        static void Transfer(GartatiaProgressionRuntime.PlayerState owner,
                HealthComponent from, HealthComponent to) {
            // Source is read again from the owner's master rather than passed in.
            CharacterBody source = owner.Master.GetBody();
            // Nothing is copied when the new foe is ineligible or TryResistAffliction returns
            // true.
            if (!SinEffects.Eligible(source, to) || SinEffects.TryResistAffliction(to)) return;
            if (from.body.HasBuff(ReaperContent.Necrotic)) {
                // Necrotic is copied only when the origin has the buff and this owner holds at
                // least one of its stacks.
                if ((from.GetComponent<NecroticAffliction>()?.OwnedStacks(source) ?? 0) > 0) NecroticAffliction.ApplyOne(to, source);
            }
            if (from.GetComponent<LeechToxinEffect>()?.OwnedBy(source) == true)
                LeechToxinEffect.Apply(to, source);
            // Only this owner's Sin entry on the origin is read; entries of other owners are left
            // alone.
            SinVictimEffects.Entry sin = from.GetComponent<SinVictimEffects>()?.Find(owner);
            if (sin != null && (sin.Sin > 0 || sin.Wages > 0)) {
                SinVictimEffects host = SinVictimEffects.Get(to);
                SinVictimEffects.Entry copy = host.Own(owner, source);
                // previous is taken before any change, so Applied receives only the net change in
                // this entry's stacks.
                int previous = copy.Sin + copy.Wages;
                // Each kind present on the origin is passed through SinRules.ClampStacks with 1
                // and MaxStacks; kinds absent on the origin keep their value on the target.
                if (sin.Sin > 0) copy.Sin = SinRules.ClampStacks(copy.Sin, 1, SinRules.MaxStacks);
                if (sin.Wages > 0) copy.Wages = SinRules.ClampStacks(copy.Wages, 1,
                    SinRules.MaxStacks);
                host.Publish();
                GartatiaProgressionRuntime.Instance?.Applied(source, copy.Sin + copy.Wages - previous);
            }
            DoomVictimEffects.Entry doom = from.GetComponent<DoomVictimEffects>()?.Find(owner);
            // Doom copying runs whenever this owner has an entry on the origin, and only counts
            // above zero there change the target's entry.
            if (doom != null) {
                DoomVictimEffects host = DoomVictimEffects.Get(to);
                DoomVictimEffects.Entry copy = host.Own(owner, source);
                int previous = copy.Vulnerable + copy.Spirit + copy.Blood + copy.Flesh;
                if (doom.Vulnerable > 0) copy.Vulnerable = SinRules.ClampStacks(
                    copy.Vulnerable, 1, SinRules.MaxStacks);
                if (doom.Spirit > 0) copy.Spirit = SinRules.ClampStacks(
                    copy.Spirit, 1, SinRules.MaxStacks);
                if (doom.Blood > 0) copy.Blood = SinRules.ClampStacks(
                    copy.Blood, 1, SinRules.MaxStacks);
                if (doom.Flesh > 0) copy.Flesh = SinRules.ClampStacks(
                    copy.Flesh, 1, SinRules.MaxStacks);
                host.Publish();
                // The reported change covers all four doom counts together, measured against
                // previous.
                GartatiaProgressionRuntime.Instance?.Applied(source, copy.Vulnerable + copy.Spirit +
                    copy.Blood + copy.Flesh - previous);
            }
        }
    }
}
