/*
 * Lets an airborne player with the Wings buff steer vertically while holding jump. Eligible checks
 * run, health, motor and input state, and rejects the case where any given state machine is in a
 * plunge or reaper state. TryFly then eases vertical velocity toward a target set by aim pitch.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.EventSystems;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration{
internal static class GartatiaGoldFlight{
    internal static bool Eligible(CharacterBody b,EntityStateMachine[] machines){
        if(!GartatiaGear.Wings||!b.HasBuff(GartatiaGear.Wings)||!Run.instance||
            Run.instance.isRunStopwatchPaused||!b.isPlayerControlled||
            !b.healthComponent||!b.healthComponent.alive||!b.characterMotor||
            b.characterMotor.isGrounded||!b.inputBank||!b.inputBank.jump.down)return false;
        foreach(EntityStateMachine m in machines)if(m&&(m.state is DoomPlungeState||
            m.state is DoomPlungeLandState||m.state is HandOfReaperState||
            m.state is ReaperTravelState||m.state is ReaperGatherState))return false;
        return ReaperAnchor.Finite(b.characterMotor.velocity);
    }
    internal static bool TryFly(CharacterBody b,EntityStateMachine[] machines){
        if(!Eligible(b,machines))return false;
        Vector3 v=b.characterMotor.velocity;
        // Aim y of 0.5 gives goal 5, and goal is capped at ±8. At a 0.02 s fixed step, v.y moves
        // at most 0.9 per call.
        float goal=Mathf.Clamp(b.inputBank.aimDirection.y*10f,-8f,8f),
            step=45f*Time.fixedDeltaTime;v.y=Mathf.MoveTowards(v.y,goal,step);
        b.characterMotor.velocity=v;return true;
    }
}
}
