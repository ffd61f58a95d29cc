/*
 * Reads a mesh's per-submesh triangle indices and builds a mesh with the same vertices but
 * replacement submesh triangle lists. Both paths also work when the mesh's data is not readable on
 * the CPU, by copying its GPU index and vertex buffers. ReadTriangles returns absolute vertex
 * indices, which is the form CopyFaces passes to SetTriangles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sysavan.Gartatia.Integration;

internal static class CloakWeaponMesh
{
    // Reads each submesh's triangle indices, from the GPU index buffer when the mesh is not
    // CPU-readable.
    internal static int[][] ReadTriangles(Mesh mesh)
    {
        var triangles = new int[mesh.subMeshCount][];
        byte[] buffer = null;
        // Each index takes 4 bytes in the 32-bit format and 2 bytes otherwise.
        int stride = mesh.indexFormat == IndexFormat.UInt32 ? 4 : 2;
        for (int i = 0; i < triangles.Length; i++)
        {
            if (mesh.GetTopology(i) != MeshTopology.Triangles)
            {
                throw new InvalidOperationException("Unsupported equipped mesh topology");
            }
            if (mesh.isReadable)
            {
                triangles[i] = mesh.GetTriangles(i);
                continue;
            }

            // The whole index buffer is copied once and shared by every submesh.
            if (buffer == null)
            {
                using var indices = mesh.GetIndexBuffer();
                buffer = new byte[indices.count * indices.stride];
                indices.GetData(buffer);
            }
            var submesh = mesh.GetSubMesh(i);
            var corners = new int[submesh.indexCount];
            for (int j = 0; j < corners.Length; j++)
            {
                // For example, with indexStart 30, j equal to 2 and a stride of 2, the index is
                // read at byte offset 64.
                int offset = (submesh.indexStart + j) * stride;
                // The submesh's baseVertex is added so the indices are absolute, like those
                // returned by GetTriangles.
                corners[j] = submesh.baseVertex + (stride == 4 ? BitConverter.ToInt32(buffer, offset) : BitConverter.ToUInt16(buffer, offset));
            }
            triangles[i] = corners;
        }
        return triangles;
    }

    internal static Mesh CopyFaces(Mesh source, List<int>[] faces)
    {
        // A readable source is cloned whole. Otherwise an empty mesh with the same index format is
        // filled from the source's GPU vertex buffers below.
        var mesh = source.isReadable ? UnityEngine.Object.Instantiate(source) : new Mesh { indexFormat = source.indexFormat };
        mesh.name = source.name + " (weapon faces)";
        try
        {
            if (!source.isReadable)
            {
                mesh.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
            }
            for (int i = 0; !source.isReadable && i < source.vertexBufferCount; i++)
            {
                using var buffer = source.GetVertexBuffer(i);
                var bytes = new byte[source.vertexCount * source.GetVertexBufferStride(i)];
                buffer.GetData(bytes);
                // Bounds are not recalculated here because they are copied from the source once
                // all the faces are set.
                mesh.SetVertexBufferData(bytes, 0, 0, bytes.Length, i, MeshUpdateFlags.DontRecalculateBounds);
            }
            mesh.subMeshCount = faces.Length;
            for (int i = 0; i < faces.Length; i++)
            {
                mesh.SetTriangles(faces[i], i, false);
            }
            mesh.bounds = source.bounds;
            return mesh;
        }
        catch
        {
            // If any step fails, the partly built mesh is destroyed before the exception is
            // rethrown, so the caller never receives it.
            UnityEngine.Object.Destroy(mesh);
            throw;
        }
    }
}
