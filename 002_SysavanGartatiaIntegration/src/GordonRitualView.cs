/*
 * Draws a portal disc at the position carried in the progression packet for Gordon's ritual.
 * Building waits until the body's model has a child renderer whose material name starts with
 * GartatiaBlackStarCloth, and later calls retry until one is found. Dispose destroys both the disc
 * and its copied material.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration {
    /// <summary>
    /// Shows a flat portal under the owner only in Ritual mode. It is built once from Gartatia's cloth
    /// material, then hidden and reused outside that mode.
    /// </summary>
    internal sealed class GordonRitualView : IDisposable {
        GameObject portal; Material material;
        internal void Update(CharacterBody body, ProgressionPacket packet) {
            if (packet.GordonMode != FamiliarMode.Ritual) {
                if (portal) portal.SetActive(false); return;
            }
            if (!portal) {
                ModelLocator locator = body.GetComponent<ModelLocator>();
                if (!locator || !locator.modelTransform) return;
                var renderer = locator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>()
                    .FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.name.StartsWith("GartatiaBlackStarCloth", StringComparison.Ordinal));
                if (!renderer) return;
                // The material is copied so the portal never edits the cloth material shared with
                // Gartatia's model, and Dispose destroys the copy separately.
                material = new Material(renderer.sharedMaterial) { name = "GordonStarPortal" };
                portal = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                portal.name = "GordonSummoningPortal";
                UnityEngine.Object.DestroyImmediate(portal.GetComponent<Collider>());
                var target = portal.GetComponent<Renderer>(); target.sharedMaterial = material;
                target.shadowCastingMode = ShadowCastingMode.Off; target.receiveShadows = false;
                // Unity's cylinder is 1 unit wide and 2 tall, so this makes a disc 4.8 units
                // across and 0.024 thick.
                portal.transform.localScale = new Vector3(4.8f, 0.012f, 4.8f);
            }
            portal.SetActive(true);
            // With a half-thickness of 0.012, the disc's lower face sits 0.023 above the origin.
            portal.transform.position = packet.GordonOrigin + Vector3.up * 0.035f;
        }
        public void Dispose() {
            if (portal) UnityEngine.Object.Destroy(portal);
            if (material) UnityEngine.Object.Destroy(material);
            portal = null; material = null;
        }
    }
}
