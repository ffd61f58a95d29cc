/*
 * Runs one contract mission as a live encounter for one player on one stage. It picks reachable
 * ground positions, places beacons, marks or spawns enemies, and turns what the player does into
 * ContractSignal messages for the owner's contract tracker. Create builds the encounter and calls
 * Prepare, which chooses the center and beacons by mission id. Accept starts most missions, while
 * Purchased and Observe start missions 47 and 98. Tick runs every frame to check goals and failure
 * and to drive waves. Both failure and completion end in Dispose, which undoes everything the
 * encounter added to the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using Sysavan.Gartatia.Core;
namespace Sysavan.Gartatia.Integration;
internal sealed class ContractEncounter : IDisposable{
/// <summary>
/// Caps how many distinct nodes Reachable records as seen, which bounds the cost of searching large
/// ground graphs.
/// </summary>
const int MaxRangeChecks=4096;
readonly GartatiaProgressionRuntime.PlayerState owner;readonly Mission mission;readonly ContractTrial trial;
Vector3 center,start;CharacterBody target;CharacterMaster escort;
PurchaseInteraction purchase;
/// <summary>
/// spawned holds every master summoned here so Dispose can destroy them. addedElites lists only the
/// bodies this encounter gave AffixRed, so targets that were already elite keep their buff.
/// </summary>
readonly List<CharacterMaster> spawned=new();readonly List<ContractActor> modifiers=new();readonly List<CharacterBody> addedElites=new();
/// <summary>
/// offered is keyed by net id value, so each player can offer health once per encounter.
/// </summary>
readonly HashSet<ulong> offered=new();readonly HashSet<CharacterMaster> participants=new();
readonly List<Vector3> points=new();
/// <summary>
/// Beacons is what gets displayed. For mission 85, chase keeps all three chase beacons so they can
/// be shown one at a time.
/// </summary>
internal readonly List<ContractBeacon> Beacons=new();readonly List<ContractBeacon> chase=new();
float elapsed,stepTime,spawnAt;int wave,sequence;bool accepted,disposed,failed;
/// <summary>
/// The stage is recorded at construction, so any change in stageClearCount makes the encounter
/// invalid, and the next Tick fails it.
/// </summary>
internal bool Valid=>!disposed&&!failed&&Run.instance&&stage==Run.instance.stageClearCount;
bool startedWaves,restricted;AbilityId sealedAbility;int stage;int id=>mission.DefinitionId;CharacterBody body=>owner.Master.GetBody();
/// <summary>
/// start is the owner's foot position when the encounter is built, and it is the reference for
/// every distance and height rule below.
/// </summary>
ContractEncounter(GartatiaProgressionRuntime.PlayerState p,Mission m,ContractTrial t){owner=p;mission=m;trial=t;stage=Run.instance.stageClearCount;start=body.footPosition;}
internal static ContractEncounter Create(GartatiaProgressionRuntime.PlayerState p,Mission m,ContractTrial trial){
 // Missions whose catalog entry is not an encounter get no object, except 47, 98 and 77. Any
 // exception thrown during placement disposes the partly built encounter, logs a warning and
 // returns null.
 if(!ContractCatalog.Get(m.DefinitionId).Encounter&&m.DefinitionId!=47&&m.DefinitionId!=98&&m.DefinitionId!=77)return null;
 var encounter=new ContractEncounter(p,m,trial);
 try{encounter.Prepare();return encounter;}
 catch(Exception e){encounter.Dispose();GartatiaPlugin.Warning("Contract "+m.DefinitionId+" placement unavailable: "+e.Message);return null;}
}
void Prepare(){
 // Mission 77 needs no ground nodes. It centers on the owner and binds the nearest live hostile
 // body that has no ContractActor attached.
 if(id==77){center=start;target=FindEnemy(false);if(!target)throw new InvalidOperationException("No target for Colin");trial.BoundTarget=ContractEvents.Actor(target);Mark(target.corePosition,"Colin’s target",trial.BoundTarget);return;}
 var nodes=Reachable(start);if(nodes.Count==0)throw new InvalidOperationException("No accessible ground nodes");
 // Picks a random node between 12 and 60 units from start. FirstOrDefault yields Vector3.zero when
 // nothing matches, and the code treats that value as "no match".
 center=nodes.Where(p=>Vector3.Distance(p,start)>12&&Vector3.Distance(p,start)<60).OrderBy(_=>UnityEngine.Random.value).FirstOrDefault();
 if(center==default)center=nodes.OrderBy(p=>Vector3.Distance(p,start)).First();
 // Missions 15 and 34 replace the general pick with the nearest node at least 10 units above
 // start, or at least 100 units away. If no node qualifies, the check on the next line throws.
 if(id==15)center=nodes.Where(p=>p.y-start.y>=10).OrderBy(p=>Vector3.Distance(p,start)).FirstOrDefault();
 if(id==34)center=nodes.Where(p=>Vector3.Distance(p,start)>=100).OrderBy(p=>Vector3.Distance(p,start)).FirstOrDefault();
 // Mission 47 leaves BoundTarget at 0 and adds no beacon here, because its beacon and target come
 // from Purchased.
 if(center==default)throw new InvalidOperationException("No suitable destination");if(id==47){trial.BoundTarget=0;return;}
 if(id==32)
 {
  // Chooses the available chest closest to the chosen center, then moves the center onto that
  // chest.
  var chests=StagePurchases.Active().Where(p=>p&&p.available&&p.GetComponent<ChestBehavior>()).OrderBy(p=>Vector3.Distance(p.transform.position,center));
  purchase=chests.FirstOrDefault();if(!purchase)throw new InvalidOperationException("No chest");center=purchase.transform.position;trial.BoundTarget=ContractEvents.Id(purchase.gameObject);Mark(center,"Open marked chest",trial.BoundTarget);
 }
 else if(id==31||id==38||id==39||id==85)
 {
  // Walks the nodes in random order and keeps a node only if it is within 150 units of start and
  // more than 18 units from every node already kept, stopping at three.
  foreach(var p in nodes.OrderBy(_=>UnityEngine.Random.value))if(Vector3.Distance(p,start)<150&&points.All(other=>Vector3.Distance(other,p)>18)){points.Add(p);if(points.Count==3)break;}
  if(points.Count!=3)throw new InvalidOperationException("Three distinct reachable positions required");
  foreach(var p in points){var t=ContractEvents.Next();trial.BoundTargets.Add(t);Mark(p,id==39?"Shadow fragment":"Waypoint",t);}
  // For mission 85, all three beacons are labelled and copied to chase, then indexes 1 and 2 are
  // removed so only the first waypoint is visible.
  if(id==85){for(int i=0;i<Beacons.Count;i++)Beacons[i].Label="Shadow chase "+(i+1)+" / 3";chase.AddRange(Beacons);Beacons.RemoveRange(1,2);}
 }
 else
 {
  trial.BoundTarget=ContractEvents.Next();
  bool show=id==15||id==34||id==37||id==73;
  // Missions 15 and 34 show a plain destination with no prompt. Mission 73 and every other mission
  // get an accept prompt.
  Mark(center,show?id==73?"Send Shade here [E]":"Reach marked location":"Start: "+mission.Title+" [E]",trial.BoundTarget,!show||id==73);
  if(id==37){target=FindEnemy(false);if(!target)throw new InvalidOperationException("No marked enemy");trial.BoundTarget=ContractEvents.Actor(target);Beacons[0].Target=trial.BoundTarget;Beacons[0].Label="Locate marked enemy";}
  // The beacon radius becomes the required amount: 8 units for mission 82 and 24 units for
  // missions 90 and 100.
  if(id==82||id==90||id==100){Beacons[0].Radius=id==82?8:24;trial.RequiredAmount=Beacons[0].Radius;}
  if(id==97||id==100)Beacons[0].Shared=true;
  if(id==98){Beacons[0].Accept=false;Beacons[0].Label="Purchase a drone to begin escort";}
  if(id==84)Beacons[0].Label="Offer 35% maximum health [E]";
  if(id==97)Beacons[0].Label="Two players: each offer 35% health [E]";
  if(id==50){trial.RequiredCategory="Combat";Beacons[0].Label="Accept seal [E], then use a Combat shrine";}
 }
}
/// <summary>
/// Beacons are stamped with the owner's net id and the mission id. They are not accept points
/// unless accept is passed.
/// </summary>
void Mark(Vector3 p,string text,ulong t,bool accept=false){Beacons.Add(new(){Owner=owner.Master.netId.Value,Mission=(uint)mission.Id,Target=t,Position=p,Label=text,Accept=accept});}
/// <summary>
/// Finds the hostile body nearest the current center, optionally elites only, and skips bodies
/// already driven by a ContractActor.
/// </summary>
CharacterBody FindEnemy(bool elite)=>CharacterBody.readOnlyInstancesList.Where(b=>ContractEvents.Live(b)&&GartatiaProgressionRuntime.Hostile(body,b)&&(!elite||b.isElite)&&!b.GetComponent<ContractActor>()).OrderBy(b=>Vector3.Distance(b.corePosition,center)).FirstOrDefault();
internal bool Accept(CharacterMaster actor)
{
 // These three missions are started by a drone signal, a purchase, or nothing at all, never by an
 // accept prompt.
 if(id==98||id==47||id==77)return false;
 // The actor must be alive and within 5 units of the center, and only the first successful accept
 // counts.
 if(!Valid||!ContractEvents.Live(actor.GetBody())||Vector3.Distance(actor.GetBody().corePosition,center)>5||accepted)return false;
 // Only players on the owner's team qualify. Players other than the owner may accept only missions
 // 97 and 100.
 if(!actor.playerCharacterMasterController||actor.GetBody().teamComponent.teamIndex!=body.teamComponent.teamIndex||actor!=owner.Master&&id!=97&&id!=100)return false;
 if(id==84||id==97)
 {
  // The cost is 35% of full health, and the actor must keep more than one point after paying it.
  // For example, with full health 200 the cost is 70, so health must exceed 71.
  var h=actor.GetBody().healthComponent;var cost=h.fullHealth*.35f;if(h.health<=cost+1||!offered.Add(actor.netId.Value))return false;
  h.Networkhealth-=cost;participants.Add(actor);Send(new ContractSignal{Kind=ContractSignalKind.HealthOffer,Actor=actor.netId.Value,Target=trial.BoundTarget,Value=.35f,Flags=ContractFlags.Successful|(actor==owner.Master?ContractFlags.Owner:ContractFlags.Ally)});
  // The first offer for mission 97 is recorded and reported as handled, but acceptance waits for a
  // second distinct player.
  if(id==97&&participants.Count<2)return true;
 }
 else participants.Add(actor);
 // Mission 100 adds every live player within 24 units. With fewer than two participants it returns
 // false and stays unaccepted.
 if(id==100){foreach(var c in PlayerCharacterMasterController.instances)if(c&&c.master&&ContractEvents.Live(c.master.GetBody())&&Vector3.Distance(c.master.GetBody().corePosition,center)<24)participants.Add(c.master);if(participants.Count<2)return false;}
 // Accept prompts are switched off on all beacons once the encounter starts.
 accepted=true;elapsed=stepTime=0;foreach(var v in Beacons)v.Accept=false;
 if(id==73)
 {
  var shade=owner.Shade.Actors.FirstOrDefault(a=>a&&ContractEvents.Live(a.GetBody()));
  // Without a live Shade the acceptance is rolled back and the prompt comes back.
  if(!shade){accepted=false;Beacons[0].Accept=true;return false;}
  modifiers.Add(ContractActor.Attach(shade.GetBody(),owner.Master,center,false,false,0,0));return true;
 }
 // Sealing can set failed when the owner has none of the four abilities, and the next Tick then
 // ends the encounter.
 if(id==50||id==87)Seal();
 if(id==81||id==83||id==84||id==86||id==87||id==88||id==89||id==99)
 {
  // Mission 89 spawns a mirror and mission 84 spawns a beetle. Other missions reuse the nearest
  // hostile (elite-only for 87, 88 and 99) and fall back to spawning a beetle.
  target=id==89?Spawn(center,true):id==84?Spawn(center,false):FindEnemy(id==87||id==88||id==99);
  if(!target)target=Spawn(center,false);
  if(!target){Fail();return false;}
  trial.BoundTarget=ContractEvents.Actor(target);
  if(id==84)Send(new(){Kind=ContractSignalKind.HealthOffer,Actor=ContractEvents.Owner(owner),Target=trial.BoundTarget,Value=.35f,Flags=ContractFlags.Successful|ContractFlags.Owner});
  Beacons[0].Target=trial.BoundTarget;Beacons[0].Label=mission.Title;
  if(id==87||id==88||id==99){if(!target.HasBuff(RoR2Content.Buffs.AffixRed)){target.AddBuff(RoR2Content.Buffs.AffixRed);addedElites.Add(target);}}
  if(id==81||id==84||id==89)modifiers.Add(ContractActor.Attach(target,owner.Master,center,false,id==89,.5f,.5f));
  // Mission 83 sends the target to the nearest node reachable from it that lies more than 45 units
  // away, and marks that spot. If no such node exists, the mission fails.
  if(id==83){var dest=Reachable(target.footPosition).Where(p=>Vector3.Distance(p,target.footPosition)>45).OrderBy(p=>Vector3.Distance(p,target.footPosition)).FirstOrDefault();if(dest==default){Fail();return false;}modifiers.Add(ContractActor.Attach(target,owner.Master,dest,true,false,0,0));Mark(dest,"Escape destination",ContractEvents.Next());}
  // Waves for mission 86 begin two seconds after acceptance.
  if(id==86){startedWaves=true;spawnAt=Time.time+2;}
  if(id==86)foreach(var b in CharacterBody.readOnlyInstancesList.Where(b=>ContractEvents.Live(b)&&GartatiaProgressionRuntime.Hostile(body,b)&&Vector3.Distance(b.corePosition,center)<40&&!b.GetComponent<ContractActor>()).ToArray())modifiers.Add(ContractActor.Attach(b,owner.Master,center,false,false,.4f,0));
  // The finishing category is Verdict if the owner has that ability, and Sword otherwise.
  if(id==88)trial.RequiredCategory=owner.Progress.Snapshot().Has(AbilityId.Verdict)?"Verdict":"Sword";
  if(id==88)Beacons[0].Label="Finish with "+trial.RequiredCategory;
 }
 if(id==82||id==90||id==97||id==98||id==100){startedWaves=true;SpawnWave();}
 return true;
}
/// <summary>
/// Picks at random among the listed abilities the owner has. Range with integers excludes the upper
/// bound, so every index is valid.
/// </summary>
void Seal(){var choices=new[]{AbilityId.Haemorrhage,AbilityId.Verdict,AbilityId.Punition,AbilityId.Castigate}.Where(ability=>owner.Progress.Snapshot().Has(ability)).ToArray();
 if(choices.Length==0){failed=true;return;}sealedAbility=choices[UnityEngine.Random.Range(0,choices.Length)];restricted=true;Beacons[0].Label="Sealed: "+AbilityCatalog.Get(sealedAbility).Name;}
/// <summary>
/// The death of any participant fails the encounter.
/// </summary>
internal void ParticipantDied(CharacterMaster master){if(participants.Contains(master))Fail();}
/// <summary>
/// For mission 50, Encounter signals count only after acceptance while the seal is active.
/// </summary>
internal bool Allows(ContractSignal signal)=>id!=50||signal.Kind!=ContractSignalKind.Encounter||accepted&&restricted;
/// <summary>
/// Dispose clears restricted, so the seal lifts as soon as the encounter ends.
/// </summary>
internal bool Blocks(AbilityId ability)=>Valid&&accepted&&restricted&&ability==sealedAbility;
internal void Observe(ContractSignal e)
{
 if(!Valid)return;
 // Mission 50's shrine encounter ends with the seal still in force, as mission 87's kill does in BeforeKill.
 if(id==50&&accepted&&restricted&&e.Kind==ContractSignalKind.Encounter)e.Flags|=ContractFlags.RestrictionIntact;
 // Mission 98 starts when the owner reports a drone. The signal's Target is matched to a master,
 // which becomes the escort and a participant.
 if(id==98&&!accepted&&e.Kind==ContractSignalKind.Drone&&e.Actor==ContractEvents.Owner(owner))
 {
  escort=CharacterMaster.readOnlyInstancesList.FirstOrDefault(m=>ContractEvents.Id(m)==e.Target);
  if(escort)
  {
   accepted=true;participants.Add(escort);startedWaves=true;SpawnWave();
  }
 }
 // A killed target is dropped so Tick stops moving beacon 0 to it and later waves can proceed.
 if(id==90||id==97||id==98||id==100){if(e.Kind==ContractSignalKind.Kill&&target&&e.Target==ContractEvents.Actor(target))target=null;}
}
internal void Purchased(PurchaseInteraction p,string category)
{
 // Mission 47 starts on the first Void Cradle purchase. Every live player within 40 units of the
 // cradle becomes a participant.
 if(id==47&&!accepted&&category=="VoidCradle")
 {
  purchase=p;center=p.transform.position;trial.BoundTarget=ContractEvents.Id(p.gameObject);accepted=true;elapsed=0;Mark(center,"Survive the Void Cradle · 30s",trial.BoundTarget);
  foreach(var c in PlayerCharacterMasterController.instances)if(c&&c.master&&ContractEvents.Live(c.master.GetBody())&&Vector3.Distance(c.master.GetBody().corePosition,center)<40)participants.Add(c.master);
 }
}
internal void BeforeKill(CharacterBody body,ref ContractFlags flags,ref string source)
{
 // Flags are changed only for this encounter's own target, and only after acceptance.
 if(!Valid||!accepted||body!=target)return;
 if(id==81||id==84)flags|=ContractFlags.Empowered;
 if(id==83)flags|=ContractFlags.Successful;
 if(id==87&&restricted)flags|=ContractFlags.RestrictionIntact;
 if(id==89)source="Mirror";
}
internal void Tick(float dt)
{
 // Runs every frame. Losing the stage or the owner's living body fails the encounter.
 if(!Valid||!ContractEvents.Live(body)){Fail();return;}
 elapsed+=dt;stepTime+=dt;
 // Beacon 0 follows a bound target that still exists.
 if(target&&Beacons.Count>0)Beacons[0].Position=target.corePosition;
 if(id==15||id==34||id==37)
 {
  var position=id==37&&target?target.corePosition:center;
  // Sends a Visit every frame the owner stays within 4 units, carrying the height gained and the
  // straight-line distance from start.
  if(Vector3.Distance(body.corePosition,position)<4){Send(new(){Kind=ContractSignalKind.Visit,Target=trial.BoundTarget,Height=position.y-start.y,Distance=Vector3.Distance(start,position)});}
 }
 if(id==31||id==38||id==39||id==85)
 {
  foreach(var beacon in Beacons.ToArray())
  {
   // For mission 85, only the beacon whose point index equals sequence is checked, and each step
   // allows 45 seconds.
   int position=points.FindIndex(p=>p==beacon.Position);if(id==85&&position!=sequence)continue;
   if(id==85&&stepTime>45){Fail();return;}
   if(Vector3.Distance(body.corePosition,beacon.Position)<3)
   {
    Send(new(){Kind=id==39||id==85?ContractSignalKind.Fragment:ContractSignalKind.Visit,Target=beacon.Target,Flags=ContractFlags.Successful});
    // Mission 38 keeps visited beacons on screen, while the other path missions remove them.
    if(id!=38)Beacons.Remove(beacon);
    // Reaching a point restarts the step timer and, for the chase, reveals the next beacon.
    sequence++;stepTime=0;if(id==85&&sequence<chase.Count)Beacons.Add(chase[sequence]);
   }
  }
 }
 if(id==73&&accepted)
 {
  var shade=modifiers.FirstOrDefault();
  if(shade&&Vector3.Distance(shade.Body.corePosition,center)<3)
  {
   Send(new(){Kind=ContractSignalKind.Visit,Actor=ContractEvents.Actor(shade.Body),Target=trial.BoundTarget,Flags=ContractFlags.Shade});
  }
 }
 // A chest that is gone or no longer available before the trial completes counts as failure.
 if(id==32){if(!purchase||!purchase.available){if(!trial.Complete){Fail();return;}}}
 if(id==37||id==77){if(!ContractEvents.Live(target)&&!trial.Complete){Fail();return;}}
 if(trial.Complete){Dispose();return;}
 // Checked before acceptance too, so a participant who has offered health must stay alive.
 if(participants.Any(p=>!p||!ContractEvents.Live(p.GetBody()))){Fail();return;}
 if(!accepted)return;
 // For mission 83, the escaping target reaching its destination is a failure.
 if(id==83&&modifiers.Any(m=>m&&m.Arrived)){Fail();return;}
 if(id==82)Send(new(){Kind=ContractSignalKind.FrameTick,Target=trial.BoundTarget,Delta=dt,Distance=Vector3.Distance(body.corePosition,center),Count=ContractEvents.Nearby(body,20)});
 if(id==86)Send(new(){Kind=ContractSignalKind.FrameTick,Delta=dt,Flags=ContractFlags.Empowered,Count=modifiers.Count(m=>m&&ContractEvents.Live(m.Body))});
 // Counts down from 30 seconds, rounded up: at elapsed 12.3 the label shows 18s.
 if(id==47&&Beacons.Count>0)Beacons[0].Label="Survive the Void Cradle · "+Mathf.CeilToInt(Mathf.Max(0,30-elapsed))+"s";
 if(id==47&&elapsed>=30)Send(new(){Kind=ContractSignalKind.Encounter,Target=trial.BoundTarget,Flags=ContractFlags.Successful|ContractFlags.AllSurvived});
 if(trial.Complete){Dispose();return;}
 if(!startedWaves)return;
 if(id!=90&&id!=97&&id!=98&&id!=100&&id!=82&&id!=86)return;
 // For mission 90 the radius shrinks by 0.1 units per second from 24 and stops at 9. After 100
 // seconds it is 14.
 float radius=id==90?Mathf.Max(9,24-elapsed*.1f):24;if(Beacons.Count>0&&id!=82)Beacons[0].Radius=radius;
 // Straying more than one unit past the shrinking radius fails mission 90.
 if(id==90&&Vector3.Distance(body.corePosition,center)>radius+1){Fail();return;}
 // A new wave waits two seconds after the last one and until every master spawned so far is dead
 // or gone.
 if(Time.time<spawnAt||!spawned.All(m=>!m||!ContractEvents.Live(m.GetBody())))return;
 if(id==82){SpawnWave();return;}
 if(id==86){if(elapsed<42)SpawnWave();return;}
 // Missions 90 and 100 need three cleared waves and the rest need one. After the last wave a
 // success signal is sent.
 if(wave>=(id==90?3:id==100?3:1))Send(new(){Kind=ContractSignalKind.Encounter,Target=trial.BoundTarget,Flags=ContractFlags.Successful|ContractFlags.AllSurvived,Category=id==98?"DroneEscort":""});else SpawnWave();
}
void SpawnWave()
{
 // Wave n uses up to min(6, 2+n) random nodes between 7 and 20 units from the center, so the first
 // wave has 3 spawns.
 wave++;spawnAt=Time.time+2;var candidates=Reachable(center).Where(p=>Vector3.Distance(p,center)<20&&Vector3.Distance(p,center)>7).OrderBy(_=>UnityEngine.Random.value).Take(Math.Min(6,2+wave)).ToArray();
 // A wave with fewer than two spawn points, or fewer than two successful spawns, fails the
 // encounter.
 if(candidates.Length<2){Fail();return;}int count=0;
 foreach(var p in candidates){var b=Spawn(p,false);if(b){count++;if(id==86)modifiers.Add(ContractActor.Attach(b,owner.Master,center,false,false,.4f,0));}}if(count<2)Fail();
}
CharacterBody Spawn(Vector3 p,bool mirror)
{
 var prefab=mirror?ContractContent.Mirror:LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleMaster");if(!prefab)return null;
 // Spawns one unit above the node on the monster team at ambient level, and records the master for
 // cleanup.
 var m=new MasterSummon{masterPrefab=prefab,position=p+Vector3.up,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true,useAmbientLevel=true}.Perform();if(!m)return null;spawned.Add(m);return m.GetBody();
}
/// <summary>
/// Fills in the owner as the default actor, marks owner signals, stamps a fresh id and the time,
/// and hands the signal to the owner's contract tracker.
/// </summary>
void Send(ContractSignal e){if(e.Actor==0)e.Actor=ContractEvents.Owner(owner);if(e.Actor==ContractEvents.Owner(owner))e.Flags|=ContractFlags.Owner;e.Id=ContractEvents.Next();e.Time=Time.time;e.CreditOwner=ContractEvents.Owner(owner);owner.Contracts.Observe(owner,e);}
void Fail(){failed=true;Dispose();}
public void Dispose()
{
 // Repeated calls do nothing after the first.
 if(disposed)return;disposed=true;restricted=false;Beacons.Clear();
 foreach(var b in addedElites)if(b)b.RemoveBuff(RoR2Content.Buffs.AffixRed);addedElites.Clear();
 foreach(var m in modifiers)if(m)UnityEngine.Object.Destroy(m);modifiers.Clear();
 // Spawned bodies and masters are destroyed only while a network server is active.
 if(NetworkServer.active)foreach(var m in spawned)if(m){var b=m.GetBody();if(b)NetworkServer.Destroy(b.gameObject);NetworkServer.Destroy(m.gameObject);}
 spawned.Clear();
}
internal static List<Vector3> Reachable(Vector3 origin)
{
 // Runs a breadth-first search over ground links usable by human hulls, starting from the node
 // nearest origin within 30 units. It returns an empty list when there is no graph or no start
 // node.
 var graph=SceneInfo.instance?SceneInfo.instance.groundNodes:null;if(!graph)return new();
 var start=graph.FindClosestNode(origin,HullClassification.Human,30);if(!start.isValid)return new();
 var seen=new HashSet<NodeGraph.NodeIndex>{start};var q=new Queue<NodeGraph.NodeIndex>();q.Enqueue(start);var list=new List<Vector3>();
 while(q.Count>0&&seen.Count<MaxRangeChecks)
 {
  // A node is kept only if it is within 250 units and a capsule above it is clear of world
  // geometry. Rejected nodes still extend the search.
  var i=q.Dequeue();if(graph.GetNodePosition(i,out var p)&&Vector3.Distance(p,origin)<250&&!Physics.CheckCapsule(p+Vector3.up*.6f,p+Vector3.up*1.7f,.45f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))list.Add(p);
  foreach(var l in graph.GetActiveNodeLinks(i))if(graph.IsLinkSuitableForHull(l,HullClassification.Human)){var n=graph.GetLinkEndNode(l);if(n.isValid&&seen.Add(n))q.Enqueue(n);}
 }
 return list;
}
}
