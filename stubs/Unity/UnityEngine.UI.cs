// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; }
    }
    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; }
        public virtual Selectable FindSelectableOnUp() { throw null; }
        public virtual Selectable FindSelectableOnDown() { throw null; }
    }
    public class Toggle : Selectable
    {
        public bool isOn { get; set; }
    }
    public class Slider : Selectable
    {
        public virtual float value { get; set; }
    }
    public class Scrollbar : Selectable { }
    public class InputField : Selectable
    {
        public void ActivateInputField() { }
    }
    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollRectEvent onValueChanged { get; set; }
    }
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; }
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; }
        public Vector2 spacing { get; set; }
    }
    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
    }
    public class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution { get; set; }
    }
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, System.Collections.Generic.List<RaycastResult> resultAppendList) { }
    }
}
