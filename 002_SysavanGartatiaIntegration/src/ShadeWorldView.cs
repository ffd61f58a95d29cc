/*
 * Draws world-space line effects for one character body: a ritual sigil of up to four lines around
 * the packet's shade origin while the shade is in Ritual mode, and a purple ground ring plus an
 * upright outline around whatever body ShadeWorld has selected. Update is the only entry point and
 * is expected to run repeatedly. It builds its objects lazily through Build, and calls Dispose and
 * rebuilds when the body changes. Build copies its two materials from a cloth renderer on the
 * body's model, so until that renderer exists Update draws nothing and retries on the next call.
 */
using System;
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine;
namespace Sysavan.Gartatia.Integration
{
    internal sealed class ShadeWorldView : IDisposable
    {
        GameObject root;
        Material black;
        Material purple;
        LineRenderer[] sigil = Array.Empty<LineRenderer>();
        LineRenderer targetRing, targetOutline;
        CharacterBody owner;
        internal void Update(CharacterBody body, ProgressionPacket packet)
        {
            // A new body gets fresh objects and materials, because both materials are copied from
            // the previous owner's model.
            if (owner != body)
            {
                Dispose();
                owner = body;
            }
            bool active = packet.ShadeMode == FamiliarMode.Ritual;
            uint target = ShadeWorld.Select(body);
            // A target of 0 is treated as "nothing selected"; the root is only hidden here, not
            // destroyed, so it can be shown again cheaply.
            if (!active && target == 0)
            {
                if (root)
                    root.SetActive(false);
                return;
            }
            if (!root && !Build(body))
                return;
            root.SetActive(true);
            for (int i = 0; i < sigil.Length; i++)
            {
                var line = sigil[i];
                line.enabled = active;
                if (!active)
                    continue;
                float radius = i == 0 ? 2.4f : i == 1 ? 1.9f : 1.1f;
                int count = i < 2 ? 65 : 8;
                line.positionCount = count;
                for (int p = 0; p < count; p++)
                {
                    float angle = p / (float)(count - 1) * MathF.PI * 2f + (i >= 2 ? i * .43f : 0);
                    if (i >= 2)
                        angle = p % 7 * 3 / 7f * MathF.PI * 2f + i * .43f;
                    // The 0.07 lift keeps the lines just above the origin's height.
                    line.SetPosition(p, packet.ShadeOrigin + Vector3.up * .07f + new Vector3(MathF.Cos(angle) * radius, 0, MathF.Sin(angle) * radius));
                }
            }
            var entity = ShadeWorld.Resolve(target);
            CharacterBody selected = entity ? entity.GetBody() : null;
            targetRing.enabled = selected;
            targetOutline.enabled = selected;
            if (!selected)
                return;
            // Horizontal direction from the aim origin to the target. Its perpendicular (z, 0, -x)
            // gives the outline's sideways axis, so the outline is a vertical ellipse facing the
            // viewer. A near-zero offset falls back to world right.
            Vector3 outward = selected.corePosition - body.inputBank.GetAimRay().origin;
            outward.y = 0;
            Vector3 normal = outward.sqrMagnitude > .001f ? new Vector3(outward.z, 0, -outward.x).normalized : Vector3.right;
            // 49 positions (0..48) fill the counts set in Build. Index 48 repeats angle 2π so both
            // shapes close.
            for (int index = 0; index <= 48; index++)
            {
                float angle = index / 48f * MathF.PI * 2f;
                // The ring has radius 1.05 and sits 0.14 above the target's feet. The outline
                // ellipse is 0.7 half-wide and 1.05 half-tall, centred 1.05 above the feet.
                targetRing.SetPosition(index, selected.footPosition + Vector3.up * .14f + new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * 1.05f);
                targetOutline.SetPosition(index, selected.footPosition + Vector3.up * 1.05f + normal * (MathF.Cos(angle) * .7f) + Vector3.up * (MathF.Sin(angle) * 1.05f));
            }
        }
        bool Build(CharacterBody body)
        {
            var locator = body.GetComponent<ModelLocator>();
            if (!locator || !locator.modelTransform)
                return false;
            // The first skinned renderer whose material name starts with the given prefix supplies
            // the shader for both copies. If none exists, Build returns false and allocates
            // nothing.
            var source = locator.modelTransform
                .GetComponentsInChildren<SkinnedMeshRenderer>()
                .FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.name.StartsWith(
                    "GartatiaBlackStarCloth", StringComparison.Ordinal));
            if (!source)
                return false;
            black = GartatiaMaterials.OpaqueCopy(source.sharedMaterial, "ShadeRitualBlack", Color.black);
            purple = GartatiaMaterials.OpaqueCopy(source.sharedMaterial, "ShadeWaypointPurple", new Color(.12f, .01f, .2f));
            // Each property is set only where the copied shader exposes it. White textures leave
            // colour to the tints. Black gets zero emission; purple emits.
            foreach (Material material in new[] { black, purple })
            {
                if (material.HasProperty("_MainTex"))
                    material.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (material.HasProperty("_EmTex"))
                    material.SetTexture("_EmTex", Texture2D.whiteTexture);
                if (material.HasProperty("_EmColor"))
                    material.SetColor("_EmColor", ReferenceEquals(material, black) ? Color.black : new Color(.30f, .025f, .55f));
                if (material.HasProperty("_EmPower"))
                    material.SetFloat("_EmPower", ReferenceEquals(material, black) ? 0f : 1.6f);
                if (material.HasProperty("_EmissionMap"))
                    material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", ReferenceEquals(material, black) ? Color.black : new Color(.48f, .04f, .88f));
                    if (!ReferenceEquals(material, black))
                        material.EnableKeyword("_EMISSION");
                }
                if (material.HasProperty("_SpecularStrength"))
                    material.SetFloat("_SpecularStrength", 0);
                if (material.HasProperty("_DiffuseStrength"))
                    material.SetFloat("_DiffuseStrength", 0);
                material.DisableKeyword("FRESNEL_EMISSION");
            }
            // root must exist before Line is called, since every line is parented to it.
            root = new GameObject("GartatiaShadeRitualAndTarget");
            sigil = new LineRenderer[4];
            for (int i = 0; i < sigil.Length; i++)
                sigil[i] = Line("Ritual" + i, black, i < 2 ? .085f : .06f);
            targetRing = Line("ShadeTarget", purple, .075f);
            targetRing.positionCount = 49;
            targetOutline = Line("ShadeTargetOutline", purple, .045f);
            targetOutline.positionCount = 49;
            return true;
        }
        LineRenderer Line(string name, Material material, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = material;
            line.startWidth = line.endWidth = width;
            line.numCornerVertices = 2;
            line.generateLightingData = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
        /// <summary>
        /// Clears every reference after destroying, so the next Update that needs visuals runs
        /// Build again.
        /// </summary>
        public void Dispose()
        {
            if (root)
                UnityEngine.Object.Destroy(root);
            if (black)
                UnityEngine.Object.Destroy(black);
            if (purple)
                UnityEngine.Object.Destroy(purple);
            root = null;
            black = purple = null;
            sigil = Array.Empty<LineRenderer>();
            targetRing = targetOutline = null;
        }
    }
}
