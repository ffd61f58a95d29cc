// A stand-in for the host, not the host: a body's health, shield and barrier, damage and healing. Only the members the plug-in calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Health, shield and barrier. Every change goes through the Network* setters; damage goes through TakeDamage →
    /// TakeDamageProcess (barrier, then shield, then health), raises the global damage event, and on the first drop to
    /// zero the global death events.
    /// </summary>
    public class HealthComponent : NetworkBehaviour
    {
        public float health; public float shield; public float barrier;
        public bool godMode;
        public float lastHitTime { get; private set; } = -1f;
        public bool isDeathHandled { get; private set; }
        float regenAccumulator; bool filled;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        // No stand-in body has a shield; barrier is capped at full health.
        public float fullShield => 0f;
        public float fullBarrier => fullHealth;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? (health + shield) / fullCombinedHealth : 0f;
        public bool alive => health > 0f;
        public float timeSinceLastHit => lastHitTime < 0f ? float.PositiveInfinity : Time.fixedTime - lastHitTime;

        public float Networkhealth { get => health; [MethodImpl(MethodImplOptions.NoInlining)] set => health = value; }
        public float Networkshield { get => shield; [MethodImpl(MethodImplOptions.NoInlining)] set => shield = value; }
        public float Networkbarrier { get => barrier; [MethodImpl(MethodImplOptions.NoInlining)] set => barrier = value; }

        /// <summary>Damage from any source. As in the game, the attack that dealt it calls the on-hit effects (GlobalEventManager.OnHitEnemy) afterwards.</summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo.rejected) return;
            var b = body;
            if (godMode || b && (b.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || b.HasBuff(RoR2Content.Buffs.Immune) && (damageInfo.damageType.damageType & DamageType.BypassBlock) == 0))
            { damageInfo.rejected = true; return; }
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float amount = damageInfo.damage;
            if (damageInfo.crit && attackerBody) amount *= attackerBody.critMultiplier;
            if (b && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = b.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if (!(amount > 0f)) amount = 0f;
            float remaining = amount;
            if (barrier > 0f && remaining > 0f) { float take = Math.Min(barrier, remaining); Networkbarrier = barrier - take; remaining -= take; }
            if (remaining > 0f)
            {
                float next = health - remaining;
                if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) next = Math.Max(next, Math.Min(1f, health));
                Networkhealth = next;
            }
            lastHitTime = Time.fixedTime;
            var report = new DamageReport(damageInfo, this, amount);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive && !isDeathHandled)
            {
                isDeathHandled = true;
                GlobalEventManager.ServerCharacterDeath(report);
                var m = b ? b.master : null;
                if (m) m.OnBodyDeath(b);
            }
        }

        /// <summary>Restores up to the missing health; returns what was restored.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active || !alive || !(amount > 0f)) return 0f;
            float before = health;
            Networkhealth = Math.Min(health + amount, Math.Max(health, fullHealth));
            return Math.Max(0f, health - before);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBarrier(float value)
        {
            if (!NetworkServer.active || !alive || !(value > 0f)) return;
            Networkbarrier = Math.Min(barrier + value, Math.Max(barrier, fullBarrier));
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            TakeDamage(new DamageInfo
            {
                attacker = killerOverride, inflictor = inflictorOverride, damage = combinedHealth * 10f + 1f, position = transform.position, procCoefficient = 0f,
                damageType = damageType | (DamageType.BypassArmor | DamageType.BypassBlock),
            });
            if (alive) { Networkbarrier = 0f; Networkshield = 0f; Networkhealth = 0f; }
        }

        /// <summary>Called by the body after its stats change: a higher maximum raises health by the difference; the values never exceed the maximum.</summary>
        internal void OnStatsChanged(float oldMaxHealth)
        {
            if (!filled || !alive) return;
            float fh = fullHealth;
            if (fh > oldMaxHealth) Networkhealth = Math.Min(fh, health + (fh - oldMaxHealth));
            if (health > fh) Networkhealth = fh;
            if (barrier > fullBarrier) Networkbarrier = fullBarrier;
        }
        /// <summary>A new body starts full.</summary>
        internal void FillUp()
        {
            if (filled) return;
            filled = true; isDeathHandled = false;
            Networkhealth = fullHealth;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !alive) return;
            var b = body; if (!b) return;
            if (b.regen > 0f && health < fullHealth)
            {
                regenAccumulator += b.regen * Time.fixedDeltaTime;
                if (regenAccumulator >= 1f) { float heal = (float)Math.Floor(regenAccumulator); regenAccumulator -= heal; Heal(heal, default, false); }
            }
        }
    }
}
