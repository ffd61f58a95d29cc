using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

// Area-weighted sampling of the cloak's back panels. Each sampled mount follows the skinned
// fabric, so poses derived from it move with the cloak.
internal sealed class CloakBackSurface
{
    /// <summary>
    /// Upper bound on mounts. Grow never places more than this, and CloakCuts caps a salvo's stroke
    /// count to it.
    /// </summary>
    internal const int Capacity = 8;

    private readonly Transform[] bones;
    private readonly Matrix4x4[] binds;
    private readonly int spine;
    private readonly Vector3[] vertices;
    private readonly BoneWeight[] weights;
    private readonly int[] triangles;
    private readonly System.Random random;
    private readonly List<int> faces = new List<int>();
    private readonly List<float> areas = new List<float>();
    private readonly List<Mount> mounts = new List<Mount>(Capacity);
    private Vector3[] lift = Array.Empty<Vector3>();
    private float spread;

    internal CloakBackSurface(SkinnedMeshRenderer cloak, int seed, Mesh rest = null)
    {
        random = new System.Random(seed);
        var source = rest ?? cloak.sharedMesh;
        vertices = source.vertices;
        triangles = source.triangles;
        weights = source.boneWeights;
        binds = source.bindposes;
        bones = cloak.bones;
        // Stays -1 when no bone has this name; TorsoRotation then falls back to the model's
        // rotation.
        spine = Array.FindIndex(bones, bone => bone.name == "2ssy00t0 spine");

        // Only vertices driven entirely by the torso and cape bones count as back surface.
        bool[] torso = new bool[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            string name = bones[i].name;
            torso[i] = name == "2ssy00t0 pelvis"
                       || name == "2ssy00t0 spine"
                       || name == "2ssy00t0 spine1"
                       || name == "2ssy00t0 left wear"
                       || name == "2ssy00t0 right wear"
                       || name.Contains(" backcape bone")
                       || name.Contains(" sidecape bone");
        }

        bool[] back = new bool[vertices.Length];
        // Indexed in step with the vertices, so the mesh's normal count must match its vertex
        // count.
        var normals = source.normals;
        for (int i = 0; i < back.Length; i++)
        {
            Vector3 point = vertices[i];
            BoneWeight weight = weights[i];
            // Rest-space test: behind the body, facing backward, near the centre line and within a
            // height band. Every bone with a non-zero weight must be a torso bone; the first bone
            // is checked whatever its weight.
            back[i] = point.z < -0.055f && normals[i].z < -0.35f && Mathf.Abs(point.x) < 0.29f
                      && point.y > 0.35f && point.y < 1.3f
                      && torso[weight.boneIndex0]
                      && (weight.weight1 == 0f || torso[weight.boneIndex1])
                      && (weight.weight2 == 0f || torso[weight.boneIndex2])
                      && (weight.weight3 == 0f || torso[weight.boneIndex3]);
        }

        float total = 0f;
        for (int i = 0; i < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            if (!back[a] || !back[b] || !back[c])
            {
                continue;
            }

            // The cross product's length is twice the triangle's area. Doubling every face leaves
            // the relative weights unchanged, and near-degenerate faces are never drawn.
            float area = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).magnitude;
            if (area <= 1e-8f)
            {
                continue;
            }

            total += area;
            // Running total, strictly increasing. For faces of area 0.2, 0.3 and 0.1 it holds 0.2,
            // 0.5, 0.6.
            areas.Add(total);
            // Stores the index of the face's first corner in triangles, a multiple of 3, not the
            // face number.
            faces.Add(i);
        }
    }

    // Per-vertex offsets added to the rest positions before skinning, scaled by the amount.
    internal void FollowFold(Vector3[] deltas, float amount)
    {
        lift = deltas;
        spread = amount;
    }

    internal int Count => mounts.Count;

    internal bool Available => faces.Count > 0;

    // A candidate at least this far from every placed mount is accepted at once.
    private const float upperGap = 0.168f;

    private Mount Sample()
    {
        float draw = (float)random.NextDouble() * areas[areas.Count - 1];
        // A miss returns the complement of the first larger total. A draw of 0.3 against 0.2, 0.5,
        // 0.6 gives ~1, the second face. Since the draw is below the total, the slot is always in
        // range.
        int slot = areas.BinarySearch(draw);
        int face = faces[slot < 0 ? ~slot : slot];
        // The square root spreads points evenly over the triangle rather than bunching them at the
        // first corner. The three weights always sum to 1.
        float r = Mathf.Sqrt((float)random.NextDouble());
        float s = (float)random.NextDouble();
        var barycentric = new Vector3(1f - r, r * (1f - s), r * s);
        var rest = barycentric.x * vertices[triangles[face]]
                   + barycentric.y * vertices[triangles[face + 1]]
                   + barycentric.z * vertices[triangles[face + 2]];
        var a = vertices[triangles[face]];
        var b = vertices[triangles[face + 1]];
        var c = vertices[triangles[face + 2]];
        // Records the rest winding so that Pose can negate the skinned cross product. Then it
        // points toward -z at rest, out of the back, whichever way the face is wound.
        float inwardSign = Vector3.Cross(b - a, c - a).z >= 0f ? 1f : -1f;
        return new Mount { face = face, barycentric = barycentric, rest = rest, inwardSign = inwardSign };
    }

    // Greedy fill: of the sampled candidates, keep the one farthest from every mount already
    // placed, so the mounts spread evenly across the back.
    internal void Grow(int count)
    {
        // May place fewer mounts than requested. Count reports how many exist.
        while (Available && mounts.Count < Mathf.Min(count, Capacity))
        {
            Mount best = default;
            float bestGap = -1f;
            // Stop early once a candidate is comfortably spaced; otherwise keep the most-spread
            // of the attempts.
            const int attempts = 768;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                var candidate = Sample();
                // Rejected heights don't compete for best. If all attempts are rejected, bestGap
                // stays -1 and growth stops.
                if (candidate.rest.y < 0.56f || candidate.rest.y > 1.23f)
                {
                    continue;
                }

                // With no mounts placed yet the gap stays infinite, so the first candidate in the
                // band is taken at once.
                float gap = float.PositiveInfinity;
                foreach (var other in mounts)
                {
                    var delta = candidate.rest - other.rest;
                    float direct = delta.magnitude;
                    // Two mounts on the same side also measure a distance that weights the
                    // vertical offset more heavily; the smaller of the two distances counts.
                    float across = candidate.rest.x * other.rest.x > 0f
                        ? Mathf.Sqrt(delta.x * delta.x + 1.22f * delta.y * delta.y)
                        : direct;
                    gap = Mathf.Min(gap, Mathf.Min(direct, across));
                }

                if (gap > bestGap)
                {
                    best = candidate;
                    bestGap = gap;
                }
                if (gap >= upperGap)
                {
                    break;
                }
            }

            if (bestGap < 0f)
            {
                break;
            }
            mounts.Add(best);
        }
    }

    private Vector3 Skin(int index)
    {
        var point = vertices[index];
        // The local function reads point when called, so the lifted position from below is the one
        // skinned.
        Vector3 byBone(int bone)
        {
            return bones[bone].TransformPoint(binds[bone].MultiplyPoint3x4(point));
        }

        // Deltas shorter than the vertex array leave the remaining vertices unlifted.
        if (spread > 0f && index < lift.Length)
        {
            point = point + lift[index] * spread;
        }
        BoneWeight weight = weights[index];
        // Linear blend skinning: each bone maps the rest point through its bind pose into world
        // space. The weighted results are summed.
        Vector3 result = weight.weight0 * byBone(weight.boneIndex0);
        if (weight.weight1 > 0f)
        {
            result += weight.weight1 * byBone(weight.boneIndex1);
        }
        if (weight.weight2 > 0f)
        {
            result += weight.weight2 * byBone(weight.boneIndex2);
        }
        if (weight.weight3 > 0f)
        {
            result += weight.weight3 * byBone(weight.boneIndex3);
        }
        return result;
    }

    // The spine bone's current orientation, falling back to the model when there is no spine.
    internal Quaternion TorsoRotation(Transform model)
    {
        if (spine < 0)
        {
            return model.rotation;
        }
        // Bone matrix times bind pose maps rest mesh space to world. Forward and up are therefore
        // the mesh's rest axes as the spine carries them.
        var spineToWorld = bones[spine].localToWorldMatrix * binds[spine];
        return Quaternion.LookRotation(spineToWorld.MultiplyVector(Vector3.forward),
                                       spineToWorld.MultiplyVector(Vector3.up));
    }

    internal CloakArmPose Pose(int index, Quaternion torso)
    {
        var mount = mounts[index];
        int face = mount.face;
        var a = Skin(triangles[face]);
        var b = Skin(triangles[face + 1]);
        var c = Skin(triangles[face + 2]);
        var normal = -mount.inwardSign * Vector3.Cross(b - a, c - a);
        var outer = torso * Vector3.back;
        var upward = torso * Vector3.up;
        // Only tilts when the skinned face is not degenerate and faces the same side as the
        // torso's back.
        if (normal.sqrMagnitude > 1e-10f && Vector3.Dot(normal, outer) > 0f)
        {
            // Tilt the outward direction slightly toward the panel's own normal.
            outer = (outer + 0.15f * normal.normalized).normalized;
        }

        // The grip points sideways toward the mount's side and back from the torso; higher
        // mounts lift it further.
        float lift = Mathf.Clamp01((mount.rest.y - 0.6f) / 0.57f);
        var across = mount.rest.x < 0f ? -1f : 1f;
        // Sideways weight grows with distance from the centre line. At x = 0.1 it is 0.77 against
        // 1.2 outward.
        var grip = ((0.51f + 2.6f * Mathf.Abs(mount.rest.x)) * (across * (torso * Vector3.right)) + 1.2f * outer).normalized;

        // The handle sits off the skinned mount point along the grip, rising with height.
        var target = a * mount.barycentric.x + b * mount.barycentric.y + c * mount.barycentric.z;
        // The handle sits 0.35 to 0.41 from the mount. Its upward bias runs from -0.04, slightly
        // down, at the lowest mounts to 0.72 at the highest.
        var handle = target + (0.35f + 0.06f * lift) * (grip + (-0.04f + 0.76f * lift) * upward).normalized;
        const float drift = 0.42f;
        var tip = (upward - drift * grip).normalized;
        // Up along the tip direction, facing across the side and outward from the torso.
        var outward = 0.57f + 0.3f * lift;
        // Forward is a cross product with tip, so it is perpendicular to tip and the rotation's up
        // is exactly tip.
        var rotation = Quaternion.LookRotation(
            Vector3.Cross(Vector3.ProjectOnPlane(across * (torso * Vector3.right) + outward * outer, tip).normalized, tip), tip);
        return new CloakArmPose(target, handle, rotation);
    }

    private struct Mount
    {
        internal int face;
        internal Vector3 barycentric;
        internal Vector3 rest;
        /// <summary>
        /// Sign applied to the skinned cross product in Pose; rest is the rest-space point used for
        /// spacing and the height and side rules.
        /// </summary>
        internal float inwardSign;
    }
}
