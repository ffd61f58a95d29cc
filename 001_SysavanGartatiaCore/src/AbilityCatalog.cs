/*
 * Holds a fixed table of twenty ability definitions, five each for the Dark, Blood, Sin and Doom
 * essences, and turns ability ids into table entries and bit flags. Get reads All at the id's byte
 * value, so Bit, Mask and Gift rely on each entry sitting at the index equal to its id. Mask ORs
 * together the bits of one essence's entries. Gift returns the entry of that essence whose Stone
 * is empty.
 */
namespace Sysavan.Gartatia.Core;
using System.Collections.Generic;

public sealed class AbilityDefinition {
    public AbilityId Id { get; }
    public Essence Essence { get; }
    public string Name { get; }
    public string Stone { get; }
    public AbilityUse Use { get; }
    /// <summary>
    /// An empty Stone marks the ability an essence starts with, and the table gives each essence
    /// exactly one such entry.
    /// </summary>
    public bool InitialGift => Stone.Length == 0;
    /// <summary>
    /// Internal, so code outside this assembly can read definitions but cannot create them.
    /// </summary>
    internal AbilityDefinition(AbilityId id, Essence essence, string name, string stone, AbilityUse use) { Id = id; Essence = essence; Name = name; Stone = stone; Use = use; }
}

public static class AbilityCatalog {
    public static IReadOnlyList<AbilityDefinition> All { get; } = System.Array.AsReadOnly(new[] {
        new AbilityDefinition(AbilityId.MidnightEyes, Essence.Dark, "Midnight Eyes", "", AbilityUse.Passive),
        new AbilityDefinition(AbilityId.CloakOfNight, Essence.Dark, "Cloak of Night", "Stars", AbilityUse.Dedicated),
        new AbilityDefinition(AbilityId.PathOfShadows, Essence.Dark, "Path of Shadows", "Adventure", AbilityUse.Dedicated),
        new AbilityDefinition(AbilityId.HandOfTheReaper, Essence.Dark, "Hand of the Reaper", "Reaper", AbilityUse.Dedicated),
        new AbilityDefinition(AbilityId.Shade, Essence.Dark, "Shadow of the Reaper", "Reaper", AbilityUse.Familiar),
        new AbilityDefinition(AbilityId.BloodHarvest, Essence.Blood, "Blood Harvest", "", AbilityUse.Active),
        new AbilityDefinition(AbilityId.LeechBite, Essence.Blood, "Leech Bite", "Feast", AbilityUse.Passive),
        new AbilityDefinition(AbilityId.FeastOfBlood, Essence.Blood, "Feast of Blood", "Feast", AbilityUse.Active),
        new AbilityDefinition(AbilityId.Colin, Essence.Blood, "Sanguine Horror", "Apocalypse", AbilityUse.Familiar),
        new AbilityDefinition(AbilityId.Haemorrhage, Essence.Blood, "Haemorrhage", "Magus", AbilityUse.Active),
        new AbilityDefinition(AbilityId.Punish, Essence.Sin, "Punish", "", AbilityUse.Passive),
        new AbilityDefinition(AbilityId.FeastOfAbsolution, Essence.Sin, "Feast of Absolution", "Feast", AbilityUse.Active),
        new AbilityDefinition(AbilityId.SinEater, Essence.Sin, "Sin Eater", "Feast", AbilityUse.Passive),
        new AbilityDefinition(AbilityId.Hegemony, Essence.Sin, "Hegemony", "Omens", AbilityUse.Passive),
        new AbilityDefinition(AbilityId.Castigate, Essence.Sin, "Castigate", "Magus", AbilityUse.Active),
        new AbilityDefinition(AbilityId.InexorableDoom, Essence.Doom, "Inexorable Doom", "", AbilityUse.Passive),
        new AbilityDefinition(AbilityId.Punition, Essence.Doom, "Punition", "Wrath", AbilityUse.Active),
        new AbilityDefinition(AbilityId.BladeOfDoom, Essence.Doom, "Blade of Doom", "Absolution", AbilityUse.Passive),
        new AbilityDefinition(AbilityId.Verdict, Essence.Doom, "Verdict", "Judgement", AbilityUse.Active),
        new AbilityDefinition(AbilityId.Gordon, Essence.Doom, "Avatar of Doom", "Avatar", AbilityUse.Familiar)
    });

    /// <summary>
    /// Covers the twenty table slots: (1 &lt;&lt; 20) - 1 = 1048575, which sets the low twenty
    /// bits.
    /// </summary>
    public const uint AllMask = (1u << 20) - 1u;

    /// <summary>
    /// The id's byte value is used directly as the index, so an id of 20 or more throws instead of
    /// reading past the end of the table.
    /// </summary>
    public static AbilityDefinition Get(AbilityId id) => (byte)id < All.Count ? All[(byte)id] : throw new System.ArgumentOutOfRangeException(nameof(id));
    /// <summary>
    /// Calls Get only for its range check, so an unknown id throws instead of producing a bit
    /// outside AllMask.
    /// </summary>
    public static uint Bit(AbilityId id) { Get(id); return 1u << (byte)id; }
    /// <summary>
    /// With the table order matching the ids, Dark fills indexes 0 to 4, so Mask(Dark) is 0b11111 =
    /// 31.
    /// </summary>
    public static uint Mask(Essence essence) { ProgressionRules.RequireSingleEssence(essence); uint bits = 0; foreach (var a in All) if (a.Essence == essence) bits |= Bit(a.Id); return bits; }
    public static AbilityId Gift(Essence essence) { ProgressionRules.RequireSingleEssence(essence); foreach (var a in All) if (a.Essence == essence && a.InitialGift) return a.Id; throw new System.ArgumentOutOfRangeException(nameof(essence)); }
}
