namespace Sysavan.Gartatia.Integration;

using System.Linq;
using RoR2;
using Sysavan.Gartatia.Core;
using TMPro;
using UnityEngine;

/// <summary>
/// A familiar's summoning chant: the token text holds one line per row, the verses first and the
/// closing line last. The verses share the 20 s ritual evenly; the closing line follows a completed
/// ritual (its elapsed time at the full 20 s) for 3 s, then nothing is shown until the next ritual.
/// </summary>
internal sealed class SummonChant
{
    const float RitualSeconds = 20f, ClosingSeconds = 3f;
    readonly string[] verses;
    readonly string closing;
    bool chanting;
    float closedAt = -1f;

    SummonChant(string[] lines) { verses = lines.Take(lines.Length - 1).ToArray(); closing = lines[lines.Length - 1]; }

    /// <summary>Null unless the text holds at least one verse and the closing line.</summary>
    internal static SummonChant FromText(string text)
    {
        string[] lines = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        return lines.Length < 2 ? null : new SummonChant(lines);
    }

    internal string Read(FamiliarMode mode, float elapsed, float time)
    {
        if (mode == FamiliarMode.Ritual)
        {
            chanting = true; closedAt = -1f;
            return verses[Mathf.Clamp((int)(elapsed / RitualSeconds * verses.Length), 0, verses.Length - 1)];
        }
        if (!chanting) return "";
        if (closedAt < 0f && elapsed < RitualSeconds) { Clear(); return ""; }
        if (closedAt < 0f) closedAt = time;
        if (time - closedAt < ClosingSeconds) return closing;
        Clear();
        return "";
    }

    internal void Clear() { chanting = false; closedAt = -1f; }
}

/// <summary>
/// Shows another player's ritual chant over the head of that player's Gartatia, from the packet
/// whose CasterBody is this body. The local player reads its own chant on the HUD instead.
/// </summary>
public sealed class WorldSummonChant : MonoBehaviour
{
    internal Transform head;
    readonly SummonChant[] chants = new SummonChant[3];
    readonly TextMeshPro[] labels = new TextMeshPro[3];
    CharacterBody body;

    void Awake() => body = GetComponent<CharacterBody>();

    void LateUpdate()
    {
        var runtime = GartatiaProgressionRuntime.Instance;
        uint id = body ? body.netId.Value : 0;
        ProgressionPacket packet = runtime && !body.hasEffectiveAuthority ? runtime.Views.Values.FirstOrDefault(p => p.HasFreshChant(id, Time.unscaledTime)) : null;
        Vector3 top = (head ? head.position : transform.position) + Vector3.up * 0.6f;
        Show(0, packet, FamiliarKind.Shade, packet?.ShadeMode ?? FamiliarMode.Unsummoned, packet?.ShadeElapsed ?? 0f, ref top);
        Show(1, packet, FamiliarKind.Colin, packet?.ColinMode ?? FamiliarMode.Unsummoned, packet?.ColinElapsed ?? 0f, ref top);
        Show(2, packet, FamiliarKind.Gordon, packet?.GordonMode ?? FamiliarMode.Unsummoned, packet?.GordonElapsed ?? 0f, ref top);
    }

    void Show(int index, ProgressionPacket packet, FamiliarKind kind, FamiliarMode mode, float elapsed, ref Vector3 top)
    {
        if (packet == null) chants[index]?.Clear();
        else if (chants[index] == null && mode == FamiliarMode.Ritual)
            chants[index] = SummonChant.FromText(Language.GetString("SYSAVAN_GARTATIA_CHANT_" + kind.ToString().ToUpperInvariant()));
        string line = packet == null || chants[index] == null ? "" : chants[index].Read(mode, elapsed, Time.time);
        TextMeshPro label = labels[index];
        if (line.Length == 0) { if (label) label.gameObject.SetActive(false); return; }
        if (!label)
        {
            var host = new GameObject("Chant " + kind);
            host.transform.SetParent(transform, false);
            label = labels[index] = host.AddComponent<TextMeshPro>();
            label.alignment = TextAlignmentOptions.Center; label.fontSize = 3f; label.richText = false;
            SummonChantInk.Apply(label, kind);
        }
        label.gameObject.SetActive(true);
        label.text = line;
        label.transform.position = top;
        if (Camera.main) label.transform.rotation = Camera.main.transform.rotation;
        top += Vector3.up * 0.5f;
    }
}
