/*
 * Finds a standing spot around an owner for a familiar whose capsule size depends on its mode. Up
 * to twelve candidates are each tested with a downward ray, a capsule overlap and the owner's line
 * of sight. The first that passes returns its base, 0.1 m above the ground.
 */
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Sysavan.Gartatia.Integration;

internal static class ColinPlacement
{
    internal static bool TryFind(CharacterBody owner,int slot,Gartatia.Core.FamiliarMode mode,out Vector3 result)
    {
        Vector3 center=owner.footPosition; float radius=.32F,height=1.05F;
        switch(mode){case Core.FamiliarMode.BloodClone:radius=.46F;height=1.8F;break;case Core.FamiliarMode.WormThatWalks:radius=.65F;height=2.4F;break;case Core.FamiliarMode.ApocalypseBeast:radius=1F;height=2.8F;break;}
        // Golden-angle steps offset by slot keep familiars apart, and Floor(Time.time) turns the
        // pattern each second so retries try new spots. Rings are 2.4, 4.2, then 1.25 m, plus 2 m
        // for the Apocalypse Beast.
        for(int n=0;n<12;n++){float angle=2.399963F*(slot+n)+.62F*Mathf.Floor(Time.time),distance=n<4?2.4F:n<8?4.2F:1.25F;
            if(mode==Core.FamiliarMode.ApocalypseBeast)distance+=2F;
            // Casts 5 m down from 2.5 m up and rejects ground whose normal.y is below 0.62.
            if(!Physics.Raycast(center+new Vector3(Mathf.Cos(angle)*distance,2.5F,Mathf.Sin(angle)*distance),Vector3.down,out var hit,5,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||hit.normal.y<.62F)continue;
            Vector3 bottom=hit.point+Vector3.up*.1F,a=bottom+Vector3.up*radius,b=bottom+Vector3.up*(height-radius);
            // The capsule's sphere centres sit at radius and at height minus radius above the
            // base; for the default size that is 0.32 and 0.73 m.
            if(Physics.CheckCapsule(a,b,radius,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
            // Line of sight is tested to the capsule's top sphere centre.
            if(Physics.Linecast(owner.corePosition,b,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
            result=bottom;return true;
        }
        // If all twelve candidates fail, it returns false with a zero vector.
        result=default;return false;
    }
}
