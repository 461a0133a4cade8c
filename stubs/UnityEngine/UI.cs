// Stand-in for the Unity engine's UI: UnityEngine.Events (UnityAction, UnityEvent), RectTransform and
// UnityEngine.UI (Graphic, Image, Selectable, Button, ScrollRect, RectMask2D). No drawing: the objects hold
// their state; ScrollRect scrolls its content by the mouse wheel; buttons are clicked through onClick.Invoke().
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (UnityAction a in m_calls.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in m_calls.ToArray()) a(arg0); }
    }
}

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // The parent's size: its rect, or the screen for a root (canvas) rect.
        private Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);

        // Relative to the pivot, as in the engine.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

    }

}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    [RequireComponent(typeof(RectTransform))]
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class RectMask2D : UIBehaviour { }

    // A vertical/horizontal scroll view: the content's anchored position is the scroll offset, kept within the content's
    // overflow of the viewport. The wheel scrolls every live, vertical scroll rect (the stand-in has no pointer).
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        private Vector2 ViewSize => (viewport != null ? viewport : transform as RectTransform)?.rect.size ?? Vector2.zero;
        private float Overflow(int axis) => content == null ? 0f : Mathf.Max(0f, content.rect.size[axis] - ViewSize[axis]);

        public float verticalNormalizedPosition
        {
            get { float o = Overflow(1); return o <= 0f ? 1f : 1f - content.anchoredPosition.y / o; }
            set
            {
                if (content == null) return;
                Vector2 p = content.anchoredPosition;
                p.y = (1f - Mathf.Clamp01(value)) * Overflow(1);
                SetContent(p);
            }
        }

        private void SetContent(Vector2 p)
        {
            // Clamps at once, unlike Unity's ScrollRect, whose default elastic movement and
            // inertia let the content go past its limits and glide back.
            p.y = Mathf.Clamp(p.y, 0f, Overflow(1));
            p.x = Mathf.Clamp(p.x, -Overflow(0), 0f);
            if (p == content.anchoredPosition) return;
            content.anchoredPosition = p;
            // This stub always reports x as 0; Unity passes the full normalizedPosition.
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }

        private void Update()
        {
            float wheel = Input.mouseScrollDelta.y;
            if (wheel == 0f || content == null || !IsActive()) return;
            Vector2 p = content.anchoredPosition;
            if (vertical) p.y -= wheel * scrollSensitivity;
            else if (horizontal) p.x += wheel * scrollSensitivity;
            SetContent(p);
        }
    }
}
