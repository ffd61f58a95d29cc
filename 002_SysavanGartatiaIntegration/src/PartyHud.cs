/*
 * Drives a local player's party HUD and registers related combat debuffs. Each frame,
 * PartyHud.Update looks for a connected leader in the current run who has invited this master. It
 * rebuilds a PartyInvitation card whenever the invite's identity changes, and shows a quest
 * tracker panel while the player's own view and a leader's membership list agree. PartyInvitation
 * hands one reply back through a callback, which re-checks the invite before calling
 * service.Action. PowerEffects, LeechToxinEffect and ReaperContent apply server-side hit effects
 * and register buffs, and ReaperContent.Register must run before PowerEffects.Register so that
 * Icon is already set. OptionalMember reads a field or getter by name through a cached reflection
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sysavan.Gartatia.Core;
using RoR2;
using RoR2.UI;
using R2API;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Sysavan.Gartatia.Integration;

/// <summary>The party replies among the progression request kinds (ProgressionRequest.Kind).</summary>
internal enum ProgressionAction : byte { AcceptInvite = 5, DeclineInvite = 6 }

/// <summary>Bounded party interaction and quest display panel.</summary>
internal sealed class PartyHud : IDisposable
    {
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused every frame; Unity fills it as bottom-left,
        /// top-left, top-right, bottom-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private RectTransform panel;
        private RectTransform chat;
        private TextMeshProUGUI tracker;
        private PartyInvitation invitation;
        /// <summary>
        /// recipient, invitedBy, inviteRun and invitationTicket together identify the invite
        /// currently on screen; any mismatch with this frame's values rebuilds the card.
        /// </summary>
        private CharacterMaster recipient;
        private uint invitedBy;
        private uint invitationTicket;
        private string inviteRun = "";

        /// <summary>
        /// Runs once per frame, handling the invite card first and then the tracker panel.
        /// </summary>
        internal void Update(HUD hud, CharacterMaster master, GartatiaProgressionRuntime service)
        {
            uint id=master.netId.Value;
            // This is a lazy query, so it is re-evaluated at each use below; a Leader of 0 selects
            // views that follow no other leader.
            IEnumerable<ProgressionPacket> leaders=service.Views.Values.Where(p=>Run.instance&&p.RunNetwork==Run.instance.netId.Value&&p.Leader==0&&GartatiaProgressionRuntime.Connected(p.Master));
            ProgressionPacket leader=leaders.FirstOrDefault(p=>p.Invitations.Contains(id));
            // A ticket of 0 means there is no pending invite for this master.
            uint ticket=leader?.InvitationFor(id)??0;
            // For example, if the same leader re-invites with ticket 7 while ticket 6 is shown,
            // the ticket test fails and the card is closed and rebuilt.
            if(ticket==0||recipient!=master||leader.Run!=inviteRun||leader.Master!=invitedBy||ticket!=invitationTicket)
            {
                CloseInvite();
                invitedBy=0;
                if(leader!=null&&ticket!=0)
                {
                    // The font comes from a skill icon's cooldown text, falling back to the TMP
                    // default; with neither, recipient stays null, so the next frame retries.
                    SkillIcon icon=hud.skillIcons?.FirstOrDefault(s=>s&&s.cooldownText&&s.cooldownText.font);
                    TMP_FontAsset font=icon?icon.cooldownText.font:TMP_Settings.defaultFontAsset;
                    if(font)
                    {
                        // Captured as locals so the callback checks against the invite as it was
                        // when shown.
                        uint leaderId=leader.Master;string run=leader.Run;
                        invitation=new PartyInvitation(hud,font,GartatiaInterfaceWindow.PlayerName(leaderId),
                            accept=>{
                                // At click time, the reply is silently dropped unless the HUD
                                // still views this living master and the leader's view still has
                                // the same run, network id and ticket.
                                if(hud.localUserViewer?.cachedMaster!=master||hud.targetMaster!=master||!ContractEvents.Live(master.GetBody())||
                                    !Run.instance||!service.Views.TryGetValue(leaderId,out ProgressionPacket view)||
                                    view.Run!=run||view.RunNetwork!=Run.instance.netId.Value||
                                    view.InvitationFor(id)!=ticket){
                                    return;
                                }
                                // Accept sends kind 5 and decline sends kind 6, with the ticket
                                // shown.
                                service.Action(master,leaderId,accept?(byte)ProgressionAction.AcceptInvite:(byte)ProgressionAction.DeclineInvite,ticket,0,false);
                            });
                        // Recorded only after construction succeeds; if the constructor throws,
                        // these stay cleared and the next frame retries.
                        recipient=master;inviteRun=run;invitedBy=leaderId;invitationTicket=ticket;
                    }
                }
            }
            // After a reply or timeout, the disposed card stays referenced until the identity
            // changes, and its Tick returns at once because respond is null.
            invitation?.Tick();
            ProgressionPacket party=leaders.FirstOrDefault(p=>p.Membership.Contains(id));
            // The tracker shows only when the player's own view points back at the same leader and
            // run, so both sides agree on membership.
            if(party==null||!service.Views.TryGetValue(id,out ProgressionPacket ownView)||ownView.Leader!=party.Master||ownView.Run!=party.Run)
            {
                if(panel)panel.gameObject.SetActive(false);
                return;
            }
            var root=hud.mainContainer.transform as RectTransform;
            if(!root)return;
            // The panel is built once, lazily; without a skill icon font it returns early and
            // retries on the next frame.
            if(!panel)
            {
                SkillIcon skill=hud.skillIcons?.FirstOrDefault(s=>s&&s.cooldownText&&s.cooldownText.font);
                if(!skill)return;
                // Zero anchors plus a zero pivot make anchoredPosition the panel's bottom-left
                // offset from root's bottom-left corner.
                panel=EssenceSelectionPanel.Box(root,"Party quest tracker",0,0,0,0,new Color(.035f,.04f,.055f,.76f));
                // raycastTarget is off so the panel does not swallow clicks.
                panel.GetComponent<Image>().raycastTarget=false;
                panel.pivot=Vector2.zero;
                tracker=GartatiaProgressionHud.Text(panel,skill.cooldownText.font,.03f,.035f,.97f,.965f,16);
                // With richText off, mission strings are shown literally.
                tracker.alignment=TextAlignmentOptions.TopLeft;tracker.richText=false;
            }
            panel.gameObject.SetActive(true);
            if(!chat){
                // Searches inactive children too, and keeps searching each frame until a chat box
                // is found.
                ChatBox chatBox=hud.GetComponentInChildren<ChatBox>(true);
                if(chatBox)chat=chatBox.transform as RectTransform;
            }
            float left=12,bottom=16;Rect rect=root.rect;
            // bottom rises to 10 units above each anchor's top edge and keeps the highest value,
            // while left is replaced by each call, so the chat box's left edge wins over the
            // health bar's.
            void region(RectTransform anchor){if(!anchor)return;anchor.GetWorldCorners(corners);Vector3 c=root.InverseTransformPoint(corners[1]);bottom=Mathf.Max(bottom,c.y-rect.yMin+10);left=Mathf.Max(12,root.InverseTransformPoint(corners[0]).x-rect.xMin);}
            region(hud.healthBar?hud.healthBar.transform as RectTransform:null);region(chat);
            // On a 1920x1080 root this gives 340x194; on an 800x600 root it gives 256x162.
            float width=Mathf.Min(340,rect.width*.32f),height=Mathf.Min(194,rect.height*.27f);
            panel.sizeDelta=new Vector2(width,height);
            // If stacking above these elements would overflow the top, the panel moves 12 units
            // right of the chat box at a quarter of the root height.
            if(bottom+height>rect.height&&chat){chat.GetWorldCorners(corners);left=root.InverseTransformPoint(corners[2]).x-rect.xMin+12;bottom=rect.height*.25f;}
            panel.anchoredPosition=new Vector2(Mathf.Clamp(left,0,rect.width-width),Mathf.Clamp(bottom,0,rect.height-height));
            // Shows at most the first three missions, separated by blank lines.
            tracker.text=string.Join("\n\n",ownView.Missions.Take(3));
        }

        /// <summary>
        /// Leaves invitedBy untouched, so callers that need it cleared reset it themselves.
        /// </summary>
        private void CloseInvite()
        {
            invitation?.Dispose();
            invitation=null;
            recipient=null;
            inviteRun="";
            invitationTicket=0;
        }
        internal void Hide(){CloseInvite();invitedBy=0;if(panel)panel.gameObject.SetActive(false);}
        /// <summary>
        /// Destroying the panel also destroys the tracker text parented under it.
        /// </summary>
        public void Dispose(){Hide();if(panel)UnityEngine.Object.Destroy(panel.gameObject);}
    }

    /// <summary>
    /// Invite card with Accept and Decline buttons, Y/N keys and a 30-second timeout; respond fires
    /// at most once.
    /// </summary>
    internal sealed class PartyInvitation:IDisposable
    {
        private readonly HUD hud;
        private readonly RectTransform card;
        private readonly GameObject pointer;
        private readonly TextMeshProUGUI help;
        private Action<bool> respond;
        /// <summary>
        /// unscaledTime keeps the timeout running even while the game is paused.
        /// </summary>
        private readonly float expiresAt;

        internal PartyInvitation(HUD hud,TMP_FontAsset font,string leader,Action<bool> respond)
        {
            this.hud=hud;
            this.respond=respond;
            expiresAt=Time.unscaledTime+30;
            // Anchored to the top-centre band of the main container, spanning 32–68% of its width
            // and 69–86% of its height.
            card=EssenceSelectionPanel.Box(hud.mainContainer.transform,"Gartatia party invite",.32f,.69f,.68f,.86f,new Color(.06f,.07f,.09f,.95f));
            try
            {
                card.gameObject.SetActive(false);card.GetComponent<Image>().raycastTarget=false;
                // A separate Canvas with its own GraphicRaycaster lets the card's buttons receive
                // pointer events.
                card.gameObject.AddComponent<Canvas>();card.gameObject.AddComponent<GraphicRaycaster>();
                TextMeshProUGUI message=GartatiaProgressionHud.Text(card,font,.03f,.66f,.97f,.97f,25);
                message.richText=false;message.text=leader+" invited you to a party";
                help=GartatiaProgressionHud.Text(card,font,.02f,.34f,.98f,.67f,18);
                AddButton(font,"Accept",.05f,.48f,true);AddButton(font,"Decline",.52f,.95f,false);
                // The pointer stays inactive until Tick decides the card has focus; while active,
                // its CursorOpener requests a cursor through the HUD's event system.
                pointer=new GameObject("Party invite cursor");pointer.SetActive(false);pointer.transform.SetParent(card,false);
                pointer.AddComponent<MPEventSystemLocator>().eventSystemProvider=hud.eventSystemProvider;
                pointer.AddComponent<CursorOpener>();
                card.gameObject.SetActive(true);
            }
            catch
            {
                // A half-built card is destroyed and the exception rethrown, so Update never
                // stores it.
                card.gameObject.SetActive(false);UnityEngine.Object.Destroy(card.gameObject);throw;
            }
        }

        private void AddButton(TMP_FontAsset font,string label,float left,float right,bool accept)
        {
            // Buttons share the bottom band: Accept spans 5–48% of the width and Decline 52–95%.
            RectTransform button=EssenceSelectionPanel.Box(card,label,left,.05f,right,.33f,new Color(.19f,.24f,.3f));
            var b=button.gameObject.AddComponent<Button>();b.targetGraphic=button.GetComponent<Image>();
            b.onClick.AddListener(()=>Reply(accept));
            GartatiaProgressionHud.Text(button,font,0,0,1,1,21).text=label;
        }

        private void Reply(bool accept)
        {
            // Makes replies one-shot: after Dispose, respond is null, and clicks on an inactive
            // card are ignored.
            if(respond==null||!card||!card.gameObject.activeInHierarchy)return;
            // Disposes before invoking, so a second click or key in the same frame is ignored.
            Action<bool> selected=respond;Dispose();selected(accept);
        }

        internal void Tick()
        {
            if(respond==null)return;
            // The timeout counts as a decline, and the callback may then send DeclineInvite.
            if(Time.unscaledTime>=expiresAt){Reply(false);return;}
            LocalUser user=hud.localUserViewer;MPEventSystem eventSystem=user.eventSystem;
            GameObject field=eventSystem?eventSystem.currentSelectedGameObject:null;
            // Input is blocked while a text field is selected, the scoreboard is open, time is
            // paused, other UI has focus before this cursor shows, or a cursor opener other than
            // this card's is open.
            bool blocksGameInput=(field&&(field.GetComponent<UnityEngine.UI.InputField>()||field.GetComponent<TMP_InputField>()))||
                HUD.IsScoreboardActive(user)||Time.timeScale<=0||
                (!pointer.activeSelf&&user.isUIFocused)||(eventSystem&&eventSystem.cursorOpenerCount>(pointer.activeSelf?1:0));
            Rewired.Player.ControllerHelper controllers=user.inputPlayer?.controllers;
            bool keyboard=controllers!=null&&controllers.hasKeyboard;
            // Gamepad mode applies when there is no keyboard, or when the last active controller
            // was a joystick.
            bool gamepad=controllers!=null&&(!keyboard||controllers.GetLastActiveController()?.type==Rewired.ControllerType.Joystick);
            bool focusedHere=eventSystem&&!blocksGameInput&&(keyboard||gamepad);
            // The pointer is toggled only on a change of state, and the gamepad cursor flag is set
            // whenever it is activated.
            if(pointer.activeSelf!=focusedHere)
            {
                pointer.SetActive(focusedHere);
                if(focusedHere)pointer.GetComponent<CursorOpener>().forceCursorForGamePad=gamepad;
            }
            help.text=gamepad?"Choose Accept or Decline":"Click a choice · Y to accept · N to decline";
            // Y is checked first, so pressing both keys in one frame accepts.
            if(!keyboard||blocksGameInput)return;
            if(Input.GetKeyDown(KeyCode.Y))Reply(true);
            else if(Input.GetKeyDown(KeyCode.N))Reply(false);
        }
        public void Dispose()
        {
            // Cleared first so that Reply and Tick become no-ops even if the card is already gone.
            respond=null;
            if(!card)return;
            card.gameObject.SetActive(false);UnityEngine.Object.Destroy(card.gameObject);
        }
    }

    internal static class PowerEffects
    {
        internal static BuffDef LeechToxin;
        /// <summary>
        /// Needs ReaperContent.Icon to be set already, and throws if R2API rejects the buff.
        /// </summary>
        internal static void Register()
        {
            LeechToxin=ScriptableObject.CreateInstance<BuffDef>();
            LeechToxin.name="SysavanGartatiaLeechToxin";
            // Not stackable: LeechToxinEffect only ever sets its count to 0 or 1.
            LeechToxin.canStack=false;
            LeechToxin.isDebuff=true;
            LeechToxin.buffColor=new Color(.6f,.02f,.06f);
            LeechToxin.iconSprite=ReaperContent.Icon;
            if(!R2API.ContentAddition.AddBuffDef(LeechToxin))throw new InvalidOperationException("Leech Toxin registration rejected.");
        }
        internal static void OnHit(GartatiaProgressionRuntime.PlayerState owner,HealthComponent target,bool retaliation=false,bool melee=false)
        {
            // Server only; both the owner's body and the target must be alive and hostile to each
            // other.
            if(!NetworkServer.active||!owner.Master||!target||!target.alive)return;
            CharacterBody source=owner.Master.GetBody();
            if(!source||!source.healthComponent||!source.healthComponent.alive||!GartatiaProgressionRuntime.Hostile(source,target.body))return;
            // Necrotic is applied first, Leech Toxin only if LeechBite is unlocked, then the sin
            // and doom effects.
            NecroticAffliction.ApplyOne(target,source);
            if(owner.Progress.Snapshot().Has(AbilityId.LeechBite))LeechToxinEffect.Apply(target,source);
            SinEffects.OnHit(owner,target,retaliation,melee);
            DoomEffects.OnHit(owner,target,melee);
        }
    }

    public sealed class LeechToxinEffect:MonoBehaviour
    {
        /// <summary>
        /// One entry per source body, with Expires and NextBleed measured in Time.time.
        /// </summary>
        private sealed class Entry{internal CharacterBody Owner;internal float Expires,NextBleed;}
        private readonly List<Entry> entries=new List<Entry>();
        private HealthComponent target;
        internal static void Apply(HealthComponent health,CharacterBody source)
        {
            // Skipped for god-mode, immune or invincible targets, or when TryResistAffliction
            // succeeds.
            if(!NetworkServer.active||!health||!health.alive||health.godMode||!health.body||health.body.HasBuff(RoR2Content.Buffs.Immune)||
                health.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)||SinEffects.TryResistAffliction(health))return;
            var effect=health.GetComponent<LeechToxinEffect>();
            if(!effect)effect=health.gameObject.AddComponent<LeechToxinEffect>();
            effect.target=health;
            // A buff count of zero means earlier entries are stale, so they are cleared rather
            // than revived.
            if(health.body.GetBuffCount(PowerEffects.LeechToxin)==0)effect.entries.Clear();
            Entry entry=effect.entries.Find(e=>e.Owner==source);
            if(entry==null){entry=new Entry{Owner=source};effect.entries.Add(entry);}
            // Applied at t=10, the entry expires at 22 and next bleeds at 13; reapplying from the
            // same source refreshes both times.
            entry.Expires=Time.time+12;entry.NextBleed=Time.time+3;
            health.body.SetBuffCount(PowerEffects.LeechToxin.buffIndex,1);
            GartatiaProgressionRuntime.Instance?.Applied(source,1);
            // An immediate bleed accompanies each application.
            Bleed(health,source);
        }
        internal bool OwnedBy(CharacterBody source)
        {
            // True only while the buff is present and the source has an unexpired entry.
            return target&&target.body.HasBuff(PowerEffects.LeechToxin)&&entries.Exists(e=>e.Owner==source&&e.Expires>Time.time);
        }

        private static void Bleed(HealthComponent health,CharacterBody source)
        {
            // Inflicts a Bleed with a duration of 6 seconds on the target's main hurtbox.
            DotController.InflictDot(health.gameObject,source.gameObject,health.body.mainHurtBox,default(ProcChainMask),DotController.DotIndex.Bleed,6,1,1);
        }
        private void FixedUpdate()
        {
            if(!NetworkServer.active)return;
            // The component removes itself once the target is gone or dead; OnDestroy then clears
            // the buff.
            if(!target||!target.alive||!target.body){Destroy(this);return;}
            if(target.body.GetBuffCount(PowerEffects.LeechToxin)==0)entries.Clear();
            // Drops entries that have expired, whose owner is dead or destroyed, or that are no
            // longer hostile.
            entries.RemoveAll(e=>Time.time>=e.Expires||!e.Owner||!e.Owner.healthComponent||!e.Owner.healthComponent.alive||
                !GartatiaProgressionRuntime.Hostile(e.Owner,target.body));
            // Continuing the example, bleeds fall at about 10, 13, 16 and 19; at 22 the entry is
            // removed before this check.
            foreach(Entry entry in entries)if(Time.time>=entry.NextBleed){entry.NextBleed=Time.time+3;Bleed(target,entry.Owner);}
            // The buff count mirrors whether any entry remains.
            target.body.SetBuffCount(PowerEffects.LeechToxin.buffIndex,entries.Count>0?1:0);
        }
        private void OnDestroy(){if(NetworkServer.active&&target&&target.body)target.body.SetBuffCount(PowerEffects.LeechToxin.buffIndex,0);}
    }

    internal static class ReaperContent
    {
        internal static BuffDef Necrotic;
        internal static Sprite Icon;
        internal static void Register()
        {
            // Reaper hand icon (32x32).
            var texture=new Texture2D(32,32,TextureFormat.RGBA32,false){name="GartatiaReaperHandIcon",filterMode=FilterMode.Point};
            // Each pixel is lit when it falls inside any of the rectangles below, and Unity counts
            // rows from the bottom.
            Color line=new Color(.72f,.59f,.85f,1),bg=new Color(.018f,.012f,.025f,1);
            var pixels=new Color[32*32];
            for(int y=0;y<32;y++)for(int x=0;x<32;x++)
            {
                bool palm=x>=10&&x<=22&&y>=8&&y<=17;
                bool thumb=x>=12&&x<=20&&y>=3&&y<=8;
                bool fingers=(x>=10&&x<=12&&y>=16&&y<=25)||(x>=14&&x<=16&&y>=16&&y<=28)||
                    (x>=18&&x<=20&&y>=16&&y<=27)||(x>=22&&x<=24&&y>=12&&y<=23);
                bool wrist=x>=6&&x<=10&&y>=10&&y<=15;
                pixels[y*32+x]=palm||thumb||fingers||wrist?line:bg;
            }
            // No mipmaps; the texture is made unreadable, freeing its CPU-side copy.
            texture.SetPixels(pixels);texture.Apply(false,true);
            Icon=Sprite.Create(texture,new Rect(0,0,32,32),new Vector2(.5f,.5f));
            Necrotic=ScriptableObject.CreateInstance<BuffDef>();
            Necrotic.name="SysavanGartatiaNecrotic";
            // Unlike Leech Toxin, Necrotic stacks.
            Necrotic.canStack=true;
            Necrotic.isDebuff=true;
            Necrotic.buffColor=new Color(.38f,.18f,.52f);
            Necrotic.iconSprite=Icon;
            if(!R2API.ContentAddition.AddBuffDef(Necrotic))throw new InvalidOperationException("R2API rejected Gartatia Necrotic buff.");
        }
    }

    internal static class OptionalMember
    {
        /// <summary>
        /// Keyed by runtime type and name; misses are cached as null, so failed lookups are not
        /// repeated.
        /// </summary>
        private static readonly Dictionary<(Type,string),MemberInfo> members=new Dictionary<(Type,string),MemberInfo>();
        internal static T Read<T>(object target,string name)
        {
            if(target==null)return default;
            var key=(target.GetType(),name);
            MemberInfo member;
            // The lock guards the shared static cache.
            lock(members)
            {
                if(!members.TryGetValue(key,out member))
                {
                    // Walks base types with DeclaredOnly so private members of base classes are
                    // found; within a type, a field wins over a property.
                    for(Type type=key.Item1;type!=null&&member==null;type=type.BaseType)
                    {
                        member=type.GetField(name,BindingFlags.Instance|BindingFlags.Public|
                            BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
                        if(member==null)
                        {
                            try
                            {
                                // EmptyTypes excludes indexers, and the getter may be non-public.
                                PropertyInfo p=type.GetProperty(name,BindingFlags.Instance|
                                    BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly,
                                    null,null,Type.EmptyTypes,null);
                                if(p?.GetGetMethod(true)!=null)member=p;
                            }
                            catch(AmbiguousMatchException)
                            {
                                // On an ambiguous match the search stops and a null member is
                                // cached.
                                break;
                            }
                        }
                    }
                    members.Add(key,member);
                }
            }
            try
            {
                object value=member is FieldInfo field?field.GetValue(target):
                    (member as PropertyInfo)?.GetValue(target,null);
                // A null or wrongly typed value yields default; for example, an int field read as
                // string returns null.
                return value is T typed?typed:default;
            }
            catch(Exception e) when(EffectFailure.Recoverable(e))
            {
                EffectFailure.Reject("an optional member read",e);
                return default;
            }
        }
    }
