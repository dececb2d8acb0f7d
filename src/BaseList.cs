using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Rows under content made from the template content.GetChild(0), which stays inactive and is
    /// not a row: row i is child i + 1.
    /// </summary>
    public class BaseList : MonoBehaviour
    {
        protected Transform content;
        protected GameObject itemPrefab;

        protected virtual void Awake()
        {
            content = transform;
            itemPrefab = content.GetChild(0).gameObject;
            itemPrefab.SetActive(false);
        }

        /// <summary>
        /// Rows leave content at once (and are destroyed at the end of the frame), so rows added
        /// after a Clear in the same frame get the right indexes.
        /// </summary>
        public virtual void Clear()
        {
            if (content == null)
            {
                return;
            }
            for (int i = content.childCount - 1; i > 0; i--)
            {
                Transform row = content.GetChild(i);
                row.SetParent(null, false);
                Destroy(row.gameObject);
            }
        }

        /// <summary>
        /// Empties the list and scrolls it to the top.
        /// </summary>
        public void Reset()
        {
            Clear();
            if (content == null)
            {
                return;
            }
            RectTransform rect = content.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchoredPosition = Vector2.zero;
            }
        }

        public GameObject AddRow()
        {
            // An active template would wake its copy before it is under content.
            if (itemPrefab.activeSelf)
            {
                itemPrefab.SetActive(false);
            }
            GameObject row = Instantiate(itemPrefab, content);
            row.SetActive(true);
            return row;
        }

        public GameObject GetRow(int index)
        {
            if (content == null || index < 0 || index + 1 >= content.childCount)
            {
                return null;
            }
            return content.GetChild(index + 1).gameObject;
        }

        public int GetRowCount()
        {
            if (content == null)
            {
                return 0;
            }
            return content.childCount - 1;
        }
    }
}
