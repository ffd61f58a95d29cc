// A stand-in for the host, not the host: the catalogs of survivors, bodies, masters and unlockables, filled when the game loads. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName; public GameObject bodyPrefab; public GameObject displayPrefab; public UnlockableDef unlockableDef;
        public string displayNameToken, descriptionToken, outroFlavorToken; public Color primaryColor; public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] s_Defs = Array.Empty<SurvivorDef>();
        public static SurvivorDef FindSurvivorDef(string cachedName) => s_Defs.FirstOrDefault(s => s.cachedName == cachedName);
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => body ? s_Defs.FirstOrDefault(s => s.bodyPrefab == body) : null;
        internal static void Init(IEnumerable<SurvivorDef> defs)
        {
            s_Defs = defs.Where(d => d).Distinct().ToArray();
            foreach (var d in s_Defs) if (string.IsNullOrEmpty(d.cachedName)) d.cachedName = d.name;
        }
    }

    /// <summary>Body prefabs by index and name (the game's own, then those given to ContentAddition).</summary>
    public static class BodyCatalog
    {
        static GameObject[] s_Prefabs = Array.Empty<GameObject>();
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < s_Prefabs.Length ? s_Prefabs[(int)index] : null;
        public static BodyIndex FindBodyIndex(string bodyName) { for (int i = 0; i < s_Prefabs.Length; i++) if (s_Prefabs[i] && s_Prefabs[i].name == bodyName) return (BodyIndex)i; return BodyIndex.None; }
        /// <summary>The index of a body prefab; for a body made from a prefab, the index its prefab has.</summary>
        public static BodyIndex FindBodyIndex(GameObject body)
        {
            if (!body) return BodyIndex.None;
            for (int i = 0; i < s_Prefabs.Length; i++) if (s_Prefabs[i] == body) return (BodyIndex)i;
            var cb = body.GetComponent<CharacterBody>();
            return cb ? cb.bodyIndex : BodyIndex.None;
        }
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        internal static void Init(IEnumerable<GameObject> prefabs)
        {
            s_Prefabs = prefabs.Where(p => p && p.GetComponent<CharacterBody>()).Distinct().ToArray();
            for (int i = 0; i < s_Prefabs.Length; i++) s_Prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
    }

    /// <summary>Master prefabs by index and name.</summary>
    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            readonly int i;
            public MasterIndex(int value) { i = value < 0 ? -1 : value; }
            public static readonly MasterIndex none = new MasterIndex(-1);
            public bool Equals(MasterIndex o) => i == o.i;
            public override bool Equals(object o) => o is MasterIndex m && Equals(m);
            public override int GetHashCode() => i;
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.i == b.i;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.i != b.i;
        }
        static GameObject[] s_Prefabs = Array.Empty<GameObject>();
        public static MasterIndex FindMasterIndex(GameObject prefab) { if (!prefab) return MasterIndex.none; for (int i = 0; i < s_Prefabs.Length; i++) if (s_Prefabs[i] == prefab) return new MasterIndex(i); return MasterIndex.none; }
        public static GameObject FindMasterPrefab(string name) => s_Prefabs.FirstOrDefault(p => p && p.name == name);
        internal static void Init(IEnumerable<GameObject> prefabs) => s_Prefabs = prefabs.Where(p => p && p.GetComponent<CharacterMaster>()).Distinct().ToArray();
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName { get => string.IsNullOrEmpty(_cachedName) ? name : _cachedName; set => _cachedName = value; }
        [SerializeField] string _cachedName;
        public string nameToken; public bool hidden;
    }

    public static class UnlockableCatalog
    {
        static readonly Dictionary<string, UnlockableDef> s_ByName = new Dictionary<string, UnlockableDef>();
        public static UnlockableDef GetUnlockableDef(string name) => name != null && s_ByName.TryGetValue(name, out var d) ? d : null;
        internal static void Init(IEnumerable<UnlockableDef> defs)
        {
            s_ByName.Clear();
            foreach (var d in defs.Where(d => d)) s_ByName[d.cachedName] = d;
        }
    }

    /// <summary>The logbook/loadout tree of viewable things; its nodes are only made.</summary>
    public static class ViewablesCatalog
    {
        public class Node
        {
            /// <summary>
            /// This node ignores its name, folder flag and parent and links to nothing, so no tree
            /// is built. The game's nodes add themselves to their parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { }
        }
    }
}
