// A stand-in for the host, not the host: the run (seed, rngs, stage count, time, drop lists), stages and scenes. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using RoR2.Navigation;

namespace RoR2
{
    /// <summary>The game's seeded random generator (xoroshiro128+, seeded through splitmix64).</summary>
    public class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }
        public void ResetSeed(ulong seed)
        {
            ulong x = seed;
            ulong Next() { x += 0x9E3779B97F4A7C15UL; ulong z = x; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
            s0 = Next(); s1 = Next();
        }
        static ulong Rotl(ulong v, int k) => (v << k) | (v >> (64 - k));
        public ulong nextUlong { get { ulong a = s0, b = s1, r = a + b; b ^= a; s0 = Rotl(a, 24) ^ b ^ (b << 16); s1 = Rotl(b, 37); return r; } }
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1u << 24));
        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
        public T NextElementUniform<T>(IList<T> list) => list[RangeInt(0, list.Count)];
    }

    /// <summary>
    /// One run. Create it on a GameObject (host part: <c>Run.StandInBegin(seed)</c>); it sets <c>instance</c>, builds its rngs and drop
    /// lists, begins the first Stage at Start, and counts time while not paused.
    /// </summary>
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }

        public ulong seed;
        public int stageClearCount;
        public Xoroshiro128Plus stageRngGenerator, treasureRng, spawnRng;
        public bool isRunStopwatchPaused { get; set; }
        float runStopwatch; DateTime startTimeUtc = DateTime.UtcNow;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>(), availableTier2DropList = new List<PickupIndex>(), availableTier3DropList = new List<PickupIndex>();

        /// <summary>Host part: starts a run with this seed (0 picks one).</summary>
        public static Run StandInBegin(ulong seed = 0)
        {
            if (instance) Destroy(instance.gameObject);
            var go = new GameObject("Run");
            var run = go.GetComponent<Run>() ?? go.AddComponent<Run>();
            run.SetSeed(seed != 0 ? seed : (ulong)DateTime.UtcNow.Ticks);
            StandInNet.Spawn(go);
            return run;
        }
        public void SetSeed(ulong value)
        {
            seed = value; stageRngGenerator = new Xoroshiro128Plus(seed);
            GenerateStageRNG();
        }
        public void GenerateStageRNG()
        {
            var stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong);
            treasureRng = new Xoroshiro128Plus(stageRng.nextUlong); spawnRng = new Xoroshiro128Plus(stageRng.nextUlong);
        }
        public float GetRunStopwatch() => runStopwatch;
        public DateTime GetStartTimeUtc() => startTimeUtc;
        /// <summary>The difficulty does not grow here, so a cost stays as it is.</summary>
        public int GetDifficultyScaledCost(int baseCost) => baseCost;
        public void BuildDropTable()
        {
            List<PickupIndex> Tier(ItemTier t) => ItemCatalog.ByTier(t).Select(PickupCatalog.FindPickupIndex).Where(p => p.isValid).ToList();
            availableTier1DropList = Tier(ItemTier.Tier1); availableTier2DropList = Tier(ItemTier.Tier2); availableTier3DropList = Tier(ItemTier.Tier3);
        }
        /// <summary>Starts a stage: a new Stage object, with fresh stage rngs.</summary>
        public Stage BeginStage()
        {
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            GenerateStageRNG();
            var go = new GameObject("Stage");
            var stage = go.AddComponent<Stage>();
            // The stage scene's own director and spawn tables (the game's monster table), gone with the stage.
            var director = new GameObject("Director"); director.transform.SetParent(go.transform, false); director.AddComponent<DirectorCore>();
            var info = new GameObject("SceneInfo"); info.transform.SetParent(go.transform, false);
            info.AddComponent<ClassicStageInfo>().monsterCategories = StandInGameAssets.Load<DirectorCardCategorySelection>("dccsStandInMonsters");
            StandInNet.Spawn(go);
            return stage;
        }
        /// <summary>Counts the stage as cleared and begins the next one.</summary>
        public Stage AdvanceStage() { stageClearCount++; return BeginStage(); }

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        void Start()
        {
            startTimeUtc = DateTime.UtcNow;
            BuildDropTable();
            foreach (var user in NetworkUser.readOnlyInstancesList) if (user) user.isParticipating = true;
            if (!Stage.instance) BeginStage();
        }
        void FixedUpdate() { if (!isRunStopwatchPaused) runStopwatch += Time.fixedDeltaTime; }
        void OnDestroy()
        {
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            if (instance == this) instance = null;
        }
        /// <summary>Nothing listens for a player's first master here.</summary>
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledSceneType }

    public class SceneDef : ScriptableObject
    {
        public SceneType sceneType = SceneType.Stage;
    }

    /// <summary>Scenes by name: the active scene is a stage; the host part may add more (StandInRegister).</summary>
    public static class SceneCatalog
    {
        static readonly List<SceneDef> s_Defs = new List<SceneDef>();
        public static SceneDef GetSceneDefFromSceneName(string name) => s_Defs.FirstOrDefault(d => d.name == name);
        public static SceneDef GetSceneDefForCurrentScene() => GetSceneDefFromSceneName(SceneManager.GetActiveScene().name);
        public static SceneDef StandInRegister(string name, SceneType type)
        {
            var d = GetSceneDefFromSceneName(name); if (d) return d;
            d = ScriptableObject.CreateInstance<SceneDef>(); d.name = name; d.sceneType = type;
            s_Defs.Add(d); return d;
        }
        internal static void Init()
        {
            var active = SceneManager.GetActiveScene().name; if (!string.IsNullOrEmpty(active)) StandInRegister(active, SceneType.Stage);
        }
    }

    /// <summary>What the current scene holds for navigation: its node graphs (filled by the host part).</summary>
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
}
