// A stand-in for the host, not the host: damage over time (bleed, poison, blight, ...) on a victim. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct InflictDotInfo
    {
        public GameObject victimObject; public GameObject attackerObject; public HurtBox hitHurtBox;
        public DotController.DotIndex dotIndex; public float duration; public float damageMultiplier; public float? totalDamage;
        public uint? maxStacksFromAttacker; public ProcChainMask procChainMask;
    }

    /// <summary>The damage-over-time stacks on one victim; it sits on the victim's object and ticks in FixedUpdate (server).</summary>
    public class DotController : NetworkBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, StrongerBurn, Fracture, Count }

        public class DotDef
        {
            public float interval; public float damageCoefficient; public DamageColorIndex damageColorIndex; public BuffDef associatedBuff;
        }

        public class DotStack
        {
            public DotIndex dotIndex; public DotDef dotDef; public GameObject attackerObject; public CharacterBody attackerBody; public TeamIndex attackerTeam;
            public float timer; public float totalDuration; public float damage; public DamageTypeCombo damageType; public ProcChainMask procChainMask;
        }

        static DotDef[] s_DotDefs;
        public static DotDef[] dotDefs => s_DotDefs ??= BuildDefs();
        static DotDef[] BuildDefs()
        {
            var d = new DotDef[(int)DotIndex.Count];
            DotDef Make(float interval, float coefficient, DamageColorIndex color, BuffDef buff) => new DotDef { interval = interval, damageCoefficient = coefficient, damageColorIndex = color, associatedBuff = buff };
            d[(int)DotIndex.Bleed] = Make(.25f, .2f, DamageColorIndex.Bleed, RoR2Content.Buffs.Bleeding);
            d[(int)DotIndex.Burn] = Make(.2f, .1f, DamageColorIndex.Item, RoR2Content.Buffs.OnFire);
            d[(int)DotIndex.Helfire] = Make(.2f, .02f, DamageColorIndex.Item, RoR2Content.Buffs.OnFire);
            d[(int)DotIndex.PercentBurn] = Make(.2f, .1f, DamageColorIndex.Item, RoR2Content.Buffs.OnFire);
            d[(int)DotIndex.Poison] = Make(.333f, .333f, DamageColorIndex.Poison, RoR2Content.Buffs.Poisoned);
            d[(int)DotIndex.Blight] = Make(.333f, .2f, DamageColorIndex.Poison, RoR2Content.Buffs.Blight);
            d[(int)DotIndex.SuperBleed] = Make(.25f, .333f, DamageColorIndex.SuperBleed, RoR2Content.Buffs.SuperBleed);
            d[(int)DotIndex.StrongerBurn] = Make(.2f, .1f, DamageColorIndex.Item, RoR2Content.Buffs.OnFire);
            d[(int)DotIndex.Fracture] = Make(3f, 4f, DamageColorIndex.Void, RoR2Content.Buffs.Fracture);
            return d;
        }
        public static DotDef GetDotDef(DotIndex index) => index >= 0 && index < DotIndex.Count ? dotDefs[(int)index] : null;
        public static DotIndex GetDotDefIndex(BuffDef buffDef)
        {
            if (!buffDef) return DotIndex.None;
            for (int i = 0; i < dotDefs.Length; i++) if (dotDefs[i] != null && dotDefs[i].associatedBuff == buffDef) return (DotIndex)i;
            return DotIndex.None;
        }

        static readonly Dictionary<GameObject, DotController> s_ByVictim = new Dictionary<GameObject, DotController>();
        public static readonly List<DotController> instancesList = new List<DotController>();
        public static event Action<DotController, DotStack> onDotInflictedServerGlobal;

        public GameObject victimObject;
        public CharacterBody victimBody => victimObject ? victimObject.GetComponent<CharacterBody>() : null;
        public HealthComponent victimHealthComponent => victimObject ? victimObject.GetComponent<HealthComponent>() : null;
        private List<DotStack> dotStackList = new List<DotStack>();
        private readonly float[] dotTimers = new float[(int)DotIndex.Count];

        public static DotController FindDotController(GameObject victimObject)
        {
            if (!victimObject) return null;
            if (s_ByVictim.TryGetValue(victimObject, out var c) && c) return c;
            s_ByVictim.Remove(victimObject);
            return null;
        }
        public static bool HasDotActive(GameObject victimObject, DotIndex index) { var c = FindDotController(victimObject); return c && c.HasDotActive(index); }
        public bool HasDotActive(DotIndex index) => dotStackList.Any(s => s.dotIndex == index);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, ProcChainMask procChainMask, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            var info = new InflictDotInfo { victimObject = victimObject, attackerObject = attackerObject, hitHurtBox = hitHurtBox, procChainMask = procChainMask, dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier, maxStacksFromAttacker = maxStacksFromAttacker };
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
                s_ByVictim[inflictDotInfo.victimObject] = controller;
            }
            controller.AddDot(inflictDotInfo);
        }

        void AddDot(InflictDotInfo info)
        {
            var def = GetDotDef(info.dotIndex);
            var attackerBody = info.attackerObject.GetComponent<CharacterBody>();
            float baseDamage = attackerBody ? attackerBody.damage : 0f;
            var stack = new DotStack
            {
                dotIndex = info.dotIndex, dotDef = def, attackerObject = info.attackerObject, attackerBody = attackerBody,
                attackerTeam = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None,
                timer = Math.Max(0f, info.duration), totalDuration = Math.Max(0f, info.duration), procChainMask = info.procChainMask,
                damage = def.damageCoefficient * baseDamage * (info.damageMultiplier == 0f ? 1f : info.damageMultiplier), damageType = DamageType.DoT,
            };
            if (info.totalDamage.HasValue && stack.totalDuration > 0f) stack.damage = info.totalDamage.Value / Math.Max(1f, stack.totalDuration / def.interval);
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
            onDotInflictedServerGlobal?.Invoke(this, stack);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnDotStackAddedServer(DotStack dotStack) { lastAdded = dotStack; }
        internal DotStack lastAdded;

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
            for (int i = 0; i < (int)DotIndex.Count; i++)
            {
                var buff = dotDefs[i]?.associatedBuff; if (!buff || buff.buffIndex == BuffIndex.None) continue;
                if (dotDefs.Take(i).Any(d => d != null && d.associatedBuff == buff)) continue;
                int count = dotStackList.Count(s => s.dotDef.associatedBuff == buff);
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
                var def = dotDefs[i]; if (def == null) continue;
                var stacks = dotStackList.Where(s => (int)s.dotIndex == i).ToList();
                if (stacks.Count == 0) { dotTimers[i] = 0f; continue; }
                dotTimers[i] -= dt;
                if (dotTimers[i] > 0f) continue;
                dotTimers[i] += def.interval;
                foreach (var byAttacker in stacks.GroupBy(s => s.attackerObject))
                {
                    float amount = byAttacker.Sum(s => s.damage);
                    if (amount <= 0f || !health.alive) continue;
                    health.TakeDamage(new DamageInfo
                    {
                        attacker = byAttacker.Key, inflictor = byAttacker.Key, damage = amount, crit = false, procCoefficient = 0f, position = health.body ? health.body.corePosition : transform.position,
                        damageType = DamageType.DoT, damageColorIndex = def.damageColorIndex, dotIndex = (DotIndex)i, procChainMask = byAttacker.First().procChainMask,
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

        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void OnDestroy() { if (victimObject && s_ByVictim.TryGetValue(victimObject, out var c) && c == this) s_ByVictim.Remove(victimObject); }
    }
}
