/*
 * Blanks the built-in heal flash on shielded Gartatia bodies. Install finds every CharacterModel
 * method whose IL reads the static heal flash color and patches those methods with the FilterReads
 * transpiler. The patched code hands each color read and heal flash value read to ColorFor or
 * AmountFor along with the model. Those return clear and zero while ShieldedGartatia holds, and
 * otherwise return the value unchanged.
 */
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Sysavan.Gartatia.Core;

namespace Sysavan.Gartatia.Integration{
internal static class GartatiaHealFlash{
    private static readonly System.Reflection.FieldInfo healColor=typeof(RoR2.CharacterModel)
        .GetField("healFlashColor",System.Reflection.BindingFlags.Static|
            System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);
    private static readonly System.Reflection.FieldInfo healAmount=typeof(RoR2.CharacterModel)
        .GetField("healFlashValue",System.Reflection.BindingFlags.Instance|
            System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);
    private static Harmony hooks;

    internal static void Install(){
        // Install does nothing once hooks is set, so repeated calls never patch twice.
        if(hooks!=null)return;
        try{
            var methods=typeof(RoR2.CharacterModel).GetMethods(
                System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|
                System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.DeclaredOnly)
                .Where(UsesHealColor).ToArray();
            // Throwing here sends the no-match case into the catch block, so it is logged as a
            // warning like any other failure.
            if(methods.Length==0)throw new System.MissingMemberException("native heal flash color consumer");
            hooks=new Harmony("sysavan.gartatia.shieldhealflash");
            var filter=new HarmonyMethod(typeof(GartatiaHealFlash),nameof(FilterReads));
            foreach(var m in methods)hooks.Patch(m,transpiler:filter);
            GartatiaPlugin.Log("Gartatia shield heal flash filter active on "+string.Join(", ",methods.Select(t=>t.Name))+".");
        }catch(System.Exception e){Uninstall();GartatiaPlugin.Warning("Gartatia shield heal flash filter unavailable: "+e.Message);}
    }

    internal static bool UsesHealColor(System.Reflection.MethodInfo method){
        // Metadata tokens only identify a field within its own module, so methods from other
        // modules cannot match.
        if(healColor==null||method.Module!=healColor.Module)return false;
        var il=method.GetMethodBody()?.GetILAsByteArray();
        if(il==null)return false;
        int token=healColor.MetadataToken;
        // Scans the raw IL bytes for the ldsfld opcode byte followed by the field's 4-byte token.
        // The bound i+4 keeps all four operand bytes inside the array.
        for(int i=0;i+4<il.Length;++i)if(il[i]==System.Reflection.Emit.OpCodes.Ldsfld.Value&&
            BitConverter.ToInt32(il,i+1)==token)return true;
        return false;
    }

    internal static IEnumerable<HarmonyLib.CodeInstruction> FilterReads(IEnumerable<HarmonyLib.CodeInstruction> instructions){
        var sequence=instructions.ToList();
        if(!sequence.Any(i=>i.opcode==System.Reflection.Emit.OpCodes.Ldsfld&&
            object.Equals(i.operand,healColor))){foreach(var pass in sequence)yield return pass;yield break;}
        var colorFilter=typeof(GartatiaHealFlash).GetMethod(nameof(ColorFor),
            System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static);
        var amountFilter=typeof(GartatiaHealFlash).GetMethod(nameof(AmountFor),
            System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static);
        foreach(var instruction in sequence){
            // Each original instruction is kept. After a matching load, ldarg_0 pushes the model
            // (this) and the filter call takes the loaded value and the model and leaves its
            // result in its place on the stack.
            yield return instruction;
            bool color=instruction.opcode==System.Reflection.Emit.OpCodes.Ldsfld&&object.Equals(instruction.operand,healColor);
            bool amount=instruction.opcode==System.Reflection.Emit.OpCodes.Ldfld&&object.Equals(instruction.operand,healAmount);
            if(!color&&!amount)continue;
            yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            yield return new HarmonyLib.CodeInstruction(
                System.Reflection.Emit.OpCodes.Call,color?colorFilter:amountFilter);
        }
    }

    private static bool ShieldedGartatia(RoR2.CharacterModel model){
        var body=model.body;if(!GartatiaProgressionRuntime.IsGartatia(body))return false;
        var health=body.healthComponent;if(!health)return false;
        // Shield or barrier above zero counts on its own. Otherwise the Blessing or Bounty buff is
        // enough, and each is checked only if its buff def is set.
        if(health.shield>0f||health.barrier>0f)return true;
        return GartatiaGear.Blessing&&body.HasBuff(GartatiaGear.Blessing)||
            GartatiaGear.Bounty&&body.HasBuff(GartatiaGear.Bounty);
    }

    internal static Color ColorFor(Color native,RoR2.CharacterModel model)=>
        ShieldedGartatia(model)?Color.clear:native;

    internal static float AmountFor(float native,RoR2.CharacterModel model)=>
        ShieldedGartatia(model)?0f:native;

    /// <summary>
    /// Passing this instance's id removes only the patches it applied.
    /// </summary>
    internal static void Uninstall(){hooks?.UnpatchAll(hooks.Id);hooks=null;}
}
}
