// A stand-in for the host, not the host: the engine's UI (RectTransform, Canvas, UnityEngine.UI, UnityEngine.EventSystems). Only the members the plug-in calls.
// Rect layout is computed for real (anchors, offsets, pivot inside the parent's rect; a root canvas spans the screen); nothing is drawn
// and no pointer raycasts happen: events reach handlers through ExecuteEvents.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);
        // The anchor reference point used when localPosition was last written: anchoredPosition is localPosition minus it.
        Vector2 m_Reference;
        Vector3 m_Written;
        RectTransform() { }

        RectTransform ParentRect => parent as RectTransform;
        Rect ParentRectValue => ParentRect ? ParentRect.rect : new Rect(0, 0, 0, 0);
        Vector2 Reference() { var p = ParentRectValue; return p.min + Vector2.Scale(p.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot)); }
        void Write(Vector2 xy) { var p = localPosition; p.x = xy.x; p.y = xy.y; localPosition = p; m_Written = p; }
        void Relayout() { var a = anchoredPosition; m_Reference = Reference(); Write(m_Reference + a); RelayoutChildren(); }
        void RelayoutChildren() { foreach (Transform child in this) if (child is RectTransform r) r.Relayout(); }
        // Sent when the parent changes: a kept localPosition keeps the anchored values; a moved one (world position kept) is re-read.
        void OnTransformParentChanged()
        {
            if (localPosition == m_Written) Relayout();
            else { m_Reference = Reference(); m_Written = localPosition; RelayoutChildren(); }
        }

        public Vector2 anchorMin { get => m_AnchorMin; set { var a = anchoredPosition; m_AnchorMin = value; Rebase(a); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { var a = anchoredPosition; m_AnchorMax = value; Rebase(a); } }
        public Vector2 pivot { get => m_Pivot; set { var a = anchoredPosition; m_Pivot = value; Rebase(a); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; RelayoutChildren(); } }
        void Rebase(Vector2 anchored) { m_Reference = Reference(); Write(m_Reference + anchored); RelayoutChildren(); }
        public Vector2 anchoredPosition { get => (Vector2)localPosition - m_Reference; set { m_Reference = Reference(); Write(m_Reference + value); } }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set { var offset = value - offsetMin; var a = anchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot); m_SizeDelta -= offset; anchoredPosition = a; RelayoutChildren(); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set { var offset = value - offsetMax; var a = anchoredPosition + Vector2.Scale(offset, m_Pivot); m_SizeDelta += offset; anchoredPosition = a; RelayoutChildren(); }
        }
        public Rect rect
        {
            get
            {
                Canvas.DriveRoot(this);
                var size = Vector2.Scale(ParentRectValue.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
        internal void Drive(Vector2 size, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            m_AnchorMin = m_AnchorMax = Vector2.zero; m_Pivot = new Vector2(0.5f, 0.5f); bool changed = m_SizeDelta != size; m_SizeDelta = size;
            m_Reference = Vector2.zero; localPosition = position; m_Written = position; localScale = scale; localRotation = rotation;
            if (changed) RelayoutChildren();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static event WillRenderCanvases preWillRenderCanvases;
        public static void ForceUpdateCanvases() { preWillRenderCanvases?.Invoke(); willRenderCanvases?.Invoke(); }
        RenderMode m_Mode; Camera m_Camera; float m_Plane = 100f;
        public Canvas() { }
        public RenderMode renderMode { get => m_Mode; set { m_Mode = value; Drive(); } }
        public Camera worldCamera { get => m_Camera; set { m_Camera = value; Drive(); } }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => !(transform.parent && transform.parent.GetComponentInParent<Canvas>(true));
        public float scaleFactor
        {
            get { var scaler = GetComponent<UI.CanvasScaler>(); return isRootCanvas && m_Mode != RenderMode.WorldSpace && scaler ? scaler.Computed() : m_Scale; }
            set => m_Scale = value;
        }
        float m_Scale = 1f;
        void OnEnable() => Drive();

        // A root screen-space canvas spans the screen: overlay in pixel space, camera mode on a plane in front of its camera.
        internal static void DriveRoot(RectTransform rt) { var c = rt.GetComponent<Canvas>(); if (c && c.isActiveAndEnabled) c.Drive(); }
        bool m_Driving;
        void Drive()
        {
            if (m_Driving || m_Mode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            m_Driving = true;
            try
            {
                float s = scaleFactor; var size = new Vector2(Screen.width / s, Screen.height / s);
                if (m_Mode == RenderMode.ScreenSpaceCamera && m_Camera)
                {
                    var cam = m_Camera.transform; float worldHeight = m_Camera.orthographic ? m_Camera.orthographicSize * 2f : 2f * m_Plane * Mathf.Tan(m_Camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                    float k = worldHeight / size.y;
                    rt.Drive(size, cam.position + cam.forward * m_Plane, new Vector3(k, k, k), cam.rotation);
                }
                else rt.Drive(size, new Vector3(Screen.width / 2f, Screen.height / 2f, 0f), new Vector3(s, s, s), Quaternion.identity);
            }
            finally { m_Driving = false; }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        Mesh m_Mesh; readonly List<Material> m_Materials = new List<Material>();
        public void SetMesh(Mesh mesh) => m_Mesh = mesh;
        public void Clear() { m_Mesh = null; m_Materials.Clear(); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        // A screen point meets the rectangle's plane: straight on for an overlay (camera null), along the camera's ray otherwise.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            var ray = cam ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100000f), Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter)) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }

    // Frame callbacks of the renderer: the host part calls Render() when a test needs them.
    public static class StandInGraphics
    {
        public static void Render()
        {
            Canvas.ForceUpdateCanvases();
            foreach (var cam in Camera.allCameras.OrderBy(c => c.depth)) cam.Render();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual void Use() => m_Used = true;
    }
    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        readonly EventSystem m_EventSystem;
    }
    public struct RaycastResult
    {
        public float index;
        public void Clear() => this = default;
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera => null;
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject m_Selected;
        bool m_Selecting;
        public static EventSystem current { get => s_Systems.FirstOrDefault(s => s && s.isActiveAndEnabled); set { if (value) { s_Systems.Remove(value); s_Systems.Insert(0, value); } } }
        public GameObject currentSelectedGameObject => m_Selected ? m_Selected : null;
        protected virtual void OnEnable() { if (!s_Systems.Contains(this)) s_Systems.Add(this); }
        protected virtual void OnDisable() => s_Systems.Remove(this);
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        // Selection moves with OnDeselect to the old object and OnSelect to the new one.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_Selecting) { Debug.LogError("Attempting to select while already selecting an object."); return; }
            m_Selecting = true;
            try
            {
                if (selected == m_Selected) return;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
                m_Selected = selected;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_Selecting = false; }
        }
    }

    // Sends an event to the handlers on an object, the way the input module would after a raycast.
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        static IEnumerable<T> Handlers<T>(GameObject go) => go ? go.GetComponents<Component>().Where(c => !(c is Behaviour b) || b.isActiveAndEnabled).OfType<T>() : Enumerable.Empty<T>();
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target).ToList();
            foreach (var h in handlers) { try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); } }
            return handlers.Count > 0;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white; Material m_Material;
        public static Material defaultGraphicMaterial => Material.DefaultUI;
        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get => m_Material ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }
    }
    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_Override ? m_Override : m_Sprite; set => m_Override = value; }
        Sprite m_Override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        float m_Fill = 1f;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => overrideSprite ? overrideSprite.texture : base.mainTexture;
        public override void SetNativeSize() { var s = overrideSprite; if (s && rectTransform) { rectTransform.anchorMax = rectTransform.anchorMin; rectTransform.sizeDelta = s.rect.size / pixelsPerUnitMultiplier; } }
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        protected bool m_Hovered, m_Pressed, m_Selected;
        // A selectable under a CanvasGroup that is not interactable cannot be used, as in the engine.
        public virtual bool IsInteractable() => interactable && !GetComponentsInParent<CanvasGroup>().Any(g => !g.interactable);
        public virtual void OnPointerEnter(PointerEventData eventData) => m_Hovered = true;
        public virtual void OnPointerExit(PointerEventData eventData) => m_Hovered = false;
        public virtual void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_Pressed = true; }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_Pressed = false; }
        public virtual void OnSelect(BaseEventData eventData) => m_Selected = true;
        public virtual void OnDeselect(BaseEventData eventData) => m_Selected = false;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class InputField : Selectable
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera { get { var c = GetComponent<Canvas>(); return c && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null; } }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        // The canvas scale the settings give for the current screen size.
        internal float Computed()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            return screenMatchMode switch
            {
                ScreenMatchMode.Expand => Mathf.Min(w, h),
                ScreenMatchMode.Shrink => Mathf.Max(w, h),
                _ => Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight)),
            };
        }
    }
}
