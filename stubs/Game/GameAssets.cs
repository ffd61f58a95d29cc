// A stand-in for the host, not the host: the game's own prefabs and assets the plug-in loads (plain objects with the components and names the code looks up; no art). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Skills;

namespace RoR2
{
    /// <summary>
    /// The game's own bodies, masters, survivors, spawn cards and effects, built once on first use as inactive prefabs.
    /// <c>Load&lt;T&gt;(key)</c> answers a legacy resource path ("Prefabs/CharacterBodies/CommandoBody") or an address
    /// ("RoR2/Base/Golem/GolemMaster.prefab"): the last path part without its extension names the asset.
    /// </summary>
    public static class StandInGameAssets
    {
        static Dictionary<string, UnityEngine.Object> s_Assets;
        static readonly List<GameObject> s_Bodies = new List<GameObject>(), s_Masters = new List<GameObject>();
        static readonly List<SurvivorDef> s_Survivors = new List<SurvivorDef>();
        static Transform s_Holder;

        // The addresses the game's assets have ("RoR2/<pack>/<folder>/<name>.<ext>"), registered with Addressables on first use.
        static readonly Dictionary<string, string> s_Folders = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Commando"] = "Base/Commando", ["CommandoMonster"] = "Base/Commando", ["Huntress"] = "Base/Huntress", ["HuntressMonster"] = "Base/Huntress", ["Wisp"] = "Base/Wisp",
            ["Beetle"] = "Base/Beetle", ["VoidInfestor"] = "DLC1/EliteVoid", ["Golem"] = "Base/Golem", ["TracerGolem"] = "Base/Golem", ["Lemurian"] = "Base/Lemurian",
            ["BeetleQueen2"] = "Base/Beetle", ["BeetleQueen"] = "Base/Beetle", ["ClayBoss"] = "Base/ClayBoss", ["MagmaWorm"] = "Base/MagmaWorm",
        };
        static StandInGameAssets() { Ensure(); }

        public static IEnumerable<GameObject> Bodies { get { Ensure(); return s_Bodies; } }
        public static IEnumerable<GameObject> Masters { get { Ensure(); return s_Masters; } }
        public static IEnumerable<SurvivorDef> Survivors { get { Ensure(); return s_Survivors; } }

