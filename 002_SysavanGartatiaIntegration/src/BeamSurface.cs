/*
 * Makes a named material by copying the default shared material of a SpriteRenderer on a temporary
 * child object, which is destroyed immediately afterwards.
 */
namespace Sysavan.Gartatia.Integration;

using UnityEngine;

internal static class BeamSurface
{
    internal static Material Create(GameObject parent, string name)
    {
        var source = new GameObject("Sprite material source");
        source.transform.SetParent(parent.transform, false);
        var material = new Material(source.AddComponent<SpriteRenderer>().sharedMaterial);
        material.name = name;
        Object.DestroyImmediate(source);
        return material;
    }
}
