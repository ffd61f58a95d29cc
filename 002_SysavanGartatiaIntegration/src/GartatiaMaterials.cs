/*
 * Picks a material to serve as a template for body surfaces, and turns templates into opaque,
 * tinted copies with optional star emission. LoadBodyTemplate tries, in order, the first skin's
 * renderer defaults, the model's base renderer infos, any skinned mesh renderer under the model,
 * and finally a copy of Unity's cube material. A candidate counts only if IsBodyMaterial accepts
 * it, and skin data may be loaded through Addressables when no direct reference is set. OpaqueCopy
 * and StarEmission then write only the shader properties a template actually has.
 */
using System;
using UnityEngine;
using RoR2;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Finds the game's native body skin material to use as a template for opaque
/// copies, or falls back to Unity's primitive material.
/// </summary>
internal static class GartatiaMaterials
{
    internal static Material LoadBodyTemplate(CharacterModel model, Action<string> warning = null)
    {
        Material nativeSkinTemplate = LoadSkinMaterial(model, warning);
        if (nativeSkinTemplate)
            return nativeSkinTemplate;

        if (FromInfos(model.baseRendererInfos, warning) is Material material && material)
            return material;
        // Passing true includes renderers on inactive children.
        foreach (var skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (IsBodyMaterial(skinned.sharedMaterial))
                return skinned.sharedMaterial;
        }
        warning?.Invoke("Native body skin material unavailable; using Unity's opaque primitive material for Gartatia's owned surfaces.");
        return PrimitiveFallback();
    }

    internal static Material LoadSkinMaterial(CharacterModel model, Action<string> warning)
    {
        var modelSkin = model.GetComponent<ModelSkinController>();
        if (!modelSkin || modelSkin.skins == null || modelSkin.skins.Length == 0)
            return null;
        // Only the first skin is consulted; its regular parameters are tried before the optimized
        // ones, and an empty result from the first set falls through to the second.
        var skin = modelSkin.skins[0];
        if (!skin)
            return null;

        var skinParams = Resolve(skin.skinDefParams, skin.skinDefParamsAddress, warning);
        if (skinParams && FromInfos(skinParams.rendererInfos, warning) is Material direct && direct)
            return direct;

        skinParams = Resolve(skin.optimizedSkinDefParams, skin.optimizedSkinDefParamsAddress, warning);
        return skinParams ? FromInfos(skinParams.rendererInfos, warning) : null;
    }

    private static Material FromInfos(CharacterModel.RendererInfo[] infos, Action<string> warning)
    {
        if (infos == null)
            return null;
        foreach (var rendererInfo in infos)
        {
            // Null and non-skinned renderers are skipped; for each renderer the configured default
            // material is tried before whatever the renderer currently shows.
            if (!(rendererInfo.renderer is SkinnedMeshRenderer))
                continue;
            var material = Resolve(rendererInfo.defaultMaterial, rendererInfo.defaultMaterialAddress, warning);
            if (IsBodyMaterial(material))
                return material;
            if (IsBodyMaterial(rendererInfo.renderer.sharedMaterial))
                return rendererInfo.renderer.sharedMaterial;
        }
        return null;
    }

