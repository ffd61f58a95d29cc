/*
 * Each LateUpdate reads shared overlay materials from static CharacterModel fields found by
 * reflection. It makes one tinted copy per original and swaps each original it finds on the
 * model's renderers for that copy. A late execution order lets this LateUpdate run after scripts
 * at the default order. Trails are hidden and cleared whenever the model is not Revealed. On any
 * exception it logs once, puts the originals back and disables itself; OnDisable also restores
 * them, and OnDestroy destroys the copies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace Sysavan.Gartatia.Integration {
    /// <summary>Preserves native RoR2 buff behaviour while rendering its own status overlays in a Gartatia material.</summary>
    [DefaultExecutionOrder(10000)]
    public sealed class GartatiaStatusAppearance : MonoBehaviour {
        /// <summary>
        /// These field names are looked up once in Awake; any name that is missing or is not a
        /// Material field is skipped.
        /// </summary>
        private static readonly string[] Names = {
            "energyShieldMaterial", "voidShieldMaterial", "shieldBoosterOverlay",
            "voidShieldBoosterOverlay", "cloakedMaterial", "revealedMaterial"
        };
        /// <summary>
        /// Maps each original material to its tinted copy, for swapping in LateUpdate and swapping
        /// back in Restore.
        /// </summary>
        private readonly Dictionary<Material, Material> replacements = new Dictionary<Material, Material>();
        /// <summary>
        /// A reused buffer, so reading shared materials allocates no new list per renderer each
        /// frame.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly List<FieldInfo> fields = new List<FieldInfo>();
        private CharacterModel model;
        private TrailRenderer[] trails = Array.Empty<TrailRenderer>();
        private bool warned;

        private void Awake() {
            model = GetComponent<CharacterModel>();
            foreach (string name in Names) {
                // Only static fields are searched, which is why GetValue(null) can read them
                // later.
                FieldInfo field = typeof(CharacterModel).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null && field.FieldType == typeof(Material)) fields.Add(field);
            }
        }

        private void Start() { trails = GetComponentsInChildren<TrailRenderer>(true); }

        private void LateUpdate() {
            if (!model) return;
            try {
                foreach (FieldInfo field in fields) {
                    Material original = field.GetValue(null) as Material;
                    // A copy is made lazily, once per distinct original, so a field that later
                    // holds a different material gets its own copy.
                    if (original != null && original && !replacements.ContainsKey(original)) replacements.Add(original, ShadowCopy(original));
                }
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos) {
                    if (!info.renderer) continue;
                    materials.Clear(); info.renderer.GetSharedMaterials(materials);
                    bool changed = false;
                    for (int i = 0; i < materials.Count; i++) {
                        // Copies are never keys, so a slot that was already swapped finds no match
                        // and the renderer is not rewritten.
                        if (materials[i] && replacements.TryGetValue(materials[i], out Material copy)) {
                            materials[i] = copy; changed = true;
                        }
                    }
                    // The renderer is written back only when at least one slot was replaced.
                    if (changed) info.renderer.sharedMaterials = materials.ToArray();
                }
                bool revealed = model.visibility == VisibilityLevel.Revealed;
                foreach (TrailRenderer trail in trails) {
                    if (!trail) continue;
                    trail.forceRenderingOff = !revealed;
                    // Clearing drops the points already recorded, so the trail does not draw a
                    // streak across the hidden stretch when it reappears.
                    if (!revealed) trail.Clear();
                }
            } catch (Exception e) {
                if (!warned) GartatiaPlugin.Error("Gartatia status appearance disabled; native effects retained: " + e.Message);
                warned = true;
                Restore(); enabled = false;
            }
        }

        private static Material ShadowCopy(Material original) {
            // A copy owns its tint.
            Material copy = new Material(original) { name = "GartatiaShadow_" + original.name };
            foreach (string property in new[] { "_Color", "_TintColor", "_FresnelColor", "_EmColor" })
                if (copy.HasProperty(property)) { Color color = copy.GetColor(property); copy.SetColor(property, new Color(0.22f, 0.16f, 0.27f, color.a)); }
            return copy;
        }

        private void Restore() {
            if (model && model.baseRendererInfos != null)
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos) {
                    if (!info.renderer) continue;
                    Material[] current = info.renderer.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < current.Length; i++) {
                        foreach (KeyValuePair<Material, Material> pair in replacements) {
                            // Each slot is matched against every copy by linear search and
                            // reverted to its original.
                            if (current[i] == pair.Value) { current[i] = pair.Key; changed = true; break; }
                        }
                    }
                    if (changed) info.renderer.sharedMaterials = current;
                }
            // Trails are switched back on whatever the current visibility.
            foreach (TrailRenderer trail in trails) if (trail) trail.forceRenderingOff = false;
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() {
            // The copies were created by this component, so they are destroyed here.
            foreach (Material copy in replacements.Values) if (copy) UnityEngine.Object.Destroy(copy);
            replacements.Clear();
        }
    }
}
