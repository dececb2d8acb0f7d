using System;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ivy
{
    public class Screen : MonoBehaviour
    {
        protected bool copyPasteActive = false;
        protected bool focusOnFirstInput = false;
        
        // Start is called before the first frame update
        public virtual void Start()
        {
            if (focusOnFirstInput)
            {
                // Focus moves 0.1 s after Start rather than in it; with nothing selected,
                // MoveFocus picks the first Selectable.
                Observable.Timer(TimeSpan.FromSeconds(0.1f)).Subscribe(_ =>
                {
                    MoveFocus(false);
                });
            }
        }

        // Update is called once per frame
        public virtual void Update()
        {
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                MoveFocus(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            }

            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.LeftControl)) //PASTE gamepad point right
            {
                // GetComponentInParent starts from the parent itself, so any active enclosing
                // Screen takes over this input, and its child search also reaches this Screen's
                // fields. A Screen on a root object has no parent and handles it itself.
                var parent = transform.parent?.GetComponentInParent<Ivy.Screen>();
                if (parent != null && parent.gameObject.activeSelf)
                {
                    //If the game object have "Screen" parent
                    // This component action will be overrode by the parent paste and no action is needed
                    return;
                }

                var fields = transform.GetComponentsInChildren<TMP_InputField>();
                foreach (var field in fields)
                {
                    if (field.isFocused && !copyPasteActive)
                    {
                        // The flag is set only for the duration of the dialog call, so a call made
                        // during it skips every field.
                        copyPasteActive = true;
                        field.text = WebGL.CopyPasteDialog("Copy/paste text", field.text);
                        copyPasteActive = false;
                    }
                }
            }
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void MoveFocus(bool backwards)
        {
            Selectable next = null;

            // With nothing selected, the first Selectable in hierarchy order is chosen even when
            // moving backwards.
            if (EventSystem.current.currentSelectedGameObject == null)
            {
                //Get the first InputField to focus
                var allInputs = GetComponentsInChildren<Selectable>();
                if (allInputs.Length > 0)
                {
                    next = allInputs[0];
                }
            }
            else if (backwards)
            {
                // Shift+Tab follows the Selectable's Up navigation and Tab its Down navigation.
                next = EventSystem
                    .current
                    .currentSelectedGameObject
                    .GetComponent<Selectable>()
                    .FindSelectableOnUp();
            }
            else
            {
                next = EventSystem
                    .current
                    .currentSelectedGameObject
                    .GetComponent<Selectable>()
                    .FindSelectableOnDown();
            }

            if (next != null)
            {
                var inputField = next.GetComponent<InputField>();
                if (inputField != null)
                {
                    // Necessary only for inputs
                    inputField.ActivateInputField();
                }

                EventSystem.current.SetSelectedGameObject(next.gameObject, new BaseEventData(EventSystem.current));
            }
        }
        /// <summary>
        /// Trigger validation on all TMP_InputFields and returns true if all inputfields are valid.
        /// </summary>
        /// <returns>True if all valid</returns>
        public bool Validate()
        {
            bool success = true;
            // Inactive fields are skipped.
            FieldValidation[] fields = GetComponentsInChildren<FieldValidation>(false);
            foreach (FieldValidation field in fields)
            {
                FieldStatus status = field.Validate();
                if (!status.Success)
                {
                    // success is still true only before the first failure, so only the first
                    // failing field can take focus; if that field has focusOnFail off, no field is
                    // focused.
                    if (success && field.focusOnFail)
                    {
                        // Will focus on first field
                        field.InputField.ActivateInputField();
                    }
                    success = false;
                }
            }
            return success;
        }
    }
}
