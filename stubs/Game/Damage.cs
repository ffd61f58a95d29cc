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
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, ResetCooldownsOnKill = 1u << 2, SlowOnHit = 1u << 3, WeakPointHit = 1u << 4,
        Stun1s = 1u << 5, BypassBlock = 1u << 6, BypassOneShotProtection = 1u << 7, IgniteOnHit = 1u << 8, BleedOnHit = 1u << 9,
        PoisonOnHit = 1u << 10, BlightOnHit = 1u << 11, AOE = 1u << 12, FruitOnHit = 1u << 13, Silent = 1u << 14, Freeze2s = 1u << 15,
        Shock5s = 1u << 16, CrippleOnHit = 1u << 17, ClayGoo = 1u << 18, ApplyMercExpose = 1u << 19, SuperBleedOnCrit = 1u << 20,
        LunarSecondaryRootOnHit = 1u << 21, OutOfBounds = 1u << 22, GiveSkullOnKill = 1u << 23, DoT = 1u << 24, Nullify = 1u << 25,
        VoidDeath = 1u << 26, BonusToLowHealth = 1u << 27, FallDamage = 1u << 28, LunarRuin = 1u << 29,
    }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 32 }

    /// <summary>The damage type with its extended bits and the skill slot it came from.</summary>
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType; public DamageTypeExtended damageTypeExtended; public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source) { damageType = type; damageTypeExtended = extended; damageSource = source; }
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);
        public bool Equals(DamageTypeCombo o) => damageType == o.damageType && damageTypeExtended == o.damageTypeExtended && damageSource == o.damageSource;
        public override bool Equals(object o) => o is DamageTypeCombo c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(damageType, damageTypeExtended, damageSource);
        public override string ToString() => damageType + "/" + damageTypeExtended + "/" + damageSource;
    }

    public enum DamageColorIndex : byte { Default, Poison, CritHeal, Item, Heal, WeakPoint, Bleed, Sniper, Nearby, SuperBleed, Void, DeathMark, Fragile, Count }

    public enum ProcType
    {
        Behemoth, ChainLightning, Missile, Thorns, Rings, BounceNearby, AACannon, PlasmaCore, HealOnHit, LoaderLightning, BleedOnHit,
        Meatball, LightningStrikeOnHit, FireballsOnHit, HealNova, LunarPotionActivation, Count
    }

    /// <summary>One bit per ProcType: which item procs a damage chain has already passed through.</summary>
    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public ulong mask;
        public void AddProc(ProcType proc) => mask |= 1UL << (int)proc;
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
        public void ModifyDamageInfo(HurtBox.DamageModifier modifier) { if (modifier == HurtBox.DamageModifier.Weak) damageType |= DamageType.WeakPointHit; }
    }

    /// <summary>What one damage instance did: who hit whom, for how much, and what the victim was left with.</summary>
    public class DamageReport
    {
        public readonly DamageInfo damageInfo; public readonly HealthComponent victim; public readonly CharacterBody victimBody; public readonly CharacterMaster victimMaster;
        public readonly GameObject attacker; public readonly CharacterBody attackerBody; public readonly CharacterMaster attackerMaster; public readonly CharacterMaster attackerOwnerMaster;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None; public readonly TeamIndex victimTeamIndex = TeamIndex.None;
        public readonly BodyIndex attackerBodyIndex = BodyIndex.None; public readonly BodyIndex victimBodyIndex = BodyIndex.None;
        public readonly float damageDealt; public readonly float combinedHealthBeforeDamage; public readonly bool isFallDamage; public readonly DotController.DotIndex dotType;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo?.attacker; dotType = damageInfo != null ? damageInfo.dotIndex : DotController.DotIndex.None;
            isFallDamage = damageInfo != null && (damageInfo.damageType.damageType & DamageType.FallDamage) != 0;
            victimBody = victim ? victim.body : null;
            if (victimBody) { victimMaster = victimBody.master; victimBodyIndex = victimBody.bodyIndex; victimTeamIndex = victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None; }
            if (attacker)
            {
                attackerBody = attacker.GetComponent<CharacterBody>();
                if (attackerBody)
                {
                    attackerMaster = attackerBody.master; attackerBodyIndex = attackerBody.bodyIndex;
                    attackerTeamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
                    var owner = attackerMaster ? attackerMaster.minionOwnership : null;
                    attackerOwnerMaster = owner ? owner.ownerMaster : null;
                }
            }
        }
    }

    /// <summary>The game's global event hub: damage, death and on-hit effects of items.</summary>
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
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<CharacterBody> onCharacterLevelUp;
        public static event Action<Interactor, IInteractable, GameObject> OnInteractionsGlobal;

        internal static void ServerDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
            onClientDamageNotified?.Invoke(new DamageDealtMessage { victim = report.victim ? report.victim.gameObject : null, damage = report.damageDealt, attacker = report.attacker, position = report.damageInfo.position, crit = report.damageInfo.crit, damageType = report.damageInfo.damageType, damageColorIndex = report.damageInfo.damageColorIndex });
        }
        internal static void ServerCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
            onCharacterDeathServer?.Invoke(report);
        }
        internal static void RaiseInteraction(Interactor interactor, IInteractable interactable, GameObject target) => OnInteractionsGlobal?.Invoke(interactor, interactable, target);
        internal static void RaiseLevelUp(CharacterBody body) => onCharacterLevelUp?.Invoke(body);

        /// <summary>On-hit effects of the attacker's items on a victim (only the few items the stand-in knows).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || damageInfo.rejected || damageInfo.procCoefficient <= 0f || !damageInfo.attacker || !victim) return;
            var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            var victimBody = victim.GetComponent<CharacterBody>();
            if (!attackerBody || !victimBody) return;
            var master = attackerBody.master; var inventory = master ? master.inventory : null;
            if ((damageInfo.damageType.damageType & DamageType.BleedOnHit) != 0) DotController.InflictDot(victim, damageInfo.attacker, null, damageInfo.procChainMask, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient);
            if ((damageInfo.damageType.damageType & DamageType.PoisonOnHit) != 0) DotController.InflictDot(victim, damageInfo.attacker, null, damageInfo.procChainMask, DotController.DotIndex.Poison, 10f * damageInfo.procCoefficient);
            if ((damageInfo.damageType.damageType & DamageType.BlightOnHit) != 0) DotController.InflictDot(victim, damageInfo.attacker, null, damageInfo.procChainMask, DotController.DotIndex.Blight, 5f * damageInfo.procCoefficient);
            if ((damageInfo.damageType.damageType & DamageType.SlowOnHit) != 0) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow60, 2f);
            if ((damageInfo.damageType.damageType & DamageType.CrippleOnHit) != 0) victimBody.AddTimedBuff(RoR2Content.Buffs.Cripple, 3f);
            if (!inventory) return;
            int bleed = inventory.GetItemCountEffective(RoR2Content.Items.BleedOnHit);
            if (bleed > 0 && !damageInfo.procChainMask.HasProc(ProcType.BleedOnHit) && Util.CheckRoll(10f * bleed * damageInfo.procCoefficient, master))
            {
                var chain = damageInfo.procChainMask; chain.AddProc(ProcType.BleedOnHit);
                DotController.InflictDot(victim, damageInfo.attacker, null, chain, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient);
            }
            int slow = inventory.GetItemCountEffective(RoR2Content.Items.SlowOnHit);
            if (slow > 0) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow60, 2f * slow);
        }

        /// <summary>On-hit effects that do not need a body to be hit (none in the stand-in but the hook itself).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { lastHitAll = hitObject; }
        internal GameObject lastHitAll;
    }

    public class DamageDealtMessage : MessageBase
    {
        public GameObject victim; public float damage; public GameObject attacker; public Vector3 position; public bool crit; public DamageTypeCombo damageType; public DamageColorIndex damageColorIndex;
    }
}
