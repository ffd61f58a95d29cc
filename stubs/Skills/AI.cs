// A stand-in for the host, not the host: the monster and ally AI (its targets and skill drivers). Only the members the plug-in calls.
using System;
using System.Linq;
using UnityEngine;

namespace RoR2.CharacterAI
{
    /// <summary>One rule of an AI: when it applies (distance, slot readiness) and what it does. The stand-in's AI only holds them.</summary>
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, CurrentLeader, Custom }
        public enum MovementType { Stop, ChaseMoveTarget }
        public enum AimType { AtMoveTarget }
        public enum ButtonPressType { Hold }
        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady, selectionRequiresTargetLoS;
        public bool activationRequiresTargetLoS, shouldSprint;
        public float minDistance, maxDistance, moveInputScale;
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType;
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
            GameObject m_GameObject;
            public GameObject gameObject { get => m_GameObject ? m_GameObject : null; set => m_GameObject = value; }
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public HealthComponent healthComponent => gameObject ? gameObject.GetComponent<HealthComponent>() : null;
        }

        public bool fullVision, copyLeaderTarget;
        public float enemyAttention;
        public Target currentEnemy, leader, customTarget;
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        // A copy made by Instantiate gets its own targets.
        void Awake()
        {
            currentEnemy = new Target(); leader = new Target(); customTarget = new Target();
        }

        public void ReplaceSkillDrivers(AISkillDriver[] newSkillDrivers) => skillDrivers = newSkillDrivers;

        /// <summary>With no live current enemy, takes the nearest enemy bullseye (any distance with full vision, else in sight).</summary>
        public void ForceAcquireNearestEnemyIfNoCurrentEnemy()
        {
            var current = currentEnemy.healthComponent;
            if (current && current.alive) return;
            var self = body;
            if (!self || !self.teamComponent) return;
            var search = new BullseyeSearch
            {
                viewer = self, searchOrigin = self.corePosition, teamMaskFilter = TeamMask.GetEnemyTeams(self.teamComponent.teamIndex),
                maxDistanceFilter = float.PositiveInfinity, filterByLoS = !fullVision,
            };
            search.RefreshCandidates();
            var best = search.GetResults().FirstOrDefault();
            currentEnemy.gameObject = best ? best.healthComponent.gameObject : null;
        }
    }
}
