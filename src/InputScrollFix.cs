using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ivy
{
    /// <summary>
    /// Allows text input and scrolling in a scroll view that contains a text input at the same time.
    /// </summary>
    public class InputScrollFix : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerClickHandler
    {
        ScrollRect _scrollRect;
        TMP_InputField _input;
        bool _isDragging;

        void Start()
        {
            _scrollRect = GetComponentInParent<ScrollRect>();
            _input = GetComponent<TMP_InputField>();
            // do not allow input by default - only via click
            _input.DeactivateInputField();
            // Disabling the field stops a touch that starts a scroll from focusing it and opening
            // the keyboard.
            _input.enabled = false;
        }

        public void OnBeginDrag(PointerEventData data)
        {
            if (_scrollRect != null && _input != null)
            {
                _isDragging = true;
                _input.DeactivateInputField();
                // A drag hides the keyboard at once, so scrolling is never mistaken for typing.
                _input.enabled = false;

                // The field consumes drag events, so they are forwarded by hand to the parent
                // ScrollRect to keep scrolling working.
                _scrollRect.SendMessage("OnBeginDrag", data);
            }
        }

        public void OnEndDrag(PointerEventData data)
        {
            if (_scrollRect != null && _input != null)
            {
                _isDragging = false;

                _scrollRect.SendMessage("OnEndDrag", data);
            }
        }

        public void OnDrag(PointerEventData data)
        {
            if (_scrollRect != null && _input != null)
            {
                _scrollRect.SendMessage("OnDrag", data);
            }
        }

        public void OnPointerClick(PointerEventData data)
        {
            // Ignored while dragging or when there is no ScrollRect or input field.
            if (!(_scrollRect != null && _input != null && !_isDragging))
            {
                return;
            }
            // Pointer click handler would also be called at the end of a drag - we need to ignore this case
            if (data.dragging)
            {
                return;
            }

            // The field is enabled only on a real tap, then focused.
            _input.enabled = true;
            _input.ActivateInputField();
        }
    }
}
