using TMPro;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Checks the TMP_InputField on its GameObject by the rules the scene sets, and shows why it
    /// fails in errorText, if one is set.
    /// </summary>
    public class FieldValidation : MonoBehaviour
    {
        #region Editor data
        public bool required = true;
        /// <summary>
        /// When set, the text must equal this field's text (e.g. a password confirmation).
        /// </summary>
        public TMP_InputField matchField = null;
        public bool focusOnFail = true;
        public TMP_Text errorText = null;
        #endregion

        protected TMP_InputField inputField;

        public TMP_InputField InputField
        {
            get
            {
                if (inputField == null)
                {
                    inputField = GetComponent<TMP_InputField>();
                }
                return inputField;
            }
        }

        public virtual FieldStatus Validate()
        {
            string text = InputField != null && InputField.text != null ? InputField.text : "";
            if (required && text.Trim().Length == 0)
            {
                return Fail(Dictionary.Translate("This field is required!"));
            }
            if (matchField != null && !text.Equals(matchField.text ?? ""))
            {
                return Fail(Dictionary.Translate("Passwords do not match!"));
            }
            return Succeed();
        }

        protected FieldStatus Succeed()
        {
            if (errorText != null)
            {
                errorText.text = "";
            }
            return new FieldStatus(true);
        }

        /// <summary>
        /// message is already translated.
        /// </summary>
        protected FieldStatus Fail(string message)
        {
            if (errorText != null)
            {
                errorText.text = message;
            }
            return new FieldStatus(false);
        }
    }
}
