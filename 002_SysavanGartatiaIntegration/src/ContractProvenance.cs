/*
 * Attributes damage from a source's necrotic stacks on a victim to the actors whose contracts
 * applied those stacks. Applied records per-actor stack shares keyed by victim and source.
 * Contributions later splits a measured damage value among those shares. Both compare the stack
 * count with the last one observed and drop the shares once it falls, so a fresh build-up starts a
 * new ledger. Prune discards entries for destroyed or dead participants, and Clear discards all of
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration;

internal static class ContractProvenance
{
    private sealed class Share { internal ulong Actor; internal ContractFlags Family; internal int Stacks; }
    private static readonly Dictionary<(HealthComponent Victim, CharacterBody Source), int> observed = new();
    private static readonly Dictionary<(HealthComponent Victim, CharacterBody Source), List<Share>> necrotic = new();
    internal static void Applied(HealthComponent victim, CharacterBody source, int before, bool applied,
        ulong actor, ContractFlags family)
    {
        if (!applied) return;
        var key = (victim, source);
        // A count of zero, or one below the last seen, means stacks decayed, so older shares no
        // longer describe the victim.
        if (before == 0 || observed.TryGetValue(key, out var last) && before < last) necrotic.Remove(key);
        observed[key] = before + 1;
        // Applications without an actor or family still advance the observed count, but leave no
        // record when no shares exist.
        if (family == 0 || actor == 0) { if (!necrotic.ContainsKey(key)) observed.Remove(key); return; }
        if (!necrotic.TryGetValue(key, out var shares)) necrotic[key] = shares = [];
        var share = shares.FirstOrDefault(s => s.Actor == actor);
        if (share == null) { share = new Share { Actor = actor, Family = family }; shares.Add(share); }
        share.Stacks++;
    }
    internal static IEnumerable<ContractSignal> Contributions(CharacterBody source, HealthComponent victim, float measured)
    {
        if (!necrotic.TryGetValue((victim, source), out var shares)) yield break;
        var live = victim.GetComponent<NecroticAffliction>()?.OwnedStacks(source) ?? 0;
        if (live <= 0 || observed.TryGetValue((victim, source), out var last) && live < last)
        { necrotic.Remove((victim, source)); observed.Remove((victim, source)); yield break; }
        observed[(victim, source)] = live;
        var total = shares.Sum(s => s.Stacks);
        // Stacks from untracked applications stay unattributed: with 4 live stacks and two shares
        // of 1 each, each actor gets a quarter of measured.
        var divisor = System.Math.Max(live, total);
        foreach (var share in shares)
            yield return new ContractSignal { Kind = ContractSignalKind.Damage, Actor = share.Actor,
                Target = ContractEvents.Actor(victim.body), Flags = share.Family | ContractFlags.Enemy,
                Value = measured * share.Stacks / divisor, Source = "Dark" };
    }
    internal static void Prune()
    {
        foreach (var key in necrotic.Keys.Where(k => !k.Item1 || !k.Item2 || !k.Item1.alive).ToArray())
        { necrotic.Remove(key); observed.Remove(key); }
    }
    internal static void Clear() { necrotic.Clear(); observed.Clear(); }
}
