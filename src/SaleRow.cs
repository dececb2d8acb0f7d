/*
 * Shows one SaleInfo line of a sale and lets the user edit it through a panel that expands the row
 * and drives the shared numpad. Init fills the row and, for units that are not inT and have no
 * quantity yet, opens the editor at once. Opening one row's editor first closes every sibling
 * row's editor, so only one row owns the numpad at a time. Refresh redraws the texts and raises
 * OnRowRefresh so the owning list can recompute its total. OnRowDelete asks the owner to remove
 * the line, which happens when the numpad closes with a quantity of zero or less, or on delete.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

namespace Ivy
{
    public class SaleRow : MonoBehaviour
    {
        public UnityEvent OnRowDelete = new UnityEvent();
        public UnityEvent OnRowRefresh = new UnityEvent();
        public GameObject editButton;
        public TextMeshProUGUI name;
        public TextMeshProUGUI quantity;
        public TextMeshProUGUI total;
        public Image image;
        [Singleton] public Numpad numpad;
        [Singleton] public Settings settings;
        public GameObject editorGo;
        public float rowHeight;
        public float editorHeight;
        public SaleInfo saleInfo;

        protected bool editorIsOpen;
        protected Sale sale;

        private void OnEnable()
        {
            // Heights are read on enable: rowHeight is the collapsed size, and editorHeight is
            // added to it when the editor opens.
            rowHeight = gameObject.GetComponent<RectTransform>().sizeDelta.y;
            editorHeight = editorGo.GetComponent<RectTransform>().sizeDelta.y;
        }

        private void OnDestroy()
        {
            // Listeners come from the owning screen; clearing them keeps destroyed rows from
            // holding its closures.
            OnRowDelete.RemoveAllListeners();
            OnRowRefresh.RemoveAllListeners();
        }

        public void Init(SaleInfo saleInfo)
        {
            this.saleInfo = saleInfo;
            // SalesScreen.AddSaleInfo starts such lines at quantity 0, so the editor opens
            // straight away for quantity entry.
            if (!saleInfo.soldItem.measureUnit.inT && saleInfo.qty <= 0)
            {
                //open the editor
                OnEditClick();
            }
            Refresh();
            DownloadFile.SetImage(saleInfo.soldItem.img, image);
        }

        public void Refresh()
        {
            name.text = saleInfo.soldItem.name;
            // inT quantities print as plain numbers, others with three decimals (1.5 becomes
            // "1.500"); unit and currency are padded to four characters, and the price goes on a
            // second line with two decimals.
            quantity.text = string.Format("{0}{1}\n{2:0.00}{3}",
                saleInfo.soldItem.measureUnit.inT ? saleInfo.qty.ToString() : saleInfo.qty.ToString("0.000"),
                saleInfo.soldItem.measureUnit.name.PadLeft(4, ' '),
                saleInfo.Price,
                settings.GetString("currency", "").PadLeft(4, ' '));
            // Line total is qty times Price, e.g. 3 * 2.50 shows "7.50" followed by the currency.
            total.text = string.Format("{0:0.00} {1}", saleInfo.qty * saleInfo.Price, settings.GetString("currency", ""));

            OnRowRefresh.Invoke();
        }

        public void OnEditClick()
        {
            if (editorIsOpen)
            {
                CloseEditor();
            }
            else
            {
                OpenEditor();
            }
        }

        private void OpenEditor()
        {
            //closing all other panels
            for (int i = 0; i < transform.parent.childCount; i++)
            {
                // Every sibling must carry a SaleRow; rows that are already closed return at once
                // from CloseEditor.
                transform.parent.GetChild(i).GetComponent<SaleRow>().CloseEditor();
            }

            editorGo.SetActive(true);
            // The row's height is tweened over 0.1 seconds to rowHeight + editorHeight + 3; the
            // sizeDelta x of 0 is kept.
            LeanTween.size(gameObject.GetComponent<RectTransform>(), new Vector2(0f, rowHeight + editorHeight + 3f), 0.1f);
            editorIsOpen = true;

            numpad.Show(saleInfo);

            // These listeners are added on every open; Numpad.Hide drops them on every close, so
            // the shared numpad holds only the open row's.
            numpad.OnRefresh.AddListener(() => Refresh());
            numpad.OnHide.AddListener(() =>
            {
                // Closing the numpad with no positive quantity removes the line instead of keeping
                // an empty one.
                if (saleInfo.qty <= 0) { OnRowDelete.Invoke(); }
                CloseEditor();
            });
        }

        private void CloseEditor()
        {
            // The flag is cleared before numpad.Hide, so a CloseEditor call reached again from the
            // numpad's hide listener returns here straight away.
            if (!editorIsOpen) { return; }

            LeanTween.size(gameObject.GetComponent<RectTransform>(), new Vector2(0f, rowHeight), 0.1f);
            
            editorIsOpen = false;
            editorGo.SetActive(false);

            numpad.Hide();
        }

        public void OnAddButtonClick()
        {
            saleInfo.qty++;
            Refresh();
            numpad.Show(saleInfo);
        }

        public void OnSubtractButtonClick()
        {
            // The quantity never goes below 1 through this button; the numpad is shown again so it
            // shows the current value.
            if (saleInfo.qty > 1) { saleInfo.qty--; }
            numpad.Show(saleInfo);
            Refresh();
        }

        public void OnDeleteButtonClick()
        {
            // The owner's listener removes the line and destroys this row before the numpad is
            // hidden.
            OnRowDelete.Invoke();
            numpad.Hide();
        }
    }
}
