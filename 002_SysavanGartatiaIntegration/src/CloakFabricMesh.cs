/*
 * Collects triangles from one or more Add calls into flat per-corner lists, then Build turns them
 * into one Mesh, so Add must come before Build. Normals are smoothed within each Add call. UVs
 * come from a box projection of each corner onto the plane that faces its triangle's dominant
 * axis, offset into the sleeve or body region.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

// Builds an unwelded fabric mesh whose UVs are box-projected into the cloak texture. Sleeve
// faces use their own region of the atlas.
internal sealed class CloakFabricMesh
{
    private readonly List<Vector3> positions = new List<Vector3>();
    private readonly List<Vector3> normals = new List<Vector3>();
    private readonly List<Vector2> uv = new List<Vector2>();

    // Projects along the face's dominant axis and offsets into the atlas region.
    internal static Vector2 Project(Vector3 p, Vector3 face, bool sleeve)
    {
        // Sleeve and body faces start from different fixed UV origins, and 0.22 scales positions
        // into UV units.
        var origin = sleeve ? new Vector2(0.6107448f, 0.2368742f) : new Vector2(0.2222222f, 0.2676435f);
        var abs = new Vector3(Mathf.Abs(face.x), Mathf.Abs(face.y), Mathf.Abs(face.z));
        // Ties go to y first, then x over z. For example, a face direction of (0.2, -0.9, 0.3) has
        // the largest y, so it projects as (p.x, p.z).
        Vector2 planar = abs.y >= abs.x && abs.y >= abs.z
            ? new Vector2(p.x, p.z)
            : abs.x >= abs.z ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
        return origin + 0.22f * planar;
    }

    internal void Add(Vector3[] vertices, IList<int> triangles, bool sleeve)
    {
        // Sleeve faces are projected with their length along y compressed.
        Vector3 forProjection(int index)
        {
            var p = vertices[index];
            if (!sleeve)
            {
                return p;
            }
            // For example, the point (0.1, 1.0, 0.2) is projected as (0.1, 0.38, 0.2).
            return new Vector3(p.x, 0.38f * p.y, p.z);
        }

        // Unnormalised cross products are summed, so larger triangles pull the shared normal more.
        // Only triangles sharing an index within this call are smoothed together.
        var area = new Vector3[vertices.Length];
        for (int i = 0; i < triangles.Count; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            var normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            area[a] += normal;
            area[b] += normal;
            area[c] += normal;
        }

        for (int i = 0; i < triangles.Count; i += 3)
        {
            var a = forProjection(triangles[i]);
            var b = forProjection(triangles[i + 1]);
            var c = forProjection(triangles[i + 2]);
            // The projection-space corners decide the face direction, so the compressed y of
            // sleeves also changes which axis counts as dominant.
            var face = Vector3.Cross(b - a, c - a);
            for (int j = 0; j < 3; j++)
            {
                int index = triangles[i + j];
                // Every corner is stored again for each triangle, so neighbouring faces can take
                // different UVs and the result is unwelded.
                positions.Add(vertices[index]);
                normals.Add(area[index].normalized);
                uv.Add(Project(forProjection(index), face, sleeve));
            }
        }
    }

    internal Mesh Build(string name)
    {
        if (positions.Count == 0)
        {
            throw new System.InvalidOperationException("No fabric faces in " + name);
        }

        // Because each triangle owns its three vertices, the index buffer is simply 0, 1, 2 and so
        // on.
        var indices = new int[positions.Count];
        for (int i = 0; i < indices.Length; i++)
        {
            indices[i] = i;
        }

        var mesh = new Mesh { name = name };
        // Once there are 65536 or more vertices, the indices no longer fit 16 bits, so the format
        // switches to 32-bit.
        if (indices.Length > ushort.MaxValue)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        mesh.SetVertices(positions);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(indices, 0);
        // Tangents are computed from the normals and UVs, so those must be set first.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
