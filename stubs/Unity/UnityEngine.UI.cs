// Stand-in for uGUI's UnityEngine.UI: graphics, selectables (Button, Toggle, Slider, InputField), ScrollRect, layout, raycaster.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public virtual bool IsInteractable()
        {
            return interactable;
        }

        /// <summary>The previous active, interactable Selectable under the same root, in hierarchy order.</summary>
        public virtual Selectable FindSelectableOnUp()
        {
            return FindInOrder(-1);
        }

        /// <summary>The next active, interactable Selectable under the same root, in hierarchy order.</summary>
        public virtual Selectable FindSelectableOnDown()
        {
            return FindInOrder(1);
        }

        Selectable FindInOrder(int step)
        {
            Transform root = transform;
            while (root.parent != null)
            {
                root = root.parent;
            }
            Selectable[] all = root.GetComponentsInChildren<Selectable>(false);
            int i = Array.IndexOf(all, this);
            if (i < 0)
            {
                return null;
            }
            for (i += step; i >= 0 && i < all.Length; i += step)
            {
                if (all[i].IsActive() && all[i].IsInteractable())
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>Called by EventSystem.SetSelectedGameObject when this object becomes selected.</summary>
        public virtual void OnSelect(BaseEventData eventData) { }

        /// <summary>Called by EventSystem.SetSelectedGameObject when another object is selected.</summary>
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A click: runs onClick if the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();

        bool on;

        /// <summary>Setting it fires onValueChanged only on a real change.</summary>
        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value)
                {
                    return;
                }
                on = value;
                onValueChanged.Invoke(on);
            }
        }

        /// <summary>A click: flips isOn if the toggle is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        float current;

        /// <summary>Clamped to Unity's default range 0..1; fires onValueChanged only on a real change.</summary>
        public virtual float value
        {
            get { return current; }
            set
            {
                float v = Math.Clamp(value, 0f, 1f);
                if (v == current)
                {
                    return;
                }
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable { }

    public class InputField : Selectable
    {
        /// <summary>Focuses the field: it becomes the EventSystem's selected object.</summary>
        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
            {
                EventSystem.current.SetSelectedGameObject(gameObject, null);
            }
        }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        Vector2 position = new Vector2(0f, 1f);
        Vector2 dragStart;
        Vector2 dragStartPosition;

        /// <summary>
        /// 0..1 on each axis; y 1 is the top and 0 the bottom, as in Unity. Setting it fires
        /// onValueChanged only on a real change.
        /// </summary>
        public Vector2 normalizedPosition
        {
            get { return position; }
            set
            {
                Vector2 v = new Vector2(Math.Clamp(value.x, 0f, 1f), Math.Clamp(value.y, 0f, 1f));
                if (v.x == position.x && v.y == position.y)
                {
                    return;
                }
                position = v;
                onValueChanged.Invoke(v);
            }
        }

        public float verticalNormalizedPosition
        {
            get { return position.y; }
            set { normalizedPosition = new Vector2(position.x, value); }
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            dragStart = eventData.position;
            dragStartPosition = position;
        }

        /// <summary>
        /// Dragging up by the overflow of the content over the view (their rect heights) scrolls
        /// from top to bottom; with no overflow nothing moves.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            RectTransform view = GetComponent<RectTransform>();
            if (content == null || view == null)
            {
                return;
            }
            float overflow = content.rect.height - view.rect.height;
            if (overflow > 0f)
            {
                verticalNormalizedPosition = dragStartPosition.y - (eventData.position.y - dragStart.y) / overflow;
            }
        }

        public virtual void OnEndDrag(PointerEventData eventData) { }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; } = Vector2.zero;
    }

    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
    }

    public class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>
        /// Appends the active, enabled Graphics under this raycaster whose world rect (screen
        /// pixels, as on an overlay canvas) holds the position, front-most (last in hierarchy
        /// order) first. A Graphic whose rect has no area is never hit.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            if (eventData == null || resultAppendList == null)
            {
                return;
            }
            Graphic[] graphics = GetComponentsInChildren<Graphic>(false);
            Vector3[] corners = new Vector3[4];
            Vector2 p = eventData.position;
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                RectTransform rt = graphics[i].GetComponent<RectTransform>();
                if (!graphics[i].IsActive() || rt == null)
                {
                    continue;
                }
                rt.GetWorldCorners(corners);
                float minX = Math.Min(Math.Min(corners[0].x, corners[1].x), Math.Min(corners[2].x, corners[3].x));
                float maxX = Math.Max(Math.Max(corners[0].x, corners[1].x), Math.Max(corners[2].x, corners[3].x));
                float minY = Math.Min(Math.Min(corners[0].y, corners[1].y), Math.Min(corners[2].y, corners[3].y));
                float maxY = Math.Max(Math.Max(corners[0].y, corners[1].y), Math.Max(corners[2].y, corners[3].y));
                if (maxX > minX && maxY > minY && p.x >= minX && p.x <= maxX && p.y >= minY && p.y <= maxY)
                {
                    resultAppendList.Add(new RaycastResult { gameObject = graphics[i].gameObject });
                }
            }
        }
    }
}
