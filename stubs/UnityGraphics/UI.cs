// A stand-in for the host, not the host: the engine's UI (RectTransform, Canvas, UnityEngine.UI, UnityEngine.EventSystems). Only the members the plug-in calls.
// Rect layout is computed for real (anchors, offsets, pivot inside the parent's rect; a root canvas spans the screen); nothing is drawn
// and no pointer raycasts happen.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);
        // The anchor reference point used when localPosition was last written: anchoredPosition is localPosition minus it.
        Vector2 m_Reference;
        RectTransform() { }

        RectTransform ParentRect => parent as RectTransform;
        Rect ParentRectValue => ParentRect ? ParentRect.rect : new Rect(0, 0, 0, 0);
        Vector2 Reference() { var p = ParentRectValue; return p.min + Vector2.Scale(p.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot)); }
        void Write(Vector2 xy) { var p = localPosition; p.x = xy.x; p.y = xy.y; localPosition = p; }
        void Relayout() { var a = anchoredPosition; m_Reference = Reference(); Write(m_Reference + a); RelayoutChildren(); }
        void RelayoutChildren() { foreach (Transform child in this) if (child is RectTransform r) r.Relayout(); }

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
            m_Reference = Vector2.zero; localPosition = position; localScale = scale; localRotation = rotation;
            if (changed) RelayoutChildren();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => !(transform.parent && transform.parent.GetComponentInParent<Canvas>(true));
        void OnEnable() => Drive();

        // A root canvas (an overlay: no other mode is set) spans the screen in pixel space.
        internal static void DriveRoot(RectTransform rt) { var c = rt.GetComponent<Canvas>(); if (c && c.isActiveAndEnabled) c.Drive(); }
        bool m_Driving;
        void Drive()
        {
            if (m_Driving || !(transform is RectTransform rt) || !isRootCanvas) return;
            m_Driving = true;
            try
            {
                var scaler = GetComponent<UI.CanvasScaler>(); float s = scaler ? scaler.Computed() : 1f; var size = new Vector2(Screen.width / s, Screen.height / s);
                rt.Drive(size, new Vector3(Screen.width / 2f, Screen.height / 2f, 0f), new Vector3(s, s, s), Quaternion.identity);
            }
            finally { m_Driving = false; }
        }
    }

    public sealed class CanvasRenderer : Component
    {
        // The mesh is drawn, and nothing is drawn here: it is not kept.
        public void SetMesh(Mesh mesh) { }
    }

    public static class RectTransformUtility
    {
        // A screen point meets the rectangle's plane straight on, as for an overlay (the only canvas mode set).
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            // The camera argument is ignored, and the ray always runs straight along +z from the
            // screen point; Unity casts through the camera when one is given.
            var ray = new Ray(new Vector3(screenPoint.x, screenPoint.y, -100000f), Vector3.forward);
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
            foreach (var cam in Camera.allCameras) cam.Render();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        GameObject m_Selected;
        public GameObject currentSelectedGameObject => m_Selected ? m_Selected : null;
        public void SetSelectedGameObject(GameObject selected) => m_Selected = selected;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white; Material m_Material;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        /// <summary>
        /// Starts false here, while Unity's Graphic starts with raycastTarget on; this stub runs no
        /// raycasts in any case.
        /// </summary>
        public virtual bool raycastTarget { get; set; }
        public virtual Material material { get => m_Material ? m_Material : Material.DefaultUI; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
    }
    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>
        /// Only invokes onClick; Unity's Button also runs its pressed-state transition on submit.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && interactable) onClick.Invoke(); }
    }

    public class InputField : Selectable
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; }
        public float minHeight { get; set; }
        public float preferredHeight { get; set; }
        public float flexibleWidth { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        /// <summary>
        /// Starts at zero here, so ScaleWithScreenSize without a set resolution gives a scale that
        /// is not finite; Unity's default reference resolution is 800 by 600.
        /// </summary>
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
        // The canvas scale the settings give for the current screen size.
        internal float Computed()
        {
            // Only width-or-height matching is modelled. ConstantPixelSize always gives 1 because
            // the stub has no scaleFactor, and Unity's Expand and Shrink match modes have no
            // counterpart here.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight));
        }
    }
}
