/*
 * Builds and poses a two-part left arm for a mounted cloak. The parts are a sleeve mesh, produced
 * by CopySleeve and parented under a root, and an existing grip renderer that may later hold a
 * weapon. Apply places the root, sleeve and grip from a CloakArmPose on each call. MatchCape keeps
 * both fabric renderers on the cape's material and property blocks.
 */
using System;
using System.Collections.Generic;
using HG;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sysavan.Gartatia.Integration
{
    // Owns the two in-hand parts of the mounted left arm.
    internal sealed class MountedCloakArm
    {
        internal readonly Transform Root;
        private readonly Transform upper, grip;
        private readonly MeshRenderer sleeveFabric, handFabric;
        private Material activeMaterial;
        private bool hadOverrides;
        private CloakDoomWeapon weapon;
        internal MountedCloakArm(Transform root, Mesh sleeve, Transform grip)
        {
            Root = root; this.grip = grip;
            upper = new GameObject("Upper arm").transform;
            upper.SetParent(root, false);
            upper.gameObject.AddComponent<MeshFilter>().sharedMesh = sleeve;
            sleeveFabric = upper.gameObject.AddComponent<MeshRenderer>();
            handFabric = grip.GetComponent<MeshRenderer>();
        }

        internal void ShowWeapon(bool awakened, SkinnedMeshRenderer blade, SkinnedMeshRenderer crystal)
        {
            // The weapon is created on the first awakened call. Until then, non-awakened calls do
            // nothing, so an arm that never awakens creates no weapon objects.
            if (weapon == null && !awakened) return;
            if (weapon == null) weapon = new CloakDoomWeapon(grip, blade, crystal);
            weapon.Show(awakened);
        }
        internal void MatchCape(Material material, MaterialPropertyBlock global, MaterialPropertyBlock slot)
        {
            // The material is reassigned only when the reference changes, which avoids a
            // sharedMaterial write on every repeated call.
            if (activeMaterial != material) { sleeveFabric.sharedMaterial = handFabric.sharedMaterial = material; activeMaterial = material; }
            var cosmetic = !global.isEmpty || !slot.isEmpty;
            // With no overrides now and none last time, there is nothing to set or clear. When
            // overrides disappear, one more pass writes null blocks to clear them.
            if (!cosmetic && !hadOverrides) return;
            void Copy(Renderer renderer) {
                renderer.SetPropertyBlock(global.isEmpty ? null : global);
                renderer.SetPropertyBlock(slot.isEmpty ? null : slot, 0);
            }
            Copy(sleeveFabric); Copy(handFabric);
            hadOverrides = cosmetic;
        }

        internal void Apply(CloakArmPose pose)
        {
            Root.SetPositionAndRotation(pose.Root, Quaternion.identity);
            var parentScale = Root.parent.lossyScale;
            // Inverting the parent's lossy scale lets pose distances act in world units whatever
            // the parent's scaling.
            Root.localScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
            var major = pose.Elbow - pose.Root;
            upper.rotation = Quaternion.FromToRotation(Vector3.up, major.normalized);
            // The sleeve mesh spans local y from 0 to 1, so scaling y by the shoulder-to-elbow
            // length stretches it exactly to the elbow. For example, a 0.3-unit upper arm gives
            // localScale.y 0.3.
            upper.localScale = new Vector3(1f, major.magnitude, 1f);
            grip.SetPositionAndRotation(pose.Elbow, pose.Grip);
        }

        // Copies the vertices bound wholly to the upper-arm bone; bounds and section are
        // derived from Sinon's mesh, then tapered around its axis.
        internal static Mesh CopySleeve(SkinnedMeshRenderer renderer)
        {
            var mesh = renderer.sharedMesh;
            int bone = Array.FindIndex(renderer.bones, t => t.name == "2ssy00t0 r upperarm");
            if (bone < 0) throw new InvalidOperationException("Starter shirt upper arm missing");
            var vertices = mesh.vertices; var weights = mesh.boneWeights; var map = new int[vertices.Length];
            var local = new List<Vector3>(); var indices = new List<int>();
            // Rotates a fixed direction onto +Y so the sleeve's long axis is vertical before the
            // bounds are measured.
            var align = Quaternion.FromToRotation(new Vector3(.1873f, -.1875f, .0051f).normalized, Vector3.up);
            var bounds = new Bounds();
            for (var i = 0; i < map.Length; i++) {
                map[i] = -1;
                // A vertex is kept only if its first bone weight is the upper-arm bone at
                // essentially full weight. map holds each kept vertex's new index, or -1 for a
                // dropped vertex.
                if (weights[i].boneIndex0 != bone || weights[i].weight0 < .999f) continue;
                map[i] = local.Count; var p = align * vertices[i]; if (local.Count == 0) bounds = new Bounds(p, Vector3.zero); else bounds.Encapsulate(p); local.Add(p);
            }
            var tris = mesh.triangles;
            for (var i = 0; i < tris.Length; i += 3) {
                var a = map[tris[i]]; var b = map[tris[i + 1]]; var c = map[tris[i + 2]];
                if (a >= 0 && b >= 0 && c >= 0) { indices.Add(a); indices.Add(b); indices.Add(c); }
            }
            // Also guards the division by bounds.size.y below.
            if (indices.Count == 0 || bounds.size.y < .001f) throw new InvalidOperationException("Starter shirt upper arm geometry missing");
            // Sinon's sleeve overlaps his broad clavicle, which presents the shirt
            // hem detached from the shoulder. A local shoulder-to-elbow taper keeps
            // the retained starter silhouette continuous with the armguard.
            for (var i = 0; i < local.Count; i++)
            {
                var p = local[i];
                var along = (p.y - bounds.min.y) / bounds.size.y;
                var scale = Mathf.Lerp(.72f, .33f, along);
                // Normalises y to 0 at the shoulder end and 1 at the elbow, and narrows the
                // cross-section about the bounds centre from 0.72 to 0.33; a vertex halfway along
                // gets scale 0.525.
                local[i] = new Vector3((p.x - bounds.center.x) * scale, along, (p.z - bounds.center.z) * scale);
            }
            var sleeve = new CloakFabricMesh();
            sleeve.Add(local.ToArray(), indices, true);
            return sleeve.Build("Gartatia cloak upper arm");
        }
    }
}
