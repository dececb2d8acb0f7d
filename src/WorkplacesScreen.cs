using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Workplace list section: lists the account's workplaces (the devices the server knows) by
    /// their number and filters them by name. Renaming goes through WorkplaceRow.
    /// </summary>
    [Singleton]
    public class WorkplacesScreen : LibrarySection
    {
        [Singleton]
        public DeviceManager deviceManager;

        /// <summary>
        /// The workplaces are not DB records, so the rows come from the device manager, in the
        /// server's order that gives each workplace its number.
        /// </summary>
        public override void Refresh()
        {
            records = GetFilteredList(deviceManager.data.workplaces);
            list.Init(records.Count);
        }

        protected override void OnRowAdded(GameObject go, DBRecord record)
        {
            go.GetComponent<WorkplaceRow>().Init(record);
        }

        protected override bool FilterRecord(DBRecord record)
        {
            DeviceManager.Workplace workplace = record as DeviceManager.Workplace;

            if (string.IsNullOrEmpty(filterText))
            {
                return true;
            }

            return workplace.name.ToLower().Contains(filterText.ToLower());
        }

        public void OnBackButtonClicked()
        {
            gameObject.SetActive(false);
        }
    }
}
