// A stand-in for the host, not the host: damage over time (bleed, poison, blight) on a victim. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's damage over time. InflictDot finds or adds the victim's DotController
    /// and adds a stack. FixedUpdate deals each kind's summed stacks, per attacker, on one timer
    /// per kind and drops expired stacks. RefreshBuffs keeps the victim's debuff counts equal to
    /// the stack counts.
    /// </summary>
    public struct InflictDotInfo
    {
        public GameObject victimObject; public GameObject attackerObject;
        public DotController.DotIndex dotIndex; public float duration; public float damageMultiplier;
        public uint? maxStacksFromAttacker; public ProcChainMask procChainMask;
    }

    /// <summary>The damage-over-time stacks on one victim; it sits on the victim's object and ticks in FixedUpdate (server).</summary>
    public class DotController : NetworkBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Poison, Blight, Count }

        public class DotStack
        {
            public DotIndex dotIndex; public GameObject attackerObject;
            public float timer; public float damage; public ProcChainMask procChainMask;
        }

        /// <summary>Every kind ticks alike: each stack deals a tenth of its attacker's damage every half second.</summary>
        const float Interval = .5f, DamageCoefficient = .1f;
        /// <summary>The debuff that shows a kind's stacks on the victim (none for blight, which nothing inflicts).</summary>
        static BuffDef Buff(DotIndex index) => index == DotIndex.Bleed ? RoR2Content.Buffs.Bleeding : index == DotIndex.Poison ? RoR2Content.Buffs.Poisoned : null;
        public static DotIndex GetDotDefIndex(BuffDef buffDef)
        {
            for (var i = DotIndex.Bleed; i < DotIndex.Count; i++) if (buffDef && Buff(i) == buffDef) return i;
            return DotIndex.None;
        }

        public GameObject victimObject;
        public CharacterBody victimBody => victimObject ? victimObject.GetComponent<CharacterBody>() : null;
        public HealthComponent victimHealthComponent => victimObject ? victimObject.GetComponent<HealthComponent>() : null;
        private List<DotStack> dotStackList = new List<DotStack>();
        private readonly float[] dotTimers = new float[(int)DotIndex.Count];

        public static DotController FindDotController(GameObject victimObject) => victimObject ? victimObject.GetComponent<DotController>() : null;
        public static bool HasDotActive(GameObject victimObject, DotIndex index) { var c = FindDotController(victimObject); return c && c.HasDotActive(index); }
        public bool HasDotActive(DotIndex index) => dotStackList.Any(s => s.dotIndex == index);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, ProcChainMask procChainMask, DotIndex dotIndex, float duration, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            var info = new InflictDotInfo { victimObject = victimObject, attackerObject = attackerObject, procChainMask = procChainMask, dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier, maxStacksFromAttacker = maxStacksFromAttacker };
            InflictDot(ref info);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            if (!NetworkServer.active || !inflictDotInfo.victimObject || !inflictDotInfo.attackerObject) return;
            var health = inflictDotInfo.victimObject.GetComponent<HealthComponent>();
            if (!health || !health.alive || inflictDotInfo.dotIndex <= DotIndex.None || inflictDotInfo.dotIndex >= DotIndex.Count) return;
            var controller = FindDotController(inflictDotInfo.victimObject);
            if (!controller)
            {
                controller = inflictDotInfo.victimObject.AddComponent<DotController>();
                controller.victimObject = inflictDotInfo.victimObject;
            }
            controller.AddDot(inflictDotInfo);
        }

        void AddDot(InflictDotInfo info)
        {
            var attackerBody = info.attackerObject.GetComponent<CharacterBody>();
            float baseDamage = attackerBody ? attackerBody.damage : 0f;
            // Every kind gets the same tenth of attacker damage per half-second tick in this stub,
            // while in the game each kind has its own interval and coefficient (bleed, for one,
            // ticks every quarter second), so damage rates here differ from the game's.
            var stack = new DotStack
            {
                dotIndex = info.dotIndex, attackerObject = info.attackerObject, timer = Math.Max(0f, info.duration), procChainMask = info.procChainMask,
                damage = DamageCoefficient * baseDamage * (info.damageMultiplier == 0f ? 1f : info.damageMultiplier),
            };
            if (info.maxStacksFromAttacker.HasValue)
            {
                var own = dotStackList.Where(s => s.dotIndex == info.dotIndex && s.attackerObject == info.attackerObject).ToList();
                if (own.Count >= info.maxStacksFromAttacker.Value && own.Count > 0)
                {
                    var oldest = own.OrderBy(s => s.timer).First();
                    oldest.timer = Math.Max(oldest.timer, stack.timer); oldest.damage = Math.Max(oldest.damage, stack.damage);
                    return;
                }
            }
            dotStackList.Add(stack);
            RefreshBuffs();
            OnDotStackAddedServer(stack);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnDotStackAddedServer(DotStack dotStack) { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RemoveDotStackAtServer(int index)
        {
            if (index < 0 || index >= dotStackList.Count) return;
            dotStackList.RemoveAt(index);
            RefreshBuffs();
        }

        void RefreshBuffs()
        {
            var body = victimBody; if (!body) return;
            for (var i = DotIndex.Bleed; i < DotIndex.Count; i++)
            {
                var buff = Buff(i); if (!buff || buff.buffIndex == BuffIndex.None) continue;
                int count = dotStackList.Count(s => s.dotIndex == i);
                if (body.GetBuffCount(buff) != count) body.SetBuffCount(buff.buffIndex, count);
            }
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            var health = victimHealthComponent;
            if (!victimObject || !health || !health.alive) { if (!victimObject) { Destroy(this); return; } dotStackList.Clear(); RefreshBuffs(); return; }
            float dt = Time.fixedDeltaTime;
            for (int i = 0; i < (int)DotIndex.Count; i++)
            {
                var stacks = dotStackList.Where(s => (int)s.dotIndex == i).ToList();
                if (stacks.Count == 0) { dotTimers[i] = 0f; continue; }
                dotTimers[i] -= dt;
                if (dotTimers[i] > 0f) continue;
                dotTimers[i] += Interval;
                foreach (var byAttacker in stacks.GroupBy(s => s.attackerObject))
                {
                    float amount = byAttacker.Sum(s => s.damage);
                    if (amount <= 0f || !health.alive) continue;
                    health.TakeDamage(new DamageInfo
                    {
                        attacker = byAttacker.Key, inflictor = byAttacker.Key, damage = amount, crit = false, procCoefficient = 0f, position = health.body ? health.body.corePosition : transform.position,
                        damageType = DamageType.DoT, dotIndex = (DotIndex)i, procChainMask = byAttacker.First().procChainMask,
                    });
                }
            }
            bool removed = false;
            for (int i = dotStackList.Count - 1; i >= 0; i--)
            {
                dotStackList[i].timer -= dt;
                if (dotStackList[i].timer <= 0f) { dotStackList.RemoveAt(i); removed = true; }
            }
            if (removed) RefreshBuffs();
        }
    }
}
