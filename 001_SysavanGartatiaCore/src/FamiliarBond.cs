/*
 * Models a summoned familiar's lifecycle and a pool of transferable protective stacks. A
 * FamiliarBond enters a paid ritual with Begin and completes it through Tick after 20 seconds, or
 * Cancel refunds it. A completed ritual gives the vessel a rank-based body count. Command then
 * switches modes, LoseBody and Feed change the count, and Regrow refills Shade while internal.
 * GuardianProtection stores stacks as ordered batches of equal value. Damage drains the oldest
 * batch first, spent stacks wait in Bounty until FinishBounty, and GiveTo moves batches to another
 * instance within its room.
 */
using System;
using System.Collections.Generic;

namespace Sysavan.Gartatia.Core;

public sealed class FamiliarBond
{
    public const double RitualSeconds=20,RegrowSeconds=30;
    private double regrow;
    public FamiliarKind Kind{get;} public FamiliarMode Mode{get;private set;}
    public Rank? VesselRank{get;private set;} public Rank? RitualRank{get;private set;}
    public int Remaining{get;private set;} public double Elapsed{get;private set;} public uint Paid{get;private set;}
    public FamiliarBond(FamiliarKind kind)
    {if(!Enum.IsDefined(typeof(FamiliarKind),kind))throw new ArgumentOutOfRangeException(nameof(kind));Kind=kind;}
    /// <summary>
    /// Rank value -1 costs 1000, and each higher rank adds 1000. Checked arithmetic throws rather
    /// than wrapping.
    /// </summary>
    public static uint Price(Rank rank){ProgressionRules.Validate(rank);return checked((uint)((int)rank+2)*1000U);}
    /// <summary>
    /// The table is indexed by rank value plus one, so rank value -1 gives 1 body and the ninth
    /// entry gives 42.
    /// </summary>
    public static int Capacity(Rank rank){ProgressionRules.Validate(rank);return new[]{1,3,7,12,18,24,30,36,42}[(int)rank+1];}
    /// <summary>
    /// A vessel is usable only at the rank it was made at, with bodies left and no ritual running.
    /// </summary>
    public bool Usable(Rank rank)=>VesselRank==rank&&Remaining>0&&Mode!=FamiliarMode.Ritual;
    /// <summary>
    /// Refuses a second ritual for a vessel already usable at this rank. Money is only checked, not
    /// deducted; cost is returned to the caller, and Paid keeps it for a refund.
    /// </summary>
    public bool Begin(Rank rank,bool unlocked,uint money,out uint cost)
    {cost=0;ProgressionRules.Validate(rank);if(!unlocked||Mode==FamiliarMode.Ritual||Usable(rank)||money<Price(rank))return false;cost=Price(rank);Paid=cost;RitualRank=rank;Elapsed=0;regrow=0;Mode=FamiliarMode.Ritual;return true;}
    public RitualStep Tick(double seconds,bool valid,Rank currentRank)
    {ProgressionRules.RequireFiniteNonNegative(seconds,nameof(seconds));ProgressionRules.Validate(currentRank);
        // Returns Cancelled without changing any state. Cancel performs the refund and reset.
        if(Mode!=FamiliarMode.Ritual)return RitualStep.None;if(!valid||RitualRank!=currentRank)return RitualStep.Cancelled;
        Elapsed=Math.Min(RitualSeconds,Elapsed+seconds);if(Elapsed<RitualSeconds)return RitualStep.None;
        VesselRank=RitualRank;RitualRank=null;
        // Colin's count follows ColinCapacity and other kinds follow the table. Clearing Paid
        // leaves nothing to refund later.
        Remaining=Kind==FamiliarKind.Colin?ColinCapacity(currentRank):Capacity(currentRank);Paid=0;
        Mode=FamiliarMode.Internal;return RitualStep.Completed;}
    public uint Cancel(){if(Mode!=FamiliarMode.Ritual)return 0;uint refund=Paid;Paid=0;Elapsed=0;RitualRank=null;
        // If an earlier vessel still has bodies, the familiar falls back to Internal rather than
        // Unsummoned.
        Mode=Remaining>0?FamiliarMode.Internal:FamiliarMode.Unsummoned;return refund;}
    public bool Command(FamiliarCommand command,Rank currentRank)
    {if(!Usable(currentRank))return false;
        FamiliarMode target;
        // Withdraw works for any kind. Manifest is for non-Colin kinds only, and the Colin forms
        // unlock at Bronze, Silver and Gold.
        if(command==FamiliarCommand.Withdraw)target=FamiliarMode.Internal;
        else if(command==FamiliarCommand.Manifest&&Kind!=FamiliarKind.Colin)target=FamiliarMode.Manifested;
        else if(command==FamiliarCommand.Swarm&&Kind==FamiliarKind.Colin)target=FamiliarMode.Swarm;
        else if(command==FamiliarCommand.BloodClone&&Kind==FamiliarKind.Colin&&currentRank>=Rank.Silver)target=FamiliarMode.BloodClone;
        else if(command==FamiliarCommand.WormThatWalks&&Kind==FamiliarKind.Colin&&currentRank>=Rank.Bronze)target=FamiliarMode.WormThatWalks;
        else if(command==FamiliarCommand.ApocalypseBeast&&Kind==FamiliarKind.Colin&&currentRank>=Rank.Gold)target=FamiliarMode.ApocalypseBeast;
        else return false;
        Mode=target;regrow=0;return true;}
    public static bool IsColinMerged(FamiliarMode mode)=>mode 
        is FamiliarMode.BloodClone or FamiliarMode.WormThatWalks or FamiliarMode.ApocalypseBeast;
    public static string ModeName(FamiliarMode mode)=>mode switch
    {
        FamiliarMode.BloodClone=>SelectorCatalog.Label(FamiliarCommand.BloodClone),
        FamiliarMode.WormThatWalks=>SelectorCatalog.Label(FamiliarCommand.WormThatWalks),
        FamiliarMode.ApocalypseBeast=>SelectorCatalog.Label(FamiliarCommand.ApocalypseBeast),
        _=>mode.ToString()
    };
    /// <summary>
    /// Rank value 0 holds 9 mites, and each rank adds five.
    /// </summary>
    public static int ColinCapacity(Rank rank){ProgressionRules.Validate(rank);return 4+5*((int)rank+1);}
    public bool Feed()
    {if(Kind!=FamiliarKind.Colin||VesselRank is not {}rank||Remaining==0||(Mode!=FamiliarMode.Swarm && !IsColinMerged(Mode))||Remaining>=ColinCapacity(rank))return false;
        Remaining++;return true;}
    public bool LoseBody(){if(Remaining==0||Mode==FamiliarMode.Internal||Mode==FamiliarMode.Ritual)return false;
        // A merged Colin loses the whole swarm at once, while other modes lose one body.
        if(Kind==FamiliarKind.Colin &&IsColinMerged(Mode))Remaining=0;else Remaining--;
        // Reaching zero bodies exhausts the familiar, which then needs a new ritual.
        if(Remaining==0){Mode=FamiliarMode.Exhausted;regrow=0;}return true;}
    public void Regrow(double seconds,bool ownerAlive)
    {ProgressionRules.RequireFiniteNonNegative(seconds,nameof(seconds));
        // An exhausted Shade (zero bodies) never regrows, and time counts only while internal with
        // a living owner.
        if(Kind!=FamiliarKind.Shade||!ownerAlive||Mode!=FamiliarMode.Internal||Remaining==0||VesselRank is not{}rank)return;
        regrow+=seconds;int cap=Capacity(rank);
        // Adds one body per 30 accumulated seconds. With 65 seconds and two bodies of room, two
        // bodies grow and 5 seconds carry over.
        while(regrow>=RegrowSeconds&&Remaining<cap){regrow-=RegrowSeconds;Remaining++;}
        // Leftover time is discarded at capacity so that it does not build up.
        if(Remaining>=cap)regrow=0;}
    public void Suspend(){if(Mode!=FamiliarMode.Ritual&&Remaining>0){Mode=FamiliarMode.Internal;regrow=0;}}
}

