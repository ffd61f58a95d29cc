/*
 * Reads a binary jump pose file into static path and pose tables, then lets each instance blend a
 * model's joints toward those poses and put them back. Load must run before an instance is built,
 * because the constructor looks up one joint per loaded path and keeps the target array current at
 * that moment; a later Load does not change existing instances. Apply records each joint's local
 * pose before blending it, and Restore writes those records back only after an Apply with positive
 * weight.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Blends a loaded jump pose into a model's joints by weight and restores
/// the saved local pose afterwards.
/// </summary>
internal sealed class GartatiaJumpSample
{
    private struct Pose
    {
        internal Vector3 Position, Scale;
        internal Quaternion Rotation;

        internal Pose(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }
    }

    /// <summary>
    /// Shared by all instances. The constructor sizes its arrays from the paths loaded at that
    /// moment and keeps the targets loaded with them.
    /// </summary>
    private static string[] paths = Array.Empty<string>();
    private static Pose[] targets = Array.Empty<Pose>();
    private readonly Transform[] joints;
    private readonly Pose[] saved;
    private readonly Pose[] goals;
    private bool applied;

    /// <summary>
    /// File layout: a four-byte ASCII tag, an Int32 joint count from 1 to 300, then per joint a
    /// UInt16 byte length, that many UTF-8 path bytes and ten floats (position xyz, rotation xyzw,
    /// scale xyz). A 4-byte path makes a 46-byte entry. The static tables are replaced only after
    /// the whole file passes the checks, so a call that throws leaves the previous data in place.
    /// </summary>
    internal static void Load(string file)
    {
        using (var reader = new BinaryReader(File.OpenRead(file)))
        {
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "JJP1")
                throw new InvalidDataException("Invalid jump sample.");
            int count = reader.ReadInt32();
            if (count < 1 || count > 300)
                throw new InvalidDataException("Invalid jump skeleton size.");
            var loadedPaths = new string[count];
            var loadedTargets = new Pose[count];
            for (int i = 0; i < count; i++)
            {
                int byteCount = reader.ReadUInt16();
                loadedPaths[i] = Encoding.UTF8.GetString(reader.ReadBytes(byteCount));
                var position = ReadVector(reader);
                var rotation = new Quaternion(
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle(),
                    reader.ReadSingle());
                loadedTargets[i] = new Pose(position, rotation, ReadVector(reader));
            }
            // Trailing bytes reject the file, so the count and entry lengths must account for
            // every byte.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
                throw new InvalidDataException("Extra jump sample data.");
            paths = loadedPaths;
            targets = loadedTargets;
        }
    }

    private static Vector3 ReadVector(BinaryReader r)
        => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    internal GartatiaJumpSample(Transform model)
    {
        joints = new Transform[paths.Length];
        saved = new Pose[paths.Length];
        goals = targets;
        // Transform.Find resolves slash-separated paths under the model; a joint it cannot find
        // stays null and is skipped by Apply and Restore.
        for (int i = 0; i < paths.Length; i++)
            joints[i] = model.Find(paths[i]);
    }

    internal void Apply(float weight)
    {
        if (weight <= 0f)
            return;
        for (int i = 0; i < joints.Length; i++)
        {
            var joint = joints[i];
            if (!joint)
                continue;
            var current = new Pose(joint.localPosition, joint.localRotation, joint.localScale);
            saved[i] = current;
            var target = goals[i];
            // Lerp and Slerp clamp the weight to 0..1, so 0.5 lands halfway and any weight above 1
            // lands exactly on the target.
            joint.localPosition = Vector3.Lerp(current.Position, target.Position, weight);
            joint.localRotation = Quaternion.Slerp(current.Rotation, target.Rotation, weight);
            joint.localScale = Vector3.Lerp(current.Scale, target.Scale, weight);
        }
        applied = true;
    }

    internal void Restore()
    {
        if (!applied)
            return;
        applied = false;
        for (int i = 0; i < joints.Length; i++)
        {
            var joint = joints[i];
            if (!joint)
                continue;
            joint.localPosition = saved[i].Position;
            joint.localRotation = saved[i].Rotation;
            joint.localScale = saved[i].Scale;
        }
    }
}
