// A stand-in for the host, not the host: R2API (content addition, prefab cloning, the stat hook, network compatibility). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    /// <summary>
    /// Content that plug-ins add to the game. The kinds the game's catalogs read when they are built are stored in a public
    /// list: <c>StandInBodies</c>, <c>StandInMasters</c>, <c>StandInSurvivors</c>, <c>StandInBuffDefs</c>, <c>StandInUnlockables</c>;
    /// the other kinds are taken and not kept, as nothing looks them up.
    /// </summary>
    public static class ContentAddition
    {
        public static readonly List<GameObject> StandInBodies = new List<GameObject>();
        public static readonly List<GameObject> StandInMasters = new List<GameObject>();
        public static readonly List<SurvivorDef> StandInSurvivors = new List<SurvivorDef>();
        public static readonly List<BuffDef> StandInBuffDefs = new List<BuffDef>();
        public static readonly List<UnlockableDef> StandInUnlockables = new List<UnlockableDef>();

        static bool Add<T>(List<T> list, T item) { list.Add(item); return true; }

        public static bool AddBody(GameObject bodyPrefab) => Add(StandInBodies, bodyPrefab);
        public static bool AddMaster(GameObject masterPrefab) => Add(StandInMasters, masterPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(StandInSurvivors, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => true;
        public static bool AddSkillFamily(SkillFamily skillFamily) => true;
        public static bool AddBuffDef(BuffDef buffDef) => Add(StandInBuffDefs, buffDef);
        public static bool AddUnlockableDef(UnlockableDef unlockableDef) => Add(StandInUnlockables, unlockableDef);
        public static bool AddEffect(GameObject effect) => true;
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = true;
            return new SerializableEntityStateType(typeof(T));
        }
    }

    /// <summary>
    /// Prefabs made at run time. A clone lives under one inactive holder object, as R2API keeps it, so none of its
    /// components wake until it is instantiated.
    /// </summary>
    public static class PrefabAPI
    {
        static GameObject s_Holder;
        static Transform Holder
        {
            get
            {
                if (!s_Holder)
                {
                    s_Holder = new GameObject("PrefabAPI prefabs");
                    s_Holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_Holder);
                    s_Holder.hideFlags = HideFlags.HideAndDontSave;
                }
                return s_Holder.transform;
            }
        }
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            var clone = UnityEngine.Object.Instantiate(g, Holder);
            clone.name = nameToSet;
            return clone;
        }
        public static GameObject CreateEmptyPrefab(string objectName, bool registerNetwork = true)
        {
            var g = new GameObject(objectName);
            g.transform.SetParent(Holder, false);
            if (registerNetwork) g.AddComponent<NetworkIdentity>();
            return g;
        }
    }

    /// <summary>
    /// The stat hook. The game's CharacterBody.RecalculateStats raises <c>GetStatCoefficients</c> (the event's backing field has
    /// the same name) with a fresh <c>StatHookEventArgs</c> and applies the sums; <c>StandInRaise(body)</c> does the raising.
    /// </summary>
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseShieldAdd, shieldMultAdd, baseRegenAdd, regenMultAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, baseJumpPowerAdd, jumpPowerMultAdd;
            public float baseDamageAdd, damageMultAdd, baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedReductionMultAdd;
            public float critAdd, critDamageMultAdd, armorAdd;
            public float levelHealthAdd, levelShieldAdd, levelRegenAdd, levelMoveSpeedAdd, levelDamageAdd, levelAttackSpeedAdd, levelCritAdd, levelArmorAdd;
            public int moveSpeedRootCount;
        }

        /// <summary>Calls every handler (a failing one is logged and skipped) and returns the summed arguments.</summary>
        public static StatHookEventArgs StandInRaise(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            var handler = GetStatCoefficients;
            if (handler == null) return args;
            foreach (StatHookEventHandler d in handler.GetInvocationList())
            {
                try { d(body, args); }
                catch (Exception e) { Debug.LogError("RecalculateStatsAPI: a GetStatCoefficients handler failed: " + e); }
            }
            return args;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk) { }
    }
}
