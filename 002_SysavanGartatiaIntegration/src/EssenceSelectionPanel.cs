/*
 * Adds an "Essence Selection" button to the character select screen, plus a popup for choosing a
 * starting Essence. Each frame, Update checks that the local user is selected in the lobby and
 * that the ready button is active. It then finds the loadout panel showing Gartatia's body for
 * this user and keeps the button as the first child of that panel's row container. Clicking the
 * button runs Open, which seeds the preview and selection from the saved preference, then Draw,
 * which rebuilds the whole popup on every tile click. Confirm saves the choice through
 * LobbyProfiles.Save, and any failed check hides the button and destroys the popup.
 */
using Sysavan.Gartatia.Core;
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Sysavan.Gartatia.Integration;

/// <summary>
/// Lobby add-on on the character select screen. It places an "Essence Selection" button in the
/// loadout rows and shows it only while this local user's loadout panel shows Gartatia's body and the
/// ready button is active.
/// </summary>
public sealed class EssenceSelectionPanel : MonoBehaviour
{
	/// <summary>
	/// Gold marks the entry button, the previewed tile and an enabled Confirm button; tile is the
	/// neutral and locked colour.
	/// </summary>
	private static readonly Color surface = new(.085f, .1f, .13f, .99f), tile = new(.18f, .2f, .25f), gold = new(.43f, .33f, .15f);
	private CharacterSelectController screen;
	private RectTransform button, popup;
	private LoadoutPanelController loadout;
	private RectTransform rows;
	/// <summary>
	/// Unscaled time of the next allowed panel search, so a missing panel is looked for at most
	/// four times a second even when the game's time scale is zero.
	/// </summary>
	private float nextLookup;
	private TMP_FontAsset font;
	/// <summary>
	/// Preview is the tile being described and may be locked; selection only takes unlocked tiers
	/// and is what Confirm saves.
	/// </summary>
	private Essence preview, selection;

	/// <summary>
	/// Reads the screen's "localUser" member by name and falls back to the event system's user when
	/// that read yields null.
	/// </summary>
	private LocalUser User => ContractEvents.Read<LocalUser>(screen, "localUser") ?? screen.eventSystem?.localUser;
	private void Awake() => screen = GetComponent<CharacterSelectController>();

	private void Update()
	{
		var user = User;
		if (user?.userProfile is null || !LobbyProfiles.IsSelected(user.currentNetworkUser) ||
			!screen.readyButton || !screen.readyButton.gameObject.activeInHierarchy) { Hide(); return; }
		// The replacement removes the phrase it tests for, so the rewrite runs once per new
		// description text instead of every frame.
		if (screen.survivorDescription && screen.survivorDescription.text?.Contains("your Special binding") == true)
			screen.survivorDescription.text = GartatiaPlugin.SelectorDescription(screen.survivorDescription.text)
				.Replace("your Special binding", InputNames.Button(user, 10, "Special"));
		if (!DisplaysGartatia(loadout, user))
		{
			Hide();
			if (Time.unscaledTime < nextLookup) return;
			// Clearing rows forces the row container to be resolved again for whichever panel is
			// found next.
			nextLookup = Time.unscaledTime + .25f; rows = null;
			loadout = FindObjectsOfType<LoadoutPanelController>().FirstOrDefault(panel => DisplaysGartatia(panel, user));
			if (!loadout) return;
		}
		if (!rows || !rows.gameObject.activeInHierarchy)
		{
			rows = ContractEvents.Read<RectTransform>(loadout, "rowContainer");
			// When no "rowContainer" can be read, the container is taken from the row allocator's
			// "containerTransform" instead.
			if (!rows) rows = ContractEvents.Read<RectTransform>(ContractEvents.Read<object>(loadout, "rowAllocator"), "containerTransform");
		}
		if (!rows || !rows.gameObject.activeInHierarchy) { Hide(); return; }
		// If the panel's rows now live under a different parent, the old button is destroyed and a
		// new one is built below.
		if (button && button.parent != rows) { Hide(); Destroy(button.gameObject); button = null; }
		if (!button)
		{
			// The button waits until the survivor description has a font, because Text copies that
			// font into every label.
			if (!screen.survivorDescription || !screen.survivorDescription.font) return;
			font = screen.survivorDescription.font;
			button = Box(rows, "Essence Selection", 0, 1, 1, 1, gold);
			button.pivot = new(.5f, 1f); button.sizeDelta = new(0, 56f);
			var layout = button.gameObject.AddComponent<LayoutElement>(); layout.minHeight = layout.preferredHeight = 56f; layout.minWidth = 160f; layout.flexibleWidth = 1f;
			Text(button, "Essence Selection", .02f, .04f, .98f, .96f, 26f); Click(button, Open);
			// Making it the first sibling puts the button above the loadout rows in the layout.
			button.SetAsFirstSibling();
		}
		if (!button.gameObject.activeSelf) button.gameObject.SetActive(true);
		// Only checked while the popup exists, so this input does nothing when the dialog is
		// closed.
		if (popup && user.inputPlayer?.GetButtonDown(15) == true) Close();
	}

