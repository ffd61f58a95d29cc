/*
 * Builds and registers Gartatia's summoned companions: a small mite cloned from an insect body, a
 * blood clone of Gartatia, a half-size golem mummy and a quarter-size magma worm beast, plus two
 * hidden buffs. Register must run before the catalogs are built, and Install after, because
 * Install looks every prefab up in the body and master catalogs and hooks the regeneration stat.
 * BindLeader ties each spawned master's AI to its owner and starts the mite's latching logic.
 * ColinFormAppearance recolours a spawned model once it exists, and ColinMiteHunt runs the mite's
 * server-side seek, latch and feed cycle. Uninstall undoes the hook and frees the shared
 * materials.
 */
using System;
using EntityStates;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using Sysavan.Gartatia.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Sysavan.Gartatia.Integration
{
    internal static class ColinContent
    {
        /// <summary>
        /// Set only at the end of Install, after every required catalog check has passed, and
        /// cleared first in Uninstall.
        /// </summary>
        internal static bool Ready { get; private set; }
        /// <summary>
        /// Mite and Clone are required, and Install throws without them; Mummy and Beast may stay
        /// null if their registration failed or CheckAlternate drops them.
        /// </summary>
        internal static GameObject Mite = null, Clone = null, Mummy = null, Beast = null;
        static GameObject miteBody;
        /// <summary>
        /// Stays None until Install looks it up, so BindLeader cannot start mite hunting before
        /// Install has run.
        /// </summary>
        static BodyIndex miteIndex = BodyIndex.None;
        /// <summary>
        /// Hidden stacking buff whose stack count carries the biomass value written by SetInternal
        /// and read back in Stats.
        /// </summary>
        static BuffDef regeneration;
        /// <summary>
        /// Hidden marker that ColinMiteHunt sets to one stack while a mite is attached and to zero
        /// when it lets go.
        /// </summary>
        internal static BuffDef Latched;

        /// <summary>
        /// Errors are logged rather than thrown, so a failed registration only shows up later when
        /// Install finds Mite or Clone missing.
        /// </summary>
        internal static void Register(GameObject gartatia, GameObject groundMaster, Material fallback)
        {
            try
            {
                // Set before any prefab work because ColinFormAppearance.Surface builds every
                // replacement material from this one.
                ColinMitePose.Fallback = fallback;
                RegisterPrefabs(gartatia, groundMaster);
            }
            catch (Exception error) { GartatiaPlugin.Error("Colin prefab registration failed: " + error); }
        }

        static void RegisterPrefabs(GameObject gartatia, GameObject groundMaster)
        {
            GameObject insect = null;
            try
            {
                // Looks for a body in three places: the addressable Void Infestor, then its legacy
                // resource path, then the base-game Beetle, and throws only if all three give
                // nothing.
                var handle = Addressables.LoadAssetAsync<GameObject>(
                    "RoR2/DLC1/EliteVoid/VoidInfestorBody.prefab");
                insect = handle.WaitForCompletion();
            }
            catch (Exception error) { GartatiaPlugin.Warning("Void Infestor address unavailable: " + error.Message); }
            if (!insect) insect = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/VoidInfestorBody");
            bool fallback = !insect;
            if (fallback) insect = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BeetleBody");
            if (!insect) throw new InvalidOperationException("Colin has no usable insect body");
            miteBody = PrefabAPI.InstantiateClone(insect, "SysavanColinLeechBody", true);
            if (fallback)
            {
                miteBody.transform.localScale *= 0.45f;
                GartatiaPlugin.Warning("Colin is using the base-game Beetle body for his mites.");
            }
            CharacterBody miteInfo = miteBody.GetComponent<CharacterBody>();
            miteInfo.baseNameToken = "SYSAVAN_COLIN_MITE";
            miteInfo.baseMaxHealth = 36f;
            miteInfo.levelMaxHealth = 11f;
            miteInfo.baseRegen = miteInfo.levelRegen = 0f;
            miteInfo.baseDamage = 7f;
            miteInfo.levelDamage = 1.4f;
            miteInfo.baseMoveSpeed = 10f;
            // Strips the mite's skills and sets its state machines; MakeMaster later recognises
            // this same miteBody reference and gives it no Sword driver.
            ConfigureMite(miteInfo);
            Mite = MakeMaster(groundMaster, miteBody, "SysavanColinLeechMaster");

            GameObject clone = PrefabAPI.InstantiateClone(gartatia, "SysavanColinCloneBody", true);
            CharacterBody cloneInfo = clone.GetComponent<CharacterBody>();
            cloneInfo.baseNameToken = "SYSAVAN_COLIN_CLONE";
            cloneInfo.baseMaxHealth = 170f;
            cloneInfo.levelMaxHealth = 51f;
            cloneInfo.baseRegen = cloneInfo.levelRegen = 0f;
            cloneInfo.baseDamage = 12f;
            cloneInfo.levelDamage = 2.4f;
            GartatiaSkinFactory.AssignClone(clone);
            // The clone keeps its particles and lights, because ColinFormAppearance only mutes
            // effects for non-BloodClone forms.
            clone.AddComponent<ColinFormAppearance>().Configure(FamiliarMode.BloodClone);
            Clone = MakeMaster(groundMaster, clone, "SysavanColinCloneMaster");

            // Created before Latched but registered after it; either rejection throws into
            // Register's handler.
            regeneration = ScriptableObject.CreateInstance<BuffDef>();
            regeneration.name = "SysavanColinInternal";
            regeneration.isHidden = true;
            regeneration.canStack = true;
            regeneration.iconSprite = ReaperContent.Icon;
            Latched = ScriptableObject.CreateInstance<BuffDef>();
            Latched.name = "SysavanColinLatched";
            Latched.isHidden = true;
            if (!ContentAddition.AddBuffDef(Latched)) throw new InvalidOperationException("Colin attachment buff rejected");
            if (!ContentAddition.AddBuffDef(regeneration))
                throw new InvalidOperationException("Colin regeneration buff rejected");
            // Each alternate form is tried on its own, so a failure leaves the mites, the clone
            // and the other form in place; Install later turns a half-built one into null.
            try { Mummy = MakeMummy(); }
            catch (Exception error) { GartatiaPlugin.Error("Colin mummy registration failed: " + error); }
            try { Beast = MakeBeast(); }
            catch (Exception error) { GartatiaPlugin.Error("Colin beast registration failed: " + error); }
        }

        /// <summary>
        /// Prefers the legacy golem master path and falls back to its addressable. The mummy
        /// follows its leader with two drivers: a sprinting "Guard" once more than 9 m away and a
        /// walking "Follow" beyond 3 m. BindLeader later moves "Guard" in front of the golem's
        /// inherited drivers.
        /// </summary>
        static GameObject MakeMummy()
        {
            GameObject golem = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/GolemMaster");
            if (!golem) golem = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Golem/GolemMaster.prefab").WaitForCompletion();
            GameObject master = AlternateMaster(golem, "Mummy", "SYSAVAN_COLIN_MUMMY",
                FamiliarMode.WormThatWalks, 0.5f);
            // This bodyPrefab is the copy made in AlternateMaster, so these stats do not touch the
            // base golem.
            CharacterBody tank = master.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>();
            tank.baseMaxHealth = 500f;
            tank.levelMaxHealth = 150f;
            tank.baseArmor = 45f;
            tank.baseDamage = 7f;
            tank.levelDamage = 1.4f;
            tank.baseMoveSpeed = 9f;
            Driver(master, "Guard Gartatia", AISkillDriver.TargetType.CurrentLeader, 9f, float.PositiveInfinity, true);
            Driver(master, "Follow Gartatia", AISkillDriver.TargetType.CurrentLeader, 3f, float.PositiveInfinity, false);
            return RegisterAlternate(master);
        }

        /// <summary>
        /// Builds the beast from the Magma Worm spawn card's master at a quarter of its size, and
        /// shrinks the worm's segment and jaw distances by the same 0.25 so they match the smaller
        /// body.
        /// </summary>
        static GameObject MakeBeast()
        {
            var handle = Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/MagmaWorm/cscMagmaWorm.asset");
            CharacterSpawnCard source = handle.WaitForCompletion();
            if (!source) throw new InvalidOperationException("Magma Worm spawn card unavailable");
            GameObject master = AlternateMaster(source.prefab, "Beast", "SYSAVAN_COLIN_BEAST",
                FamiliarMode.ApocalypseBeast, 0.25f);
            CharacterBody body = master.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>();
            body.baseMaxHealth = 240f;
            body.levelMaxHealth = 72f;
            body.baseDamage = 15f;
            body.levelDamage = 3f;
            var segments = body.GetComponentInChildren<WormBodyPositions2>(true);
            if (!segments) throw new InvalidOperationException("Magma Worm has no segment controller");
            if (segments.segmentLengths != null)
            {
                // Scales a copy and assigns it back, e.g. a segment length of 10 becomes 2.5.
                float[] lengths = (float[])segments.segmentLengths.Clone();
                for (int index = 0; index < lengths.Length; index++)
                    lengths[index] *= 0.25f;
                segments.segmentLengths = lengths;
            }
            segments.spawnDepth *= 0.25f;
            segments.undergroundTestYOffset *= 0.25f;
            segments.jawOpenDistance *= 0.25f;
            segments.jawClosedDistance *= 0.25f;
            // Turns off every meatball volley and keeps only the impact blast.
            segments.shouldFireMeatballsOnEnter = segments.shouldFireMeatballsOnExit = segments.shouldFireMeatballsOnImpact = false;
            segments.shouldFireBlastAttackOnImpact = true;
            // The radius is quartered but never below 3, e.g. 10 × 0.25 = 2.5 is raised to 3.
            segments.blastAttackRadius = Mathf.Max(3f, segments.blastAttackRadius * 0.25f);
            // A single sprinting driver that only moves toward the leader when it is more than 18
            // m away.
            Driver(master, "Follow Gartatia", AISkillDriver.TargetType.CurrentLeader,
                18f, float.PositiveInfinity, true);
            return RegisterAlternate(master);
        }

        /// <summary>
        /// Clones the master and its body prefab separately and points the master at the new body,
        /// so the scale, name token, cleared champion flag, zero regen and removed DeathRewards
        /// apply only to Colin's version.
        /// </summary>
        static GameObject AlternateMaster(GameObject original, string name, string token, FamiliarMode form, float scale)
        {
            if (!original) throw new InvalidOperationException(name + " native master missing");
            GameObject master = PrefabAPI.InstantiateClone(original, "SysavanColin" + name + "Master", true);
            CharacterMaster character = master.GetComponent<CharacterMaster>();
            GameObject body = PrefabAPI.InstantiateClone(character.bodyPrefab, "SysavanColin" + name + "Body", true);
            character.bodyPrefab = body;
            body.transform.localScale *= scale;
            CharacterBody info = body.GetComponent<CharacterBody>();
            info.baseNameToken = token;
            info.isChampion = false;
            info.baseRegen = info.levelRegen = 0f;
            DeathRewards reward = body.GetComponent<DeathRewards>();
            // Removed immediately so the component is already gone when the body is registered.
            if (reward) UnityEngine.Object.DestroyImmediate(reward);
            body.AddComponent<ColinFormAppearance>().Configure(form);
            return master;
        }

        /// <summary>
        /// The body is added first; if it is rejected, the short-circuit skips adding the master,
        /// and either failure throws.
        /// </summary>
        static GameObject RegisterAlternate(GameObject master)
        {
            if (!ContentAddition.AddBody(master.GetComponent<CharacterMaster>().bodyPrefab) ||
                !ContentAddition.AddMaster(master))
                throw new InvalidOperationException("Colin alternate actor registration failed");
            return master;
        }

        /// <summary>
        /// Each state machine named "Body" starts in and returns to GenericCharacterMain, and the
        /// rest idle. With every skill slot cleared, the mite can only move. Its death uses the
        /// generic state, its particles and trails stop, and its lights turn crimson.
        /// </summary>
        static void ConfigureMite(CharacterBody body)
        {
            var main = new SerializableEntityStateType(typeof(GenericCharacterMain));
            foreach (var machine in body.GetComponents<EntityStateMachine>())
            {
                var state = machine.customName == "Body" ? main : new SerializableEntityStateType(typeof(Idle));
                machine.initialStateType = machine.mainStateType = state;
            }
            body.preferredInitialStateType = main;
            SkillLocator skills = body.GetComponent<SkillLocator>();
            if (skills) skills.primary = skills.secondary = skills.utility = skills.special = null;
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (death) death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            foreach (var particle in body.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = particle.emission;
                emission.enabled = false;
            }
            foreach (var light in body.GetComponentsInChildren<Light>(true))
                light.color = ColinMitePose.Crimson;
            foreach (var trail in body.GetComponentsInChildren<TrailRenderer>(true)) trail.emitting = false;
            body.gameObject.AddComponent<ColinMitePose>();
        }

        /// <summary>
        /// Replaces every driver inherited from the ground master with this ordered list: return to
        /// the leader beyond 35 m, sword an enemy within 4 m (non-mites only), pursue an enemy
        /// within 45 m, follow the leader (beyond 13 m for mites, 3.5 m otherwise), roam (mites
        /// only) and stop within 3.5 m of the leader. BaseAI tries drivers in component order, so
        /// changing this order changes priorities.
        /// </summary>
        static GameObject MakeMaster(GameObject original, GameObject body, string name)
        {
            GameObject master = PrefabAPI.InstantiateClone(original, name, true);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
                UnityEngine.Object.DestroyImmediate(driver);
            Driver(master, "Return to Gartatia", AISkillDriver.TargetType.CurrentLeader, 35f, float.PositiveInfinity, true);
            // Only the mite, whose skills ConfigureMite cleared, is left without a melee driver.
            if (body != miteBody)
            {
                AISkillDriver slash = Driver(master, "Sword", AISkillDriver.TargetType.CurrentEnemy, 0f, 4f, false);
                slash.skillSlot = SkillSlot.Primary;
                slash.requireSkillReady = true;
                slash.selectionRequiresTargetLoS = slash.activationRequiresTargetLoS = true;
                slash.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            }
            Driver(master, "Pursue enemy", AISkillDriver.TargetType.CurrentEnemy, 0f, 45f, true);
            Driver(master, "Follow Gartatia", AISkillDriver.TargetType.CurrentLeader,
                body == miteBody ? 13f : 3.5f,
                float.PositiveInfinity, true);
            if (body == miteBody)
                Driver(master, "Roam near Gartatia", AISkillDriver.TargetType.Custom,
                    0.7f, float.PositiveInfinity, false);
            // The last fallback: when nothing else applies and the leader is within 3.5 m, the
            // familiar stands still.
            Driver(master, "Stay with Gartatia", AISkillDriver.TargetType.CurrentLeader, 0f, 3.5f, false).movementType = AISkillDriver.MovementType.Stop;
            if (!ContentAddition.AddBody(body) || !ContentAddition.AddMaster(master))
                throw new InvalidOperationException("Colin actor registration failed: " + name);
            return master;
        }

        /// <summary>
        /// Shared template: no skill, chase and aim at the move target at full input, active while
        /// the target's distance lies between min and max. Callers change the skill slot or
        /// movement type on the returned driver.
        /// </summary>
        static AISkillDriver Driver(GameObject master, string name, AISkillDriver.TargetType target,
            float min, float max, bool sprint)
        {
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = SkillSlot.None;
            driver.moveTargetType = target;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            driver.minDistance = min;
            driver.maxDistance = max;
            driver.moveInputScale = 1f;
            driver.shouldSprint = sprint;
            return driver;
        }

        /// <summary>
        /// Called with a spawned master and the Gartatia body that owns it. The mummy's guard
        /// behaviour is bound even when the AI check below returns early, but the mite hunt is not.
        /// </summary>
        internal static void BindLeader(CharacterMaster master, CharacterBody owner)
        {
            CharacterBody body = master.GetBody();
            if (body && body.baseNameToken == "SYSAVAN_COLIN_MUMMY")
                ColinTankGuard.Bind(body, owner);
            BaseAI ai = master.GetComponent<BaseAI>();
            if (!ai || ai.leader == null) return;
            AISkillDriver[] drivers = master.GetComponents<AISkillDriver>();
            // The mummy's drivers are added after those it inherits from the cloned golem master,
            // so "Guard Gartatia" is moved to the front to give it first priority. Index -1 (absent)
            // and 0 (already first) leave the order as it is.
            int guard = Array.FindIndex(drivers, d => d.customName == "Guard Gartatia");
            if (guard > 0)
            {
                AISkillDriver chosen = drivers[guard];
                // Array.Copy handles the overlap, shifting the entries before the guard one slot
                // right, e.g. [A,B,G,C] with guard 2 becomes [A,A,B,C] and then [G,A,B,C].
                Array.Copy(drivers, 0, drivers, 1, guard);
                drivers[0] = chosen;
            }
            // Hands the reordered array back to the AI so its priority order takes effect.
            ai.ReplaceSkillDrivers(drivers);
            ai.fullVision = true;
            ai.copyLeaderTarget = true;
            // Points the leader at the owner; the CurrentLeader drivers and copyLeaderTarget both
            // rely on it.
            ai.leader.gameObject = owner.gameObject;
            if (ai.body) ai.ForceAcquireNearestEnemyIfNoCurrentEnemy();
            if (body && body.bodyIndex == miteIndex) ColinMiteHunt.Bind(body, owner, ai);
        }

        /// <summary>
        /// Turns every catalog miss for the mite or clone into an exception, while the optional
        /// forms are only downgraded to null. The stat hook is added before Ready is set.
        /// </summary>
        internal static void Install()
        {
            if (!Mite || !Clone || !regeneration || !Latched) throw new InvalidOperationException("Colin prefabs incomplete");
            // Cached here because BindLeader compares spawned bodies against it.
            miteIndex = BodyCatalog.FindBodyIndex(miteBody);
            if (miteIndex == BodyIndex.None ||
                BodyCatalog.FindBodyIndex(Clone.GetComponent<CharacterMaster>().bodyPrefab) == BodyIndex.None ||
                MasterCatalog.FindMasterIndex(Mite) == MasterCatalog.MasterIndex.none ||
                MasterCatalog.FindMasterIndex(Clone) == MasterCatalog.MasterIndex.none)
                throw new InvalidOperationException("Colin body/master catalog mapping failed");
            Mummy = CheckAlternate(Mummy);
            Beast = CheckAlternate(Beast);
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            Ready = true;
        }

        /// <summary>
        /// Keeps an alternate master only if both the master and its body got catalog indices;
        /// otherwise it logs a warning and returns null.
        /// </summary>
        static GameObject CheckAlternate(GameObject master)
        {
            if (master && MasterCatalog.FindMasterIndex(master) != MasterCatalog.MasterIndex.none &&
                BodyCatalog.FindBodyIndex(master.GetComponent<CharacterMaster>().bodyPrefab) != BodyIndex.None)
                return master;
            GartatiaPlugin.Warning("A Colin alternate form is missing its native prefab or catalog entry");
            return null;
        }

        /// <summary>
        /// Writes biomass as the regeneration buff's stack count and skips the write when the count
        /// already matches.
        /// </summary>
        internal static void SetInternal(CharacterBody body, int biomass)
        {
            if (body && regeneration && body.GetBuffCount(regeneration) != biomass)
                body.SetBuffCount(regeneration.buffIndex, biomass);
        }

        /// <summary>
        /// Adds regen only to Gartatia bodies that carry at least one stack: maxHealth × (0.005 +
        /// 0.001 × biomass), e.g. 1000 max health with 10 stacks adds 1000 × 0.015 = 15 to base
        /// regen.
        /// </summary>
        static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!GartatiaProgressionRuntime.IsGartatia(body)) return;
            int biomass = body.GetBuffCount(regeneration);
            if (biomass > 0) args.baseRegenAdd += body.maxHealth * (0.005f + 0.001f * biomass);
        }

        /// <summary>
        /// Ready is cleared before anything is released; the registered prefabs and buffs are left
        /// as they are.
        /// </summary>
        internal static void Uninstall()
        {
            Ready = false;
            ColinFormAppearance.Release();
            ColinMitePose.ReleaseColors();
            RecalculateStatsAPI.GetStatCoefficients -= Stats;
        }
    }

    /// <summary>
    /// Paints a spawned model in its form's surface on the first LateUpdate where the model and its
    /// renderer infos exist, then disables itself. Every instance shares the cached materials and
    /// textures in the static fields, which only Release destroys.
    /// </summary>
    public sealed class ColinFormAppearance : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the form set on the prefab by Configure carries over to each spawned
        /// instance.
        /// </summary>
        [SerializeField] FamiliarMode form;
        static Material wraps, gummy, blood;
        static Texture2D cloth, ramp;

        internal void Configure(FamiliarMode mode) { form = mode; }

        /// <summary>
        /// Returns early, and so tries again next frame, until the model and its renderer infos are
        /// present.
        /// </summary>
        void LateUpdate()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            if (!locator || !locator.modelTransform) return;
            CharacterModel model = locator.modelTransform.GetComponent<CharacterModel>();
            if (!model || model.baseRendererInfos == null || model.baseRendererInfos.Length == 0) return;
            Material surface = Surface(form);
            var data = model.baseRendererInfos;
            bool replaced = false;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are repainted; particle, trail and other
                // renderers keep their materials.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials.Length == 0) continue;
                for (int i = 0; i < materials.Length; i++) materials[i] = surface;
                renderer.sharedMaterials = materials;
                replaced = true;
            }
            // Stays enabled and retries later if no renderer had a material to replace.
            if (!replaced) return;
            // Also updates the renderer infos' default materials, so CharacterModel's own material
            // bookkeeping uses the new surface rather than the old one.
            for (int i = 0; i < data.Length; i++)
                if (data[i].renderer is MeshRenderer || data[i].renderer is SkinnedMeshRenderer) data[i].defaultMaterial = surface;
            model.baseRendererInfos = data;
            // Only the blood clone keeps its particles; every other form has emission stopped,
            // live particles cleared, lights set to red and trails halted.
            if (form != FamiliarMode.BloodClone)
            {
                foreach (var particle in model.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var emission = particle.emission;
                    emission.enabled = false;
                    particle.Clear();
                }
                foreach (var light in model.GetComponentsInChildren<Light>(true)) light.color = new Color(1f, 0.015f, 0.025f);
                foreach (var trail in model.GetComponentsInChildren<TrailRenderer>(true)) trail.emitting = false;
            }
            // Runs once; the component disables itself after a successful pass.
            enabled = false;
        }

        /// <summary>
        /// Returns a cached material per look: WormThatWalks gets the linen-wrapped copy of the
        /// fallback, BloodClone gets `gummy`, and every other mode shares `blood`. The gummy look
        /// starts from CharacterModel's static gummyCloneMaterial when reflection finds it, and
        /// otherwise from an opaque tinted copy of the fallback.
        /// </summary>
        static Material Surface(FamiliarMode mode)
        {
            Material source = ColinMitePose.Fallback;
            if (mode == FamiliarMode.WormThatWalks)
            {
                if (wraps) return wraps;
                wraps = GartatiaMaterials.OpaqueCopy(source, "Colin · blood beneath linen", Color.white);
                cloth = Wrapping();
                wraps.mainTexture = cloth;
                if (wraps.HasProperty("_BaseMap")) wraps.SetTexture("_BaseMap", cloth);
                return wraps;
            }
            bool gummyForm = mode == FamiliarMode.BloodClone;
            if (gummyForm && gummy) return gummy;
            if (!gummyForm && blood) return blood;
            Color color = gummyForm ? new Color(0.86f, 0.022f, 0.034f, 1f) : new Color(1f, 0.014f, 0.022f, 1f);
            Material copiedSource = gummyForm
                ? AccessTools.Field(typeof(CharacterModel), "gummyCloneMaterial")?.GetValue(null) as Material : null;
            Material material = copiedSource
                ? new Material(copiedSource) : GartatiaMaterials.OpaqueCopy(source, "Colin · blood", color);
            material.name = gummyForm ? "Colin · red gummy Gartatia" : "Colin · blood-red worm";
            // Shaders differ in which properties they expose, so each colour is set only where
            // HasProperty finds it.
            foreach (string name in new[] { "_Color", "_BaseColor", "_TintColor", "_EmColor", "_EmissionColor", "_FresnelColor", "_RimColor" })
                if (material.HasProperty(name)) material.SetColor(name, color);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", gummyForm ? 0.7f : 0.28f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", gummyForm ? 0.8f : 0.43f);
            if (gummyForm)
            {
                if (!ramp) ramp = BloodRamp();
                foreach (string name in new[] { "_RemapTex", "_FresnelRamp", "_Cloud1RemapTex" })
                    if (material.HasProperty(name)) material.SetTexture(name, ramp);
                gummy = material;
            }
            else blood = material;
            return material;
        }

        /// <summary>
        /// A 64×1 clamped gradient from dark red (0.16, 0.008, 0.015) at t = 0 to (1, 0.138, 0.155)
        /// at t = 1. The squared t keeps green and blue low until the bright end.
        /// </summary>
        static Texture2D BloodRamp()
        {
            var texture = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 64; i++)
            {
                float t = i / 63f;
                texture.SetPixel(i, 0, new Color(0.16f + t * 0.84f, 0.008f + t * t * 0.13f, 0.015f + t * t * 0.14f, 1f));
            }
            // No mipmaps are built, and the pixel copy is dropped so the texture is no longer
            // readable.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Draws repeating diagonal bands from a wavy seam coordinate. Red shows where seam is
        /// below the tear width, a grey band 0.1 wide follows, and the rest is linen.
        /// </summary>
        static Texture2D Wrapping()
        {
            var texture = new Texture2D(256, 256, TextureFormat.RGBA32, true)
            { name = "Colin linen and exposed blood", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var pixels = new Color32[256 * 256];
            for (int z = 0; z < 256; z++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f, v = z / 256f;
                    float seam = Mathf.Repeat(11f * v + 2f * u + 0.1f * Mathf.Sin(Mathf.PI * 2f * (2f * u + v)), 1f);
                    // The tear width swings between −0.115 and 0.165; where it is negative no red
                    // shows, and Max(0, tear) still starts the grey band at zero.
                    float tear = 0.14f * Mathf.Sin(Mathf.PI * 2f * (3f * u - 2f * v)) + 0.025f;
                    if (seam < tear) pixels[z * 256 + x] = new Color32(185, 11, 24, 255);
                    else if (seam < Mathf.Max(0f, tear) + 0.1f) pixels[z * 256 + x] = new Color32(172, 164, 155, 255);
                    else
                    {
                        // Gives a faint 3×3 weave: the sum of the two remainders runs 0–4, so
                        // linen runs 226–238, e.g. x%3 = 2 and z%3 = 2 gives 238, and linen − 8
                        // never drops below 218.
                        byte linen = (byte)(226 + ((x % 3) + (z % 3)) * 3);
                        pixels[z * 256 + x] = new Color32(linen, (byte)(linen - 2), (byte)(linen - 8), 255);
                    }
                }
            }
            texture.SetPixels32(pixels);
            // Mipmaps are built here to suit the trilinear filter, and then the pixel copy is
            // dropped.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Destroys whatever cached assets exist and nulls the fields, so a later Surface call
        /// builds fresh ones.
        /// </summary>
        internal static void Release()
        {
            foreach (Material material in new[] { wraps, gummy, blood })
                if (material) UnityEngine.Object.Destroy(material);
            if (cloth) UnityEngine.Object.Destroy(cloth);
            if (ramp) UnityEngine.Object.Destroy(ramp);
            blood = gummy = wraps = null;
            ramp = cloth = null;
        }
    }

    /// <summary>
    /// Server-only mite behaviour. While free, the mite searches every 0.25 s and latches onto a
    /// live hostile target if it is within 35 m of its owner; while latched, it damages its host
    /// once a second; otherwise it roams near the owner every few seconds. Movement and attachment
    /// are left to ColinMiteMotion.
    /// </summary>
    public sealed class ColinMiteHunt : MonoBehaviour
    {
        CharacterBody body, owner;
        ColinMiteMotion motion;
        CharacterBody host;
        /// <summary>
        /// Times compared against Time.time: the next search, the next roam and the next feeding
        /// hit.
        /// </summary>
        float searchAt, roamAt, feedAt;

        /// <summary>
        /// Repeat calls are ignored once a motion exists, so binding again does not reset the owner
        /// or motion.
        /// </summary>
        internal static void Bind(CharacterBody body, CharacterBody owner, BaseAI ai)
        {
            ColinMiteHunt hunt = body.GetComponent<ColinMiteHunt>();
            if (!hunt) hunt = body.gameObject.AddComponent<ColinMiteHunt>();
            if (hunt.motion != null) return;
            hunt.body = body;
            hunt.owner = owner;
            hunt.motion = new ColinMiteMotion(body, ai);
        }

        bool Enemy(CharacterBody target) { return ContractEvents.Live(target) && GartatiaProgressionRuntime.Hostile(body, target); }

        void FixedUpdate()
        {
            // Does nothing off the server, with no run or a paused run, or when the mite or its
            // owner is gone or the owner is no longer Gartatia.
            if (!NetworkServer.active || !Run.instance || Run.instance.isRunStopwatchPaused ||
                motion == null || !ContractEvents.Live(body) || !GartatiaProgressionRuntime.IsGartatia(owner) ||
                !ContractEvents.Live(owner))
                return;
            if (motion.Attached)
            {
                // Lets go as soon as the host stops being a live enemy or the motion can no longer
                // follow it.
                if (!Enemy(host) || !motion.FollowAttachment()) { Release(); return; }
                if (Time.time >= feedAt)
                {
                    // One hit per second for the mite's current damage, e.g. 7 for a level-one
                    // mite without other bonuses; the first hit lands 0.5 s after latching.
                    feedAt = Time.time + 1f;
                    host.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = body.gameObject, inflictor = body.gameObject,
                        damage = body.damage, position = body.corePosition, procCoefficient = 1f
                    });
                }
                return;
            }
            if (Time.time < searchAt) return;
            searchAt = Time.time + 0.25f;
            CharacterBody target = motion.Seek(Time.time);
            // Latching happens only within 35 m of the owner, the same distance at which the
            // "Return to Gartatia" driver starts pulling the mite back.
            if (Enemy(target) && Vector3.Distance(body.corePosition, owner.corePosition) <= 35f)
            {
                // Returns even when TryAttach fails, so a mite that found a target does not also
                // roam on this tick.
                if (motion.TryAttach(target)) { host = target; feedAt = Time.time + 0.5f; body.SetBuffCount(ColinContent.Latched.buffIndex, 1); }
                return;
            }
            if (Time.time < roamAt) return;
            // Spreads roaming by network id: netId % 7 adds 0–0.78 s, e.g. id 10 gives 3 × 0.13
            // and a 2.89 s wait, so mites do not move in lockstep.
            roamAt = Time.time + 2.5f + (body.master.netId.Value % 7u) * 0.13f;
            motion.Roam(owner);
        }

        void Release()
        {
            host = null;
            motion.Detach();
            // Resetting searchAt lets the freed mite look for a new host on the next tick.
            searchAt = Time.time;
            if (body && ColinContent.Latched)
                body.SetBuffCount(ColinContent.Latched.buffIndex, 0);
        }

        /// <summary>
        /// Safe to call more than once; motion being null marks it as already stopped.
        /// </summary>
        internal void Stop()
        {
            if (motion == null) return;
            if (motion.Attached) Release();
            motion.Dispose(); motion = null; host = null;
        }

        /// <summary>
        /// Destroying the component releases any latch and disposes of the motion.
        /// </summary>
        void OnDestroy() { Stop(); }
    }
}
