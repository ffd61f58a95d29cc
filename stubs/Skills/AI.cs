// A stand-in for the host, not the host: the monster and ally AI (its targets and skill drivers). Only the members the plug-in calls.
using System;
using System.Linq;
using UnityEngine;

namespace RoR2.CharacterAI
{
    /// <summary>One rule of an AI: when it applies (distance, slot readiness) and what it does. The stand-in's AI only holds them.</summary>
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }
        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady, selectionRequiresTargetLoS;
        public bool activationRequiresTargetLoS, shouldSprint;
        public float minDistance, maxDistance = float.PositiveInfinity, moveInputScale = 1f;
        public TargetType moveTargetType;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public AimType aimType = AimType.AtMoveTarget;
        public ButtonPressType buttonPressType;
    }

    /// <summary>
    /// A master's AI: its current enemy, leader and custom target, and its skill drivers. AI decisions
    /// are not rebuilt: it keeps this state, and acquires the nearest enemy when asked to.
    /// </summary>
    public class BaseAI : MonoBehaviour
    {
        /// <summary>Someone the AI is aware of: a game object and what it carries.</summary>
        public class Target
        {
            readonly BaseAI owner;
            GameObject m_GameObject;
            public Target(BaseAI owner) { this.owner = owner; }
            public GameObject gameObject { get => m_GameObject ? m_GameObject : null; set { if (m_GameObject == value) return; m_GameObject = value; bestHurtBox = null; unset = !value; } }
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public HealthComponent healthComponent => gameObject ? gameObject.GetComponent<HealthComponent>() : null;
            public HurtBox bestHurtBox { get; set; }
            public bool unset { get; private set; } = true;
        }

        public bool fullVision, copyLeaderTarget;
        public float enemyAttentionDuration = 5f;
        public float enemyAttention;
        public Target currentEnemy, leader, customTarget, buddy;
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        // A copy made by Instantiate gets its own targets and its own drivers.
        void Awake()
        {
            currentEnemy = new Target(this); leader = new Target(this); customTarget = new Target(this); buddy = new Target(this);
            skillDrivers = GetComponents<AISkillDriver>();
        }

        public void ReplaceSkillDrivers(AISkillDriver[] newSkillDrivers) => skillDrivers = newSkillDrivers ?? Array.Empty<AISkillDriver>();

        /// <summary>With no live current enemy, takes the nearest enemy bullseye (any distance with full vision, else within 100, in sight).</summary>
        public void ForceAcquireNearestEnemyIfNoCurrentEnemy()
        {
            if (currentEnemy == null) currentEnemy = new Target(this);
            var current = currentEnemy.healthComponent;
            if (current && current.alive) return;
            var self = body;
            if (!self || !self.teamComponent) return;
            var search = new BullseyeSearch
            {
                viewer = self, searchOrigin = self.corePosition, searchDirection = Vector3.zero, teamMaskFilter = TeamMask.GetEnemyTeams(self.teamComponent.teamIndex),
                maxDistanceFilter = fullVision ? float.PositiveInfinity : 100f, filterByLoS = !fullVision, sortMode = BullseyeSearch.SortMode.Distance,
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(self.gameObject);
            var best = search.GetResults().FirstOrDefault();
            currentEnemy.gameObject = best ? best.healthComponent.gameObject : null;
            currentEnemy.bestHurtBox = best;
            if (best) enemyAttention = enemyAttentionDuration;
        }
    }
}
