// A stand-in for the host, not the host: the game's HUD, lobby screens, per-user event systems and camera rig. Rendering does nothing; the objects and their state exist. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace RoR2
{
    /// <summary>A local user's camera: the scene camera and the part of the screen it draws to.</summary>
    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam; public Rect viewport = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace RoR2.UI
{
    /// <summary>The game's HUD font (one font asset, made once).</summary>
    public static class StandInFont
    {
        static TMP_FontAsset s_Font;
        public static TMP_FontAsset Default => s_Font ? s_Font : s_Font = TMP_FontAsset.StandInCreate("HUDFont");
    }

    /// <summary>A local user's UI event system: what is selected and how many screens want the cursor.</summary>
    public class MPEventSystem : EventSystem
    {
        public LocalUser localUser; public int cursorOpenerCount;
        public bool isCursorVisible => cursorOpenerCount > 0;
    }

    public class MPEventSystemProvider : MonoBehaviour
    {
        public MPEventSystem fallBackEventSystem;
        public MPEventSystem eventSystem => fallBackEventSystem;
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystemProvider eventSystemProvider;
        public MPEventSystem eventSystem => eventSystemProvider ? eventSystemProvider.eventSystem : GetComponentInParent<MPEventSystemProvider>()?.eventSystem;
    }

    /// <summary>While enabled, counts toward its event system's cursor openers.</summary>
    public class CursorOpener : MonoBehaviour
    {
        public bool forceCursorForGamePad;
        MPEventSystem opened;
        void OnEnable()
        {
            var locator = GetComponent<MPEventSystemLocator>() ?? GetComponentInParent<MPEventSystemLocator>();
            opened = locator ? locator.eventSystem : null;
            if (opened) opened.cursorOpenerCount++;
        }
        void OnDisable() { if (opened) opened.cursorOpenerCount = Math.Max(0, opened.cursorOpenerCount - 1); opened = null; }
    }

    public class MPButton : Button { }

    /// <summary>
    /// Only holds its slot, image and text here, and nothing updates them, unlike the game's
    /// SkillIcon, which refreshes its icon and cooldown text from the viewed body's skill each
    /// frame.
    /// </summary>
    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public Image iconImage; public TextMeshProUGUI cooldownText;
    }

    public class EquipmentIcon : MonoBehaviour { public Image iconImage; }

    /// <summary>
    /// An empty body here, so nothing fills or moves the bar, unlike the game's HealthBar, which
    /// follows the health of its source every frame.
    /// </summary>
    public class HealthBar : MonoBehaviour { }

    /// <summary>Where the chat log is shown.</summary>
    public class ChatBox : MonoBehaviour { }

    /// <summary>
    /// A local user's in-game HUD. Host part: <c>HUD.StandInCreate(localUser)</c> builds one (canvas, main container, four skill icons,
    /// an equipment icon, health bar, chat box, scoreboard panel, event system and camera rig) following the user's master.
    /// </summary>
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> s_Instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = new ReadOnlyCollection<HUD>(s_Instances);
        public GameObject mainContainer; public GameObject scoreboardPanel; public Canvas canvas;
        public SkillIcon[] skillIcons = Array.Empty<SkillIcon>(); public EquipmentIcon[] equipmentIcons = Array.Empty<EquipmentIcon>(); public HealthBar healthBar;
        public CameraRigController cameraRigController; public MPEventSystemProvider eventSystemProvider; public LocalUser localUserViewer;
        public CharacterMaster targetMaster { get; set; }

        public static bool IsScoreboardActive(LocalUser localUser) => s_Instances.Any(h => h && h.localUserViewer == localUser && h.scoreboardPanel && h.scoreboardPanel.activeSelf);

        void OnEnable() { if (!s_Instances.Contains(this)) s_Instances.Add(this); }
        void OnDisable() { s_Instances.Remove(this); }
        void Update() { if (localUserViewer != null) targetMaster = localUserViewer.cachedMaster; }

        public static HUD StandInCreate(LocalUser localUser)
        {
            var root = new GameObject("HUDSimple", typeof(RectTransform));
            root.SetActive(false);
            var canvas = root.AddComponent<Canvas>();
            var events = new GameObject("MPEventSystem(" + (localUser?.id ?? 0) + ")").AddComponent<MPEventSystem>();
            events.localUser = localUser;
            if (localUser != null) localUser.eventSystem = events;
            var provider = root.AddComponent<MPEventSystemProvider>(); provider.fallBackEventSystem = events;
            var camera = new GameObject("CameraRig").AddComponent<CameraRigController>();
            camera.sceneCam = new GameObject("Scene Camera").AddComponent<Camera>(); camera.sceneCam.gameObject.tag = "MainCamera"; camera.sceneCam.transform.SetParent(camera.transform, false);
            if (localUser != null) localUser.cameraRigController = camera;
            GameObject Child(string name, Transform parent) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false); return go; }
            var main = Child("MainContainer", root.transform);
            var bottom = Child("BottomRightCluster", main.transform);
            var font = StandInFont.Default;
            var icons = new List<SkillIcon>();
            foreach (var slot in new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special })
            {
                var go = Child("Skill" + ((int)slot + 1) + "Root", bottom.transform);
                var icon = go.AddComponent<SkillIcon>(); icon.targetSkillSlot = slot;
                icon.iconImage = Child("IconImage", go.transform).AddComponent<Image>();
                icon.cooldownText = Child("CooldownText", go.transform).AddComponent<TextMeshProUGUI>(); icon.cooldownText.font = font;
                icons.Add(icon);
            }
            var eq = Child("EquipmentSlot", bottom.transform).AddComponent<EquipmentIcon>();
            eq.iconImage = Child("IconImage", eq.transform).AddComponent<Image>();
            var health = Child("HealthbarRoot", main.transform).AddComponent<HealthBar>();
            Child("ChatBox", main.transform).AddComponent<ChatBox>();
            var scoreboard = Child("ScoreboardPanel", main.transform); scoreboard.SetActive(false);
            var hud = root.AddComponent<HUD>();
            hud.mainContainer = main; hud.scoreboardPanel = scoreboard; hud.canvas = canvas; hud.skillIcons = icons.ToArray(); hud.equipmentIcons = new[] { eq };
            hud.healthBar = health; hud.cameraRigController = camera; hud.eventSystemProvider = provider; hud.localUserViewer = localUser;
            root.SetActive(true);
            return hud;
        }
    }

    /// <summary>The lobby's survivor screen for one local user.</summary>
    public class CharacterSelectController : MonoBehaviour
    {
        public MPButton readyButton; public TextMeshProUGUI survivorDescription; public MPEventSystem eventSystem;
        private LocalUser localUser;
        /// <summary>Picks a survivor from the list; a locked one (its unlockable not in this user's profile) can't be picked.</summary>
        public void SelectSurvivor(SurvivorDef survivor)
        {
            if (survivor && survivor.unlockableDef && localUser?.userProfile?.HasUnlockable(survivor.unlockableDef) != true) return;
            if (localUser?.currentNetworkUser) localUser.currentNetworkUser.SetSurvivorPreferenceClient(survivor);
            if (survivorDescription) survivorDescription.text = survivor ? Language.GetString(survivor.descriptionToken) : "";
        }
        /// <summary>Host part: the lobby screen of a local user, with its ready button and texts.</summary>
        public static CharacterSelectController StandInCreate(LocalUser user)
        {
            var go = new GameObject("CharacterSelectUI", typeof(RectTransform));
            go.SetActive(false);
            var c = go.AddComponent<CharacterSelectController>();
            c.localUser = user; c.eventSystem = user?.eventSystem;
            GameObject Child(string name) { var g = new GameObject(name, typeof(RectTransform)); g.transform.SetParent(go.transform, false); return g; }
            c.readyButton = Child("ReadyButton").AddComponent<MPButton>();
            c.survivorDescription = Child("SurvivorDescription").AddComponent<TextMeshProUGUI>(); c.survivorDescription.font = StandInFont.Default;
            go.SetActive(true);
            return c;
        }
    }

    /// <summary>The loadout rows shown for a user's selected body.</summary>
    public class LoadoutPanelController : MonoBehaviour
    {
        public struct DisplayData { public UserProfile userProfile; public BodyIndex bodyIndex; }
        public class RowAllocator { public RectTransform containerTransform; }
        private RectTransform rowContainer;
        private RowAllocator rowAllocator = new RowAllocator();
        private DisplayData currentDisplayData;
        public static LoadoutPanelController StandInCreate(Transform parent, UserProfile profile, BodyIndex body)
        {
            var go = new GameObject("LoadoutPanel", typeof(RectTransform));
            if (parent) go.transform.SetParent(parent, false);
            var panel = go.AddComponent<LoadoutPanelController>();
            var rows = new GameObject("Rows", typeof(RectTransform)); rows.transform.SetParent(go.transform, false);
            panel.rowContainer = (RectTransform)rows.transform; panel.rowAllocator.containerTransform = panel.rowContainer;
            panel.currentDisplayData = new DisplayData { userProfile = profile, bodyIndex = body };
            return panel;
        }
    }
}
