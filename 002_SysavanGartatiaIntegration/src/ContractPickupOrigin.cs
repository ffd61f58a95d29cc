/*
 * Marks a game object with source and category strings, both empty by default.
 */
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

public sealed class ContractPickupOrigin : MonoBehaviour
{
    internal string Source = "";
    internal string Category = "";
}
