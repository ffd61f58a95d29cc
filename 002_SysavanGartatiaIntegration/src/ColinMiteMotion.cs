/*
 * Drives one small AI-controlled body that hunts hostile targets within 45 m, wanders near an
 * owner when idle, and latches onto a target by pinning itself to a point fixed relative to that
 * target. Seek keeps or re-acquires an enemy on a per-body throttle, and Roam points the AI's
 * custom target at a visible ground spot near the owner. TryAttach records and then disables the
 * AI, the motor and rigidbody physics. FollowAttachment must then run each frame to keep the body
 * on the anchor, and Detach restores the recorded states.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

internal sealed class ColinMiteMotion
{
    readonly RoR2.CharacterBody body;
    readonly BaseAI ai;
    readonly Rigidbody? rigidbody;
    GameObject? waypoint;
    Transform? anchor;
    Vector3 localPoint,localFacing;
    /// <summary>
    /// These are the prior states captured by TryAttach and put back by Detach. They only mean
    /// something while attached is true.
    /// </summary>
    bool attached,motorWasEnabled,wasKinematic,aiWasEnabled;
    float acquireAt;
    int leg;
    internal bool Attached=>attached;

    internal ColinMiteMotion(RoR2.CharacterBody body,BaseAI ai)
    {
        this.body=body;this.ai=ai;rigidbody=body.GetComponent<Rigidbody>();
        // Seeding from netId % 127 staggers Roam's starting angle between bodies; for example, id
        // 300 starts at leg 46.
        leg=unchecked((int)(body.master.netId.Value%127UL));
    }

    internal RoR2.CharacterBody? Seek(float now)
    {
        var current=ai.currentEnemy?.characterBody;
        // A current enemy that is live, hostile and within 45 m is kept, with no re-acquire cost.
        if(ContractEvents.Live(current)&&GartatiaProgressionRuntime.Hostile(body,current!)&&Vector3.Distance(body.corePosition,current!.corePosition)<=45F)return current;
        if(now<acquireAt||!ai.body||ai.currentEnemy==null)return null;
        // The delay is 0.8 s plus 0.08 s per netId % 5, giving 0.8 to 1.12 s, which spreads
        // searches across bodies.
        acquireAt=now+.8F+(body.master.netId.Value%5UL)*.08F;
        // Clearing the target first lets the force-acquire call, which acts only when there is no
        // current enemy, search afresh.
        ai.currentEnemy.gameObject=null;ai.ForceAcquireNearestEnemyIfNoCurrentEnemy();
        current=ai.currentEnemy.characterBody;
        // The new pick is checked only for being live and within 45 m, not for hostility.
        return ContractEvents.Live(current)&&Vector3.Distance(body.corePosition,current!.corePosition)<=45F?current:null;
    }

    internal void Roam(RoR2.CharacterBody owner)
    {
        if(!ai||ai.customTarget==null)return;
        for(int attempt=0;attempt<4;attempt++)
        {
            // Each attempt advances leg by one golden-angle step of about 137.5° and cycles the
            // range through 5 to 10 m, so repeated calls sweep new spots.
            float angle=++leg*2.39996F,range=5+leg%6;
            var ray=new Ray(owner.footPosition+new Vector3(Mathf.Cos(angle)*range,4,Mathf.Sin(angle)*range),Vector3.down);
            // Casts 9 m down from 4 m above the candidate, skipping misses and slopes whose
            // normal.y is below 0.65.
            if(!Physics.Raycast(ray,out var hit,9,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||hit.normal.y<.65F)continue;
            // Rejects spots the owner can't see, testing a point 0.65 m above the ground.
            if(Physics.Linecast(owner.corePosition,hit.point+Vector3.up*.65F,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
            if(!waypoint)waypoint=new GameObject("Colin patrol destination");
            waypoint!.transform.position=hit.point;ai.customTarget.gameObject=waypoint;return;
        }
        // After four failures an existing waypoint falls back to the owner's feet. No waypoint is
        // created here, and customTarget is left unchanged.
        if(waypoint)waypoint!.transform.position=owner.footPosition;
    }

    internal bool TryAttach(RoR2.CharacterBody target)
    {
        var part=target.mainHurtBox;
        var collider=part?part.collider:null;
        // Uses the hurtbox collider's closest point to this body when there is a collider, and the
        // target's core otherwise.
        Vector3 point=collider?collider!.ClosestPoint(body.corePosition):target.corePosition;
        // Fails when farther than 1.2 m plus this body's radius from that point, or when world
        // geometry blocks the line.
        if(Vector3.Distance(body.corePosition,point)>1.2F+body.radius||Physics.Linecast(body.corePosition,point,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))return false;
        anchor=part?part.transform:target.transform;
        // Takes the horizontal direction from target to this body; under 0.1 m it falls back to
        // this body's forward.
        var away=body.corePosition-target.corePosition;away.y=0;if(away.sqrMagnitude<.01F)away=body.transform.forward;
        // Rotates by -26 to +26 degrees from netId % 53, so several mites spread around one
        // target.
        away=Quaternion.AngleAxis(unchecked((int)(body.master.netId.Value%53UL)-26),Vector3.up)*away.normalized;
        // Projecting from beyond the collider's bounds back onto it lands the point on the
        // target's outer side.
        if(collider)point=collider!.ClosestPoint(point+away*(collider!.bounds.extents.magnitude+.3F));
        // Stored in anchor space so the point moves with the anchor, pushed out by 0.55 × radius
        // clamped to 0.1–0.35 m.
        localPoint=anchor.InverseTransformPoint(point+away*Mathf.Clamp(body.radius*.55F,.1F,.35F));
        localFacing=anchor.InverseTransformDirection(-away);
        // Attached is set before the states are captured so that a failed FollowAttachment can
        // call Detach to restore them.
        attached=true;aiWasEnabled=ai.enabled;ai.enabled=false;
        if(rigidbody)wasKinematic=rigidbody!.isKinematic;
        if(body.inputBank)body.inputBank.moveVector=Vector3.zero;
        if(body.characterMotor&&body.characterMotor!.Motor)
        {
            motorWasEnabled=body.characterMotor!.Motor!.enabled;body.characterMotor!.velocity=Vector3.zero;
            body.characterMotor!.Motor!.enabled=false;
        }
        if(rigidbody)rigidbody!.isKinematic=true;
        if(FollowAttachment())return true;
        Detach();return false;
    }

    internal bool FollowAttachment()
    {
        if(!attached||!anchor)return false;
        Vector3 point=anchor!.TransformPoint(localPoint),facing=anchor.TransformDirection(localFacing);
        // Position is set through the motor's SetPosition first, then the rigidbody, then the
        // transform.
        if(body.characterMotor&&body.characterMotor!.Motor)body.characterMotor!.Motor!.SetPosition(point);
        else if(rigidbody)rigidbody!.position=point;else body.transform.position=point;
        if(body.characterDirection)body.characterDirection!.forward=facing;
        return true;
    }

    internal void Detach()
    {
        if(!attached)return;
        // Resetting acquireAt to zero lets the next Seek re-acquire at once.
        attached=false;anchor=null;acquireAt=0;
        if(body&&body.characterMotor&&body.characterMotor!.Motor)body.characterMotor!.Motor!.enabled=motorWasEnabled;
        if(rigidbody)rigidbody!.isKinematic=wasKinematic;
        // Clears the enemy so the re-enabled AI picks a fresh target.
        if(ai){ai.enabled=aiWasEnabled;if(ai.currentEnemy!=null)ai.currentEnemy.gameObject=null;}
    }

    internal void Dispose(){Detach();if(waypoint)UnityEngine.Object.Destroy(waypoint!);}
}
