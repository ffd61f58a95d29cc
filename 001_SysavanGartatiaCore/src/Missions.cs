/*
 * Holds the rules for contracts, essence trials, party invitations and mission rewards.
 * EssenceOrder parses the four-tier essence order that MilestoneRun walks to lock, open and
 * complete trials. A completed trial adds its tier to the run's flags and has EssenceProgression
 * acquire it. PartyRoster pairs users with leaders through invitation and membership maps.
 * MissionReward binds an ordinary reward to an item, which Mission then labels.
 */
namespace Sysavan.Gartatia.Core;
using System;
using System.Linq;
using System.Collections.Generic;

public static class ContractAudience
{
    static readonly HashSet<int> shared = new HashSet<int>
    { 8,12,17,19,21,22,23,24,25,27,28,29,30,33,35,36,40,41,42,
      43,44,45,46,49,51,52,53,54,55,56,57,58,59,60 };

    /// <summary>
    /// Listed ids are shared, and 1, 7, 61, 64 and 68 are generalized; every other id is GartatiaOnly.
    /// </summary>
    public static Audience For(int id) { return shared.Contains(id) ? Audience.Shared : id==1 || id==7 || id==64 || id==61 || id==68 ? Audience.Generalized : Audience.GartatiaOnly; }
    /// <summary>
    /// Any id other than 64, 61, 7 or 1 falls back to the elite objective and title, with a goal of
    /// 1.
    /// </summary>
    public static string Objective(int id) { return id==64 ? "Recover missing health (% of maximum HP)" : id==61 ? "Deal damage to enemies" : id==7 ? "Defeat enemies" : id==1 ? "Land damaging hits" : "Defeat elites"; }
    public static string Title(int id) { return id==64 ? "Recovery" : id==61 ? "Sustained Fire" : id==7 ? "Clear the Field" : id==1 ? "Press the Attack" : "Elite Hunter"; }
    /// <summary>
    /// Goals grow with the stage, so id 61 at stage 2 needs 300 + 2·150 = 600.
    /// </summary>
    public static int Goal(int id,int stage) { return id==64 ? 35+stage*5 : id==61 ? 300+stage*150 : id==7 ? 8+stage*2 : id==1 ? 16+stage*4 : 1; }
    /// <summary>
    /// Rolls 0–79 give 0, 80–98 give 1 and only 99 gives 2, so a uniform roll yields 80%, 19% and
    /// 1%.
    /// </summary>
    public static int Rarity(int roll) { if(roll<0||roll>99) throw new ArgumentOutOfRangeException(nameof(roll)); return roll>=80 ? roll>=99?2:1:0; }
}

public sealed class EssenceOrder
{
    public IReadOnlyList<Essence> Tiers { get; }
    public EssenceOrder(string order)
    {
        // Names match case-insensitively and Shadow is accepted for Dark; an entry that fails to
        // parse becomes None.
        var parsed = order.Split(',').Select(s => Enum.TryParse(s.Trim().Equals("Shadow",StringComparison.OrdinalIgnoreCase)?"Dark":s.Trim(),true,out Essence e)?e:Essence.None).ToArray();
        if(parsed.Length!=4 || parsed.Distinct().Count()!=4 || parsed.Any(e=>!EssenceProgression.Essences.Contains(e))) throw new ArgumentException("Specify Shadow, Blood, Sin and Doom once each.");
        Tiers=Array.AsReadOnly(parsed);
    }
    public static string Name(Essence e) { return e==Essence.Dark ? "Shadow" : e.ToString(); }
    public Essence Next(Essence current) { for(int index=0;index<Tiers.Count-1;index++) if(Tiers[index]==current) return Tiers[index+1]; return Essence.None; }
    /// <summary>
    /// Walks the tiers in order, adding each one. It stops after the preference, or at a tier where
    /// neither it nor the previous tier is completed. With order Dark, Blood, Sin, Doom, only Dark
    /// completed and no matching preference, the walk adds Dark, adds Blood because Dark is done,
    /// then stops at Sin, giving Dark|Blood.
    /// </summary>
    public Essence Starting(Essence completed,Essence preference)
    {
        Essence result=Essence.None;
        for(int index=0;index<Tiers.Count;index++)
        {
            var tier=Tiers[index];
            if(tier==Essence.Doom && (completed&Essence.Doom)==0)
            {
                // An uncompleted Doom in first place yields only the second tier, replacing the
                // result rather than adding to it.
                if(index==0)
                    result=Tiers[1];
                break;
            }
            if(index>0 && (completed&(Tiers[index-1]|tier))==0)
                break;
            result|=tier;
            if(tier==preference)
                break;
        }
        return result;
    }
}
public sealed class MilestoneRun
{
    public readonly EssenceOrder Order;
    public Essence Permanent { get; private set; }
    public Essence Completed { get; private set; }
    public Essence NewGrants { get; private set; }
    public TrialKind? Active { get; private set; }
    public double Amount { get; private set; }
    public bool VerdictComplete { get; private set; }
    TrialKind? failed;

