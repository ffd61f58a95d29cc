// A stand-in for the host, not the host: spawn cards, director cards and placement. The directors decide nothing; TrySpawnObject places a card's prefab. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Navigation;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's spawn cards and director. DirectorCore.TrySpawnObject asks TryPlace for
    /// a point, then has the card's DoSpawn build the object and records the result in
    /// spawnedObjects. No director here chooses or pays for cards.
    /// </summary>
    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult { public GameObject spawnedInstance; public bool success; }
        public GameObject prefab; public HullClassification hullSize = HullClassification.Human;
        public int directorCreditCost;
        /// <summary>Instantiates the prefab at the position (a character card makes a master with its body).</summary>
        public virtual SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            var go = Instantiate(prefab, position, rotation);
            if (go.GetComponent<NetworkIdentity>() && NetworkServer.active) NetworkServer.Spawn(go);
            return new SpawnResult { spawnedInstance = go, success = true };
        }
    }

    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites; public bool forbiddenAsBoss;
        public override SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            var master = new MasterSummon
            {
                masterPrefab = prefab, position = position, rotation = rotation, summonerBodyObject = request?.summonerBodyObject,
                teamIndexOverride = request?.teamIndexOverride ?? TeamIndex.Monster,
            }.Perform();
            return new SpawnResult { spawnedInstance = master ? master.gameObject : null, success = master };
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, ApproximateSimple, NearestNode, Random, RandomNormalized }
        public PlacementMode placementMode = PlacementMode.Direct; public Vector3? position; public float minDistance; public float maxDistance;
        public bool IgnoreSwarmsArtifact;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard; public DirectorPlacementRule placementRule; public Xoroshiro128Plus rng; public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride; public bool ignoreTeamMemberLimit;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng) { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
    }

    /// <summary>Places spawn requests. Direct uses the position; the approximate modes pick a point between the min and max distance
    /// (snapped to the nearest ground node when the scene has a node graph, else on the flat ground).</summary>
    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        public readonly List<GameObject> spawnedObjects = new List<GameObject>();
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            if (!NetworkServer.active || request?.spawnCard == null || !request.spawnCard.prefab) return null;
            if (!TryPlace(request.placementRule, request.spawnCard, request.rng, out var position)) return null;
            var result = request.spawnCard.DoSpawn(position, Quaternion.identity, request);
            if (!result.success || !result.spawnedInstance) return null;
            spawnedObjects.Add(result.spawnedInstance);
            return result.spawnedInstance;
        }

        static bool TryPlace(DirectorPlacementRule rule, SpawnCard card, Xoroshiro128Plus rng, out Vector3 position)
        {
            var target = rule.position ?? Vector3.zero;
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Direct) { position = target; return true; }
            // Random and NearestNode fall into the same ring search as the approximate modes in
            // this stub, while in the game Random picks any node of the ground graph.
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            float min = Math.Max(0f, rule.minDistance), max = Math.Max(min, rule.maxDistance);
            for (int attempt = 0; attempt < 16; attempt++)
            {
                float angle = rng.RangeFloat(0f, 360f) * Mathf.Deg2Rad, distance = rng.RangeFloat(min, max);
                var candidate = new Vector3(target.x + Mathf.Cos(angle) * distance, target.y, target.z + Mathf.Sin(angle) * distance);
                if (graph)
                {
                    var node = graph.FindClosestNode(candidate, card.hullSize, max);
                    if (!node.isValid || !graph.GetNodePosition(node, out var at)) continue;
                    float d = Vector3.Distance(new Vector3(at.x, target.y, at.z), target);
                    if (d < min || d > max) continue;
                    position = at; return true;
                }
                if (Physics.Raycast(candidate + Vector3.up * 50f, Vector3.down, out var hit, 1000f, LayerIndex.world.mask)) { position = hit.point; return true; }
            }
            position = target;
            return false;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public SpawnCard GetSpawnCard() => spawnCard;
        /// <summary>
        /// IsAvailable here only checks that a spawn card is set, while the game's card also checks
        /// its unlock and stage requirements.
        /// </summary>
        public bool IsAvailable() => spawnCard;
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable] public struct Category { public string name; public DirectorCard[] cards; }
        public Category[] categories = Array.Empty<Category>();
        /// <summary>The selection weight is not used here (the director picks nothing).</summary>
        public int AddCategory(string name, float selectionWeight) { categories = categories.Append(new Category { name = name, cards = Array.Empty<DirectorCard>() }).ToArray(); return categories.Length - 1; }
        public int AddCard(int categoryIndex, DirectorCard card) { if (categoryIndex < 0 || categoryIndex >= categories.Length) return -1; categories[categoryIndex].cards = (categories[categoryIndex].cards ?? Array.Empty<DirectorCard>()).Append(card).ToArray(); return categories[categoryIndex].cards.Length - 1; }
    }

    public class DccsPool : ScriptableObject
    {
        [Serializable] public class PoolEntry { public DirectorCardCategorySelection dccs; }
        [Serializable] public class ConditionalPoolEntry : PoolEntry { }
        [Serializable] public class Category { public PoolEntry[] alwaysIncluded = Array.Empty<PoolEntry>(); public ConditionalPoolEntry[] includedIfConditionsMet = Array.Empty<ConditionalPoolEntry>(); public PoolEntry[] includedIfNoConditionsMet = Array.Empty<PoolEntry>(); }
        public Category[] poolCategories = Array.Empty<Category>();
    }

    /// <summary>The stage's spawn tables.</summary>
    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public DirectorCardCategorySelection monsterCategories; public DirectorCardCategorySelection modifiableMonsterCategories; public DccsPool monsterDccsPool;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
}
