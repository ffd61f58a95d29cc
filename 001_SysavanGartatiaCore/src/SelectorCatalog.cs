/*
 * Lists the abilities in each selector group and the familiar commands offered, and gives their
 * display labels. Abilities and Commands return copies, so a caller that changes a result leaves
 * the shared arrays intact. CommandCount and CommandAt read the array that Menu returns directly.
 */
namespace Sysavan.Gartatia.Core;
using System;

public static partial class SelectorCatalog {
    public static readonly AbilityId[] Blood = { AbilityId.BloodHarvest, AbilityId.Haemorrhage, AbilityId.FeastOfBlood };
    public static readonly AbilityId[] Sin = { AbilityId.Castigate, AbilityId.FeastOfAbsolution };
    public static readonly AbilityId[] Doom = { AbilityId.Punition, AbilityId.Verdict };
    /// <summary>
    /// Any group other than Blood, Sin or Doom throws.
    /// </summary>
    public static AbilityId[] Abilities(SelectorGroup group) => group switch { SelectorGroup.Blood => (AbilityId[])Blood.Clone(), SelectorGroup.Sin => (AbilityId[])Sin.Clone(), SelectorGroup.Doom => (AbilityId[])Doom.Clone(), _ => throw new ArgumentOutOfRangeException(nameof(group)) };
    /// <summary>
    /// Each row adds one command to the row before it, growing from three entries to six.
    /// </summary>
    private static readonly FamiliarCommand[][] ColinCommands = {
        new[] { FamiliarCommand.Summon, FamiliarCommand.Withdraw, FamiliarCommand.Swarm },
        new[] { FamiliarCommand.Summon, FamiliarCommand.Withdraw, FamiliarCommand.Swarm, FamiliarCommand.WormThatWalks },
        new[] { FamiliarCommand.Summon, FamiliarCommand.Withdraw, FamiliarCommand.Swarm, FamiliarCommand.WormThatWalks, FamiliarCommand.BloodClone },
        new[] { FamiliarCommand.Summon, FamiliarCommand.Withdraw, FamiliarCommand.Swarm, FamiliarCommand.WormThatWalks, FamiliarCommand.BloodClone, FamiliarCommand.ApocalypseBeast }
    };
    /// <summary>
    /// Only the three multi-word commands get custom text; every other command shows its enum name.
    /// </summary>
    public static string Label(FamiliarCommand command) => command switch { FamiliarCommand.WormThatWalks => "The Worm That Walks", FamiliarCommand.BloodClone => "Blood Clone", FamiliarCommand.ApocalypseBeast => "Apocalypse Beast", _ => command.ToString() };
    public static FamiliarCommand[] Commands(SelectorGroup group, Rank? bloodRank) => (FamiliarCommand[])Menu(group, bloodRank).Clone();
    public static int CommandCount(SelectorGroup group, Rank? rank) => Menu(group, rank).Length;
    /// <summary>
    /// An index outside the menu throws IndexOutOfRangeException from the array access.
    /// </summary>
    public static FamiliarCommand CommandAt(SelectorGroup group, Rank? rank, int index) => Menu(group, rank)[index];
    private static readonly FamiliarCommand[] manifest = { FamiliarCommand.Summon, FamiliarCommand.Manifest, FamiliarCommand.Withdraw };
}
