// A stand-in for the host, not the host: teams (index, mask, membership, team level). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public struct TeamMask : IEquatable<TeamMask>
    {
        public byte a;
        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void AddTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a |= (byte)(1 << (int)team); }
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }
        public static TeamMask none => default;
        public static TeamMask all { get { var m = default(TeamMask); for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++) m.AddTeam(t); return m; } }
        public static TeamMask allButNeutral { get { var m = all; m.RemoveTeam(TeamIndex.Neutral); return m; } }
        /// <summary>Every team but the given one and Neutral.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex team) { var m = allButNeutral; m.RemoveTeam(team); return m; }
        public bool Equals(TeamMask o) => a == o.a;
        public override bool Equals(object o) => o is TeamMask m && Equals(m);
        public override int GetHashCode() => a;
    }

    public class TeamDef { public string nameToken; }

    public static class TeamCatalog
    {
        static readonly TeamDef[] s_Defs = Enumerable.Range(0, (int)TeamIndex.Count).Select(i => new TeamDef { nameToken = "TEAM_" + ((TeamIndex)i).ToString().ToUpperInvariant() + "_NAME" }).ToArray();
        public static int memberLimit => 40;
    }

    /// <summary>Which team an object belongs to; members are listed per team while enabled.</summary>
    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] s_Members = Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new List<TeamComponent>()).ToArray();
        static readonly ReadOnlyCollection<TeamComponent>[] s_ReadOnly = s_Members.Select(l => new ReadOnlyCollection<TeamComponent>(l)).ToArray();
        static readonly ReadOnlyCollection<TeamComponent> s_Empty = new ReadOnlyCollection<TeamComponent>(new List<TeamComponent>());
        public static event Action<TeamComponent, TeamIndex> onJoinTeamGlobal;
        public static event Action<TeamComponent, TeamIndex> onLeaveTeamGlobal;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        bool listed;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                var old = _teamIndex; Leave(); _teamIndex = value;
                if (isActiveAndEnabled) Join();
                if (old != TeamIndex.None) onLeaveTeamGlobal?.Invoke(this, old);
            }
        }
        public CharacterBody body => GetComponent<CharacterBody>();
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? s_ReadOnly[(int)team] : s_Empty;
        void Join() { if (listed || _teamIndex < 0 || _teamIndex >= TeamIndex.Count) return; s_Members[(int)_teamIndex].Add(this); listed = true; onJoinTeamGlobal?.Invoke(this, _teamIndex); }
        void Leave() { if (!listed) return; s_Members[(int)_teamIndex].Remove(this); listed = false; }
        void OnEnable() { listed = false; Join(); }
        void OnDisable() { Leave(); }
        void OnDestroy() { Leave(); }
    }

    /// <summary>Team levels (monsters follow the run's ambient level).</summary>
    public class TeamManager : MonoBehaviour
    {
        static TeamManager s_Instance;
        public static TeamManager instance
        {
            get { if (!s_Instance) { var go = new GameObject("TeamManager"); DontDestroyOnLoad(go); s_Instance = go.AddComponent<TeamManager>(); } return s_Instance; }
        }
        readonly uint[] levels = Enumerable.Repeat(1u, (int)TeamIndex.Count).ToArray();
        readonly ulong[] experience = new ulong[(int)TeamIndex.Count];
        public uint GetTeamLevel(TeamIndex team) => team >= 0 && team < TeamIndex.Count ? levels[(int)team] : 1u;
        public void SetTeamLevel(TeamIndex team, uint level)
        {
            if (team < 0 || team >= TeamIndex.Count || levels[(int)team] == level) return;
            levels[(int)team] = Math.Max(1u, level);
            foreach (var member in TeamComponent.GetTeamMembers(team)) { var b = member ? member.body : null; if (b) { b.MarkAllStatsDirty(); GlobalEventManager.RaiseLevelUp(b); } }
        }
        /// <summary>Experience to level: each level needs 20·1.55^(level-1) more.</summary>
        public void GiveTeamExperience(TeamIndex team, ulong amount)
        {
            if (team < 0 || team >= TeamIndex.Count) return;
            experience[(int)team] += amount;
            uint level = 1; double need = 20, total = need;
            while (experience[(int)team] >= total && level < 99) { level++; need *= 1.55; total += need; }
            if (level > levels[(int)team]) SetTeamLevel(team, level);
        }
        /// <summary>A new run starts every team at level 1 with no experience.</summary>
        internal void StandInClear() { for (int i = 0; i < levels.Length; i++) { levels[i] = 1u; experience[i] = 0UL; } }
    }

    public enum FriendlyFireMode { Off, FriendlyFire, FreeForAll }
    public static class FriendlyFireManager
    {
        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam) => friendlyFireMode != FriendlyFireMode.Off || !victim || !victim.body || !victim.body.teamComponent || victim.body.teamComponent.teamIndex != attackerTeam;
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeam) => ShouldDirectHitProceed(victim, attackerTeam);
    }
}
