// A stand-in for the host, not the host: teams (index, mask, membership, team level). Only the members the plug-in calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public byte a;
        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void AddTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a |= (byte)(1 << (int)team); }
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }
        public static TeamMask all { get { var m = default(TeamMask); for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++) m.AddTeam(t); return m; } }
        public static TeamMask allButNeutral { get { var m = all; m.RemoveTeam(TeamIndex.Neutral); return m; } }
        /// <summary>Every team but the given one and Neutral.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex team) { var m = allButNeutral; m.RemoveTeam(team); return m; }
    }

    /// <summary>Which team an object belongs to; members are listed per team while enabled.</summary>
    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] s_Members = Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new List<TeamComponent>()).ToArray();
        static readonly ReadOnlyCollection<TeamComponent>[] s_ReadOnly = s_Members.Select(l => new ReadOnlyCollection<TeamComponent>(l)).ToArray();
        static readonly ReadOnlyCollection<TeamComponent> s_Empty = new ReadOnlyCollection<TeamComponent>(new List<TeamComponent>());
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        bool listed;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                Leave(); _teamIndex = value;
                if (isActiveAndEnabled) Join();
            }
        }
        public CharacterBody body => GetComponent<CharacterBody>();
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? s_ReadOnly[(int)team] : s_Empty;
        void Join() { if (listed || _teamIndex < 0 || _teamIndex >= TeamIndex.Count) return; s_Members[(int)_teamIndex].Add(this); listed = true; }
        void Leave() { if (!listed) return; s_Members[(int)_teamIndex].Remove(this); listed = false; }
        void OnEnable() { listed = false; Join(); }
        void OnDisable() { Leave(); }
        void OnDestroy() { Leave(); }
    }

    /// <summary>Team levels: nothing levels a team here, so every team stays at level 1.</summary>
    public class TeamManager : MonoBehaviour
    {
        static TeamManager s_Instance;
        public static TeamManager instance
        {
            get { if (!s_Instance) { var go = new GameObject("TeamManager"); DontDestroyOnLoad(go); s_Instance = go.AddComponent<TeamManager>(); } return s_Instance; }
        }
        public uint GetTeamLevel(TeamIndex team) => 1u;
    }

    /// <summary>Friendly fire is off: a hit proceeds unless victim and attacker share a team.</summary>
    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam) => !victim || !victim.body || !victim.body.teamComponent || victim.body.teamComponent.teamIndex != attackerTeam;
    }
}
