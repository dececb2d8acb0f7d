/*
 * Virtualises the content of a ScrollRect. Awake takes the first content child as the row template
 * and subscribes to scrolling. Init clears the rows and measures row height, plus items per row
 * for grid layouts. It creates every record, or with slowLoad only twenty rows' worth, and fires
 * OnRowAdded with each record index so listeners can fill the row. Scrolling near the bottom
 * appends one more row of items. SetVisibleRows then raycasts just inside the template's top-left
 * corner to find the row under it. It sets CanvasGroup alpha to 1 for a window around that row and
 * to 0 elsewhere, and keeps track of this in visibleItems.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ivy
{
    /// <summary>
    /// Converts a content of a ScrollRect to a table.
    /// Optimizes by hiding the contents that aren't visible: hiding by nullifying transparency.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class List : BaseList
    {
        /// <summary>
        /// When false, Init creates every row at once, and both scroll loading and visibility
        /// culling are skipped.
        /// </summary>
        public bool slowLoad = true;

        public ScrollRect scrollRect;
        
        /// <summary>
        /// Equals recordsCount for vertical lists; for grids it is records divided by itemsPerRow,
        /// rounded up.
        /// </summary>
        protected int rowsCount;
        protected int recordsCount;

        protected float itemHeight;
                
        /// <summary>
        /// Sets both how many rows Init creates and the size of the visibility window.
        /// </summary>
        protected int visibleRowsCount = 20;

        protected int visibleItemsCount;

        protected int itemsPerRow = 1;

        /// <summary>
        /// Index of the next record to create, which is also the number of rows created so far.
        /// </summary>
        protected int lastLoadedIndex;

        /// <summary>
        /// Screen point for the raycast in SetVisibleRows; CheckTopItemPosition sets it.
        /// </summary>
        protected Vector2 topItemPosition = Vector2.zero;
                
        public class OnRowAddedEvent : UnityEvent<int, GameObject> { }
        /// <summary>
        /// Listeners receive the record index and the new row GameObject to populate.
        /// </summary>
        public OnRowAddedEvent OnRowAdded = new OnRowAddedEvent();

        /// <summary>
        /// The indexes of the items in content that are visible on the screen
        /// </summary>
        public List<int> visibleItems = new List<int>();


        protected override void Awake()
        {
            content = scrollRect.content;
            // Child 0 serves as the template, which is why SetVisibleRows never starts below index
            // 1.
            itemPrefab = content.GetChild(0).gameObject;
            scrollRect.onValueChanged.AddListener(OnListScroll);
        }

        protected void CheckTopItemPosition()
        {
            if (itemPrefab != null)
            {
                var corners = new Vector3[4];
                itemPrefab.GetComponent<RectTransform>().GetWorldCorners(corners);
                // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so index
                // 1 is top-left. The 5-unit inward offset makes the ray land inside the item.
                topItemPosition = corners[1] + new Vector3(5,-5,0); //top-left corner of the first item
            }
        }

        /// <summary>
        /// While editorNewRecord is true, OnListScroll does nothing; while editorHeight is nonzero,
        /// no rows are appended.
        /// </summary>
        protected float editorHeight;
        protected bool editorNewRecord;

        /// <summary>
        /// Adds a specified amount of items to the content of the ScrollList so it can be properly scrolled
        /// </summary>
        public void Init(int recordsCount)
        {           
            // Read before Clear resets the scroll position.
            CheckTopItemPosition();
            
            Clear();
            visibleItems.Clear();

            rowsCount = this.recordsCount = recordsCount;
            itemsPerRow = 1;
            

            if (slowLoad)
            {
                if (content.GetComponent<VerticalLayoutGroup>() != null)
                {
                    // Row pitch is the template height plus the layout spacing.
                    itemHeight = itemPrefab.GetComponent<RectTransform>().rect.height + content.GetComponent<VerticalLayoutGroup>().spacing;
                }
                else if (content.GetComponent<GridLayoutGroup>() != null)
                {
                    var grid = content.GetComponent<GridLayoutGroup>();
                    itemHeight = itemPrefab.GetComponent<RectTransform>().rect.height + grid.spacing.y;
                    // For example, a content width of 1000, padding of 20 on each side and a cell
                    // width of 240 give 960 / 240 = 4 per row, so 10 records make 3 rows.
                    itemsPerRow = (int)((content.GetComponent<RectTransform>().rect.width - grid.padding.left - grid.padding.right) / grid.cellSize.x);
                    rowsCount = Mathf.CeilToInt(recordsCount / (float)itemsPerRow);
                }
            }
            lastLoadedIndex = 0;
            // Twenty rows times items per row, for example 80 items for a 4-wide grid.
            visibleItemsCount = visibleRowsCount * itemsPerRow;
            
            int numAdded = !slowLoad ? recordsCount : visibleItemsCount;

            // Never creates more rows than there are records, for example only 12 when
            // recordsCount is 12.
            if(numAdded > recordsCount)
            {
                numAdded = recordsCount;
            }
            for (int i = 0; i < numAdded; i++)
            {
                var row = AddRow();
                OnRowAdded.Invoke(lastLoadedIndex, row);
                lastLoadedIndex++;
            }

            // Applies alpha immediately so newly created rows outside the window are hidden.
            SetVisibleRows();
        }

        protected float verticalScroll;

        protected float lastVisibilitySet = 0;
        public void OnListScroll(Vector2 scrollPosition)
        {
            // itemHeight stays 0 when Init found no vertical or grid layout, so loading on scroll
            // is disabled then.
            if (itemHeight == 0 || !slowLoad || editorNewRecord )
            {
                return;
            }

            // A normalised y of 0 is the bottom. Within 2% of it, one row's worth of items is
            // appended, stopping at recordsCount.
            if (scrollPosition.y <= 0.02f && editorHeight == 0) //when we are close to the bottom of the list add new records
            {
                for(int i = 0; i < itemsPerRow; i++)
                {
                    // As in Init, lastLoadedIndex is the next record to show.
                    if (lastLoadedIndex < recordsCount)
                    {
                        var newItem = AddRow();
                        OnRowAdded.Invoke(lastLoadedIndex, newItem);
                        lastLoadedIndex += 1;
                    }
                }                
            }
            // Turns the normalised position around so 0 means the top.
            verticalScroll = (1 - scrollPosition.y);
            SetVisibleRows();
        }
        
        public override void Clear()
        {
            base.Clear();
            // Resets to the top only when the ScrollRect has a vertical scrollbar.
            if (scrollRect.verticalScrollbar != null)
            {
                ScrollToTop();
            }
        }
        public void ScrollToTop()
        {
            if (content == null)
            {
                return;
            }
            content.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        }

        public void ScrollToBottom()
        {
            if (content == null)
            {
                return;
            }
            // Offsets the content by its own height.
            content.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, content.GetComponent<RectTransform>().rect.height);
        }

        public static Vector2 RectTransformToScreenSpace(RectTransform transform)
        {
            Vector2 size = Vector2.Scale(transform.rect.size, transform.lossyScale);
            float x = transform.position.x + transform.anchoredPosition.x;
            // Measures y down from the top of the screen instead of up from the bottom; the
            // returned point is position plus anchored offset.
            float y = UnityEngine.Screen.height - transform.position.y - transform.anchoredPosition.y;
            return new Vector2(x, y);
        }

        protected void SetVisibleRows()
        {
            //setting which objects should be visible                
            if (!slowLoad || content == null || rowsCount <= 0)
            {
                return;
            }
            //getting the index of the first element in the content that is visible in the scroll list
            var raycaster = GetComponentInParent<GraphicRaycaster>();
            // A PointerEventData without an EventSystem is used here only to carry the position
            // for the raycaster.
            PointerEventData eventData = new PointerEventData(null);

            eventData.position = topItemPosition;
            List<RaycastResult> results = new List<RaycastResult>();

            raycaster.Raycast(eventData, results);

            int firstRowIndex = 0;
            // Each hit with a CanvasGroup overwrites the index, so the last such hit in the
            // results wins.
            foreach (RaycastResult result in results)
            {
                if (result.gameObject != null && result.gameObject.GetComponent<CanvasGroup>() != null)
                {
                    firstRowIndex = result.gameObject.transform.GetSiblingIndex();                    
                }
            }

            // The window runs from half a screenful before to one and a half after. For example,
            // 20 visible items and first row 30 give start 10 and finish 40, clamped to
            // 1..childCount-1.
            int start = firstRowIndex - (int)(visibleItemsCount * 0.5f);
            if (start < 1)
            {
                start = 1;
            }
            int finish = start + (int)(visibleItemsCount * 1.5f);
            if (finish >= content.childCount)
            {
                finish = content.childCount - 1;
            }
                        
            // Indices are removed after the loop, because changing visibleItems while enumerating
            // it would throw.
            var removed = new List<int>();
            //hiding everything that is not visible
            foreach (int index in visibleItems)
            {
                if (index < start || index > finish)
                {
                    // Guards against indices recorded before children were removed.
                    if (index >= 0 && index < content.childCount)
                    {
                        content.GetChild(index).GetComponent<CanvasGroup>().alpha = 0;
                    }
                    removed.Add(index);
                }
            }
            foreach (int index in removed)
            {
                visibleItems.Remove(index);
            }
            //setting visibility
            for (int i = start; i <= finish; i++)
            {
                // Children without a CanvasGroup are neither shown nor tracked.
                var cg = content.GetChild(i).GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = 1;
                    if (!visibleItems.Contains(i))
                    {
                        visibleItems.Add(i);
                    }
                }
            }
        }
    }
}
