using System;

namespace Sysavan.Gartatia.Core;

public readonly struct SinPower
{
    public Rank Rank{get;}
    /// <summary>
    /// False for a default power, whose Rank then reads Iron; callers guard on it when TryAbility
    /// may have failed.
    /// </summary>
    public bool Enabled{get;}
    /// <summary>
    /// Step is the rank's ordinal plus one, so an owned but Unranked essence has step 0.
    /// </summary>
    public int Step=>(int)Rank+1;
    internal SinPower(Rank rank){Rank=rank;Enabled=true;}
    public float AuraRadius=>10+2*Step;
    /// <summary>
    /// Sin stacks Hegemony puts on an attacker of a nearby ally: none below Silver, 1 from Silver,
    /// 2 from Diamond.
    /// </summary>
    public int RetaliationSinStacks=>Rank<Rank.Silver?0:Rank<Rank.Diamond?1:2;
    /// <summary>
    /// From Gold, Feast of Absolution cleanses everyone within FeastRadius instead of the aimed
    /// target.
    /// </summary>
    public bool FeastArea=>Rank>=Rank.Gold;
    public float FeastRadius=>10+2*Step;
    public float FeastRange=>60;
    public float FeastCooldown=>12-Step;
    public float CastigateRange=>60;
    public float CastigateDuration=>6+Step;
    public float CastigateMultiplier=>1.2f+0.05f*Step;
    public float CastigateCooldown=>20-Step;
    public int ResistantCap=>Math.Min(10,2+Step);
    public float ResistantDuration=>8;
    public float IntegrityDuration=>6+Step;
    /// <summary>
    /// From Gold, Sin Eater also cleanses allies inside the Hegemony aura every few seconds.
    /// </summary>
    public bool AutoCleanse=>Rank>=Rank.Gold;
    /// <summary>
    /// Wasted essence recovery becomes barrier up to this fraction of full health: none below
    /// Silver, then 0.05 per step (0.15 at Silver).
    /// </summary>
    public float OverhealCapFraction=>Rank<Rank.Silver?0:0.05f*Step;
    /// <summary>
    /// Twice the chance a Hegemony aura of the same step gives its allies.
    /// </summary>
    public float ResistanceChance=>0.1f+0.025f*Step;
    public float PriceDuration=>5+Step;
    /// <summary>
    /// Wages damage per stack per second, as a fraction of the source's damage.
    /// </summary>
    public float WagesTickCoefficient=>0.05f+0.01f*Step;
}

public readonly struct PunishPlan
{
    public int Necrotic{get;init;}
    public int Sin{get;init;}
    public int Wages{get;init;}
    public int Penance{get;init;}
    public bool RefreshPrice{get;init;}
    public float PenancePause{get;init;}
    public float DirectCoefficient{get;init;}
}

public readonly struct FeastPlan
{
    public int Penance{get;init;}
    public int Legacy{get;init;}
    public int Resistant{get;init;}
    public int Integrity{get;init;}
}

public readonly struct SinEaterPlan
{
    public int Resistant{get;init;}
    public int Integrity{get;init;}
}

