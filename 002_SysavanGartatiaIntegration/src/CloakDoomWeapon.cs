/*
 * Under a grip transform, finds one child holding the existing weapon and a socket child. It fills
 * the socket with static copies of two skinned renderers, and Show switches which of the two
 * children is active.
 */
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

// Copies the Blade of Doom's blade and crystal meshes under a socket beside the native weapon
// and switches between the two.
internal sealed class CloakDoomWeapon
{
    internal const string NativeNode = "Equipped pose";
    internal const string DoomNode = "Blade of Doom socket";

    private readonly GameObject native;
    private readonly GameObject awakened;

    internal CloakDoomWeapon(Transform grip, SkinnedMeshRenderer blade, SkinnedMeshRenderer crystal)
    {
        // Both named children must exist under the grip, because Find returns null for a missing
        // child and reading gameObject from it throws.
        native = grip.Find(NativeNode).gameObject;
        var socket = grip.Find(DoomNode);
        awakened = socket.gameObject;
        AddPart(socket, blade);
        AddPart(socket, crystal);
    }

    private static void AddPart(Transform socket, SkinnedMeshRenderer source)
    {
        // The copy draws the skinned mesh through a plain MeshFilter with one shared material, so
        // it follows the socket's transform without any bone deformation.
        var part = new GameObject(source.name);
        part.transform.SetParent(socket, false);
        part.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = source.sharedMaterial;
    }

    internal void Show(bool active)
    {
        // Each SetActive call runs only when the state would change. After any call, exactly one
        // of the two objects is active.
        if (awakened.activeSelf != active)
        {
            awakened.SetActive(active);
        }
        if (native.activeSelf == active)
        {
            native.SetActive(!active);
        }
    }
}
