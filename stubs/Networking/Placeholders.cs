// A stand-in for the host, not the host: one plain type in each host namespace the plug-in imports without calling into it
// (a namespace exists in an assembly only if it holds a type). Only the members the plug-in calls.
using UnityEngine;

namespace RoR2.ContentManagement
{
    /// <summary>A named content pack (the plug-in adds its content through R2API.ContentAddition instead).</summary>
    public class ContentPack { }
}

namespace RoR2.Networking
{
    /// <summary>The game's network manager; the stand-in's network is UnityEngine.Networking.NetworkServer's loopback.</summary>
    public class NetworkManagerSystem : MonoBehaviour { }
}

namespace RoR2.ExpansionManagement
{
    /// <summary>A game expansion (no expansion content exists here).</summary>
    public class ExpansionDef : ScriptableObject { }
}

namespace Unity.Profiling
{
    /// <summary>A profiler sample marker; profiling does nothing here.</summary>
    public readonly struct ProfilerMarker { public ProfilerMarker(string name) { } }
}
