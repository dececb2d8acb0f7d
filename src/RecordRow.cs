/*
 * Serves as the base for a list row that shows a record in a fixed-height strip and expands an
 * inline editor below it. Init stores the record and calls InitRecord, which subclasses use to
 * build their display. OpenField closes every sibling row, grows the row by the editor's height,
 * scrolls to it, fills the editor after 0.1 s and schedules RefreshFields. CloseField either
 * destroys a never-saved row and raises OnCloseNewRecord, or collapses the row and rebuilds its
 * display through InitRecord.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using System;

namespace Ivy
{
    public class RecordRow : MonoBehaviour
    {
        public GameObject editor;

        public GameObject savePanel;

        public int rowHeight = 100;
        public int rowSpacing = 2;
        public float editorHeight = 500f;

        protected DBRecord record;
        protected Image backgroundImage;
        protected RectTransform rectTransform;
        protected float defaultItemAlpha = 1;

        /// <summary>
        /// Raised when a row without an id closes. LibrarySection listens and resets its list.
        /// </summary>
        public UnityEvent OnCloseNewRecord = new UnityEvent();

        public bool isOpen;

        public virtual void Init(DBRecord record)
        {
            this.record = record;
            // InitRecord runs before backgroundImage and rectTransform are fetched, so overrides
            // must not use them.
            InitRecord();

            backgroundImage = GetComponent<Image>();
            rectTransform = GetComponent<RectTransform>();

            if (editor != null)
            {
                editor.GetComponent<ResizeCheck>().OnResize.AddListener(OnEditorResize);
            }
        }

        protected virtual void InitRecord()
        {

        }

        protected void OnEditorResize()
        {
            CalculateEditorHeight();

            if(isOpen)
            {
                rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, rowHeight + editorHeight);
            }
            else
            {
                rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, rowHeight);
            }
            
        }

        protected void CalculateEditorHeight()
        {
            if(editor == null)
            {
                return;
            }

            // For example, an editor 400 high anchored at y −50 gives 450, so an open row with
            // rowHeight 100 becomes 550 tall.
            editorHeight = (editor.GetComponent<RectTransform>().sizeDelta.y - editor.GetComponent<RectTransform>().anchoredPosition.y);
        }

        public void OnEditClick()
        {
            if(isOpen)
            {
                CloseField();
            }
            else
            {
                OpenField();
            }
        }

        public void FocusRow()
        {
            // Scrolls the parent content by one row pitch less than this row's index. With the
            // defaults, sibling index 3 gives y = 2 × 102 = 204.
            transform.parent.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, ((transform.GetSiblingIndex() - 1) * (rowHeight + rowSpacing)));
        }

        protected virtual void FillFields()
        {

        }

        protected virtual void RefreshFields()
        {

        }

        public bool IsNewRecord()
        {
            return string.IsNullOrEmpty(record.id);
        }

        protected virtual void Refresh()
        {
            // Cancelling first means repeated calls within 0.2 s run RefreshFields only once.
            CancelInvoke("RefreshFields");
            Invoke("RefreshFields", 0.2f);
        }

        public void OpenField()
        {
            // Closing the other rows first also destroys any unsaved new row among them.
            CloseFields(this);

            isOpen = true;

            Color color = backgroundImage.color;
            // The background is fully transparent while the row is open, and CloseField restores
            // defaultItemAlpha.
            color.a = 0;
            backgroundImage.color = color;
            editor.SetActive(true);
            OnEditorResize();

            savePanel.gameObject.SetActive(!Cloud.isAudit);

            Invoke("FillFields", 0.1f);

            Invoke("FocusRow", 0.1f);

            Refresh();                        
        }

        public void CloseField()
        {
            if(IsNewRecord())
            {
                // The row object is destroyed, and listeners of OnCloseNewRecord rebuild the list.
                RemoveField();
                OnCloseNewRecord.Invoke();
            }
            else
            {
                isOpen = false;

                Color color = backgroundImage.color;
                color.a = defaultItemAlpha;
                backgroundImage.color = color;

                savePanel.gameObject.SetActive(false);

                OnEditorResize();

                if (editor != null)
                {
                    editor.SetActive(false);
                }

                // Rebuilds the collapsed display from record, so editor changes that were not
                // saved are no longer shown.
                InitRecord();
            }           
        }

        public void RemoveField()
        {
            Destroy(gameObject);
        }

        protected void CloseFields(RecordRow openedField = null)
        {

            RecordRow[] rows = transform.parent.GetComponentsInChildren<RecordRow>();
            foreach (var row in rows)
            {
                if(row != openedField)
                {
                    row.CloseField();
                }
            }

        }

        /// <summary>
        /// Builds one entry per record of recordType by reading the named public fields through
        /// reflection and formatting them with displayFormat. For example, the format "{0} ({1})"
        /// with fields name and code gives "Box (B1)". A field name that does not exist contributes
        /// "".
        /// </summary>
        protected void FillDropdown(
            TMP_Dropdown dropdown,
            Type recordType,
            string id,
            string displayFormat,
            string[] displayFieldNames,
            bool addEmptyRecord = false
            )
        {
            List<string> options = new List<string>();
            if(addEmptyRecord)
            {
                options.Add("");
            }

            System.Collections.IList list = DB.current.GetRecordsList(recordType);
            int index = 0;
            int i = 0;
            foreach (var record in list)
            {
                string[] fieldValues = new string[displayFieldNames.Length];
                int j = 0;
                foreach(var displayFieldName in displayFieldNames)
                {
                    var field = recordType.GetField(displayFieldName);
                    if(field == null)
                    {
                        fieldValues[j] = "";
                    }
                    else
                    {
                        fieldValues[j] = field.GetValue(record).ToString();
                    }
                    j++;
                }

                options.Add(string.Format(displayFormat, fieldValues));

                // If no record has this id, index stays 0 and the first record is selected.
                if((record as DBRecord).id.Equals(id))
                {
                    index = i;
                }
                i++;
            }
            
            dropdown.ClearOptions();
            dropdown.AddOptions(options);

            if(addEmptyRecord && (string.IsNullOrEmpty(id)))
            {
                dropdown.value = 0;
            }
            else
            {
                if(addEmptyRecord)
                {
                    // The optional empty entry sits at position 0 and shifts every record down by
                    // one.
                    dropdown.value = index + 1;
                }
                else
                {
                    dropdown.value = index;
                }
            }
        }
    }

}
