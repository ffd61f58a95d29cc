/*
 * Builds one hidden template of the equipped Ceremonial Dagger display, taken from a body's item
 * display rules, posed and scaled by CeremonialGripFit, with its faces split into one merged cloth
 * grip mesh on the root and blade faces kept on copied renderers. Available throttles attempts to
 * one every five unscaled seconds, tries HuntressBody then CommandoBody, and warns once. Create
 * instantiates the template for each arm and shares one upper-arm mesh copied from a sleeve.
 * Release destroys the template and owned meshes, frees the retained Addressables handle, and
 * resets the throttle and warning so the next Available call rebuilds.
 */
namespace Sysavan.Gartatia.Integration;

using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

/// <summary>
/// Resolves the *referenced Risk of Rain 2 asset* shown while the Ceremonial
/// Dagger is equipped, without assuming any fixed source wrapper. The body's
/// ItemDisplayRules remain the source of truth.
/// </summary>
internal static class CeremonialHand
{
    /// <summary>
    /// Set only at the end of a successful Build; while it is set, Available returns true at once.
    /// </summary>
    private static GameObject template;
    /// <summary>
    /// Unscaled time before which Available will not retry; Release sets it to zero.
    /// </summary>
    private static float nextAttempt;
    private static bool warned;
    /// <summary>
    /// Holds the handle for the display the template was built from when it came from an address;
    /// it stays null when the rule referenced the prefab directly.
    /// </summary>
    private static AsyncOperationHandle<GameObject>? retainedDisplay;
    private static Mesh upperArm;
    /// <summary>
    /// Every mesh created here (baked poses, trimmed face copies, grip meshes, the upper arm),
    /// destroyed only in Release.
    /// </summary>
    private static readonly List<Mesh> ownedMeshes = new List<Mesh>();

    internal static bool Available()
    {
        if (template) return true;
        // Returning here leaves the throttle untouched, so retries start as soon as the dagger
        // item has an index.
        if (Time.unscaledTime < nextAttempt || !RoR2Content.Items.Dagger
            || RoR2Content.Items.Dagger.itemIndex == ItemIndex.None) return false;
        // Set before resolving, so a failing or throwing attempt also waits; a failure at 12 s
        // makes every call before 17 s return false.
        nextAttempt = Time.unscaledTime + 5f;
        string reason = "native rules unavailable";
        foreach (var bodyName in new[] { "HuntressBody", "CommandoBody" })
        {
            // An exception from one body becomes the warning reason and the next body is still
            // tried, so the last message wins.
            try { if (Resolve(bodyName)) return true; }
            catch (Exception ex) { reason = ex.Message; }
        }
        if (!warned)
            GartatiaPlugin.Warning(
                "Cloak grip unavailable (" + reason + "). Will retry while hands are visible.");
        warned = true;
        return false;
    }

