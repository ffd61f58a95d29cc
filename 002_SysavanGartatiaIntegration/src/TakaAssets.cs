/*
 * Loads a character model's meshes, textures and asset bundle from a directory, then builds model
 * instances from them. Load must finish before Build, because it fills the static bundle, mesh map
 * and textures that Build reads. Build clones a prefab from the bundle and removes some of its
 * children. It then makes materials from a template, binds each authored skinned mesh to the
 * clone's bones by name, and sets up the animator and view components. AuthoredSkin parses and
 * checks a binary mesh file and maps its bone names to transforms. TakaBodyView counts combo steps
 * and fades an animator override layer back to empty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using R2API;
using RoR2;
using RoR2.UI;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// State here is shared by Load and Build; Build dereferences bundle without a check, so calling it
/// before Load throws.
/// </summary>
internal static class TakaAssets
{
    const string Prefix = "assets/sasukemangekyouassets/sasukemangekyoubundle/";
    static AssetBundle bundle;
    /// <summary>
    /// Keys are the names listed in Load, compared case-sensitively; a second Load would throw on
    /// Add because the keys already exist.
    /// </summary>
    static readonly Dictionary<string, AuthoredSkin> meshes = new Dictionary<string, AuthoredSkin>(StringComparer.Ordinal);
    static Texture2D bodyTexture, stars, gameStars, swordTexture, ruinTexture;
    internal static bool IsEyeRenderer(Renderer renderer)
    {
        // Matches by mesh identity, so it is true only for a SkinnedMeshRenderer whose sharedMesh
        // is the exact Mesh loaded for the eye entry, and it is false before Load.
        return renderer is SkinnedMeshRenderer skinned && meshes.TryGetValue("OriginalVioletEyes", out AuthoredSkin eyes) && skinned.sharedMesh == eyes.Mesh;
    }

    internal static void Load(string directory)
    {
        bundle = AssetBundle.LoadFromFile(Path.Combine(directory, "gartatia-taka-hiro.bundle"));
        // LoadFromFile yields null on failure, which Unity's object-to-bool conversion catches
        // here.
        if (!bundle)
            throw new InvalidDataException("Gartatia's independently named Taka asset bundle could not load.");
        // Each name maps to a ".zmesh" file and to a mesh named with the "Gartatia_" prefix; any
        // missing or invalid file throws out of Load, unlike the two optional loads below, whose
        // failures are only logged.
        foreach (string name in new[] { "SasukeBody", "SasukeCloak", "SasukeGear", "TakaCollar", "OriginalHood", "OriginalShadowFace", "OriginalVioletEyes", "BattleRobeInsert", "BattleRobeClothes", "GartatiaBoots", "DoomDagger", "DoomCrystal" })
            meshes.Add(name, AuthoredSkin.Load(Path.Combine(directory, name + ".zmesh"), "Gartatia_" + name));
        // The wing fold reads the cloak mesh, so it has to come after the mesh loop.
        try { ShadowWingFold.Load(meshes["SasukeCloak"].Mesh, Path.Combine(directory, "ShadowWings.fold")); }
        catch (Exception ex) { GartatiaPlugin.Warning("Could not load the optional wing appearance: " + ex.Message); }
        try { GartatiaJumpSample.Load(Path.Combine(directory, "FlightJump.pose")); }
        catch (Exception ex) { GartatiaPlugin.Warning("Could not load the optional flying stance: " + ex.Message); }
        bodyTexture = Texture(directory, "texSasukeBody.png");
        stars = Texture(directory, "Gartatia-Black-Star-Fabric.png");
        // The gameplay star texture is derived from the lobby one, so stars must already be
        // loaded.
        gameStars = StarMipmaps.Create(stars);
        swordTexture = Texture(directory, "Dread-Salvation.png");
        ruinTexture = Texture(directory, "Ruin-Stone.png");
        // The starting form is read from a sibling of this directory.
        GartatiaStartingForm.Load(Path.Combine(directory, "..", "StartingForm"));
    }

    static Texture2D Texture(string directory, string name)
    {
        // LoadImage replaces the 2x2 placeholder size with the image's own size; the true argument
        // asks for a mip chain.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        texture.name = "Gartatia_" + name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        // LoadImage returns false on data it cannot decode; the false argument keeps the pixels
        // readable on the CPU.
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(directory, name)), false))
            throw new InvalidDataException("Unreadable Gartatia texture: " + name);
        return texture;
    }

    internal static GameObject Build(Transform parent, Material template, bool lobby)
    {
        GameObject prefab = bundle.LoadAsset<GameObject>(Prefix + "mdlsasukemangekyou.prefab");
        if (!prefab) throw new InvalidDataException("Selected Taka model prefab is absent.");
        GameObject clone = PrefabAPI.InstantiateClone(prefab, lobby ? "GartatiaTakaDisplayModel" : "GartatiaTakaModel", false);
        // The clone stays inactive while its renderers and components are rebuilt, and Build
        // returns it still inactive, so activating it is left to the caller.
        clone.SetActive(false);
        clone.transform.SetParent(parent, false);
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one * 1.17f;
        // ToDictionary throws if two transforms share a name, including inactive ones; the map is
        // built before the removal below and is not updated by it.
        Dictionary<string, Transform> named = clone.GetComponentsInChildren<Transform>(true).ToDictionary(t => t.name, StringComparer.Ordinal);
        // Names absent from the prefab are skipped.
        foreach (string stale in new[] { "SasukeEyes", "SasukeSkinBody", "SasukeSkinPoncho", "SasukeSkinSchool" })
            if (named.TryGetValue(stale, out Transform old)) UnityEngine.Object.DestroyImmediate(old.gameObject);

        Material body = Surface(template, "GartatiaTakaBody", Color.white, bodyTexture);
        Material sword = Surface(template, "GartatiaDreadSalvation", Color.white, swordTexture);
        Material cloth = Surface(template, "GartatiaBlackStarCloth", Color.white, stars);
        // Only properties that the template's shader exposes are changed, so other shaders are
        // tolerated.
        foreach (string property in new[] { "_SpecularStrength", "_Glossiness", "_Smoothness", "_Metallic", "_FresnelBoost" })
            if (cloth.HasProperty(property))
                cloth.SetFloat(property, 0f);
        foreach (string property in new[] { "_SpecColor", "_RimColor", "_FresnelColor", "_EmissionColor", "_EmColor" })
            if (cloth.HasProperty(property))
                cloth.SetColor(property, Color.black);
        cloth.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        cloth.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
        // The lobby uses the original star texture and gameplay uses the mipmapped copy.
        GartatiaMaterials.StarEmission(cloth, lobby ? stars : gameStars, lobby);
        Material boots = Surface(template, "GartatiaClosedBlackBoots", new Color(0.009f, 0.012f, 0.018f), null);
        // A true blood red, sent through the gamma transform.
        Material robe = Surface(template, "GartatiaBloodRedBattleRobe", new Color(0.075f, 0.012f, 0.011f).gamma, null);
        // Same gamma step as the robe, then its shine is stripped the same way as the cloth's.
        Material neckline = Surface(template, "GartatiaDarkRedNeckline", new Color(0.018f, 0.002f, 0.0018f).gamma, null);
        foreach (string property in new[] { "_SpecularStrength", "_Glossiness", "_Smoothness", "_Metallic" })
            if (neckline.HasProperty(property)) neckline.SetFloat(property, 0f);
        if (neckline.HasProperty("_SpecColor")) neckline.SetColor("_SpecColor", Color.black);
        neckline.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        neckline.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
        // The two ruin surfaces differ only in shine: for the blade, specular 0.30 becomes a
        // _SpecColor of (0.30, 0.30, 0.30) and smoothness is set to 0.70.
        Material blade = RuinSurface(template, "GartatiaDoomBlade", 0.30f, 0.70f);
        Material crystal = RuinSurface(template, "GartatiaDoomBloodCrystal", 0.44f, 0.82f);
        Material shadow = Surface(template, "GartatiaHoodShadow", new Color(0.003f, 0.003f, 0.006f), null);
        if (shadow.HasProperty("_SpecularStrength")) shadow.SetFloat("_SpecularStrength", 0f);
        Material eyes = Surface(template, "GartatiaQuietVioletEyes", new Color(0.50f, 0.35f, 0.75f), null);
        if (eyes.HasProperty("_EmTex")) eyes.SetTexture("_EmTex", Texture2D.whiteTexture);
        if (eyes.HasProperty("_EmColor")) eyes.SetColor("_EmColor", new Color(0.50f, 0.35f, 0.75f));
        if (eyes.HasProperty("_EmPower")) eyes.SetFloat("_EmPower", 0.8f);

        // These three replace renderers that already exist in the prefab; named[target] throws if
        // the object is absent, and the renderer is used without a null check.
        foreach (string target in new[] { "SasukeBody", "SasukeCloak", "SasukeGear" })
        {
            SkinnedMeshRenderer renderer = named[target].GetComponent<SkinnedMeshRenderer>();
            meshes[target].Assign(renderer, named);
            // The cloak gets the star cloth, the gear the sword texture, and the body the body
            // texture.
            renderer.sharedMaterial = target == "SasukeCloak" ? cloth : target == "SasukeGear" ? sword : body;
        }
        // Each of these gets a new child under the clone root, skinned to the prefab's bones by
        // name; the collar and hood are not named in the chain below and so fall through to the
        // cloth material.
        foreach (string target in new[] { "TakaCollar", "OriginalHood", "OriginalShadowFace", "OriginalVioletEyes", "BattleRobeInsert", "BattleRobeClothes", "GartatiaBoots", "DoomDagger", "DoomCrystal" })
        {
            GameObject child = new GameObject("Gartatia" + target);
            child.transform.SetParent(clone.transform, false);
            SkinnedMeshRenderer renderer = child.AddComponent<SkinnedMeshRenderer>();
            meshes[target].Assign(renderer, named);
            renderer.sharedMaterial = target == "OriginalShadowFace" ? shadow : target == "OriginalVioletEyes" ? eyes : target == "BattleRobeInsert" ? neckline : target == "BattleRobeClothes" ? robe : target == "GartatiaBoots" ? boots : target == "DoomDagger" ? blade : target == "DoomCrystal" ? crystal : cloth;
        }

        // The prefab root must carry an Animator; it is used without a check.
        Animator animator = clone.GetComponent<Animator>();
        animator.applyRootMotion = false;
        // AlwaysAnimate keeps poses updating off-screen, which matches updateWhenOffscreen in
        // AuthoredSkin.Assign.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // The lobby swaps in the menu controller from the bundle, while gameplay keeps the
        // prefab's own controller and avatar and throws if either is missing.
        if (lobby)
        {
            RuntimeAnimatorController lobbyController = bundle.LoadAsset<RuntimeAnimatorController>(Prefix + "animation/animsasukemangekyoumenu.controller");
            if (!lobbyController) throw new InvalidDataException("Taka lobby controller missing.");
            animator.runtimeAnimatorController = lobbyController;
            // The display model keeps no colliders.
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        }
        else if (!animator.runtimeAnimatorController || !animator.avatar)
        {
            throw new InvalidDataException("Taka gameplay controller/avatar missing.");
        }
        // Both views are added in either mode; the tether view is added only for gameplay.
        clone.AddComponent<TakaBodyView>();
        clone.AddComponent<DoomPlungeView>();
        if (!lobby) clone.AddComponent<ReaperTetherView>();
        // Both Attach calls run after all renderers exist and get the same name map.
        GartatiaCapeDynamics.Attach(named);
        GartatiaStartingForm.Attach(clone, named, template, lobby);
        return clone;
    }

    /// <summary>
    /// Clears tiling and offset, and turns off the keywords that disable highlights and
    /// reflections, so the given specular and smoothness values take effect.
    /// </summary>
    static Material RuinSurface(Material template, string name, float specular, float smoothness)
    {
        Material material = Surface(template, name, Color.white, ruinTexture);
        // The blade and crystal surfaces use the black stone texture without emission.
        material.SetTextureScale("_MainTex", Vector2.one);
        material.SetTextureOffset("_MainTex", Vector2.zero);
        material.DisableKeyword("_EMISSION");
        material.DisableKeyword("_NORMALMAP");
        material.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
        material.DisableKeyword("_GLOSSYREFLECTIONS_OFF");
        foreach (string property in new[] { "_Glossiness", "_Smoothness" })
            if (material.HasProperty(property)) material.SetFloat(property, smoothness);
        if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", specular);
        if (material.HasProperty("_SpecularExponent")) material.SetFloat("_SpecularExponent", 48f);
        if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(specular, specular, specular));
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        return material;
    }

    /// <summary>
    /// Copies the template with the given name and tint; with a null texture the copy keeps
    /// whatever main texture it already has, while the normal, fresnel-mask and flow textures are
    /// always cleared when present.
    /// </summary>
    static Material Surface(Material template, string name, Color tint, Texture2D texture)
    {
        Material material = GartatiaMaterials.OpaqueCopy(template, name, tint);
        if (texture && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        foreach (string property in new[] { "_NormalTex", "_FresnelMask", "_FlowHeightmap" })
            if (material.HasProperty(property)) material.SetTexture(property, null);
        return material;
    }
}

// A skinned mesh read from an authored binary file.
internal sealed class AuthoredSkin
{
    /// <summary>
    /// Built once by Load and shared by every renderer that Assign binds.
    /// </summary>
    internal Mesh Mesh;
    /// <summary>
    /// Bone names in file order; index i pairs with bind pose i and with bone indices in the vertex
    /// weights.
    /// </summary>
    string[] names = Array.Empty<string>();

    /// <summary>
    /// Layout: "ZMSH", version 1, vertex, triangle and bone counts, length-prefixed bone names, 16
    /// floats per bind pose, then per vertex 8 floats, 4 ints and 4 floats (64 bytes), then 3 ints
    /// per triangle and nothing after.
    /// </summary>
    internal static AuthoredSkin Load(string path, string name)
    {
        using (BinaryReader input = new BinaryReader(File.OpenRead(path)))
        {
            if (new string(input.ReadChars(4)) != "ZMSH" || input.ReadInt32() != 1)
                throw new InvalidDataException("Authored skin format mismatch.");
            int vertices = input.ReadInt32(), triangles = input.ReadInt32(), bones = input.ReadInt32();
            // The 65000 vertex cap stays under the 65535 limit of the mesh's default 16-bit index
            // format.
            if (vertices < 3 || vertices > 65000 || triangles < 1 || triangles > 100000 || bones < 1 || bones > 1000)
                throw new InvalidDataException("Invalid authored mesh dimensions.");
            AuthoredSkin skin = new AuthoredSkin();
            skin.names = new string[bones];
            for (int i = 0; i < bones; i++)
            {
                int length = input.ReadInt32();
                if (length < 1 || length > 256) throw new InvalidDataException("Invalid bone name.");
                skin.names[i] = new string(input.ReadChars(length));
            }
            Matrix4x4[] bind = new Matrix4x4[bones];
            for (int bone = 0; bone < bones; bone++)
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        bind[bone][row, column] = input.ReadSingle();
            Vector3[] positions = new Vector3[vertices], normals = new Vector3[vertices];
            Vector2[] uv = new Vector2[vertices];
            BoneWeight[] weights = new BoneWeight[vertices];
            for (int v = 0; v < vertices; v++)
            {
                positions[v] = new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
                normals[v] = new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
                uv[v] = new Vector2(input.ReadSingle(), input.ReadSingle());
                int[] indices = { input.ReadInt32(), input.ReadInt32(), input.ReadInt32(), input.ReadInt32() };
                float[] values = { input.ReadSingle(), input.ReadSingle(), input.ReadSingle(), input.ReadSingle() };
                // Indices must lie in the bone range, and weights must be non-negative, not NaN
                // and sum to within 0.001 of 1; for example 0.5, 0.3, 0.2, 0 passes, but 0.5, 0.3,
                // 0.1, 0 (sum 0.9) throws.
                if (indices.Any(i => i < 0 || i >= bones) || values.Any(float.IsNaN) || values.Any(w => w < 0) || Math.Abs(values.Sum() - 1f) > 0.001f)
                    throw new InvalidDataException("Invalid authored skin weights.");
                weights[v] = new BoneWeight { boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3], weight0 = values[0], weight1 = values[1], weight2 = values[2], weight3 = values[3] };
            }
            int[] corners = new int[triangles * 3];
            for (int i = 0; i < corners.Length; i++)
            {
                corners[i] = input.ReadInt32();
                if (corners[i] < 0 || corners[i] >= vertices) throw new InvalidDataException("Invalid mesh triangle.");
            }
            // The file must end exactly after the triangle data.
            if (input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Trailing mesh data.");
            skin.Mesh = new Mesh
            {
                name = name,
                vertices = positions,
                normals = normals,
                uv = uv,
                boneWeights = weights,
                bindposes = bind,
                triangles = corners
            };
            // Tangents are derived from the normals and UVs just assigned.
            skin.Mesh.RecalculateBounds();
            skin.Mesh.RecalculateTangents();
            return skin;
        }
    }

    internal void Assign(SkinnedMeshRenderer renderer, Dictionary<string, Transform> lookup)
    {
        // Throws on the first bone name that is missing from the lookup, naming it.
        Transform[] bones = names.Select(n => lookup.TryGetValue(n, out Transform t) ? t : throw new InvalidDataException("Missing authored bone " + n)).ToArray();
        renderer.sharedMesh = Mesh;
        renderer.bones = bones;
        // Throws KeyNotFoundException if the lookup has no "2ssybod1" entry.
        renderer.rootBone = lookup["2ssybod1"];
        renderer.quality = SkinQuality.Bone4;
        renderer.updateWhenOffscreen = true;
        // A fixed box centred one unit up, 6 by 5 by 6.
        renderer.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(6f, 5f, 6f));
        renderer.enabled = true;
    }
}

public sealed class TakaBodyView : MonoBehaviour
{
    int groundStep;
    int airStep;
    /// <summary>
    /// Starting far in the past makes the first BeginStep reset both counters.
    /// </summary>
    float lastAttack = -100f;
    bool airReleasePending;
    internal Animator Animator => GetComponent<Animator>();

    /// <summary>
    /// Returns clip 0 to 3 on the ground and 4 or 5 in the air, and resets both counters after a
    /// gap of more than 0.9 seconds. For example, ground, ground, air, air, air within the window
    /// returns 0, 1, 4, 5, 4, because the air path clears groundStep.
    /// </summary>
    internal int BeginStep(bool grounded)
    {
        if (Time.time - lastAttack > 0.9f) { groundStep = 0; airStep = 0; }
        lastAttack = Time.time;
        if (grounded)
        {
            // Resumes at the next ground step instead of restarting all four
            // ground attacks.
            airStep = 0;
            int clip = groundStep;
            groundStep = (groundStep + 1) % 4;
            return clip;
        }

        groundStep = 0;
        int result = 4 + airStep;
        airStep = (airStep + 1) % 2;
        return result;
    }
    /// <summary>
    /// Each step tolerates a missing body, locator or model and returns null.
    /// </summary>
    internal static TakaBodyView Find(CharacterBody body)
    {
        ModelLocator locator = body ? body.GetComponent<ModelLocator>() : null;
        Transform model = locator ? locator.modelTransform : null;
        return model ? model.GetComponent<TakaBodyView>() : null;
    }
    internal void BeginAttack()
    {
        airReleasePending = false;
    }
    internal void ReleaseAirAttack()
    {
        // The attack is released back to the movement pose in the next LateUpdate.
        airReleasePending = true;
        // The combo window is counted from the release, not from the attack's start.
        lastAttack = Time.time;
    }
    void LateUpdate() { FlushAirRelease(); }
    /// <summary>
    /// Can be called directly as well as from LateUpdate; the flag is cleared before StopAttack,
    /// which also clears it.
    /// </summary>
    internal void FlushAirRelease()
    {
        if (!airReleasePending) return;
        airReleasePending = false;
        StopAttack(0.25f);
    }
    /// <summary>
    /// Does nothing without an Animator; if the layer is missing it skips the cross-fade but still
    /// resets the combo timer, and it resets the roll playback rate to 1.
    /// </summary>
    internal void StopAttack(float fade = 0.05f)
    {
        // Fading the override layer to empty leaves the base movement pose in charge.
        airReleasePending = false;
        Animator animator = Animator;
        if (!animator) return;
        int layer = animator.GetLayerIndex("FullBody, Override");
        if (layer >= 0)
        {
            animator.SetFloat("Roll.playbackRate", 1f);
            animator.CrossFadeInFixedTime("BufferEmpty", fade, layer);
        }
        lastAttack = Time.time;
    }
    /// <summary>
    /// Stops the attack with the default 0.05 fade, so disabling mid-attack does not leave the
    /// override layer playing.
    /// </summary>
    void OnDisable() { StopAttack(); }
}
