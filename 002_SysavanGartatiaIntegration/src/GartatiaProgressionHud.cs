/*
 * Draws the Gartatia progression overlay on top of the game HUD, refreshing it once per frame in
 * LateUpdate. Each frame it first checks that the HUD targets the local viewer's own master and
 * that the body is live. A non-Gartatia body gets only the party HUD and the merged shared
 * contract beacons. A Gartatia body whose progression packet matches its master, caster body and
 * current run gets six selector boxes, a pinned mission list, an expanded choice list, summon
 * chant captions and an overhead notice. Controls are built lazily by Build, retried after a delay
 * when it fails, and placed beside the vanilla utility, special and equipment icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Sysavan.Gartatia.Core;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Sysavan.Gartatia.Integration;

public sealed class GartatiaProgressionHud : MonoBehaviour
{
    /// <summary>
    /// Taken from the same GameObject in Awake; every other member reads HUD state through it.
    /// </summary>
    private HUD hud;
    /// <summary>
    /// Parent of all built controls; it stays null until Build succeeds, and LateUpdate uses that
    /// null to trigger building.
    /// </summary>
    private RectTransform root;
    /// <summary>
    /// One chant per familiar, indexed by (int)FamiliarKind; an entry is created only once that
    /// familiar's ritual is seen.
    /// </summary>
    private readonly SummonChant[] chants = new SummonChant[3];
    /// <summary>
    /// chantLines, chantLabels and chantSeconds cache the last caption per familiar, so the label
    /// string is rebuilt only when the line or countdown changes.
    /// </summary>
    private readonly string[] chantLines = new string[3];
    private readonly string[] chantLabels = new string[3];
    private readonly int[] chantSeconds = new int[3];
    private readonly TextMeshProUGUI[] speech = new TextMeshProUGUI[3];
    /// <summary>
    /// Slots 0 to 2 are ability groups and slots 3 to 5 are the Shade, Colin and Gordon familiars;
    /// each slot has the selector with the same index.
    /// </summary>
    private readonly Box[] boxes = new Box[6];
    private readonly AbilitySelector[] selectors = Enumerable.Range(0, 6).Select(_ => new AbilitySelector()).ToArray();
    /// <summary>
    /// Owned abilities per ability group, rebuilt every frame; familiar slots use SelectorCatalog
    /// commands instead.
    /// </summary>
    private readonly List<AbilityId>[] choices = { new(), new(), new() };
    /// <summary>
    /// Last ability shown or picked per ability group, so the highlight follows that ability when
    /// the choice list changes.
    /// </summary>
    private readonly AbilityId?[] remembered = new AbilityId?[3];
    /// <summary>
    /// Scratch buffer for GetWorldCorners, shared by Measure and Place.
    /// </summary>
    private readonly Vector3[] layoutCorners = new Vector3[4];
    /// <summary>
    /// Index of the selector whose key is being held, or -1 when none is.
    /// </summary>
    private int active = -1;
    /// <summary>
    /// Number of chant captions shown this frame; while it is nonzero the overhead notice stays
    /// blank.
    /// </summary>
    private int chantRows;
    private string localNotice = "";
    private float speechHeight;
    /// <summary>
    /// Unscaled time before which Build is not retried.
    /// </summary>
    private float nextBuildAttempt;
    private bool reportedBuildFailure;
    private readonly PartyHud partyHud = new();
    private readonly ContractWorldView contractView = new();
    private readonly GartatiaOutlines outlines = new();
    private readonly ColinSigil colinView = new();
    private readonly ShadeWorldView shadeView = new();
    private readonly SinMarkView sinView = new();
    private readonly GordonRitualView gordonView = new();
    private GartatiaInterfaceWindow journal;
    private TextMeshProUGUI missions, expanded, notice;
    /// <summary>
    /// run and masterId identify the packet context; when either changes, selectors, memory and
    /// notices are reset.
    /// </summary>
    private string run = "";
    private ulong lastNotice;
    private float noticeUntil;
    private uint masterId;
    private uint chantBodyId;

    private void Awake() => hud = GetComponent<HUD>();

    /// <summary>
    /// Returns true when selector input must be ignored: game paused, HUD hidden, the viewer not
    /// controlling the target master, UI focus or an open cursor, or a text input field selected.
    /// </summary>
    private bool FocusBlocked()
    {
        if (Time.timeScale <= 0f || !hud.mainContainer.activeInHierarchy ||
            hud.localUserViewer == null || hud.localUserViewer.cachedMaster != hud.targetMaster)
        {
            return true;
        }

        MPEventSystem eventSystem = hud.localUserViewer.eventSystem;
        if (hud.localUserViewer.isUIFocused || (eventSystem != null && eventSystem.cursorOpenerCount > 0)) return true;
        GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : default;
        return selected != null &&
            (selected.GetComponent<TMP_InputField>() || selected.GetComponent<InputField>());
    }

    /// <summary>
    /// Runs once per frame and picks one of three paths: full teardown, the non-Gartatia party
    /// path, or the full Gartatia overlay.
    /// </summary>
    private void LateUpdate()
    {
        GartatiaProgressionRuntime service = GartatiaProgressionRuntime.Instance;
        CharacterMaster master = hud.targetMaster;
        CharacterBody body = master ? master.GetBody() : null;
        // A missing runtime or master, a HUD not owned by the local viewer, a hidden container or
        // a body that is not live tears everything down.
        if (!service || !master || hud.localUserViewer == null ||
            hud.localUserViewer.cachedMaster != master || !hud.mainContainer || !hud.mainContainer.activeInHierarchy ||
            !ContractEvents.Live(body))
        {
            ClearLocalView();
            return;
        }

        // Non-Gartatia players see only the party HUD and shared missions. All Gartatia-only views are
        // torn down here, but the party HUD is kept.
        if (!GartatiaProgressionRuntime.IsGartatia(body))
        {
            // With no progression views at all there is nothing to merge, so the party HUD is
            // hidden too.
            if (service.Views.Count == 0) { ClearLocalView(); return; }
            ClearChants();
            journal?.Close();
            if (root) root.gameObject.SetActive(false);
            Cancel();
            shadeView.Dispose();
            sinView.Dispose();
            gordonView.Dispose();
            colinView.Dispose();
            outlines.Dispose();
            partyHud.Update(hud, master, service);
            // Merges shared beacons from every Gartatia in the current run. Beacons with the same
            // (Owner, Mission, Target) appear once, and at most 16 are shown.
            ContractBeacon[] allContracts = service.Views.Values
                .Where(v => Run.instance && v.RunNetwork == Run.instance.netId.Value)
                .SelectMany(v => v.Beacons)
                .Where(b => b.Shared)
                .GroupBy(b => (b.Owner, b.Mission, b.Target))
                .Select(g => g.First())
                .Take(16)
                .ToArray();
            // The contract view is given a bare packet that carries only the merged beacons;
            // clicks are allowed only when input is not blocked.
            contractView.Update(body, new ProgressionPacket { Beacons = allContracts }, !FocusBlocked());
            return;
        }

        partyHud.Hide();
        // The packet must exist for this master and belong to the current run's network id. Its
        // CasterBody must be 0 or this body, which keeps stale packets from an earlier body from
        // being drawn.
        if (!Run.instance || !service.Views.TryGetValue(master.netId.Value, out ProgressionPacket packet) ||
            (packet.CasterBody != 0 && packet.CasterBody != body.netId.Value) || packet.RunNetwork != Run.instance.netId.Value)
        {
            ClearChants();
            journal?.Close();
            if (root) root.gameObject.SetActive(false);
            Cancel();
            contractView.Dispose();
            shadeView.Dispose();
            sinView.Dispose();
            gordonView.Dispose();
            colinView.Dispose();
            outlines.Dispose();
            return;
        }

        // The time check runs before Build, so a failed build is not retried until
        // nextBuildAttempt; the frame is skipped while no root exists.
        if (!root && (Time.unscaledTime < nextBuildAttempt || !Build())) return;
        root.gameObject.SetActive(hud.mainContainer.activeInHierarchy);
        // A new master or run invalidates held selectors, remembered choices and any notice from
        // the old context.
        if (masterId != master.netId.Value || run != packet.Run)
        {
            ClearChants();
            masterId = master.netId.Value;
            run = packet.Run;
            Cancel();
            foreach (AbilitySelector selector in selectors) selector.Reset();
            Array.Clear(remembered, 0, remembered.Length);
            lastNotice = 0;
            localNotice = "";
        }

        EssenceSnapshot state = packet.Snapshot();
        if (hud.cameraRigController) outlines.Update(body, hud.cameraRigController.sceneCam, state);
        // Choices are refilled in catalog order from the abilities the snapshot owns. If the
        // remembered ability moved from index 2 to 3 because a new one was inserted before it,
        // Select(3, count) keeps it highlighted; a vanished ability falls back to Clamp.
        for (int group = 0; group < 3; group++)
        {
            AbilityId? previous = remembered[group];
            choices[group].Clear();
            foreach (AbilityId ability in SelectorCatalog.Abilities((SelectorGroup)group))
            {
                if (state.Has(ability)) choices[group].Add(ability);
            }

            int retained = previous.HasValue ? choices[group].IndexOf(previous.Value) : -1;
            if (retained >= 0) selectors[group].Select(retained, choices[group].Count);
            else selectors[group].Clamp(choices[group].Count);
        }

        // Journal input and focus blocking both cancel selectors; otherwise keyboard and wheel
        // input go to Inputs.
        bool journalInput = journal.Update(hud, body, packet, state, FocusBlocked());
        if (journalInput || FocusBlocked()) Cancel(); else Inputs(service, master, state);
        // Contract interaction is off whenever the journal consumed input this frame.
        contractView.Update(body, packet, !journalInput && !FocusBlocked());
        shadeView.Update(body, packet);
        sinView.Update(body, SinEffects.CastigateMark);
        gordonView.Update(body, packet);
        for (int i = 0; i < boxes.Length; i++) Paint(i, state, packet);
        missions.text = journal.PinnedText(packet);
        // Pinned missions are hidden while the journal is open or when there is no text.
        missions.gameObject.SetActive(!journal.IsOpen && missions.text.Length > 0);
        // Place runs after Paint, so box sizes and positions follow the current vanilla icon
        // layout every frame.
        Place();
        expanded.gameObject.SetActive(active >= 0 && selectors[active].Open);
        if (active >= 0 && selectors[active].Open)
        {
            // The expanded list marks the selected row with an arrow and indents the others by the
            // same width.
            int count = Count(active, state);
            List<string> rows = new();
            for (int i = 0; i < count; i++)
            {
                string mark = i == selectors[active].Selected ? "▶ " : "   ";
                rows.Add(mark + ChoiceLabel(active, i, state));
            }
            expanded.text = string.Join("\n", rows) + "\nRelease to select · Tap to activate";
        }

        // A new notice sequence number shows that notice for 4 unscaled seconds.
        if (packet.NoticeSequence != lastNotice)
        {
            lastNotice = packet.NoticeSequence;
            localNotice = packet.Notice;
            noticeUntil = Time.unscaledTime + 4f;
        }
        colinView.Update(body, packet);

        // Caption stacking restarts from zero each frame before AddChant places the rows.
        speechHeight = 0f;
        chantRows = 0;
        // Captions are cleared when the packet has no fresh chant for this body, or when the body
        // changes.
        if (!packet.HasFreshChant(body.netId.Value, Time.unscaledTime)) ClearChants();
        else
        {
            if (chantBodyId != body.netId.Value) ClearChants();
            chantBodyId = body.netId.Value;
            // Shade and Gordon countdowns come from a 20-second ritual: elapsed 7.3 gives
            // CeilToInt(12.7) = 13. Colin's seconds come straight from the packet.
            AddChant(FamiliarKind.Shade, packet.ShadeMode, packet.ShadeElapsed, Mathf.CeilToInt(20f - packet.ShadeElapsed));
            AddChant(FamiliarKind.Colin, packet.ColinMode, packet.ColinElapsed, packet.ColinSecondsLeft);
            AddChant(FamiliarKind.Gordon, packet.GordonMode, packet.GordonElapsed, Mathf.CeilToInt(20f - packet.GordonElapsed));
        }

        // A chant caption takes priority over the notice text.
        notice.text = chantRows == 0 && Time.unscaledTime < noticeUntil ? localNotice : "";
        PlaceNotice(body);
    }

    /// <summary>
    /// Shows one familiar's chant caption and stacks it above the captions already placed this
    /// frame.
    /// </summary>
    private void AddChant(FamiliarKind kind, FamiliarMode mode, float elapsed, int remaining)
    {
        int index = (int)kind;
        if (chants[index] == null)
        {
            // A chant object is created only when a ritual is running, so a familiar already in
            // another mode gets no caption until its next ritual.
            if (mode != FamiliarMode.Ritual) return;
            // The localization key is built from the kind name, e.g. Shade gives
            // SYSAVAN_GARTATIA_CHANT_SHADE.
            string source = RoR2.Language.GetString("SYSAVAN_GARTATIA_CHANT_" + kind.ToString().ToUpperInvariant());
            chants[index] = SummonChant.FromText(source);
            // When the text cannot be parsed, no caption is shown and creation is attempted again
            // next frame.
            if (chants[index] == null) return;
        }
        string line = chants[index].Read(mode, elapsed, Time.time);
        TextMeshProUGUI text = speech[index];
        if (line.Length == 0)
        {
            if (text.gameObject.activeSelf) text.gameObject.SetActive(false);
            return;
        }
        if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
        // A countdown appears only during the ritual; -1 switches the label to the "summoned"
        // form, e.g. "Summoning Shade · 13s" versus "Shade summoned".
        int seconds = mode == FamiliarMode.Ritual ? remaining : -1;
        if (chantLines[index] != line || chantSeconds[index] != seconds)
        {
            string prefix = seconds < 0
                ? $"{kind} summoned"
                : $"Summoning {kind} · {seconds}s";
            chantLines[index] = line;
            chantSeconds[index] = seconds;
            chantLabels[index] = prefix + "\n" + line;
        }
        // Width is capped at 510 or 88% of the root width; text and height are recomputed only
        // when the label or width changed, which saves a TMP layout pass per frame.
        float width = Mathf.Min(510f, root.rect.width * 0.88f);
        RectTransform rect = text.rectTransform;
        if (text.text != chantLabels[index] || rect.sizeDelta.x != width)
        {
            text.text = chantLabels[index];
            float height = text.GetPreferredValues(text.text, width, float.PositiveInfinity).y + 4f;
            rect.sizeDelta = new Vector2(width, height);
        }
        // Speech labels have a bottom pivot, so each caption sits on top of the previous ones at y
        // = speechHeight.
        rect.anchoredPosition = new Vector2(0f, speechHeight);
        speechHeight += rect.sizeDelta.y;
        chantRows++;
    }

    /// <summary>
    /// Clears caption state and hides every speech label without destroying them; chant objects are
    /// cleared but kept.
    /// </summary>
    private void ClearChants()
    {
        chantBodyId = 0;
        foreach (SummonChant chant in chants) chant?.Clear();
        foreach (TextMeshProUGUI line in speech)
        {
            if (line && line.gameObject.activeSelf) line.gameObject.SetActive(false);
        }
        chantRows = 0;
    }

    /// <summary>
    /// The first selector key pressed this frame wins and cancels any other held selector. The held
    /// one then scrolls and resolves on key release.
    /// </summary>
    private void Inputs(GartatiaProgressionRuntime service, CharacterMaster master, EssenceSnapshot state)
    {
        ConfigEntry<KeyCode>[] keys = GartatiaPlugin.Instance.SelectorKeys;
        for (int i = 0; i < 6; i++)
        {
            if (!Input.GetKeyDown(keys[i].Value)) continue;
            Cancel();
            active = i;
            selectors[i].Begin(Time.unscaledTime);
            break;
        }

        if (active < 0) return;
        int group = active;
        AbilitySelector selector = selectors[group];
        selector.Update(Time.unscaledTime);
        // CycleNext maps to -1 and CyclePrevious to +1, matching the wheel's sign. A positive
        // value then steps the selection by -1, so wheel-up or CyclePrevious moves up the list and
        // CycleNext moves down.
        float scroll = Input.GetKeyDown(GartatiaPlugin.Instance.CycleNext.Value) ? -1f
            : Input.GetKeyDown(GartatiaPlugin.Instance.CyclePrevious.Value) ? 1f
            : Input.mouseScrollDelta.y;
        if (scroll != 0f) selector.Scroll(scroll > 0f ? -1 : 1, Count(group, state));
        if (Input.GetKeyUp(keys[group].Value))
        {
            // Release returns the chosen index, or null when nothing should fire.
            int? chosen = selector.Release(Time.unscaledTime, Count(group, state));
            // The highlighted ability is remembered even when Release returned null.
            if (group < 3 && choices[group].Count > 0) remembered[group] = choices[group][selector.Selected];
            active = -1;
            if (!chosen.HasValue) return;
            // Familiar commands are looked up by tier: Shade by Dark, Colin by Blood, Gordon by
            // Doom.
            if (group < 3) service.Request(master, choices[group][chosen.Value]);
            else if (group == 3) service.RequestFamiliar(master, FamiliarKind.Shade,
                SelectorCatalog.CommandAt(SelectorGroup.Shade, state.Tier(Essence.Dark), chosen.Value));
            else if (group == 5) service.RequestFamiliar(master, FamiliarKind.Gordon,
                SelectorCatalog.CommandAt(SelectorGroup.Gordon, state.Tier(Essence.Doom), chosen.Value));
            else if (group == 4) service.RequestFamiliar(master, FamiliarKind.Colin,
                SelectorCatalog.CommandAt(SelectorGroup.Colin, state.Tier(Essence.Blood), chosen.Value));
        }
        else if (!Input.GetKey(keys[group].Value)) Cancel();
    }

    /// <summary>
    /// Ability groups count their owned choices; familiar groups count the commands available at
    /// the tier of the slot's driver essence.
    /// </summary>
    private int Count(int group, EssenceSnapshot state)
    {
        return group < 3 ? choices[group].Count
            : SelectorCatalog.CommandCount((SelectorGroup)group, state.Tier(Driver(group)));
    }

    /// <summary>
    /// Gives the row label for the expanded list and the familiar box names.
    /// </summary>
    private string ChoiceLabel(int group, int index, EssenceSnapshot state)
    {
        if (group < 3) return AbilityCatalog.Get(choices[group][index]).Name;
        // The familiar's own tier picks the command, as on release.
        Rank? tier = state.Tier(Driver(group));
        FamiliarCommand command = SelectorCatalog.CommandAt((SelectorGroup)group, tier, index);
        // Colin's Summon label adds its price for the current Blood tier, shown after a literal
        // dollar sign.
        if (group == 4 && command == FamiliarCommand.Summon && tier.HasValue)
            return $"Summon · ${FamiliarBond.Price(tier.Value)}";
        return SelectorCatalog.Label(command);
    }

    /// <summary>
    /// Colin's box detail; e.g. Swarm with 3 deployed and 5 remaining reads "Swarm · 3/5 out", and
    /// "forming" shows while none are deployed.
    /// </summary>
    private static string ColinDetail(ProgressionPacket packet) => !ColinContent.Ready ? "Unavailable" : packet.ColinMode switch
    {
        FamiliarMode.Ritual => packet.ColinSecondsLeft + "s ritual",
        FamiliarMode.Swarm => "Swarm · " + packet.ColinDeployed + "/" + packet.ColinRemaining + " out",
        FamiliarMode.WormThatWalks => packet.ColinDeployed == 0 ? "Tank · forming" : "Tank · guarding Gartatia",
        FamiliarMode.ApocalypseBeast => packet.ColinDeployed == 0 ? "Beast · forming" : "Beast · " + packet.ColinRemaining + " biomass",
        FamiliarMode.BloodClone => packet.ColinDeployed == 0 ? "Clone · forming" : "Clone · " + packet.ColinRemaining + " biomass",
        FamiliarMode.Internal => "Internal · " + packet.ColinRemaining + " biomass",
        _ => packet.ColinMode.ToString()
    };

    /// <summary>
    /// Cancels every selector, not just the active one, and clears the held index.
    /// </summary>
    private void Cancel()
    {
        foreach (AbilitySelector selector in selectors) selector.Cancel();
        active = -1;
    }

    /// <summary>
    /// This maps each slot to the essence whose rank it shows: slots 0 and 4 use Blood, 1 uses
    /// Sin, 3 uses Dark, and 2 and 5 use Doom.
    /// </summary>
    private static Essence Driver(int slot) => slot switch { 0 or 4 => Essence.Blood, 3 => Essence.Dark, 1 => Essence.Sin, _ => Essence.Doom };

    /// <summary>
    /// Fills one box's key label, name, detail, icon and background for the current frame.
    /// </summary>
    private void Paint(int i, EssenceSnapshot state, ProgressionPacket packet)
    {
        Box box = boxes[i];
        KeyCode key = GartatiaPlugin.Instance.SelectorKeys[i].Value;
        // Digit keys lose their "Alpha" prefix, so KeyCode.Alpha1 shows as "1".
        string code = key.ToString().Replace("Alpha", "");
        Essence driver = Driver(i);
        Rank? rank = state.Tier(driver);
        bool expandedSlot = active == i && selectors[i].Open;
        // The box whose list is expanded gets a brighter violet background.
        box.Root.GetComponent<Image>().color = expandedSlot
            ? new Color(.12f, .08f, .19f, .95f)
            : new Color(.025f, .025f, .04f, .86f);
        if (i < 3)
        {
            box.Key.text = code;
            // An ability group with no owned abilities shows the essence name, and "No active
            // power" or "Locked" depending on whether the essence is owned.
            if (choices[i].Count == 0)
            {
                box.Name.text = driver + " essence";
                box.Detail.text = state.Owns(driver) ? "No active power" : "Locked";
                box.Icon.sprite = GartatiaAbilityIcons.Empty(driver, state.Owns(driver));
                box.Icon.color = new Color(1f, 1f, 1f, .60f);
                return;
            }
            AbilityId ability = choices[i][selectors[i].Selected];
            // Painting also records the highlighted ability, which keeps remembered in step with
            // what the player sees.
            remembered[i] = ability;
            float cooldown = packet.Cooldowns[(int)ability];
            box.Name.text = AbilityCatalog.Get(ability).Name;
            box.Icon.sprite = GartatiaAbilityIcons.Ability(ability);
            box.Icon.color = Color.white;
            bool castable = ability is AbilityId.BloodHarvest or AbilityId.Haemorrhage or AbilityId.FeastOfBlood || SinEffects.IsActive(ability) || DoomEffects.IsActive(ability);
            // Sin or Doom active abilities read "Unavailable" until SinEffects is ready. Castable
            // abilities show a rounded-up cooldown (2.1 gives "3s") or the rank name. Others show
            // the rank with "Pending".
            box.Detail.text = (SinEffects.IsActive(ability) || DoomEffects.IsActive(ability)) && !SinEffects.Ready
                ? "Unavailable"
                : castable ? cooldown > 0f ? Mathf.CeilToInt(cooldown) + "s" : rank.HasValue ? BossRanks.Name(rank.Value) : "Locked"
                : BossRanks.Name(rank.Value) + " · Pending";
            return;
        }

        string title = i == 4 ? "Colin" : i == 3 ? "Shade" : "Gordon";
        AbilityId familiar = i == 4 ? AbilityId.Colin : i == 3 ? AbilityId.Shade : AbilityId.Gordon;
        box.Key.text = code + " " + title;
        box.Name.text = ChoiceLabel(i, selectors[i].Selected, state);
        // Owned familiars show a ritual countdown, or their mode with its remaining count; Colin
        // uses ColinDetail. Unowned familiars read "Locked".
        box.Detail.text = state.Has(familiar)
            ? i == 5 ? packet.GordonMode == FamiliarMode.Ritual
                ? Mathf.CeilToInt(20f - packet.GordonElapsed) + "s ritual"
                : packet.GordonMode + " · " + packet.GordonRemaining
            : i == 3 ? packet.ShadeMode == FamiliarMode.Ritual
                ? Mathf.CeilToInt(20f - packet.ShadeElapsed) + "s ritual"
                : packet.ShadeMode + " · " + packet.ShadeRemaining
                : ColinDetail(packet) : "Locked";
        // Gordon reads "Unavailable" when its master prefab is missing, even while owned.
        if (i == 5 && state.Has(familiar) && GordonContent.MasterPrefab == null) box.Detail.text = "Unavailable";
        // The icon follows the command at the highlighted index for the slot's driver tier.
        FamiliarCommand command = SelectorCatalog.CommandAt((SelectorGroup)i, rank, selectors[i].Selected);
        box.Icon.sprite = GartatiaAbilityIcons.Familiar(familiar, command);
        box.Icon.color = Color.white;
    }

    /// <summary>
    /// Takes the font from a vanilla skill icon and builds every control under one hidden host. The
    /// host becomes root only after all children are built.
    /// </summary>
    private bool Build()
    {
        SkillIcon template = hud.skillIcons?.FirstOrDefault(s => s && s.cooldownText && s.iconImage);
        // Build waits 0.5 s and retries while the HUD has no usable skill icon font or event
        // system.
        if (!template || !template.cooldownText.font || !hud.eventSystemProvider || !hud.localUserViewer.eventSystem)
        {
            nextBuildAttempt = Time.unscaledTime + .5f;
            return false;
        }
        // The host stays inactive until LateUpdate activates root, and it is stretched to fill the
        // main container.
        GameObject host = new("GartatiaCompactHud", typeof(RectTransform)) { layer = hud.mainContainer.layer };
        host.SetActive(false);
        RectTransform staged = (RectTransform)host.transform;
        staged.SetParent(hud.mainContainer.transform, false);
        staged.anchorMin = Vector2.zero; staged.anchorMax = Vector2.one; staged.offsetMin = staged.offsetMax = Vector2.zero;
        try
        {
            BuildControls(staged, template.cooldownText.font);
            root = staged;
            reportedBuildFailure = false;
            return true;
        }
        catch (Exception exception)
        {
            // On failure the partial host is destroyed and the journal reference dropped. The next
            // attempt waits 3 s, and the error is logged once per run of failures.
            Destroy(host); journal = null; nextBuildAttempt = Time.unscaledTime + 3f;
            if (!reportedBuildFailure) GartatiaPlugin.Error("Could not construct Gartatia's HUD: " + exception);
            reportedBuildFailure = true;
            return false;
        }
    }

    /// <summary>
    /// Creates the six boxes, mission text, expanded list, three speech lines, notice and journal
    /// under the staged root.
    /// </summary>
    private void BuildControls(RectTransform staged, TMP_FontAsset font)
    {
        for (int i = 0; i < boxes.Length; i++)
        {
            GameObject host = new("GartatiaSelector" + i, typeof(RectTransform), typeof(Image));
            host.layer = staged.gameObject.layer; host.SetActive(false); host.transform.SetParent(staged, false);
            Box box = new() { Root = host.GetComponent<RectTransform>() };
            // Centered anchors with a bottom-left pivot let Place set localPosition as the box's
            // lower-left corner.
            box.Root.anchorMin = box.Root.anchorMax = new Vector2(.5f, .5f);
            box.Root.pivot = Vector2.zero;
            host.GetComponent<Image>().raycastTarget = false;
            // Each box splits vertically by anchor fractions: key at the top, icon from 43% to
            // 78%, then name, then detail at the bottom.
            box.Key = Text(box.Root, font, 0, .78f, 1, .98f, 14);
            box.Name = Text(box.Root, font, 0, .19f, 1, .43f, 13);
            box.Detail = Text(box.Root, font, 0, .01f, 1, .20f, 11);
            GameObject iconHost = new("Icon", typeof(RectTransform), typeof(Image)) { layer = host.layer };
            iconHost.transform.SetParent(box.Root, false);
            box.Icon = iconHost.GetComponent<Image>(); box.Icon.raycastTarget = false;
            RectTransform icon = iconHost.GetComponent<RectTransform>();
            icon.anchorMin = new(.30f, .43f); icon.anchorMax = new(.70f, .78f);
            icon.offsetMax = icon.offsetMin = Vector2.zero; box.Icon.preserveAspect = true;
            boxes[i] = box;
        }

        missions = Text(staged, font, 0, 0, 0, 0, 13);
        missions.alignment = TextAlignmentOptions.TopLeft; missions.enableAutoSizing = false;
        missions.rectTransform.sizeDelta = new(300, 210);
        expanded = Text(staged, font, .40f, .39f, .70f, .66f, 18);
        expanded.alignment = TextAlignmentOptions.Center; expanded.gameObject.SetActive(false);
        for (int i = 0; i < speech.Length; i++)
        {
            // Speech lines are zero-size points at (.5, .18) with a bottom pivot; AddChant sizes
            // them and stacks them upward. Rich text is off, so chant text renders literally.
            TextMeshProUGUI line = Text(staged, font, .5f, .18f, .5f, .18f, 18);
            line.rectTransform.pivot = new Vector2(.5f, 0);
            line.richText = false;
            line.enableWordWrapping = true;
            speech[i] = line;
            SummonChantInk.Apply(line, (FamiliarKind)i);
            line.gameObject.SetActive(false);
        }
        notice = Text(staged, font, .27f, .19f, .73f, .29f, 16);
        journal = new GartatiaInterfaceWindow(staged, font, hud, GartatiaAbilityIcons.Sheet);
    }

    /// <summary>
    /// Creates a label that fills the given anchor fractions of its parent, auto-sizing between 7
    /// and the given size.
    /// </summary>
    internal static TextMeshProUGUI Text(Transform parent, TMP_FontAsset font, float x0, float y0, float x1, float y1, float size)
    {
        GameObject host = new("Label", typeof(RectTransform), typeof(TextMeshProUGUI)) { layer = parent.gameObject.layer };
        host.transform.SetParent(parent, false);
        TextMeshProUGUI text = host.GetComponent<TextMeshProUGUI>();
        text.font = font; text.fontSize = size; text.enableAutoSizing = true; text.fontSizeMin = 7; text.fontSizeMax = size;
        text.color = Color.white; text.alignment = TextAlignmentOptions.Center; text.raycastTarget = false;
        RectTransform rect = text.rectTransform; rect.anchorMin = new(x0, y0); rect.anchorMax = new(x1, y1);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return text;
    }

    /// <summary>
    /// Lays out the six boxes from the vanilla icons and lifts the mission list above the health
    /// bar.
    /// </summary>
    private void Place()
    {
        SkillIcon utility = hud.skillIcons?.FirstOrDefault(s => s && s.targetSkillSlot == RoR2.SkillSlot.Utility);
        SkillIcon special = hud.skillIcons?.FirstOrDefault(s => s && s.targetSkillSlot == RoR2.SkillSlot.Special);
        EquipmentIcon equipment = hud.equipmentIcons?.FirstOrDefault(e => e);
        // Anchor rectangles are measured in root space; a missing icon gives a null entry.
        HudSlotLayout.Bounds?[] anchors = new RectTransform[]
        {
            utility && utility.iconImage ? utility.iconImage.rectTransform : null,
            special && special.iconImage ? special.iconImage.rectTransform : null,
            equipment && equipment.iconImage ? equipment.iconImage.rectTransform : null
        }.Select(Measure).ToArray();
        // The size source is the utility icon, or else the first skill icon that has an image.
        SkillIcon sourceIcon = utility && utility.iconImage
            ? utility
            : hud.skillIcons?.FirstOrDefault(s => s && s.iconImage);
        HudSlotLayout.Bounds? source = Measure(sourceIcon && sourceIcon.iconImage ? sourceIcon.iconImage.rectTransform : null);
        // Without a source, all six slots are null and every box is hidden.
        HudSlotLayout.Bounds?[] slots = source.HasValue ? HudSlotLayout.Create(source.Value, anchors, 6f) : new HudSlotLayout.Bounds?[6];
        for (int i = 0; i < 6; i++)
        {
            RectTransform rect = boxes[i].Root; rect.gameObject.SetActive(slots[i].HasValue);
            if (!slots[i].HasValue) continue;
            HudSlotLayout.Bounds slot = slots[i].Value;
            rect.sizeDelta = new Vector2(slot.Width, slot.Height);
            rect.localPosition = new Vector3(slot.Left, slot.Bottom, 0);
        }

        if (hud.healthBar && hud.healthBar.transform is RectTransform healthRect)
        {
            // Corner 1 of GetWorldCorners is the top-left, so the missions block starts 30 units
            // above the health bar's top-left. It is 300 wide and 8 taller than its preferred
            // height.
            healthRect.GetWorldCorners(layoutCorners);
            Vector3 topLeft = root.InverseTransformPoint(layoutCorners[1]);
            missions.rectTransform.anchorMin = missions.rectTransform.anchorMax = new(.5f, .5f);
            missions.rectTransform.pivot = Vector2.zero;
            missions.rectTransform.sizeDelta = new(300, missions.preferredHeight + 8);
            missions.rectTransform.localPosition = new(topLeft.x, topLeft.y + 30, 0);
        }
    }

    /// <summary>
    /// Converts a rectangle's four world corners into root space and takes their min and max, so
    /// scaling or rotation still gives an axis-aligned box. Invalid bounds return null.
    /// </summary>
    private HudSlotLayout.Bounds? Measure(RectTransform rectangle)
    {
        if (!rectangle) return null;
        rectangle.GetWorldCorners(layoutCorners);
        float left = float.PositiveInfinity, bottom = float.PositiveInfinity;
        float right = float.NegativeInfinity, top = float.NegativeInfinity;
        foreach (Vector3 corner in layoutCorners)
        {
            Vector3 local = root.InverseTransformPoint(corner);
            left = Mathf.Min(left, local.x); right = Mathf.Max(right, local.x);
            bottom = Mathf.Min(bottom, local.y); top = Mathf.Max(top, local.y);
        }
        HudSlotLayout.Bounds bounds = new(left, bottom, right, top);
        return bounds.Valid ? bounds : null;
    }

    /// <summary>
    /// Pins the notice above the character by projecting a point 1.8 units above the body's core
    /// position.
    /// </summary>
    private void PlaceNotice(CharacterBody body)
    {
        if (!hud.cameraRigController || !hud.cameraRigController.sceneCam) return;
        Vector3 screen = hud.cameraRigController.sceneCam.WorldToScreenPoint(body.corePosition + Vector3.up * 1.8f);
        // A point behind the camera (z at or below zero) hides the notice.
        if (screen.z <= 0f) { notice.gameObject.SetActive(false); return; }
        notice.gameObject.SetActive(true);
        // Screen-space overlay canvases need a null camera for the conversion; other modes use the
        // canvas camera.
        Camera camera = hud.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : hud.canvas.worldCamera;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(root, new Vector2(screen.x, screen.y), camera, out Vector2 point))
        {
            RectTransform rect = notice.rectTransform;
            rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f); rect.pivot = new Vector2(.5f, 0);
            rect.sizeDelta = new(360, 60); rect.anchoredPosition = point;
        }
    }

    /// <summary>
    /// Disabling the HUD hides everything but keeps the built controls for reuse.
    /// </summary>
    private void OnDisable() => ClearLocalView();

    /// <summary>
    /// Hides and disposes the views while keeping root; the party HUD is only hidden here.
    /// </summary>
    private void ClearLocalView()
    {
        ClearChants();
        if (root) root.gameObject.SetActive(false);
        partyHud.Hide(); journal?.Close(); Cancel();
        contractView.Dispose();
        shadeView.Dispose();
        sinView.Dispose();
        gordonView.Dispose();
        colinView.Dispose();
        outlines.Dispose();
    }

    /// <summary>
    /// Unlike ClearLocalView, this disposes the party HUD and destroys the built control tree.
    /// </summary>
    private void OnDestroy()
    {
        partyHud.Dispose();
        journal?.Close();
        Cancel();
        contractView.Dispose();
        shadeView.Dispose();
        sinView.Dispose();
        gordonView.Dispose();
        colinView.Dispose();
        outlines.Dispose();
        if (root) Destroy(root.gameObject);
    }

    /// <summary>
    /// Holds the controls of one selector box, filled in by BuildControls.
    /// </summary>
    private sealed class Box
    {
        internal RectTransform Root;
        internal TextMeshProUGUI Key, Name, Detail;
        internal Image Icon;
    }
}