    private static bool Resolve(string bodyName)
    {
        // Missing components make Resolve return false rather than throw, so the next body is
        // tried.
        var prefab = BodyCatalog.FindBodyPrefab(bodyName);
        var locator = prefab ? prefab.GetComponent<ModelLocator>() : null;
        if (!locator || !locator.modelTransform) return false;
        var model = locator.modelTransform.GetComponent<CharacterModel>();
        var childLocator = locator.modelTransform.GetComponent<ChildLocator>();
        if (!model || !model.itemDisplayRuleSet || !childLocator) return false;

        var rules = model.itemDisplayRuleSet
            .GetItemDisplayRuleGroup(RoR2Content.Items.Dagger.itemIndex).rules;
        if (rules == null) return false;
        foreach (var rule in rules)
        {
            // Only parented-prefab rules supply a follower prefab and a socket name.
            if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab) continue;
            var socket = childLocator.FindChild(rule.childName);
            if (!socket) continue;
            var display = rule.followerPrefab;
            AsyncOperationHandle<GameObject>? handle = null;
            try
            {
                // A direct prefab reference wins; the address is loaded synchronously only when
                // that reference is empty.
                if (!display && rule.followerPrefabAddress != null
                    && rule.followerPrefabAddress.RuntimeKeyIsValid())
                {
                    handle = Addressables.LoadAssetAsync<GameObject>(rule.followerPrefabAddress.RuntimeKey);
                    display = handle.Value.WaitForCompletion();
                }
                if (!display) continue;
                // Socket rotation relative to the body prefab root, combined with the rule's local
                // angles, reproduces the equipped pose in body space; the size is socket lossy
                // scale times rule scale.
                var pose = Quaternion.Inverse(prefab.transform.rotation) * socket.rotation
                    * Quaternion.Euler(rule.localAngles);
                Build(display, pose, Vector3.Scale(socket.lossyScale, rule.localScale));
                // Ownership of the handle moves to retainedDisplay, and clearing the local stops
                // finally from releasing it; if Build throws, finally releases the handle and the
                // exception leaves Resolve without trying later rules.
                retainedDisplay = handle;
                handle = null;
                return true;
            }
            finally { if (handle.HasValue) Addressables.Release(handle.Value); }
        }
        return false;
    }

    private static void Build(GameObject display, Quaternion pose, Vector3 size)
    {
        var root = new GameObject("Gartatia fitted Ceremonial Dagger");
        // Kept inactive so the template never renders itself; CreateGrip activates each instance.
        root.SetActive(false);
        // Meshes created during this build, destroyed by the catch on failure and handed to
        // ownedMeshes on success.
        var copies = new List<Mesh>();
        try
        {
            var posed = new GameObject(CloakDoomWeapon.NativeNode).transform;
            posed.SetParent(root.transform, false);
            var copy = new GameObject(display.name).transform;
            copy.SetParent(posed, false);
            copy.localRotation = pose;
            copy.localScale = size;
            // CopyChain copies the transforms from a renderer up to the display root, reusing
            // nodes already copied, so every copy keeps its local pose under the posed copy.
            var copyOf = new Dictionary<Transform, Transform> { [display.transform] = copy };
            Transform CopyChain(Transform source)
            {
                if (copyOf.TryGetValue(source, out var c)) return c;
                c = new GameObject(source.name).transform;
                c.SetParent(CopyChain(source.parent), false);
                c.localPosition = source.localPosition;
                c.localRotation = source.localRotation;
                c.localScale = source.localScale;
                copyOf.Add(source, c); return c;
            }
            var raw = new List<Vector3>();
            var visible = new List<(Renderer Renderer, Mesh Mesh, Transform Target, Vector3[] Points)>();
            foreach (var renderer in display.GetComponentsInChildren<Renderer>(true))
            {
                bool live = true;
                // A renderer counts only if it and every ancestor below the display root are
                // activeSelf; the display root's own state is ignored.
                for (var t = renderer.transform; t != display.transform; t = t.parent)
                    if (!t.gameObject.activeSelf) { live = false; break; }
                if (!live) continue;
                Mesh source;
                if (renderer is SkinnedMeshRenderer skinned
                    && skinned.sharedMesh)
                {
                    // Bake the skinned mesh so the copy keeps the pose it is drawn in.
                    source = new Mesh { name = skinned.sharedMesh.name + " (equipped pose)" };
                    // Registered before baking so that any later failure still destroys it.
                    copies.Add(source);
                    skinned.BakeMesh(source);
                }
                else if (renderer is MeshRenderer
                    && renderer.TryGetComponent<MeshFilter>(out var filter))
                    source = filter.sharedMesh;
                else continue;
                if (!source || source.vertexCount == 0) continue;
                var target = CopyChain(renderer.transform);
                // At this point root sits at the origin and posed has an identity transform, so
                // target.localToWorldMatrix maps vertices into root space with only the rule pose,
                // rule size and display hierarchy applied.
                var vertices = Vertices(source);
                for (int i = 0; i < vertices.Length; i++)
                    vertices[i] = target.localToWorldMatrix.MultiplyPoint3x4(vertices[i]);
                raw.AddRange(vertices);
                visible.Add((renderer, source, target, vertices));
            }
            // Throws ArgumentException for fewer than three points, no height or no horizontal
            // blade extent; the catch below then cleans up and rethrows.
            CeremonialGripFit fit = new CeremonialGripFit(raw);
            CloakGripPartition partition = new CloakGripPartition(
                raw.ConvertAll(v => fit.Rotation * (v - fit.ForearmBase) * fit.Scale));
            var web = new CloakFabricMesh();
            var forearm = new List<Vector3>();
            var blade = new List<Vector3>();
            int forearmFaces = 0, bladeFaces = 0;
            foreach (var part in visible)
            {
                var source = part.Mesh;
                var renderer = part.Renderer;
                var target = part.Target;
                // Points came from Vertices(source) in order, so fitted indices match the mesh's
                // triangle indices.
                var fitted = System.Array.ConvertAll(part.Points, v => fit.Rotation * (v - fit.ForearmBase) * fit.Scale);
                var triangles = CloakWeaponMesh.ReadTriangles(source);
                // Cloth indices from all groups share one list, while blade indices stay per group
                // for CopyFaces.
                var bladeGroups = new List<int>[triangles.Length];
                var clothTriangles = new List<int>();
                int partBladeCount = 0;
                for (int group = 0; group < triangles.Length; group++)
                {
                    bladeGroups[group] = new List<int>();
                    partition.Split(fitted, triangles[group], clothTriangles, bladeGroups[group]);
                    partBladeCount += bladeGroups[group].Count;
                    foreach (var index in bladeGroups[group]) blade.Add(fitted[index]);
                }
                // A reflected target turns its imported winding inside out, so
                // flip the retained surface's index order without accepting it
                // as native blade geometry.
                if (target.localToWorldMatrix.determinant < 0f)
                    for (int i = 0; i < clothTriangles.Count; i += 3)
                        (clothTriangles[i + 1], clothTriangles[i + 2])
                            = (clothTriangles[i + 2], clothTriangles[i + 1]);
                foreach (var index in clothTriangles) forearm.Add(fitted[index]);
                web.Add(fitted, clothTriangles, false);
                forearmFaces += clothTriangles.Count / 3;
                bladeFaces += partBladeCount / 3;
                // A part with no blade faces contributes only cloth and gets no renderer copy.
                if (partBladeCount == 0) continue;
                var mesh = source;
                // A part that is entirely blade reuses its source mesh, so only trimmed copies
                // join copies.
                if (clothTriangles.Count > 0)
                {
                    mesh = CloakWeaponMesh.CopyFaces(source, bladeGroups);
                    copies.Add(mesh);
                }
                var filter = target.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var meshRenderer = target.gameObject.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = renderer.sharedMaterials;
                meshRenderer.shadowCastingMode = renderer.shadowCastingMode;
                meshRenderer.receiveShadows = renderer.receiveShadows;
                // The renderer-wide property block is copied first, then each material slot's
                // block; empty blocks are skipped.
                var properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);
                if (!properties.isEmpty) meshRenderer.SetPropertyBlock(properties);
                for (int slot = 0; slot < meshRenderer.sharedMaterials.Length; slot++)
                {
                    renderer.GetPropertyBlock(properties, slot);
                    if (!properties.isEmpty) meshRenderer.SetPropertyBlock(properties, slot);
                }
            }
            // An empty side means the partition could not separate hand from dagger; throwing
            // triggers cleanup.
            if (forearmFaces == 0 || bladeFaces == 0)
                throw new System.InvalidOperationException("Cannot distinguish native hand from dagger");

            var gripMesh = web.Build("Gartatia cloak forearm and fingers");
            copies.Add(gripMesh);
            root.AddComponent<MeshFilter>().sharedMesh = gripMesh;
            root.AddComponent<MeshRenderer>();

            // This applies the same mapping as the fitted points: s·R·p − s·R·base, so the blade
            // renderers line up with the cloth mesh built from fitted coordinates.
            posed.localScale = Vector3.one * fit.Scale;
            posed.localRotation = fit.Rotation;
            posed.localPosition = -(fit.Rotation * fit.ForearmBase) * fit.Scale;
            // Placed from the fitted blade and forearm points and left inactive, so instances show
            // it only when it is enabled.
            CloakDoomFit doomFit = new CloakDoomFit(blade, forearm);
            var sword = new GameObject(CloakDoomWeapon.DoomNode).transform;
            sword.SetParent(root.transform, false);
            sword.localPosition = doomFit.Origin;
            sword.localRotation = doomFit.Rotation;
            sword.localScale = Vector3.one * doomFit.Scale;
            sword.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(root);
            ownedMeshes.AddRange(copies);
            // Assigned last, so any exception above leaves template null and Available keeps
            // retrying.
            template = root;
            GartatiaPlugin.Log("Fitted native cloak grip " + display.name + " using "
                + raw.Count + " vertices, " + forearmFaces + " cloth faces and "
                + bladeFaces + " dagger faces.");
        }
        catch
        {
            // Only meshes created here are destroyed; source meshes from the display are
            // untouched.
            Object.Destroy(root);
            foreach (var mesh in copies) Object.Destroy(mesh);
            throw;
        }
    }

    // Meshes that are not CPU-readable are read back from their GPU vertex buffer.
    private static Vector3[] Vertices(Mesh mesh)
    {
        // Readable meshes skip the GPU read-back.
        if (mesh.isReadable) return mesh.vertices;
        int stream = mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
        int offset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
        int stride = mesh.GetVertexBufferStride(stream);
        var format = mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position);
        // Only 32-bit and 16-bit float positions with at least three components are decoded;
        // anything else throws.
        int width = format == UnityEngine.Rendering.VertexAttributeFormat.Float32 ? 4
            : format == UnityEngine.Rendering.VertexAttributeFormat.Float16 ? 2 : 0;
        if (width == 0 || mesh.GetVertexAttributeDimension(
            UnityEngine.Rendering.VertexAttribute.Position) < 3)
            throw new InvalidOperationException("Unsupported grip vertex layout " + format);
        // checked turns an overflowing buffer size into an OverflowException instead of a wrapped
        // length.
        var data = new byte[checked(stride * mesh.vertexCount)];
        using (var buffer = mesh.GetVertexBuffer(stream)) buffer.GetData(data);
        var result = new Vector3[mesh.vertexCount];
        float Read(int at) => width == 4
            ? System.BitConverter.ToSingle(data, at)
            : Mathf.HalfToFloat(System.BitConverter.ToUInt16(data, at));
        for (int i = 0; i < result.Length; i++)
        {
            // With stride 32, offset 12 and Float32, vertex 2 reads x, y, z at bytes 76, 80 and
            // 84.
            int at = i * stride + offset;
            result[i] = new Vector3(Read(at), Read(at + width), Read(at + width * 2));
        }
        return result;
    }

    // Each hand gets its own arm; the upper-arm mesh copied from the sleeve and
    // the fitted grip template are shared.
    internal static MountedCloakArm Create(Transform parent, SkinnedMeshRenderer sleeve)
    {
        // The first sleeve passed supplies the shared mesh; later sleeves are ignored until
        // Release clears it.
        if (!upperArm)
        {
            upperArm = MountedCloakArm.CopySleeve(sleeve);
            ownedMeshes.Add(upperArm);
        }
        var arm = new GameObject("Gartatia cloak arm").transform;
        arm.SetParent(parent, false);
        // Available must have returned true first, because CreateGrip instantiates template.
        return new MountedCloakArm(arm, upperArm, CreateGrip(arm));
    }

    private static Transform CreateGrip(Transform parent)
    {
        var copy = Object.Instantiate(template, parent, false);
        // The instance copies the template's inactive state, so it is activated here; its sword
        // child stays inactive.
        copy.SetActive(true);
        return copy.transform;
    }

    internal static void Release()
    {
        if (template) Object.Destroy(template);
        template = null;
        // The upper-arm mesh itself is destroyed through ownedMeshes below.
        upperArm = null;
        foreach (var mesh in ownedMeshes) Object.Destroy(mesh);
        ownedMeshes.Clear();
        if (retainedDisplay.HasValue) Addressables.Release(retainedDisplay.Value);
        retainedDisplay = null;
        // Resetting lets the next Available call retry at once and warn again.
        nextAttempt = 0f;
        warned = false;
    }
}
