/*
 * Shared vocabulary of Core: the enums and flag sets that name essences, ranks, abilities, mission
 * actions, trials, familiars, contracts and unlock states, an interface through which Core reaches
 * the game's profile unlocks, and a snapshot of the run state. The [Flags] enums give each value
 * its own bit, so several can share one field and be tested with a bitwise AND. The other enums
 * are plain ordinals, several with explicit numbers. ProgressionSnapshot is the only type that
 * holds values: three read-only ones, set once in its constructor.
 */
using System;

namespace Sysavan.Gartatia.Core;

/// <summary>The four essences; one bit each, in the order Dark, Blood, Sin, Doom.</summary>
[Flags] public enum Essence { None = 0, Dark = 1, Blood = 2, Sin = 4, Doom = 8 }

/// <summary>Rank tiers; Unranked is below the first boss threshold.</summary>
public enum Rank { Unranked = -1, Iron = 0, Bronze = 1, Silver = 2, Gold = 3, Diamond = 4, HalfTranscendent = 5, Celestial = 6, AstralNexus = 7 }

/// <summary>The twenty catalog abilities, in catalog order (five per essence, the gift first).</summary>
public enum AbilityId : byte
{
    /// <summary>
    /// The byte values follow declaration order, 0 to 19. An ability's essence is therefore its
    /// value divided by five, and its place within that essence is the remainder. For example,
    /// SinEater is 12: 12 / 5 gives 2, the third essence, Sin, and the remainder 2 makes it the
    /// third Sin ability.
    /// </summary>
    MidnightEyes, CloakOfNight, PathOfShadows, HandOfTheReaper, Shade,
    BloodHarvest, LeechBite, FeastOfBlood, Colin, Haemorrhage,
    Punish, FeastOfAbsolution, SinEater, Hegemony, Castigate,
    InexorableDoom, Punition, BladeOfDoom, Verdict, Gordon
}

public enum AbilityUse { Passive, Active, Dedicated, Familiar }

/// <summary>Melee hits and kills are families 0 and 1; every other action is its own family.</summary>
public enum MissionAction { MeleeHit = 0, Kill = 1, AirMeleeHit, AirKill, AfflictionKill, FlawlessKill, TravelMeters, CombatSeconds, Chest, Shrine, EliteKill, BossKill, Hit, AirHit, Contract }

public enum TrialKind { Waves = 0, Healing = 1, Afflictions = 2, Endurance = 3, Verdict = 4 }

public enum TrialStatus : byte { Locked = 0, Available = 1, Active = 2, Failed = 3, Completed = 4 }

/// <summary>The game's profile unlock storage, as Core sees it.</summary>
public interface IProfileUnlockStore
{
    bool IsReady { get; }
    bool HasUnlock(string id);
    void GrantAndRequestSave(string id);
}

public enum FamiliarCommand : byte { Summon, Manifest, Withdraw, Swarm, WormThatWalks, BloodClone, ApocalypseBeast }

/// <summary>
/// Only Unsummoned has an explicit value and the rest count on from it, so Exhausted is 8. A
/// FamiliarMode field that was never assigned reads as Unsummoned.
/// </summary>
public enum FamiliarMode : byte { Unsummoned = 0, Ritual, Internal, Manifested, Swarm, WormThatWalks, BloodClone, ApocalypseBeast, Exhausted }

public enum FamiliarKind { Shade = 0, Colin = 1, Gordon = 2 }

/// <summary>
/// MantleStage numbers run one above Rank's for the same names, Iron through Diamond; for example,
/// Rank.Gold is 3 and MantleStage.Gold is 4. A plain cast between the two enums therefore does not
/// map name to name.
/// </summary>
public enum MantleStage { Ordinary = 0, Iron = 1, Bronze = 2, Silver = 3, Gold = 4, Diamond = 5, Hegemony = 6 }

public enum UnlockGrantResult { Added, AlreadyOwned }

/// <summary>
/// Blood, Sin and Doom keep the essence order. Shade, Colin and Gordon sit three above their
/// FamiliarKind values; for example, FamiliarKind.Colin is 1 and SelectorGroup.Colin is 4.
/// </summary>
public enum SelectorGroup { Blood = 0, Sin = 1, Doom = 2, Shade = 3, Colin = 4, Gordon = 5 }

