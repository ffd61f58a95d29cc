/*
 * Decides which contracts can be offered for a given world snapshot. ContractAvailability is a
 * mutable set of counts, flags and shrine names that the caller fills in. Needs maps each id to
 * the capability mask it requires. Allows combines that mask with the catalog's rank, player and
 * encounter rules and per-contract world counts, and Available runs Allows over every catalog
 * entry. Needs and Allows throw for ids outside 1 to 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sysavan.Gartatia.Core;

/// <summary>Capabilities and world state available for contract selection.</summary>
public sealed class ContractAvailability
{
    /// <summary>
    /// Bit set of ContractCapability flags. Has requires every flag in a mask to be present, not
    /// just one of them.
    /// </summary>
    public ContractCapability Capabilities;
    public Rank Rank=Rank.Unranked;
    public int EnemyCount,EliteCount,PlayerCount=1,DroneCount,ChestCount,BarrelCount,ContainerCategories,InteractableCategories;
    public int DurableEnemies,AvailableAfflictions,DamageEssences,ActiveSkills,AlliedSources;
    public float SecondsAvailable=180;
    public bool SafeStage,Grounded,HasEquipment,HasScrappableItem,HasPrinter,HasMultishopEffect;
    public bool HasCleansingPool,HasVoidCradle,TeleporterIdle,ActiveEncounter;
    /// <summary>
    /// Shrine kinds on the stage, matched by exact string against Chance, Combat, Woods, Mountain
    /// and Blood. As a set, a repeated kind counts once toward contract 46's two-kind minimum.
    /// </summary>
    public readonly HashSet<string> Shrines=new();

    /// <summary>
    /// Example: with only Combat set, Has(Combat|Combo) is false because the masked value lacks
    /// Combo. A zero mask always passes.
    /// </summary>
    public bool Has(ContractCapability c)=>(Capabilities&c)==c;
}

public static class ContractEligibility
{
    /// <summary>
    /// Switch arms are tried top to bottom and the first match wins, so 84 takes its own arm before
    /// the range arm for 81–90 is reached. Ids not named anywhere, such as 1, 11 or 91–95, fall to
    /// Combat plus Movement.
    /// </summary>
    public static ContractCapability Needs(int id)
    {
        if(id<1||id>100){throw new ArgumentOutOfRangeException(nameof(id));}
        return id switch
        {
            2 or 7 => ContractCapability.Combat|ContractCapability.Combo,
            8 => ContractCapability.Combat|ContractCapability.Misses,
            16 => ContractCapability.Grapple,
            18 or 71 => ContractCapability.Combat|ContractCapability.Teleport|ContractCapability.Shade,
            20 => ContractCapability.Combat|ContractCapability.Glide,
            15 or 31 or 32 or 34 or 37 or 38 or 39 => ContractCapability.Navigation|ContractCapability.Encounters,
            35 => ContractCapability.Interactions,
            36 => ContractCapability.Ping,
            40 => ContractCapability.Navigation,
            41 or 42 or 43 or 44 or 45 or 46 or 48 => ContractCapability.Shrines,
            30 => ContractCapability.Combat|ContractCapability.Shrines|ContractCapability.Health,
            47 => ContractCapability.Combat|ContractCapability.Interactions,
            49 => ContractCapability.Interactions|ContractCapability.Inventory,
            50 => ContractCapability.Shrines|ContractCapability.Encounters,
            51 or 52 => ContractCapability.Interactions|ContractCapability.Gold,
            53 or 60 => ContractCapability.Interactions|ContractCapability.Inventory,
            33 or 54 or 57 => ContractCapability.Pickups,
            58 => ContractCapability.Pickups|ContractCapability.ItemEffects,
            55 => ContractCapability.Combat|ContractCapability.Drones,
            56 => ContractCapability.Equipment,
            59 => ContractCapability.Pickups|ContractCapability.ItemEffects,
            61 or 62 or 63 or 66 or 70 => ContractCapability.Combat|ContractCapability.Afflictions,
            64 or 65 => ContractCapability.Blood,
            67 => ContractCapability.Combat|ContractCapability.Punition,
            68 => ContractCapability.Afflictions|ContractCapability.Verdict,
            69 => ContractCapability.Afflictions|ContractCapability.DoomGrowth,
            72 => ContractCapability.Combat|ContractCapability.ShadeDamage,
            73 => ContractCapability.Navigation|ContractCapability.Shade|ContractCapability.Encounters,
            74 => ContractCapability.Combat|ContractCapability.Grapple,
            75 => ContractCapability.Combat|ContractCapability.Shade,
            76 => ContractCapability.Combat|ContractCapability.Ritual,
            77 => ContractCapability.Combat|ContractCapability.Colin,
            78 => ContractCapability.GordonShield,
            79 => ContractCapability.Combat|ContractCapability.ShadeDamage|ContractCapability.Gordon,
            80 => ContractCapability.Combat|ContractCapability.ShadeDamage|ContractCapability.Colin|ContractCapability.Gordon,
            84 or 97 => ContractCapability.Combat|ContractCapability.Navigation|ContractCapability.Encounters|ContractCapability.Sacrifice,
            96 => ContractCapability.AllyDefense,
            98 => ContractCapability.Encounters|ContractCapability.Drones,
            >=81 and <=90 or 99 or 100 => ContractCapability.Combat|ContractCapability.Navigation|ContractCapability.Encounters,
            >=21 and <=29 => ContractCapability.Combat|ContractCapability.Health,
            _ => ContractCapability.Combat|ContractCapability.Movement
        };
    }

    /// <summary>
    /// Returns false at the first failed rule. The rules are: a safe stage, the full capability
    /// mask, the rank floor, at least 60 seconds left, a second player for ids 91 and up, and no
    /// running encounter for encounter contracts. The per-id world checks below follow. Rank is
    /// compared by its enum's underlying values.
    /// </summary>
    public static bool Allows(int id,ContractAvailability world)
    {
        var d=ContractCatalog.Get(id);
        if(!world.SafeStage||!world.Has(Needs(id))||world.Rank<d.MinimumRank||
            world.SecondsAvailable<60||d.MultiplayerOnly&&world.PlayerCount<2||d.Encounter&&world.ActiveEncounter)
        {return false;}
        if(id is 5 or 24 or 27 or 67 or 68 or 79 or 91)
        {
            // Explicitly elite-only contracts.
            if(world.EliteCount==0){return false;}
        }
        // Enemy floors are 4 for id 1, 5 for id 4 and 8 for id 25.
        if(id is 1 or 4 or 25){if(world.EnemyCount<(id==4?5:id==1?4:8)){return false;}}
        if(id is 32 or 52 or 57 && world.ChestCount<1 || id==33&&world.ContainerCategories<3 ||
            id==35&&world.BarrelCount<4 || id==36&&world.InteractableCategories<3){return false;}
        if(id==40&&!world.TeleporterIdle || id==47&&!world.HasVoidCradle || id==49&&!world.HasCleansingPool){return false;}
        if((id==41||id==42)&&!world.Shrines.Contains("Chance")){return false;}
        if((id==43||id==48||id==50)&&!world.Shrines.Contains("Combat") || id==44&&!world.Shrines.Contains("Woods") ||
            id==45&&!world.Shrines.Contains("Mountain") || id==30&&!world.Shrines.Contains("Blood")){return false;}
        // Contract 45 also needs an idle teleporter, on top of its Mountain shrine check above.
        if(id==46&&world.Shrines.Count<2 || id==45&&!world.TeleporterIdle){return false;}
        if((id==53||id==60)&&(!world.HasPrinter||!world.HasScrappableItem) || id==56&&!world.HasEquipment || id==59&&!world.HasMultishopEffect){return false;}
        if((id==55||id==98)&&world.DroneCount<1 || id==99&&world.AlliedSources<3){return false;}
        if(id is 10 or 66 or 69 && world.DurableEnemies<1 || id==62&&world.EnemyCount<4 ||
            id==66&&world.AvailableAfflictions<3 || id==70&&world.DamageEssences<3){return false;}
        if(id is 50 or 87 && world.ActiveSkills<1){return false;}
        return true;
    }

    /// <summary>
    /// Filters the catalog in id order, so the returned ids are ascending; an empty array means no
    /// contract qualifies.
    /// </summary>
    public static int[] Available(ContractAvailability world)=>
        ContractCatalog.All.Where(d=>Allows(d.Id,world)).Select(d=>d.Id).ToArray();
}
