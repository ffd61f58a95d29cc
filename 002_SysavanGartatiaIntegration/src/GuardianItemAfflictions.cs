/*
 * Uses two Harmony patch pairs that share the thread-static current Contact. A prefix and
 * finalizer around OnHitEnemy set the contact while a qualifying hit is processed and then restore
 * the previous one. A prefix and postfix around SetBuffCount compare the target's stack count
 * before and after the write and pass any increase to GuardianWard.Earn. Saving and restoring
 * through __state keeps an outer contact intact across nested OnHitEnemy calls.
 */
using System;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration
{
    /// <summary>
    /// While an amulet-bearing Gartatia's hit on a hostile target is processed,
    /// every new debuff stack written to that target earns Guardian's Blessing.
    /// DoT buffs and this mod's own buffs are not counted.
    /// </summary>
    internal static class GuardianItemAfflictions
    {
        internal struct Contact { internal CharacterBody Source, Target; }
        /// <summary>
        /// Per thread, so buff writes on another thread never see this hit's contact.
        /// </summary>
        [ThreadStatic] private static Contact current;

        internal static void Install(Harmony hooks)
        {
            var own = typeof(GuardianItemAfflictions);
            hooks.Patch(
                AccessTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitEnemy),
                    new[] { typeof(DamageInfo), typeof(GameObject) }),
                new HarmonyMethod(own, nameof(Begin)), null, null, new HarmonyMethod(own, nameof(End)));
            hooks.Patch(
                AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.SetBuffCount),
                    new[] { typeof(BuffIndex), typeof(int) }),
                new HarmonyMethod(own, nameof(BeforeBuff)),
                new HarmonyMethod(own, nameof(AfterBuff)));
        }

        internal static void Begin(DamageInfo __0, GameObject __1, out Contact __state)
        {
            // Keeps the outer contact for End to restore.
            __state = current;
            // Cleared first, so any early return below leaves no contact and no stacks are
            // credited.
            current = default;
            if (!NetworkServer.active || __0 == null || __0.rejected ||
                !__0.attacker || !__1) return;
            var attacker = __0.attacker.GetComponent<CharacterBody>();
            if (!GartatiaProgressionRuntime.IsGartatia(attacker) || !attacker.master) return;
            var runtime = GartatiaProgressionRuntime.Instance;
            // Only players registered with the runtime who hold the amulet earn blessing stacks.
            if (!runtime || !runtime.Players.TryGetValue(attacker.master.netId.Value, out var owner) ||
                !owner.Gear.Amulet) return;
            var target = __1.GetComponent<CharacterBody>();
            if (target && GartatiaProgressionRuntime.Hostile(attacker, target))
                current = new Contact { Source = attacker, Target = target };
        }

        /// <summary>
        /// Runs as a finalizer, so the contact is restored even if OnHitEnemy throws; the exception
        /// is handed back unchanged.
        /// </summary>
        internal static Exception End(Exception __exception, Contact __state)
        {
            current = __state;
            return __exception;
        }

        internal static void BeforeBuff(CharacterBody __instance, BuffIndex __0, int __1, out int __state)
        {
            // A value of -1 tells AfterBuff to credit nothing.
            __state = -1;
            if (!current.Target || current.Target != __instance || __1 <= 0) return;
            var def = BuffCatalog.GetBuffDef(__0);
            if (!def || !def.isDebuff || def.name.StartsWith("SysavanGartatia", StringComparison.Ordinal) ||
                DotController.GetDotDefIndex(def) != DotController.DotIndex.None) return;
            var previous = __instance.GetBuffCount(__0);
            // Only increases are recorded. Example: a request for 5 stacks on a target holding 2
            // stores 2 here.
            if (__1 > previous) __state = previous;
        }

        internal static void AfterBuff(CharacterBody __instance, BuffIndex __0, int __state)
        {
            if (__state < 0 || !current.Source || current.Target != __instance) return;
            // Reads the count actually present after the call rather than the requested one. In
            // the example above it credits 3, or fewer if the write was limited.
            var created = __instance.GetBuffCount(__0) - __state;
            if (created > 0) GuardianWard.For(current.Source).Earn(created);
        }
    }
}
