// A stand-in for the host, not the host: the run (seed, rngs, stage count, time, difficulty, drop lists), stages and scenes. Only the members the plug-in calls.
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
        public Xoroshiro128Plus(Xoroshiro128Plus other) { s0 = other.s0; s1 = other.s1; }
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

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Count }

    /// <summary>
    /// One run. Create it on a GameObject (host part: <c>Run.StandInBegin(seed)</c>); it sets <c>instance</c>, builds its rngs and drop
    /// lists, raises onRunStartGlobal at Start, begins the first Stage, and counts time while not paused.
    /// </summary>
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, PlayerCharacterMasterController> onPlayerFirstCreatedServer;
        public static event Action<Run> onRunAmbientLevelUp;

        public ulong seed; public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public Xoroshiro128Plus runRNG, nextStageRng, stageRngGenerator, stageRng, bossRewardRng, treasureRng, spawnRng, randomSurvivorOnRespawnRng;
        public float fixedTime; public float time => fixedTime;
        public float difficultyCoefficient { get; private set; } = 1f;
        public float ambientLevel { get; private set; } = 1f;
        public bool isRunStopwatchPaused { get; set; }
        float runStopwatch; DateTime startTimeUtc = DateTime.UtcNow;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>(), availableTier2DropList = new List<PickupIndex>(), availableTier3DropList = new List<PickupIndex>(),
            availableBossDropList = new List<PickupIndex>(), availableLunarItemDropList = new List<PickupIndex>(), availableEquipmentDropList = new List<PickupIndex>();
        public SceneDef nextStageScene;

        /// <summary>Host part: starts a run with this seed (0 picks one).</summary>
        public static Run StandInBegin(ulong seed = 0)
        {
            if (instance) Destroy(instance.gameObject);
            TeamManager.instance.StandInClear();
            var go = new GameObject("Run");
            var run = go.GetComponent<Run>() ?? go.AddComponent<Run>();
            run.SetSeed(seed != 0 ? seed : (ulong)DateTime.UtcNow.Ticks);
            StandInNet.Spawn(go);
            return run;
        }
        public void SetSeed(ulong value)
        {
            seed = value; runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong); stageRngGenerator = new Xoroshiro128Plus(runRNG.nextUlong);
            GenerateStageRNG();
        }
        public void GenerateStageRNG()
        {
            stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong); bossRewardRng = new Xoroshiro128Plus(stageRng.nextUlong);
            treasureRng = new Xoroshiro128Plus(stageRng.nextUlong); spawnRng = new Xoroshiro128Plus(stageRng.nextUlong); randomSurvivorOnRespawnRng = new Xoroshiro128Plus(stageRng.nextUlong);
        }
        public float GetRunStopwatch() => runStopwatch;
        public DateTime GetStartTimeUtc() => startTimeUtc;
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));
        public void RecalculateDifficultyCoefficent()
        {
            float minutes = runStopwatch / 60f;
            float scale = selectedDifficulty == DifficultyIndex.Easy ? 1f : selectedDifficulty == DifficultyIndex.Hard ? 3f : 2f;
            difficultyCoefficient = (1f + .0506f * scale * minutes) * Mathf.Pow(1.15f, stageClearCount);
            float level = Mathf.Min(99f, 1f + (difficultyCoefficient - 1f) / .33f);
            bool up = (int)level > (int)ambientLevel; ambientLevel = level;
            if (up) { TeamManager.instance.SetTeamLevel(TeamIndex.Monster, (uint)level); onRunAmbientLevelUp?.Invoke(this); }
        }
        public void BuildDropTable()
        {
            List<PickupIndex> Tier(ItemTier t) => ItemCatalog.ByTier(t).Select(PickupCatalog.FindPickupIndex).Where(p => p.isValid).ToList();
            availableTier1DropList = Tier(ItemTier.Tier1); availableTier2DropList = Tier(ItemTier.Tier2); availableTier3DropList = Tier(ItemTier.Tier3);
            availableBossDropList = Tier(ItemTier.Boss); availableLunarItemDropList = Tier(ItemTier.Lunar);
            availableEquipmentDropList = EquipmentCatalog.equipmentDefs.Where(e => e.canDrop && !e.isLunar).Select(e => PickupCatalog.FindPickupIndex(e.equipmentIndex)).ToList();
        }
        /// <summary>Starts a stage: a new Stage object for the given (or current) scene, with fresh stage rngs.</summary>
        public Stage BeginStage(SceneDef scene = null)
        {
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            GenerateStageRNG();
            var go = new GameObject("Stage");
            var stage = go.AddComponent<Stage>();
            stage.sceneDef = scene ? scene : SceneCatalog.GetSceneDefForCurrentScene();
            // The stage scene's own director and spawn tables (the game's monster table), gone with the stage.
            var director = new GameObject("Director"); director.transform.SetParent(go.transform, false); director.AddComponent<DirectorCore>();
            var info = new GameObject("SceneInfo"); info.transform.SetParent(go.transform, false);
            info.AddComponent<ClassicStageInfo>().monsterCategories = StandInGameAssets.Load<DirectorCardCategorySelection>("dccsStandInMonsters");
            StandInNet.Spawn(go);
            return stage;
        }
        /// <summary>Counts the stage as cleared and begins the next one.</summary>
        public Stage AdvanceStage(SceneDef nextScene = null) { stageClearCount++; RecalculateDifficultyCoefficent(); return BeginStage(nextScene ?? nextStageScene); }

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        void Start()
        {
            if (seed == 0) SetSeed((ulong)DateTime.UtcNow.Ticks);
            startTimeUtc = DateTime.UtcNow;
            BuildDropTable();
            foreach (var user in NetworkUser.readOnlyInstancesList) if (user) user.isParticipating = true;
            onRunStartGlobal?.Invoke(this);
            if (!Stage.instance) BeginStage();
        }
        void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (!isRunStopwatchPaused) runStopwatch += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }
        void OnDestroy()
        {
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
        internal static void RaisePlayerCreated(PlayerCharacterMasterController pc) { if (instance) onPlayerFirstCreatedServer?.Invoke(instance, pc); }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;
        public SceneDef sceneDef; public float entryTime; public bool completed;
        public float entryStopwatchValue;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        void Start()
        {
            entryTime = Run.instance ? Run.instance.fixedTime : 0f; entryStopwatchValue = Run.instance ? Run.instance.GetRunStopwatch() : 0f;
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
            onStageStartGlobal?.Invoke(this);
        }
    }

    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledSceneType }
    public enum SceneIndex { Invalid = -1 }

    public class SceneDef : ScriptableObject
    {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid; public string baseSceneNameOverride; public SceneType sceneType = SceneType.Stage; public int stageOrder = 1;
        public string nameToken;
        public string cachedName { get => string.IsNullOrEmpty(_cachedName) ? name : _cachedName; set => _cachedName = value; }
        [SerializeField] string _cachedName;
        public string baseSceneName => string.IsNullOrEmpty(baseSceneNameOverride) ? cachedName : baseSceneNameOverride;
    }

    /// <summary>Scenes by name. The game's own stage list is small here; the host part may add more (StandInRegister).</summary>
    public static class SceneCatalog
    {
        static readonly List<SceneDef> s_Defs = new List<SceneDef>();
        public static SceneDef GetSceneDefFromSceneName(string name) => s_Defs.FirstOrDefault(d => d.cachedName == name || d.baseSceneName == name);
        public static SceneDef GetSceneDefForCurrentScene() => GetSceneDefFromSceneName(SceneManager.GetActiveScene().name);
        public static SceneDef StandInRegister(string name, SceneType type, int stageOrder = 1)
        {
            var d = GetSceneDefFromSceneName(name); if (d) return d;
            d = ScriptableObject.CreateInstance<SceneDef>(); d.name = name; d.cachedName = name; d.sceneType = type; d.stageOrder = stageOrder; d.nameToken = "MAP_" + name.ToUpperInvariant() + "_TITLE";
            d.sceneDefIndex = (SceneIndex)s_Defs.Count; s_Defs.Add(d); return d;
        }
        internal static void Init()
        {
            StandInRegister("title", SceneType.Menu, 0); StandInRegister("lobby", SceneType.Menu, 0);
            StandInRegister("golemplains", SceneType.Stage, 1); StandInRegister("blackbeach", SceneType.Stage, 1); StandInRegister("goolake", SceneType.Stage, 2);
            StandInRegister("frozenwall", SceneType.Stage, 3); StandInRegister("dampcavesimple", SceneType.Stage, 4); StandInRegister("skymeadow", SceneType.Stage, 5);
            StandInRegister("bazaar", SceneType.Intermission, 0); StandInRegister("moon2", SceneType.Stage, 6);
            var active = SceneManager.GetActiveScene().name; if (!string.IsNullOrEmpty(active)) StandInRegister(active, SceneType.Stage, 1);
        }
    }

    /// <summary>What the current scene holds for navigation: its node graphs (filled by the host part).</summary>
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes; public NodeGraph airNodes; public NodeGraph railNodes;
        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType type) => type == MapNodeGroup.GraphType.Ground ? groundNodes : type == MapNodeGroup.GraphType.Air ? airNodes : railNodes;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
}