    /// <summary>
    /// Completed keeps only the starting tiers that are also owned permanently. The last starting
    /// tier is then cleared again when another tier follows it, unless that follower is a Doom not
    /// yet owned, so that its trial can be played in this run.
    /// </summary>
    public MilestoneRun(EssenceOrder order,Essence permanent,Essence starting) { Order=order; Permanent=permanent; Completed=starting&permanent; var last=order.Tiers.LastOrDefault(e=>(starting&e)!=0); var next=order.Next(last); if(next!=Essence.None && (next!=Essence.Doom || (permanent&Essence.Doom)!=0)) Completed&=~last; }
    /// <summary>
    /// Any essence other than Sin, Blood or Dark maps to Endurance.
    /// </summary>
    public static TrialKind Trial(Essence e) { return e==Essence.Sin?TrialKind.Afflictions:e==Essence.Blood?TrialKind.Healing:e==Essence.Dark?TrialKind.Waves:TrialKind.Endurance; }
    public static string Reward(TrialKind trial,Essence successor) { return trial==TrialKind.Verdict?"Run mastery record":trial==TrialKind.Endurance?"Doom + Ranking"+(successor==Essence.None?"":" + "+EssenceOrder.Name(successor)):successor==Essence.Doom?"Access to Elite Endurance":successor==Essence.None?"Mastery":EssenceOrder.Name(successor); }
    public static int Goal(TrialKind trial) { return trial==TrialKind.Endurance?3:trial==TrialKind.Afflictions?5000:trial==TrialKind.Healing?20000:trial==TrialKind.Waves?5:500; }
    public TrialStatus Status(TrialKind trial)
    {
        if(Active==trial) return TrialStatus.Active;
        // Verdict opens only once Doom is completed. Other trials walk the order: an uncompleted
        // tier before the trial's own tier locks it, and the trial's own tier being set marks it
        // Completed. Failed is kept until the next Start.
        if(trial==TrialKind.Verdict) { if(VerdictComplete) return TrialStatus.Completed; if((Completed&Essence.Doom)==0) return TrialStatus.Locked; }
        else foreach(var e in Order.Tiers) { if(Trial(e)==trial) { if((Completed&e)==0) break; return TrialStatus.Completed; } if((Completed&e)==0) return TrialStatus.Locked; }
        return failed==trial ? TrialStatus.Failed : TrialStatus.Available;
    }
    public bool Start(TrialKind trial,bool confirmed)
    {
        // Only one trial runs at a time. A failed trial can be restarted, and Verdict and
        // Endurance also need confirmed.
        if(Active!=null || !Enum.IsDefined(typeof(TrialKind),trial)) return false;
        if(Status(trial)!=TrialStatus.Available && Status(trial)!=TrialStatus.Failed) return false;
        if((trial==TrialKind.Verdict || trial==TrialKind.Endurance) && !confirmed) return false;
        Active=trial; failed=null; Amount=0; return true;
    }
    public void Fail() { if(Active!=null) { failed=Active; Active=null; Amount=0; } }
    /// <summary>
    /// Endurance fails below half of max health, for example 99 of 200. It also fails when max is
    /// zero, negative or NaN, since !(max&gt;0) catches NaN.
    /// </summary>
    public void CheckHealth(float health,float max) { if(Active==TrialKind.Endurance && (!(max>0) || health<.5f*max)) Fail(); }
    public bool Advance(TrialKind trial,double value,EssenceProgression progress)
    {
        if(Active!=trial || double.IsNaN(value) || double.IsInfinity(value) || value<=0) return false;
        // Amount is capped at the goal. Waves, with goal 5, fed 2, 2 and 3 reaches 2, then 4, then
        // 5, and completes on the third call.
        Amount=Math.Min(Goal(trial),Amount+value); if(Amount<Goal(trial)) return false; Active=null;
        if(trial==TrialKind.Verdict) { VerdictComplete=true; return true; }
        // The trial's tier is added to Completed, Permanent and NewGrants and acquired. The
        // following tier is acquired too unless it is Doom, and finishing Doom unlocks ranking.
        var awarded=Order.Tiers.First(e=>Trial(e)==trial); Completed|=awarded; Permanent|=awarded; NewGrants|=awarded; progress.Acquire(awarded);
        var next=Order.Next(awarded); if(next!=Essence.None && next!=Essence.Doom) progress.Acquire(next);
        if(awarded==Essence.Doom) progress.UnlockRanking();
        return true;
    }
}

