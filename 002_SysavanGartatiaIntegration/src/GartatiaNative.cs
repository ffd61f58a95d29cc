/*
 * Defines two skills and a UI pointer handler. GartatiaInterfaceSkill can never execute.
 * AwakenedReaperSkill is ready and usable only when the owner's progress includes HandOfTheReaper
 * and the base checks also pass. GartatiaInterfaceTarget forwards pointer enter and left clicks to
 * assigned callbacks.
 */
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Skills;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration{
public sealed class GartatiaInterfaceSkill:SkillDef{
    public override bool CanExecute(GenericSkill slot)=>false;
}
public sealed class AwakenedReaperSkill:SkillDef{
    public override bool IsReady(GenericSkill slot)=>HasPower(slot)&&base.IsReady(slot);
    public override bool CanExecute(GenericSkill slot)=>HasPower(slot)&&base.CanExecute(slot);
    static bool HasPower(GenericSkill slot){
        if(!slot.characterBody||!slot.characterBody.master)return false;
        var runtime=GartatiaProgressionRuntime.Instance;if(!runtime||!Run.instance)return false;
        uint masterId=slot.characterBody.master.netId.Value;
        // On the server, the player's own progress record decides.
        if(NetworkServer.active&&runtime.Players.TryGetValue(masterId,out var state))
            return state.Progress.Snapshot().Has(AbilityId.HandOfTheReaper);
        // Clients use the replicated view, and only if it was recorded for the current run's
        // network id, so a view from another run grants nothing.
        return runtime.Views.TryGetValue(masterId,out var view)&&
            view.RunNetwork==Run.instance.netId.Value&&view.Snapshot().Has(AbilityId.HandOfTheReaper);
    }
}
public sealed class GartatiaInterfaceTarget:MonoBehaviour,IPointerEnterHandler,IPointerClickHandler{
    internal Action Hover,Click;
    public void OnPointerEnter(PointerEventData _)=>Hover?.Invoke();
    public void OnPointerClick(PointerEventData e){
        // Right and middle clicks are ignored, while hover fires for any pointer.
        if(e.button==PointerEventData.InputButton.Left)Click?.Invoke();
    }
}
}
