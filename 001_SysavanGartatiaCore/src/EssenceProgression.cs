/*
 * Tracks a run's owned essences, awakened abilities and boss kills, and turns them into ranks and
 * player-facing text. EssenceProgression holds the mutable state, and every accepted change raises
 * Revision. Snapshot copies that state into an immutable EssenceSnapshot, which validates it.
 * EssenceReplica accepts only snapshots from its run that move forward, so revisions increase and
 * kills, owned bits and awakened bits never shrink. BossRanks turns the kill count into a rank
 * ceiling, and both Notifications and InterfaceDescriptions read snapshots to build UI strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sysavan.Gartatia.Core;

public static class BossRanks
{
    /// <summary>
    /// Kill counts in ascending order. Index i is rank value i, so 6 kills reach rank value 0 and
    /// 708 reach the last rank.
    /// </summary>
    private static readonly int[] thresholds={6,16,30,58,108,208,408,708};
    public static Rank At(int bosses)
    {
        if(bosses<0)throw new ArgumentOutOfRangeException(nameof(bosses));
        // Climbs while the next threshold is met. With 20 kills, 6 and 16 are passed but 30 is
        // not, which gives rank value 1. Fewer than 6 kills stay at -1.
        int rank=-1;while(rank+1<thresholds.Length&&bosses>=thresholds[rank+1])rank++;
        return (Rank)rank;
    }
    /// <summary>
    /// Returns the first threshold above the count, or 0 once 708 is reached. Previous returns 0
    /// below 6 because LastOrDefault finds no match.
    /// </summary>
    public static int Next(int bosses){foreach(int t in thresholds)if(bosses<t)return t;return 0;}
    public static int Previous(int bosses)=>thresholds.LastOrDefault(n=>n<=bosses);
    public static string Name(Rank rank)
    {
        ProgressionRules.Validate(rank);
        return rank switch
        {
            Rank.AstralNexus=>"Astral Nexus",
            Rank.HalfTranscendent=>"Half-Transcendent",
            _=>rank.ToString()
        };
    }
}

public sealed class EssenceSnapshot
{
    public const byte Protocol=1;
    public Guid RunId{get;} public ulong Revision{get;} public int BossKills{get;}
    public Essence Owned{get;} public uint Awakened{get;}
    /// <summary>
    /// The kill count alone sets the ceiling that every essence tier is limited by.
    /// </summary>
    public Rank Ceiling=>BossRanks.At(BossKills);
    public EssenceSnapshot(Guid runId,ulong revision,int bosses,Essence owned,uint awakened)
    {
        // Revision 0 is refused, which is why EssenceProgression starts its revision at 1.
        if(runId==Guid.Empty||revision==0)throw new ArgumentException("Missing run/revision.");
        if(bosses<0||(awakened&~AbilityCatalog.AllMask)!=0)throw new ArgumentOutOfRangeException(nameof(bosses));
        ProgressionRules.Validate(owned);
        // Every owned essence must have its initial-gift ability awakened. Both the
        // EssenceProgression constructor and Acquire set that bit.
        foreach(var d in AbilityCatalog.All)if(d.InitialGift&&(owned&d.Essence)!=0&&(awakened&AbilityCatalog.Bit(d.Id))==0)throw new ArgumentException("Owned essence lacks its initial gift.");
        RunId=runId;Revision=revision;BossKills=bosses;Owned=owned;Awakened=awakened;
    }
    public bool Owns(Essence essence){ProgressionRules.RequireSingleEssence(essence);return (Owned&essence)!=0;}
    /// <summary>
    /// Needs the essence to be owned as well as the ability bit to be set. A set bit on an unowned
    /// essence shows as Banked in StoneState.
    /// </summary>
    public bool Has(AbilityId id)=>Owns(AbilityCatalog.Get(id).Essence)&&(Awakened&AbilityCatalog.Bit(id))!=0;
    public int Count(Essence essence)
    {uint mask=Awakened&AbilityCatalog.Mask(essence);int n=0;while(mask!=0){mask&=mask-1;n++;}return n;}
    /// <summary>
    /// An unowned essence has no tier. An owned one is held at Iron, or at the ceiling if that is
    /// lower, until all five abilities are awakened; after that it reaches the full ceiling. With
    /// four awakened and a Gold ceiling, the tier is Iron.
    /// </summary>
    public Rank? Tier(Essence essence)=>Owns(essence)
        ? (Rank)(Count(essence)==5?(int)Ceiling:Math.Min((int)Ceiling,(int)Rank.Iron))
        : null;
    public Rank? CompleteRank
    {get{Rank r=Ceiling;foreach(var e in EssenceProgression.Essences){
            // Returns null unless every essence in Essences is owned with all five abilities. In
            // that case each tier equals the ceiling, so the minimum is the ceiling.
            if(!Owns(e)||Count(e)!=5)return null;r=(Rank)Math.Min((int)r,(int)Tier(e)!);}
        return r;}}
}

public sealed class EssenceProgression
{
    public Guid RunId{get;}
    /// <summary>
    /// Starts at 1 so that the first snapshot passes the nonzero-revision check.
    /// </summary>
    public ulong Revision{get;private set;}=1;
    public int BossKills{get;private set;}
    public Essence Owned{get;private set;}
    public uint Awakened{get;private set;}
    public bool RankingAvailable{get;private set;}
    /// <summary>
    /// Ranking access can be toggled freely only before the first credited boss, and this toggle
    /// does not change the revision.
    /// </summary>
    public void SetRankingAccess(bool enabled){if(BossKills==0)RankingAvailable=enabled;}
    /// <summary>
    /// Unlocking counts as a change and raises the revision so replicas accept the next snapshot.
    /// </summary>
    public void UnlockRanking(){if(!RankingAvailable){Advance();RankingAvailable=true;}}
    /// <summary>
    /// Holds the death IDs already credited, so one boss death is never counted twice.
    /// </summary>
    private readonly HashSet<ulong>creditedDeaths=new();
    public EssenceProgression(Guid runId,ProfileProgress profile,Essence selected)
    {
        if(runId==Guid.Empty)throw new ArgumentException("Run ID required.");
        if(profile==null)throw new ArgumentNullException(nameof(profile));
        profile.ValidateStartingSelection(selected);
        RunId=runId;Owned=selected;
        // Ranking starts open only if the profile has earned Doom.
        RankingAvailable=(profile.EarnedEssences&Essence.Doom)!=0;
        // Awakens the initial gift of each selected essence so that Snapshot passes its gift
        // check.
        foreach(var e in Essences)if((selected&e)!=0)Awakened|=AbilityCatalog.Bit(AbilityCatalog.Gift(e));
    }
    public EssenceSnapshot Snapshot()=>new EssenceSnapshot(RunId,Revision,BossKills,Owned,Awakened);
    public bool CreditBoss(ulong deathId)
    {
        if(deathId==0)throw new ArgumentOutOfRangeException(nameof(deathId));
        // Returns false while ranking is off, once kills reach 708 (the last threshold), or for an
        // ID already credited. In that last case nothing changes.
        if(!RankingAvailable||BossKills>=708||creditedDeaths.Contains(deathId))return false;
        if(BossKills==int.MaxValue||Revision==ulong.MaxValue)throw new InvalidOperationException("Counter exhausted.");
        // The ID is recorded only when the credit succeeds, so a refused call can be repeated
        // later.
        creditedDeaths.Add(deathId);BossKills++;Revision++;return true;
    }
    /// <summary>
    /// Advance runs before any field changes, so an exhausted revision throws with the state
    /// untouched.
    /// </summary>
    public bool Acquire(Essence essence){ProgressionRules.RequireSingleEssence(essence);if((Owned&essence)!=0)return false;
        Advance();Owned|=essence;Awakened|=AbilityCatalog.Bit(AbilityCatalog.Gift(essence));return true;}
    public bool Awaken(AbilityId ability)
    {if(AbilityCatalog.Get(ability).InitialGift)throw new InvalidOperationException("Initial gifts require essence acquisition.");
        uint bit=AbilityCatalog.Bit(ability);if((Awakened&bit)!=0)return false;Advance();Awakened|=bit;return true;}
    private void Advance(){if(Revision==ulong.MaxValue)throw new InvalidOperationException("Revision exhausted.");Revision++;}

    public static IReadOnlyList<string>Notifications(EssenceSnapshot before,EssenceSnapshot after)
    {var lines=new List<string>(); if(before.RunId!=after.RunId||after.Revision<=before.Revision)return lines;
        foreach(var e in Essences){
            if(!before.Owns(e)&&after.Owns(e))lines.Add(e+" essence unlocked");
            if(after.Owns(e)&&after.Count(e)==5&&(!before.Owns(e)||before.Count(e)<5))lines.Add(e+": All abilities complete");
            // An essence that was unowned before counts as Unranked, so gaining an essence with a
            // tier also announces that rank.
            if(after.Owns(e)&&after.Tier(e)>(before.Tier(e)??Rank.Unranked))
                lines.Add(e+": "+BossRanks.Name(after.Tier(e)!.Value));}return lines;}
    public static IReadOnlyList<Essence>Essences{get;}=Array.AsReadOnly(new[]{Essence.Dark,Essence.Blood,Essence.Sin,Essence.Doom});
}

public sealed class EssenceReplica
{
    public Guid RunId{get;}
    public EssenceSnapshot? Current{get;private set;}
    public EssenceReplica(Guid runId){if(runId==Guid.Empty)throw new ArgumentException("Run ID required.");RunId=runId;}
    public bool Apply(EssenceSnapshot next,bool trustedServer,byte protocol)
    {if (next==null)throw new ArgumentNullException(nameof(next));
        // Refuses snapshots from an untrusted source, from another protocol or from another run.
        if(!trustedServer||protocol!=EssenceSnapshot.Protocol||next.RunId!=RunId)return false;
        // A replacement must be strictly newer, must not lower the kill count, and must keep every
        // owned and awakened bit of the current snapshot. The first snapshot needs only the checks
        // above.
        if(Current is {}c&&(next.Revision<=c.Revision||next.BossKills<c.BossKills||(next.Owned&c.Owned)!=c.Owned||(next.Awakened&c.Awakened)!=c.Awakened))return false;
        Current=next;return true;
    }
}

public static class InterfaceDescriptions
{
    public static string StoneState(EssenceSnapshot state,AbilityDefinition ability)
    {
        // Awakened means the bit is set and the essence is owned. Missing means the bit is clear.
        // Banked means the bit is set but the essence is not owned.
        if(state.Has(ability.Id))return "Awakened";
        if((state.Awakened&AbilityCatalog.Bit(ability.Id))==0)return "Missing";
        return "Banked";
    }
    public static string Advancement(EssenceSnapshot state,Essence essence)
    {
        var tier=state.Tier(essence);
        // A null tier means the essence is not owned.
        if(tier is null)return "Complete the preceding milestones, then activate this Essence milestone from the Milestones tab.";
        if(tier==Rank.AstralNexus)return "Highest rank reached.";
        var next=(Rank)((int)tier.Value+1);
        // The boss line appears only when kills cap the next rank. With 25 kills, Next returns 30,
        // so the text asks for 5 more bosses.
        string boss="";if(state.Ceiling<next){int n=BossRanks.Next(state.BossKills)-state.BossKills;
            boss=n==1?"Defeat 1 more boss.":$"Defeat {n} more bosses.";}
        int missing=5-state.Count(essence);
        // Ranks up to Iron do not need all five abilities, so the ability line appears only for
        // ranks past Iron.
        if(next>Rank.Iron&&missing>0)boss+=(boss.Length>0?"\n":"")+
            $"Awaken {missing} more {essence} "+(missing==1?"ability.":"abilities.");
        return $"To reach {BossRanks.Name(next)}\n{boss}";
    }
    public static string Effect(EssenceSnapshot state,AbilityId id)
    {
        // An unowned essence falls back to Unranked, and step is that rank value plus one, which
        // scales the distances in the texts.
        var rank=state.Tier(AbilityCatalog.Get(id).Essence)??Rank.Unranked;int step=(int)rank+1;
        // The success results are ignored, so the out values may be defaults. Each later use is
        // guarded by sin.Enabled or state.Has(id).
        SinRules.TryAbility(state,id,out var sin);
        DoomRules.TryAbility(state,id,out var doomPower);
        return id switch
        {
            AbilityId.MidnightEyes=>$"Highlights nearby interactables within {15+5*Math.Min(5,step)} m.",
            AbilityId.CloakOfNight=>"Hold Jump while descending to glide. Release to resume falling. At Gold, hold Jump in the air and aim to climb, hover or descend.",
            AbilityId.PathOfShadows=>"Aim at one of Shade’s living bodies within 60 m and use Utility to teleport to it.",
            AbilityId.HandOfTheReaper=>
                "Tap Secondary to grapple toward the aimed point. Hold to gather nearby enemies there. Jump cancels travel. From Iron Dark, each rank adds a cloak hand that delivers an extra melee strike, up to five.",
            AbilityId.Shade=>"Summon Shade to manifest bodies that draw enemy attention and serve as teleport targets. Withdraw a living Shade to recover bodies.",
            AbilityId.BloodHarvest=>$"Harvest fresh corpses within {20+5*step} m. Each corpse restores up to 10% of maximum health.",
            AbilityId.LeechBite=>"Hits apply Leech Toxin for 12 seconds. The toxin reapplies bleed every 3 seconds.",
            AbilityId.FeastOfBlood=>$"Strike bleeding enemies within {20+5*step} m. Each enemy struck restores up to 5% of maximum health.",
            AbilityId.Colin=>$"At {BossRanks.Name(rank)} Blood, the 20-second ritual summons Colin with {FamiliarBond.ColinCapacity(rank)} mites. A new ritual adds five to the full swarm for each Blood rank gained. Internal form regenerates health. Surviving mites can replace losses by feeding. At Bronze, The Worm That Walks draws enemy fire from Gartatia. At Silver, Blood Clone uses Gartatia’s sword and melee passives. At Gold, Apocalypse Beast breaches as a blood-red worm. Losing the whole swarm requires a new ritual.",
            AbilityId.Haemorrhage=>$"Strike the aimed enemy within 60 m for {200+40*step}% base damage and apply bleed.",
            AbilityId.Punish=>"Automatically applies Sin and Necrotic through eligible hits. Sin stacks strengthen Necrotic damage.",
            AbilityId.FeastOfAbsolution=>"Cleanse eligible conditions from allies. Higher ranks unlock affliction conversion and area effects."+(sin.Enabled&&sin.FeastArea?$" Current area radius: {sin.FeastRadius} m.":""),
            AbilityId.SinEater=>"Passively resists eligible afflictions. From Silver, excess essence recovery can grant barrier.",
            AbilityId.Hegemony=>"An aura bolsters nearby allies and weakens enemy armor."+(sin.Enabled?$" Base radius: {sin.AuraRadius} m.":""),
            AbilityId.Castigate=>"Mark an aimed enemy and increase the affliction damage it takes."+(sin.Enabled?$" The mark lasts {sin.CastigateDuration} seconds.":""),
            AbilityId.InexorableDoom=>"Gradually increases eligible afflictions already on an enemy."+(state.Has(id)?$" Growth interval: {doomPower.GrowthInterval} seconds.":""),
            AbilityId.Punition=>"Strike an aimed enemy. Damage scales with its conditions."+(state.Has(id)?$" Cooldown: {doomPower.PunitionCooldown} seconds.":""),
            AbilityId.BladeOfDoom=>"Melee applies Vulnerable. Bronze adds three Ruination effects. Silver adds Price in Blood.",
            AbilityId.Verdict=>"Call down a rainbow beam. Damage rises against wounded enemies. Each enemy killed by Verdict drops an item. Cooldown: 120 seconds.",
            AbilityId.Gordon=>"Gordon’s orbs fire rays and protect Gartatia. Internal form doubles aura radius and retains half his orbs."+(state.Has(id)?$" Manifested orbs: {doomPower.Orbs}.":""),
            _=>throw new ArgumentOutOfRangeException(nameof(id))
        };
    }
}
