// A stand-in for the host, not the host: the engine's networking (UNet) server, clients, connections and networked objects. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UnityEngine.Networking
{
    /// <summary>
    /// The server, on a loopback: every peer lives in this process and a message is delivered at once (serialized, then read
    /// back by the receiver's handler). Host part:
    /// <c>NetworkServer.StandInStartHost()</c> makes the server active with a local client (connection 0) and returns that client;
    /// <c>NetworkServer.StandInAddClient()</c> connects one more "remote" client (connection 1, 2, ...) and returns it;
    /// <c>NetworkServer.StandInRunAs(client, action)</c> runs code as that remote client's own process would see it
    /// (<c>NetworkServer.active</c> false, <c>NetworkClient.allClients</c> = that client); messages sent to the server are handled
    /// as the host, those sent to a remote client as that client.
    /// Objects are shared by all peers (one world): <c>Spawn</c> gives an object its netId and both server and clients find it.
    /// </summary>
    public static class NetworkServer
    {
        static bool s_Active;
        internal static NetworkClient s_Context;
        static uint s_NextNetId;
        static readonly List<NetworkConnection> s_Connections = new List<NetworkConnection>();
        static readonly List<NetworkConnection> s_LocalConnections = new List<NetworkConnection>();
        static readonly Dictionary<short, NetworkMessageDelegate> s_Handlers = new Dictionary<short, NetworkMessageDelegate>();
        static readonly Dictionary<NetworkInstanceId, NetworkIdentity> s_Objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();

        public static bool active => s_Active && s_Context == null;
        public static ReadOnlyCollection<NetworkConnection> localConnections => s_LocalConnections.AsReadOnly();
        public static Dictionary<short, NetworkMessageDelegate> handlers => s_Handlers;
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => s_Objects;

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            if (handler == null) { Debug.LogError("RegisterHandler id:" + msgType + " handler is null"); return; }
            s_Handlers[msgType] = handler;
        }
        public static void UnregisterHandler(short msgType) => s_Handlers.Remove(msgType);

        /// <summary>Gives the object (it needs a NetworkIdentity) a netId and lists it.</summary>
        public static void Spawn(GameObject obj) => SpawnObject(obj, null);
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            var p = player ? player.GetComponent<NetworkIdentity>() : null;
            return p != null && p.connectionToClient != null && SpawnObject(obj, p.connectionToClient);
        }
        static bool SpawnObject(GameObject obj, NetworkConnection owner)
        {
            if (!active) { Debug.LogError("SpawnObject for " + (obj ? obj.name : "null") + ", NetworkServer is not active. Cannot spawn objects without an active server."); return false; }
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id == null) { Debug.LogError("SpawnObject " + (obj ? obj.name : "null") + " has no NetworkIdentity. Please add a NetworkIdentity to " + (obj ? obj.name : "null")); return false; }
            if (!id.isSpawned)
            {
                id.m_NetId = new NetworkInstanceId(++s_NextNetId);
                s_Objects[id.m_NetId] = id;
                if (owner != null) id.m_Owner = owner;
            }
            return true;
        }

        /// <summary>Makes the object the player of a connection (its connectionToClient); spawns it if needed.</summary>
        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var id = player ? player.GetComponent<NetworkIdentity>() : null;
            if (conn == null || id == null) { Debug.LogError("AddPlayer: playerGameObject has no NetworkIdentity or the connection is null."); return false; }
            id.m_ConnectionToClient = conn; id.m_PlayerControllerId = playerControllerId;
            conn.playerControllers.Add(new PlayerController(player, playerControllerId));
            if (!id.isSpawned) SpawnObject(player, null);
            return true;
        }

        /// <summary>Unlists the object and destroys it.</summary>
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            Object.Destroy(obj);
            if (id != null) id.Unlist();
        }
        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            s_Objects.TryGetValue(netId, out var id) && id ? id.gameObject : null;

        static void Call(Action a) { try { a(); } catch (Exception e) { Lifecycle.Report(e); } }

        // ---- the stand-in's host controls ----
        static readonly List<NetworkClient> s_NoClients = new List<NetworkClient>();
        internal static readonly List<NetworkClient> s_HostClients = new List<NetworkClient>();
        static int s_NextConnectionId;

        /// <summary>Starts the server and its local client (connection 0, address "localClient"); returns that client.</summary>
        public static NetworkClient StandInStartHost()
        {
            if (s_Active && s_HostClients.Count > 0) return s_HostClients[0];
            s_Active = true; s_Context = null; s_NextConnectionId = 0;
            var client = Connect(true);
            s_HostClients.Add(client);
            return client;
        }
        /// <summary>Connects one more client, as if from another machine (connection 1, 2, ...); returns it.</summary>
        public static NetworkClient StandInAddClient()
        {
            if (!s_Active) StandInStartHost();
            return Connect(false);
        }
        static NetworkClient Connect(bool local)
        {
            int id = s_NextConnectionId++;
            var client = new NetworkClient { m_Local = local };
            var server = new NetworkConnection { connectionId = id, isConnected = true, isReady = true, m_Client = client };
            var toServer = new NetworkConnection { connectionId = 0, isConnected = true, isReady = true, m_Client = client, m_ToServer = true, m_Peer = server };
            toServer.playerControllers = server.playerControllers;
            server.m_Peer = toServer;
            client.connection = toServer;
            client.m_Self.Add(client);
            s_Connections.Add(server);
            if (local) s_LocalConnections.Add(server);
            return client;
        }
        /// <summary>Drops a client's connection (on both sides).</summary>
        public static void StandInDisconnect(NetworkClient client)
        {
            if (client?.connection == null) return;
            var server = client.connection.m_Peer;
            client.connection.isConnected = false; server.isConnected = false;
            s_Connections.Remove(server); s_LocalConnections.Remove(server); s_HostClients.Remove(client);
            foreach (var id in s_Objects.Values) if (id != null) { if (id.m_Owner == server) id.m_Owner = null; if (id.m_ConnectionToClient == server) id.m_ConnectionToClient = null; }
        }
        /// <summary>Runs code as a remote client's process sees the network (no server, only that client); null = as the host.</summary>
        public static void StandInRunAs(NetworkClient client, Action action)
        {
            var before = s_Context;
            s_Context = client == null || client.m_Local ? null : client;
            try { action(); } finally { s_Context = before; }
        }

        internal static List<NetworkClient> ClientsInContext => s_Context != null ? s_Context.m_Self : s_Active ? s_HostClients : s_NoClients;
        internal static NetworkClient ClientInContext => ClientsInContext.FirstOrDefault(c => c.isConnected);

        // Serializes the message and hands it to the receiving side's handler, as that side.
        internal static bool Deliver(NetworkConnection from, short msgType, MessageBase msg, int channelId)
        {
            if (msg == null || from == null || !from.isConnected || !s_Active) return false;
            var w = new NetworkWriter();
            msg.Serialize(w);
            var bytes = w.ToArray();
            Dictionary<short, NetworkMessageDelegate> table; NetworkConnection conn; NetworkClient context;
            if (from.m_ToServer) { table = s_Handlers; conn = from.m_Peer; context = null; }
            else { table = from.m_Client.handlers; conn = from.m_Client.connection; context = from.m_Client.m_Local ? null : from.m_Client; }
            if (!table.TryGetValue(msgType, out var handler) || handler == null)
            {
                Debug.LogError("Unknown message ID " + msgType + " connId:" + conn.connectionId);
                return true;
            }
            var message = new NetworkMessage { conn = conn, reader = new NetworkReader(bytes) };
            StandInRunAs(context, () => Call(() => handler(message)));
            return true;
        }
    }

    public class NetworkClient
    {
        public static List<NetworkClient> allClients => NetworkServer.ClientsInContext;
        public static bool active => allClients.Count > 0;
        internal bool m_Local;
        internal readonly List<NetworkClient> m_Self = new List<NetworkClient>();
        readonly Dictionary<short, NetworkMessageDelegate> m_Handlers = new Dictionary<short, NetworkMessageDelegate>();
        public Dictionary<short, NetworkMessageDelegate> handlers => m_Handlers;
        public NetworkConnection connection { get; internal set; }
        public bool isConnected => connection != null && connection.isConnected;
        /// <summary>Stand-in: the server's end of this client's link (what the server sees as message.conn / connectionToClient).</summary>
        public NetworkConnection StandInServerConnection => connection?.m_Peer;
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            if (handler == null) { Debug.LogError("RegisterHandler id:" + msgType + " handler is null"); return; }
            m_Handlers[msgType] = handler;
        }
        public void UnregisterHandler(short msgType) => m_Handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);
        public bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (!isConnected) { Debug.LogError("NetworkClient Send when not connected to a server"); return false; }
            return connection.SendByChannel(msgType, msg, channelId);
        }
    }

    /// <summary>One end of a link: on the server, the connection to a client; on a client, its connection to the server.</summary>
    public class NetworkConnection
    {
        public int connectionId = -1;
        public bool isReady;
        public bool isConnected;
        public List<PlayerController> playerControllers = new List<PlayerController>();
        internal NetworkClient m_Client;
        internal NetworkConnection m_Peer;
        internal bool m_ToServer;
        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);
        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId) => NetworkServer.Deliver(this, msgType, msg, channelId);
    }

    public class PlayerController
    {
        public short playerControllerId = -1;
        public GameObject gameObject;
        public PlayerController(GameObject go, short playerControllerId) { gameObject = go; this.playerControllerId = playerControllerId; }
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        internal NetworkInstanceId m_NetId;
        internal NetworkConnection m_ConnectionToClient, m_Owner;
        internal short m_PlayerControllerId = -1;

        public NetworkInstanceId netId => m_NetId;
        public NetworkConnection connectionToClient => m_ConnectionToClient;
        public NetworkConnection clientAuthorityOwner => m_Owner;
        internal bool isSpawned => m_NetId.Value != 0 && NetworkServer.objects.TryGetValue(m_NetId, out var o) && ReferenceEquals(o, this);
        public bool isServer => NetworkServer.active && isSpawned;
        // The server side of the connection leading to the client whose view is current.
        static NetworkConnection Viewer => NetworkServer.ClientInContext?.connection?.m_Peer;
        public bool hasAuthority
        {
            get
            {
                if (m_Owner != null) return m_Owner == Viewer;
                return isServer;
            }
        }
        internal void Unlist()
        {
            if (isSpawned) NetworkServer.objects.Remove(m_NetId);
            if (m_ConnectionToClient != null) m_ConnectionToClient.playerControllers.RemoveAll(p => p.gameObject == gameObject);
        }
        // A copy of a spawned object is not that object: it starts unspawned.
        void Awake()
        {
            if (m_NetId.Value != 0 && !isSpawned) { m_NetId = default; m_Owner = null; m_ConnectionToClient = null; m_PlayerControllerId = -1; }
        }
        void OnDestroy() => Unlist();
    }

    /// <summary>A behaviour of a networked object: its state comes from the object's NetworkIdentity and the current view.</summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        uint m_SyncVarDirtyBits;
        NetworkIdentity Identity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId { get { var i = Identity; return i != null ? i.netId : NetworkInstanceId.Zero; } }
        public NetworkConnection connectionToClient => Identity?.connectionToClient;
        public uint syncVarDirtyBits => m_SyncVarDirtyBits;
        public void SetDirtyBit(uint dirtyBit) => m_SyncVarDirtyBits |= dirtyBit;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }
}
