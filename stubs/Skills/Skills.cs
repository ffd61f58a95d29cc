// A stand-in for the host, not the host: skill definitions, families, slots and the locator. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>What a skill is: the state it starts on which machine, its stocks and recharge, its texts and icon.</summary>
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName = "", skillNameToken = "", skillDescriptionToken = "";
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd, isCooldownBlockedUntilManuallyReset;
        public bool cancelSprintingOnActivation = true, canceledFromSprinting, isCombatSkill = true, mustKeyPress;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            if (!isCooldownBlockedUntilManuallyReset && !(beginSkillCooldownOnSkillEnd && skillSlot.stateMachine && skillSlot.stateMachine.state != null && skillSlot.stateMachine.state.GetType() == activationState.stateType))
                skillSlot.RunRecharge(deltaTime);
        }
        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);
        /// <summary>Ready, and the slot's machine has nothing pending and can be interrupted at this skill's priority.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState() && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = activationState.Instantiate();
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }
        /// <summary>Puts the activation state into the slot's machine and uses the stock.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            var body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (body) body.OnSkillActivated(skillSlot);
        }
    }

    /// <summary>The choices for one slot; the first (default) variant is what a slot gets without a loadout.</summary>
    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    /// <summary>
    /// One skill slot of a body: the skill it holds (its family's default unless overridden), the
    /// stocks and the recharge, which ticks every fixed step.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }
        struct SkillOverride { public object source; public SkillDef skillDef; public SkillOverridePriority priority; }

        [SerializeField] SkillFamily _skillFamily;
        public string skillName = "";
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
        readonly List<SkillOverride> skillOverrides = new List<SkillOverride>();

        public int stock;
        public float rechargeStopwatch;
        public int maxStock { get; private set; } = 1;
        public int bonusStockFromBody;
        public float cooldownScale = 1f, flatCooldownReduction, temporaryCooldownPenalty;
        public float baseRechargeInterval => skillDef ? skillDef.GetRechargeInterval(this) : 0f;
        public float finalRechargeInterval { get { float b = baseRechargeInterval; return b <= 0f ? 0f : Mathf.Min(b, Mathf.Max(0.5f, b * cooldownScale - flatCooldownReduction)) + temporaryCooldownPenalty; } }
        public float cooldownRemaining => stock >= maxStock || finalRechargeInterval <= 0f ? 0f : finalRechargeInterval - rechargeStopwatch;
        public int rechargeStock => skillDef ? skillDef.GetRechargeStock(this) : 1;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;
        public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        // Instantiate copies the family but not what the slot holds at run time.
        void Awake() { baseSkill = skillDef = null; skillInstanceData = null; skillOverrides.Clear(); stock = 0; rechargeStopwatch = 0f; EnsureBaseSkill(); }
        void Start() => EnsureBaseSkill();
        void OnDestroy() { if (skillDef) skillDef.OnUnassigned(this); }
        void EnsureBaseSkill() { if (!baseSkill && _skillFamily) SetBaseSkill(_skillFamily.defaultSkillDef); }

        void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime); }

        public void SetBaseSkill(SkillDef newSkillDef) { baseSkill = newSkillDef; Refresh(); }
        void Refresh()
        {
            var chosen = skillOverrides.Count > 0 ? skillOverrides.OrderByDescending(o => o.priority).First().skillDef : baseSkill;
            if (chosen == skillDef) return;
            if (skillDef) skillDef.OnUnassigned(this);
            skillDef = chosen; skillInstanceData = null;
            if (!skillDef) { stock = 0; maxStock = 0; return; }
            skillInstanceData = skillDef.OnAssigned(this);
            RecalculateMaxStock();
            if (skillDef.fullRestockOnAssign) { stock = maxStock; rechargeStopwatch = 0f; }
            else if (skillDef.dontAllowPastMaxStocks) stock = Mathf.Min(stock, maxStock);
        }

        public void RecalculateMaxStock() => maxStock = skillDef ? skillDef.GetMaxStock(this) + bonusStockFromBody : 0;
        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            float interval = finalRechargeInterval;
            rechargeStopwatch += dt;
            if (interval <= 0f || rechargeStopwatch >= interval) { rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f; RestockSteplike(); }
        }
        void RestockSteplike() => stock = Mathf.Min(maxStock, stock + rechargeStock);
        public void AddOneStock() { stock++; }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public void OnExecute() { if (skillDef) skillDef.OnExecute(this); }
        /// <summary>Executes the skill when it can execute; the way every key press and AI order reaches a skill.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }
    }

    /// <summary>The body's four skill slots and its passive.</summary>
    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill GetSkill(SkillSlot skillSlot) => skillSlot switch
        {
            SkillSlot.Primary => primary, SkillSlot.Secondary => secondary, SkillSlot.Utility => utility, SkillSlot.Special => special, _ => null,
        };
    }
}
