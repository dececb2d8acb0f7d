/*
 * Toggles a panel of sort options and, when an option is picked, hides the panel and raises
 * onChangeSort with the chosen order.
 */
using UnityEngine;

namespace Ivy
{
    public class SortButton : MonoBehaviour
    {
        public enum SortType
        {
            AddedAsc,
            AddedDesc,
            NameAsc,
            NameDesc,
            PriceAsc,
            PriceDesc
        }
        public class ChangeSortEvent : UnityEngine.Events.UnityEvent<SortType>
        {
        }
        public ChangeSortEvent onChangeSort = new ChangeSortEvent();
        public GameObject optionsPanel;

        /// <summary>
        /// The int comes from the option button and maps by declaration order, 0 for AddedAsc
        /// through 5 for PriceDesc, with no range check.
        /// </summary>
        public void OnSortClick(int sortType)
        {
            optionsPanel.SetActive(false);
            onChangeSort.Invoke((SortType)sortType);
        }

        public void SwitchOptionsPanel()
        {
            optionsPanel.SetActive(!optionsPanel.activeSelf);
        }

        public void Hide()
        {
            optionsPanel.SetActive(false);
        }
    }
}
