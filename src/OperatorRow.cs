/*
 * Edits one operator in the operators list. The collapsed row shows index, name, role and active
 * state, and the editor changes name, numeric id, password, role, active flag and PIN. All edits
 * go to a clone of the stored record, so the database is untouched until OnSaveClick succeeds.
 * Saving validates through the parent OperatorScreen and writes to CloudDB. It then logs the
 * before and after versions and updates the local database, and also the signed-in operator when
 * that is the one edited.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class OperatorRow : RecordRow
    {
        public TextMeshProUGUI textName;
        public TextMeshProUGUI textRole;
        public TextMeshProUGUI pinLabel;
        public TMP_InputField nameInput;
        public TMP_InputField idInput;
        public TMP_InputField passInput;
        public TMP_Dropdown dropdownRole;
        public Toggle disableToggle;

        public GameObject imageNotActive;

        protected Operator op;
        protected OperatorScreen operatorScreen;

        [Singleton]
        public SubscriptionScreen subscriptionScreen;

        /// <summary>
        /// One generator, shared by every row, supplies the random bytes for PINs.
        /// </summary>
        private static readonly System.Security.Cryptography.RandomNumberGenerator pinRandom = System.Security.Cryptography.RandomNumberGenerator.Create();

        public override void Init(DBRecord record)
        {
            base.Init(record);
            // The parent screen is kept because RefreshFields and OnSaveClick call its Validate.
            operatorScreen = GetComponentInParent<OperatorScreen>();
        }

        protected override void InitRecord()
        {
            op = DBRecord.Clone<Operator>(record);

            // A record with pin 0 gets a fresh unused PIN on display, but the PIN is stored only
            // if the operator is saved.
            if (op.pin == 0)
            {
                OnGeneratePINClick();
            }

            textName.text = string.Format("{0}\n{1}", op.Index, op.name);
            disableToggle.isOn = op.active;
            imageNotActive.SetActive(!op.active);
            textRole.text = Dictionary.Translate(op.role.ToString());
        }

        protected override void FillFields()
        {
            pinLabel.text = op.pin.ToString();
            nameInput.text = op.name;
            passInput.text = op.pass.ToString();
            idInput.text = op.pid.ToString();

            string[] names = System.Enum.GetNames(typeof(Operator.Role));
            List<string> roles = new List<string>();
            foreach (var name in names)
            {
                roles.Add(Dictionary.Translate(name));
            }

            dropdownRole.options.Clear();
            dropdownRole.AddOptions(roles);

            // The options follow Enum.GetNames order, so casting role to int selects the right
            // entry only while the enum values run 0, 1, 2 and so on in declared order.
            dropdownRole.value = (int)op.role;

            // The operator whose id is "op0" keeps its role fixed.
            if(!string.IsNullOrEmpty(op.id) && op.id.Equals("op0"))
            {
                dropdownRole.interactable = false;
            }
            else
            {
                dropdownRole.interactable = true;
            }

            Refresh();
        }

        public void OnNameChange()
        {
            op.name = nameInput.text;
        }

        public void OnIdChange()
        {
            int id = 0;
            // Text that does not parse as an int sets pid to 0. The password handler below does
            // the same.
            int.TryParse(idInput.text, out id);

            op.pid = id;
        }

        public void OnPasswordChange()
        {
            int pass = 0;
            int.TryParse(passInput.text, out pass);

            op.pass = pass;
        }

        public void OnGeneratePINClick()
        {
            int pin = 0;
            do
            {
                // Redraws until no operator in the database holds the PIN, this operator's stored
                // PIN included.
                pin = SecureRange(1111, 9999);
            } while (IsPinUsed(pin));
            pinLabel.text = pin.ToString();
            op.pin = pin;
        }

        protected static int SecureRange(int min, int max)
        {
            byte[] bytes = new byte[4];
            pinRandom.GetBytes(bytes);
            // Four random bytes become an unsigned int, which is reduced modulo max − min and
            // shifted by min. The result runs from min to max − 1, so for 1111 and 9999 it is 1111
            // to 9998.
            return min + (int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)(max - min));
        }

        public void OnRoleChange()
        {
            op.role = (Operator.Role)dropdownRole.value;
        }

        public void OnDisableToggleChange()
        {
            op.active = disableToggle.isOn;
        }

        protected bool IsPinUsed(int pin)
        {
            foreach (var o in DB.current.GetRecords<Operator>())
            {
                if(o.pin.Equals(pin))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void RefreshFields()
        {
            operatorScreen.Validate();
        }

        public void OnSaveClick()
        {
            
            // The signed-in operator cannot be saved as inactive.
            if(!op.active && op.id.Equals(Cloud.op.id))
            {
                Veil.ShowMessage("Cannot deactivate this operator!", 3f, Veil.MessageBoxButtons.OK);
                return;
            }

            if(operatorScreen.Validate())
            {
                bool isNewRecord = string.IsNullOrEmpty(op.id);

                Veil.ShowMessage("Saving...", 0f);
                (DB.current as CloudDB).Save(
                    op,
                    (bool success) =>
                    {                            
                        if(success)
                        {
                            Operator oldOp = new Operator();

                            if(!isNewRecord)
                            {
                                // oldOp is read before SetRecord below, so it holds the stored
                                // version from before this edit. A new operator is logged against
                                // an empty Operator.
                                oldOp = DB.current.GetRecord<Operator>(op.id);
                                if (op.id.Equals(Cloud.op.id))
                                {
                                    Cloud.op = op;
                                }
                            }

                            // The log entry is the old and new operator as JSON, joined by "$$$"
                            // and Base64-encoded.
                            string edit = Security.Base64EncodeString(JsonUtility.ToJson(oldOp) + "$$$" + JsonUtility.ToJson(op));
                            subscriptionScreen.LogOperator(OperatorLogInfo.Action.ChangeOp, edit);

                            DB.current.SetRecord<Operator>(op);
                            // record now points at the saved operator, so the InitRecord call in
                            // CloseField clones the new values.
                            record = op;
                            
                            Veil.Hide();
                            CloseField();

                            if(isNewRecord)
                            {
                                operatorScreen.Reset();
                            }
                    
                        }
                        else
                        {
                            Veil.ShowMessage("Cannot connect to server!", 2f, Veil.MessageBoxButtons.OK);
                        }
                    },
                    () =>
                    {
                        // This second callback shows a reload notice and rebuilds the screen.
                        Veil.ShowMessage("Database changed, reloading...", 2f);
                        operatorScreen.Reset();
                    }
                );
            }
        }
    }
}
