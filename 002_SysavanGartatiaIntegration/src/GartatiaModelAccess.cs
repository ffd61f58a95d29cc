using System;
using System.Reflection;
using UnityEngine;
using RoR2;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Sets CharacterModel's main skinned mesh renderer through reflection,
/// since the model exposes no public setter for it.
/// </summary>
internal static class GartatiaModelAccess
{
    /// <summary>
    /// Cached after the first successful lookup. A failed lookup throws and is retried on the next
    /// call.
    /// </summary>
    private static FieldInfo mainRenderer;

    internal static void SetMainRenderer(CharacterModel model, SkinnedMeshRenderer renderer)
    {
        if (!model)
            throw new ArgumentNullException(nameof(model));
        if (!renderer)
            throw new ArgumentNullException(nameof(renderer));
        if (mainRenderer == null)
        {
            FieldInfo field = typeof(CharacterModel).GetField(
                "mainSkinnedMeshRenderer",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The type check guarantees SetValue stores a SkinnedMeshRenderer into a field of
            // exactly that type; a rejected field is not cached.
            if (field == null || field.FieldType != typeof(SkinnedMeshRenderer))
                throw new MissingFieldException("CharacterModel.mainSkinnedMeshRenderer has an unsupported layout.");
            mainRenderer = field;
        }
        mainRenderer.SetValue(model, renderer);
    }
}
