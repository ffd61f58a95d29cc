/*
 * Builds a single-skin SkinDef for a model at runtime and installs it on the model's
 * ModelSkinController. It first checks that the CharacterModel and every renderer it lists belong
 * to that model. AssignClone finds the model through a body's ModelLocator and names the skin
 * after the body, then hands off to Assign, which does the checks and the building. The skin's
 * renderer infos are a copy of the model's base renderer infos. Its mesh replacements map each
 * skinned renderer to the mesh it already shares, so applying the skin keeps the current look.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Sysavan.Gartatia.Integration {
    internal static class GartatiaSkinFactory {
        /// <summary>
        /// The body must have a ModelLocator whose model transform also carries the CharacterModel;
        /// a body named "X" gets the catalog name "X_Default".
        /// </summary>
        internal static void AssignClone(GameObject body) {
            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            Assign(model, model.GetComponent<CharacterModel>(), body.name + "_Default");
        }

        internal static void Assign(GameObject model, CharacterModel cm, string catalogName = null) {
            if (!model) throw new ArgumentNullException(nameof(model));
            // The CharacterModel has to sit on the root itself, because that same root becomes the
            // skin's rootObject.
            if (!cm || cm.gameObject != model) throw new ArgumentException("Skin CharacterModel must belong to its root.", nameof(cm));
            CharacterModel.RendererInfo[] infos = cm.baseRendererInfos;
            if (infos == null || infos.Length == 0) throw new InvalidOperationException("Gartatia skin has no renderer bindings.");
            // Every check throws before any SkinDef or controller is created, so a failed call
            // leaves the model unchanged.
            foreach (CharacterModel.RendererInfo info in infos)
                if (!info.renderer || !info.renderer.transform.IsChildOf(model.transform)) throw new InvalidOperationException("Gartatia skin renderer belongs to a missing or different model.");
            SkinDef def = ScriptableObject.CreateInstance<SkinDef>();
            // Without a catalogName, a model named "X" gets the skin name "Gartatia_X".
            def.name = catalogName ?? "Gartatia_" + model.name;
            def.nameToken = "SYSAVAN_GARTATIA_NAME";
            def.rootObject = model;
            def.baseSkins = Array.Empty<SkinDef>();
            SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.name = def.name + "_Params";
            // The array is cloned so that replacing entries in cm.baseRendererInfos later does not
            // alter the skin's array.
            skinParams.rendererInfos = (CharacterModel.RendererInfo[])infos.Clone();
            // Passing true includes renderers on inactive children, so parts hidden at this moment
            // are still covered.
            skinParams.meshReplacements = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Select(r => new SkinDefParams.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray();
            skinParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
            skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            // The regular and optimized params refer to the same object.
            def.skinDefParams = skinParams; def.optimizedSkinDefParams = skinParams;
            ModelSkinController controller = model.GetComponent<ModelSkinController>();
            if (!controller) controller = model.AddComponent<ModelSkinController>();
            // Any skins the controller already had are replaced, leaving this one as index 0 and
            // the only choice.
            controller.skins = new[] { def };
        }
    }
}
