// A stand-in for the host, not the host: the engine's networking (UNet) ids, writer, reader and messages. Only the members the plug-in calls.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Carries network messages as byte streams: a MessageBase subclass writes its fields through
    /// NetworkWriter, and NetworkMessage.ReadMessage builds a new message that reads the same
    /// fields back in the same order through NetworkReader. Unlike UNet, network ids here always
    /// take four fixed bytes instead of a packed length. An over-long string is not rejected; its
    /// byte count is simply cut to a ushort. ReadGameObject looks only in ClientScene, even where
    /// UNet would search the server's objects.
    /// </summary>
    public struct NetworkInstanceId
    {
        readonly uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);
        public override bool Equals(object obj) => obj is NetworkInstanceId o && m_Value == o.m_Value;
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(reader); return m; }
    }

    public static class Channels { public const int DefaultReliable = 0; }

    /// <summary>Writes little-endian bytes into a growing buffer (strings: ushort byte count + UTF-8; ids and objects: their netId, 4 bytes).</summary>
    public class NetworkWriter
    {
        byte[] m_Buffer;
        int m_Pos, m_Len;
        public NetworkWriter() { m_Buffer = new byte[64]; }
        public byte[] ToArray() { var a = new byte[m_Len]; Array.Copy(m_Buffer, a, m_Len); return a; }

        void Put(byte b)
        {
            if (m_Pos >= m_Buffer.Length) Array.Resize(ref m_Buffer, Math.Max(64, m_Buffer.Length * 2));
            m_Buffer[m_Pos++] = b;
            if (m_Pos > m_Len) m_Len = m_Pos;
        }
        void Put(ulong v, int bytes) { for (int i = 0; i < bytes; i++) Put((byte)(v >> (8 * i))); }

        public void Write(byte value) => Put(value);
        public void Write(bool value) => Put(value ? (byte)1 : (byte)0);
        public void Write(ushort value) => Put(value, 2);
        public void Write(int value) => Put((ulong)(uint)value, 4);
        public void Write(uint value) => Put(value, 4);
        public void Write(ulong value) => Put(value, 8);
        public void Write(float value) => Put((uint)BitConverter.SingleToInt32Bits(value), 4);
        public void Write(string value)
        {
            if (value == null) { Write((ushort)0); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            Write((ushort)bytes.Length);
            foreach (var b in bytes) Put(b);
        }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(NetworkIdentity value) => Write(value ? value.netId.Value : 0u);
        public void Write(GameObject value) { var id = value ? value.GetComponent<NetworkIdentity>() : null; Write(id); }
    }

    public class NetworkReader
    {
        readonly byte[] m_Buffer;
        readonly int m_Len;
        int m_Pos;
        public NetworkReader(byte[] buffer) { m_Buffer = buffer; m_Len = m_Buffer.Length; }
        public uint Position => (uint)m_Pos;
        public int Length => m_Len;

        byte Get()
        {
            if (m_Pos >= m_Len) throw new IndexOutOfRangeException("NetworkReader:ReadByte out of range");
            return m_Buffer[m_Pos++];
        }
        ulong Get(int bytes) { ulong v = 0; for (int i = 0; i < bytes; i++) v |= (ulong)Get() << (8 * i); return v; }

        public byte ReadByte() => Get();
        public bool ReadBoolean() => Get() != 0;
        public ushort ReadUInt16() => (ushort)Get(2);
        public int ReadInt32() => (int)Get(4);
        public uint ReadUInt32() => (uint)Get(4);
        public ulong ReadUInt64() => Get(8);
        public float ReadSingle() => BitConverter.Int32BitsToSingle((int)Get(4));
        public string ReadString()
        {
            var bytes = new byte[ReadUInt16()];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Get();
            return Encoding.UTF8.GetString(bytes);
        }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
        public GameObject ReadGameObject() { var id = ReadNetworkId(); return id.IsEmpty() ? null : ClientScene.FindLocalObject(id); }
    }
}
