using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sysavan.Gartatia.Integration;

// Purple curved strokes drawn in front of the character after a hit. Each stroke in a sequence
// takes a new seeded random direction, so a salvo crosses itself rather than repeating one arc.
public sealed class CloakCuts : MonoBehaviour
{
    private static readonly Color violet = new Color(0.67f, 0.19f, 1f, 1f);
    private static readonly Color highlight = new Color(0.95f, 0.75f, 1f, 1f);
    /// <summary>
    /// Shared source of salvo seeds. A salvo played with the same seed repeats its stroke
    /// directions.
    /// </summary>
    private static readonly System.Random seeds = new System.Random();

    internal const int Samples = 7;
    private readonly List<Sequence> slots = new List<Sequence>();
    private Material material;
    private CharacterBody body;

    internal static int NewSeed()
    {
        return seeds.Next();
    }

    internal static void Play(CharacterBody owner, int count, int seed)
    {
        // With no graphics device, nothing is drawn, so no component is added.
        if (count <= 0 || !owner || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }

        var cuts = owner.GetComponent<CloakCuts>();
        if (!cuts)
        {
            cuts = owner.gameObject.AddComponent<CloakCuts>();
        }
        cuts.Begin(owner, Mathf.Min(count, CloakBackSurface.Capacity), seed);
    }

    private void Begin(CharacterBody owner, int count, int seed)
    {
        body = owner;
        if (!material)
        {
            material = BeamSurface.Create(gameObject, "Gartatia purple cloak cuts");
            material.mainTexture = Texture2D.whiteTexture;
            // Queued after the default transparent queue of 3000, so the strokes draw over
            // ordinary transparent geometry.
            material.renderQueue = 3100;
        }

        // A new salvo must not restart a sequence that is still playing; only a finished slot
        // is reused.
        Sequence slot = null;
        foreach (var candidate in slots)
        {
            if (candidate.Remaining == 0)
            {
                slot = candidate;
                break;
            }
        }

        if (slot == null)
        {
            // The violet body and the pale highlight are one stroke, two lines.
            slot = new Sequence { Edge = Line("Purple cut", 0.078f, violet, 0), Core = Line("Cut highlight", 0.026f, highlight, 1) };
            slots.Add(slot);
        }

        // Each salvo has its own generator, so overlapping salvos don't disturb each other's
        // directions.
        slot.Angles = new System.Random(seed);
        slot.Remaining = count;

        // Each stroke's duration shortens with attack speed, within fixed bounds.
        slot.Step = Mathf.Clamp(0.055f / Mathf.Clamp(owner.attackSpeed, 0.45f, 2.75f), 0.026f, 0.068f);
        // -1 marks a stroke not yet started, so the next LateUpdate picks its direction.
        slot.Age = -1f;
        enabled = true;
    }

    private LineRenderer Line(string label, float width, Color tint, int order)
    {
        var line = new GameObject(label);
        line.transform.SetParent(transform, false);
        var renderer = line.AddComponent<LineRenderer>();
        renderer.enabled = false;
        renderer.positionCount = Samples;
        renderer.useWorldSpace = true;
        renderer.alignment = LineAlignment.View;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = material;
        renderer.startColor = renderer.endColor = tint;

        // Tapered at both ends, widest two thirds along.
        renderer.widthCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(1f / 6f, 0.28f),
            new Keyframe(0.5f, 0.9f),
            new Keyframe(2f / 3f, 1f),
            new Keyframe(5f / 6f, 0.63f),
            new Keyframe(1f, 0f));
        renderer.widthMultiplier = width;
        // The highlight, order 1, draws over the violet edge, order 0.
        renderer.sortingOrder = order;
        return renderer;
    }

    private void LateUpdate()
    {
        // Disabling runs OnDisable, which hides every line and drops the remaining strokes.
        if (!body || !body.healthComponent || !body.healthComponent.alive)
        {
            enabled = false;
            return;
        }

        var yaw = body.characterDirection ? Quaternion.Euler(0f, body.characterDirection.yaw, 0f) : transform.rotation;

        // A plane in front of Gartatia, slightly above the body's core.
        var center = body.corePosition + yaw * Vector3.forward * 1.85f + Vector3.up * 0.28f;
        bool active = false;
        foreach (var sequence in slots)
        {
            if (sequence.Remaining <= 0)
            {
                continue;
            }

            // A finished stroke moves on to the next one, or ends the sequence.
            if (sequence.Age >= sequence.Step)
            {
                sequence.Age = -1f;
                if (--sequence.Remaining == 0)
                {
                    sequence.Edge.enabled = sequence.Core.enabled = false;
                    continue;
                }
            }

            active = true;
            if (sequence.Age < 0f)
            {
                // A fresh direction per stroke.
                float angle = (float)(sequence.Angles.NextDouble() * Math.PI * 2.0);
                sequence.Direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                sequence.Age = 0f;
                sequence.Edge.enabled = sequence.Core.enabled = true;
            }

            float progress = sequence.Age / sequence.Step;
            var along = yaw * sequence.Direction;
            var across = yaw * new Vector3(-sequence.Direction.y, sequence.Direction.x, 0f);

            // The leading end eases out while the trailing end accelerates behind it, and the
            // stroke fades as it goes.
            float reached = 1f - (1f - progress) * (1f - progress);
            // The stroke spans -1.63 to -0.24 at the start and 1.5 to 1.63 at the end. Halfway
            // through it spans -0.85 to 1.16.
            var leading = Mathf.Lerp(-0.24f, 1.63f, reached);
            var trailing = Mathf.Lerp(-1.63f, 1.5f, progress * progress);
            var fade = 1f - progress * progress;
            sequence.Edge.startColor = sequence.Edge.endColor = new Color(violet.r, violet.g, violet.b, fade);
            sequence.Core.startColor = sequence.Core.endColor = new Color(highlight.r, highlight.g, highlight.b, fade);
            for (int i = 0; i < Samples; i++)
            {
                float t = i / (float)(Samples - 1);
                float s = Mathf.Lerp(trailing, leading, t);
                // 2.6896 is 1.64 squared, so the bow is 0.074 at the centre and reaches zero just
                // past the stroke's ends at ±1.63.
                float lift = 0.074f * (1f - s * s / 2.6896f);
                var point = center + along * s + across * lift;
                sequence.Edge.SetPosition(i, point);
                sequence.Core.SetPosition(i, point);
            }

            // Advancing by at most one step means a long frame ends the stroke on the next frame
            // instead of jumping past it.
            sequence.Age += Mathf.Min(Time.deltaTime, sequence.Step);
        }

        if (!active)
        {
            enabled = false;
        }
    }

    private void OnDisable()
    {
        foreach (var sequence in slots)
        {
            // Clearing Remaining means a later Begin may reuse any slot.
            sequence.Remaining = 0;
            if (sequence.Edge)
            {
                sequence.Edge.enabled = false;
            }
            if (sequence.Core)
            {
                sequence.Core.enabled = false;
            }
        }
    }

    private void OnDestroy()
    {
        if (material)
        {
            Destroy(material);
        }
    }

    // One independently playing sequence of strokes with its own lines, random angles and timing.
    private sealed class Sequence
    {
        internal LineRenderer Edge;
        internal LineRenderer Core;
        internal System.Random Angles;
        internal int Remaining;
        internal float Age;
        internal float Step;
        internal Vector3 Direction;
    }
}
