// A stand-in for the host, not the host: skill definitions, families, slots and the locator. Only the members the plug-in calls.
using System;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>What a skill is: the state it starts on which machine, its stocks and recharge, its texts and icon.</summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName = "", skillNameToken = "", skillDescriptionToken = "";
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock, rechargeStock, requiredStock, stockToConsume;
        public bool fullRestockOnAssign;
        public bool cancelSprintingOnActivation, canceledFromSprinting, isCombatSkill, mustKeyPress;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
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
        }
    }

    /// <summary>The choices for one slot; the first (default) variant is what a slot gets without a loadout.</summary>
    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = Array.Empty<Variant>();
        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[0].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    /// <summary>
    /// One skill slot of a body: the skill it holds (its family's default), the stocks and the
    /// recharge, which ticks every fixed step.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] SkillFamily _skillFamily;
        public string skillName = "";
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }

        public int stock;
        float rechargeStopwatch;
        int maxStock;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        // Instantiate copies the family but not what the slot holds at run time.
        void Awake() { skillDef = null; stock = 0; rechargeStopwatch = 0f; EnsureSkill(); }
        void Start() => EnsureSkill();
        /// <summary>The slot takes its family's default skill, with a full stock.</summary>
        void EnsureSkill()
        {
            if (skillDef || !_skillFamily) return;
            skillDef = _skillFamily.defaultSkillDef;
            if (!skillDef) return;
            maxStock = skillDef.baseMaxStock;
            if (skillDef.fullRestockOnAssign) { stock = maxStock; rechargeStopwatch = 0f; }
        }

        /// <summary>While short of its stock, the slot regains rechargeStock every recharge interval.</summary>
        void FixedUpdate()
        {
            if (!skillDef) return;
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            float interval = skillDef.baseRechargeInterval;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (interval <= 0f || rechargeStopwatch >= interval) { rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f; stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock); }
        }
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
    }
}