public static class SinRules
{
    public const int MaxStacks=64;
    public static bool TryAbility(EssenceSnapshot snapshot,AbilityId ability,out SinPower power)
    {
        // The range check relies on the Sin abilities lying between Punish and Castigate in the
        // enum.
        power=default; if(ability<AbilityId.Punish||ability>AbilityId.Castigate||!snapshot.Has(ability))return false;
        var rank=snapshot.Tier(Essence.Sin); if(rank is not {} r)return false;
        power=new SinPower(r); return true;
    }
    /// <summary>
    /// Adds add to current and clamps the sum to [0,max], so a count already at max gains nothing.
    /// </summary>
    public static int ClampStacks(int current,int add,int max=MaxStacks)
    {
        if(max<0)throw new ArgumentOutOfRangeException(nameof(max));
        return (int)Math.Clamp((long)current+add,0,max);
    }
    /// <summary>
    /// Every eligible hit applies one Necrotic and one Sin. Bronze adds Wages once the target
    /// carries Sin, Silver adds Penance, Gold refreshes Price, and Diamond deals 0.1 of damage per
    /// Sin stack already present (at most 10). A hit pauses the decay of Penance for 2 seconds.
    /// </summary>
    public static PunishPlan PlanPunish(SinPower power,int sinStacks,int penanceStacks,bool eligible)
    {
        if(!power.Enabled||!eligible)return default;
        var rank=power.Rank;int penance=rank>=Rank.Silver?1:0;
        return new PunishPlan{
            Necrotic=1,Sin=1,
            Wages=rank>=Rank.Bronze&&sinStacks>0?1:0,
            Penance=penance,
            RefreshPrice=rank>=Rank.Gold,
            PenancePause=penance>0||penanceStacks>0?2:0,
            DirectCoefficient=rank>=Rank.Diamond?0.1f*Math.Clamp(sinStacks,0,10):0};
    }
    /// <summary>
    /// Affliction conversion: from Bronze each cleansed affliction becomes a Penance stack on an
    /// enemy or a Resistant stack on an ally; from Silver also a Legacy or an Integrity stack. An
    /// automatic cleanse converts nothing.
    /// </summary>
    public static FeastPlan PlanFeast(SinPower power,bool ally,bool automatic,int cleansed)
    {
        if(!power.Enabled||automatic||cleansed<=0||power.Rank<Rank.Bronze)return default;
        int n=Math.Min(cleansed,MaxStacks);int second=power.Rank>=Rank.Silver?n:0;
        return ally?new FeastPlan{Resistant=n,Integrity=second}:new FeastPlan{Penance=n,Legacy=second};
    }
    /// <summary>
    /// Each cleansed or resisted affliction gives a Resistant stack; from Gold also an Integrity
    /// stack.
    /// </summary>
    public static SinEaterPlan PlanSinEater(SinPower power,int count)
    {
        if(!power.Enabled||count<=0)return default;
        int n=Math.Min(count,MaxStacks);
        return new SinEaterPlan{Resistant=n,Integrity=power.Rank>=Rank.Gold?n:0};
    }
    /// <summary>
    /// Allies gain 2.5 armor per step plus 2.5; enemies lose as much plus 0.5 per Sin stack the
    /// aura's owner holds on them. Every value is a multiple of 0.25, the aura buff's unit.
    /// </summary>
    public static float AuraArmor(SinPower power,bool ally,int sinStacks)
    {
        if(!power.Enabled)return 0;
        float armor=2.5f+2.5f*power.Step;
        return ally?armor:-(armor+0.5f*Math.Clamp(sinStacks,0,MaxStacks));
    }
    /// <summary>
    /// Auras do not stack: allies keep the largest bonus, enemies the largest (most negative)
    /// penalty.
    /// </summary>
    public static float MergeAuraArmor(float current,float next,bool ally)
        =>ally?Math.Max(current,next):Math.Min(current,next);
    /// <summary>
    /// The Castigate multiplier applies only to periodic damage on a marked target.
    /// </summary>
    public static float MarkedDamageMultiplier(SinPower power,bool marked,bool periodic)
        =>power.Enabled&&marked&&periodic?power.CastigateMultiplier:1;
    /// <summary>
    /// Price of Absolution deals 0.25 plus 0.05 per step of the source's damage for each Sin stack
    /// removed (at most 64).
    /// </summary>
    public static float PriceDamageCoefficient(SinPower power,int removedStacks)
        =>power.Enabled?(0.25f+0.05f*power.Step)*Math.Clamp(removedStacks,0,MaxStacks):0;
    /// <summary>
    /// Each of the owner's Sin stacks adds 0.01 plus 0.002 per step to Necrotic (and Wages)
    /// damage; others' stacks add nothing.
    /// </summary>
    public static float NecroticDamageMultiplier(SinPower power,int sinStacks,bool owned)
        =>power.Enabled&&owned?1+Math.Clamp(sinStacks,0,MaxStacks)*(0.01f+0.002f*power.Step):1;
    /// <summary>
    /// Each of the owner's Legacy stacks adds 0.01 plus 0.002 per step to execution damage.
    /// </summary>
    public static float LegacyDamageMultiplier(SinPower power,int legacyStacks,bool owned)
        =>power.Enabled&&owned?1+Math.Clamp(legacyStacks,0,MaxStacks)*(0.01f+0.002f*power.Step):1;
    /// <summary>
    /// Penance holds while its pause runs; otherwise a pulse that hurt burns one stack and a pulse
    /// that did not hurt clears it.
    /// </summary>
    public static int PenanceAfterTick(int penance,bool damaged,bool paused)
    {
        if(penance<=0)return 0;
        if(paused)return penance;
        return damaged?penance-1:0;
    }
}