public sealed class PartyRoster
{
    /// <summary>
    /// Maps each invitee to the inviting leader, while members maps each member to its leader; 0
    /// from either lookup means none.
    /// </summary>
    readonly Dictionary<uint,uint> pending=new Dictionary<uint,uint>();
    readonly Dictionary<uint,uint> members=new Dictionary<uint,uint>();
    public uint Invitation(uint user) { uint leader; return pending.TryGetValue(user,out leader)?leader:0; }
    public uint Leader(uint user) { uint leader; return members.TryGetValue(user,out leader)?leader:0; }
    /// <summary>
    /// A zero id, a self-invite, or a target already invited or already in a party is refused.
    /// </summary>
    public bool Invite(uint leader,uint target) { if(leader==0||target==0||leader==target||Invitation(target)!=0||Leader(target)!=0) return false; pending.Add(target,leader); return true; }
    /// <summary>
    /// Only the inviting leader can resolve an invitation. Declining still removes it and returns
    /// true.
    /// </summary>
    public bool Reply(uint target,uint leader,bool accept) { if(leader==0||Invitation(target)!=leader) return false; pending.Remove(target); if(accept) members.Add(target,leader); return true; }
    /// <summary>
    /// A pending invitation from this leader is withdrawn first; otherwise the target must be a
    /// member of this leader's party.
    /// </summary>
    public bool Remove(uint leader,uint target) { if(leader==0) return false; if(Invitation(target)==leader) return pending.Remove(target); return Leader(target)==leader && members.Remove(target); }
    public void Disconnect(uint user)
    {
        // Keys are copied with ToArray before removal because a Dictionary cannot change while it
        // is being enumerated. Entries where the user is either the leader or the member are
        // dropped.
        foreach(var target in members.Where(x=>x.Value==user||x.Key==user).Select(x=>x.Key).ToArray()) members.Remove(target);
        foreach(var target in pending.Where(x=>x.Value==user||x.Key==user).Select(x=>x.Key).ToArray()) pending.Remove(target);
    }
}
public sealed class MissionReward
{
    public MissionRewardKind Kind { get; }
    public Essence Essence { get; }
    public AbilityId Ability { get; }
    /// <summary>
    /// Prepare never binds progression rewards to an item.
    /// </summary>
    public bool IsProgression => Kind==MissionRewardKind.ReserveStone || Kind==MissionRewardKind.Essence || Kind==MissionRewardKind.Awakening;
    public int Quality { get; }
    public uint Gold { get; private set; }
    public int ItemKey { get; private set; } = -1;
    public bool Prepared { get; private set; }
    string exactLabel;
    /// <summary>
    /// A prepared label overrides the kind-based text. Quality 1 and quality 2 both read as
    /// Uncommon.
    /// </summary>
    public string Label => exactLabel ?? (Kind==MissionRewardKind.ReserveStone?"Awakening Stone (reserve)":Kind==MissionRewardKind.Essence?Essence+" essence":Kind==MissionRewardKind.Awakening?AbilityCatalog.Get(Ability).Stone+" stone: "+AbilityCatalog.Get(Ability).Name:Kind==MissionRewardKind.Gold?"Gold":Kind==MissionRewardKind.TemporaryItem?"2 temporary items · 180s":Quality<=0?"Common item":"Uncommon item");
    public MissionReward(Essence essence)
    {
        ProgressionRules.RequireSingleEssence(essence);
        Kind=MissionRewardKind.Essence;
        Essence=essence;
    }
    public MissionReward(AbilityId ability)
    {
        var definition=AbilityCatalog.Get(ability);
        if(definition.InitialGift)
            throw new ArgumentException("Gift is not a stone.");
        Kind=MissionRewardKind.Awakening;
        Ability=ability;
        Essence=definition.Essence;
    }
    public MissionReward(MissionRewardKind kind=MissionRewardKind.Item, int quality=0)
    {
        if(kind!=MissionRewardKind.Item && kind!=MissionRewardKind.Gold && kind!=MissionRewardKind.TemporaryItem && kind!=MissionRewardKind.ReserveStone)
            throw new ArgumentException("Ordinary reward required");
        Kind=kind; Quality=Math.Max(0,Math.Min(2,quality));
    }
    public void ForgetUnavailableItem()
    {
        // Only a prepared ordinary reward with a real item key is unbound; Gold keeps its prepared
        // value.
        if(!Prepared || IsProgression || ItemKey<0)
            return;
        ItemKey=-1; exactLabel=null; Prepared=false;
    }
    public void Prepare(int itemKey,uint gold,string label)
    {
        // Binding happens once; later calls return without validating their arguments.
        if(IsProgression || Prepared)
            return;
        if(string.IsNullOrWhiteSpace(label) || label.Length>120 || itemKey<-1)
            throw new ArgumentException("Reward binding");
        ItemKey=itemKey; Gold=gold; exactLabel=label; Prepared=true;
    }
}

