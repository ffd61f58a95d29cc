/*
 * Entry point of the plugin. Awake binds the control, diagnostic and development settings, loads
 * the authored assets, and has GartatiaContent build and submit the body, model, skills, lobby
 * display, master and survivor through R2API. Stage records each step, so a startup failure names
 * where it broke. After the game initialises, VerifyCatalog checks the catalogs and clears
 * optional companion masters that did not register. It then installs the gameplay hooks, records
 * the survivor and body statics, and attaches the runtime components. OnDestroy unhooks
 * everything, and the static log helpers stay silent until Instance is set.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Skills;
using EntityStates;
using R2API;
using R2API.Utils;
using System;
using System.Linq;
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using UnityEngine.Events;
using RoR2.UI;
using KinematicCharacterController;
[assembly: HG.Reflection.SearchableAttribute.OptIn]
namespace Sysavan.Gartatia.Integration
{
/// <summary>
/// BepInEx will not load the plugin unless the three R2API submodules are present, and the network
/// attribute requires every player to run this exact version.
/// </summary>
[BepInPlugin(Id,"Gartatia Asano","1.0.2")][BepInDependency("com.bepis.r2api.prefab",BepInDependency.DependencyFlags.HardDependency)][BepInDependency("com.bepis.r2api.content_management",BepInDependency.DependencyFlags.HardDependency)][BepInDependency("com.bepis.r2api.recalculatestats",BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.EveryoneNeedSameModVersion)]
public sealed class GartatiaPlugin:BaseUnityPlugin
{
/// <summary>
/// RegisteredBody starts as an invalid index and RegisteredSurvivor as null; VerifyCatalog fills
/// both only once the core catalog checks pass. DevelopmentUnlocked and TestPowersAtRunStart are
/// plain copies of config values taken once in Awake, so editing the config mid-session has no
/// effect on them.
/// </summary>
public const string Id="com.sysavan.gartatia";internal bool DevelopmentUnlocked;internal static GartatiaPlugin Instance=null;internal static SurvivorDef RegisteredSurvivor;internal static BodyIndex RegisteredBody=(BodyIndex)(-1);internal ConfigEntry<KeyCode> CycleNext;internal ConfigEntry<KeyCode> CyclePrevious;internal bool TestPowersAtRunStart;
/// <summary>
/// Indexed in the same order as the names array in Awake: 0 Blood, 1 Sin, 2 Doom, 3 Shade, 4 Colin,
/// 5 Gordon.
/// </summary>
internal ConfigEntry<KeyCode>[] SelectorKeys;
/// <summary>
/// Read once from config at launch; the private setter keeps other code from toggling it later.
/// </summary>
internal static bool TraceMovementAndGrabs {get;private set;}
/// <summary>
/// Instance is assigned first so that Log, Warning and Error already work during the rest of
/// startup.
/// </summary>
void Awake(){Instance=this;
    Language.collectLanguageRootFolders+=AddLanguageFolder;
// Created outside the try so the catch can still read Stage and report how far registration got.
var content=new GartatiaContent();
        // Each selector gets its own config entry with a matching default, for example index 3
        // becomes "Shade selector" defaulting to Alpha1.
        KeyCode[] defaults={KeyCode.Z,KeyCode.C,KeyCode.V,KeyCode.Alpha1,KeyCode.Alpha2,KeyCode.Alpha3};string[] names={"Blood","Sin","Doom","Shade","Colin","Gordon"};SelectorKeys=new ConfigEntry<KeyCode>[6];for(int i=0;i<6;i++)SelectorKeys[i]=Config.Bind("Controls",names[i]+" selector",defaults[i],"Hold and scroll to select; release without casting; tap to activate.");
        CycleNext=Config.Bind("Controls","Next selection",KeyCode.RightBracket,"Cycle forward while holding a selector.");CyclePrevious=Config.Bind("Controls","Previous selection",KeyCode.LeftBracket,"Cycle back while holding a selector.");
        LobbyProfiles.Configure(Config);TraceMovementAndGrabs=Config.Bind("Diagnostics","Trace movement and Reaper grabs",false,"Log detailed speed, inventory and per-target grab samples for troubleshooting. Takes effect on game launch.").Value;
        DevelopmentUnlocked=Config.Bind("Development","Bypass Otherworlder unlock",false,"Enable only to select Gartatia for development without earning the survivor unlock.").Value;
        TestPowersAtRunStart=Config.Bind("Development","Test powers at run start",false,"Host-only test shortcut: awaken Dark, Blood, Sin and Doom at Unranked and give $6000 once per Gartatia master per run. Does not grant boss credit or permanent unlocks. Disable to test normal quests.").Value;
// Assets are loaded from Assets/TakaHiro beside the plugin DLL before Register, because Register
// builds the body model from them. VerifyCatalog is subscribed only if Register returns normally.
// On any exception the catch deactivates Sin effects, logs the current Stage and disables the
// plugin. The build id printed is the module's GUID in 32-digit form.
try{TakaAssets.Load(Path.Combine(Path.GetDirectoryName(Info.Location),"Assets","TakaHiro"));content.Register();RoR2.RoR2Application.onLoad+=VerifyCatalog;Log("Gartatia 1.0.2: Taka body/controllers and original hooded head submitted through R2API. Catalog verification follows after game initialization. Build "+typeof(GartatiaPlugin).Module.ModuleVersionId.ToString("N")+".");}
catch(Exception e){SinEffects.Deactivate();Error("Gartatia startup failed during "+content.Stage+": "+e);enabled=false;}}
/// <summary>
/// True only when the prefab has a CharacterMaster whose body prefab resolves to a real BodyCatalog
/// index; Unity's implicit bool also rejects destroyed objects.
/// </summary>
static bool HasRegisteredBody(GameObject prefab){var m=prefab.GetComponent<CharacterMaster>();return m&&m.bodyPrefab&&BodyCatalog.FindBodyIndex(m.bodyPrefab)!=BodyIndex.None;}
/// <summary>
/// Unsubscribes itself first so it runs once. It looks the survivor up by its cachedName and checks
/// the round trip survivor to body to survivor; any mismatch throws to the outer catch, which logs
/// FAILED and leaves the statics unset and every later hook uninstalled.
/// </summary>
void VerifyCatalog(){RoR2.RoR2Application.onLoad-=VerifyCatalog;try{var survivor=SurvivorCatalog.FindSurvivorDef("SysavanGartatia");if(!survivor||!survivor.bodyPrefab||!survivor.displayPrefab)throw new InvalidOperationException("Gartatia survivor/body/lobby mapping missing.");var bodyIndex=BodyCatalog.FindBodyIndex(survivor.bodyPrefab);if(bodyIndex==BodyIndex.None||SurvivorCatalog.FindSurvivorDefFromBody(survivor.bodyPrefab)!=survivor)throw new InvalidOperationException("Gartatia body catalog mapping failed.");
// Shade is optional: nulling MasterPrefab is how other code learns it is unavailable, and only a
// warning is logged.
if(!ShadeContent.MasterPrefab||MasterCatalog.FindMasterIndex(ShadeContent.MasterPrefab)==MasterCatalog.MasterIndex.none||!HasRegisteredBody(ShadeContent.MasterPrefab)){ShadeContent.MasterPrefab=null;Warning("Shade body/master unavailable; Gartatia remains playable.");}
// Same rule for Gordon, but logged as an error.
if(!GordonContent.MasterPrefab||MasterCatalog.FindMasterIndex(GordonContent.MasterPrefab)==MasterCatalog.MasterIndex.none||!HasRegisteredBody(GordonContent.MasterPrefab)){GordonContent.MasterPrefab=null;Error("Gordon body/master unavailable; Gartatia remains playable.");}
try{SinEffects.InstallHooks();Log("Gartatia 1.0.2 Sin/Doom hooks ready; Gordon available="+(GordonContent.MasterPrefab!=null)+".");}catch(Exception e){SinEffects.Deactivate();Error("Gartatia Sin integration unavailable: "+e);}
RegisteredSurvivor=survivor;RegisteredBody=bodyIndex;
// A failed gear install is rolled back with Uninstall so no half-installed hooks remain, and
// startup continues.
try{GartatiaGear.Install();}catch(Exception e){GartatiaGear.Uninstall();Error("Gartatia endgame hooks unavailable: "+e);}
// GartatiaHealFlash and the two runtime components are not individually guarded. A throw here reaches
// the outer catch after the survivor and body were already recorded.
try{ColinContent.Install();}catch(Exception e){ColinContent.Uninstall();Error("Colin hooks unavailable: "+e);}GartatiaHealFlash.Install();gameObject.AddComponent<GartatiaProgressionRuntime>();gameObject.AddComponent<GartatiaArrivalService>();
Log("Gartatia 1.0.2 roster check PASS: body index="+(int)bodyIndex+"; authored model and lobby registered. Live movement/material/attack checks still required.");}
catch(Exception e){Error("Gartatia 1.0.2 roster check FAILED: "+e);}}
/// <summary>
/// Adds the Languages folder beside the assembly; the Contains check keeps repeated event calls
/// from adding it twice.
/// </summary>
static void AddLanguageFolder(List<string> roots){string f=Path.Combine(Path.GetDirectoryName(typeof(GartatiaPlugin).Assembly.Location),"Languages");if(!roots.Contains(f))roots.Add(f);}
/// <summary>
/// Rewrites the literal default key list in a description with the current bindings, removing
/// "Alpha" from digit keys. Example: Blood rebound to Q turns "Z, C, V, 1, 2, 3" into "Q, C, V, 1,
/// 2, 3". Text that lacks either exact phrase passes through unchanged. Requires Instance to be
/// set.
/// </summary>
internal static string SelectorDescription(string text)=>text.Replace("Z, C, V, 1, 2, 3",string.Join(", ",Instance.SelectorKeys.Select(k=>k.Value.ToString().Replace("Alpha",""))))
        .Replace("LeftBracket / RightBracket",Instance.CyclePrevious.Value+" / "+Instance.CycleNext.Value);
/// <summary>
/// Also removes the VerifyCatalog subscription, which is still pending if the plugin is destroyed
/// before the game finishes loading.
/// </summary>
void OnDestroy(){DoomCastVisual.Release();CeremonialHand.Release();Language.collectLanguageRootFolders-=AddLanguageFolder;GartatiaAbilityIcons.Release();GartatiaGear.Uninstall();ColinContent.Uninstall();GartatiaHealFlash.Uninstall();SinEffects.Deactivate();RoR2.RoR2Application.onLoad-=VerifyCatalog;}
internal static void Log(string s){if(Instance)Instance.Logger.LogInfo(s);}internal static void Warning(string s){if(Instance)Instance.Logger.LogWarning(s);}internal static void Error(string s){if(Instance)Instance.Logger.LogError(s);}
}
/// <summary>
/// Builds every game object and definition the survivor needs and submits them to R2API. Stage is
/// advanced before each phase so Awake's catch can name the phase that threw.
/// </summary>
internal sealed class GartatiaContent
{
/// <summary>
/// The initial value covers failures inside TakaAssets.Load, which runs before Register advances
/// Stage.
/// </summary>
internal string Stage{get;private set;}="authored asset loading";
internal void Register()
{
Stage="body construction";
var commando=LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");if(!commando)throw new InvalidOperationException("Native Commando motor/body base unavailable.");
// Cloned as a networked prefab and kept inactive while it is rebuilt; it is activated only after
// the master has been cloned.
var go=PrefabAPI.InstantiateClone(commando,"SysavanGartatiaBody",true);go.SetActive(false);
// oldParent is the Commando model; its CharacterModel serves as the material template and it is
// destroyed once the new model replaces it.
var body=go.GetComponent<CharacterBody>();var locator=go.GetComponent<ModelLocator>();var oldParent=locator.modelTransform;
var display=GartatiaMaterials.LoadBodyTemplate(oldParent.GetComponent<CharacterModel>(),GartatiaPlugin.Warning);
// preferredPodPrefab is null, so no spawn pod is assigned.
body.baseNameToken="SYSAVAN_GARTATIA_NAME";body.subtitleNameToken="SYSAVAN_GARTATIA_SUBTITLE";body.baseMaxHealth=110;body.levelMaxHealth=33;body.baseDamage=12;body.levelDamage=2.4f;body.baseMoveSpeed=7;body.baseJumpCount=1;go.AddComponent<GartatiaMovementDiagnostics>();go.AddComponent<GartatiaCloakGlide>();body.rootMotionInMainState=false;body.bodyColor=new Color(.23f,.18f,.32f);body.portraitIcon=MakePortrait();body.preferredPodPrefab=null;
// The new model is built under the old model's parent and CharacterDirection is repointed to its
// Animator; root rotation is off and turning runs at 720 degrees per second.
var model=TakaAssets.Build(oldParent.parent,display,false);var direction=go.GetComponent<CharacterDirection>();direction.modelAnimator=model.GetComponent<Animator>();direction.targetTransform=locator.modelBaseTransform;direction.overrideAnimatorForwardTransform=null;direction.rootMotionAccumulator=null;direction.driveFromRootRotation=false;direction.turnSpeed=720;
// The renderer is found by the exact child name "SasukeBody"; if it is missing, the null result
// throws and startup stops.
var cm=ConfigureModel(model,body);GartatiaModelAccess.SetMainRenderer(cm,model.transform.Find("SasukeBody").GetComponent<SkinnedMeshRenderer>());ConfigureHurtbox(go,model);
// Pitch is limited to ±60 and yaw to ±80 degrees.
var aimAnimator=model.AddComponent<RoR2.AimAnimator>();aimAnimator.directionComponent=direction;aimAnimator.inputBank=go.GetComponent<InputBankTest>();aimAnimator.pitchRangeMin=-60;aimAnimator.pitchRangeMax=60;aimAnimator.yawRangeMin=-80;aimAnimator.yawRangeMax=80;aimAnimator.pitchGiveupRange=30;aimAnimator.yawGiveupRange=10;aimAnimator.giveupDuration=3;
// The locator is repointed before the old model is destroyed so it never references a dead
// transform. The chant's head is matched by exact bone name and is null if no bone matches.
model.AddComponent<GartatiaStatusAppearance>();MakeSkin(model,cm);locator.modelTransform=model.transform;UnityEngine.Object.DestroyImmediate(oldParent.gameObject);go.AddComponent<WorldSummonChant>().head=model.GetComponentsInChildren<Transform>(true).FirstOrDefault(bone=>bone.name=="2ssy00t0 head");
Stage="state machines and melee";
ReaperContent.Register();GartatiaGear.Register();GuardianShrine.Register();PowerEffects.Register();SinEffects.Register();DoomEffects.Register();DoomCastVisual.Register(display);
// Only the Body, Weapon and Slide machines are reset: Body to GenericCharacterMain, the other two
// to Idle; any other machine keeps its Commando states.
foreach(var machine in go.GetComponents<EntityStateMachine>())if(machine.customName=="Body"||machine.customName=="Weapon"||machine.customName=="Slide"){Type st=machine.customName=="Body"?typeof(GenericCharacterMain):typeof(Idle);machine.mainStateType=new SerializableEntityStateType(st);machine.initialStateType=new SerializableEntityStateType(st);}body.preferredInitialStateType=new SerializableEntityStateType(typeof(GenericCharacterMain));
// Required because Skill sets every skill's activation machine to "Weapon".
if(!go.GetComponents<EntityStateMachine>().Any(m=>m.customName=="Weapon"))throw new InvalidOperationException("Weapon state machine missing.");
Hitbox(model,"GartatiaTakaNarrow",TakaMeleeGeometry.Center(false),TakaMeleeGeometry.Size(false));Hitbox(model,"GartatiaTakaWide",TakaMeleeGeometry.Center(true),TakaMeleeGeometry.Size(true));
var primary=Skill("MELEE",typeof(TakaMeleeState),true);
primary.icon=GartatiaAbilityIcons.Symbol(GartatiaSymbol.WayOfTheReaper);
        var shadow=Skill("PATH_OF_SHADOWS",typeof(PathOfShadowsState),true);shadow.baseRechargeInterval=5f;shadow.stockToConsume=1;shadow.mustKeyPress=true;shadow.interruptPriority=InterruptPriority.Skill;
        shadow.icon=GartatiaAbilityIcons.Ability(Core.AbilityId.PathOfShadows);
// Built as non-combat with zero stock, then given one stock; it activates Idle.
var bonds=Skill("INTERFACE",typeof(Idle),false);bonds.baseMaxStock=1;bonds.mustKeyPress=true;        bonds.icon=GartatiaAbilityIcons.Symbol(GartatiaSymbol.Interface);
var special=Skill("HAND_OF_REAPER",typeof(HandOfReaperState),true);special.icon=GartatiaAbilityIcons.Ability(Core.AbilityId.HandOfTheReaper);special.baseRechargeInterval=HandOfReaperState.Cooldown;special.stockToConsume=1;special.mustKeyPress=true;special.interruptPriority=InterruptPriority.Skill;
var locatorSkills=go.GetComponent<SkillLocator>();locatorSkills.passiveSkill.enabled=true;locatorSkills.passiveSkill.skillNameToken="SYSAVAN_GARTATIA_PARTY";locatorSkills.passiveSkill.skillDescriptionToken="SYSAVAN_GARTATIA_PARTY_DESC";        locatorSkills.passiveSkill.icon=GartatiaAbilityIcons.Symbol(GartatiaSymbol.PartySystem);
// Slots run primary, secondary, utility, special, and the mapping puts melee in primary, Hand of
// the Reaper in secondary, Path of Shadows in utility and Interface in special. GenericSkill keeps
// its family in a non-public field, so it is written by reflection after a type check guards
// against a changed layout.
var slots=new[]{locatorSkills.primary,locatorSkills.secondary,locatorSkills.utility,locatorSkills.special};var families=new SkillFamily[4];var famField=typeof(GenericSkill).GetField("_skillFamily",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public)??throw new MissingFieldException("GenericSkill._skillFamily");if(famField.FieldType!=typeof(SkillFamily))throw new InvalidOperationException("Unexpected skill-family layout.");for(int i=0;i<4;i++){var f=ScriptableObject.CreateInstance<SkillFamily>();f.name="SysavanGartatiaFamily"+i;SkillDef def=i==0?primary:i==2?shadow:i==1?special:bonds;f.variants=new SkillFamily.Variant[]{new SkillFamily.Variant{skillDef=def,viewableNode=new ViewablesCatalog.Node(def.skillName,false,null)}};famField.SetValue(slots[i],f);families[i]=f;}
// The lobby model is built under an inactive temporary parent with no body, then cloned into the
// display prefab. The skin goes onto the clone's child, found by the lobby model's name, and the
// temporary parent is destroyed.
Stage="lobby model and skin";var displayParent=new GameObject("SysavanGartatiaLobbyDisplay");displayParent.SetActive(false);var lobby=TakaAssets.Build(displayParent.transform,display,true);GartatiaModelAccess.SetMainRenderer(ConfigureModel(lobby,null),lobby.transform.Find("SasukeBody").GetComponent<SkinnedMeshRenderer>());lobby.SetActive(true);var displayPrefab=PrefabAPI.InstantiateClone(displayParent,"SysavanGartatiaDisplay",false);var survivorView=displayPrefab.transform.Find(lobby.name).gameObject;MakeSkin(survivorView,survivorView.GetComponent<CharacterModel>());UnityEngine.Object.DestroyImmediate(displayParent);displayPrefab.SetActive(true);
Stage="arrival interactable";
GartatiaArrivalFigure.Register();
Stage="survivor registration";
// One definitions object is shared with LobbyProfiles and later submitted as unlockables.
var unlocks=new GartatiaUnlockDefinitions();LobbyProfiles.Definitions=unlocks;
// cachedName is the key VerifyCatalog searches for. The unlock requirement is set only when the
// development bypass is off.
var survivor=ScriptableObject.CreateInstance<SurvivorDef>();survivor.name="SysavanGartatiaSurvivor";survivor.cachedName="SysavanGartatia";survivor.bodyPrefab=go;survivor.displayPrefab=displayPrefab;survivor.displayNameToken="SYSAVAN_GARTATIA_NAME";survivor.descriptionToken="SYSAVAN_GARTATIA_DESCRIPTION";survivor.outroFlavorToken="SYSAVAN_GARTATIA_OUTRO";survivor.primaryColor=body.bodyColor;survivor.desiredSortPosition=150;if(!GartatiaPlugin.Instance.DevelopmentUnlocked)survivor.unlockableDef=unlocks.Resolve("Sysavan.Gartatia.Otherworlder");
var master=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster"),"SysavanGartatiaMonsterMaster",true);master.GetComponent<CharacterMaster>().bodyPrefab=go;
model.SetActive(true);go.SetActive(true);
// Shade and Gordon failures are absorbed and marked by a null MasterPrefab. The Colin and contract
// registrations that follow are not guarded, so their exceptions abort Register.
try{ShadeContent.Register(go,master);}catch(Exception e){ShadeContent.MasterPrefab=null;GartatiaPlugin.Error("Shade registration unavailable: "+e.Message);}
try{GordonContent.Register(master,display);}catch(Exception e){GordonContent.MasterPrefab=null;GartatiaPlugin.Error("Gordon registration unavailable: "+e.Message);}
ColinContent.Register(go,master,display);ContractContent.Register(go,master);go.AddComponent<GartatiaAdvancedView>();go.AddComponent<GordonOrbView>();
// Accepted turns each rejected submission into an exception naming the item, so Stage reaches its
// final value only if everything was accepted.
Accepted(ContentAddition.AddSkillDef(primary),"primary");Accepted(ContentAddition.AddSkillDef(bonds),"Interface");Accepted(ContentAddition.AddSkillDef(special),"Hand of the Reaper");Accepted(ContentAddition.AddSkillDef(shadow),"Path of Shadows");foreach(var f in families)Accepted(ContentAddition.AddSkillFamily(f),"skill family");foreach(var definition in unlocks.Definitions)Accepted(ContentAddition.AddUnlockableDef(definition),"unlock");ContentAddition.AddEntityState<TakaMeleeState>(out bool stateAdded);Accepted(stateAdded,"melee state");ContentAddition.AddEntityState<DoomPlungeState>(out stateAdded);Accepted(stateAdded,"Blade of Doom plunge");ContentAddition.AddEntityState<DoomPlungeLandState>(out stateAdded);Accepted(stateAdded,"Blade of Doom landing");ContentAddition.AddEntityState<HandOfReaperState>(out stateAdded);Accepted(stateAdded,"Hand of the Reaper state");ContentAddition.AddEntityState<ReaperTravelState>(out stateAdded);Accepted(stateAdded,"Reaper travel state");ContentAddition.AddEntityState<ReaperGatherState>(out stateAdded);Accepted(stateAdded,"Reaper gather state");Accepted(ContentAddition.AddBody(go),"body");Accepted(ContentAddition.AddMaster(master),"master");Accepted(ContentAddition.AddSurvivorDef(survivor),"survivor");Stage="registration submission complete";
}
/// <summary>
/// Renderer infos cover every SkinnedMeshRenderer, inactive ones included; plain MeshRenderers are
/// not listed.
/// </summary>
static CharacterModel ConfigureModel(GameObject model,CharacterBody body){var cm=model.AddComponent<CharacterModel>();cm.body=body;cm.itemDisplayRuleSet=null;cm.autoPopulateLightInfos=true;cm.invisibilityCount=0;cm.temporaryOverlays=new System.Collections.Generic.List<TemporaryOverlayInstance>();cm.baseRendererInfos=model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r=>new CharacterModel.RendererInfo{renderer=r,defaultMaterial=r.sharedMaterial,ignoreOverlays=false,defaultShadowCastingMode=r.shadowCastingMode}).ToArray();return cm;}
static void MakeSkin(GameObject model,CharacterModel cm)=>GartatiaSkinFactory.Assign(model,cm,null);
/// <summary>
/// A single hurtbox on the "MainHurtbox" child serves as both main hurtbox and bullseye, on the
/// precise entity layer.
/// </summary>
static void ConfigureHurtbox(GameObject body,GameObject model){var group=model.AddComponent<RoR2.HurtBoxGroup>();var col=model.GetComponent<ChildLocator>().FindChild("MainHurtbox").gameObject;col.layer=LayerIndex.entityPrecise.intVal;var hb=col.AddComponent<RoR2.HurtBox>();hb.healthComponent=body.GetComponent<RoR2.HealthComponent>();hb.hurtBoxGroup=group;hb.isBullseye=true;hb.isSniperTarget=true;hb.damageModifier=RoR2.HurtBox.DamageModifier.Normal;hb.indexInGroup=0;group.hurtBoxes=new[]{hb};group.mainHurtBox=hb;group.bullseyeCount=1;}
/// <summary>
/// Size and offset are divided by the model's world scale so the hitbox keeps the requested world
/// dimensions; for a scale of 2, a size of (4,4,4) becomes a local scale of (2,2,2). Each call adds
/// its own HitBoxGroup to the model.
/// </summary>
static void Hitbox(GameObject model,string name,Vector3 position,Vector3 size){var child=new GameObject(name);child.transform.SetParent(model.transform,false);var s=model.transform.lossyScale;child.transform.localPosition=new Vector3(position.x/s.x,position.y/s.y,position.z/s.z);child.transform.localScale=new Vector3(size.x/s.x,size.y/s.y,size.z/s.z);child.layer=RoR2.LayerIndex.projectile.intVal;var group=model.AddComponent<RoR2.HitBoxGroup>();group.groupName=name;group.hitBoxes=new[]{child.AddComponent<RoR2.HitBox>()};}
static void Accepted(bool yes,string what){if(!yes)throw new InvalidOperationException("R2API rejected Gartatia "+what);}
/// <summary>
/// Interface and Hand of the Reaper get their own SkillDef subclasses. For "MELEE", skillName
/// becomes "SysavanGartatiaMELEE" and the description token "SYSAVAN_GARTATIA_MELEE_DESC".
/// stockToConsume defaults to 0, so a skill spends no stock unless the caller raises it.
/// </summary>
static SkillDef Skill(string id,Type state,bool active){SkillDef d=id=="INTERFACE"?ScriptableObject.CreateInstance<GartatiaInterfaceSkill>():id=="HAND_OF_REAPER"?ScriptableObject.CreateInstance<AwakenedReaperSkill>():ScriptableObject.CreateInstance<SkillDef>();d.name=d.skillName="SysavanGartatia"+id;d.skillNameToken="SYSAVAN_GARTATIA_"+id;d.skillDescriptionToken=d.skillNameToken+"_DESC";d.activationState=new SerializableEntityStateType(state);d.activationStateMachineName="Weapon";d.baseMaxStock=active?1:0;d.requiredStock=1;d.stockToConsume=0;d.rechargeStock=1;d.baseRechargeInterval=0;d.fullRestockOnAssign=true;d.mustKeyPress=false;d.interruptPriority=InterruptPriority.Any;d.cancelSprintingOnActivation=false;d.canceledFromSprinting=false;d.isCombatSkill=active;return d;}
/// <summary>
/// Fills a point-filtered 32 by 32 texture row by row at y*32+x, light where any of four rectangles
/// covers the pixel and dark elsewhere.
/// </summary>
static Texture2D MakePortrait(){var t=new Texture2D(32,32,TextureFormat.RGBA32,false){name="GartatiaDevelopmentPortrait",filterMode=FilterMode.Point};var p=new Color[1024];for(int y=0;y<32;y++)for(int x=0;x<32;x++){bool face=(y>=24&&x>=9&&x<=23)||(x>=18&&x<=22&&y>=8&&y<=24)||(y>=5&&y<=9&&x>=9&&x<=20)||(x>=6&&x<=10&&y>=8&&y<=13);p[y*32+x]=face?new Color(.85f,.86f,.88f):new Color(.08f,.1f,.14f);}t.SetPixels(p);t.Apply();return t;}
}
}
