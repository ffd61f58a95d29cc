/*
 * Keeps local outline highlights on nearby usable interactables and on marked, visible enemies,
 * rescanning at most every 0.4 seconds of unscaled time. Each scan rebuilds the wanted map of
 * renderer to color, destroys highlights whose renderer died or left that map, and adds a
 * Highlight on a new child object for each new renderer. A pre-cull hook turns them on only for
 * the tracked camera. A missing camera, a dead viewer or a camera change disposes everything;
 * Dispose is also what unhooks the camera event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Two purpose-specific local-only highlights. Every instance is created
/// on a private child object, switched on only while the tracked camera
/// culls, and destroyed when no longer wanted or on disposal.
/// </summary>
internal sealed class GartatiaOutlines : IDisposable
{
    private readonly Dictionary<Renderer, Highlight> owned = new Dictionary<Renderer, Highlight>();
    private readonly Dictionary<Renderer, Color> wanted = new Dictionary<Renderer, Color>();
    private readonly Collider[] nearby = new Collider[512];
    private Camera camera;
    private float nextScan;
    private bool hooked;

    internal void Update(CharacterBody viewer, Camera scene, EssenceSnapshot state)
    {
        // After a dispose nextScan is 0, so the next valid call rescans at once.
        if (!scene || !viewer.healthComponent || !viewer.healthComponent.alive)
        {
            Dispose();
            return;
        }
        if (camera != scene)
        {
            Dispose();
            camera = scene;
        }
        if (Time.unscaledTime < nextScan)
            return;
        nextScan = Time.unscaledTime + 0.4f;
        wanted.Clear();

        if (state.Has(AbilityId.MidnightEyes))
        {
            // The rank term is capped at 5, so the radius never exceeds 40; a rank that casts to 2
            // gives 15 + 5 * 3 = 30.
            float radius = 15 + 5 * System.Math.Min(
                5,
                1 + (int)(state.Tier(Essence.Dark) ?? Rank.Unranked));
            var interactor = viewer.GetComponent<RoR2.Interactor>();
            // The buffer holds 512 hits, so colliders beyond that are ignored; all layers and
            // triggers count. Each slot is cleared after reading so the array keeps no stale
            // references.
            int count = Physics.OverlapSphereNonAlloc(viewer.corePosition, radius, nearby, ~0,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var collider = nearby[i];
                nearby[i] = null;
                if (!collider)
                    continue;
                var interactable = collider.GetComponentInParent(typeof(IInteractable));
                // Character bodies are excluded, and without an Interactor on the viewer nothing
                // is marked; an availability query that throws skips only that collider.
                if (interactable && !(interactable is CharacterBody) && !interactable.GetComponent<CharacterBody>()
                    && interactor)
                {
                    Interactability availability;
                    try { availability = ((IInteractable)interactable).GetInteractability(interactor); }
                    catch (Exception) { continue; }
                    if (availability != Interactability.Available)
                        continue;
                    var mark = interactable.GetComponentInChildren<Highlight>();
                    // Native chest highlights often have targetRenderer == null;
                    // their meshes are descendants of the interactable facade.
                    var renderer = mark && mark.targetRenderer ? mark.targetRenderer
                        : interactable.GetComponentInChildren<MeshRenderer>();
                    if (!renderer || !renderer.enabled)
                        continue;
                    wanted[renderer] = new Color(.68f, .38f, 1f);
                }
            }
        }
        if (state.Has(AbilityId.Castigate) && SinEffects.CastigateMark)
        {
            foreach (var enemy in CharacterBody.readOnlyInstancesList)
            {
                // 14400 is 120 squared, so only marked enemies within 120 units are considered.
                if (!enemy || !enemy.HasBuff(SinEffects.CastigateMark) || (enemy.corePosition - viewer.corePosition).sqrMagnitude > 14400f
                    || !SinMarkView.VisibleHostile(viewer, enemy, out var model) || !model)
                    continue;
                // The enabled mesh or skinned renderer with the largest bounds stands for the
                // enemy; a Castigate color replaces a MidnightEyes color on the same renderer.
                var visual = model.baseRendererInfos?.Select(i => i.renderer)
                    .Where(r => r && r.enabled && (r is SkinnedMeshRenderer || r is MeshRenderer))
                    .OrderByDescending(r => r.bounds.size.sqrMagnitude)
                    .FirstOrDefault();
                if (visual)
                    wanted[visual] = new Color(1f, .32f, .85f);
            }
        }

        // ToArray snapshots the keys because removing from the dictionary while enumerating it
        // would throw.
        foreach (var stale in owned.Keys.Where(r => !r || !wanted.ContainsKey(r)).ToArray())
        {
            Remove(owned[stale]);
            owned.Remove(stale);
        }
        foreach (var pair in wanted)
        {
            if (owned.ContainsKey(pair.Key))
                continue;
            var overlay = new GameObject("Gartatia local outline");
            overlay.transform.SetParent(pair.Key.transform, false);
            var mark = overlay.AddComponent<Highlight>();
            mark.targetRenderer = pair.Key;
            mark.highlightColor = Highlight.HighlightColor.custom;
            mark.CustomColor = pair.Value;
            mark.strength = 1f;
            // The overlay is parented under the renderer, so it is destroyed along with it; it
            // starts off until the next pre-cull of the tracked camera.
            mark.isOn = false;
            owned.Add(pair.Key, mark);
        }
        if (!hooked)
        {
            // The hook is added once and removed only in Dispose.
            Camera.onPreCull += BeforeCamera;
            hooked = true;
        }
    }

    private void BeforeCamera(Camera current)
    {
        foreach (var mark in owned.Values)
        {
            if (mark)
                mark.isOn = current == camera;
        }
    }

    private static void Remove(Highlight mark)
    {
        if (!mark)
            return;
        mark.isOn = false;
        // Destroy takes effect at the end of the frame, so isOn is cleared first to stop the
        // outline right away.
        UnityEngine.Object.Destroy(mark.gameObject);
    }

    public void Dispose()
    {
        if (hooked)
            Camera.onPreCull -= BeforeCamera;
        hooked = false;
        foreach (var mark in owned.Values)
            Remove(mark);
        owned.Clear();
        wanted.Clear();
        camera = null;
        nextScan = 0f;
    }
}
