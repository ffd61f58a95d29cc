/*
 * Registers a shade character made by cloning the Gartatia body and master prefabs, and an entity
 * state that requests a teleport. The body is weak, harmless and jumpless and gets ShadeBodyVisual
 * and ShadeLocomotion. The master has its AI removed or disabled and its state machines set to
 * idle. Register throws if any content registration is rejected.
 */
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

internal static class ShadeContent
{
    internal static GameObject MasterPrefab;

    internal static void Register(GameObject gartatiaBody, GameObject gartatiaMaster)
    {
        // The state is registered before any cloning, so a rejection stops setup before any prefab
        // is made.
        ContentAddition.AddEntityState<PathOfShadowsState>(out bool stateRegistered);
        if (!stateRegistered)
            throw new System.InvalidOperationException("Path of Shadows state registration rejected.");
        GameObject body = PrefabAPI.InstantiateClone(gartatiaBody, "SysavanShadeBody", true);
        CharacterBody bodyComponent = body.GetComponent<CharacterBody>();
        bodyComponent.baseNameToken = "SYSAVAN_SHADE_NAME";
        bodyComponent.subtitleNameToken = "";
        // 80 health plus 24 per level, no regen, zero damage, and no jumps.
        bodyComponent.baseMaxHealth = 80f; bodyComponent.levelMaxHealth = 24f;
        bodyComponent.baseRegen = 0f; bodyComponent.levelRegen = 0f;
        bodyComponent.baseDamage = 0f; bodyComponent.levelDamage = 0f;
        bodyComponent.baseMoveSpeed = 6f; bodyComponent.baseJumpCount = 0;
        bodyComponent.preferredPodPrefab = null;
        GartatiaSkinFactory.AssignClone(body);
        body.AddComponent<ShadeBodyVisual>();
        body.AddComponent<ShadeLocomotion>();
        MasterPrefab = PrefabAPI.InstantiateClone(gartatiaMaster, "SysavanShadeMaster", true);
        MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = body;
        // With its skill drivers destroyed, AI disabled and state machines idle, the shade master
        // takes no action on its own.
        foreach (AISkillDriver driver in MasterPrefab.GetComponents<AISkillDriver>())
            Object.DestroyImmediate(driver);
        foreach (BaseAI ai in MasterPrefab.GetComponents<BaseAI>())
            ai.enabled = false;
        foreach (EntityStateMachine machine in MasterPrefab.GetComponents<EntityStateMachine>())
        {
            machine.initialStateType = new(typeof(EntityStates.Idle));
            machine.mainStateType = new(typeof(EntityStates.Idle));
        }
        // If the body is rejected, the master is never added.
        if (!ContentAddition.AddBody(body) || !ContentAddition.AddMaster(MasterPrefab))
            throw new System.InvalidOperationException("Shade body/master registration rejected.");
    }
}

public sealed class ShadeBodyVisual : MonoBehaviour
{
    bool bound;
    Material[] owned = System.Array.Empty<Material>();
    void LateUpdate()
    {
        // Retries every frame until the model and its renderer infos exist, then recolours once.
        if (bound) return;
        ModelLocator locator = GetComponent<ModelLocator>();
        if (!locator || !locator.modelTransform) return;
        CharacterModel model = locator.modelTransform.GetComponent<CharacterModel>();
        if (!model || model.baseRendererInfos is null) return;
        CharacterModel.RendererInfo[] infos = model.baseRendererInfos;
        owned = new Material[infos.Length];
        for (int i = 0; i < infos.Length; i++)
        {
            Renderer renderer = infos[i].renderer;
            // Slots without a renderer or material stay null in owned.
            if (!renderer || !infos[i].defaultMaterial) continue;
            // Eye renderers get a purple glow. Everything else becomes near-black with no
            // emission.
            bool eye = TakaAssets.IsEyeRenderer(renderer);
            Material material = GartatiaMaterials.OpaqueCopy(infos[i].defaultMaterial, "Shade_" + renderer.name,
                eye ? new Color(0.6f, 0.25f, 0.85f) : new Color(0.008f, 0.004f, 0.014f));
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", eye ? new Color(0.35f, 0.08f, 0.6f) : Color.black);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", eye ? 0.7f : 0f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", eye ? new Color(0.25f, 0.05f, 0.4f) : Color.black);
            owned[i] = material;
            // Updating the default material as well as the renderer keeps the copies in place when
            // CharacterModel reapplies its defaults.
            infos[i].defaultMaterial = material;
            renderer.sharedMaterial = material;
        }
        // RendererInfo is a struct, so the edited array is assigned back.
        model.baseRendererInfos = infos;
        bound = true;
    }

    void OnDestroy()
    {
        // Destroys only the copies this component made.
        foreach (Material material in owned)
            if (material) Destroy(material);
    }
}

public sealed class PathOfShadowsState : EntityStates.BaseSkillState
{
    public override void OnEnter()
    {
        base.OnEnter();
        // Only the authority decides. Every instance still returns to its main state below.
        if (!isAuthority) return;
        GartatiaProgressionRuntime? runtime = GartatiaProgressionRuntime.Instance;
        uint destination = characterBody ? ShadeWorld.Select(characterBody) : 0u;
        // A teleport is requested when a runtime exists and ShadeWorld.Select gives a nonzero
        // destination. Otherwise the utility charge spent on the cast is given back.
        if (runtime != null && characterBody && destination != 0)
            runtime.RequestTeleport(characterBody.master, destination);
        else if (skillLocator && skillLocator.utility)
            skillLocator.utility.AddOneStock();
        outer.SetNextStateToMain();
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Any;
}
