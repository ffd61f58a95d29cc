/*
 * Switches a Gartatia model between a four-part starter outfit built at runtime and the model's
 * existing renderers. Load reads the four part meshes from a directory, and it must run before
 * Attach, which indexes those meshes by position. Attach creates one skinned renderer per part,
 * bound to the model's bones and given a tinted opaque material, and then adds this component.
 * Each LateUpdate, Refresh chooses a look from the lobby flag, the body's name token and the cloak
 * buff. Only when that choice changes does it toggle forceRenderingOff and point the model's main
 * renderer at the visible set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration {
    public sealed class GartatiaStartingForm : MonoBehaviour {
        [SerializeField] private SkinnedMeshRenderer[] starter = Array.Empty<SkinnedMeshRenderer>();
        [SerializeField] private SkinnedMeshRenderer[] nebula = Array.Empty<SkinnedMeshRenderer>();
        [SerializeField] private SkinnedMeshRenderer cloakedMain;
        [SerializeField] private bool lobby;
        /// <summary>
        /// names and colors are parallel arrays: index i gives the part's object name, its mesh
        /// file "&lt;name&gt;.zmesh" and its tint.
        /// </summary>
        private static readonly string[] names = { "StarterShirt", "StarterSkin", "StarterTrousers", "StarterLeather" };
        private static readonly Color[] colors = {
            new Color(.18f,.23f,.27f), new Color(.64f,.45f,.32f), new Color(.105f,.11f,.12f), new Color(.12f,.075f,.045f) };
        /// <summary>
        /// This array is shared by all instances and filled by Load.
        /// </summary>
        private static AuthoredSkin[] meshes = Array.Empty<AuthoredSkin>();
        private CharacterModel model;
        /// <summary>
        /// Null means no look has been applied yet, so the next Refresh always applies one.
        /// </summary>
        private bool? shown;

        internal static void Load(string directory) {
            meshes = names.Select(n => AuthoredSkin.Load(Path.Combine(directory, n + ".zmesh"), "Gartatia" + n)).ToArray();
            GartatiaArrivalFigure.Load(directory);
        }

        internal static void Attach(GameObject root, Dictionary<string, Transform> bones, Material template, bool lobby) {
            GartatiaStartingForm form = root.AddComponent<GartatiaStartingForm>();
            form.lobby = lobby;
            form.cloakedMain = bones["SasukeBody"].GetComponent<SkinnedMeshRenderer>();
            // The cloaked set is every skinned renderer under the root at this point except the
            // three named ones. It is captured before the starter parts are created, so it never
            // includes them.
            form.nebula = root.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.name != "SasukeGear" && r.name != "GartatiaDoomDagger" && r.name != "GartatiaDoomCrystal").ToArray();
            form.starter = new SkinnedMeshRenderer[names.Length];
            for (int i = 0; i < names.Length; i++) {
                // Each part takes the root's layer so that it renders with the rest of the model.
                GameObject part = new GameObject(names[i]) { layer = root.layer };
                part.transform.SetParent(root.transform, false);
                SkinnedMeshRenderer r = part.AddComponent<SkinnedMeshRenderer>();
                meshes[i].Assign(r, bones);
                r.sharedMaterial = GartatiaMaterials.OpaqueCopy(template, names[i], colors[i]);
                form.starter[i] = r;
            }
            // Each form starts in the starter outfit, with the cloaked renderers hidden.
            form.Show(false);
            if (lobby) GartatiaArrivalFigure.SetMaterials(template, form.starter.Select(r => r.sharedMaterial).ToArray());
        }

        /// <summary>
        /// Resetting shown forces the look to be reapplied after the component is re-enabled.
        /// </summary>
        private void OnEnable() { model = GetComponent<CharacterModel>(); shown = null; Refresh(); }
        private void LateUpdate() { Refresh(); }
        private void Refresh() {
            if (!model || !cloakedMain || starter.Length == 0) return;
            CharacterBody body = model.body;
            // Lobby figures always show the starter outfit; any other body shows the cloaked look,
            // and Gartatia or the clone show it only while holding the cloak buff.
            bool useNebula = !lobby && body &&
                (!(body.baseNameToken == "SYSAVAN_GARTATIA_NAME" || body.baseNameToken == "SYSAVAN_COLIN_CLONE") ||
                 (GartatiaGear.CloakForm && body.HasBuff(GartatiaGear.CloakForm)));
            // While shown is null the comparison is false, so the first pass always falls through.
            if (useNebula == shown) return;
            Show(useNebula);
            // In the starter look, the first part (StarterShirt) becomes the model's main
            // renderer.
            GartatiaModelAccess.SetMainRenderer(model, useNebula ? cloakedMain : starter[0]);
            shown = useNebula;
        }
        private void Show(bool useNebula) {
            foreach (SkinnedMeshRenderer renderer in starter) renderer.forceRenderingOff = useNebula;
            foreach (SkinnedMeshRenderer renderer in nebula) renderer.forceRenderingOff = !useNebula;
        }
    }
}
