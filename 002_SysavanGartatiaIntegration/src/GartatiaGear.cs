/*
 * Turns a player's progression into buffs and wires those buffs into the game through Harmony
 * patches. Register creates the buff definitions and Install applies the patches. Each player
 * keeps one GartatiaGear instance. Its Tick recomputes buff counts whenever the body or the
 * progression revision changes, and it finishes a pending Star Phoenix revival. Damage passes
 * through a prefix and finalizer pair that records the HealthComponent being hit. The health,
 * shield and barrier setter prefixes use that record so a Guardian's ward only absorbs losses
 * caused by that hit. A lethal health write can instead trigger the revival, during which the body
 * neither takes nor deals damage and cannot act. Melee swings are scaled, and each swing gets
 * extra copies that fire whenever it fires.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using global::RoR2;
using HarmonyLib;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>Progression-driven buffs: extra melee strikes, damage bonuses and a one-time revival.</summary>
    internal sealed class GartatiaGear
    {
        internal static BuffDef Hands, Sword, Diamond, Phoenix, Wings, WingsSpread, CloakForm, DoomBlade;
        internal static BuffDef Blessing, Bounty;
        private static Harmony hooks;
        /// <summary>
        /// The HealthComponent whose TakeDamageProcess is running on this thread, or null outside
        /// one.
        /// </summary>
        [ThreadStatic] private static HealthComponent receiving;
        /// <summary>
        /// Maps an original swing to its extra copies. The weak table keeps no swing alive, so the
        /// copies live only as long as the swing they belong to.
        /// </summary>
        private static readonly ConditionalWeakTable<OverlapAttack, HandBatch> handAttacks = new ConditionalWeakTable<OverlapAttack, HandBatch>();

        internal bool Amulet, Charge;
        internal bool InPhoenix { get { return returnsAt > 0f; } }
        private CharacterBody current;
        /// <summary>
        /// The progression revision the current buff counts were built from.
        /// </summary>
        private ulong revision;
        /// <summary>
        /// The best complete rank seen by this instance; it starts at 0, so only ranks above 0 ever
        /// grant a revival.
        /// </summary>
        private int highest;
        /// <summary>
        /// The Time.time at which the revival ends, or 0 when none is pending.
        /// </summary>
        private float returnsAt;

        private sealed class HandBatch
        {
            internal readonly OverlapAttack[] Attacks;
            internal HandBatch(OverlapAttack[] attacks) { Attacks = attacks; }
        }

        internal static void Register()
        {
            Hands = Buff("CloakHands", true, true);
            Sword = Buff("DreadSalvation", true, true);
            Diamond = Buff("HegemonsWill", false, true);
            Wings = Buff("ShadowWings", false, true);
            WingsSpread = Buff("ShadowWingsSpread", false, true);
            CloakForm = Buff("NebulaCloakAppearance", false, true);
            DoomBlade = Buff("AwakenedCloakDagger", false, true);
            Phoenix = Buff("StarPhoenix", false, true);
            Blessing = Buff("GuardiansBlessing", true, false);
            Bounty = Buff("BlessingsBounty", true, false);
            Bounty.buffColor = new Color(0.81f, 0.68f, 0.91f);
        }
        private static BuffDef Buff(string name, bool stack = false, bool hidden = true)
        {
            BuffDef d = ScriptableObject.CreateInstance<BuffDef>();
            d.name = "SysavanGartatia" + name; d.canStack = stack; d.isHidden = hidden; d.iconSprite = ReaperContent.Icon;
            d.buffColor = new Color(0.57f, 0.31f, 0.75f);
            // Throws if the definition is not accepted, so a failed registration stops loading.
            if (!ContentAddition.AddBuffDef(d)) { throw new InvalidOperationException("Rejected Gartatia buff " + name); }
            return d;
        }

        /// <summary>Patches health writes, damage, stats, skill use and melee swings.</summary>
        internal static void Install()
        {
            hooks = new Harmony("sysavan.gartatia.guardian");
            GuardianItemAfflictions.Install(hooks);
            var prefixes = new[] { Tuple.Create(typeof(HealthComponent), "set_Networkhealth", "Health"),
                Tuple.Create(typeof(HealthComponent), "set_Networkshield", "Shield"),
                Tuple.Create(typeof(HealthComponent), "set_Networkbarrier", "Barrier"),
                Tuple.Create(typeof(GenericSkill), "ExecuteIfReady", "CanAct"),
                Tuple.Create(typeof(EquipmentSlot), "PerformEquipmentAction", "CanAct"),
                Tuple.Create(typeof(Interactor), "PerformInteraction", "CanAct"),
                Tuple.Create(typeof(PurchaseInteraction), "OnInteractionBegin", "Purchase") };
            foreach (var patch in prefixes)
            {
                // Purchase prefixes come from GuardianShrine; the others are methods on this class
                // with the listed names.
                Type source = patch.Item1 == typeof(PurchaseInteraction) ? typeof(GuardianShrine) : typeof(GartatiaGear);
                hooks.Patch(AccessTools.Method(patch.Item1, patch.Item2), prefix: new HarmonyMethod(source, patch.Item3));
            }
            hooks.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"),
                prefix: new HarmonyMethod(typeof(GartatiaGear), "BeginDamage"),
                finalizer: new HarmonyMethod(typeof(GartatiaGear), "EndDamage"));
            hooks.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"),
                postfix: new HarmonyMethod(typeof(GartatiaGear), "DoubleDamage"));
            hooks.Patch(AccessTools.Method(typeof(TakaMeleeState), "Attack"),
                postfix: new HarmonyMethod(typeof(GartatiaGear), "PrepareSword"));
            hooks.Patch(AccessTools.Method(typeof(OverlapAttack), "Fire", new[] { typeof(List<HurtBox>) }),
                postfix: new HarmonyMethod(typeof(GartatiaGear), "SwingHands"));
        }

        internal static void Uninstall()
        {
            // Removes only the patches made under this instance's own id.
            if (hooks != null) { hooks.UnpatchAll(hooks.Id); }
            hooks = null;
        }

        internal void Tick(GartatiaProgressionRuntime.PlayerState p)
        {
            CharacterBody b = p.Master.GetBody();
            if (!ContractEvents.Live(b)) { return; }
            // Buff counts are rebuilt only when the body is new or the progression has changed
            // since the last rebuild.
            if (current != b || revision != p.Progress.Revision)
            {
                // A new body cancels any revival still pending for the old one.
                if (current != b) { returnsAt = 0f; }
                current = b; revision = p.Progress.Revision;
                EssenceSnapshot s = p.Progress.Snapshot();
                Rank darkTier = s.Tier(Essence.Dark) ?? Rank.Unranked, completeRank = s.CompleteRank ?? Rank.Unranked;
                int rank = (int)completeRank;
                // Gives Dark tier + 1 hands stacks, clamped to 0..8, only with Hand of the Reaper: tier 2 gives
                // 3 extra strikes.
                Set(b, Hands, s.Has(AbilityId.HandOfTheReaper) ? Math.Min(8, Math.Max(0, (int)darkTier + 1)) : 0);
                // Each Sword stack adds 20% to melee swing damage, so complete rank 3 multiplies
                // it by 1.6.
                Set(b, Sword, Math.Max(0, rank));
                Set(b, Diamond, rank >= 4 ? 1 : 0);
                Set(b, CloakForm, GartatiaProgressionRuntime.IsGartatia(b) && s.Has(AbilityId.CloakOfNight) ? 1 : 0);
                Set(b, DoomBlade, GartatiaProgressionRuntime.IsGartatia(b) && DoomRules.TryAbility(s, AbilityId.BladeOfDoom, out _) ? 1 : 0);
                Set(b, Wings, (int)darkTier >= 3 && s.Has(AbilityId.CloakOfNight) ? 1 : 0);
                // Charge is a flag, so each new best rank grants one revival and unused charges do
                // not pile up.
                if (rank > highest) { highest = rank; Charge = true; p.Notice = "Star Phoenix · one revival ready"; }
            }
            if (returnsAt > 0f && Time.time >= returnsAt)
            {
                returnsAt = 0f;
                // The revival ends by setting health to full and removing the Phoenix buff.
                b.healthComponent.Networkhealth = b.healthComponent.fullHealth;
                Set(b, Phoenix, 0); p.Notice = "Star Phoenix · full health restored";
            }
        }
        private static void Set(CharacterBody b, BuffDef buff, int count)
        {
            // Writes only on a change, so unchanged counts cost no buff update.
            if (b.GetBuffCount(buff) != count) { b.SetBuffCount(buff.buffIndex, count); }
        }
        internal static bool Transformed(CharacterBody b) { return b && Phoenix && b.HasBuff(Phoenix); }
        /// <summary>
        /// Returning false skips the skill, equipment use or interaction while the body is
        /// transformed.
        /// </summary>
        private static bool CanAct(Component __instance) { return !Transformed(__instance.GetComponent<CharacterBody>()); }
        private static bool BeginDamage(HealthComponent __instance, DamageInfo __0, out HealthComponent __state)
        {
            // The previous value is saved before any early return, so EndDamage can restore it
            // even for nested damage calls.
            __state = receiving; receiving = __instance;
            if (!NetworkServer.active || __0 == null) { return true; }
            if (!Transformed(__instance.body) && (!__0.attacker || !Transformed(__0.attacker.GetComponent<CharacterBody>()))) { return true; }
            // Damage to or from a transformed body is marked rejected and the original method is
            // skipped.
            __0.rejected = true; return false;
        }
        private static Exception EndDamage(Exception __exception, HealthComponent __state) { receiving = __state; return __exception; }
        private static void Protect(HealthComponent h, float before, ref float after)
        {
            // Only reductions written during a hit on this same component are offered to the ward;
            // heals and writes outside damage pass through.
            if (!NetworkServer.active || receiving != h || after >= before || !h.body || !h.body.HasBuff(Blessing)) { return; }
            // The ward's return value is added back onto the new value, e.g. a drop from 100 to 70
            // offers 30 and a return of 20 leaves 90.
            GuardianWard ward = h.body.GetComponent<GuardianWard>(); if (ward) { after += ward.Absorb(before - after); }
        }
        private static void Shield(HealthComponent __instance, ref float __0) { Protect(__instance, __instance.shield, ref __0); }
        private static void Barrier(HealthComponent __instance, ref float __0) { Protect(__instance, __instance.barrier, ref __0); }
        private static void Health(HealthComponent __instance, ref float __0)
        {
            Protect(__instance, __instance.health, ref __0);
            CharacterBody body = __instance.body; GartatiaProgressionRuntime.PlayerState p;
            // Acts on a lethal write to a living Gartatia who has a charge or is already reforming.
            if (!NetworkServer.active || __0 > 0f || __instance.health <= 0f || !GartatiaProgressionRuntime.IsGartatia(body) || !body.master ||
                !GartatiaProgressionRuntime.Instance || !GartatiaProgressionRuntime.Instance.Players.TryGetValue(body.master.netId.Value, out p) ||
                !p.Gear.Charge && !p.Gear.InPhoenix) { return; }
            // The write is held at 1 health, or at full health if that is lower, so the body
            // survives.
            __0 = Math.Min(1f, __instance.fullHealth);
            // A reforming body has every lethal write clamped without using up another charge.
            if (p.Gear.InPhoenix) { return; }
            p.Gear.Charge = false;
            // The charge is spent and Tick finishes the revival 10 seconds later.
            p.Gear.returnsAt = Time.time + 10f;
            Set(body, Phoenix, 1); p.Notice = "Star Phoenix · reforming";
        }
        private static void DoubleDamage(CharacterBody __instance)
        {
            // Runs after each stat recalculation, so the doubling applies to the final damage
            // figure every time.
            if (Diamond && __instance.HasBuff(Diamond)) { __instance.damage *= 2f; }
        }
        /// <summary>Scales a melee swing by the sword stacks and queues one extra swing per hands stack.</summary>
        private static void PrepareSword(OverlapAttack __result)
        {
            if (__result == null || !__result.attacker) { return; }
            CharacterBody body = __result.attacker.GetComponent<CharacterBody>();
            if (!GartatiaProgressionRuntime.IsGartatia(body)) { return; }
            // e.g. two Sword stacks turn 100 damage into 140.
            __result.damage *= 1f + 0.2f * body.GetBuffCount(Sword);
            int count = body.GetBuffCount(Hands);
            if (count <= 0) { return; }
            var extra = new OverlapAttack[count];
            for (int i = 0; i < count; i++)
            {
                // The copies share the swing's hitboxes and its already-scaled damage, and each
                // rolls its own crit.
                extra[i] = new OverlapAttack
                {
                    attacker = __result.attacker,
                    inflictor = __result.inflictor,
                    hitBoxGroup = __result.hitBoxGroup,
                    teamIndex = __result.teamIndex,
                    damage = __result.damage,
                    isCrit = Util.CheckRoll(body.crit, body.master),
                    procCoefficient = __result.procCoefficient,
                    damageType = __result.damageType,
                };
            }
            handAttacks.Add(__result, new HandBatch(extra));
        }
        private static void SwingHands(OverlapAttack __instance)
        {
            HandBatch batch;
            if (!handAttacks.TryGetValue(__instance, out batch)) { return; }
            // Runs after every Fire of the original swing, so its copies fire as often as it does.
            // The copies are not in the table themselves, so firing them adds no further copies.
            foreach (OverlapAttack attack in batch.Attacks) { attack.Fire(null); }
        }
    }
}
