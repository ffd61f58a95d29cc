// A stand-in for the host, not the host: the engine's meshes and their vertex and index buffers. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, TexCoord4 = 8, TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11, BlendWeight = 12, BlendIndices = 13 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5, UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        internal int Size => dimension * (format switch { VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4, VertexAttributeFormat.UNorm8 or VertexAttributeFormat.SNorm8 or VertexAttributeFormat.UInt8 or VertexAttributeFormat.SInt8 => 1, _ => 2 });
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; } public float weight1 { get; set; } public float weight2 { get; set; } public float weight3 { get; set; }
        public int boneIndex0 { get; set; } public int boneIndex1 { get; set; } public int boneIndex2 { get; set; } public int boneIndex3 { get; set; }
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3 && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    // A block of bytes standing for a buffer on the graphics card; a mesh fills it from its own arrays.
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32 }
        internal byte[] m_Data;
        public GraphicsBuffer(Target target, int count, int stride) { this.target = target; this.count = count; this.stride = stride; m_Data = new byte[count * stride]; }
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public void GetData(Array data) => Buffer.BlockCopy(m_Data, 0, data, 0, Math.Min(m_Data.Length, Buffer.ByteLength(data)));
        public void Dispose() => m_Data = null;
        public void Release() => Dispose();
    }

    public sealed class Mesh : Object
    {
        [Serializable] internal sealed class BlendShape { public string name; public List<float> weights = new List<float>(); public List<Vector3[]> vertices = new List<Vector3[]>(), normals = new List<Vector3[]>(), tangents = new List<Vector3[]>(); }
        [Serializable] internal sealed class SubMesh { public int[] indices = Array.Empty<int>(); public MeshTopology topology; public int baseVertex; }

        Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color[] m_Colors = Array.Empty<Color>();
        Vector4[][] m_UVs = Enumerable.Range(0, 8).Select(_ => Array.Empty<Vector4>()).ToArray();
        int[] m_UVDims = new int[8];
        BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        List<BlendShape> m_BlendShapes = new List<BlendShape>();
        VertexAttributeDescriptor[] m_Layout;
        Bounds m_Bounds;

        public Mesh() { name = ""; }
        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { if (value < 0) throw new ArgumentOutOfRangeException(nameof(value)); while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh()); }
        }
        public int blendShapeCount => m_BlendShapes.Count;
        public int vertexBufferCount => Layout().Select(a => a.stream).Distinct().Count();

        // Attribute arrays; an array whose length is not the vertex count is refused, as the engine does.
        public Vector3[] vertices { get => Readable((Vector3[])m_Vertices.Clone()); set => SetVertices(value); }
        public Vector3[] normals { get => Readable((Vector3[])m_Normals.Clone()); set { if (Fits(value, "normals")) m_Normals = Copy(value); } }
        public Vector4[] tangents { get => Readable((Vector4[])m_Tangents.Clone()); set { if (Fits(value, "tangents")) m_Tangents = Copy(value); } }
        public Color[] colors { get => Readable((Color[])m_Colors.Clone()); set { if (Fits(value, "colors")) m_Colors = Copy(value); } }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value?.Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => GetUV2(0); set => SetUVs(0, value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set { if (Fits(value, "boneWeights")) m_BoneWeights = Copy(value); } }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
        public int[] triangles
        {
            get => Readable(m_SubMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices.Select(i => i + s.baseVertex)).ToArray());
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        T Readable<T>(T value) { if (!isReadable) throw new InvalidOperationException($"Not allowed to access vertices on mesh '{name}' (isReadable is false)."); return value; }
        // A per-vertex array must match the vertex count (or be empty); otherwise the engine logs an error and ignores it.
        bool Fits<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0 || value.Length == m_Vertices.Length) return true;
            Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }
        T[] Copy<T>(T[] value) { m_Layout = null; return (T[])(value ?? Array.Empty<T>()).Clone(); }
        Vector2[] GetUV2(int channel) => Readable(m_UVs[channel].Select(v => (Vector2)v).ToArray());

        public void SetVertices(Vector3[] inVertices)
        {
            var v = (Vector3[])(inVertices ?? Array.Empty<Vector3>()).Clone();
            if (v.Length != m_Vertices.Length)
            {
                // A new vertex count drops the per-vertex arrays that no longer fit.
                if (m_SubMeshes.Any(s => s.indices.Any(i => i + s.baseVertex >= v.Length))) { Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return; }
                m_Normals = Fit(m_Normals, v.Length); m_Tangents = Fit(m_Tangents, v.Length); m_Colors = Fit(m_Colors, v.Length); m_BoneWeights = Fit(m_BoneWeights, v.Length);
                for (int i = 0; i < 8; i++) m_UVs[i] = Fit(m_UVs[i], v.Length);
                m_BlendShapes.Clear();
            }
            m_Vertices = v; m_Layout = null;
            RecalculateBounds();
        }
        static T[] Fit<T>(T[] a, int n) => a.Length == n ? a : Array.Empty<T>();
        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices?.ToArray());
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs?.Select(u => (Vector4)u).ToArray(), 2);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs?.Select(u => (Vector4)u).ToArray(), 2);
        void SetUV(int channel, Vector4[] uvs, int dimension) { if (Fits(uvs, "uv")) { m_UVs[channel] = Copy(uvs); m_UVDims[channel] = dimension; } }

        // Submeshes: each keeps its own index list; the index buffer is their concatenation.
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            string error = null;
            indices ??= Array.Empty<int>();
            if (submesh < 0 || submesh >= m_SubMeshes.Count) error = "Submesh index is out of bounds.";
            else if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) error = "The number of supplied triangle indices must be a multiple of 3.";
            else if (indices.Any(i => i + baseVertex < 0 || i + baseVertex >= m_Vertices.Length)) error = "Some indices are referencing out of bounds vertices.";
            else if (indexFormat == IndexFormat.UInt16 && m_Vertices.Length > 65536) error = "Index buffer can not hold more than 65536 vertices; use IndexFormat.UInt32.";
            // The engine logs such an error and leaves the submesh as it was.
            if (error != null) { Debug.LogError("Failed setting triangles. " + error); return; }
            m_SubMeshes[submesh] = new SubMesh { indices = (int[])indices.Clone(), topology = topology, baseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        public int[] GetIndices(int submesh) { var s = m_SubMeshes[submesh]; return Readable(s.indices.Select(i => i + s.baseVertex).ToArray()); }
        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;
        public uint GetIndexStart(int submesh) => (uint)m_SubMeshes.Take(submesh).Sum(s => s.indices.Length);
        public SubMeshDescriptor GetSubMesh(int index)
        {
            var s = m_SubMeshes[index];
            var used = s.indices.Length == 0 ? new int[0] : s.indices.Select(i => i + s.baseVertex).ToArray();
            var d = new SubMeshDescriptor((int)GetIndexStart(index), s.indices.Length, s.topology) { baseVertex = s.baseVertex };
            if (used.Length > 0) { d.firstVertex = used.Min(); d.vertexCount = used.Max() - d.firstVertex + 1; d.bounds = BoundsOf(used.Select(i => m_Vertices[i])); }
            return d;
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>(); m_Colors = Array.Empty<Color>(); m_BoneWeights = Array.Empty<BoneWeight>();
            for (int i = 0; i < 8; i++) m_UVs[i] = Array.Empty<Vector4>();
            m_SubMeshes = new List<SubMesh> { new SubMesh() }; m_BlendShapes.Clear(); m_Bounds = default; m_Layout = null;
        }
        public void MarkDynamic() { }

        static Bounds BoundsOf(IEnumerable<Vector3> points)
        {
            bool any = false; var b = new Bounds();
            foreach (var p in points) { if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p); }
            return b;
        }
        public void RecalculateBounds() => m_Bounds = BoundsOf(m_Vertices);
        // Tangents from the first UV channel and the normals, per triangle, orthogonalised per vertex.
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var uv = m_UVs[0];
            if (uv.Length != count || m_Normals.Length != count) { m_Tangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), count).ToArray(); m_Layout = null; return; }
            var tan = new Vector3[count]; var bit = new Vector3[count];
            foreach (var s in m_SubMeshes.Where(s => s.topology == MeshTopology.Triangles))
                for (int t = 0; t + 2 < s.indices.Length; t += 3)
                {
                    int a = s.indices[t] + s.baseVertex, b = s.indices[t + 1] + s.baseVertex, c = s.indices[t + 2] + s.baseVertex;
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    float u1 = uv[b].x - uv[a].x, v1 = uv[b].y - uv[a].y, u2 = uv[c].x - uv[a].x, v2 = uv[c].y - uv[a].y;
                    float d = u1 * v2 - u2 * v1; if (Math.Abs(d) < 1e-12f) continue;
                    float r = 1f / d;
                    var sd = (e1 * v2 - e2 * v1) * r; var td = (e2 * u1 - e1 * u2) * r;
                    tan[a] += sd; tan[b] += sd; tan[c] += sd; bit[a] += td; bit[b] += td; bit[c] += td;
                }
            m_Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = m_Normals[i];
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t == Vector3.zero) t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f);
            }
            m_Layout = null;
        }

        // Blend shapes: frames of per-vertex deltas.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length) throw new ArgumentException("Mesh.AddBlendShapeFrame: The size of the deltaVertices array must match the vertex count.");
            var shape = m_BlendShapes.FirstOrDefault(s => s.name == shapeName);
            if (shape == null) { shape = new BlendShape { name = shapeName }; m_BlendShapes.Add(shape); }
            else if (shape.weights.Count > 0 && frameWeight <= shape.weights[shape.weights.Count - 1]) throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weights must increase.");
            shape.weights.Add(frameWeight); shape.vertices.Add((Vector3[])deltaVertices.Clone());
            shape.normals.Add((Vector3[])deltaNormals?.Clone()); shape.tangents.Add((Vector3[])deltaTangents?.Clone());
        }
        // The summed delta of one shape at a weight (0..100 style, as the renderer passes it), interpolated between frames.
        internal Vector3 BlendDelta(int shape, int vertex, float weight)
        {
            var s = m_BlendShapes[shape];
            if (s.weights.Count == 0 || weight == 0f) return Vector3.zero;
            if (weight <= s.weights[0]) return s.vertices[0][vertex] * (weight / s.weights[0]);
            for (int f = 1; f < s.weights.Count; f++)
                if (weight <= s.weights[f]) { float t = (weight - s.weights[f - 1]) / (s.weights[f] - s.weights[f - 1]); return Vector3.LerpUnclamped(s.vertices[f - 1][vertex], s.vertices[f][vertex], t); }
            return s.vertices[s.weights.Count - 1][vertex];
        }

        // The vertex layout: float attributes in stream 0, skin weights and indices in stream 1, as the engine lays them out.
        VertexAttributeDescriptor[] Layout()
        {
            if (m_Layout != null) return m_Layout;
            var list = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (m_Normals.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (m_Tangents.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (m_Colors.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int i = 0; i < 8; i++) if (m_UVs[i].Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, Math.Max(2, m_UVDims[i])));
            if (m_BoneWeights.Length > 0) { list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4, 1)); list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, 1)); }
            return m_Layout = list.ToArray();
        }
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])Layout().Clone();
        VertexAttributeDescriptor? Find(VertexAttribute attr) { foreach (var a in Layout()) if (a.attribute == attr) return a; return null; }
        public int GetVertexAttributeStream(VertexAttribute attr) => Find(attr)?.stream ?? -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Find(attr)?.format ?? VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Find(attr)?.dimension ?? 0;
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            var a = Find(attr); if (a == null) return -1;
            int offset = 0; foreach (var b in Layout()) { if (b.attribute == attr) break; if (b.stream == a.Value.stream) offset += b.Size; }
            return offset;
        }
        public int GetVertexBufferStride(int stream) => Layout().Where(a => a.stream == stream).Sum(a => a.Size);

        // The raw layout a caller asked for; a following SetVertexBufferData fills the mesh from bytes in it.
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            Clear(false);
            m_Vertices = new Vector3[vertexCount];
            foreach (var a in attributes) Attribute(a.attribute, vertexCount, true);
            m_Layout = (VertexAttributeDescriptor[])attributes.Clone();
        }
        public void SetVertexBufferData(Array data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            int stride = GetVertexBufferStride(stream);
            var bytes = new byte[Buffer.ByteLength(data)]; Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            int elem = bytes.Length / Math.Max(1, data.Length);
            int first = meshBufferStart, start = dataStart * elem, size = count * elem;
            var layout = m_Layout;
            for (int v = 0; v * stride < size && first + v < m_Vertices.Length; v++)
            {
                int offset = 0;
                foreach (var a in layout.Where(a => a.stream == stream))
                {
                    var value = new Vector4();
                    for (int c = 0; c < a.dimension; c++) value[c] = ReadComponent(bytes, start + v * stride + offset + c * (a.Size / a.dimension), a.format);
                    Write(a.attribute, first + v, value);
                    offset += a.Size;
                }
            }
            m_Layout = layout;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            int stride = GetVertexBufferStride(index);
            var buffer = new GraphicsBuffer(GraphicsBuffer.Target.Vertex, vertexCount, stride);
            for (int v = 0; v < vertexCount; v++)
            {
                int offset = 0;
                foreach (var a in Layout().Where(a => a.stream == index))
                {
                    var value = Read(a.attribute, v);
                    for (int c = 0; c < a.dimension; c++) WriteComponent(buffer.m_Data, v * stride + offset + c * (a.Size / a.dimension), a.format, value[c]);
                    offset += a.Size;
                }
            }
            return buffer;
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = m_SubMeshes.SelectMany(s => s.indices).ToArray();
            int stride = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            var buffer = new GraphicsBuffer(GraphicsBuffer.Target.Index, all.Length, stride);
            for (int i = 0; i < all.Length; i++)
                if (stride == 4) BitConverter.TryWriteBytes(new Span<byte>(buffer.m_Data, i * 4, 4), all[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(buffer.m_Data, i * 2, 2), (ushort)all[i]);
            return buffer;
        }

        void Attribute(VertexAttribute attr, int n, bool create)
        {
            switch (attr)
            {
                case VertexAttribute.Normal: m_Normals = new Vector3[n]; break;
                case VertexAttribute.Tangent: m_Tangents = new Vector4[n]; break;
                case VertexAttribute.Color: m_Colors = new Color[n]; break;
                case VertexAttribute.BlendWeight: case VertexAttribute.BlendIndices: if (m_BoneWeights.Length != n) m_BoneWeights = new BoneWeight[n]; break;
                case VertexAttribute.Position: break;
                default: m_UVs[attr - VertexAttribute.TexCoord0] = new Vector4[n]; m_UVDims[attr - VertexAttribute.TexCoord0] = 2; break;
            }
        }
        Vector4 Read(VertexAttribute attr, int v)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return m_Vertices[v];
                case VertexAttribute.Normal: return m_Normals[v];
                case VertexAttribute.Tangent: return m_Tangents[v];
                case VertexAttribute.Color: return m_Colors[v];
                case VertexAttribute.BlendWeight: { var w = m_BoneWeights[v]; return new Vector4(w.weight0, w.weight1, w.weight2, w.weight3); }
                case VertexAttribute.BlendIndices: { var w = m_BoneWeights[v]; return new Vector4(w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3); }
                default: return m_UVs[attr - VertexAttribute.TexCoord0][v];
            }
        }
        void Write(VertexAttribute attr, int v, Vector4 value)
        {
            switch (attr)
            {
                case VertexAttribute.Position: m_Vertices[v] = value; break;
                case VertexAttribute.Normal: m_Normals[v] = value; break;
                case VertexAttribute.Tangent: m_Tangents[v] = value; break;
                case VertexAttribute.Color: m_Colors[v] = value; break;
                case VertexAttribute.BlendWeight: { var w = m_BoneWeights[v]; w.weight0 = value.x; w.weight1 = value.y; w.weight2 = value.z; w.weight3 = value.w; m_BoneWeights[v] = w; break; }
                case VertexAttribute.BlendIndices: { var w = m_BoneWeights[v]; w.boneIndex0 = (int)value.x; w.boneIndex1 = (int)value.y; w.boneIndex2 = (int)value.z; w.boneIndex3 = (int)value.w; m_BoneWeights[v] = w; break; }
                default: m_UVs[attr - VertexAttribute.TexCoord0][v] = value; break;
            }
        }
        static float ReadComponent(byte[] b, int at, VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(b, at),
            VertexAttributeFormat.Float16 => Mathf.HalfToFloat(BitConverter.ToUInt16(b, at)),
            VertexAttributeFormat.UNorm8 => b[at] / 255f,
            VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)b[at] / 127f),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(b, at) / 65535f,
            VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(b, at) / 32767f),
            VertexAttributeFormat.UInt8 => b[at],
            VertexAttributeFormat.SInt8 => (sbyte)b[at],
            VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(b, at),
            VertexAttributeFormat.SInt16 => BitConverter.ToInt16(b, at),
            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(b, at),
            _ => BitConverter.ToInt32(b, at),
        };
        static void WriteComponent(byte[] b, int at, VertexAttributeFormat f, float value)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: BitConverter.TryWriteBytes(new Span<byte>(b, at, 4), value); break;
                case VertexAttributeFormat.Float16: BitConverter.TryWriteBytes(new Span<byte>(b, at, 2), Mathf.FloatToHalf(value)); break;
                case VertexAttributeFormat.UInt32: BitConverter.TryWriteBytes(new Span<byte>(b, at, 4), (uint)value); break;
                case VertexAttributeFormat.SInt32: BitConverter.TryWriteBytes(new Span<byte>(b, at, 4), (int)value); break;
                case VertexAttributeFormat.UNorm8: b[at] = (byte)Mathf.Clamp(Mathf.Round(value * 255f), 0, 255); break;
                case VertexAttributeFormat.UInt8: case VertexAttributeFormat.SInt8: b[at] = (byte)(int)value; break;
                default: BitConverter.TryWriteBytes(new Span<byte>(b, at, 2), (short)value); break;
            }
        }

        // A copy of every array, used by Instantiate-like copies inside the stand-in (BakeMesh, MeshFilter.mesh).
        internal void CopyTo(Mesh target)
        {
            target.m_Vertices = (Vector3[])m_Vertices.Clone(); target.m_Normals = (Vector3[])m_Normals.Clone(); target.m_Tangents = (Vector4[])m_Tangents.Clone();
            target.m_Colors = (Color[])m_Colors.Clone(); target.m_UVs = m_UVs.Select(u => (Vector4[])u.Clone()).ToArray(); target.m_UVDims = (int[])m_UVDims.Clone();
            target.m_BoneWeights = (BoneWeight[])m_BoneWeights.Clone(); target.m_Bindposes = (Matrix4x4[])m_Bindposes.Clone();
            target.m_SubMeshes = m_SubMeshes.Select(s => new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology, baseVertex = s.baseVertex }).ToList();
            target.m_BlendShapes = m_BlendShapes.ToList(); target.m_Bounds = m_Bounds; target.indexFormat = indexFormat; target.m_Layout = null;
        }
        internal Vector3[] RawVertices => m_Vertices;
        internal Vector3[] RawNormals => m_Normals;
        internal BoneWeight[] RawBoneWeights => m_BoneWeights;
        internal Matrix4x4[] RawBindposes => m_Bindposes;
        internal void SetRaw(Vector3[] positions, Vector3[] normals) { m_Vertices = positions; if (normals != null) m_Normals = normals; m_Layout = null; RecalculateBounds(); }
    }
}
