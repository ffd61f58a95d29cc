namespace Sysavan.Gartatia.Core;
using System;

public static partial class SelectorCatalog {
    /// <summary>
    /// Colin's row follows the Blood rank with the gates of FamiliarBond.Command: one more command at
    /// Bronze, Silver and Gold; no rank, or one below Bronze, gives the first row. Shade and Gordon
    /// share the manifest menu at every rank.
    /// </summary>
    private static FamiliarCommand[] Menu(SelectorGroup group, Rank? bloodRank) => group switch {
        SelectorGroup.Colin => ColinCommands[Math.Clamp((int)(bloodRank ?? Rank.Unranked), 0, ColinCommands.Length - 1)],
        SelectorGroup.Shade or SelectorGroup.Gordon => manifest,
        _ => throw new ArgumentOutOfRangeException(nameof(group)) };
}
