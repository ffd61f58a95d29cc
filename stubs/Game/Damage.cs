// A stand-in for the host, not the host: the game's damage records, proc masks and global damage events. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, WeakPointHit = 1u << 2, BypassBlock = 1u << 3, DoT = 1u << 4,
    }
    [Flags] public enum DamageSource : byte { NoneSpecified = 0, Primary = 1 }

    /// <summary>The damage type with the skill slot it came from.</summary>
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType; public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageSource source) { damageType = type; damageSource = source; }
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageSource.Primary);
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageSource | b.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType & b.damageType, a.damageSource & b.damageSource);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);
        public bool Equals(DamageTypeCombo o) => damageType == o.damageType && damageSource == o.damageSource;
        public override bool Equals(object o) => o is DamageTypeCombo c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(damageType, damageSource);
        public override string ToString() => damageType + "/" + damageSource;
    }

    public enum DamageColorIndex : byte { Default, DeathMark }

    public enum ProcType { Behemoth, ChainLightning, Missile, Rings, BounceNearby }

    /// <summary>One bit per ProcType: which item procs a damage chain has already passed through.</summary>
    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public ulong mask;
        public bool HasProc(ProcType proc) => (mask & (1UL << (int)proc)) != 0;
        public bool Equals(ProcChainMask o) => mask == o.mask;
        public override bool Equals(object o) => o is ProcChainMask m && Equals(m);
        public override int GetHashCode() => mask.GetHashCode();
        public override string ToString() => "ProcChainMask(" + mask + ")";
    }

    public class DamageInfo
    {
        public float damage; public bool crit; public GameObject inflictor; public GameObject attacker; public Vector3 position; public Vector3 force;
        public bool rejected; public float procCoefficient = 1f; public DamageTypeCombo damageType; public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None; public ProcChainMask procChainMask; public bool canRejectForce = true;
        public HurtBox inflictedHurtbox;
    }

    /// <summary>What one damage instance did: who hit whom, and for how much.</summary>
    public class DamageReport
    {
        public readonly DamageInfo damageInfo; public readonly HealthComponent victim; public readonly CharacterBody victimBody;
        public readonly CharacterBody attackerBody; public readonly CharacterMaster attackerMaster; public readonly CharacterMaster attackerOwnerMaster;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None;
        public readonly float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            var attacker = damageInfo?.attacker;
            victimBody = victim ? victim.body : null;
            if (attacker)
            {
                attackerBody = attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    attackerMaster = attackerBody.master;
                    attackerTeamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
                    var owner = attackerMaster ? attackerMaster.minionOwnership : null;
                    attackerOwnerMaster = owner ? owner.ownerMaster : null;
                }
            }
        }
    }

    /// <summary>The game's global event hub: damage, death and the on-hit effect of an item.</summary>
    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager s_Instance;
        public static GlobalEventManager instance
        {
            get
            {
                if (!s_Instance) { var go = new GameObject("GlobalEventManager"); DontDestroyOnLoad(go); s_Instance = go.AddComponent<GlobalEventManager>(); }
                return s_Instance;
            }
        }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onCharacterDeathServer;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
            onCharacterDeathServer?.Invoke(report);
        }

        /// <summary>On-hit effects of the attacker's items on a victim: the one item the stand-in knows slows the victim.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            // The game's version also returns at once when it is not on the server or when the
            // proc coefficient is zero. This stub checks neither.
            if (damageInfo == null || damageInfo.rejected || !damageInfo.attacker || !victim) return;
            var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            var victimBody = victim.GetComponent<CharacterBody>();
            var inventory = attackerBody && attackerBody.master ? attackerBody.master.inventory : null;
            // In the game the slow lasts two seconds per SlowOnHit stack, and the method applies
            // every other on-hit item as well. Here the slow always lasts one second, whatever the
            // stack count.
            if (victimBody && inventory && inventory.GetItemCountEffective(RoR2Content.Items.SlowOnHit) > 0) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow60, 1f);
        }
    }
}