    /// <summary>
    /// A direct reference is returned as is; otherwise the address is loaded synchronously with
    /// WaitForCompletion. The handle is released when loading yields no object or throws, and kept
    /// when an asset comes back, so that asset stays loaded. Any exception becomes a warning and a
    /// null result.
    /// </summary>
    private static T Resolve<T>(T direct, UnityEngine.AddressableAssets.AssetReferenceT<T> address, Action<string> warning) where T : UnityEngine.Object
    {
        if (direct)
            return direct;
        if (address == null)
            return null;
        try
        {
            if (!address.RuntimeKeyIsValid())
                return null;
            var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(address.RuntimeKey);
            var completed = false;
            try
            {
                var resource = handle.WaitForCompletion();
                completed = resource;
                return resource;
            }
            finally
            {
                if (!completed)
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
            }
        }
        catch (Exception e)
        {
            // Optional discovery through skin metadata must never fail the caller.
            // The primitive material is the backup.
            warning?.Invoke($"Optional native skin resource could not be loaded: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    internal static Material PrimitiveFallback()
    {
        GameObject primitive = null;
        try
        {
            // The temporary cube is deactivated at once and destroyed immediately in the finally
            // block, even when the check below throws; the caller receives a new Material of its
            // own.
            primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            primitive.SetActive(false);
            var builtin = primitive.GetComponent<Renderer>().sharedMaterial;
            if (!builtin || !builtin.shader)
                throw new InvalidOperationException("Unity's built-in primitive renderer has no material/shader.");
            var material = new Material(builtin);
            material.name = "GartatiaPrimitiveSurfaceTemplate";
            return material;
        }
        finally
        {
            if (primitive)
                UnityEngine.Object.DestroyImmediate(primitive);
        }
    }

    /// <summary>
    /// Requires a shader with main texture and color, plus at least one of normal strength,
    /// glossiness or bump map.
    /// </summary>
    internal static bool IsBodyMaterial(Material material)
        => material && material.shader
            && material.HasProperty("_MainTex")
            && material.HasProperty("_Color")
            && (material.HasProperty("_NormalStrength") || material.HasProperty("_Glossiness") || material.HasProperty("_BumpMap"));

    internal static Material OpaqueCopy(Material template, string name, Color tint)
    {
        if (!template || !template.shader)
            throw new ArgumentNullException(nameof(template));
        var material = new Material(template);
        material.name = name;
        // 2000 is Unity's Geometry queue, so the copy draws with opaque objects rather than
        // transparent ones.
        material.renderQueue = 2000;
        // Set skips properties the shader lacks, so one routine fits templates with different
        // property sets.
        void Set(string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }
        material.SetOverrideTag("RenderType", "Opaque");
        foreach (var keyword in new[] { "LIMBREMOVAL", "DITHER", "FADE", "PRINT_CUTOFF", "SPLATMAP", "FLOWMAP", "EMISSION", "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" })
            material.DisableKeyword(keyword);
        // Blend One/Zero with depth writes on gives plain opaque output; full fade, alpha and
        // opacity with zero cutoff keep every pixel visible.
        Set("_SrcBlend", 1f);
        Set("_DstBlend", 0f);
        Set("_ZWrite", 1f);
        Set("_Mode", 0f);
        Set("_Fade", 1f);
        Set("_Alpha", 1f);
        Set("_Opacity", 1f);
        Set("_Cutoff", 0f);
        Set("_LimbRemovalOn", 0f);
        Set("_EmPower", 0f);
        Set("_NormalStrength", 0f);
        Set("_SpecularStrength", 0.04f);
        // A white main texture makes the tint alone decide the surface color, with alpha forced to
        // 1; the black emission texture leaves the surface unlit until StarEmission runs.
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (material.HasProperty("_Color"))
            material.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 1f));
        if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", Texture2D.blackTexture);
        return material;
    }

    internal static void StarEmission(Material material, Texture2D starMask, bool lobby)
    {
        // Both blocks run when a shader has both property sets; the second encodes the power as
        // the emission color's brightness, for example 1.8 outside the lobby.
        float power = lobby ? 0.65f : 1.8f;
        if (material.HasProperty("_EmTex") && material.HasProperty("_EmColor")
            && material.HasProperty("_EmPower"))
        {
            material.SetTexture("_EmTex", starMask);
            material.SetColor("_EmColor", new Color(1f, 1f, 1f));
            material.SetFloat("_EmPower", power);
        }
        if (material.HasProperty("_EmissionMap") && material.HasProperty("_EmissionColor"))
        {
            material.SetTexture("_EmissionMap", starMask);
            material.SetColor("_EmissionColor", new Color(power, power, power));
            material.EnableKeyword("_EMISSION");
        }
    }
}