	/// <summary>
	/// Creates an Image child stretched between normalized anchors (x, y) and (right, top) with
	/// zero offsets, so the rect follows its parent's size; it takes the parent's layer so the same
	/// camera renders it.
	/// </summary>
	internal static RectTransform Box(Transform parent, string name, float x, float y, float right, float top, Color color)
	{
		var gameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
		var rect = (RectTransform)gameObject.transform;
		gameObject.layer = parent.gameObject.layer;
		rect.SetParent(parent, false);
		rect.anchorMin = new(x, y); rect.anchorMax = new(right, top); rect.offsetMin = rect.offsetMax = Vector2.zero;
		gameObject.GetComponent<Image>().color = color;
		return rect;
	}

	private static void Click(RectTransform box, Action action)
	{
		var button = box.gameObject.AddComponent<UnityEngine.UI.Button>();
		button.targetGraphic = box.GetComponent<Image>();
		button.onClick.AddListener(() => action());
	}

	private TextMeshProUGUI Text(Transform parent, string value, float x, float y, float right, float top, float size)
	{
		var text = GartatiaProgressionHud.Text(parent, font, x, y, right, top, size);
		text.text = value;
		text.richText = false;
		return text;
	}

	private void Open()
	{
		var user = User;
		if (user is null || !CanEdit(user)) return;
		var order = LobbyProfiles.DisplayOrder;
		// Starting merges the earned tiers with the saved preference into a mask, and the last
		// display-order tier found in that mask becomes both preview and selection.
		var starting = order.Starting(LobbyProfiles.Earned(user), LobbyProfiles.Preference(user));
		preview = selection = order.Tiers.Last(e => (starting & e) != 0);
		Draw();
	}

