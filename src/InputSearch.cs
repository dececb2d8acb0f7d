// This script is attached to the input text field for the search box.
// It adds a listener to the default Unity OnValueChanged listener to check if
// the field is empty, enabling and disabling the clear search (X) button.

using TMPro;
using UnityEngine;

namespace Ivy
{ 
    public class InputSearch : MonoBehaviour
    {
        public GameObject clearButton;
        public TMP_InputField searchText;

        private void OnEnable()
        {
            clearButton.SetActive(searchText.text.Length > 0);
            // Listens on this object's own input field, which may differ from searchText; the
            // check reads searchText.
            gameObject.GetComponent<TMP_InputField>().onValueChanged.AddListener(OnValueChanged);
        }

        public void OnValueChanged(string value)
        {
            if (searchText.text.Length > 0)
            {
                clearButton.SetActive(true);
            }
            else
            {
                clearButton.SetActive(false);
            }
        }

        public void OnClearButtonClick()
        {
            searchText.text = "";
            clearButton.SetActive(false);
        }

        private void OnDisable()
        {
            // Removed on disable so re-enabling does not stack duplicate listeners.
            gameObject.GetComponent<TMP_InputField>().onValueChanged.RemoveListener(OnValueChanged);
        }
    }
}
