/*
 * Draws world-space markers for the contract beacons in a progression packet and lets the local
 * player request one by pressing the interact button nearby. Update keeps a pool of marker
 * objects, one per beacon, growing it as needed and hiding extras instead of destroying them. Each
 * marker has a ring line and a label showing distance. The glow material is made on first use from
 * a template and owned by this view, so Dispose destroys it along with every marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Sysavan.Gartatia.Integration;

internal sealed class ContractWorldView : IDisposable
{
    /// <summary>
    /// Center, Radius and TerrainRing remember what the ring was last built for, so a terrain ring
    /// is only rebuilt when these change.
    /// </summary>
    private sealed class Marker { internal GameObject Root; internal LineRenderer Ring; internal TextMeshPro Text; internal Vector3 Center; internal float Radius;
        internal bool TerrainRing; }
    private readonly List<Marker> markers = [];
    private Material material;
    internal void Update(CharacterBody body, ProgressionPacket packet, bool inputAllowed)
    {
        // Without the template no material can be made, so nothing is drawn.
        if (!GordonContent.Template) return;
        if (!material)
        {
            // Make it a dark but colored glow so the white square can never appear
            // if a texture is missing.
            material = GartatiaMaterials.OpaqueCopy(GordonContent.Template, "GartatiaContractBeacon", new Color(.48f, .12f, .72f));
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", new Color(.48f, .12f, .72f));
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 1f);
        }
        while (markers.Count < packet.Beacons.Length)
        {
            var root = new GameObject("Gartatia contract marker");
            var ring = root.AddComponent<LineRenderer>(); ring.sharedMaterial = material; ring.useWorldSpace = true; ring.positionCount = 49;
            ring.endWidth = ring.startWidth = .08f; ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows = false;
            var label = new GameObject("Label"); label.transform.SetParent(root.transform); var text = label.AddComponent<TextMeshPro>();
            text.fontSize = 2.4f; text.alignment = TextAlignmentOptions.Center; text.rectTransform.sizeDelta = new Vector2(25, 4); text.color = new Color(.8f,.6f,1);
            markers.Add(new Marker { Root = root, Ring = ring, Text = text });
        }
        for (int i = 0; i < markers.Count; i++)
        {
            var m = markers[i]; bool on = i < packet.Beacons.Length; m.Root.SetActive(on);
            if (!on) continue;
            var b = packet.Beacons[i]; m.Root.transform.position = b.Position;
            // A first-order signal is useful without terrain access. A direct request
            // upgrades it once to the surface under the actual authored radius.
            bool terrain = b.Mission == uint.MaxValue;
            // Non-terrain rings are rebuilt every frame; a terrain ring already built for the same
            // center and radius is kept, which avoids repeating 49 raycasts each frame.
            if (!terrain || !m.TerrainRing || m.Center != b.Position || m.Radius != b.Radius)
            {
                m.Ring.startWidth = m.Ring.endWidth = terrain ? .35f : .08f;
                for (int j = 0; j < 49; j++)
                {
                    // With 49 positions, j runs 0 to 48 and a spans 0 to 2π, so the last point
                    // repeats the first and closes the ring.
                    float a = 2 * Mathf.PI * j / (m.Ring.positionCount - 1);
                    var p = b.Position + new Vector3(Mathf.Cos(a) * b.Radius, .15f, Mathf.Sin(a) * b.Radius);
                    // Each point is cast down from 14 units above for up to 35 units against world
                    // geometry; on a miss it stays 0.15 above the beacon's height.
                    if (terrain && Physics.Raycast(p + Vector3.up * 14, Vector3.down, out var hit, 35, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        p.y = hit.point.y + .22f;
                    m.Ring.SetPosition(j, p);
                }
                m.TerrainRing = terrain; m.Center = b.Position; m.Radius = b.Radius;
            }
            m.Text.transform.position = b.Position + Vector3.up * 3f;
            var cam = Camera.main; if (cam) m.Text.transform.rotation = cam.transform.rotation;
            // The [E] placeholder is replaced with the button name InputNames gives for action 5
            // of the local user.
            m.Text.text = b.Label.Replace("[E]", $"[{InputNames.Button(body.master?.playerCharacterMasterController
                ?.networkUser?.localUser, 5, "Interact")}]")
                + "\n" + Vector3.Distance(body.corePosition, b.Position).ToString("F0") + "m";
        }
        var player = body.master?.playerCharacterMasterController?.networkUser?.localUser?.inputPlayer;
        if (inputAllowed && player != null && player.GetButtonDown(5))
        {
            // Only accepting beacons within 5 units of the body's core count, and the nearest
            // wins; OrderBy is stable, so ties keep packet order.
            var selected = packet.Beacons
                .Where(b => b.Accept && Vector3.Distance(b.Position, body.corePosition) <= 5)
                .OrderBy(b => Vector3.Distance(b.Position, body.corePosition)).FirstOrDefault();
            if (selected != null) GartatiaProgressionRuntime.Instance?.RequestContract(body.master, selected.Owner, selected.Mission);
        }
    }
    public void Dispose()
    {
        foreach (var m in markers) if (m.Root) UnityEngine.Object.Destroy(m.Root);
        markers.Clear();
        if (material) UnityEngine.Object.Destroy(material);
        material = null!;
    }
}
