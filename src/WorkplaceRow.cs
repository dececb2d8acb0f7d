/*
 * Shows one workplace in the workplaces list with its index, name and printer serial, and lets the
 * user rename it. Saving validates through the parent WorkplacesScreen and sends the new name with
 * the workplace id to the cloud. On a successful reply it replaces the device manager's workplace
 * list with the returned one and rebuilds the screen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    public class WorkplaceRow : RecordRow
    {
        [Singleton]
        public WorkplacesScreen workplaceScreen;

        [Singleton]
        public DeviceManager deviceManager;

        public TextMeshProUGUI idTitle;
        public TextMeshProUGUI printerSerialTitle;
        public TMP_InputField inputName;

        private DeviceManager.Workplace workplace;

        public override void Init(DBRecord record)
        {
            base.Init(record);
            // The injected screen reference is replaced by the nearest parent WorkplacesScreen.
            workplaceScreen = GetComponentInParent<WorkplacesScreen>();
        }

        protected override void InitRecord()
        {
            // Edits go to a clone, so the stored workplace changes only through the server reply
            // on save.
            workplace = DBRecord.Clone<DeviceManager.Workplace>(record);

            idTitle.text = workplace.GetIndex(deviceManager).ToString() + "\n" + workplace.name;
            printerSerialTitle.text = workplace.serial;
        }

        protected override void FillFields()
        {
            inputName.text = workplace.name;

            Refresh();
        }

        public void OnNameChange()
        {
            workplace.name = inputName.text;
        }

        protected override void RefreshFields()
        {
            workplaceScreen.Validate();
        }

        public void OnSaveClick()
        {
            if(Cloud.isAudit)
            {
                Veil.ShowMessage("This action is not allowed in audit mode!", 0f, Veil.MessageBoxButtons.OK);
                return;
            }

            if (workplaceScreen.Validate())
            {
                Cloud.Request(new WorkplaceRequest(inputName.text, "", "", workplace.id), (bool success, string response) =>
                {
                    if (success)
                    {
                        WorkplaceResponse wpResponse = JsonUtility.FromJson<WorkplaceResponse>(response);
                        if (wpResponse.success)
                        {
                            // The whole list is replaced by the server's devices, so local state
                            // follows only that reply.
                            deviceManager.data.workplaces = wpResponse.devices;
                            workplaceScreen.Reset();
                        }
                        else
                        {
                            Veil.ShowMessage(wpResponse.msg, 0f, Veil.MessageBoxButtons.OK);
                        }
                    }
                });
            }
        }
    }
}
