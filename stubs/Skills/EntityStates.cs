// A stand-in for the host, not the host: entity states and the machines that run them. Only the members the plug-in calls.
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, Pain, Death }

    /// <summary>A state type by name, as prefabs and skill definitions store it.</summary>
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] string _typeName;
        public SerializableEntityStateType(Type stateType) { _typeName = null; this.stateType = stateType; }
        public SerializableEntityStateType(string typeName) { _typeName = typeName; }
        public Type stateType
        {
            get
            {
                var name = _typeName;
                if (string.IsNullOrEmpty(name)) return null;
                var t = Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(x => x != null);
                return t != null && typeof(EntityState).IsAssignableFrom(t) ? t : null;
            }
            set => _typeName = value != null && typeof(EntityState).IsAssignableFrom(value) ? value.AssemblyQualifiedName : null;
        }
        /// <summary>A new state of this type, or null when the type is unset.</summary>
        public EntityState Instantiate() { var t = stateType; return t == null ? null : (EntityState)Activator.CreateInstance(t); }
    }

    /// <summary>One state of an <see cref="EntityStateMachine"/>: entered, updated every frame, exited.</summary>
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; set; }

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);
        protected CharacterBody characterBody => Get<CharacterBody>();
        protected HealthComponent healthComponent => Get<HealthComponent>();
        protected TeamComponent teamComponent => Get<TeamComponent>();
        protected SkillLocator skillLocator => Get<SkillLocator>();
        protected InputBankTest inputBank => Get<InputBankTest>();
        protected CharacterMotor characterMotor => Get<CharacterMotor>();
        protected CharacterDirection characterDirection => Get<CharacterDirection>();
        protected ModelLocator modelLocator => Get<ModelLocator>();
        T Get<T>() where T : Component { var go = gameObject; return go ? go.GetComponent<T>() : null; }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void Update() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() { var m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : transform ? new Ray(transform.position, transform.forward) : default;
        protected TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.Neutral;
        protected void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection) { var f = aimRay.direction; f.y = 0f; if (f.sqrMagnitude > 0f) characterDirection.forward = f.normalized; }
        }

        // Animation playback is not rebuilt: the animator is told the state, the crossfade and the rate parameter.
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) => PlayOn(GetModelAnimator(), layerName, animationStateName, crossfadeDuration, null, 0f);
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) => PlayOn(GetModelAnimator(), layerName, animationStateName, crossfadeDuration, playbackRateParam, duration);
        static void PlayOn(Animator animator, string layerName, string stateName, float crossfade, string rateParam, float duration)
        {
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) return;
            if (rateParam != null) animator.SetFloat(rateParam, duration > 0f ? 1f / duration : 1f);
            animator.CrossFadeInFixedTime(stateName, crossfade, layer);
        }
    }

    /// <summary>A state with the body's stats read on entry.</summary>
    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (b) { attackSpeedStat = b.attackSpeed; damageStat = b.damage; critStat = b.crit; moveSpeedStat = b.moveSpeed; }
        }
        protected bool RollCrit() => characterBody && Util.CheckRoll(critStat, characterBody.master);
    }

    public interface ISkillState { GenericSkill activatorSkillSlot { get; set; } }

    /// <summary>A state started by a skill; it knows the slot that started it.</summary>
    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    /// <summary>Does nothing until replaced.</summary>
    public class Idle : EntityState { }

    /// <summary>The state a machine holds before its first state and after it is destroyed.</summary>
    public class Uninitialized : EntityState { }

    /// <summary>
    /// The body's main state: on authority it steers the motor from the input bank, jumps, sprints,
    /// and executes the skills whose keys are held (or just pressed, for mustKeyPress skills).
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
        bool jumpInputReceived, sprintInputReceived;
        Vector3 moveVector;
        public override void Update()
        {
            base.Update();
            if (!isAuthority || !inputBank) return;
            moveVector = inputBank.moveVector;
            if (inputBank.jump.justPressed) jumpInputReceived = true;
            sprintInputReceived = inputBank.sprint.down;
            PerformInputs();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection) characterDirection.moveVector = moveVector;
            if (characterBody) characterBody.isSprinting = sprintInputReceived && moveVector.sqrMagnitude > 0f;
            if (jumpInputReceived && characterBody && characterMotor) ProcessJump();
            jumpInputReceived = false;
        }
        protected virtual void ProcessJump()
        {
            if (!characterMotor.isGrounded && characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            characterMotor.Motor.ForceUnground();
            var v = characterMotor.velocity; v.y = characterBody.jumpPower; characterMotor.velocity = v;
            characterMotor.jumpCount++;
        }
        protected virtual void PerformInputs()
        {
            if (!skillLocator) return;
            Handle(skillLocator.primary, inputBank.skill1); Handle(skillLocator.secondary, inputBank.skill2);
            Handle(skillLocator.utility, inputBank.skill3); Handle(skillLocator.special, inputBank.skill4);
        }
        static void Handle(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    /// <summary>The state a body enters when it dies; the body object goes after a while.</summary>
    public class GenericCharacterDeath : BaseState
    {
        public static float bodyPreservationDuration = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= bodyPreservationDuration && gameObject) Destroy(gameObject);
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    namespace GolemMonster
    {
        /// <summary>A monster's laser attack; only its tracer effect (none in the stand-in) is read.</summary>
        public class FireLaser : BaseState { public static GameObject tracerEffectPrefab; }
    }
}

namespace RoR2
{
    using EntityStates;

    /// <summary>
    /// Runs one entity state at a time: a pending state replaces the current one at the next fixed
    /// step (OnExit, then OnEnter), and the current state gets FixedUpdate and Update with the frame.
    /// </summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }

        // A copy made by Instantiate starts afresh: the running state is not part of what is copied.
        void Awake() { state = new Uninitialized { outer = this }; nextState = null; }
        void Start()
        {
            if (nextState != null) SetState(nextState);
            else if (state == null || state is Uninitialized) SetState(initialStateType.Instantiate() ?? new Idle());
        }
        void FixedUpdate() { if (nextState != null) SetState(nextState); state?.FixedUpdate(); }
        void Update() { state?.Update(); }
        void OnDestroy() { if (state != null && !(state is Uninitialized)) { var s = state; state = null; s.OnExit(); } }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            if (old != null) old.OnExit();
            state = newState;
            newState.OnEnter();
        }
        public void SetNextState(EntityState newNextState) { if (newNextState == null) return; newNextState.outer = this; nextState = newNextState; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());
        public bool CanInterruptState(InterruptPriority interruptPriority) => (nextState ?? state ?? new Idle()).GetMinimumInterruptPriority() <= interruptPriority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState); return true;
        }
        public bool HasPendingState() => nextState != null;
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m && string.Equals(m.customName, customName, StringComparison.Ordinal)) return m;
            return null;
        }
    }

    /// <summary>When the body's health reaches zero, puts its death state into its death machine and idles the others.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        bool dead;
        void Awake() => dead = false;
        void FixedUpdate()
        {
            var health = GetComponent<HealthComponent>();
            if (!health) return;
            if (health.alive) dead = false;
            else if (!dead && health.isDeathHandled) OnDeath();
        }
        public void OnDeath()
        {
            dead = true;
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine) machine.SetState(deathState.Instantiate() ?? new GenericCharacterDeath());
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }
    }
}
