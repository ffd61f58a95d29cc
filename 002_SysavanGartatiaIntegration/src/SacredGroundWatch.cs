/*
 * Watches one healing shrine for an actor and answers whether the healing ward pulsing right now
 * is that shrine's ward. The pulse code must call BeginPulse with the ward, then EndPulse with the
 * value it handed back, so nested pulses restore the outer ward. The slot is per thread, and it is
 * set only while at least one watch is undisposed and the server is active.
 */
using RoR2;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration;

internal sealed class SacredGroundWatch : System.IDisposable
{
    internal const int DefinitionId = 44;
    /// <summary>
    /// Counts undisposed watches. When it is zero, BeginPulse leaves the pulse slot unchanged.
    /// </summary>
    static int boundCount;
    [System.ThreadStatic] static HealingWard pulse;
    ShrineHealingBehavior? shrine;
    internal readonly ulong Actor;

    internal SacredGroundWatch(ShrineHealingBehavior shrine, ulong actor)
    { this.shrine = shrine; Actor = actor; boundCount++; }

    internal bool ShrineExists => shrine;
    internal bool IsSource => pulse && shrine && shrine!.healingWard == pulse;
    internal static void BeginPulse(HealingWard ward, out HealingWard? previous)
    {
        previous = pulse;
        if (boundCount > 0 && NetworkServer.active) pulse = ward;
    }
    internal static void EndPulse(HealingWard? previous) => pulse = previous!;
    public void Dispose()
    {
        // A second Dispose does nothing, so each watch lowers the count only once.
        if (shrine is null) return;
        shrine = null; boundCount--;
    }
}
