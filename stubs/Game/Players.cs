// A stand-in for the host, not the host: players (network users, local users, profiles, player masters) and chat. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.UI;

namespace RoR2
{
    /// <summary>Marks a master as a player's: links it to its NetworkUser.</summary>
    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> s_Instances = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new ReadOnlyCollection<PlayerCharacterMasterController>(s_Instances);
        public GameObject networkUserObject;
        public NetworkUser networkUser { get => networkUserObject ? networkUserObject.GetComponent<NetworkUser>() : null; set => networkUserObject = value ? value.gameObject : null; }
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;
        void OnEnable() { if (!s_Instances.Contains(this)) s_Instances.Add(this); }
        void OnDisable() { s_Instances.Remove(this); }
    }

    public struct NetworkPlayerName
    {
        public string nameOverride;
        public string GetResolvedName() => nameOverride ?? "";
    }

    /// <summary>
    /// One connected player. Host part: <c>NetworkUser.StandInCreate(name, localUser)</c> makes one (a local player when a LocalUser
    /// is given) and <c>user.StandInSpawnPlayer(bodyPrefab, position)</c> gives it a player master and body.
    /// </summary>
    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> s_All = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = new ReadOnlyCollection<NetworkUser>(s_All);
        public static event Action<NetworkUser> onNetworkUserLost;

        public string userName = ""; public bool isParticipating; public GameObject masterObject;
        LocalUser m_LocalUser;
        /// <summary>The local player behind this user, as the running peer sees it: the host knows its own; a remote client
        /// (inside <c>NetworkServer.StandInRunAs</c>) knows the users of its connection through the local users pointing at them.</summary>
        public LocalUser localUser
        {
            get => m_LocalUser ?? (NetworkServer.s_Context != null && connectionToClient != null && connectionToClient == NetworkServer.s_Context.StandInServerConnection
                ? LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(l => l.currentNetworkUser == this) : null);
            set => m_LocalUser = value;
        }
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();
        SurvivorDef survivorPreference;
        public NetworkPlayerName GetNetworkPlayerName() => new NetworkPlayerName { nameOverride = userName };
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
        public SurvivorDef GetSurvivorPreference() => survivorPreference;
        public void SetSurvivorPreferenceClient(SurvivorDef survivor) => survivorPreference = survivor;
        public bool HasUnlockable(UnlockableDef def) => def && (unlockables.Contains(def) || localUser?.userProfile != null && localUser.userProfile.HasUnlockable(def));
        /// <summary>Client → server: the local profile's unlockables become this user's server-side list (loopback).</summary>
        public void SendServerUnlockables()
        {
            if (localUser?.userProfile == null) return;
            unlockables.Clear(); unlockables.AddRange(localUser.userProfile.unlockables);
        }
        public void ServerHandleUnlock(UnlockableDef def) { if (def && !unlockables.Contains(def)) unlockables.Add(def); }

        /// <summary>
        /// A player's network user: a local player's (given its LocalUser) is the host's own connection's player; a remote player's
        /// is the player object of that client's connection (pass <c>client.StandInServerConnection</c>).
        /// </summary>
        public static NetworkUser StandInCreate(string userName, LocalUser localUser = null, NetworkConnection connection = null)
        {
            var go = new GameObject("NetworkUser(" + userName + ")");
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>();
            var user = go.AddComponent<NetworkUser>();
            user.userName = userName; user.localUser = localUser; user.isParticipating = Run.instance;
            if (localUser != null) localUser.currentNetworkUser = user;
            go.SetActive(true);
            if (NetworkServer.active)
            {
                connection ??= localUser != null ? NetworkServer.localConnections.FirstOrDefault() : null;
                short controller = (short)s_All.Count(u => u && u != user && u.connectionToClient == connection);
                if (connection != null) NetworkServer.AddPlayerForConnection(connection, go, controller); else NetworkServer.Spawn(go);
            }
            return user;
        }
        /// <summary>Creates this player's master (inventory, player controller, team Player) and its body at a foot position.</summary>
        public CharacterMaster StandInSpawnPlayer(GameObject bodyPrefab, Vector3 footPosition)
        {
            var go = new GameObject("PlayerMaster(" + userName + ")");
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            if (!go.GetComponent<Inventory>()) go.AddComponent<Inventory>();
            var pc = go.AddComponent<PlayerCharacterMasterController>();
            master.bodyPrefab = bodyPrefab; master.teamIndex = TeamIndex.Player; master.destroyOnBodyDeath = false;
            pc.networkUser = this; masterObject = go; isParticipating = true;
            go.SetActive(true);
            StandInNet.Spawn(go, gameObject);
            var body = master.SpawnBody(footPosition, Quaternion.identity);
            if (body) body.transform.position = footPosition + Vector3.up * body.radius;
            return master;
        }

        void OnEnable() { if (!s_All.Contains(this)) s_All.Add(this); }
        void OnDisable() { if (s_All.Remove(this)) onNetworkUserLost?.Invoke(this); }
    }

    /// <summary>A player sitting at this machine: their profile, input, camera and current network user.</summary>
    public class LocalUser
    {
        public int id; public UserProfile userProfile; public NetworkUser currentNetworkUser; public Rewired.Player inputPlayer;
        public MPEventSystem eventSystem; public CameraRigController cameraRigController;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public bool isUIFocused => eventSystem && eventSystem.isCursorVisible;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> s_Users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = new ReadOnlyCollection<LocalUser>(s_Users);
        public static LocalUser GetFirstLocalUser() => s_Users.FirstOrDefault();
        /// <summary>Host part: signs a local user in with a profile (created when none is given).</summary>
        public static LocalUser StandInSignIn(UserProfile profile = null, string name = "Player")
        {
            var user = new LocalUser { id = s_Users.Count + 1, userProfile = profile ?? UserProfile.StandInCreate(name), inputPlayer = new Rewired.Player(s_Users.Count, name) };
            s_Users.Add(user);
            return user;
        }
        public static void StandInSignOut(LocalUser user) => s_Users.Remove(user);
    }

    /// <summary>A player's saved profile. Unlockables are kept by name; a save is counted.</summary>
    public class UserProfile
    {
        public string fileName = "Player"; public bool canSave = true;
        readonly List<string> unlockableNames = new List<string>();
        public bool saveRequested { get; private set; }
        public int saveCount { get; private set; }
        public IEnumerable<UnlockableDef> unlockables => unlockableNames.Select(UnlockableCatalog.GetUnlockableDef).Where(d => d);
        public bool HasUnlockable(UnlockableDef def) => def && unlockableNames.Contains(def.cachedName);
        public void GrantUnlockable(UnlockableDef def)
        {
            if (!def || HasUnlockable(def)) return;
            unlockableNames.Add(def.cachedName); RecordNeedsSave();
        }
        public void RevokeUnlockable(UnlockableDef def) { if (def && unlockableNames.Remove(def.cachedName)) RecordNeedsSave(); }
        public void RecordNeedsSave() => saveRequested = true;
        public void SaveIfNecessary() { if (saveRequested) Save(); }
        public void Save()
        {
            if (!canSave) return;
            saveRequested = false; saveCount++;
        }
        public static UserProfile StandInCreate(string name) => new UserProfile { fileName = name };
    }

    /// <summary>The chat log: every message as its final string, in order.</summary>
    public static class Chat
    {
        static readonly List<string> s_Log = new List<string>();
        public static readonly ReadOnlyCollection<string> readOnlyLog = new ReadOnlyCollection<string>(s_Log);
        public static void AddMessage(string message) => s_Log.Add(message ?? "");
        public static void Clear() => s_Log.Clear();
    }
}
