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
    /// Content that plug-ins add to the game. Each Add checks what R2API checks (not null, has the component its kind needs,
    /// not already added, no other with the same name) and stores it in a public list, which the game's catalogs read when
    /// they are built: <c>StandInBodies</c>, <c>StandInMasters</c>, <c>StandInSurvivors</c>, <c>StandInSkillDefs</c>,
    /// <c>StandInSkillFamilies</c>, <c>StandInEntityStates</c> (types), <c>StandInBuffDefs</c>, <c>StandInUnlockables</c>,
    /// <c>StandInEffects</c>.
    /// </summary>
    public static class ContentAddition
    {
        public static readonly List<GameObject> StandInBodies = new List<GameObject>();
        public static readonly List<GameObject> StandInMasters = new List<GameObject>();
        public static readonly List<SurvivorDef> StandInSurvivors = new List<SurvivorDef>();
        public static readonly List<SkillDef> StandInSkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> StandInSkillFamilies = new List<SkillFamily>();
        public static readonly List<Type> StandInEntityStates = new List<Type>();
        public static readonly List<BuffDef> StandInBuffDefs = new List<BuffDef>();
        public static readonly List<UnlockableDef> StandInUnlockables = new List<UnlockableDef>();
        public static readonly List<GameObject> StandInEffects = new List<GameObject>();

        static bool Add<T>(List<T> list, T item, string kind, Func<T, string> why = null) where T : UnityEngine.Object
        {
            string reason = !item ? "is null" : list.Contains(item) ? "was already added"
                : item.name.Length > 0 && list.Any(x => x && x.name == item.name) ? "has the same name as one already added" : why?.Invoke(item);
            if (reason != null) { Log.LogError($"{kind} '{(item ? item.name : "null")}' {reason}; it was not added."); return false; }
            list.Add(item);
            return true;
        }
        static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("R2API.ContentManagement");

        public static bool AddBody(GameObject bodyPrefab) => Add(StandInBodies, bodyPrefab, "Body prefab", g => g.GetComponent<CharacterBody>() ? null : "has no CharacterBody");
        public static bool AddMaster(GameObject masterPrefab) => Add(StandInMasters, masterPrefab, "Master prefab", g => g.GetComponent<CharacterMaster>() ? null : "has no CharacterMaster");
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(StandInSurvivors, survivorDef, "SurvivorDef", s => s.bodyPrefab ? null : "has no body prefab");
        public static bool AddSkillDef(SkillDef skillDef) => Add(StandInSkillDefs, skillDef, "SkillDef");
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(StandInSkillFamilies, skillFamily, "SkillFamily");
        public static bool AddBuffDef(BuffDef buffDef) => Add(StandInBuffDefs, buffDef, "BuffDef");
        public static bool AddUnlockableDef(UnlockableDef unlockableDef) => Add(StandInUnlockables, unlockableDef, "UnlockableDef");
        public static bool AddEffect(GameObject effect) => Add(StandInEffects, effect, "Effect prefab", g => g.GetComponent<EffectComponent>() ? null : "has no EffectComponent");
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            var type = typeof(T);
            wasAdded = !type.IsAbstract && !StandInEntityStates.Contains(type);
            if (wasAdded) StandInEntityStates.Add(type); else Log.LogError($"Entity state {type.FullName} is abstract or was already added.");
            return new SerializableEntityStateType(type);
        }
    }

    /// <summary>
    /// Prefabs made at run time. A clone lives under one inactive holder object, as R2API keeps it, so none of its
    /// components wake until it is instantiated; registerNetwork gives its NetworkIdentity an asset id and lists it in
    /// <c>StandInNetworkPrefabs</c>.
    /// </summary>
    public static class PrefabAPI
    {
        static GameObject s_Holder;
        public static readonly List<GameObject> StandInNetworkPrefabs = new List<GameObject>();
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
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }
        public static GameObject CreateEmptyPrefab(string objectName, bool registerNetwork = true)
        {
            var g = new GameObject(objectName);
            g.transform.SetParent(Holder, false);
            if (registerNetwork) { g.AddComponent<NetworkIdentity>(); RegisterNetworkPrefab(g); }
            return g;
        }
        public static void RegisterNetworkPrefab(this GameObject prefab)
        {
            var id = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (id == null) return;
            id.m_AssetId = NetworkHash128.Of(prefab.name);
            if (!StandInNetworkPrefabs.Contains(prefab)) StandInNetworkPrefabs.Add(prefab);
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
        public CompatibilityLevel CompatibilityLevel { get; internal set; }
        public VersionStrictness VersionStrictness { get; internal set; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}