public sealed class Mission
{
    public ulong Id { get; }
    public MissionAction Action { get; }
    public int Progress { get; internal set; }
    public int Goal { get; internal set; }
    /// <summary>
    /// Checks run in this order: Variant, the Hit and AirHit actions, a required stage, a catalog
    /// definition, then the remaining actions. Any other action reads as Defeat enemies.
    /// </summary>
    public string Label { get { return Variant?ContractAudience.Objective(DefinitionId):Action==MissionAction.Hit?"Land damaging hits":Action==MissionAction.AirHit?"Land hits while airborne":RequiredStage>0?"Ready on stage "+RequiredStage:DefinitionId>0?ContractCatalog.Get(DefinitionId).Objective:Action==MissionAction.MeleeHit?"Land melee hits":Action==MissionAction.AirMeleeHit?"Land airborne melee hits":Action==MissionAction.EliteKill?"Defeat elites":Action==MissionAction.BossKill?"Defeat bosses":Action==MissionAction.Chest?"Open chests":Action==MissionAction.Shrine?"Activate shrines":Action==MissionAction.TravelMeters?"Travel on foot (m)":Action==MissionAction.CombatSeconds?"Survive near enemies (s)":Action==MissionAction.FlawlessKill?"Kills without taking damage":Action==MissionAction.AirKill?"Defeat enemies while airborne":Action==MissionAction.AfflictionKill?"Defeat enemies with afflictions":"Defeat enemies"; } }
    public int RequiredStage { get; internal set; }
    public MissionReward Reward { get; internal set; }
    public int DefinitionId { get; }
    public bool Variant { get; internal set; }
    public string Title => Variant ? ContractAudience.Title(DefinitionId) : DefinitionId>0 ? ContractCatalog.Get(DefinitionId).Name : Label;
    /// <summary>
    /// The catalog difficulty indexes five names, so it must be 0–4. Without a definition, elite
    /// and flawless kills read as Uncommon.
    /// </summary>
    public string Difficulty => DefinitionId>0 ? (new[] {"Common","Uncommon","Rare","Legendary","Extreme"})[ContractCatalog.Get(DefinitionId).Difficulty] : (Action==MissionAction.EliteKill || Action==MissionAction.FlawlessKill) ? "Uncommon" : "Common";
    public string ObjectiveStatus { get; internal set; } = "";
    public float Remaining { get; internal set; } = 180f;
    internal Mission(ulong id, MissionAction action, int goal, MissionReward reward, int definitionId=0) { Id=id; Action=action; Goal=goal; Reward=reward; DefinitionId=definitionId; }
}
