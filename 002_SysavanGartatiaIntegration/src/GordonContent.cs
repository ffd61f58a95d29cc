/*
 * Builds and registers Gordon's content: two hidden buffs, a flying body cloned from the Wisp
 * prefab, and a master cloned from the Gartatia master passed in. Register wraps RegisterNative,
 * so a rejected registration or a missing prefab throws, is caught, and leaves MasterPrefab null
 * for other code to test before spawning. The static fields are set as registration proceeds, so
 * Template, Orbs and Internal can hold values even when the master failed. The steps run in a
 * fixed order: buffs, then body, then master, then body and master registration together.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace Sysavan.Gartatia.Integration {
    internal static class GordonContent {
        internal static GameObject MasterPrefab;
        internal static Material Template;
        /// <summary>
        /// Orbs is stacked to count the orbs drawn around a host; Internal is set to 0 or 1 on the
        /// owner's body as a flag.
        /// </summary>
        internal static BuffDef Orbs, Internal;

        /// <summary>
        /// A failure is logged and leaves MasterPrefab null. Buffs already added stay registered,
        /// and Gartatia's own registration still goes ahead.
        /// </summary>
        internal static void Register(GameObject gartatiaMaster, Material template) {
            try {
            RegisterNative(gartatiaMaster, template);
            } catch (Exception e) {
                MasterPrefab = null;
                GartatiaPlugin.Error("Gordon content unavailable; preserving Gartatia registration: " + e);
            }
        }
        static void RegisterNative(GameObject gartatiaMaster, Material template) {
            Template = template;
            Orbs = ScriptableObject.CreateInstance<BuffDef>();
            Orbs.name = "SysavanGordonOrbs"; Orbs.canStack = true;
            Orbs.isHidden = true; Orbs.iconSprite = ReaperContent.Icon;
            Internal = ScriptableObject.CreateInstance<BuffDef>();
            Internal.name = "SysavanGordonInternal"; Internal.isHidden = true;
            Internal.iconSprite = ReaperContent.Icon;
            // Both buffs must be accepted, and because of the short-circuit Internal is never
            // added when Orbs is rejected.
            if (!ContentAddition.AddBuffDef(Orbs) || !ContentAddition.AddBuffDef(Internal))
                throw new InvalidOperationException("Gordon buffs rejected");
            // Use Wisp's native rigidbody flight body as the base for Gordon.
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/WispBody");
            // The clone depends on the Wisp's RigidbodyMotor, which GordonFlight later steers
            // through moveVector.
            if (!source || !source.GetComponent<RigidbodyMotor>())
                throw new InvalidOperationException("Gordon requires native Wisp flight body");
            GameObject body = PrefabAPI.InstantiateClone(source, "SysavanGordonBody");
            CharacterBody stats = body.GetComponent<CharacterBody>();
            stats.baseNameToken = "SYSAVAN_GORDON_NAME"; stats.subtitleNameToken = "";
            // Health grows by level, so at level 3 the base 160 plus two level-ups of 48 gives
            // 256.
            stats.baseMaxHealth = 160f; stats.levelMaxHealth = 48f;
            // Zero base and level damage means the body hits with nothing of its own; orb rays use
            // the owner's damage instead.
            stats.baseDamage = 0f; stats.levelDamage = 0f; stats.baseMoveSpeed = 8f;
            stats.baseRegen = 0f; stats.levelRegen = 0f; stats.preferredPodPrefab = null;
            stats.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) {
                // The machine named Body gets GenericCharacterMain so the body can move, and every
                // other machine is parked in Idle so none of the Wisp's own states run.
                Type state = machine.customName == "Body" ? typeof(GenericCharacterMain) : typeof(Idle);
                machine.initialStateType = new SerializableEntityStateType(state);
                machine.mainStateType = new SerializableEntityStateType(state);
            }
            body.AddComponent<GordonBodyView>();
            body.AddComponent<GordonOrbView>();
            // The master is cloned from Gartatia's. Its AI is then removed or disabled and
            // GordonFlight drives it instead.
            MasterPrefab = PrefabAPI.InstantiateClone(gartatiaMaster, "SysavanGordonMaster");
            // Pointing the cloned master at the new body makes it spawn Gordon rather than
            // Gartatia.
            MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = body;
            // Strip the cloned master's AI so it does not act on its own.
            foreach (RoR2.CharacterAI.AISkillDriver driver in MasterPrefab.GetComponents<RoR2.CharacterAI.AISkillDriver>())
                UnityEngine.Object.DestroyImmediate(driver);
            foreach (RoR2.CharacterAI.BaseAI brain in MasterPrefab.GetComponents<RoR2.CharacterAI.BaseAI>())
                brain.enabled = false;
            foreach (EntityStateMachine machine in MasterPrefab.GetComponents<EntityStateMachine>()) {
                machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
                machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }
            // A rejection here throws into Register's catch, which nulls MasterPrefab even if the
            // body was already added.
            if (!ContentAddition.AddBody(body) || !ContentAddition.AddMaster(MasterPrefab))
                throw new InvalidOperationException("Gordon body/master rejected");
        }
    }
}
