/*
 * Builds an unfurling version of a cloak mesh from a binary fold file. The file adds extra
 * vertices and triangles and gives per-vertex offsets for a single "Unfurl" blend shape, with
 * frames at 50 and 100. Load must run before Present. Present switches a renderer between the
 * original mesh (Rest) and the built one (Spread) and sets the blend weight from an openness
 * value. Any malformed input makes Load throw InvalidDataException.
 */
using System;
using System.IO;
using Sysavan.Gartatia.Core;
using UnityEngine;
namespace Sysavan.Gartatia.Integration
{
    internal static class ShadowWingFold
    {
        internal static Mesh Rest { get; private set; } = null;
        internal static Mesh Spread { get; private set; } = null;
        internal static Vector3[] NativeLift { get; private set; } = Array.Empty<Vector3>();
        /// <summary>
        /// Rest is assigned before any validation, while Spread and NativeLift are assigned only
        /// after the whole file has been read and checked.
        /// </summary>
        internal static void Load(Mesh cloak, string path)
        {
            Rest = cloak;
            using var file = new BinaryReader(File.OpenRead(path));
            // The header is the four characters "JWNG", then version 2, then three counts: new
            // vertices, new faces and lifted source vertices.
            if (new string(file.ReadChars(4)) != "JWNG" || file.ReadInt32() != 2)
                throw new InvalidDataException("Unsupported Gartatia cloak fold.");
            int count = file.ReadInt32(), faces = file.ReadInt32(), lifts = file.ReadInt32(), source = cloak.vertexCount;
            // count <= 65000 - source keeps the combined vertex count at or below 65000.
            if (count < 3 || count > 65000 - source || faces < 1 || faces > 100000 || lifts < 0 || lifts > source)
                throw new InvalidDataException("Invalid cloak fold dimensions.");
            Vector3[] vertices = cloak.vertices, normals = cloak.normals;
            Vector2[] uv = cloak.uv;
            BoneWeight[] weights = cloak.boneWeights;
            int[] triangles = cloak.triangles;
            int oldTriangles = triangles.Length, total = source + count;
            Array.Resize(ref vertices, total);
            Array.Resize(ref normals, total);
            Array.Resize(ref uv, total);
            Array.Resize(ref weights, total);
            Array.Resize(ref triangles, oldTriangles + faces * 3);
            var bindPoses = cloak.bindposes;
            // Source vertices that are not listed in the lift section keep zero offsets in both
            // frames. If a vertex is listed twice, the later entry wins.
            Vector3[] halfFrame = new Vector3[total], fullFrame = new Vector3[total];
            var sourceLift = new Vector3[source];
            for (int index = 0; index < lifts; index++)
            {
                int vertex = file.ReadInt32();
                Vector3 delta = ReadPoint(file);
                // Writing the checks as !(x < limit) also rejects NaN. A lift must be shorter than
                // 0.4 units.
                if ((uint)vertex >= source || !(delta.sqrMagnitude < 0.16f))
                    throw new InvalidDataException("Invalid cloth lift.");
                sourceLift[vertex] = delta;
                fullFrame[vertex] = delta;
                halfFrame[vertex] = delta * .5f;
            }
            for (int index = source; index < total; index++)
            {
                int seam = file.ReadInt32();
                if ((uint)seam >= source)
                    throw new InvalidDataException("Invalid cloak seam.");
                // Each new vertex rests on its seam vertex. The file stores the full-frame
                // position as an absolute point, converted here to an offset, while the half-frame
                // value is already an offset.
                vertices[index] = vertices[seam];
                fullFrame[index] = ReadPoint(file) - vertices[index];
                halfFrame[index] = ReadPoint(file);
                normals[index] = ReadPoint(file);
                uv[index] = new Vector2(file.ReadSingle(), file.ReadSingle());
                weights[index] = new BoneWeight
                {
                    boneIndex0 = file.ReadInt32(),
                    boneIndex1 = file.ReadInt32(),
                    boneIndex2 = file.ReadInt32(),
                    boneIndex3 = file.ReadInt32(),
                    weight0 = file.ReadSingle(),
                    weight1 = file.ReadSingle(),
                    weight2 = file.ReadSingle(),
                    weight3 = file.ReadSingle()
                };
                var weight = weights[index];
                if ((uint)weight.boneIndex0 >= bindPoses.Length ||
                    (uint)weight.boneIndex1 >= bindPoses.Length ||
                    (uint)weight.boneIndex2 >= bindPoses.Length ||
                    (uint)weight.boneIndex3 >= bindPoses.Length ||
                    !(Mathf.Abs(1 - weight.weight0 - weight.weight1 -
                              weight.weight2 - weight.weight3) < 0.001f) ||
                    !(fullFrame[index].sqrMagnitude < 25) || !(halfFrame[index].sqrMagnitude < 25) ||
                    !(normals[index].sqrMagnitude < 1.01f))
                    throw new InvalidDataException("Invalid cloak fold vertex.");
            }
            // Face indices are relative to the new vertices only; adding source to each puts them
            // after the original vertices.
            for (int index = oldTriangles; index < triangles.Length; index++)
            {
                int face = file.ReadInt32();
                if ((uint)face >= count)
                    throw new InvalidDataException("Invalid cloak fold face.");
                triangles[index] = source + face;
            }
            if (file.BaseStream.Position != file.BaseStream.Length)
                throw new InvalidDataException("Trailing cloak fold data.");
            // Tangents are computed on the fully spread shape, where the new vertices have left
            // their seam points. The rest positions are restored afterwards.
            Vector3[] spread = (Vector3[])vertices.Clone();
            for (int i = 0; i < total; i++)
                spread[i] += fullFrame[i];
            var mesh = new Mesh { name = "Gartatia_CloakOfNight_Spread", vertices = spread, normals = normals, uv = uv, bindposes = bindPoses, boneWeights = weights, triangles = triangles };
            mesh.RecalculateTangents();
            mesh.vertices = vertices;
            mesh.AddBlendShapeFrame("Unfurl", 50, halfFrame, default, default);
            mesh.AddBlendShapeFrame("Unfurl", 100, fullFrame, default, default);
            mesh.bounds = new Bounds(new Vector3(0, 1, -.35f), new Vector3(5, 4, 4));
            NativeLift = sourceLift;
            Spread = mesh;
        }
        static Vector3 ReadPoint(BinaryReader file) => new(file.ReadSingle(), file.ReadSingle(), file.ReadSingle());
        internal static void Present(SkinnedMeshRenderer target, float openness)
        {
            if (!Spread)
                return;
            if (openness <= 0)
            {
                // Only a renderer showing Spread is returned to Rest. A renderer holding any other
                // mesh is left untouched.
                if (target.sharedMesh == Spread)
                    target.sharedMesh = Rest;
                return;
            }
            if (target.sharedMesh == Rest)
                target.sharedMesh = Spread;
            // Blend shape 0 is "Unfurl", the only shape added to Spread. SmoothStep eases the
            // weight: openness 0.25 gives 3·0.0625 − 2·0.015625 = 0.156, so the weight is 15.6;
            // 0.5 gives 50; values above 1 clamp to 100.
            if (target.sharedMesh == Spread)
                target.SetBlendShapeWeight(0, 100 * Mathf.SmoothStep(0, 1, openness));
        }
    }
}