        public static T Load<T>(string key) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(key)) return null;
            Ensure();
            var name = key.Replace('\\', '/'); name = name.Substring(name.LastIndexOf('/') + 1);
            int dot = name.LastIndexOf('.'); if (dot > 0) name = name.Substring(0, dot);
            return s_Assets.TryGetValue(name, out var asset) ? asset as T : null;
        }

        static void Ensure()
        {
            if (s_Assets != null) return;
            s_Assets = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
            var holder = new GameObject("Game prefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); holder.hideFlags = HideFlags.HideAndDontSave;
            s_Holder = holder.transform;

            var commando = Body("CommandoBody", "COMMANDO_BODY_NAME", 110f, 33f, 12f, 2.4f, 7f, .5f, survivor: true, extraMachines: new[] { "Slide" });
            commando.GetComponent<CharacterBody>().subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            var huntress = Body("HuntressBody", "HUNTRESS_BODY_NAME", 90f, 27f, 12f, 2.4f, 7f, .5f, survivor: true);
            var wisp = Body("WispBody", "WISP_BODY_NAME", 35f, 10.5f, 3.5f, .7f, 7f, .5f, flyer: true);
            var beetle = Body("BeetleBody", "BEETLE_BODY_NAME", 80f, 24f, 12f, 2.4f, 6f, .6f);
            var infestor = Body("VoidInfestorBody", "VOIDINFESTOR_BODY_NAME", 30f, 9f, 8f, 1.6f, 9f, .3f);
            var golem = Body("GolemBody", "GOLEM_BODY_NAME", 480f, 144f, 20f, 4f, 6f, 1.2f, hull: HullClassification.Golem);
            var lemurian = Body("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 24f, 11f, 2.2f, 6f, .6f);
            var queen = Body("BeetleQueen2Body", "BEETLEQUEEN_BODY_NAME", 2100f, 630f, 25f, 5f, 6f, 4f, champion: true, hull: HullClassification.BeetleQueen);
            var clay = Body("ClayBossBody", "CLAYBOSS_BODY_NAME", 2100f, 630f, 20f, 4f, 6f, 3f, champion: true, hull: HullClassification.Golem);
            var worm = Body("MagmaWormBody", "MAGMAWORM_BODY_NAME", 2400f, 720f, 10f, 2f, 20f, 2f, champion: true, hull: HullClassification.BeetleQueen);
            worm.AddComponent<WormBodyPositions2>();
            foreach (var b in new[] { wisp, beetle, infestor, golem, lemurian, queen, clay, worm })
            {
                var cb = b.GetComponent<CharacterBody>(); var r = b.AddComponent<DeathRewards>();
                r.goldReward = (uint)Mathf.Max(1f, cb.baseMaxHealth / 10f); r.expReward = r.goldReward;
            }

            Master("CommandoMonsterMaster", commando, ai: true);
            Master("HuntressMonsterMaster", huntress, ai: true);
            var wispMaster = Master("WispMaster", wisp, ai: true);
            var beetleMaster = Master("BeetleMaster", beetle, ai: true);
            Master("VoidInfestorMaster", infestor, ai: true);
            var golemMaster = Master("GolemMaster", golem, ai: true);
            var lemurianMaster = Master("LemurianMaster", lemurian, ai: true);
            var queenMaster = Master("BeetleQueenMaster", queen, ai: true);
            var clayMaster = Master("ClayBossMaster", clay, ai: true);
            var wormMaster = Master("MagmaWormMaster", worm, ai: true);

            Card("cscWisp", wispMaster, 10, HullClassification.Human, false);
            Card("cscBeetle", beetleMaster, 8, HullClassification.Human, false);
            Card("cscGolem", golemMaster, 40, HullClassification.Golem, false);
            Card("cscLemurian", lemurianMaster, 11, HullClassification.Human, false);
            Card("cscBeetleQueen", queenMaster, 600, HullClassification.BeetleQueen, false);
            Card("cscClayBoss", clayMaster, 600, HullClassification.Golem, false);
            Card("cscMagmaWorm", wormMaster, 800, HullClassification.BeetleQueen, false);
            // A stage's monster table (the stage start hands it to its ClassicStageInfo).
            var dccs = ScriptableObject.CreateInstance<DirectorCardCategorySelection>(); dccs.name = "dccsStandInMonsters";
            foreach (var (category, weight, cards) in new[] { ("Basic Monsters", 3f, new[] { "cscBeetle", "cscLemurian", "cscWisp" }), ("Minibosses", 2f, new[] { "cscGolem" }), ("Champions", 2f, new[] { "cscBeetleQueen", "cscClayBoss", "cscMagmaWorm" }) })
            { int i = dccs.AddCategory(category, weight); foreach (var card in cards) dccs.AddCard(i, new DirectorCard { spawnCard = (SpawnCard)s_Assets[card] }); }
            Add(dccs);

            Survivor("Commando", commando, "COMMANDO_BODY_NAME", 10f);
            Survivor("Huntress", huntress, "HUNTRESS_BODY_NAME", 20f);

            var tracer = Prefab("TracerGolem");
            tracer.AddComponent<EffectComponent>(); tracer.AddComponent<Tracer>(); tracer.AddComponent<VFXAttributes>();
            var line = new GameObject("TracerHead"); line.transform.SetParent(tracer.transform, false);
            var lr = line.AddComponent<LineRenderer>(); lr.sharedMaterial = new Material(Shader.Find("Standard")) { name = "matGolemTracer" };
            Add(tracer);
        }

        static void Add(UnityEngine.Object asset)
        {
            s_Assets[asset.name] = asset;
            var n = asset.name;
            var stem = n.StartsWith("csc", StringComparison.Ordinal) ? n.Substring(3) : n;
            foreach (var suffix in new[] { "Body", "Master", "Display" }) if (stem.EndsWith(suffix, StringComparison.Ordinal)) { stem = stem.Substring(0, stem.Length - suffix.Length); break; }
            var folder = s_Folders.TryGetValue(stem, out var f) ? f : "Base/" + stem;
            UnityEngine.AddressableAssets.Addressables.StandInRegister("RoR2/" + folder + "/" + n + (asset is GameObject ? ".prefab" : ".asset"), asset);
        }
        static GameObject Prefab(string name) { var go = new GameObject(name); go.transform.SetParent(s_Holder, false); return go; }
        static GameObject Child(string name, Transform parent, int layer = 0) { var go = new GameObject(name) { layer = layer }; go.transform.SetParent(parent, false); return go; }
        static readonly FieldInfo s_FamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// A body: health, team, input, direction, motor (or a flyer's rigidbody motor), four skill slots, the "Body" and "Weapon"
        /// state machines (plus extras), death behaviour, interactor, equipment slot, and a model under "ModelBase" with its
        /// CharacterModel, ChildLocator (MainHurtbox, Head, Chest, MuzzleLeft, MuzzleRight, HandL, HandR), hurt boxes, renderer and skin.
        /// </summary>
        static GameObject Body(string name, string token, float hp, float levelHp, float damage, float levelDamage, float speed, float radius,
            bool survivor = false, bool flyer = false, bool champion = false, HullClassification hull = HullClassification.Human, string[] extraMachines = null)
        {
            var go = Prefab(name);
            go.layer = LayerIndex.defaultLayer.intVal;
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token; body.baseMaxHealth = hp; body.levelMaxHealth = levelHp; body.baseDamage = damage; body.levelDamage = levelDamage;
            body.baseMoveSpeed = speed; body.radius = radius; body.isChampion = champion; body.hullClassification = hull; body.baseRegen = survivor ? 2.5f : 0f; body.levelRegen = survivor ? .5f : 0f;
            body.preferredInitialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<InputBankTest>();
            var direction = go.AddComponent<CharacterDirection>();
            if (flyer) { var rb = go.AddComponent<Rigidbody>(); rb.useGravity = false; go.AddComponent<RigidbodyMotor>().rigid = rb; }
            else go.AddComponent<CharacterMotor>();
            var capsule = go.AddComponent<CapsuleCollider>(); capsule.radius = radius; capsule.height = radius * 4f;

            var locator = go.AddComponent<SkillLocator>();
            GenericSkill Slot(string slot)
            {
                var skill = go.AddComponent<GenericSkill>(); skill.skillName = name.Replace("Body", "") + slot;
                var def = ScriptableObject.CreateInstance<SkillDef>(); def.name = def.skillName = skill.skillName; def.skillNameToken = token.Replace("_NAME", "_" + slot.ToUpperInvariant() + "_NAME");
                def.activationState = new SerializableEntityStateType(typeof(Idle)); def.activationStateMachineName = "Weapon";
                var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = skill.skillName + "Family";
                family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillName, false) } };
                s_FamilyField?.SetValue(skill, family);
                return skill;
            }
            locator.primary = Slot("Primary"); locator.secondary = Slot("Secondary"); locator.utility = Slot("Utility"); locator.special = Slot("Special");
            locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = false };

            EntityStateMachine Machine(string machineName, Type main)
            {
                var m = go.AddComponent<EntityStateMachine>(); m.customName = machineName;
                m.initialStateType = m.mainStateType = new SerializableEntityStateType(main);
                return m;
            }
            var bodyMachine = Machine("Body", typeof(GenericCharacterMain));
            var machines = new List<EntityStateMachine> { Machine("Weapon", typeof(Idle)) };
            foreach (var extra in extraMachines ?? Array.Empty<string>()) machines.Add(Machine(extra, typeof(Idle)));
            var death = go.AddComponent<CharacterDeathBehavior>(); death.deathStateMachine = bodyMachine; death.idleStateMachine = machines.ToArray();
            go.AddComponent<Interactor>().maxInteractionDistance = 3f;
            go.AddComponent<EquipmentSlot>();

            var modelBase = Child("ModelBase", go.transform);
            var model = Child("mdl" + name.Replace("Body", ""), modelBase.transform);
            var modelLocator = go.AddComponent<ModelLocator>(); modelLocator.modelTransform = model.transform; modelLocator.modelBaseTransform = modelBase.transform;
            direction.targetTransform = modelBase.transform;
            var children = model.AddComponent<ChildLocator>();
            var hurt = Child("MainHurtbox", model.transform, LayerIndex.entityPrecise.intVal);
            var hurtCollider = hurt.AddComponent<CapsuleCollider>(); hurtCollider.radius = radius; hurtCollider.height = radius * 4f;
            children.StandInAdd("MainHurtbox", hurt.transform);
            foreach (var (child, y) in new[] { ("Head", 1.6f), ("Chest", 1.1f), ("MuzzleLeft", 1f), ("MuzzleRight", 1f), ("HandL", 1f), ("HandR", 1f) })
            { var c = Child(child, model.transform); c.transform.localPosition = new Vector3(child.EndsWith("L") || child.EndsWith("Left") ? -.3f : child.EndsWith("R") || child.EndsWith("Right") ? .3f : 0f, y * radius * 2f, 0f); children.StandInAdd(child, c.transform); }
            var group = model.AddComponent<HurtBoxGroup>();
            var box = hurt.AddComponent<HurtBox>(); box.healthComponent = go.GetComponent<HealthComponent>(); box.hurtBoxGroup = group; box.isBullseye = true; box.indexInGroup = 0;
            group.hurtBoxes = new[] { box }; group.mainHurtBox = box; group.bullseyeCount = 1;
            model.AddComponent<Animator>();
            var mesh = Child(name.Replace("Body", "") + "Mesh", model.transform);
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            var material = new Material(Shader.Find("Standard")) { name = "mat" + name.Replace("Body", "") };
            material.SetColor("_Color", Color.white);
            renderer.sharedMaterial = material;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = "skin" + name.Replace("Body", "") + "Default"; skin.rootObject = model; skin.nameToken = "SKIN_DEFAULT";
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>(); skinParams.name = skin.name + "_Params";
            skinParams.rendererInfos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
            skin.skinDefParams = skinParams; skin.optimizedSkinDefParams = skinParams;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            var aim = model.AddComponent<AimAnimator>(); aim.directionComponent = direction; aim.inputBank = go.GetComponent<InputBankTest>();

            Add(go); s_Bodies.Add(go);
            return go;
        }

        /// <summary>A master for a body: inventory, monster team, and (for AI masters) a BaseAI with two skill drivers.</summary>
        static GameObject Master(string name, GameObject bodyPrefab, bool ai)
        {
            var go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>(); master.bodyPrefab = bodyPrefab; master.teamIndex = TeamIndex.Monster;
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            if (ai)
            {
                var baseAI = go.AddComponent<BaseAI>();
                var chase = go.AddComponent<AISkillDriver>(); chase.customName = "Chase";
                var shoot = go.AddComponent<AISkillDriver>(); shoot.customName = "Shoot";
                baseAI.skillDrivers = new[] { shoot, chase };
            }
            Add(go); s_Masters.Add(go);
            return go;
        }

        static void Card(string name, GameObject masterPrefab, int cost, HullClassification hull, bool noElites)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name; card.prefab = masterPrefab; card.directorCreditCost = cost; card.hullSize = hull; card.noElites = noElites;
            Add(card);
        }

        static void Survivor(string name, GameObject bodyPrefab, string token, float sort)
        {
            var display = Prefab(name + "Display");
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = name; survivor.cachedName = name; survivor.bodyPrefab = bodyPrefab; survivor.displayPrefab = display; survivor.displayNameToken = token;
            survivor.descriptionToken = token.Replace("_NAME", "_DESCRIPTION"); survivor.desiredSortPosition = sort;
            Add(survivor); Add(display); s_Survivors.Add(survivor);
        }
    }
}
