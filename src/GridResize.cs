/*
 * Sizes GridLayoutGroup cells so the counted children fill the rect. The size is recomputed
 * whenever the rect's dimensions change, or from the context menu. Children whose LayoutElement
 * ignores layout are not counted. In landscape, columns.x sets the number of rows. In portrait,
 * columns.y sets the number of columns.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
    public class GridResize : MonoBehaviour
    {
        protected GridLayoutGroup grid;

        protected IDisposable resizeTimer;

        public Vector2 columns = Vector2.one; 

        [ContextMenu("Resize")]
        protected void Resize()
        {
            // Fetched on the first resize and cached afterwards.
            if(grid == null)
            {
                grid = GetComponent<GridLayoutGroup>();
            }
            RectTransform rect = grid.GetComponent<RectTransform>();
            
            float width = rect.rect.width;
            float height = rect.rect.height;
                        
            int numChildren = grid.transform.childCount;

            for (int i = 0; i < grid.transform.childCount; i++)
            {
                if(grid.transform.GetChild(i).GetComponent<LayoutElement>() != null && grid.transform.GetChild(i).GetComponent<LayoutElement>().ignoreLayout)
                {
                    numChildren -= 1;
                }
            }           
            
            if (width > height)
            {
                // For example, 6 children with columns.x 2 give 3 cells per row: an inner width of
                // 980 makes each cell about 326.7 wide. Spacing is subtracted only once, whatever
                // the cell count.
                grid.cellSize = new Vector2((width - grid.spacing.x - grid.padding.left - grid.padding.right) / (numChildren / columns.x), (height - grid.padding.top - grid.padding.bottom - grid.spacing.y) / columns.x);
            }
            else
            {
                // Portrait: columns.y cells per row, with the height shared among numChildren /
                // columns.y rows.
                grid.cellSize = new Vector2((width - grid.spacing.x - grid.padding.left - grid.padding.right) / (columns.y), (height - grid.spacing.y - grid.padding.top - grid.padding.bottom) / (numChildren / columns.y));
            }

        }

        private void OnRectTransformDimensionsChange()
        {
            Resize();           
        }
    }
}
