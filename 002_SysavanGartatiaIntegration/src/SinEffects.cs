/*
 * Adds Gartatia's Sin layer on the server: it creates the Sin, aura and boon buffs, patches native
 * damage, damage-over-time and healing, and tracks which players hold which powers. Register must
 * run before the buff catalog is built and InstallHooks after it; Deactivate undoes the hooks and
 * Reset clears the shared state. Tick refreshes the player snapshot that Player, UpdateAuras and
 * the resistance rolls read, then drives the auras and auto-cleanse on fixed intervals. Hit,
 * damage and activation entry points plan stacks through SinRules, store them in per-victim
 * SinVictimEffects, and call Publish after each change.
 */
using HarmonyLib;
using R2API;
using RoR2;
using Sysavan.Gartatia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration {
internal static class SinEffects {
  static Harmony hooks;
  internal static BuffDef Sin=null, Price=null, Wages=null, Penance=null, Legacy=null, CastigateMark=null, Resistant=null, Integrity=null, AuraAlly=null, AuraEnemy=null, AuraResistance=null;
  internal static bool Ready { get; private set; }
  internal static string FailureReason { get; private set; } = "Sin effects have not initialized";
  /// <summary>
  /// players is the snapshot from the last Tick and is read by Player and UpdateAuras. generated
  /// holds damage made by Deal so OnDamage skips it. processing guards the damage prefix against a
  /// repeat call with the same DamageInfo. auraBodies remembers bodies that were given aura stacks
  /// so those stacks can later be set back to zero. nextAura and nextCleanse are Time.time
  /// deadlines.
  /// </summary>
  static readonly List<GartatiaProgressionRuntime.PlayerState> players=new(); static readonly HashSet<DamageInfo> generated=new(); static readonly HashSet<DamageInfo> processing=new(); static readonly HashSet<CharacterBody> auraBodies=new(); static float nextAura,nextCleanse;
  /// <summary>
  /// Passed from DamagePrefix to DamageFinalizer. Original is the damage before scaling. Owned is
  /// set only on the call that added the DamageInfo to processing, so a nested call neither
  /// restores nor removes it.
  /// </summary>
  internal struct DamageState { internal float Original; internal bool Owned; }
  /// <summary>
  /// Keeps ReportOnce to a single log and a single FailureReason until a later successful install
  /// clears it.
  /// </summary>
  static bool reported;
  internal static void Register(){
    Sin=Buff("Sin",true,true); Price=Buff("PriceOfAbsolution",true,false); Wages=Buff("WagesOfSin",true,true); Penance=Buff("Penance",true,true); Legacy=Buff("LegacyOfSin",true,true); CastigateMark=Buff("Castigate",true,false);
    Resistant=Buff("Resistant",false,true); Integrity=Buff("Integrity",false,true); AuraAlly=Buff("HegemonyAlly",false,true,true); AuraEnemy=Buff("HegemonyEnemy",true,true,true); AuraResistance=Buff("HegemonyResistance",false,true,true);
  }
  /// <summary>
  /// Every buff gets the same prefix, colour and icon. A rejected registration throws, so Register
  /// fails as a whole and does not leave some fields null.
  /// </summary>
  static BuffDef Buff(string name,bool debuff,bool stacks,bool hidden=false){var b=ScriptableObject.CreateInstance<BuffDef>();b.name="SysavanGartatia"+name;b.canStack=stacks;b.isDebuff=debuff;b.isHidden=hidden;b.buffColor=new(.43f,.08f,.62f);b.iconSprite=ReaperContent.Icon;if(!ContentAddition.AddBuffDef(b))throw new InvalidOperationException(name+" registration rejected");return b;}
  /// <summary>
  /// Running it twice is harmless because of the Ready guard. It checks that every buff received a
  /// catalog index, so it has to run after the buff catalog is complete.
  /// </summary>
  internal static void InstallHooks(){
    if(Ready) return;
    foreach(var b in new[]{Sin,Price,Wages,Penance,Legacy,CastigateMark,Resistant,Integrity,AuraAlly,AuraEnemy,AuraResistance}) if(!b||b.buffIndex==BuffIndex.None) throw new InvalidOperationException("Sin buffs are not present in the completed buff catalog");
    foreach(var b in DoomEffects.Buffs) if(!b||b.buffIndex==BuffIndex.None) throw new InvalidOperationException("Doom buffs are not registered");
    // A failed native-access setup only produces a warning; poison and blight stacks are then
    // skipped and the rest still installs.
    if(!SinNativeAccess.Prepare(typeof(DotController))) GartatiaPlugin.Warning("Native poison and blight stack access is unavailable. Gartatia will skip those stacks.");
    var damage=AccessTools.Method(typeof(HealthComponent),"TakeDamageProcess",new[]{typeof(DamageInfo)});
    var dot=AccessTools.Method(typeof(DotController),"InflictDot",new[]{typeof(InflictDotInfo).MakeByRefType()});
    var heal=AccessTools.Method(typeof(HealthComponent),"Heal",new[]{typeof(float),typeof(ProcChainMask),typeof(bool)});
    // All three targets are resolved before anything is patched, so a missing method leaves the
    // game unpatched.
    if(damage==null||dot==null||heal==null) throw new MissingMethodException("Sin requires the current native damage/DoT entry points");
    // A failure partway through patching calls Deactivate, which removes any patches already
    // applied, and then rethrows so the caller still sees the error.
    try{hooks=new Harmony("com.sysavan.gartatia.sin");hooks.Patch(damage,new(typeof(SinEffects),nameof(DamagePrefix)),null,null,new(typeof(SinEffects),nameof(DamageFinalizer)));hooks.Patch(dot,new(typeof(SinEffects),nameof(DotPrefix)));hooks.Patch(heal,new(typeof(SinEffects),nameof(HealPrefix)));RecalculateStatsAPI.GetStatCoefficients+=Stats;Ready=true;FailureReason="";reported=false;}catch{Deactivate();throw;}
  }
  /// <summary>
  /// Each teardown step has its own try block, so one failing step does not stop the others. Only
  /// the first failure is logged.
  /// </summary>
  internal static void Deactivate(){
    Ready=false;
    try{RecalculateStatsAPI.GetStatCoefficients-=Stats;}catch(Exception e){ReportOnce(e);}
    try{hooks?.UnpatchAll(hooks.Id);}catch(Exception e){ReportOnce(e);}finally{hooks=null;}
    try{Reset();}catch(Exception e){ReportOnce(e);}
  }
  internal static void Reset(){
    // Buff and victim state is only touched when the server is active. The local collections are
    // cleared on every call. Setting both timers to zero makes the next Tick run the aura and
    // cleanse passes at once.
    if(NetworkServer.active){DoomEffects.Reset();SinVictimEffects.ClearAll();foreach(var b in auraBodies)if(b){Set(b,AuraAlly,0);Set(b,AuraEnemy,0);Set(b,AuraResistance,0);}}
    auraBodies.Clear();players.Clear();generated.Clear();nextAura=nextCleanse=0;
  }
  static void ReportOnce(Exception e){if(reported)return;reported=true;FailureReason=e.GetBaseException().Message;GartatiaPlugin.Error("Sin effects disabled; Gartatia's movement and other powers remain available: "+FailureReason);}
  internal static bool IsActive(AbilityId ability)=>ability==AbilityId.FeastOfAbsolution||ability==AbilityId.Castigate;
  internal static bool IsGenerated(DamageInfo damage)=>generated.Contains(damage);
  static bool Live(CharacterBody body)=>body&&body.healthComponent&&body.healthComponent.alive;
  /// <summary>
  /// Requires a live source and a live, hostile target that is not in god mode and has neither the
  /// Immune nor the HiddenInvincibility buff. Activate, Deal and hostile cleanses all use this
  /// check.
  /// </summary>
  internal static bool Eligible(CharacterBody source,HealthComponent target)=>Live(source)&&target&&target.alive&&target.body&&GartatiaProgressionRuntime.Hostile(source,target.body)&&!target.godMode&&!target.body.HasBuff(RoR2Content.Buffs.Immune)&&!target.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility);
  static bool Power(GartatiaProgressionRuntime.PlayerState player,AbilityId ability,out SinPower power)=>SinRules.TryAbility(player.Progress.Snapshot(),ability,out power);
  /// <summary>
  /// Matches on the body the master currently controls, so a respawned body is found after the next
  /// Tick has refreshed players.
  /// </summary>
  static GartatiaProgressionRuntime.PlayerState Player(CharacterBody body)=>players.Find(p=>p.Master&&p.Master.GetBody()==body);
  internal static void OnHit(GartatiaProgressionRuntime.PlayerState owner,HealthComponent target,bool retaliation=false,bool melee=false){
    if(!Ready||!NetworkServer.active||!owner.Master)return;var source=owner.Master.GetBody();if(!Eligible(source,target))return;
    try{
      // Retaliation hits only add the Hegemony retaliation stacks and then return, so Punish never
      // runs on them.
      if(retaliation){if(Power(owner,AbilityId.Hegemony,out var hegemony)&&hegemony.RetaliationSinStacks>0)SinVictimEffects.Get(target).AddSin(owner,source,hegemony.RetaliationSinStacks);return;}
      if(!melee||!Power(owner,AbilityId.Punish,out var punish))return;
      // previousTotal lets the progress call below report only the net number of stacks this hit
      // added.
      var effects=SinVictimEffects.Get(target);var own=effects.Own(owner,source);int previousTotal=own.Sin+own.Wages+own.Penance;var plan=SinRules.PlanPunish(punish,own.Sin,own.Penance,true);
      for(int i=0;i<plan.Necrotic;i++)NecroticAffliction.ApplyOne(target,source);
      // A successful resistance roll blocks new Sin and Wages only; Penance on the next line is
      // applied either way.
      if(plan.Sin>0||plan.Wages>0){if(!TryResistAffliction(target)){own.Sin=SinRules.ClampStacks(own.Sin,plan.Sin);own.Wages=SinRules.ClampStacks(own.Wages,plan.Wages);}}
      own.Penance=SinRules.ClampStacks(own.Penance,plan.Penance);
      // Price counts as a new application only if the previous one has expired; an active Price
      // just has its timer extended.
      if(plan.RefreshPrice){if(own.PriceUntil<=Time.time)GartatiaProgressionRuntime.Instance?.Applied(source,1);own.PriceUntil=Time.time+punish.PriceDuration;}
      if(plan.PenancePause>0)own.PenancePauseUntil=Time.time+plan.PenancePause;
      // Direct Punish damage goes through Deal after Publish, so it is tagged as generated and
      // cannot set off retaliation.
      effects.Publish();GartatiaProgressionRuntime.Instance?.Applied(source,own.Sin+own.Wages+own.Penance-previousTotal);if(plan.DirectCoefficient>0)Deal(source,target,source.damage*plan.DirectCoefficient,false);
    }catch(Exception e)when(EffectFailure.Recoverable(e)){EffectFailure.Reject("Sin on-hit",e);}
  }
  internal static void OnDamage(DamageReport report,IEnumerable<GartatiaProgressionRuntime.PlayerState> current) {
    // DoT ticks, zero-proc hits and Gartatia's own generated damage are excluded so retaliation
    // cannot chain off itself.
    if (!Ready || !NetworkServer.active || report?.damageInfo == null || report.damageDealt <= 0 || report.damageInfo.procCoefficient <= 0 || report.damageInfo.dotIndex != DotController.DotIndex.None || (report.damageInfo.damageType.damageType & DamageType.DoT) != 0 || generated.Contains(report.damageInfo) || !Live(report.attackerBody) || !Live(report.victimBody)) return;
    // Among the players whose Hegemony aura covers the damaged ally, the one with the highest Step
    // wins; on a tie the first one found is kept. A victim in a player's Shade set is ignored for
    // that player. The stacks land on the attacker's health component.
    try { GartatiaProgressionRuntime.PlayerState owner=null;SinPower best=default; foreach(var p in current) if (p.Master && !p.Shade.Contains(report.victimBody) && Power(p,AbilityId.Hegemony,out var hegemony) && hegemony.RetaliationSinStacks != 0) { var body=p.Master.GetBody(); if (Live(body) && Allied(body,report.victimBody) && GartatiaProgressionRuntime.Hostile(body,report.attackerBody) && Vector3.Distance(body.corePosition,report.victimBody.corePosition) <= AuraRadius(body,hegemony) && (owner==null||hegemony.Step>best.Step)) {owner=p;best=hegemony;} } if(owner!=null) SinVictimEffects.Get(report.attackerBody.healthComponent).AddSin(owner,owner.Master.GetBody(),best.RetaliationSinStacks); }
    catch(Exception e)when(EffectFailure.Recoverable(e)){EffectFailure.Reject("Sin retaliation",e);}
  }
  internal static bool Activate(GartatiaProgressionRuntime.PlayerState owner,AbilityId ability,out string outcome,out float cooldown){
    // The outcome starts as the failure message, so every early false return reports why the
    // effects are unavailable.
    outcome="Sin effects unavailable"+(FailureReason.Length>0?": "+FailureReason:"");cooldown=0;
    if(!Ready||!NetworkServer.active||!owner.Master||!Power(owner,ability,out var power))return false;
    var source=owner.Master.GetBody();if(!Live(source))return false;
    try{
      if(ability==AbilityId.Castigate){
        var target=Aim(source,power.CastigateRange);if(!Eligible(source,target)){outcome="Castigate: aim at an enemy within 60m";return false;}
        // A Castigate mark counts as applied only if the previous mark had expired. Recasting
        // resets the duration and does not stack.
        var effects=SinVictimEffects.Get(target);var own=effects.Own(owner,source);if(own.MarkedUntil<=Time.time)GartatiaProgressionRuntime.Instance?.Applied(source,1);own.MarkedUntil=Time.time+power.CastigateDuration;effects.Publish();outcome="Castigate: marked · affliction damage ×"+power.CastigateMultiplier.ToString("F2");cooldown=power.CastigateCooldown;return true;
      }
      if(ability!=AbilityId.FeastOfAbsolution)return false;
      int count=0;int hit=0;
      // The body list is copied before it is looped over. count adds up cleansed afflictions
      // across all bodies, while hit counts the bodies that lost at least one. The caster is
      // always skipped.
      if(power.FeastArea)foreach(var body in CharacterBody.readOnlyInstancesList.ToArray()){if(!Live(body)||body==source||Vector3.Distance(source.corePosition,body.corePosition)>power.FeastRadius)continue;int removed=Cleanse(owner,body,power,true);count+=removed;if(removed>0)hit++;}
      else {var target=Aim(source,power.FeastRange);if(target&&target.body!=source){count=Cleanse(owner,target.body,power,true);if(count>0)hit=1;}}
      // A zero count returns false with no cooldown, so a Feast that cleanses nothing costs
      // nothing.
      if(count==0){outcome="Feast of Absolution: no eligible afflictions to cleanse (cannot target self)";return false;}
      outcome="Feast of Absolution: "+count+" afflictions cleansed on "+hit+" targets";cooldown=power.FeastCooldown;return true;
    }catch(Exception e){if(!EffectFailure.Recoverable(e))throw;EffectFailure.Reject("Sin activation",e);outcome="Sin effect interrupted";return false;}
  }
  /// <summary>
  /// The ray stops at the first world or entity collider, trigger colliders included. A wall in
  /// front of the target returns null because that collider has no HurtBox.
  /// </summary>
  static HealthComponent Aim(CharacterBody source,float range){if(!source.inputBank)return null;var ray=source.inputBank.GetAimRay();if(Physics.Raycast(ray,out var hit,range,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){var hurt=hit.collider.GetComponent<HurtBox>();if(hurt&&hurt.healthComponent&&hurt.healthComponent.alive)return hurt.healthComponent;}return null;}
  internal static void Tick(IEnumerable<GartatiaProgressionRuntime.PlayerState> current,float dt){
    if(!Ready||!NetworkServer.active)return;
    try{
      // The snapshot is rebuilt on every tick, so later aura passes, resistance rolls and Player
      // lookups see the current players.
      players.Clear();players.AddRange(current);
      // Auras refresh every 0.25 s rather than every tick.
      if(Time.time>=nextAura){nextAura=Time.time+.25f;UpdateAuras();}
      // Every 2 s, players with Sin Eater auto-cleanse and Hegemony cleanse their live allies
      // inside the aura radius. feast is false here, so no Penance or Legacy is granted; caster
      // recovery still applies.
      if(Time.time>=nextCleanse){nextCleanse=Time.time+2;foreach(var p in players)if(p.Master&&Power(p,AbilityId.SinEater,out var sinEater)&&sinEater.AutoCleanse&&Power(p,AbilityId.Hegemony,out var hegemony)){var body=p.Master.GetBody();if(!Live(body))continue;float radius=AuraRadius(body,hegemony);foreach(var target in CharacterBody.readOnlyInstancesList.ToArray())if(target!=body&&Live(target)&&Allied(body,target)&&Vector3.Distance(body.corePosition,target.corePosition)<=radius)Cleanse(p,target,sinEater,feast:false);}}
    }catch(Exception e)when(EffectFailure.Recoverable(e)){EffectFailure.Reject("Sin tick",e);}
  }
  static void UpdateAuras(){
    // Armor is merged across every player aura that covers the body. Resistance takes the highest
    // Step+1 among them. Stacks store armor ×4 rounded; for example, 2.5 ally armor becomes 10
    // stacks, and Stats turns that back into 10×0.25 = 2.5. The hostile penalty scales with that
    // owner's Sin stacks on the body. Bodies already in auraBodies are rewritten even when both
    // values are zero, which clears stale stacks.
    foreach(var body in CharacterBody.readOnlyInstancesList){if(!Live(body))continue;float ally=0,enemy=0;int resistance=0;foreach(var owner in players){if(!owner.Master||!Power(owner,AbilityId.Hegemony,out var hegemony))continue;var source=owner.Master.GetBody();if(!Live(source)||Vector3.Distance(source.corePosition,body.corePosition)>AuraRadius(source,hegemony))continue;if(Allied(source,body)){ally=SinRules.MergeAuraArmor(ally,SinRules.AuraArmor(hegemony,true,0),true);resistance=Math.Max(resistance,hegemony.Step+1);}else if(GartatiaProgressionRuntime.Hostile(source,body))enemy=SinRules.MergeAuraArmor(enemy,SinRules.AuraArmor(hegemony,false,body.healthComponent.GetComponent<SinVictimEffects>()?.Find(owner)?.Sin ?? 0),false);}if(ally>0||enemy<0||auraBodies.Contains(body)){Set(body,AuraAlly,(int)Math.Round(ally*4));Set(body,AuraEnemy,(int)Math.Round(-enemy*4));Set(body,AuraResistance,resistance);auraBodies.Add(body);}}
    // Removes bodies that have been destroyed so the set does not grow across stages.
    auraBodies.RemoveWhere(b=>!b);
  }
  /// <summary>
  /// The radius doubles while the source has GordonContent.Internal, provided that buff exists.
  /// </summary>
  static float AuraRadius(CharacterBody source,SinPower power)=>power.AuraRadius*(GordonContent.Internal&&source.HasBuff(GordonContent.Internal)?2:1);
  static bool Allied(CharacterBody a,CharacterBody b)=>a&&b&&a.teamComponent&&b.teamComponent&&a.teamComponent.teamIndex==b.teamComponent.teamIndex;
  /// <summary>
  /// Writes only when the count differs, so the repeated aura passes do not reissue unchanged buff
  /// counts.
  /// </summary>
  internal static void Set(CharacterBody body,BuffDef buff,int count){if(body&&buff&&body.GetBuffCount(buff)!=count)body.SetBuffCount(buff.buffIndex,count);}
  /// <summary>
  /// Example: 8 ally stacks, 0 enemy stacks and 3 Integrity stacks give 8×0.25 + 3×2 = 8 armor
  /// minus the Doom penalty. Integrity counts are capped at 10. On 200 max health, 3 Integrity adds
  /// 3×200×0.0025 = 1.5 regen. If either value is not finite, both are dropped.
  /// </summary>
  static void Stats(CharacterBody body,RecalculateStatsAPI.StatHookEventArgs args){if(!Ready||!body)return;try{float armor=-DoomEffects.ArmorPenalty(body)+(body.GetBuffCount(AuraAlly)-body.GetBuffCount(AuraEnemy))*.25f+Math.Min(10,body.GetBuffCount(Integrity))*2,regen=Math.Min(10,body.GetBuffCount(Integrity))*body.maxHealth*.0025f;if(float.IsFinite(armor)&&float.IsFinite(regen)){args.armorAdd+=armor;args.baseRegenAdd+=regen;}}catch(Exception e)when(EffectFailure.Recoverable(e)){EffectFailure.Reject("Sin stat adjustment",e);}}
  /// <summary>
  /// Returns the number of afflictions removed. Necrotic and LeechToxin count as one each no matter
  /// how many stacks they had.
  /// </summary>
  internal static int Cleanse(GartatiaProgressionRuntime.PlayerState caster,CharacterBody target,SinPower power,bool feast){
    var source=caster.Master.GetBody();bool hostile=!Allied(source,target);int cleansed=0;
    // Any body not on the caster's team counts as hostile and has to pass Eligible. Same-team
    // targets are cleansed without that check.
    if(!Live(source)||!Live(target)||target==source||hostile&&!Eligible(source,target.healthComponent))return 0;
    cleansed+=SinNativeAccess.RemovePoisonDots(target); foreach(var buff in new[]{ReaperContent.Necrotic,PowerEffects.LeechToxin})if(buff&&target.GetBuffCount(buff)>0){target.SetBuffCount(buff.buffIndex,0);cleansed++;}
    var effects=target.healthComponent.GetComponent<SinVictimEffects>();if(effects)cleansed+=effects.Cleanse(!hostile);
    // Doom is told how many non-Doom afflictions were removed before its own cleanse runs; the
    // Doom removals are added to the count afterwards.
    target.healthComponent.GetComponent<DoomVictimEffects>()?.OtherConditionsCleansed(cleansed);
    cleansed+=DoomEffects.Cleanse(target,!hostile);if(cleansed>0){
      // Only Feast grants Penance/Legacy and ally boons. The net change in stacks is reported as
      // applied progress.
      if(feast){var plan=SinRules.PlanFeast(power,!hostile,false,cleansed);if(plan.Penance>0||plan.Legacy>0){var victim=SinVictimEffects.Get(target.healthComponent);var own=victim.Own(caster,source);int before=own.Penance+own.Legacy;own.Penance=SinRules.ClampStacks(own.Penance,plan.Penance);own.Legacy=SinRules.ClampStacks(own.Legacy,plan.Legacy);victim.Publish();GartatiaProgressionRuntime.Instance?.Applied(source,own.Penance+own.Legacy-before);}if(plan.Resistant>0)Boons(target,plan.Resistant,plan.Integrity,power);}
      // Sin Eater turns the number cleansed into boons on the caster.
      if(Power(caster,AbilityId.SinEater,out var sinEater))Recovery(source,sinEater,cleansed);}
    return cleansed;
  }
  /// <summary>
  /// Example: with a Resistant cap of 5, 3 current stacks and 4 requested, only 2 stacks are added.
  /// Integrity is capped at 10 the same way. Each added stack has its own timer.
  /// </summary>
  static void Boons(CharacterBody target,int resistant,int integrity,SinPower power){int count=Math.Min(power.ResistantCap-target.GetBuffCount(Resistant),resistant);for(int i=0;i<count;i++)target.AddTimedBuff(Resistant,power.ResistantDuration);count=Math.Min(10-target.GetBuffCount(Integrity),integrity);for(int i=0;i<count;i++)target.AddTimedBuff(Integrity,power.IntegrityDuration);}
  static void Recovery(CharacterBody target,SinPower power,int count){var plan=SinRules.PlanSinEater(power,count);Boons(target,plan.Resistant,plan.Integrity,power);}
  /// <summary>
  /// Example: 100 full health, 90 current health, 30 attempted and 10 restored give missing 10 and
  /// waste 30−10−10 = 10. With a cap fraction of 0.2 and 5 barrier, the room left is 20−5 = 15, so
  /// 10 barrier is added.
  /// </summary>
  internal static void EssenceRecovery(GartatiaProgressionRuntime.PlayerState owner,float attempted,float restored){
    if(!Ready||!NetworkServer.active||!float.IsFinite(attempted)||!float.IsFinite(restored)||attempted<0||restored<0||!Power(owner,AbilityId.SinEater,out var power)||power.OverhealCapFraction<=0||!owner.Master)return;var body=owner.Master.GetBody();if(!Live(body))return;float missing=Mathf.Max(0,body.healthComponent.fullHealth-body.healthComponent.health),waste=Mathf.Max(0,attempted-restored-missing);body.healthComponent.AddBarrier(Mathf.Min(waste,Mathf.Max(0,body.healthComponent.fullHealth*power.OverhealCapFraction-body.healthComponent.barrier)));
  }
  /// <summary>
  /// Heal amounts are rescaled by the Doom healing multiplier. A result that is negative or not
  /// finite leaves the original amount in place.
  /// </summary>
  static void HealPrefix(HealthComponent __instance,ref float __0){if(!Ready||!NetworkServer.active||!__instance||!float.IsFinite(__0)||__0<=0)return;try{float healing=__0*DoomEffects.HealingMultiplier(__instance);if(float.IsFinite(healing)&&healing>=0)__0=healing;}catch(Exception e)when(EffectFailure.Recoverable(e)){EffectFailure.Reject("healing adjustment",e);}}
  /// <summary>
  /// Returning false skips the native InflictDot call, so a successful roll blocks the poison or
  /// blight entirely. Other DoT types always go through.
  /// </summary>
  static bool DotPrefix(ref InflictDotInfo __0){if(!Ready||!NetworkServer.active||!__0.victimObject||(__0.dotIndex!=DotController.DotIndex.Poison&&__0.dotIndex!=DotController.DotIndex.Blight))return true;try{var health=__0.victimObject.GetComponent<HealthComponent>();return !health||!TryResistAffliction(health);}catch(Exception e)when(EffectFailure.Recoverable(e)){EffectFailure.Reject("Sin poison resistance",e);return true;}}
  internal static bool TryResistAffliction(HealthComponent health){
    // The base chance comes from the body owner's Sin Eater, if any. Aura resistance stacks give
    // (0.1+0.025×(n−1))×0.5, and the higher of the two is used. Each Resistant stack, up to 10,
    // then adds 0.02, and the total is capped at 0.5. Example: 3 aura stacks give 0.075; 4
    // Resistant stacks raise that to 0.155.
    if(!Ready||!NetworkServer.active||!health||!Live(health.body))return false;var body=health.body;var owner=Player(body);float chance=0;SinPower power=default;if(owner!=null&&Power(owner,AbilityId.SinEater,out power))chance=power.ResistanceChance;int aura=body.GetBuffCount(AuraResistance);if(aura>0)chance=Math.Max(chance,(.1f+.025f*(aura-1))*.5f);chance=Math.Min(.5f,chance+Math.Min(10,body.GetBuffCount(Resistant))*.02f);
    // Sin Eater recovery is granted on a successful resist only when the owner's Sin Eater power
    // was found.
    if(chance<=0||UnityEngine.Random.value>=chance)return false;if(power.Enabled)Recovery(body,power,1);return true;
  }
  /// <summary>
  /// Periodic damage is also scaled by the victim's Castigate mark multiplier; direct hits only get
  /// the Doom multiplier. If the adjustment throws, the damage goes back to the original value.
  /// </summary>
  static void DamagePrefix(HealthComponent __instance,DamageInfo __0,out DamageState __state){__state=default;if(!Ready||!NetworkServer.active||__0==null||!__instance||!__instance.alive||!processing.Add(__0))return;__state=new(){Original=__0.damage,Owned=true};try{bool periodic=__0.dotIndex!=DotController.DotIndex.None||(__0.damageType.damageType&DamageType.DoT)!=0;if(!float.IsFinite(__0.damage)||__0.damage<=0)return;float multiplier=DoomEffects.DamageMultiplier(__0.attacker?__0.attacker.GetComponent<CharacterBody>():null,__instance)*(periodic?__instance.GetComponent<SinVictimEffects>()?.MarkedMultiplier()??1:1);float adjusted=__0.damage*multiplier;if(float.IsFinite(adjusted))__0.damage=adjusted;}catch(Exception e)when(EffectFailure.Recoverable(e)){__0.damage=__state.Original;EffectFailure.Reject("Sin damage adjustment",e);}}
  /// <summary>
  /// Puts the caller's DamageInfo back to its original damage after TakeDamageProcess has run. The
  /// exception is returned unchanged, so Harmony rethrows it.
  /// </summary>
  static Exception DamageFinalizer(Exception __exception,DamageInfo __0,DamageState __state){if(__state.Owned){__0.damage=__state.Original;processing.Remove(__0);}return __exception;}
  /// <summary>
  /// Returns true only when TakeDamage ran without throwing and did not reject the hit.
  /// procCoefficient 0 also keeps this damage from triggering on-hit procs.
  /// </summary>
  internal static bool Deal(CharacterBody source,HealthComponent target,float damage,bool dot){
    // The generated set marks this damage so OnDamage skips it, which stops Hegemony retaliation
    // from feeding on Gartatia's own damage. The finally block keeps the set from growing if
    // TakeDamage throws.
    if(!Eligible(source,target)||!float.IsFinite(damage)||damage<=0)return false;var info=new DamageInfo{attacker=source.gameObject,inflictor=source.gameObject,damage=damage,procCoefficient=0,crit=false,position=target.body.corePosition,dotIndex=DotController.DotIndex.None,damageType=dot?DamageType.DoT:DamageType.Generic};generated.Add(info);try{target.TakeDamage(info);return !info.rejected;}catch(Exception e)when(EffectFailure.Recoverable(e)){EffectFailure.Reject("Gartatia damage to one target",e);return false;}finally{generated.Remove(info);}
  }
  /// <summary>
  /// Returns 1 unless the effects are ready, the owner has Feast and a target is given. Otherwise
  /// the multiplier scales with the owner's Legacy stacks on the target.
  /// </summary>
  internal static float ExecutionMultiplier(GartatiaProgressionRuntime.PlayerState owner,HealthComponent target)=>Ready&&Power(owner,AbilityId.FeastOfAbsolution,out var feast)&&target?SinRules.LegacyDamageMultiplier(feast,target.GetComponent<SinVictimEffects>()?.Find(owner)?.Legacy??0,true):1;
  /// <summary>
  /// The source body is mapped to its player through the last Tick snapshot. A body not in that
  /// snapshot gets 1.
  /// </summary>
  internal static float NecroticMultiplier(CharacterBody source,HealthComponent target){var owner=Player(source);return Ready&&source&&owner!=null&&Power(owner,AbilityId.Punish,out var punish)&&target?SinRules.NecroticDamageMultiplier(punish,target.GetComponent<SinVictimEffects>()?.Find(owner)?.Sin??0,true):1;}
}
}