	private void Draw()
	{
		// Each Draw tears down the previous popup, so every tile click rebuilds the dialog from
		// the current preview and selection.
		Close();
		var user = User;
		if (user is null || !CanEdit(user)) return;
		var order = LobbyProfiles.DisplayOrder;
		var earned = LobbyProfiles.Earned(user);
		// Passing 0 as the preference yields the mask of tiers the user may start with, which
		// decides which tiles are unlocked.
		var allowedMask = order.Starting(earned, 0);
		// The popup is its own overlay canvas with sorting order 100 and a 1920x1080 reference
		// scale, separate from the character select canvas.
		popup = new GameObject("Gartatia Essence Selection dialog", typeof(RectTransform), typeof(Canvas)).GetComponent<RectTransform>();
		popup.gameObject.layer = button.gameObject.layer;
		var canvas = popup.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 100;
		var scaler = popup.gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new(1920, 1080); scaler.matchWidthOrHeight = .5f;
		popup.gameObject.AddComponent<GraphicRaycaster>();
		// The backdrop anchors match this user's camera viewport, so in split screen the dialog
		// covers only this player's region; a zero or negative size falls back to the full screen.
		var viewport = user.cameraRigController ? user.cameraRigController.viewport : new Rect(0, 0, 1, 1);
		if (viewport.width <= 0 || viewport.height <= 0) viewport = new(0, 0, 1, 1);
		var backdrop = Box(popup, "Backdrop", viewport.xMin, viewport.yMin, viewport.xMax, viewport.yMax, new(0, 0, 0, .78f));
		var panel = Box(backdrop, "Essences", .19f, .15f, .81f, .86f, surface);
		Text(panel, "Essence Selection", .05f, .83f, .95f, .97f, 36f);
		Color[] colors = { new(.38f, .27f, .58f), new(.55f, .19f, .24f), new(.48f, .22f, .55f), new(.22f, .37f, .53f) };
		string[] symbols = { "☾", "♦", "✦", "✧" };
		for (var i = 0; i < 4; i++)
		{
			var tier = order.Tiers[i]; var allowed = (allowedMask & tier) != 0;
			// Tiles step by .232 and are .214 wide, so the fourth tile spans .741 to .955.
			var box = Box(panel, "Preview " + tier, .045f + i * .232f, .59f, .259f + i * .232f, .81f, tier == preview ? gold : tile);
			// Colours and symbols are indexed by the tier's position in
			// EssenceProgression.Essences, not by its tile position in the display order.
			Text(Box(box, "Tier", .015f, .025f, .985f, .975f, allowed ? colors[Array.IndexOf(EssenceProgression.Essences.ToArray(), tier)] : tile),
				$"{symbols[Array.IndexOf(EssenceProgression.Essences.ToArray(), tier)]}  {EssenceOrder.Name(tier)}\n{(!allowed ? "Locked" : tier == selection ? "Selected" : "Unlocked")}",
				.01f, .04f, .99f, .96f, 23f);
			// Any tile can be previewed, but only an allowed one replaces the selection.
			Click(box, () => { preview = tier; if (allowed) selection = tier; Draw(); });
		}
		string[] descriptions = {
			"Perception, mobility and shadow familiars.",
			"Recovery, bleeding and blood magic.",
			"Apply and manipulate afflictions.",
			"Escalate afflictions and execute enemies."
		};
		var abilityText = string.Join("  •  ", AbilityCatalog.All.Where(a => a.Essence == preview).Select(a => a.Name + (a.InitialGift ? " (gift)" : "")));
		// The access line lists every tier included when the previewed tier is used as the
		// preference.
		var previewMask = order.Starting(earned, preview);
		var essenceAllowed = (allowedMask & preview) != 0;
		var access = essenceAllowed
			? "Starts with " + string.Join(" + ", order.Tiers.Where(e => (previewMask & e) != 0).Select(EssenceOrder.Name)) + "."
			: preview == Essence.Doom ? "Clear Elite Endurance to unlock Doom." : "Complete the preceding mastery to unlock this starter.";
		Text(panel, descriptions[Array.IndexOf(EssenceProgression.Essences.ToArray(), preview)] + "\n\n" + abilityText +
			"\n\n" + access + " Each Essence grants its first ability. Its four other abilities require Awakening Stones.", .07f, .20f, .93f, .58f, 25f);
		var cancel = Box(panel, "Cancel", .15f, .055f, .43f, .16f, tile);
		Text(cancel, "Cancel", 0, 0, 1, 1, 22f); Click(cancel, Close);
		// Confirm is active only while the previewed tier is allowed; since clicking an allowed
		// tile also selects it, Confirm then saves that same tier.
		var selected = (allowedMask & preview) != 0;
		var confirm = Box(panel, "Confirm", .48f, .055f, .86f, .16f, selected ? gold : tile);
		Text(confirm, selected ? "Confirm " + EssenceOrder.Name(selection) : "Locked", 0, 0, 1, 1, 22f);
		// CanEdit is checked again at click time because the lobby state can change while the
		// popup is open.
		if (selected) Click(confirm, () => { if (CanEdit(user)) LobbyProfiles.Save(user, selection); Close(); });
	}

	private void Close()
	{
		if (popup) { popup.gameObject.SetActive(false); Destroy(popup.gameObject); popup = null; }
	}

	private static bool DisplaysGartatia(LoadoutPanelController panel, LocalUser user)
	{
		if (!panel || !panel.isActiveAndEnabled) return false;
		var display = ContractEvents.Read<object>(panel, "currentDisplayData");
		// The profile is matched by reference, and the body index must be Gartatia's registered body.
		return ReferenceEquals(ContractEvents.Read<UserProfile>(display, "userProfile"), user.userProfile) &&
			ContractEvents.Read<BodyIndex?>(display, "bodyIndex") == GartatiaPlugin.RegisteredBody;
	}

	/// <summary>
	/// Repeats Update's gating and adds the button being visible, so Open, Draw and Confirm refuse
	/// to act once the button would be hidden.
	/// </summary>
	private bool CanEdit(LocalUser user) => button && button.gameObject.activeInHierarchy && screen.readyButton &&
		screen.readyButton.gameObject.activeInHierarchy && DisplaysGartatia(loadout, user) && LobbyProfiles.IsSelected(user.currentNetworkUser);
	/// <summary>
	/// Hiding deactivates the button but keeps it for reuse; only OnDestroy destroys it.
	/// </summary>
	private void Hide() { Close(); if (button && button.gameObject.activeSelf) button.gameObject.SetActive(false); }
	private void OnDisable() => Hide();
	private void OnDestroy() { Close(); if (button) Destroy(button.gameObject); }
}
