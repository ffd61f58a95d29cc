// A stand-in for the host, not the host: the engine's renderers (mesh, skinned, line, trail, sprite, particle). Only the members the plug-in calls.
// Renderers keep their materials, property blocks and settings; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    // The graphics device: the stand-in is a windowed player that draws nothing, so it reports a device; only in batch mode
    // (Application.isBatchMode) does it report the null device, as a headless player does.
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public class Renderer : Component
    {
        internal Material[] m_Materials = Array.Empty<Material>();
        internal bool[] m_Instanced = Array.Empty<bool>();
        internal Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) sharedMaterials = new[] { value }; else { m_Materials[0] = value; m_Instanced[0] = false; } } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); m_Instanced = new bool[m_Materials.Length]; } }
        // Reading material(s) gives the renderer its own copies of the shared materials, as the engine does.
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                    if (!m_Instanced[i] && m_Materials[i]) { m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" }; m_Instanced[i] = true; }
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; for (int i = 0; i < m_Instanced.Length; i++) m_Instanced[i] = true; }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }

        // Property blocks: the renderer keeps a copy; index -1 is the whole renderer, others one material slot.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) m_Blocks.Remove(materialIndex);
            else { var copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); m_Blocks[materialIndex] = copy; }
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (m_Blocks.TryGetValue(materialIndex, out var block)) dest.CopyFrom(block);
        }

        internal virtual Bounds LocalBoundsForWorld => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Matrix4x4 BoundsSpace => transform.localToWorldMatrix;
        public Bounds bounds
        {
            get => m_WorldBounds ?? Transformed(LocalBoundsForWorld, BoundsSpace);
            set => m_WorldBounds = value;
        }
        Bounds? m_WorldBounds;
        public Bounds localBounds { get => m_LocalBounds ?? LocalBoundsForWorld; set => m_LocalBounds = value; }
        internal Bounds? m_LocalBounds;
        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(b.center);
            var r = new Bounds(c, Vector3.zero);
            var e = b.extents;
            for (int i = 0; i < 8; i++) r.Encapsulate(m.MultiplyPoint3x4(b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return r;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Owned;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Owned = false; } }
        // Reading mesh gives the filter its own copy of the shared mesh, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (!m_Owned && m_Mesh) { var copy = new Mesh(); m_Mesh.CopyTo(copy); copy.name = m_Mesh.name + " Instance"; m_Mesh = copy; }
                if (!m_Mesh) m_Mesh = new Mesh();
                m_Owned = true;
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBoundsForWorld { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = Array.Empty<Transform>();
        float[] m_BlendWeights = Array.Empty<float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBoundsForWorld => m_LocalBounds ?? (sharedMesh ? sharedMesh.bounds : default);
        internal override Matrix4x4 BoundsSpace => (rootBone ? rootBone : transform).localToWorldMatrix;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendWeights.Length ? m_BlendWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || !sharedMesh || index >= sharedMesh.blendShapeCount) { Debug.LogError($"SkinnedMeshRenderer.SetBlendShapeWeight: index {index} out of range"); return; }
            if (m_BlendWeights.Length <= index) Array.Resize(ref m_BlendWeights, sharedMesh.blendShapeCount);
            m_BlendWeights[index] = value;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        // The posed mesh: blend shapes at their weights, then linear blend skinning by the bones, in the renderer's
        // space (without its scale unless useScale).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var source = sharedMesh;
            if (!source) { mesh.Clear(); return; }
            source.CopyTo(mesh);
            var p = source.RawVertices.ToArray(); var n = source.RawNormals.ToArray();
            for (int s = 0; s < source.blendShapeCount; s++)
            {
                float w = GetBlendShapeWeight(s); if (w == 0f) continue;
                for (int v = 0; v < p.Length; v++) p[v] += source.BlendDelta(s, v, w);
            }
            var weights = source.RawBoneWeights; var bind = source.RawBindposes;
            var toLocal = Matrix4x4.TRS(transform.position, transform.rotation, useScale ? transform.lossyScale : Vector3.one).inverse;
            if (weights.Length == p.Length && bind.Length > 0 && m_Bones.Length > 0)
            {
                var skin = new Matrix4x4[bind.Length];
                for (int b = 0; b < bind.Length; b++) skin[b] = b < m_Bones.Length && m_Bones[b] ? toLocal * m_Bones[b].localToWorldMatrix * bind[b] : toLocal * transform.localToWorldMatrix;
                for (int v = 0; v < p.Length; v++)
                {
                    var bw = weights[v]; Vector3 pos = Vector3.zero, nor = Vector3.zero;
                    void Add(int i, float w) { if (w == 0f || i < 0 || i >= skin.Length) return; pos += skin[i].MultiplyPoint3x4(p[v]) * w; if (n.Length == p.Length) nor += skin[i].MultiplyVector(n[v]) * w; }
                    Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                    p[v] = pos; if (n.Length == p.Length) n[v] = nor.normalized;
                }
            }
            else if (useScale) for (int v = 0; v < p.Length; v++) p[v] = Vector3.Scale(p[v], transform.lossyScale);
            mesh.SetRaw(p, n.Length == p.Length ? n : null);
        }
    }

    // Positions are kept as given; the line is not drawn.
    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2] { Vector3.zero, new Vector3(0, 0, 1) };
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { if (index < 0 || index >= m_Positions.Length) { Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds"); return; } m_Positions[index] = position; }
        public Vector3 GetPosition(int index) => m_Positions[index];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get => widthCurve.Evaluate(0f) * 1f; set => widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth)); }
        public float endWidth { get { var k = widthCurve.keys; return k.Length == 0 ? 0f : k[k.Length - 1].value; } set { var s = startWidth; widthCurve = new AnimationCurve(new Keyframe(0f, s), new Keyframe(1f, value)); } }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get => colorGradient.Evaluate(0f); set => colorGradient = Gradient.TwoColors(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => colorGradient = Gradient.TwoColors(startColor, value); }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public bool generateLightingData { get; set; }
        internal override Bounds LocalBoundsForWorld { get { if (m_Positions.Length == 0) return default; var b = new Bounds(m_Positions[0], Vector3.zero); foreach (var p in m_Positions) b.Encapsulate(p); return b; } }
        internal override Matrix4x4 BoundsSpace => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
    }

    // A trail draws nothing here: it keeps whether it emits and its colours.
    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();
        public void Clear() { }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { sharedMaterial = Material.DefaultSprite; }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalBoundsForWorld => sprite ? sprite.bounds : default;
    }

    // Primitives made by GameObject.CreatePrimitive get the engine's mesh filter and renderer with the default material.
    static class PrimitiveVisuals
    {
#pragma warning disable CA2255 // the stand-in wires its parts together when its assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => StandInHost.OnPrimitiveCreated += (g, type) =>
        {
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultLit;
        };
    }
}
