using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

// Pure placement for the equipped Blade of Doom, fitted along the span of the equipped weapon
// geometry and held where the surrounding sleeve fabric sits.
internal readonly struct CloakDoomFit
{
    internal const float HandleY = -0.13f;

    internal readonly Vector3 Palm;
    internal readonly Vector3 Origin;
    internal readonly Quaternion Rotation;
    internal readonly float Scale;

    internal CloakDoomFit(IReadOnlyList<Vector3> knife, IReadOnlyList<Vector3> fabric)
    {
        if (knife.Count == 0)
        {
            throw new ArgumentException("No equipped weapon geometry");
        }

        Vector3 tip = knife[0];
        Vector3 tail = knife[0];
        foreach (var point in knife)
        {
            // The span runs between the points with the largest and smallest x, so the weapon's
            // length is taken along x.
            if (point.x > tip.x) tip = point;
            if (point.x < tail.x) tail = point;
        }

        var span = tip - tail;
        var axis = span.normalized;
        float length = span.magnitude;
        if (length < 0.0001f)
        {
            throw new ArgumentException("Equipped weapon has no span");
        }

        // Only fabric close to the weapon axis within this window of its length marks the
        // occupied handle.
        float occupiedStart = 1f, occupiedEnd = 0f;
        foreach (var point in fabric)
        {
            var offset = point - tail;
            float axial = Vector3.Dot(offset, axis) / length;
            if (axial < 0.1f || axial > 0.43f)
            {
                continue;
            }

            float radial = (offset - axis * (length * axial)).sqrMagnitude;
            // Compared squared: fabric must lie within 11% of the weapon's length from the axis.
            if (radial > length * length * 0.11f * 0.11f)
            {
                continue; // too far from the axis to be the sleeve
            }
            occupiedStart = Mathf.Min(occupiedStart, axial);
            occupiedEnd = Mathf.Max(occupiedEnd, axial);
        }

        // Hold on the sleeve's middle, or at a fixed fraction when no sleeve was found.
        float occupied = occupiedEnd >= occupiedStart ? (occupiedStart + occupiedEnd) * 0.5f : 0.24f;
        var grip = tail + axis * (occupied * length);

        // The palm is the centre of the weapon's cross-section around the grip.
        var lower = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        var upper = -lower;
        bool measured = false;
        foreach (var point in knife)
        {
            // The slice is 6.5% of the length on each side of the grip.
            if (Mathf.Abs(Vector3.Dot(point - grip, axis)) > 0.065f * length)
            {
                continue; // outside the slice around the grip
            }

            var lateral = Vector3.ProjectOnPlane(point - grip, axis);
            lower = new Vector3(Mathf.Min(lower.x, lateral.x), Mathf.Min(lower.y, lateral.y), Mathf.Min(lower.z, lateral.z));
            upper = new Vector3(Mathf.Max(upper.x, lateral.x), Mathf.Max(upper.y, lateral.y), Mathf.Max(upper.z, lateral.z));
            measured = true;
        }
        Palm = measured ? grip + 0.5f * (lower + upper) : grip;

        var up = (Palm - tail).normalized;
        var forward = Vector3.ProjectOnPlane(Vector3.forward, up).normalized;
        // The rotation's up runs from the tail to the palm, and its forward is world forward
        // flattened against that direction.
        Rotation = Quaternion.LookRotation(forward, up);

        // Relative to a 0.5-long span. A span of 0.8 gives 1.6.
        Scale = length / 0.5f;
        // Places the origin so the point HandleY * Scale along local up lands on the palm. At
        // scale 1.6 the origin sits 0.208 above the palm.
        Origin = Palm - Rotation * (Vector3.up * (HandleY * Scale));
    }
}
