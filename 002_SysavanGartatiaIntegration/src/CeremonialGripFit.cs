namespace Sysavan.Gartatia.Integration;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Measures a posed Ceremonial Dagger display and derives the grip frame: the
/// forearm base at the bottom of the model, the rotation that aligns the blade
/// extent, and the scale that fits the model to a fixed span.
/// </summary>
internal readonly struct CeremonialGripFit
{
    /// <summary>
    /// Template-space distance that the model's farthest point from the forearm base is scaled to.
    /// </summary>
    internal const float Span = 0.35f;

    internal readonly Vector3 ForearmBase;
    internal readonly Quaternion Rotation;
    internal readonly float Scale;

    internal CeremonialGripFit(List<Vector3> points)
    {
        // Fewer than three points cannot form a face.
        if (points.Count < 3) throw new ArgumentException("Empty equipped display");
        var bounds = new Bounds(points[0], Vector3.zero);
        foreach (var point in points) bounds.Encapsulate(point);
        float height = bounds.size.y;
        // The negated comparison also rejects a NaN height.
        if (!(height > 0.00001f)) throw new ArgumentException("Equipped display has no height");

        var hand = Vector3.zero;
        int handPoints = 0;
        foreach (var point in points)
            if (point.y <= bounds.min.y + height * 0.055f)
            {
                hand += point;
                handPoints += 1;
            }
        // Horizontally centred on that bottom slice but pinned to the very bottom, so no point
        // lies below the base.
        ForearmBase = new Vector3(
            hand.x / handPoints,
            bounds.min.y,
            hand.z / handPoints);

        var blade = Vector3.zero;
        float length = 0f;
        foreach (var point in points)
        {
            // blade keeps the farthest horizontal offset from the base, and length keeps the
            // farthest 3D distance.
            var span = Vector3.ProjectOnPlane(point - ForearmBase, Vector3.up);
            if (span.sqrMagnitude > blade.sqrMagnitude) blade = span;
            length = Mathf.Max(length, (point - ForearmBase).magnitude);
        }
        // A purely vertical model has a length but no horizontal blade direction, so both are
        // required.
        if (!(length > 0.00001f) || blade.sqrMagnitude < 1e-12f)
            throw new ArgumentException("Equipped display has no blade extent");

        var forward = Vector3.Cross(blade.normalized, Vector3.up);
        // With the blade along +X, forward is +Z and the rotation is identity. In general it turns
        // the blade's horizontal direction onto +X about the vertical axis.
        Rotation = Quaternion.Inverse(Quaternion.LookRotation(forward, Vector3.up));
        // A length of 0.7 gives a scale of 0.5, putting the farthest point 0.35 from the base.
        Scale = Span / length;
    }
}
