// A stand-in for the host, not the host: the character body (stats, buffs, positions, the components it carries). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1, ImmuneToVoidDeath = 2048,
        }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);

        // What the prefab declares.
        public string baseNameToken = ""; public string subtitleNameToken = "";
        public BodyFlags bodyFlags; public bool isChampion; public bool rootMotionInMainState;
        public Color bodyColor = Color.clear; public Texture portraitIcon; public GameObject preferredPodPrefab; public SerializableEntityStateType preferredInitialStateType;
        public HullClassification hullClassification;
        public float baseMaxHealth = 100f, levelMaxHealth, baseRegen = 1f, levelRegen;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseJumpPower = 15f;
        public float baseDamage = 12f, levelDamage, baseArmor;
        public int baseJumpCount = 1; public float sprintingSpeedMultiplier = 1.45f; public float radius = 1f;
        public GameObject masterObject; public BodyIndex bodyIndex = BodyIndex.None;

        // What RecalculateStats computes.
        public float level { get; set; } = 1f;
        public float maxHealth { get; set; } public float regen { get; set; }
        public float moveSpeed { get; set; } public float jumpPower { get; set; } public int maxJumpCount { get; set; }
        public float damage { get; set; } public float attackSpeed { get; set; } = 1f; public float crit { get; set; } public float critMultiplier { get; set; } = 2f; public float armor { get; set; }
        public bool statsDirty { get; private set; } = true;

        // State.
        // A sprint change marks the stats dirty: RecalculateStats applies the sprint multiplier.
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; MarkAllStatsDirty(); } } }
        bool sprinting;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isBoss => master && master.isBoss;
        public bool isElite => activeBuffsList.Any(b => BuffCatalog.GetBuffDef(b)?.isElite == true);
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);

        // Components (same object, or found through the master and model).
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;

        // Positions: the body's transform is its centre and its aim origin; the feet are one radius below.
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * radius;
        public Vector3 aimOrigin => corePosition;

        // Buffs: a count per BuffIndex, and timers for timed stacks.
        int[] buffs = Array.Empty<int>();
        public readonly List<BuffIndex> activeBuffsList = new List<BuffIndex>();
        public class TimedBuff { public BuffIndex buffIndex; public float timer; }
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => def && HasBuff(def.buffIndex);
        /// <summary>
        /// Buff changes go through on any peer in this stub. The game's AddBuff and RemoveBuff
        /// return with a warning when they are called off the server.
        /// </summary>
        public void AddBuff(BuffIndex index) { if (index == BuffIndex.None) return; var def = BuffCatalog.GetBuffDef(index); if (def && !def.canStack && HasBuff(index)) return; SetBuffCount(index, GetBuffCount(index) + 1); }
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex index) { if (index != BuffIndex.None && HasBuff(index)) SetBuffCount(index, GetBuffCount(index) - 1); }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }

        /// <summary>Every buff change goes through here.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0 || (int)buffType >= BuffCatalog.buffCount) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, BuffCatalog.buffCount);
            newCount = Math.Max(0, newCount);
            int old = buffs[(int)buffType];
            if (old == newCount) return;
            buffs[(int)buffType] = newCount;
            if (old == 0) activeBuffsList.Add(buffType);
            if (newCount == 0) { activeBuffsList.Remove(buffType); timedBuffs.RemoveAll(t => t.buffIndex == buffType); }
            MarkAllStatsDirty();
        }

        public void AddTimedBuff(BuffDef def, float duration) { if (def) AddTimedBuff(def.buffIndex, duration); }
        public void AddTimedBuff(BuffIndex index, float duration)
        {
            var def = BuffCatalog.GetBuffDef(index); if (!def) return;
            if (!def.canStack && HasBuff(index))
            {
                var t = timedBuffs.FirstOrDefault(x => x.buffIndex == index);
                if (t != null) t.timer = Math.Max(t.timer, duration);
                return;
            }
            AddBuff(index);
            timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        /// <summary>Stats from the base values, the level, the health boost item, a slow, and the stat hook that R2API lets plug-ins add to.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // This stub leaves attack speed, crit and the jump stats at their base values and
            // counts only the BoostHp item. The game's recalculation applies every item and buff
            // that changes a stat.
            statsDirty = false;
            var m = master;
            if (m) level = Math.Max(1f, TeamManager.instance.GetTeamLevel(m.teamIndex));
            float lv = level - 1f;
            var inv = inventory;
            int boostHp = inv ? inv.GetItemCountEffective(RoR2Content.Items.BoostHp) : 0;
            var a = R2API.RecalculateStatsAPI.StandInRaise(this);
            float oldMaxHealth = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * lv) * (1f + .1f * boostHp);
            regen = baseRegen + levelRegen * lv + a.baseRegenAdd;
            float speed = (baseMoveSpeed + levelMoveSpeed * lv) * (1f + a.moveSpeedMultAdd);
            if (isSprinting) speed *= sprintingSpeedMultiplier;
            // A 60% slow leaves 40% of the speed.
            moveSpeed = HasBuff(RoR2Content.Buffs.Slow60) ? speed * .4f : speed;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            damage = (baseDamage + levelDamage * lv) * (1f + a.damageMultAdd);
            armor = baseArmor + a.armorAdd;
            var hc = healthComponent; if (hc) hc.OnStatsChanged(oldMaxHealth);
        }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        internal void OnInventoryChanged()
        {
            // An equipment's passive buff is added when the equipment is gained and removed when it is lost.
            var inv = inventory; var now = inv ? inv.currentEquipmentIndex : EquipmentIndex.None;
            if (now != heldEquipment)
            {
                RemoveBuff(EquipmentCatalog.GetEquipmentDef(heldEquipment)?.passiveBuffDef); heldEquipment = now;
                AddBuff(EquipmentCatalog.GetEquipmentDef(now)?.passiveBuffDef);
            }
            MarkAllStatsDirty();
        }

        EquipmentIndex heldEquipment = EquipmentIndex.None;

        void Awake()
        {
            if (bodyIndex == BodyIndex.None) bodyIndex = BodyCatalog.FindBodyIndex(gameObject);
        }
        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void Start()
        {
            RecalculateStats();
            var hc = healthComponent; if (hc) hc.FillUp();
            OnInventoryChanged();
            if (statsDirty) RecalculateStats();
        }
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (NetworkServer.active)
                for (int i = timedBuffs.Count - 1; i >= 0; i--)
                {
                    if (i >= timedBuffs.Count) continue;
                    var t = timedBuffs[i]; t.timer -= dt;
                    if (t.timer <= 0f) { timedBuffs.Remove(t); RemoveBuff(t.buffIndex); }
                }
            if (statsDirty) RecalculateStats();
        }
        void OnDestroy() { instancesList.Remove(this); }
    }
}