public sealed class GuardianProtection
{
    /// <summary>
    /// Stacks and Bounty share the 20 slots, so stacks still waiting in Bounty block new grants.
    /// </summary>
    public const int Capacity=20;
    public int Stacks{get;private set;}
    public int Bounty{get;private set;}
    public double Reserve{get;private set;}
    private int Available=>Capacity-Stacks-Bounty;
    /// <summary>
    /// Count is the number of stacks, Unit is the value of each stack, and Left is the batch's
    /// remaining value.
    /// </summary>
    private sealed class Batch{internal int Count; internal double Unit; internal double Left;}
    private readonly LinkedList<Batch>grants=new();
    public void Grant(int count,double unit)
    {int n=Math.Min(count,Available);if(n<=0||!double.IsFinite(unit)||unit<=0)return;
        // Merges into the last batch only when the unit matches exactly; otherwise it opens a new
        // batch.
        Batch? last=grants.Last?.Value;if(last is null||last.Unit!=unit)grants.AddLast(last=new Batch{Unit=unit});
        last.Count+=n;last.Left+=n*unit;Stacks+=n;Reserve+=n*unit;}
    public double Absorb(double incoming,out int spent)
    {spent=0;if(!double.IsFinite(incoming)||incoming<=0)return 0;double absorbed=0;
        while(incoming>0&&grants.First is {}node){var g=node.Value;double n=Math.Min(incoming,g.Left);
            // The stacks kept are Left divided by Unit, rounded up. For example, three stacks of
            // 10 absorbing 15 leave 15, which keeps 2 stacks and spends 1.
            incoming-=n;absorbed+=n;g.Left-=n;int left=(int)Math.Min(g.Count,Math.Ceiling(g.Left/g.Unit));
            spent+=g.Count-left;g.Count=left;if(left==0)grants.RemoveFirst();}
        Stacks-=spent;Bounty+=spent;
        // Reserve is zeroed when no stacks remain, dropping any leftover value.
        Reserve=Stacks==0?0:Math.Max(0,Reserve-absorbed);
        return absorbed;}
    public void FinishBounty(int count){if(count>0)Bounty-=Math.Min(count,Bounty);}
    public bool GiveTo(GuardianProtection target)
    {if(target is null||ReferenceEquals(target,this)||Stacks==0||target.Available==0)return false;
        while(grants.First is {}node&&target.Available>0)
        {var grant=node.Value;int n=Math.Min(target.Available,grant.Count);double amount=grant.Left;
            // A batch that fits entirely is moved as the same node. Otherwise the source keeps
            // Count stacks at full value and the target gets the rest. For example, 5 stacks of 10
            // holding 45 with room for 2 leave 30 and send 15.
            if(n==grant.Count){grants.RemoveFirst();target.grants.AddLast(node);}
            else{grant.Count-=n;grant.Left=grant.Count*grant.Unit;amount-=grant.Left;
                target.grants.AddLast(new Batch{Count=n,Unit=grant.Unit,Left=amount});}
            Stacks-=n;Reserve=Stacks==0?0:Math.Max(0,Reserve-amount);
            target.Stacks+=n;target.Reserve+=amount;}
        return true;}
}
