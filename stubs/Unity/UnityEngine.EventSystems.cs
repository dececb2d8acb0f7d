// Stand-in for uGUI's UnityEngine.EventSystems: EventSystem (selection), raycasters, event data, handler interfaces.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        /// <summary>Enabled and in an active hierarchy, as Unity's IsActive.</summary>
        public virtual bool IsActive()
        {
            return enabled && gameObject.activeInHierarchy;
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;
        bool selecting;

        /// <summary>
        /// The first enabled EventSystem. A Unity scene with UI always has one; if none is enabled
        /// when the app asks, one is made on a new GameObject "EventSystem".
        /// </summary>
        public static EventSystem current
        {
            get
            {
                // Unity returns null when no EventSystem is enabled, and this stub makes one
                // instead.
                if (systems.Count == 0)
                {
                    EventSystem made = new GameObject("EventSystem").AddComponent<EventSystem>();
                    if (!systems.Contains(made))
                    {
                        systems.Insert(0, made);
                    }
                }
                return systems[0];
            }
            set
            {
                systems.Remove(value);
                if (value != null)
                {
                    systems.Insert(0, value);
                }
            }
        }

        public GameObject currentSelectedGameObject
        {
            get { return selected; }
        }

        /// <summary>
        /// Selects the object: OnDeselect on the old one's Selectable, then OnSelect on the new one's.
        /// A selection made while one is being made is ignored, as in Unity.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selecting || selected == this.selected)
            {
                return;
            }
            selecting = true;
            try
            {
                GameObject old = this.selected;
                BaseEventData data = pointer ?? new BaseEventData(this);
                // Only one Selectable on each object hears the change here, while Unity sends
                // OnDeselect and OnSelect to every component on the object that handles them.
                Selectable oldSelectable = old != null ? old.GetComponent<Selectable>() : null;
                if (oldSelectable != null)
                {
                    oldSelectable.OnDeselect(data);
                }
                this.selected = selected;
                Selectable newSelectable = selected != null ? selected.GetComponent<Selectable>() : null;
                if (newSelectable != null)
                {
                    newSelectable.OnSelect(data);
                }
            }
            finally
            {
                selecting = false;
            }
        }

        protected override void OnEnable()
        {
            if (!systems.Contains(this))
            {
                systems.Add(this);
            }
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public abstract class AbstractEventData { }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// The event system argument is dropped and nothing is kept, unlike Unity, which stores it
        /// for the data's selectedObject and currentInputModule.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public bool dragging { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
}
