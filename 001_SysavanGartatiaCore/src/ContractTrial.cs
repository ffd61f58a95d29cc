/*
 * Tracks one owner's progress on one contract from a stream of ContractSignal events. The
 * constructor fixes the definition and Goal: a per-id table entry, or a stage-based goal for the
 * party variant of a generalized contract. Observe is then called once per signal. It drops
 * invalid, duplicate or foreign signals, records shared timestamps such as last significant damage
 * and last teleport, and then dispatches on Definition.Id to a per-contract rule. Rules move
 * Progress only through Add, Set or Win, all clamped to Goal, and reaching Goal latches Complete.
 * After that, Observe returns false for every signal.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace Sysavan.Gartatia.Core;
/// <summary>
/// Scratch state shared by the rule cases: timer, amount, secondary, flag, flag2 and the sets and
/// maps below mean different things per Definition.Id, so one trial serves exactly one definition.
/// </summary>
public sealed class ContractTrial{float timer,amount,secondary;ContractPoint movementAnchor;bool hasMovementAnchor;ulong lastTarget,attackKey,revenge;int combos;bool flag,flag2;readonly bool variant;
/// <summary>
/// A nonzero BoundTarget overrides BoundTargets for matching. RequiredAmount and RequiredCategory
/// are thresholds read by cases 50, 51, 52, 59, 67, 82 and 88, and case 59 overwrites
/// RequiredCategory itself. seen holds every accepted signal id, and window is the sliding window
/// used by case 1.
/// </summary>
public ContractDefinition Definition{get;}public ulong Owner{get;}public bool Complete{get;private set;}public float Progress{get;private set;}public float Goal{get;}public ulong BoundTarget{get;set;}public float RequiredAmount{get;set;}=100;public string RequiredCategory{get;set;}="";public readonly HashSet<ulong>BoundTargets=new();readonly HashSet<ulong>seen=new(),distinct=new(),attacks=new();readonly HashSet<string>categories=new();readonly Dictionary<ulong,float>hits=new(),lastContact=new(),missed=new();readonly Dictionary<ulong,ContractFlags>contributions=new();readonly Dictionary<ulong,HashSet<ulong>>allies=new();readonly Queue<(ulong id,float time)>window=new();
/// <summary>
/// Timestamps start at -10000 so windows like "within 3 s of teleport" or "within 3 s of sprint"
/// cannot match before a real event sets them. lastTier -1 means no item seen yet.
/// </summary>
float start=-1,teleport=-10000,lastDamage=-10000,lastHealth=1;readonly Dictionary<ulong,ulong>lastActors=new();readonly Dictionary<ulong,HashSet<ulong>>targetAttacks=new();float lastSprint=-10000;int lastTier=-1;readonly HashSet<ulong>fallenPartners=new();ulong pendingPartnerDeath;float pendingPartnerTime;
/// <summary>
/// Only cases 9, 12 and 22 write Status.
/// </summary>
public string Status{get;private set;}="";
/// <summary>
/// An owner of 0 is rejected because 0 means "none" for targets and BoundTarget elsewhere. The
/// goals table is indexed by definition-1, so definition 1 reads the first entry.
/// </summary>
public ContractTrial(int definition,ulong owner,bool partyVariant=false,int stage=1){if(owner==0)throw new ArgumentOutOfRangeException(nameof(owner));Definition=ContractCatalog.Get(definition);Owner=owner;int[] goals={4,3,3,5,1,12,1,1,2,15,1,5,6,1,1,3,1,1,3,1,20,3,40,1,20,1,4,5,10,1,3,1,3,1,4,3,1,3,3,1,1,2,1,1,1,2,1,1,1,1,100,1,1,1,3,2,1,3,1,1,1,4,1,50,3,3,1,1,20,3,1,1,1,4,60,1,1,3,1,1,1,25,1,1,3,40,1,1,1,1,1,3,5,1,1,1,2,1,3,1};
// variant needs both the caller's request and a Generalized audience. When set, the stage-based
// goal replaces the table entry.
variant=partyVariant&&ContractAudience.For(definition)==Audience.Generalized;Goal=variant?ContractAudience.Goal(definition,stage):goals[definition-1];}
/// <summary>
/// Bound matches BoundTarget when it is nonzero, otherwise membership in BoundTargets, so an empty
/// set never matches. Add caps at Goal, and Set clamps to [0, Goal]. With Goal 3 and Progress 2,
/// Add(5) gives 3 and latches Complete. Nothing here clears Complete.
/// </summary>
static bool Finite(float n)=>!float.IsNaN(n)&&!float.IsInfinity(n);bool Own(ContractSignal e)=>e.Actor==Owner&&e.Has(ContractFlags.Owner);bool Bound(ContractSignal e)=>BoundTarget==0?BoundTargets.Count>0&&BoundTargets.Contains(e.Target):e.Target==BoundTarget;void Add(float n=1){Progress=Math.Min(Goal,Progress+n);if(Progress>=Goal)Complete=true;}void Set(float n){Progress=Math.Max(0,Math.Min(Goal,n));if(Progress>=Goal)Complete=true;}void Win(){Set(Goal);}bool Kill(ContractSignal e)=>e.Kind==ContractSignalKind.Kill&&Own(e)&&e.Has(ContractFlags.Enemy);bool Sword(ContractSignal e)=>e.Kind==ContractSignalKind.SwordHit&&Own(e)&&e.Has(ContractFlags.Enemy|ContractFlags.Sword);bool Tick(ContractSignal e)=>e.Kind==ContractSignalKind.FrameTick&&Own(e);
/// <summary>
/// A plain owner frame has no target, an empty category, and neither Shade nor Empowered. This
/// keeps per-target or shade/empowered ticks from driving frame-based rules.
/// </summary>
bool Frame(ContractSignal e)=>Tick(e)&&e.Target==0&&e.Category==""&&(e.Flags&(ContractFlags.Shade|ContractFlags.Empowered))==0;
/// <summary>
/// Case 9 marks two distinct enemies by sword hits and counts how many of them fall. Hits on a
/// fallen partner, or a repeat of the same attack id on the same target, are ignored. Striking a
/// third enemy while two are marked resets everything. So does striking the same target twice in a
/// row before any has fallen. Example: hit A, hit B marks {A,B}, then hitting C clears the pair and
/// starts over with {C}. A sword kill on an unmarked target takes the marking path first, so it can
/// be counted as fallen below.
/// </summary>
void ObservePartners(ContractSignal e){if(e.Target==0)return;bool kill=Kill(e);if(kill){pendingPartnerDeath=e.Target;pendingPartnerTime=e.Time;}if(Sword(e)||(kill&&e.Has(ContractFlags.Sword)&&!distinct.Contains(e.Target))){if(!fallenPartners.Contains(e.Target)&&!(e.Attack!=0&&lastActors.TryGetValue(e.Target,out var actor)&&actor==e.Attack)){bool pairChanged=distinct.Count==2&&!distinct.Contains(e.Target);bool adjacentOnly=lastTarget==e.Target&&fallenPartners.Count==0;if(pairChanged||adjacentOnly){distinct.Clear();fallenPartners.Clear();lastActors.Clear();Progress=0;}distinct.Add(e.Target);lastTarget=e.Target;lastActors[e.Target]=e.Attack;}}
// A kill on a marked target counts as fallen. So does a sword hit that arrives with the same
// target and time as the last kill. Progress is always the fallen count.
if(distinct.Contains(e.Target)&&(kill||(Sword(e)&&e.Target==pendingPartnerDeath&&pendingPartnerTime==e.Time)))fallenPartners.Add(e.Target);Set(fallenPartners.Count);
if(distinct.Count>0)Status=fallenPartners.Count==1?"1 down · finish the other partner":distinct.Count==1?"Strike a different enemy":"Pair marked · alternate while both live";}
/// <summary>
/// TargetKill is an owner kill of the bound target.
/// </summary>
bool TargetKill(ContractSignal e)=>Kill(e)&&Bound(e);bool Source(ContractSignal e,string source)=>e.Source==source;
/// <summary>
/// Returns true when this signal changed Progress or completed the contract.
/// </summary>
public bool Observe(ContractSignal e){
// Id 0 is rejected before it could enter seen.
if(Complete||e is null||e.CreditOwner!=Owner||e.Id==0)return false;
// Non-finite fields are refused so NaN or infinity cannot poison accumulators such as amount or
// timer. Delta must lie in [0, 1.1].
if(!Finite(e.Time)||!Finite(e.Delta)||e.Delta<0||e.Delta>1.1f||!Finite(e.Health)||!Finite(e.Value)||!Finite(e.Value2)||!Finite(e.Distance)||!Finite(e.Height))return false;
// Deduplication runs after validation, so a rejected signal does not consume its id.
if(!seen.Add(e.Id))return false;
// Records the time of the first accepted signal.
if(start<0)start=e.Time;
float old=Progress;
// Significant damage is positive, genuine enemy damage to the owner. Cases 6 and 29 use it to
// reset streaks, case 22 to accumulate, and case 27 to count hits.
bool significantDamage=e.Kind==ContractSignalKind.Damage&&e.Target==Owner&&e.Has(ContractFlags.GenuineEnemyDamage)&&e.Value>0;
// revenge keeps the actor of the latest Significant hit, for case 26.
if(significantDamage){lastDamage=e.Time;if(e.Has(ContractFlags.Significant))revenge=e.Actor;}
// The successful teleport time feeds cases 18 and 71.
if(e.Kind==ContractSignalKind.Teleport&&Own(e)&&e.Has(ContractFlags.Successful))teleport=e.Time;
// In variant mode the per-id switch is skipped entirely. Only ids 1, 7, 61, 64 and 68 have variant
// rules, so other ids never progress here.
if(variant){bool partyHit=e.Kind==ContractSignalKind.Damage&&Own(e)&&e.Has(ContractFlags.Enemy)&&e.Value>0&&e.Category=="PartyDamage";
// For id 64, a heal Value of 0.05 adds 5.
if((Definition.Id==1&&partyHit)||(Definition.Id==7&&Kill(e))||(Definition.Id==68&&Kill(e)&&e.Has(ContractFlags.Elite)))Add();else if(Definition.Id==61&&partyHit)Add(e.Value);else if(Definition.Id==64&&e.Kind==ContractSignalKind.Heal&&e.Target==Owner&&e.Value>0)Add(e.Value*100);return Progress!=old;}
switch(Definition.Id){
// Counts distinct targets sword-hit in the last 8 s, so Progress can fall. Example: A at 0, B at
// 3, A at 9; the entry at 0 expires (9-0>8), leaving {B, A} = 2.
case 1:if(Sword(e)){window.Enqueue((e.Target,e.Time));while(window.Count>0&&e.Time-window.Peek().time>8)window.Dequeue();Set(window.Select(x=>x.id).Distinct().Count());}break;
// A failed combo resets the streak to 0.
case 2:if(e.Kind==ContractSignalKind.Combo&&Own(e)){if(!e.Has(ContractFlags.Successful)){combos=0;Set(0);}else{combos++;Set(combos);}}break;
case 3:if(Kill(e)&&e.Has(ContractFlags.Sword|ContractFlags.Airborne))Add();break;
// Counts distinct targets struck by one attack id. A new attack id restarts the set.
case 4:if(Sword(e)&&e.Attack!=0){if(attackKey!=e.Attack){attackKey=e.Attack;distinct.Clear();}distinct.Add(e.Target);Set(distinct.Count);}break;
case 5:if(Kill(e)&&e.Has(ContractFlags.Elite|ContractFlags.SwordOnly))Win();break;
// Sword hits build a streak that any significant damage resets.
case 6:if(significantDamage)Set(0);else if(Sword(e))Add();break;
case 7:if(Kill(e)&&e.Has(ContractFlags.Sword|ContractFlags.Finisher))Win();break;
// Remembers when each enemy missed the owner. Killing that enemy within 5 s of its miss wins.
case 8:if(e.Kind==ContractSignalKind.AttackMiss&&e.Target==Owner&&e.Has(ContractFlags.Enemy))missed[e.Actor]=e.Time;if(Kill(e)&&missed.TryGetValue(e.Target,out var m)&&e.Time-m<=5)Win();break;
case 9:ObservePartners(e);break;
// Counts distinct attack ids per target with Value2>=15. Progress shows the latest target's count,
// so Goal must be reached on one target.
case 10:if(Sword(e)&&e.Attack!=0&&e.Value2>=15){if(!targetAttacks.TryGetValue(e.Target,out var ids))targetAttacks[e.Target]=ids=new HashSet<ulong>();if(ids.Add(e.Attack)){hits[e.Target]=hits.TryGetValue(e.Target,out var v)?v+1:1;Set(hits[e.Target]);}}break;
case 11:if(Sword(e)&&e.Height>=12)Win();break;
// Sums grounded sprint distance and counts kills within 3 s of the last sprint frame. Progress is
// kills capped at 4, and the win needs both 250 distance and 5 kills.
case 12:if(Frame(e)&&e.Has(ContractFlags.Sprinting)&&!e.Has(ContractFlags.Airborne)&&e.Distance>0){amount+=e.Distance;lastSprint=e.Time;}if(Kill(e)&&e.Time-lastSprint<=3)secondary++;Status=$"{(int)amount}/250m · {(int)secondary}/5 kills";if(amount>=250&&secondary>=5)Win();else Progress=Math.Min(4,secondary);break;
// Any grounded plain frame resets. Each distinct airborne sword attack id adds 1.
case 13:if(Frame(e)&&!e.Has(ContractFlags.Airborne)){Set(0);attacks.Clear();}else if(Sword(e)&&e.Has(ContractFlags.Airborne)&&e.Attack!=0&&attacks.Add(e.Attack))Add();break;
// A target's entry is 0 once sword-hit and becomes 1 after a tick shows it 20+ away. Killing a
// target whose entry is 1 wins.
case 14:if(Sword(e)&&!hits.ContainsKey(e.Target))hits[e.Target]=0;if(Tick(e)&&e.Target!=0&&e.Distance>=20&&hits.ContainsKey(e.Target))hits[e.Target]=1;if(Kill(e)&&hits.TryGetValue(e.Target,out var close)&&close>0)Win();break;
case 15:if(e.Kind==ContractSignalKind.Visit&&Own(e)&&Bound(e)&&e.Height>=10)Win();break;
// Chains successful grapples on distinct targets. A failure resets to 0, and repeating a target
// restarts the chain at 1.
case 16:if(e.Kind==ContractSignalKind.Grapple&&Own(e)){if(!e.Has(ContractFlags.Successful)){distinct.Clear();Set(0);}else if(e.Target!=0){if(!distinct.Add(e.Target)){distinct.Clear();distinct.Add(e.Target);}Set(distinct.Count);}}break;
// A ranged enemy seen 25+ away and killed within 5 s of that sighting wins.
case 17:if(Tick(e)&&e.Target!=0&&e.Category=="Ranged"&&e.Distance>=25)lastContact[e.Target]=e.Time;if(Kill(e)&&e.Category=="Ranged"&&lastContact.TryGetValue(e.Target,out var distant)&&e.Time-distant<=5)Win();break;
case 18:if(Sword(e)&&e.Time-teleport<=3)Win();break;
// Time spent within 5 of the anchor accumulates, and more than 3 s resets Progress. Moving 5 or
// more moves the anchor and zeroes the timer. Kills count only while the timer is at most 3.
case 19:if(Frame(e)){if(!hasMovementAnchor){movementAnchor=e.Position;hasMovementAnchor=true;}if(e.Position.Distance(movementAnchor)<5){timer+=e.Delta;if(timer>3)Set(0);}else{timer=0;movementAnchor=e.Position;}}if(Kill(e)&&timer<=3)Add();break;
case 20:if(Kill(e)&&e.Has(ContractFlags.Glide)&&e.Height>=10)Win();break;
// Progress is seconds spent below 25% health with Count>0. Any other plain frame resets it.
case 21:if(Frame(e)){if(e.Health<0.25f&&e.Count>0)Add(e.Delta);else Set(0);}break;
case 22:if(significantDamage)amount+=e.Value;if(Kill(e)&&amount>=.5f)Add();Status=$"{(int)(amount*100)}/50% health lost · {(int)Progress}/3 kills";break;
// flag latches on the first frame below 0.3 health, and only heals after that add Value*100.
case 23:if(Frame(e)&&e.Health<.3f)flag=true;if(e.Kind==ContractSignalKind.Heal&&e.Target==Owner&&flag&&e.Value>0)Add(e.Value*100);break;
case 24:if(Kill(e)&&e.Has(ContractFlags.Elite|ContractFlags.NoHealing))Win();break;
// Seconds with Count of at least 8, reset on any frame below that.
case 25:if(Frame(e)){if(e.Count>=8)Add(e.Delta);else Set(0);}break;
case 26:if(Kill(e)&&revenge!=0&&e.Target==revenge)Win();break;
// Counts elite significant hits per attacker, with Progress showing the latest attacker's count
// capped at 3. Killing an elite that landed 3 or more hits wins.
case 27:if(significantDamage&&e.Has(ContractFlags.Elite)){hits[e.Actor]=hits.TryGetValue(e.Actor,out var v)?v+1:1;Progress=Math.Min(3,hits[e.Actor]);}if(Kill(e)&&e.Has(ContractFlags.Elite)&&hits.TryGetValue(e.Target,out var sequence)&&sequence>=3)Win();break;
// A plain frame at health 0.35 or above resets. Kills at lower health add 1.
case 28:if(Frame(e)&&e.Health>=.35f)Set(0);else if(Kill(e)&&e.Health<.35f)Add();break;
case 29:if(significantDamage)Set(0);else if(Kill(e))Add();break;
// A Blood interaction arms flag, and a frame at full health (0.999 or above) disarms it. A kill
// while armed and below full wins.
case 30:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Category=="Blood"&&e.Has(ContractFlags.Successful))flag=true;if(Frame(e)&&e.Health>=.999f)flag=false;if(Kill(e)&&flag&&e.Health<.999f)Win();break;
// Cases 31 and 38 count distinct bound visits. Case 38 also resets on any owner teleport,
// successful or not.
case 31:case 38:if(Definition.Id==38&&e.Kind==ContractSignalKind.Teleport&&Own(e)){distinct.Clear();Set(0);}if(e.Kind==ContractSignalKind.Visit&&Own(e)&&Bound(e)&&distinct.Add(e.Target))Add();break;
case 32:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Category=="Chest"&&e.Has(ContractFlags.Successful)&&Bound(e))Win();break;
// Each distinct container item category adds 1.
case 33:if(e.Kind==ContractSignalKind.Item&&Own(e)&&e.Has(ContractFlags.FromContainer)&&categories.Add(e.Category))Add();break;
case 34:if(e.Kind==ContractSignalKind.Visit&&Own(e)&&Bound(e)&&e.Distance>=100)Win();break;
case 35:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Category=="Barrel"&&e.Has(ContractFlags.Successful)&&distinct.Add(e.Target))Add();break;
case 36:if(e.Kind==ContractSignalKind.Ping&&Own(e)&&e.Target!=0&&e.Category!=""&&categories.Add(e.Category))Add();break;
case 37:if(e.Kind==ContractSignalKind.Visit&&Own(e)&&Bound(e))Win();break;
// Each distinct bound target with a successful fragment adds 1.
case 39:case 85:if(e.Kind==ContractSignalKind.Fragment&&Own(e)&&Bound(e)&&e.Has(ContractFlags.Successful)&&distinct.Add(e.Target))Add();break;
case 40:if(e.Kind==ContractSignalKind.Visit&&Own(e)&&e.Category=="TeleporterIdle")Win();break;
case 41:if(e.Kind==ContractSignalKind.ShrineResult&&Own(e)&&e.Category=="Chance"&&e.Has(ContractFlags.Successful))Win();break;
// Counts consecutive failed Chance results, and a success resets to 0.
case 42:if(e.Kind==ContractSignalKind.ShrineResult&&Own(e)&&e.Category=="Chance"){if(e.Has(ContractFlags.Successful))Set(0);else Add();}break;
case 43:case 45:case 48:case 50:
// The qualifying interaction binds BoundTarget and arms flag, and a later interaction rebinds.
// Case 48 fails for good once a tick after arming shows health below 0.5, because flag2 is never
// cleared. Case 50 needs RestrictionIntact.
if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Has(ContractFlags.Successful)&&e.Category==(Definition.Id==45?"Mountain":Definition.Id==50?RequiredCategory:"Combat")){BoundTarget=e.Target;flag=true;}if(Definition.Id==48&&Tick(e)&&flag&&e.Health<.5f)flag2=true;if(e.Kind==ContractSignalKind.Encounter&&Own(e)&&Bound(e)&&flag&&e.Has(ContractFlags.Successful)&&(Definition.Id!=48||!flag2)&&(Definition.Id!=50||e.Has(ContractFlags.RestrictionIntact)))Win();break;
// Only a Woods heal whose actor is the bound woods target wins.
case 44:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Category=="Woods"&&e.Has(ContractFlags.Successful)){BoundTarget=e.Target;flag=true;}if(e.Kind==ContractSignalKind.Heal&&e.Target==Owner&&flag&&Source(e,"Woods")&&e.Actor==BoundTarget&&e.Value>0)Win();break;
// Each distinct category of successful Shrine-source interaction adds 1.
case 46:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Has(ContractFlags.Successful)&&e.Source=="Shrine"&&categories.Add(e.Category))Add();break;
case 47:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Category=="VoidCradle"&&e.Has(ContractFlags.Successful)){BoundTarget=e.Target;flag=true;}if(e.Kind==ContractSignalKind.Encounter&&Own(e)&&Bound(e)&&flag&&e.Has(ContractFlags.Successful|ContractFlags.AllSurvived))Win();break;
case 49:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Has(ContractFlags.Successful)&&e.Category=="Offering"&&e.Value>0)Win();break;
// Progress scales paid gold against RequiredAmount. With RequiredAmount 100 and Goal 1, paying 40
// gives 0.4. Math.Max keeps a zero or negative requirement from dividing by it.
case 51:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Has(ContractFlags.Successful)&&e.Has(ContractFlags.PaidGold)&&e.Value>0){amount+=e.Value;Set(amount/Math.Max(1,RequiredAmount)*Goal);}break;
// flag2 makes the first frame only prime lastHealth. Crossing from below RequiredAmount to at or
// above starts a 10 s window for a chest. Example: frames 80, then 120 at t=5, and a chest at t=14
// wins.
case 52:if(Frame(e)){if(flag2&&e.Value>=RequiredAmount&&lastHealth<RequiredAmount){timer=e.Time;flag=true;}lastHealth=e.Value;flag2=true;}if(e.Kind==ContractSignalKind.Interact&&Own(e)&&e.Category=="Chest"&&flag&&e.Time-timer<=10&&e.Has(ContractFlags.Successful))Win();break;
// Categories successfully scrapped are remembered, and printing a scrap-sourced item in one of
// them wins.
case 53:if(e.Kind==ContractSignalKind.Scrap&&Own(e)&&e.Has(ContractFlags.Successful))categories.Add(e.Category);if(e.Kind==ContractSignalKind.Printed&&Own(e)&&e.Has(ContractFlags.Successful)&&e.Source=="Scrap"&&categories.Contains(e.Category))Win();break;
// Wins when an item's tier exceeds the previous item's tier. Negative tiers are ignored.
case 54:if(e.Kind==ContractSignalKind.Item&&Own(e)&&e.ItemTier>=0){if(lastTier>=0&&e.ItemTier>lastTier)Win();lastTier=e.ItemTier;}break;
// The latest successful drone becomes BoundTarget. Distinct kills whose Attack is that drone add
// 1.
case 55:if(e.Kind==ContractSignalKind.Drone&&Own(e)&&e.Has(ContractFlags.Successful))BoundTarget=e.Target;if(Kill(e)&&BoundTarget!=0&&e.Actor==Owner&&e.Attack==BoundTarget&&distinct.Add(e.Target))Add();break;
case 56:if(e.Kind==ContractSignalKind.Equipment&&Own(e)&&e.Has(ContractFlags.Successful)&&e.Count>0)Add();break;
case 57:if(e.Kind==ContractSignalKind.Item&&Own(e)&&e.Has(ContractFlags.FromContainer|ContractFlags.Fresh)&&e.ItemTier>=1)Win();break;
case 58:if(e.Kind==ContractSignalKind.Item&&Own(e)&&e.Source!=""&&categories.Add(e.Source))Add();break;
// A Multishop purchase stores its category, and a later kill whose Source equals it wins.
case 59:if(e.Kind==ContractSignalKind.Item&&Own(e)&&Source(e,"Multishop")){RequiredCategory=e.Category;flag=true;}if(Kill(e)&&flag&&Source(e,RequiredCategory))Win();break;
// After any successful print, each kill adds 0.2.
case 60:if(e.Kind==ContractSignalKind.Printed&&Own(e)&&e.Has(ContractFlags.Successful))flag=true;if(Kill(e)&&flag)Add(.2f);break;
case 61:if(Kill(e)&&e.Has(ContractFlags.Affliction))Win();break;
// Progress is set directly from the reported simultaneous count.
case 62:if(e.Kind==ContractSignalKind.Afflictions&&Own(e)&&e.Category=="SimultaneousTargets"&&e.Target==0)Set(e.Count);break;
// Remembers the owner's last non-affliction damage per target. An affliction kill 5 s or more
// later wins.
case 63:if(e.Kind==ContractSignalKind.Damage&&Own(e)&&!e.Has(ContractFlags.Affliction))lastContact[e.Target]=e.Time;if(Kill(e)&&e.Has(ContractFlags.Affliction)&&lastContact.TryGetValue(e.Target,out var last)&&e.Time-last>=5)Win();break;
case 64:if(e.Kind==ContractSignalKind.Heal&&e.Target==Owner&&Source(e,"Blood")&&e.Value>0)Add(e.Value*100);break;
case 65:if(e.Kind==ContractSignalKind.Interact&&Own(e)&&Source(e,"BloodHarvest")&&e.Has(ContractFlags.Successful))Add(e.Count);break;
case 66:if(e.Kind==ContractSignalKind.Afflictions&&Own(e)&&e.Target!=0&&e.Value2>=15)Set(e.Value);break;
// Sums Punition damage per elite target. Killing it wins once the sum reaches RequiredAmount.
case 67:if(e.Kind==ContractSignalKind.Damage&&Own(e)&&Source(e,"Punition")&&e.Has(ContractFlags.Elite))hits[e.Target]=hits.TryGetValue(e.Target,out var v)?v+e.Value:e.Value;if(Kill(e)&&e.Has(ContractFlags.Elite)&&hits.TryGetValue(e.Target,out var total)&&total>=RequiredAmount)Win();break;
case 68:if(e.Kind==ContractSignalKind.Damage&&Own(e)&&Source(e,"Verdict")&&e.Has(ContractFlags.Elite)&&e.Count>0&&e.Value>0)Win();break;
// Ticks more than 1.5 s apart restart the run, and Progress is seconds since the run began. Ticks
// at 0, 1, 2 give 2; a tick at 4 restarts at 0.
case 69:if(e.Kind==ContractSignalKind.Afflictions&&Own(e)&&e.Target!=0&&Source(e,"DoomGrowth")&&e.Value2>=15){if(!lastContact.TryGetValue(e.Target,out var growthLast)||e.Time-growthLast>1.5f)hits[e.Target]=e.Time;lastContact[e.Target]=e.Time;Set(e.Time-hits[e.Target]);}break;
// Punition and Verdict count as Doom. Each of the four sources adds 1 once.
case 70:string doomSource=e.Source=="Punition"||e.Source=="Verdict"?"Doom":e.Source;if(Kill(e))if((doomSource=="Blood"||doomSource=="Dark"||doomSource=="Sin"||doomSource=="Doom")&&categories.Add(doomSource))Add();break;
case 71:if(Kill(e)&&e.Time-teleport<=5)Win();break;
case 72:case 79:case 80:case 91:case 99:
// Damage from the owner, an ally, Shade, Colin or Gordon is ORed into the target's contributor
// flags, and its actor is added to the target's actor set. Case 91 keeps only damage flagged
// Player.
if((e.Kind==ContractSignalKind.Damage||e.Kind==ContractSignalKind.FamiliarHit)&&e.Value>0&&e.Has(ContractFlags.Enemy)){if((Own(e)||(e.Flags&(ContractFlags.Ally|ContractFlags.Shade|ContractFlags.Colin|ContractFlags.Gordon))!=0)){if(Definition.Id==91&&!e.Has(ContractFlags.Player))break;contributions[e.Target]=contributions.TryGetValue(e.Target,out var f)?f|e.Flags:e.Flags;if(!allies.TryGetValue(e.Target,out var set))allies[e.Target]=set=new HashSet<ulong>();set.Add(e.Actor);}}
// The kill itself need not be the owner's. Case 72 needs Owner and Shade, 79 at least two of
// Shade, Colin and Gordon on an elite, and 80 all three. Case 91 needs Owner and Ally on an elite,
// and 99 needs a bound elite hit by 3+ distinct actors.
if(e.Kind==ContractSignalKind.Kill&&e.Has(ContractFlags.Enemy)&&contributions.TryGetValue(e.Target,out var actors)){if(Definition.Id==72?(actors&(ContractFlags.Owner|ContractFlags.Shade))==(ContractFlags.Owner|ContractFlags.Shade):Definition.Id==79?new[]{ContractFlags.Shade,ContractFlags.Colin,ContractFlags.Gordon}.Count(f=>(actors&f)!=0)>=2&&e.Has(ContractFlags.Elite):Definition.Id==80?(actors&(ContractFlags.Shade|ContractFlags.Colin|ContractFlags.Gordon))==(ContractFlags.Shade|ContractFlags.Colin|ContractFlags.Gordon):Definition.Id==91?(actors&(ContractFlags.Owner|ContractFlags.Ally))==(ContractFlags.Owner|ContractFlags.Ally)&&e.Has(ContractFlags.Elite):Bound(e)&&allies[e.Target].Count>=3&&e.Has(ContractFlags.Elite))Win();}break;
case 73:if(e.Kind==ContractSignalKind.Visit&&e.Has(ContractFlags.Shade)&&Bound(e))Win();break;
// Seconds with a ReaperBind Count of at least 2, reset otherwise.
case 74:if(Tick(e)&&e.Category=="ReaperBind"){if(e.Count>=2)Add(e.Delta);else Set(0);}break;
// Accumulates Shade seconds without ever resetting.
case 75:if(Tick(e)&&e.Has(ContractFlags.Shade)&&e.Count>0&&e.Value>0)Add(e.Delta);break;
case 76:if(e.Kind==ContractSignalKind.Ritual&&Own(e)&&e.Has(ContractFlags.Successful)&&e.Count>0)Win();break;
case 77:if(e.Kind==ContractSignalKind.FamiliarHit&&e.Has(ContractFlags.Colin)&&Bound(e)&&e.Value>0)Win();break;
case 78:if(e.Kind==ContractSignalKind.Barrier&&Own(e)&&e.Has(ContractFlags.Gordon)&&e.Value>0)Add();break;
case 81:if(TargetKill(e)&&e.Has(ContractFlags.Empowered))Win();break;
// Seconds within RequiredAmount distance of the bound target, reset when farther away.
case 82:if(Tick(e)&&Bound(e)){if(e.Distance<=RequiredAmount&&e.Count>0)Add(e.Delta);else Set(0);}break;
case 83:if(TargetKill(e)&&e.Has(ContractFlags.Successful))Win();break;
case 84:if(e.Kind==ContractSignalKind.HealthOffer&&Own(e)&&e.Value>=.35f&&Bound(e)&&e.Has(ContractFlags.Successful))flag=true;if(TargetKill(e)&&flag&&e.Has(ContractFlags.Empowered))Win();break;
// Progress is capped at Goal-1 until the bound target is killed and 40 empowered seconds have
// accumulated.
case 86:if(Tick(e)&&e.Has(ContractFlags.Empowered)&&e.Count>0)timer+=e.Delta;if(TargetKill(e))flag=true;Progress=Math.Min(Goal-1,timer);if(timer>=40&&flag)Win();break;
case 87:if(TargetKill(e)&&e.Has(ContractFlags.Elite|ContractFlags.RestrictionIntact))Win();break;
case 88:if(TargetKill(e)&&e.Source==RequiredCategory)Win();break;
case 89:if(TargetKill(e)&&Source(e,"Mirror"))Win();break;
case 90:case 100:if(e.Kind==ContractSignalKind.Encounter&&Own(e)&&Bound(e)&&e.Has(ContractFlags.Successful)&&(Definition.Id!=100||e.Has(ContractFlags.AllSurvived)))Win();break;
case 92:if(Kill(e)&&e.Has(ContractFlags.TargetingAlly))Add();break;case 93:if(Kill(e)&&e.Has(ContractFlags.NearbyAlly))Add();break;
// Records when each qualifying damage actor struck. Killing that actor within 5 s wins.
case 94:if(e.Kind==ContractSignalKind.Damage&&e.Has(ContractFlags.Ally|ContractFlags.Significant|ContractFlags.GenuineEnemyDamage))missed[e.Actor]=e.Time;if(Kill(e)&&missed.TryGetValue(e.Target,out var struckAt)&&e.Time-struckAt<=5)Win();break;
// Wins when two different actors hit the same target within 2 s.
case 95:if(e.Kind==ContractSignalKind.Damage&&e.Has(ContractFlags.Enemy|ContractFlags.Player)&&e.Value>0)if(Own(e)||e.Has(ContractFlags.Ally)){if(lastContact.TryGetValue(e.Target,out var pair)&&e.Time-pair<=2&&lastActors.TryGetValue(e.Target,out var other)&&other!=e.Actor)Win();lastContact[e.Target]=e.Time;lastActors[e.Target]=e.Actor;}break;
case 96:if(e.Kind==ContractSignalKind.Barrier&&Own(e)&&e.Has(ContractFlags.Ally)&&e.Value>0)Win();break;
// Distinct actors who made a successful positive health offer are collected. The encounter needs
// at least 2 of them.
case 97:if(e.Kind==ContractSignalKind.HealthOffer&&Bound(e)&&e.Has(ContractFlags.Successful))if(Own(e)||e.Has(ContractFlags.Ally))if(e.Value>0)distinct.Add(e.Actor);if(e.Kind==ContractSignalKind.Encounter&&Own(e)&&Bound(e)&&distinct.Count>=2&&e.Has(ContractFlags.Successful|ContractFlags.AllSurvived))Win();break;
case 98:if(e.Kind==ContractSignalKind.Encounter&&Own(e)&&Bound(e)&&e.Has(ContractFlags.Successful|ContractFlags.AllSurvived)&&e.Category=="DroneEscort")Win();break;}
// Observe exits early once Complete, so Complete here means this signal reached Goal.
return Complete||Progress!=old;}
}
