// A stand-in for the host, not the host: the engine's meshes and their vertex and index buffers. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor { }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public struct BoneWeight
    {
        public float weight0 { get; set; } public float weight1 { get; set; } public float weight2 { get; set; } public float weight3 { get; set; }
        public int boneIndex0 { get; set; } public int boneIndex1 { get; set; } public int boneIndex2 { get; set; } public int boneIndex3 { get; set; }
    }

    // A block of bytes standing for a buffer on the graphics card; a mesh fills it from its own arrays.
    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] m_Data;
        internal GraphicsBuffer(int count, int stride) { this.count = count; this.stride = stride; m_Data = new byte[count * stride]; }
        public int count { get; }
        public int stride { get; }
        public void GetData(Array data) => Buffer.BlockCopy(m_Data, 0, data, 0, Math.Min(m_Data.Length, Buffer.ByteLength(data)));
        public void Dispose() => m_Data = null;
    }

    // The stand-in's meshes are always readable; their vertex buffer holds the positions only (three floats each, one stream).
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
        Vector2[] m_UV = Array.Empty<Vector2>();
        BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        Bounds m_Bounds;

        public Mesh() { name = ""; }
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>()); }
        }
        public int vertexBufferCount => 1;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => SetVertices(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => SetUVs(0, value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        static T[] Copy<T>(T[] value) => (T[])(value ?? Array.Empty<T>()).Clone();

        public void SetVertices(Vector3[] inVertices) { m_Vertices = Copy(inVertices); RecalculateBounds(); }
        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices?.ToArray());
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        // Tangents, colours and the UV channels past the first are not kept: nothing reads them back.
        public void SetTangents(List<Vector4> inTangents) { }
        public void SetColors(List<Color32> inColors) { }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) m_UV = Copy(uvs); }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());

        // Submeshes: each keeps its own index list; the index buffer is their concatenation.
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        /// <summary>
        /// Indices are stored without checking them against the vertex count, unlike Unity, which
        /// rejects triangles that reference vertices out of range.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { m_SubMeshes[submesh] = Copy(triangles); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => Copy(m_SubMeshes[submesh]);
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        /// <summary>
        /// baseVertex is always 0 here, and the descriptor's vertex range and bounds are left
        /// unset, unlike Unity, which fills them in.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor { indexStart = m_SubMeshes.Take(index).Sum(s => s.Length), indexCount = m_SubMeshes[index].Length };

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_UV = Array.Empty<Vector2>(); m_BoneWeights = Array.Empty<BoneWeight>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() }; m_Bounds = default;
        }
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            var b = new Bounds();
            for (int i = 0; i < m_Vertices.Length; i++) if (i == 0) b = new Bounds(m_Vertices[0], Vector3.zero); else b.Encapsulate(m_Vertices[i]);
            m_Bounds = b;
        }
        public void RecalculateTangents() { }
        // Blend shapes are drawn by the renderer, which draws nothing here; the frames are not kept.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) { }

        /// <summary>
        /// A single default descriptor, whatever the mesh holds, unlike Unity, which lists each
        /// attribute the mesh has (position, normal, UVs and so on).
        /// </summary>
        public VertexAttributeDescriptor[] GetVertexAttributes() => new VertexAttributeDescriptor[1];
        public int GetVertexAttributeStream(VertexAttribute attr) => 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attr) => 3;
        public int GetVertexAttributeOffset(VertexAttribute attr) => 0;
        public int GetVertexBufferStride(int stream) => 12;
        /// <summary>
        /// The attribute list is ignored, and the call also clears every other array and the
        /// submeshes; the vertex buffer is always one stream of three floats per vertex, unlike
        /// Unity, which lays it out from the given attributes.
        /// </summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) { Clear(); m_Vertices = new Vector3[vertexCount]; }
        /// <summary>
        /// Here count and dataStart are taken as bytes, and the stream is ignored, whereas in Unity
        /// both count elements of the data array.
        /// </summary>
        public void SetVertexBufferData(Array data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            int bytes = Math.Min(count, (m_Vertices.Length - meshBufferStart) * 12);
            var floats = new float[bytes / 4];
            Buffer.BlockCopy(data, dataStart, floats, 0, bytes);
            for (int i = 0; i + 2 < floats.Length; i += 3) m_Vertices[meshBufferStart + i / 3] = new Vector3(floats[i], floats[i + 1], floats[i + 2]);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        /// <summary>
        /// The index argument is ignored, and the buffer is a copy made at call time, so later
        /// changes to the mesh do not show in it.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            var buffer = new GraphicsBuffer(vertexCount, 12);
            Buffer.BlockCopy(m_Vertices.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray(), 0, buffer.m_Data, 0, buffer.m_Data.Length);
            return buffer;
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = m_SubMeshes.SelectMany(s => s).ToArray();
            int stride = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            var buffer = new GraphicsBuffer(all.Length, stride);
            for (int i = 0; i < all.Length; i++)
                if (stride == 4) BitConverter.TryWriteBytes(new Span<byte>(buffer.m_Data, i * 4, 4), all[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(buffer.m_Data, i * 2, 2), (ushort)all[i]);
            return buffer;
        }

        // A copy of every array, used by BakeMesh inside the stand-in.
        internal void CopyTo(Mesh target)
        {
            target.m_Vertices = Copy(m_Vertices); target.m_Normals = Copy(m_Normals); target.m_UV = Copy(m_UV);
            target.m_BoneWeights = Copy(m_BoneWeights); target.m_Bindposes = Copy(m_Bindposes);
            target.m_SubMeshes = m_SubMeshes.Select(Copy).ToList(); target.m_Bounds = m_Bounds; target.indexFormat = indexFormat;
        }
    }
}
