/*
 * A component that tints a character model crimson once and freezes its animator while the body
 * carries the Latched buff. LateUpdate retries Recolor every frame until it reports a change. It
 * touches animator speed only when the buff state differs from frozen. Crimson copies are cached
 * per source material in a static dictionary shared by every instance, and ReleaseColors destroys
 * them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

public sealed class ColinMitePose : MonoBehaviour
{
    internal static readonly Color Crimson = new Color(.93F, .027F, .041F);
    internal static Material? Fallback;
    static readonly Dictionary<Material, Material> reds = new Dictionary<Material,Material>();

    bool colored; RoR2.CharacterBody body=null!; Animator? animator;
    bool frozen; float runSpeed;

    void Awake()=>body=GetComponent<RoR2.CharacterBody>();

    void LateUpdate()
    {
        if(!body||!ColinContent.Latched)return;
        if(!colored)colored=Recolor();
        bool latched=body.HasBuff(ColinContent.Latched);
        // Only buff transitions get past here. If no animator is found, frozen stays unchanged and
        // the lookup runs again next frame.
        if(latched==frozen)return;
        if(!animator){
            var m=body.modelLocator?body.modelLocator.modelTransform:null;
            if(!m)return;
            animator=m.GetComponentInChildren<Animator>(); if(!animator)return;
        }
        // The speed is saved before the animator is stopped, so release restores the same rate.
        if(latched){runSpeed=animator.speed;animator.speed=0;}
        else animator.speed=runSpeed;
        frozen=latched;
    }

    bool Recolor()
    {
        var m=body.modelLocator?body.modelLocator.modelTransform:null;
        var model=m?m.GetComponent<RoR2.CharacterModel>():null;
        if(!model||model.baseRendererInfos==null||model.baseRendererInfos.Length==0)return false;
        var rendererInfos=model.baseRendererInfos; bool changed=false;
        for(int i=0;i<rendererInfos.Length;i++){
            var renderer=rendererInfos[i].renderer; if(!renderer)continue;
            var materials=renderer.sharedMaterials;
            for(int s=0;s<materials.Length;s++){
                // Slot 0 uses the renderer info's default material when it is set, so the tinted
                // material is the one the model treats as its base.
                var from=s==0&&rendererInfos[i].defaultMaterial?rendererInfos[i].defaultMaterial:materials[s];
                materials[s]=Red(from?from:Fallback!);
            }
            // Writing the copy back as defaultMaterial stops the model from reapplying the
            // untinted original.
            if(materials.Length>0){rendererInfos[i].defaultMaterial=materials[0];renderer.sharedMaterials=materials;changed=true;}
        }
        model.baseRendererInfos=rendererInfos;
        return changed;
    }

    static Material Red(Material from)
    {
        if(reds.TryGetValue(from,out var copy))return copy;
        // A material with none of the three colour properties is replaced by a copy of Fallback,
        // and only the source's main texture is carried over.
        copy=GartatiaMaterials.OpaqueCopy(from.HasProperty("_Color")||from.HasProperty("_BaseColor")||from.HasProperty("_TintColor")?from:Fallback!,
            "Colin · crimson infestor",Crimson);
        if(from.HasProperty("_MainTex") && copy.HasProperty("_MainTex") && from.GetTexture("_MainTex"))
            copy.SetTexture("_MainTex",from.GetTexture("_MainTex"));
        foreach(var p in new[]{"_Color","_BaseColor","_TintColor","_EmColor","_EmissionColor","_RimColor","_FresnelColor"}) if(copy.HasProperty(p)) copy.SetColor(p,Crimson);
        // Keyed by source material, so each material is copied once across all models.
        reds.Add(from,copy); return copy;
    }

    internal static void ReleaseColors()
    {
        foreach(var material in reds.Values) if(material) Destroy(material);
        reds.Clear();
    }
}