[Flags]
public enum ContractFlags : ulong
{
    None = 0,
    /// <summary>
    /// Names that also appear in ContractCapability, such as Shade, Glide or Colin, sit on
    /// different bits there: Shade is bit 3 here and bit 5 there. A mask of one enum cannot be cast
    /// to the other.
    /// </summary>
    Owner = 1UL << 0, Enemy = 1UL << 1, Sword = 1UL << 2, Shade = 1UL << 3, Empowered = 1UL << 4,
    GenuineEnemyDamage = 1UL << 5, Significant = 1UL << 6, Successful = 1UL << 7, Elite = 1UL << 8,
    Airborne = 1UL << 9, SwordOnly = 1UL << 10, Finisher = 1UL << 11, Sprinting = 1UL << 12, Glide = 1UL << 13,
    NoHealing = 1UL << 14, FromContainer = 1UL << 15, RestrictionIntact = 1UL << 16, AllSurvived = 1UL << 17,
    PaidGold = 1UL << 18, Fresh = 1UL << 19, Affliction = 1UL << 20, Player = 1UL << 21, Ally = 1UL << 22,
    Colin = 1UL << 23, Gordon = 1UL << 24, TargetingAlly = 1UL << 25, NearbyAlly = 1UL << 26
}

[Flags]
public enum ContractCapability : ulong
{
    /// <summary>
    /// Movement takes bit 31, which a signed int enum could not hold as a positive value. The ulong
    /// base keeps it positive and leaves bits 32 to 63 free.
    /// </summary>
    None = 0,
    Combat = 1UL << 0, Combo = 1UL << 1, Misses = 1UL << 2, Grapple = 1UL << 3, Teleport = 1UL << 4,
    Shade = 1UL << 5, Glide = 1UL << 6, Navigation = 1UL << 7, Encounters = 1UL << 8, Interactions = 1UL << 9,
    Ping = 1UL << 10, Shrines = 1UL << 11, Health = 1UL << 12, Inventory = 1UL << 13, Gold = 1UL << 14,
    Pickups = 1UL << 15, ItemEffects = 1UL << 16, Drones = 1UL << 17, Equipment = 1UL << 18, Afflictions = 1UL << 19,
    Blood = 1UL << 20, Punition = 1UL << 21, Verdict = 1UL << 22, DoomGrowth = 1UL << 23, ShadeDamage = 1UL << 24,
    Ritual = 1UL << 25, Colin = 1UL << 26, GordonShield = 1UL << 27, Gordon = 1UL << 28, Sacrifice = 1UL << 29,
    AllyDefense = 1UL << 30, Movement = 1UL << 31
}

public enum ContractSignalKind
{
    Kill, SwordHit, FrameTick, Damage, Teleport, Heal, Combo, AttackMiss, Visit, Grapple, Interact, Item, Ping,
    Fragment, ShrineResult, Encounter, Scrap, Printed, Drone, Equipment, Afflictions, FamiliarHit, Ritual, Barrier, HealthOffer
}

/// <summary>What a player knows of their Otherworlder unlock. JustLearned is 0, the value never reported.</summary>
public enum UnlockKnowledge : byte { JustLearned = 0, Locked = 1, RememberedUnlocked = 2 }

public enum RankTrigger { RunTime, CharacterLevel }

public enum MissionRewardKind { Item, Gold, TemporaryItem, ReserveStone, Essence, Awakening }

public enum MeleeSource { Ground, Air }

public enum RitualStep { None, Completed, Cancelled }

public enum Audience { GartatiaOnly = 0, Shared = 1, Generalized = 2 }

public enum ArrivalPhase : byte { Inactive = 0, Sick = 1, Standing = 2, Smoke = 3, Finished = 4 }

public enum ArrivalDecision { Suppress, WaitForProfiles, Eligible }

/// <summary>The run state the mantle's look is resolved from.</summary>
public sealed class ProgressionSnapshot
{
    public Essence ActiveEssences { get; }
    public bool HegemonyActive { get; }
    public Rank Rank { get; }
    /// <summary>
    /// The arguments are not checked: any Essence combination, None included, and any Rank,
    /// Unranked included, is stored as given and cannot change afterwards.
    /// </summary>
    public ProgressionSnapshot(Essence activeEssences, bool hegemonyActive, Rank rank) { ActiveEssences = activeEssences; HegemonyActive = hegemonyActive; Rank = rank; }
}
