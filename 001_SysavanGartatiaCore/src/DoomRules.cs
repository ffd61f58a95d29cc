/*
 * Derives Doom ability tuning from an essence snapshot and provides small rules for reward tiers
 * and direct hits. TryAbility yields a DoomPower only for abilities in the InexorableDoom to
 * Gordon range that the snapshot has while Doom has a tier, and each property of the struct is
 * computed from that rank.
 */
using System;

namespace Sysavan.Gartatia.Core;

public readonly struct DoomPower
{
    public Rank Rank{get;}
    public int Step=>(int)Rank+1;
    internal DoomPower(Rank rank)=>Rank=rank;
    /// <summary>
    /// Below Gold the interval is 8 minus Step with a floor of 3, so Step 2 gives 6 seconds. From
    /// Gold it is a flat 2.
    /// </summary>
    public float GrowthInterval=>Rank<Rank.Gold?Math.Max(3,8-Step):2;
    public float PunitionCooldown=>Rank<Rank.Gold?Rank<Rank.Silver?30:20:40;
    public float PunitionRadius=>Rank<Rank.Gold?0:12;
    public float VerdictCooldown=>120;
    public float VerdictRadius=>Rank<Rank.Gold?0:8;
    public float Range=>60;
    public float RuinationTick=>0.04f+0.008f*Step;
    public int Orbs=>4+2*Step;
    public float RayCooldown=>2.5f;
    public float PunitionCoefficient(int conditions)
        =>Math.Min(40f,1f+Math.Clamp(conditions,0,16)*(0.8f+0.15f*Step));
    public float VerdictCoefficient(float healthFraction,int legacy)
    {
        if(float.IsNaN(healthFraction)||float.IsInfinity(healthFraction))return 0;
        // Missing health is squared, so the coefficient rises steeply as the target gets lower.
        // Legacy adds 1.5% per point, counting at most 64 points.
        float missing=1-Math.Clamp(healthFraction,0,1);
        return (8+2*Step+missing*missing*(24+4*Step))*(1+0.015f*Math.Clamp(legacy,0,64));
    }
}

public static class DoomRules
{
    public static bool TryAbility(EssenceSnapshot snapshot,AbilityId ability,out DoomPower power)
    {
        power=default; if(ability<AbilityId.InexorableDoom||ability>AbilityId.Gordon||!snapshot.Has(ability))return false;
        var rank=snapshot.Tier(Essence.Doom); if(rank is not {} r)return false;
        power=new DoomPower(r); return true;
    }
    public static int RewardTier(float roll)
    {
        // The roll must lie in [0,1). Below 0.8 gives tier 1, below 0.98 gives tier 2, and the
        // rest gives tier 3.
        if(!float.IsFinite(roll)||roll<0||roll>=1)throw new ArgumentOutOfRangeException(nameof(roll));
        if(roll<0.8f)return 1;
        return roll<0.98f?2:3;
    }
    public static bool DirectHit(bool hostile,bool damageAccepted,bool affliction,bool generated)
        =>hostile&&damageAccepted&&!affliction&&!generated;
}
