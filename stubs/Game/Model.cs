// A stand-in for the host, not the host: the character model (renderers, visibility, overlays, heal flash), skins and aim animation. Rendering does nothing; the state is kept. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

    /// <summary>A material shown over a character model for a while; the model holds the list (none in the stand-in).</summary>
    public class TemporaryOverlayInstance { }

    /// <summary>
    /// The model's renderers and how the body looks: visibility from the invisibility count and the cloak buff, the cloak's
    /// overlays, and a heal flash that rises when health goes up and fades (the colour applied is kept in currentHealFlashColor).
    /// </summary>
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer; public Material defaultMaterial; public AssetReferenceT<Material> defaultMaterialAddress; public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays; public bool hideOnDeath;
        }
        [Serializable] public struct LightInfo { }

        public static Color healFlashColor = Color.green;
        public static Material gummyCloneMaterial = Overlay("matGummyClone"), energyShieldMaterial = Overlay("matEnergyShield"), voidShieldMaterial = Overlay("matVoidShield"),
            shieldBoosterOverlay = Overlay("matShieldBoosterOverlay"), voidShieldBoosterOverlay = Overlay("matVoidShieldBoosterOverlay"), cloakedMaterial = Overlay("matCloaked"), revealedMaterial = Overlay("matRevealed");
        static Material Overlay(string name) => new Material(Shader.Find("Standard")) { name = name };

        public CharacterBody body; public ItemDisplayRuleSet itemDisplayRuleSet; public bool autoPopulateLightInfos; public int invisibilityCount;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public List<TemporaryOverlayInstance> temporaryOverlays;
        private SkinnedMeshRenderer mainSkinnedMeshRenderer;
        private float healFlashValue;
        public Color currentHealFlashColor { get; private set; }
        readonly List<Material> currentOverlays = new List<Material>();
        readonly List<Material> shownOverlays = new List<Material>();
        VisibilityLevel? shownVisibility; bool shownAlive;
        float lastHealth = -1f;

        public SkinnedMeshRenderer mainSkinnedMeshRendererView => mainSkinnedMeshRenderer;
        public VisibilityLevel visibility
        {
            get
            {
                if (invisibilityCount > 0) return VisibilityLevel.Invisible;
                if (body && body.hasCloakBuff) return body.healthComponent && body.healthComponent.timeSinceLastHit < 1.5f ? VisibilityLevel.Revealed : VisibilityLevel.Cloaked;
                return VisibilityLevel.Visible;
            }
        }

        void Awake()
        {
            if (!mainSkinnedMeshRenderer) mainSkinnedMeshRenderer = baseRendererInfos.Select(i => i.renderer).OfType<SkinnedMeshRenderer>().FirstOrDefault();
        }

        void LateUpdate()
        {
            var health = body ? body.healthComponent : null;
            if (health)
            {
                if (lastHealth >= 0f && health.health > lastHealth + .01f) healFlashValue = 1f;
                lastHealth = health.health;
            }
            healFlashValue = Math.Max(0f, healFlashValue - Time.deltaTime * 2f);
            UpdateMaterials();
        }

        /// <summary>What each renderer would show this frame: the heal flash and the cloak's overlays.</summary>
        private void UpdateMaterials()
        {
            Color flash = healFlashColor;
            float amount = healFlashValue;
            flash.a *= amount;
            currentHealFlashColor = flash;
            currentOverlays.Clear();
            var health = body ? body.healthComponent : null;
            var v = visibility;
            if (v == VisibilityLevel.Cloaked && cloakedMaterial) currentOverlays.Add(cloakedMaterial);
            if (v == VisibilityLevel.Revealed && revealedMaterial) currentOverlays.Add(revealedMaterial);
            // The overlays are drawn as extra material slots after each renderer's own material; they are put on when they change.
            bool changed = !currentOverlays.SequenceEqual(shownOverlays);
            if (changed) { shownOverlays.Clear(); shownOverlays.AddRange(currentOverlays); }
            // Renderers are switched only when the visibility or death that they follow changes.
            bool alive = !(health && !health.alive), shown = v != shownVisibility || alive != shownAlive;
            shownVisibility = v; shownAlive = alive;
            foreach (var info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                if (shown) info.renderer.enabled = v != VisibilityLevel.Invisible && !(info.hideOnDeath && !alive);
                if (changed && !info.ignoreOverlays)
                    info.renderer.sharedMaterials = new[] { info.defaultMaterial ? info.defaultMaterial : info.renderer.sharedMaterial }.Concat(currentOverlays).ToArray();
            }
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public struct GameObjectActivation { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>(); public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>(); public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>(); public CharacterModel.LightInfo[] lightReplacements = Array.Empty<CharacterModel.LightInfo>();
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken; public Sprite icon; public GameObject rootObject; public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams; public AssetReferenceT<SkinDefParams> skinDefParamsAddress; public SkinDefParams optimizedSkinDefParams; public AssetReferenceT<SkinDefParams> optimizedSkinDefParamsAddress;
        /// <summary>
        /// Puts the skin's materials and meshes on the model. The skin names objects of its
        /// rootObject; on a copy of that model (an instantiated body) they are the objects at the same paths.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            var p = optimizedSkinDefParams ? optimizedSkinDefParams : skinDefParams; if (!p || !modelObject) return;
            var model = modelObject.GetComponent<CharacterModel>();
            var infos = (p.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>()).Select(i => { i.renderer = On(i.renderer, modelObject); return i; }).ToArray();
            if (model && infos.Length > 0) model.baseRendererInfos = infos;
            foreach (var info in infos) if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
            foreach (var m in p.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>()) if (On(m.renderer, modelObject) is SkinnedMeshRenderer s) s.sharedMesh = m.mesh;
        }
        T On<T>(T part, GameObject modelObject) where T : Component
        {
            if (!part || !rootObject || rootObject == modelObject) return part;
            var path = new List<string>();
            for (var t = part.transform; t != rootObject.transform; t = t.parent) { if (!t) return part; path.Insert(0, t.name); }
            var at = modelObject.transform.Find(string.Join("/", path));
            return at ? at.GetComponent(part.GetType()) as T : null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>(); public int currentSkinIndex = -1;
        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            currentSkinIndex = skinIndex; skins[skinIndex].Apply(gameObject);
        }
        void Start() { if (currentSkinIndex < 0 && skins != null && skins.Length > 0) ApplySkin(0); }
    }

    /// <summary>Turns the model toward the aim; the angles are kept, nothing is animated.</summary>
    public class AimAnimator : MonoBehaviour
    {
        public InputBankTest inputBank; public CharacterDirection directionComponent;
        public float pitchRangeMin, pitchRangeMax, yawRangeMin, yawRangeMax, pitchGiveupRange, yawGiveupRange, giveupDuration;
    }

    /// <summary>A worm's body segments and impact behaviour; the values are kept, nothing moves.</summary>
    public class WormBodyPositions2 : MonoBehaviour
    {
        public float[] segmentLengths;
        public float spawnDepth, undergroundTestYOffset, jawOpenDistance, jawClosedDistance, blastAttackRadius;
        public bool shouldFireMeatballsOnEnter, shouldFireMeatballsOnExit, shouldFireMeatballsOnImpact, shouldFireBlastAttackOnImpact;
    }
}
