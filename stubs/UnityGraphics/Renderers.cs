// A stand-in for the host, not the host: the engine's renderers (mesh, skinned, line, trail, sprite, particle). Only the members the plug-in calls.
// Renderers keep their materials, property blocks and settings; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0 }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public enum SkinQuality { Bone4 = 4 }
    public enum LineAlignment { View = 0 }

    // The graphics device: the stand-in is a windowed player that draws nothing, so it reports a device.
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public class Renderer : Component
    {
        internal Material[] m_Materials = Array.Empty<Material>();
        internal Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) sharedMaterials = new[] { value }; else m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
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

        /// <summary>
        /// Only mesh and skinned renderers override this, so line, trail, sprite and particle
        /// renderers report a zero-size box at their origin, unlike Unity, where their bounds cover
        /// what they draw.
        /// </summary>
        internal virtual Bounds LocalBoundsForWorld => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Matrix4x4 BoundsSpace => transform.localToWorldMatrix;
        public Bounds bounds => Transformed(LocalBoundsForWorld, BoundsSpace);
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
        public Mesh sharedMesh { get; set; }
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
        /// <summary>
        /// The same box is used for localBounds, so a skinned renderer's local bounds are the mesh
        /// bounds or the set value, measured in the root bone's space when one is set.
        /// </summary>
        internal override Matrix4x4 BoundsSpace => (rootBone ? rootBone : transform).localToWorldMatrix;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendWeights.Length ? m_BlendWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (m_BlendWeights.Length <= index) Array.Resize(ref m_BlendWeights, index + 1);
            m_BlendWeights[index] = value;
        }

        // Skinning and blend shapes are drawn, and nothing is drawn here: the baked mesh is a copy of the shared mesh.
        public void BakeMesh(Mesh mesh) { if (sharedMesh) sharedMesh.CopyTo(mesh); else mesh.Clear(); }
    }

    // Positions are kept as given; the line is not drawn.
    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = Array.Empty<Vector3>();
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; }
        public Gradient colorGradient { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public bool generateLightingData { get; set; }
    }

    // A trail draws nothing here: it keeps whether it emits and its colours.
    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; }
        public Gradient colorGradient { get; set; }
        public void Clear() { }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { sharedMaterial = Material.DefaultSprite; }
    }
}
