/*
 * Builds and drives an in-game Unity window for the Gartatia character, with five tabs, a left
 * pane of clickable tiles and a right pane that describes the selected tile. Update runs each
 * frame with the HUD, body, latest ProgressionPacket and live EssenceSnapshot. It looks up
 * per-local-user Preferences, closes the window on blocking conditions, and opens or closes it on
 * input. ShowPage rebuilds the tiles for a tab. Paint refreshes tile labels and calls Describe,
 * but only when the packet's Serial changes or the dirty flag is set. A single action button under
 * the description does something different for each selected tile kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Sysavan.Gartatia.Core;
namespace Sysavan.Gartatia.Integration { internal sealed class GartatiaInterfaceWindow { private static readonly ConditionalWeakTable<LocalUser,Preferences> sessions=new(); private static readonly Color Gold=new(.94f,.78f,.41f), Edge=new(.35f,.39f,.45f), Slate=new(.115f,.132f,.157f,.98f), Dim=new(.55f,.58f,.62f); private sealed class Preferences{internal string Run="";internal uint Master;internal Page Page=Page.Character;internal ulong Pin;}
 /// <summary>
 /// Tab i is cast straight to Page, so Page's order must match the labels array in the constructor.
 /// Kind decides what a tile's Index means: an Essence value, an AbilityId byte, a mission slot
 /// 0–4, a TrialKind value, an index into rosterIds, or 0 for the medallion.
 /// </summary>
 enum Page{Character,Collection,NoticeBoard,Milestones,Party}; private enum Kind{Essence,Ability,Medallion,Mission,Trial,Member}
 /// <summary>
 /// prefs always points at the entry for the user seen in the last Update. selected is the tile
 /// being described, and locked means a click pinned it so hovering no longer moves it. confirm
 /// marks a summon trial waiting for its second click. renderedSerial holds the packet Serial that
 /// Paint last drew.
 /// </summary>
 internal bool IsOpen=>window.gameObject.activeInHierarchy; private readonly RectTransform window,left,right; private readonly HUD hud; private Preferences prefs=new(); private bool dirty=true,confirm,locked; private int closedFrame=-1,partyPage; private readonly TextMeshProUGUI level,title,detail,hint,pinLabel; private readonly Func<AbilityId?,Sprite> icon; private readonly TMP_FontAsset font; private readonly GameObject pinButton; private RectTransform content,progress; private TextMeshProUGUI milestone; private ProgressionPacket snapshot; private EssenceSnapshot state; private uint[] rosterIds=Array.Empty<uint>(); private readonly Image[] tabs=new Image[5],pips=new Image[5]; private readonly List<Tile> tiles=new(); private Tile selected; private ulong renderedSerial;
 /// <summary>
 /// The window is anchored to about 95% of the parent and starts hidden. Its own Canvas and
 /// GraphicRaycaster let its targets receive pointer events. The CursorOpener is counted in
 /// events.cursorOpenerCount, which is why Update treats a count above one as another menu being
 /// open.
 /// </summary>
 internal GartatiaInterfaceWindow(RectTransform parent,TMP_FontAsset font,HUD hud,Func<AbilityId?,Sprite> icon){this.hud=hud;this.font=font;this.icon=icon;window=Panel(parent,"GartatiaInterface",.024f,.035f,.977f,.965f,new Color(.065f,.075f,.09f,.96f));window.gameObject.SetActive(false);window.gameObject.AddComponent<MPEventSystemLocator>().eventSystemProvider=hud.eventSystemProvider;window.gameObject.AddComponent<CursorOpener>();window.gameObject.AddComponent<Canvas>();window.gameObject.AddComponent<GraphicRaycaster>();
  // Close has no hover action; its click only hides the window through Close, which also records
  // closedFrame.
  Label(window,"Gartatia Asano",.025f,.905f,.650f,.990f,48,TextAlignmentOptions.MidlineLeft);level=Label(window,"",.026f,.852f,.470f,.914f,26,TextAlignmentOptions.MidlineLeft);var close=Panel(window,"Close",.895f,.910f,.984f,.971f,Slate);Label(close,"Close",.06f,0,.97f,1,24,TextAlignmentOptions.MidlineLeft);Target(close,null,Close);
  // Tabs are spaced .194 apart and are .190 wide, so the fifth tab spans .790 to .980. The loop
  // copies i into page so that each lambda captures its own Page and not the final loop value.
  string[] labels={"Character","Collection","Notice Board","Milestones","Party"};for(int i=0;i<labels.Length;i++){var page=(Page)i;float x=.014f+i*.194f;var tab=Panel(window,labels[i],x,.796f,x+.190f,.854f,Slate);tabs[i]=tab.GetComponent<Image>();Label(tab,labels[i],0,0,1,1,28,TextAlignmentOptions.Center);Target(tab,null,()=>ShowPage(page));}
  // The five pips sit .131 apart just above the detail text and are shown only for Essence tiles.
  // The single "pin" button changes role with the selection: a Medallion gives blessings, a Trial
  // or Member runs EntryAction, and anything else goes to TogglePin, which ignores non-mission
  // tiles.
  left=Framed(window,"Browse",.014f,.022f,.622f,.775f);right=Framed(window,"Description",.629f,.022f,.986f,.775f);title=Label(right,"",.043f,.806f,.956f,.966f,40);detail=Label(right,"",.047f,.175f,.951f,.790f,25,TextAlignmentOptions.TopLeft);hint=Label(right,"",.047f,.019f,.951f,.090f,19);var pin=Panel(right,"Pin quest",.047f,.100f,.860f,.185f,Slate);for(int i=0;i<pips.Length;i++){float x=.047f+i*.131f;pips[i]=Panel(right,"Awakening",x,.793f,x+.117f,.809f,Gold).GetComponent<Image>();}pinButton=pin.gameObject;pinLabel=Label(pin,"Pin to HUD",.04f,0,.96f,1,23);Target(pin,null,()=>
   {if(selected?.Kind==Kind.Medallion)GartatiaProgressionRuntime.Instance?.GiveBlessing(hud.targetMaster);else if(selected?.Kind==Kind.Trial||selected?.Kind==Kind.Member)EntryAction();else TogglePin();});
 }
 /// <summary>
 /// Anchors are fractions of the parent rectangle and offsets are zeroed, so the panel exactly
 /// fills that fractional area at any resolution. Copying the parent's layer keeps it on the same
 /// render layer as the HUD.
 /// </summary>
 private static RectTransform Panel(Transform parent,string name,float x,float y,float x2,float y2,Color color){var g=new GameObject(name,typeof(RectTransform),typeof(Image));var r=(RectTransform)g.transform;g.layer=parent.gameObject.layer;r.SetParent(parent,false);r.anchorMin=new Vector2(x,y);r.anchorMax=new Vector2(x2,y2);r.offsetMin=r.offsetMax=Vector2.zero;g.GetComponent<Image>().color=color;return r;}
 /// <summary>
 /// Draws a border panel, then an inset surface 2 pixels smaller on every side, which leaves a
 /// 2-pixel Edge-colored frame. The surface is returned, and AddTile reaches the border through
 /// surface.parent.
 /// </summary>
 private static RectTransform Framed(Transform parent,string name,float x,float y,float x2,float y2){var border=Panel(parent,name,x,y,x2,y2,Edge);var surface=Panel(border,"Surface",0,0,1,1,Slate);surface.offsetMin=new Vector2(2,2);surface.offsetMax=new Vector2(-2,-2);return surface;}
 /// <summary>
 /// Rich text is turned off so that strings from packets, such as mission text and player names,
 /// are shown literally and not parsed as tags.
 /// </summary>
 private TextMeshProUGUI Label(Transform parent,string value,float x,float y,float x2,float y2,float size,TextAlignmentOptions align=TextAlignmentOptions.MidlineLeft){var text=GartatiaProgressionHud.Text(parent,font,x,y,x2,y2,size);text.alignment=align;text.text=value;text.richText=false;return text;}
 /// <summary>
 /// Every clickable or hoverable element goes through this helper. A null hover means the element
 /// reacts only to clicks.
 /// </summary>
 private static void Target(RectTransform node,Action hover,Action click){var target=node.gameObject.AddComponent<GartatiaInterfaceTarget>();target.Hover=hover;target.Click=click;}
 /// <summary>
 /// Preferences survive closing because they live in a ConditionalWeakTable keyed by LocalUser. A
 /// change of run or master closes the window and resets page and pin. A pin whose mission id has
 /// left packet.MissionIds is dropped. Death, a hidden HUD, a paused game (timeScale at or below
 /// zero), an open scoreboard or a missing input player or event system close the window and return
 /// false.
 /// </summary>
 internal bool Update(HUD hud,CharacterBody body,ProgressionPacket packet,EssenceSnapshot live,bool blocked)
 {var user=hud.localUserViewer;prefs=sessions.GetValue(user,_=>new Preferences());if(prefs.Run!=packet.Run||prefs.Master!=packet.Master){Close();prefs.Run=packet.Run;prefs.Master=packet.Master;prefs.Pin=0;prefs.Page=Page.Character;}state=live;snapshot=packet;if(prefs.Pin!=0&&Array.IndexOf(packet.MissionIds,prefs.Pin)<0)prefs.Pin=0;var input=user.inputPlayer;var events=user.eventSystem;if(input==null||!events||!body.healthComponent||!body.healthComponent.alive||!hud.mainContainer.activeInHierarchy|| Time.timeScale<=0||HUD.IsScoreboardActive(user)){if(IsOpen)Close();return false;}
  // The window closes if another cursor opener appears or a legacy or TMP input field has focus.
  // Button 10 is read once and reused below for opening, and both button 10 and button 15 close an
  // open window.
  if(IsOpen&&(events.cursorOpenerCount>1||IsEditing(events.currentSelectedGameObject))){Close();return true;}var specialPressed=input.GetButtonDown(10);if(IsOpen&&(specialPressed||input.GetButtonDown(15))){Close();return true;}
  // The closedFrame check stops the press that just closed the window from reopening it in the
  // same frame. The window only opens while the special slot holds GartatiaInterfaceSkill.
  if(!IsOpen&&specialPressed&&!blocked&&!user.isUIFocused&&closedFrame!=Time.frameCount){if(!body.skillLocator||!body.skillLocator.special||!(body.skillLocator.special.skillDef is GartatiaInterfaceSkill))return false;window.gameObject.SetActive(true);window.SetAsLastSibling();ShowPage(prefs.Page);}
  // A closed window returns true only on the frame it closed, so callers can tell the press was
  // used. The Party page is rebuilt when the sorted roster no longer matches the rosterIds it was
  // drawn from.
  if(!IsOpen)return closedFrame==Time.frameCount;level.text="Level "+Mathf.FloorToInt(body.level);if(prefs.Page==Page.Party&&!PartyIds().SequenceEqual(rosterIds))ShowPage(Page.Party);if(renderedSerial!=packet.Serial||dirty)Paint();return true;}
 /// <summary>
 /// True only when the focused object carries a legacy InputField or a TMP_InputField.
 /// </summary>
 private static bool IsEditing(GameObject go)=>go&&(go.GetComponent<InputField>()||go.GetComponent<TMP_InputField>());
 /// <summary>
 /// Close returns early if the window is already inactive, so closedFrame is stamped only on a real
 /// close. PinnedText finds the pinned id in the given packet and returns that mission's text, or
 /// an empty string when nothing is pinned or the id is gone.
 /// </summary>
 internal void Close(){if(!window||!window.gameObject.activeSelf)return;window.gameObject.SetActive(false);closedFrame=Time.frameCount;}internal string PinnedText(ProgressionPacket packet){int index=prefs.Pin==0?-1:Array.IndexOf(packet.MissionIds,prefs.Pin);return index<0?"":packet.Missions[index];}
 /// <summary>
 /// Changing page clears selection, lock, confirm and the milestone widgets before building a new
 /// content panel. The old panel is deactivated first because Unity's Destroy only takes effect at
 /// the end of the frame, and without this it would stay visible until then.
 /// </summary>
 private void ShowPage(Page page){prefs.Page=page;dirty=true;confirm=false;locked=false;selected=null;tiles.Clear();progress=null;milestone=null;if(content){content.gameObject.SetActive(false);UnityEngine.Object.Destroy(content.gameObject);}content=Panel(left,"Entries",0,0,1,1,Slate);
  // The active tab gets a brown highlight and the others go back to Slate.
  for(int i=0;i<tabs.Length;i++)tabs[i].color=i==(int)page?new Color(.44f,.36f,.20f):Slate;
  // Milestones shows four trials taken from the essences in snapshot.Order plus a fixed Verdict
  // row. Party shows six members per page: with 7 players, pages = (7+5)/6 = 2, page 2 starts at
  // index 6, and "Next" wraps back with modulo. Character and Collection show four essence rows
  // with that essence's abilities beside them. Collection adds the medallion row, pushes the rows
  // down and skips initial gifts. Character adds the boss-rank text and bar.
  if(page==Page.Milestones)for(int i=0;i<5;i++){var trial=i==4?TrialKind.Verdict:MilestoneRun.Trial((Essence)snapshot.Order[i]);AddTile(Kind.Trial,(int)trial,.020f,.805f-i*.195f,.980f,.982f-i*.195f);}
  else if(page==Page.Party){rosterIds=PartyIds();int pages=Math.Max(1,(rosterIds.Length+5)/6);partyPage=Math.Min(partyPage,pages-1);for(int i=0;i<6&&i+partyPage*6<rosterIds.Length;i++)AddTile(Kind.Member,i+partyPage*6,.020f,.844f-i*.140f,.980f,.969f-i*.140f);if(rosterIds.Length==0)Label(content,"Other connected survivors will appear here.",.05f,.44f,.95f,.59f,26,TextAlignmentOptions.MidlineLeft);if(pages>1){var more=Panel(content,"More players",.20f,.012f,.80f,.100f,Edge);Label(more,$"Page {partyPage+1} / {pages}   ·   Next",0,0,1,1,20,TextAlignmentOptions.MidlineLeft);Target(more,null,()=>{partyPage=(partyPage+1)%pages;ShowPage(Page.Party);});}}
  else if(page==Page.NoticeBoard)for(int i=0;i<5;i++)AddTile(Kind.Mission,i,.020f,.807f-i*.195f,.980f,.985f-i*.195f);
  else{bool collection=page==Page.Collection;if(collection)AddTile(Kind.Medallion,0,.020f,.842f,.980f,.977f);for(int row=0;row<4;row++){float y=(collection?.818f:.968f)-row*.182f;var essence=EssenceProgression.Essences[row];AddTile(Kind.Essence,(int)essence,.020f,y-.157f,.305f,y);int column=0;foreach(var a in AbilityCatalog.All)if(a.Essence==essence&&(!collection||!a.InitialGift)){float width=collection?.157f:.123f,x=.324f+column++*(width+.010f);AddTile(Kind.Ability,(byte)a.Id,x,y-.157f,x+width,y);}}if(!collection){milestone=Label(content,"",.032f,.068f,.965f,.245f,24);var boss=Panel(content,"Boss progress",.032f,.034f,.965f,.061f,Edge);progress=Panel(boss,"Credits",0,0,0,1,Gold);}}
  // The first tile starts selected, so the description pane is never blank unless the page has no
  // tiles, as on an empty Party page.
  if(tiles.Count>0)selected=tiles[0];Paint();}
 /// <summary>
 /// The ability icon is added only on the Character page; Collection tiles show text. Hover moves
 /// the selection only while unlocked and cancels a pending confirm. Click computes locked =
 /// selected!=tile || !locked, so clicking another tile locks onto it, and clicking the locked tile
 /// again unlocks it. Starting unlocked on A, a click on A gives true and a second click gives
 /// false.
 /// </summary>
 private void AddTile(Kind kind,int index,float x,float y,float x2,float y2){var surface=Framed(content,"Entry "+kind+index,x,y,x2,y2);var tile=new Tile{Kind=kind,Index=index,Border=surface.parent.GetComponent<Image>(),Surface=surface.GetComponent<Image>()};if(kind==Kind.Ability&&prefs.Page==Page.Character){var glyph=Panel(surface,"Ability",.19f,.12f,.81f,.88f,Color.white);tile.Glyph=glyph.GetComponent<Image>();tile.Glyph.raycastTarget=false;tile.Glyph.preserveAspect=true;}tile.Label=Label(surface,"",.045f,.040f,.955f,.960f,kind==Kind.Ability?21:25,kind==Kind.Ability?TextAlignmentOptions.Center:TextAlignmentOptions.MidlineLeft);tiles.Add(tile);Target(surface,()=>{if(!locked&&selected!=tile){selected=tile;confirm=false;dirty=true;}},()=>{if(selected!=tile)confirm=false;locked=selected!=tile||!locked;selected=tile;dirty=true;});}
 /// <summary>
 /// Indexed by the TrialKind value as an int in both Paint and Describe, so the order here must
 /// follow TrialKind, with Verdict at 4.
 /// </summary>
 private static readonly string[] TrialTitles={"Shadow · Elite Onslaught","Blood · Healing Mastery","Sin · Affliction Mastery","Doom · Elite Endurance","Verdict · Execution Mastery"};
 /// <summary>
 /// Lists the net ids of other players' masters, excluding the HUD's own target master. Sorting
 /// makes the SequenceEqual check in Update insensitive to the order of the instances list.
 /// </summary>
 private uint[] PartyIds()=>PlayerCharacterMasterController.instances.Where(pc=>pc&&pc.master&&pc.networkUser&&pc.master!=hud.targetMaster).Select(pc=>pc.master.netId.Value).OrderBy(id=>id).ToArray();
 /// <summary>
 /// Falls back to "Player " plus the id when the connection, network user or name lookup yields
 /// null.
 /// </summary>
 internal static string PlayerName(uint id)=>GartatiaProgressionRuntime.Connected(id)?.networkUser?.GetNetworkPlayerName().GetResolvedName()??("Player "+id);
 /// <summary>
 /// Checks run in priority order: own membership, own invitation, unavailable, another Gartatia, then
 /// any party or invitation in a connected view from the same run.
 /// </summary>
 private string MemberStatus(uint id){if(snapshot.Membership.Contains(id))return "Member";if(snapshot.Invitations.Contains(id))return "Invited";var pc=GartatiaProgressionRuntime.Connected(id);if(!pc||!pc.master.GetBody())return "Unavailable";if(GartatiaProgressionRuntime.IsGartatia(pc.master.GetBody()))return "Party leader";return GartatiaProgressionRuntime.Instance.Views.Values.Where(v=>v.Run==snapshot.Run&&GartatiaProgressionRuntime.Connected(v.Master)).Any(v=>v.Membership.Contains(id)||v.Invitations.Contains(id))?"In another party or invited":"Available";}
 /// <summary>
 /// Available players send action 4, while Invited and Member both send 7. Elite Onslaught and
 /// Elite Endurance need a second click: the first only sets confirm and locks the selection.
 /// </summary>
 private void EntryAction(){if(selected==null||snapshot==null||!hud.targetMaster)return;var runtime=GartatiaProgressionRuntime.Instance;if(!runtime)return;if(selected.Kind==Kind.Member){uint target=rosterIds[selected.Index];string status=MemberStatus(target);if(status=="Available"||status=="Invited"||status=="Member")runtime.Action(hud.targetMaster,snapshot.Master,(byte)(status=="Available"?4:7),target,0,false);}else{var trial=(TrialKind)(byte)selected.Index;if((trial==TrialKind.Waves||trial==TrialKind.Endurance)&&!confirm){confirm=true;locked=true;dirty=true;return;}runtime.Action(hud.targetMaster,snapshot.Master,8,0,(byte)trial,confirm);confirm=false;dirty=true;}}
 /// <summary>
 /// Acts only on a Mission tile whose nonzero id still matches the id in that slot of the current
 /// packet. Pressing it again on the pinned mission sets Pin back to 0.
 /// </summary>
 private void TogglePin(){if(selected?.Kind!=Kind.Mission||selected.Mission==0||snapshot==null||snapshot.MissionIds[selected.Index]!=selected.Mission)return;prefs.Pin=prefs.Pin==selected.Mission?0:selected.Mission;dirty=true;}
 /// <summary>
 /// Nothing is drawn until both a packet and a live snapshot have come through Update.
 /// </summary>
 private void Paint(){if(state==null||snapshot==null)return;
  // A trial's reward essence is the entry after its source in Order. When the trial is not found,
  // or its source is the last entry, 0 is cast to Essence instead. Member labels recompute
  // MemberStatus on every paint so invitation changes show up.
  foreach(var tile in tiles){tile.Border.color=tile==selected?Gold:Edge;if(tile.Kind==Kind.Trial){var trial=(TrialKind)(byte)tile.Index;int step=Array.FindIndex(snapshot.Order,e=>MilestoneRun.Trial((Essence)e)==trial);Essence reward=step<0||step+1>=snapshot.Order.Length?0:(Essence)snapshot.Order[step+1];tile.Label.text=TrialTitles[tile.Index]+"   →   "+MilestoneRun.Reward(trial,reward)+"   ·   "+((TrialStatus)snapshot.Status[tile.Index]);}else if(tile.Kind==Kind.Member){uint id=rosterIds[tile.Index];tile.Label.text=PlayerName(id)+"   ·   "+MemberStatus(id);}
   else if(tile.Kind==Kind.Essence){var e=(Essence)tile.Index;tile.Label.color=state.Owns(e)?Color.white:Dim;tile.Label.text=EssenceOrder.Name(e)+"\n"+(state.Owns(e)?BossRanks.Name(state.Tier(e).Value):"Locked");}
   else if(tile.Kind==Kind.Medallion){tile.Label.text="Amulet of the Dark Guardian   ·   "+(snapshot.Amulet?"Owned this run":"Find this run");}
   else if(tile.Kind==Kind.Mission){var id=snapshot.MissionIds[tile.Index];if(tile==selected&&tile.Mission!=id)locked=false;tile.Mission=id;string mark=id!=0&&id==prefs.Pin?"◆  ":"";tile.Label.text=mark+(string.IsNullOrEmpty(snapshot.Missions[tile.Index])?"Awaiting quest":snapshot.Missions[tile.Index]);}
   else{var a=AbilityCatalog.Get((AbilityId)(byte)tile.Index);string stoneState=InterfaceDescriptions.StoneState(state,a);tile.Label.color=stoneState=="Awakened"?Color.white:(stoneState=="Banked"?Gold:Dim);if(tile.Glyph){bool owned=state.Has(a.Id);tile.Glyph.sprite=icon(owned?a.Id:null);tile.Glyph.color=owned?Color.white:Dim;tile.Label.text="";}else tile.Label.text=a.Stone+"\n"+a.Name+"\n"+stoneState;}}
  // The bar fills by kills inside the current rank band. For example, with previous=10, next=25
  // and 16 kills, the text reads "6 / 15" and anchorMax.x = 0.4. When next is 0 the top rank is
  // reached and the bar is full, and it stays empty while ranking is locked.
  if(milestone){int next=BossRanks.Next(state.BossKills),previous=BossRanks.Previous(state.BossKills);milestone.text=!snapshot.Ranking?"Ranking locked · Complete Doom’s milestone":next==0?"Astral Nexus · Highest rank":$"Boss kills   {state.BossKills - previous} / {next - previous}\nNext rank   ·   {BossRanks.Name(BossRanks.At(next))}";progress.anchorMax=new Vector2(!snapshot.Ranking?0f:next==0?1:(float)(state.BossKills-previous)/(next-previous),1);}
  // The action button is hidden on every paint, and Describe shows it again only when the selected
  // tile has an action. Describe may also overwrite this default hint.
  pinButton.SetActive(false);foreach(var part in pips)part.gameObject.SetActive(selected?.Kind==Kind.Essence);hint.text=locked?"Click the selected entry to resume hover.":"Click to keep description open.";
  // With no selection, as on an empty Party page, a party explainer is shown. Storing
  // renderedSerial lets Update skip repaints until the packet changes or something sets dirty.
  if(selected!=null)Describe(selected,state,snapshot);else{title.text="Party System";detail.text="Invite another survivor to earn items from three personal contracts.";hint.text="";}dirty=false;renderedSerial=snapshot.Serial;}
 /// <summary>
 /// Verdict's source essence is Doom, and every other trial's requirement names the essence before
 /// it in Order. Starting is allowed only while no trial is active, and Verdict also needs an
 /// awakened Verdict.
 /// </summary>
 private void Describe(Tile tile,EssenceSnapshot live,ProgressionPacket packet){if(tile.Kind==Kind.Trial){var trial=(TrialKind)(byte)tile.Index;var status=(TrialStatus)packet.Status[tile.Index];int goal=MilestoneRun.Goal(trial);Essence source=trial==TrialKind.Verdict?Essence.Doom:EssenceProgression.Essences.First(e=>MilestoneRun.Trial(e)==trial);int step=Array.IndexOf(packet.Order,(byte)source);string need=trial==TrialKind.Verdict?"Doom mastery and an awakened Verdict":step==0?"Starting tier":EssenceOrder.Name((Essence)packet.Order[step-1])+" mastery";string goalText=trial==TrialKind.Waves?"Defeat five consecutive waves of elites inside the ring.":trial==TrialKind.Endurance?"Face three elite bosses at once. Keep actual health at or above 50%, even with barrier or shields.":trial==TrialKind.Healing?"Restore 20,000 missing HP through healing. Overhealing gives no credit.":trial==TrialKind.Afflictions?"Apply 5,000 successful afflictions. Repeated damage ticks give no credit.":"Execute 500 enemies with Verdict. Each slain target counts.";bool summon=trial==TrialKind.Waves||trial==TrialKind.Endurance;title.text=TrialTitles[tile.Index];detail.text=$"{status}   ·   {(status==TrialStatus.Completed?goal:status==TrialStatus.Active?packet.Amount:0)} / {goal}\n\n{goalText}\n\nRequires {need}.\n{(summon?"Leaving the ring or dying fails the encounter.\n":"")}Reward   {MilestoneRun.Reward(trial,(step<0||step+1>=packet.Order.Length?0:(Essence)packet.Order[step+1]))}";bool confirmable=(status==TrialStatus.Available||status==TrialStatus.Failed)&&!packet.Status.Contains((byte)TrialStatus.Active)&&(trial!=TrialKind.Verdict||live.Has(AbilityId.Verdict));pinButton.SetActive(confirmable);pinLabel.text=summon?(confirm?"Confirm summon":"Summon encounter…"):"Activate milestone";hint.text=confirm?"Confirm to summon enemies here.":"Progress begins when activated.";return;}if(tile.Kind==Kind.Member){uint id=rosterIds[tile.Index];string status=MemberStatus(id);title.text=PlayerName(id);detail.text=status+"\n\nAccepted survivors receive three personal contracts. Their rewards go directly into their own inventories.";pinButton.SetActive(status=="Available"||status=="Invited"||status=="Member");pinLabel.text=status=="Invited"?"Cancel invitation":status=="Member"?"Remove member":"Invite player";hint.text="";return;}if(tile.Kind==Kind.Medallion){title.text="Amulet of the Dark Guardian";detail.text=(packet.Amulet?"Yours for this run, including after respawn.":
  "Challenge the marked Shrine of Combat and defeat its guardian to earn the Amulet for this run.")+"\n\nAfflictions fill up to "+GuardianProtection.Capacity+" slots. Each blessing absorbs 1% of your maximum health plus shields, then becomes Bounty and heals 0.5% over five ticks. Its slot opens after the last tick.\n\nBlessings: "+packet.Blessings+"\nStand beside an ally to fill their free slots with your unspent blessings.";pinButton.SetActive(packet.Amulet&&packet.Blessings>0);pinLabel.text="Give blessings by touch";return;}
  // The pips show how many of the five abilities are awakened. The weapon bonus is 20% per rank
  // from Bronze upward, so Bronze gives 20% and Silver gives 40%.
  if(tile.Kind==Kind.Essence){var e=(Essence)tile.Index;title.text=EssenceOrder.Name(e)+" Essence";int have=live.Owns(e)?live.Count(e):0;for(int i=0;i<pips.Length;i++)pips[i].color=i<have?Gold:Edge;string rank=live.Owns(e)?BossRanks.Name(live.Tier(e).Value):"Locked";detail.text=rank+"\n\nAwakened abilities   "+(live.Owns(e)?live.Count(e):0)+" / 5\n\n"+(!packet.Ranking&&live.Owns(e)?"Complete Doom’s milestone to unlock ranking.":InterfaceDescriptions.Advancement(live,e));if(live.CompleteRank>=Rank.Bronze)detail.text+="\n\n"+(live.CompleteRank>=Rank.Diamond?"Hegemon’s Will":"Dread Salvation")+$"   +{20*(live.CompleteRank.Value-Rank.Bronze+1)}% weapon damage"+(live.CompleteRank>=Rank.Diamond?" · double total damage":"")+"\nStar Phoenix   "+(packet.PhoenixReady?"Ready":"Spent");return;}
  // On Collection the title names the stone, not the ability. The status shows the essence tier
  // once the ability is owned, and otherwise the stone state. Colin, Shade and Gordon add live
  // familiar lines from the packet, such as biomass and deployed count for Colin and vessels left
  // for the other two.
  if(tile.Kind==Kind.Ability){var a=AbilityCatalog.Get((AbilityId)(byte)tile.Index);bool book=prefs.Page==Page.Collection;title.text=book?a.Stone+" stone":a.Name;string stoneState=InterfaceDescriptions.StoneState(live,a),status=live.Has(a.Id)?BossRanks.Name(live.Tier(a.Essence).Value):stoneState;string power=a.InitialGift?"Initial gift of the "+a.Essence+" essence.":a.Stone+" awakening stone · "+a.Essence+" essence";string usage=a.Use==AbilityUse.Active?"\n\nUse the "+a.Essence+" selector to choose and cast this power.":a.Use==AbilityUse.Familiar?"\n\nHold the familiar key and scroll to select a command. Tap to issue it.":"";if(live.Has(a.Id)&&a.Id==AbilityId.Colin){if(packet.ColinMode==FamiliarMode.Ritual)usage+="\nSummoning Colin · "+packet.ColinSecondsLeft+"s";else{usage+="\n"+FamiliarBond.ModeName(packet.ColinMode)+"   ·   "+packet.ColinRemaining+" biomass";if(packet.ColinMode==FamiliarMode.Swarm||FamiliarBond.IsColinMerged(packet.ColinMode))usage+="   ·   "+packet.ColinDeployed+" deployed";}}if(live.Has(a.Id)&&(a.Id==AbilityId.Shade||a.Id==AbilityId.Gordon)){bool shade=a.Id==AbilityId.Shade;usage+="\n"+(shade?packet.ShadeMode:packet.GordonMode)+$"   ·   {(shade?packet.ShadeRemaining:packet.GordonRemaining)} vessels left";}detail.text=(book?$"{a.Essence} → {a.Name}\n{stoneState}":$"{a.Essence}   ·   {a.Use}   ·   {status}")+"\n\n"+InterfaceDescriptions.Effect(live,a.Id)+"\n\n"+power+usage+(stoneState=="Banked"?"\n\nActivates when you acquire "+a.Essence+".":"")+(book&&packet.Reserve>0?"\n\nReserve stones this run: "+packet.Reserve:"");return;}
  // Mission tiles fall through to here. A leading "Title: " is stripped from the quest text, and
  // each newline becomes a Reward heading, so "Kill 10\n1 item" reads "Kill 10\n\nReward\n1 item".
  // The button is shown only for a slot that holds a mission.
  title.text=string.IsNullOrEmpty(packet.MissionTitles[tile.Index])?"Quest":packet.MissionTitles[tile.Index];var quest=packet.Missions[tile.Index]??"";if(quest.StartsWith(title.text+": ",StringComparison.Ordinal))quest=quest.Substring(title.text.Length+2);detail.text=quest.Replace("\n","\n\nReward\n");pinButton.SetActive(tile.Mission!=0);pinLabel.text=tile.Mission==prefs.Pin?"Unpin from HUD":"Pin to HUD";}
 /// <summary>
 /// Mission keeps the id last painted into this slot. Paint uses it to unlock a selected slot whose
 /// quest was replaced, and TogglePin uses it to refuse a stale id.
 /// </summary>
 private sealed class Tile{internal Kind Kind;internal int Index;internal Image Border,Surface;internal TextMeshProUGUI Label;internal Image Glyph;internal ulong Mission;}}}
