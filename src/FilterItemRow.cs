using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// One match in the item search of the stats filter. The filter screen writes the item's name
    /// into the row's label; a click picks the item.
    /// </summary>
    public class FilterItemRow : MonoBehaviour
    {
        public Item item;

        public void OnClick()
        {
            GetComponentInParent<StatsFilterScreen>().OnItemClick(gameObject);
        }
    }
}
