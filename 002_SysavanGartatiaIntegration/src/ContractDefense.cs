/*
 * Tracks how much of each health component's barrier came from the "Gordon" origin and splits
 * later barrier loss proportionally so that share can be attributed. Granted must run as barrier
 * is added and Absorbed as it is lost, both reading the shared dictionary until Clear empties it.
 * AllyArmor credits a Hegemony aura owner with a barrier signal for damage added by the aura's
 * armor debt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using BepInEx;
using BepInEx.Configuration;
using Sysavan.Gartatia.Core;
using static Sysavan.Gartatia.Integration.GartatiaProgressionRuntime;

namespace Sysavan.Gartatia.Integration
{
    internal static class ContractDefense
    {
        private static readonly Dictionary<HealthComponent, float> gordonBarrier = new();

        internal static void Granted(HealthComponent health, float added)
        {
            if (ContractEvents.Origin != "Gordon" || added <= 0f) return;
            gordonBarrier.TryGetValue(health, out float current);
            // Clamped to the actual barrier, so barrier 30, tracked 20, added 15 stores 30, not
            // 35.
            gordonBarrier[health] = Mathf.Min(health.barrier, current + added);
        }

        internal static float Absorbed(HealthComponent health, float before, float lost)
        {
            if (lost <= 0f || before <= 0f || !gordonBarrier.TryGetValue(health, out float current)) return 0f;
            current = Mathf.Min(current, before);
            // Loss is split by share: before 100, tracked 40, lost 25 absorbs 10 and leaves 30
            // tracked.
            float absorbed = lost * current / before;
            gordonBarrier[health] = Mathf.Min(health.barrier, Mathf.Max(0f, current - absorbed));
            return absorbed;
        }

        internal static void Clear() => gordonBarrier.Clear();

        internal static void AllyArmor(CharacterBody source, CharacterBody target, DamageInfo damage, float postArmor)
        {
            bool hegemonyAura = SinEffects.Ready && postArmor > 0f &&
                                (damage.damageType.damageType & DamageType.BypassArmor) == 0 &&
                                SinEffects.AuraAlly &&
                                target.HasBuff(SinEffects.AuraAlly);
            if (!hegemonyAura) return;
            GartatiaProgressionRuntime current = Instance;
            if (!current) return;
            // Each stack of the ally aura buff is 0.25 armor of debt.
            float debt = target.GetBuffCount(SinEffects.AuraAlly) * .25f;
            SinPower aura = default;
            // Ordering by netId makes the credited owner the same on every run when several
            // qualify.
            foreach (PlayerState state in current.Players.Values.OrderBy(p => p.Master.netId.Value))
            {
                CharacterBody body = state.Master.GetBody();
                if (body == target || !ContractEvents.Live(body) || !body.teamComponent || !target.teamComponent ||
                    body.teamComponent.teamIndex != target.teamComponent.teamIndex || !Hostile(source, target)) continue;
                if (!SinRules.TryAbility(state.Progress.Snapshot(), AbilityId.Hegemony, out aura)) continue;
                float radius = aura.AuraRadius * (GordonContent.Internal && body.HasBuff(GordonContent.Internal) ? 2 : 1);
                if (Vector3.Distance(body.corePosition, target.corePosition) > radius ||
                    Mathf.Abs(SinRules.AuraArmor(aura, true, 0) - debt) > .1f) continue;
                // Extra damage from reduced armor: armor 10, debt 5 gives factors 0.952 and 0.909,
                // so 100 post-armor damage yields about 4.76.
                float loss = postArmor * (Factor(target.armor - debt) / Factor(target.armor) - 1f);
                // The negated test also stops on NaN.
                if (!(loss > 0f)) break;
                ContractEvents.Owned(state, new ContractSignal
                {
                    Kind = ContractSignalKind.Barrier,
                    Target = ContractEvents.Actor(target),
                    Value = loss,
                    Flags = ContractFlags.Ally,
                    Source = "Hegemony"
                });
                // Only the first qualifying owner is credited.
                break;
            }
            // Negative armor raises the multiplier above 1: armor -50 gives 2 - 100/150, about
            // 1.33.
            float Factor(float armor) => armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
        }

        internal static float ArmorFactor(float armor) => armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
    }

    /// <summary>
    /// Plain data record; Radius defaults to 2 and Label to empty.
    /// </summary>
    internal sealed class ContractBeacon
    {
        internal uint Owner, Mission;
        internal ulong Target;
        internal Vector3 Position;
        internal float Radius = 2f;
        internal string Label = "";
        internal bool Accept, Shared;
    }
}
