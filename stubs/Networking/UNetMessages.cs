// A stand-in for the host, not the host: the engine's networking (UNet) ids, writer, reader and messages. Only the members the plug-in calls.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        public static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);
        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && Equals(o);
        public override int GetHashCode() => (int)m_Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public override string ToString() => m_Value.ToString();
    }

    /// <summary>A 128-bit asset id (16 bytes), written as 32 hex digits.</summary>
    public struct NetworkHash128 : IEquatable<NetworkHash128>
    {
        public ulong lo, hi;
        internal static NetworkHash128 Of(string name)
        {
            // FNV-1a over the name, twice with different seeds: a stable id for a named prefab.
            ulong a = 14695981039346656037UL, b = 1099511628211UL ^ 0x9E3779B97F4A7C15UL;
            foreach (char c in name ?? "") { a = (a ^ c) * 1099511628211UL; b = (b ^ c) * 1099511628211UL; }
            return new NetworkHash128 { lo = a, hi = b == 0 ? 1 : b };
        }
        public bool Equals(NetworkHash128 o) => lo == o.lo && hi == o.hi;
        public override bool Equals(object obj) => obj is NetworkHash128 o && Equals(o);
        public override int GetHashCode() => (lo ^ hi).GetHashCode();
        public override string ToString() => lo.ToString("x16") + hi.ToString("x16");
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(reader); return m; }
    }

    public static class Channels { public const int DefaultReliable = 0; }

    /// <summary>Writes little-endian bytes into a growing buffer (strings: ushort byte count + UTF-8; ids and objects: their netId).</summary>
    public class NetworkWriter
    {
        byte[] m_Buffer;
        int m_Pos, m_Len, m_MsgStart = -1;
        public NetworkWriter() { m_Buffer = new byte[64]; }
        public NetworkWriter(byte[] buffer) { m_Buffer = buffer ?? new byte[64]; }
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
            if (bytes.Length >= 32768) throw new IndexOutOfRangeException("Serialize(string) too long: " + bytes.Length);
            Write((ushort)bytes.Length);
            foreach (var b in bytes) Put(b);
        }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(NetworkIdentity value) => WritePackedUInt32(value ? value.netId.Value : 0u);
        public void Write(GameObject value) { var id = value ? value.GetComponent<NetworkIdentity>() : null; Write(id); }

        /// <summary>The engine's packed form: 1 byte up to 240, then 2, 3, 4 or 5 bytes.</summary>
        public void WritePackedUInt32(uint value)
        {
            if (value <= 240) Put((byte)value);
            else if (value <= 2287) { Put((byte)((value - 240) / 256 + 241)); Put((byte)((value - 240) % 256)); }
            else if (value <= 67823) { Put(249); Put((byte)((value - 2288) / 256)); Put((byte)((value - 2288) % 256)); }
            else if (value <= 16777215) { Put(250); Put(value, 3); }
            else { Put(251); Put(value, 4); }
        }
    }

    public class NetworkReader
    {
        readonly byte[] m_Buffer;
        readonly int m_Len;
        int m_Pos;
        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { m_Buffer = buffer ?? new byte[0]; m_Len = m_Buffer.Length; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public uint Position => (uint)m_Pos;
        public int Length => m_Len;

        byte Get()
        {
            if (m_Pos >= m_Len) throw new IndexOutOfRangeException("NetworkReader:ReadByte out of range:" + this);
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
            int n = ReadUInt16();
            if (n == 0) return "";
            return Encoding.UTF8.GetString(ReadBytes(n));
        }
        public byte[] ReadBytes(int count)
        {
            if (count < 0 || m_Pos + count > m_Len) throw new IndexOutOfRangeException("NetworkReader:ReadBytes out of range: (" + count + ") " + this);
            var a = new byte[count]; Array.Copy(m_Buffer, m_Pos, a, 0, count); m_Pos += count; return a;
        }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject() { var id = ReadNetworkId(); return id.IsEmpty() ? null : ClientScene.FindLocalObject(id); }
        public uint ReadPackedUInt32()
        {
            byte a0 = Get();
            if (a0 < 241) return a0;
            byte a1 = Get();
            if (a0 <= 248) return 240u + 256u * (uint)(a0 - 241) + a1;
            byte a2 = Get();
            if (a0 == 249) return 2288u + 256u * a1 + a2;
            byte a3 = Get();
            if (a0 == 250) return a1 | (uint)a2 << 8 | (uint)a3 << 16;
            byte a4 = Get();
            if (a0 == 251) return a1 | (uint)a2 << 8 | (uint)a3 << 16 | (uint)a4 << 24;
            throw new IndexOutOfRangeException("ReadPackedUInt32() failure: " + a0);
        }
        public override string ToString() => "NetBuf sz:" + m_Len + " pos:" + m_Pos;
    }
}
