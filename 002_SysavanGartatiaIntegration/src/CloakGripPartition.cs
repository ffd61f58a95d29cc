using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

// Splits a weapon's own mesh into cloth and weapon triangles by its welded connectivity rather
// than by a world boundary. Connected pieces that reach out like a blade become weapon; pieces
// holding the wrist band, or voting mostly for the hand region, stay cloth.
internal sealed class CloakGripPartition
{
    private readonly float reach;
    private readonly float height;

    internal CloakGripPartition(IEnumerable<Vector3> all)
    {
        // Both start at zero. A pose with no positive x or y extent is rejected below.
        foreach (var point in all)
        {
            reach = Mathf.Max(reach, point.x);
            height = Mathf.Max(height, point.y);
        }
        if (reach < 1e-5f || height < 1e-5f)
        {
            throw new ArgumentException("Equipped pose has no blade or arm span");
        }
    }

    // The hand region, in fractions of the pose's reach and height.
    private bool OnHand(Vector3 point)
    {
        float along = point.x / reach;
        float across = point.y / height;
        // Three height bands, each allowing a slightly different window along x.
        if (across < 0.50f)
        {
            return along < 0.16f;
        }
        if (across < 0.67f)
        {
            return along < 0.17f && along > -0.27f;
        }
        return along < 0.15f && along > -0.255f && across < 0.94f;
    }

    internal void Split(Vector3[] points, int[] indices, List<int> cloth, List<int> weapon)
    {
        int triangles = indices.Length / 3;
        var parent = new int[triangles];
        for (int i = 0; i < triangles; i++)
        {
            parent[i] = i;
        }

        // Triangles sharing an edge, with corners welded by identical rounded positions, are
        // joined into one connected piece.
        var weld = new Dictionary<(int x, int y, int z), int>();
        int Vertex(Vector3 point)
        {
            // Positions rounded to 1e-5 units weld corners split at seams, so faces across a seam
            // join one piece.
            var key = ((int)Math.Round(point.x * 100000f),
                       (int)Math.Round(point.y * 100000f),
                       (int)Math.Round(point.z * 100000f));
            if (!weld.TryGetValue(key, out int found))
            {
                weld[key] = found = weld.Count;
            }
            return found;
        }

        int Root(int i)
        {
            while (parent[i] != i)
            {
                // Path halving keeps later lookups short.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        var edges = new Dictionary<(int, int), int>();
        for (int triangle = 0; triangle < triangles; triangle++)
        {
            int previous = Vertex(points[indices[3 * triangle + 2]]);
            for (int corner = 0; corner < 3; corner++)
            {
                int current = Vertex(points[indices[3 * triangle + corner]]);
                // Edges collapsed by welding are skipped.
                if (previous != current)
                {
                    var edge = previous < current ? (previous, current) : (current, previous);
                    if (edges.TryGetValue(edge, out int other))
                    {
                        // The first face to use an edge is kept in the map; every later face
                        // sharing it joins that face's piece.
                        parent[Root(triangle)] = Root(other);
                    }
                    else
                    {
                        edges.Add(edge, triangle);
                    }
                }
                previous = current;
            }
        }
        // Indexed by root face; only root entries are meaningful.
        var reaches = new bool[triangles];
        var wristBand = new bool[triangles];
        var vote = new int[triangles];
        for (int i = 0; i < triangles; i++)
        {
            int root = Root(i);
            for (int j = 0; j < 3; j++)
            {
                var p = points[indices[3 * i + j]];
                // A piece reaching far forward, or far back and high, is blade-like.
                reaches[root] |= p.x > 0.48f * reach || (p.x < -0.32f * reach && p.y > 0.82f * height);
                // A piece with a point low and near the centre holds the wrist band.
                wristBand[root] |= Mathf.Abs(p.x) < 0.2f * reach && p.y < 0.35f * height;
                // Each corner votes +1 inside the hand region and -1 outside. A tie keeps the
                // piece as cloth.
                vote[root] += OnHand(p) ? 1 : -1;
            }
        }

        for (int triangle = 0; triangle < triangles; triangle++)
        {
            int root = Root(triangle);
            int a = indices[3 * triangle], b = indices[3 * triangle + 1], c = indices[3 * triangle + 2];
            var centroid = (points[a] + points[b] + points[c]) * (1f / 3f);
            // A piece that both holds the wrist band and reaches out is split per triangle by the
            // hand region; otherwise the whole piece goes one way.
            var target = (wristBand[root] && reaches[root]
                ? OnHand(centroid)
                : wristBand[root] || !reaches[root] && vote[root] >= 0) ? cloth : weapon;
            // Original index triples are kept, in their original order.
            target.Add(a);
            target.Add(b);
            target.Add(c);
        }
    }
}
