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
    /// The game's own bodies, masters, spawn cards and effects (no survivors: nothing looks them up), built once on first use as inactive prefabs.
    /// <c>Load&lt;T&gt;(key)</c> answers a legacy resource path ("Prefabs/CharacterBodies/CommandoBody") or an address
    /// ("RoR2/Base/Golem/GolemMaster.prefab"): the last path part without its extension names the asset.
    /// </summary>
    public static class StandInGameAssets
    {
        /// <summary>
        /// Builds, on first touch, a hidden holder of inactive prefabs that imitate the game's
        /// bodies, masters, spawn cards, a monster table and a tracer effect, all keyed by asset
        /// name in s_Assets. Load maps any path or address to that name. Add also registers the
        /// names listed in s_Folders with Addressables through StandInRegister, so loads by address
        /// find them. Ensure runs from the static constructor and from each accessor, and its null
        /// check makes the build happen only once.
        /// </summary>
        static Dictionary<string, UnityEngine.Object> s_Assets;
        static readonly List<GameObject> s_Bodies = new List<GameObject>(), s_Masters = new List<GameObject>();
        static Transform s_Holder;

        // The addresses the plug-in loads some of the game's assets by ("RoR2/<pack>/<folder>/<name>.<ext>"), registered with Addressables on first use.
        static readonly Dictionary<string, string> s_Folders = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["VoidInfestorBody"] = "DLC1/EliteVoid", ["GolemMaster"] = "Base/Golem", ["TracerGolem"] = "Base/Golem", ["cscMagmaWorm"] = "Base/MagmaWorm",
        };
        static StandInGameAssets() { Ensure(); }

        public static IEnumerable<GameObject> Bodies { get { Ensure(); return s_Bodies; } }
        public static IEnumerable<GameObject> Masters { get { Ensure(); return s_Masters; } }

        public static T Load<T>(string key) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(key)) return null;
            Ensure();
            // Only the last path part counts, so a key with a wrong or missing folder still finds
            // the asset here, whereas Resources.Load and Addressables need the exact path or
            // address.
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

            var commando = Body("CommandoBody");
            Body("HuntressBody");
            Body("WispBody", flyer: true);
            var beetle = Body("BeetleBody");
            Body("VoidInfestorBody");
            var golem = Body("GolemBody");
            var lemurian = Body("LemurianBody");
            var queen = Body("BeetleQueen2Body", champion: true);
            var clay = Body("ClayBossBody", champion: true);
            var worm = Body("MagmaWormBody");
            worm.AddComponent<WormBodyPositions2>();

            Master("CommandoMonsterMaster", commando, ai: true);
            var beetleMaster = Master("BeetleMaster", beetle, ai: true);
            Master("GolemMaster", golem, ai: true);
            var lemurianMaster = Master("LemurianMaster", lemurian, ai: true);
            var queenMaster = Master("BeetleQueenMaster", queen, ai: true);
            var clayMaster = Master("ClayBossMaster", clay, ai: true);
            var wormMaster = Master("MagmaWormMaster", worm, ai: true);

            Card("cscBeetle", beetleMaster);
            Card("cscLemurian", lemurianMaster);
            Card("cscBeetleQueen", queenMaster);
            Card("cscClayBoss", clayMaster);
            Card("cscMagmaWorm", wormMaster);
            // A stage's monster table (the stage start hands it to its ClassicStageInfo).
            var dccs = ScriptableObject.CreateInstance<DirectorCardCategorySelection>(); dccs.name = "dccsStandInMonsters";
            foreach (var (category, cards) in new[] { ("Monsters", new[] { "cscBeetle", "cscLemurian" }), ("Champions", new[] { "cscBeetleQueen", "cscClayBoss" }) })
            { int i = dccs.AddCategory(category, 1f); foreach (var card in cards) dccs.AddCard(i, new DirectorCard { spawnCard = (SpawnCard)s_Assets[card] }); }
            Add(dccs);

            var tracer = Prefab("TracerGolem");
            tracer.AddComponent<EffectComponent>(); tracer.AddComponent<Tracer>();
            var line = new GameObject("TracerHead"); line.transform.SetParent(tracer.transform, false);
            line.AddComponent<LineRenderer>();
            Add(tracer);
        }

        static void Add(UnityEngine.Object asset)
        {
            s_Assets[asset.name] = asset;
            if (s_Folders.TryGetValue(asset.name, out var folder))
                UnityEngine.AddressableAssets.Addressables.StandInRegister("RoR2/" + folder + "/" + asset.name + (asset is GameObject ? ".prefab" : ".asset"), asset);
        }
        static GameObject Prefab(string name) { var go = new GameObject(name); go.transform.SetParent(s_Holder, false); return go; }
        static GameObject Child(string name, Transform parent, int layer = 0) { var go = new GameObject(name) { layer = layer }; go.transform.SetParent(parent, false); return go; }
        static readonly FieldInfo s_FamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// A body: health, team, input, direction, motor (or a flyer's rigidbody motor), four skill slots, the "Body" and "Weapon"
        /// state machines, death behaviour, interactor, equipment slot, and a model under "ModelBase" with its
        /// CharacterModel, ChildLocator (MainHurtbox, Head, Chest, MuzzleLeft, MuzzleRight, HandL, HandR), hurt boxes, renderer and skin.
        /// </summary>
        static GameObject Body(string name, bool flyer = false, bool champion = false)
        {
            const float radius = .5f;
            var go = Prefab(name);
            go.layer = LayerIndex.defaultLayer.intVal;
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            body.radius = radius; body.isChampion = champion; if (champion) body.baseMaxHealth = 1000f;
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
                var def = ScriptableObject.CreateInstance<SkillDef>(); def.name = def.skillName = skill.skillName;
                def.activationState = new SerializableEntityStateType(typeof(Idle)); def.activationStateMachineName = "Weapon";
                var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = skill.skillName + "Family";
                family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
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
            var death = go.AddComponent<CharacterDeathBehavior>(); death.deathStateMachine = bodyMachine; death.idleStateMachine = new[] { Machine("Weapon", typeof(Idle)) };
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
            var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = "skin" + name.Replace("Body", "") + "Default"; skin.rootObject = model;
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

        static void Card(string name, GameObject masterPrefab)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name; card.prefab = masterPrefab;
            Add(card);
        }
    }
}
