/*
 * Serves as the base for the library's list screens. It holds the filtered, sorted records of one
 * type and feeds them to a List component that creates the rows. Refresh fetches the records of
 * recordType, keeps those FilterRecord accepts, orders them with SortList and tells the list how
 * many rows to make. The list then calls OnListRowAdded with each index, and subclasses turn that
 * into a row through OnRowAdded. Subclasses must set recordType in Awake and override OnRowAdded.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SFB;
using System.Linq;
using UnityEngine.PlayerLoop;
using UnityEngine.Events;
using System;
using TMPro;

namespace Ivy
{
    public class LibrarySection : Screen
    {
        protected System.Type recordType;

        protected string filterText;

        public List list;

        protected System.Collections.IList records;

        public SortButton sortButton;
        protected SortButton.SortType sortType = SortButton.SortType.NameAsc;

        public GameObject addButton;

        protected virtual void Awake()
        {
            list.OnRowAdded.AddListener(OnListRowAdded);

            if (sortButton != null)
            {
                sortButton.onChangeSort.AddListener(OnSortChange);
            }

            if(addButton != null)
            {
                addButton.SetActive(!Cloud.isAudit);
            }            
        }

        protected virtual void OnEnable()
        {
            Invoke("Reset", 0.1f);
        }

        public void Reset()
        {
            list.Reset();
            Refresh();
        }

        public void OnFilter(string filterText)
        {
            if (string.IsNullOrEmpty(filterText))
            {
                this.filterText = "";
            }
            else
            {
                // The filter is stored lowercase for FilterRecord overrides. A null or empty
                // filter becomes "", which the overrides treat as match-all.
                this.filterText = filterText.ToLower();
            }

            Reset();
        }

        public void OnSortChange(SortButton.SortType sortType)
        {
            this.sortType = sortType;

            // Unlike OnFilter, a sort change refreshes without calling list.Reset first.
            Refresh();
        }

        public void OnAddRecord(DBRecord record)
        {
            if (Cloud.isAudit)
            {
                Veil.ShowMessage("This action is not allowed in audit mode!", 0f, Veil.MessageBoxButtons.OK);
                return;
            }

            // Only one unsaved new record may be open at a time, so a second add while one exists
            // does nothing.
            if (CheckForNewRecord())
            {
                return;
            }

            var go = list.AddRow();

            OnRowAdded(go, record);

            // OpenField is invoked by name 0.2 s later, after OnRowAdded has set up the row.
            go.GetComponent<RecordRow>().Invoke("OpenField", 0.2f);
        }

        protected bool CheckForNewRecord()
        {
            var openedFields = list.GetComponentsInChildren<RecordRow>();

            if (openedFields.Length == 0)
                return false;


            // Only the last row is checked for an empty id.
            return openedFields.Last().IsNewRecord();
        }

        public virtual void Refresh()
        {
            records = GetFilteredList(DB.current.GetRecordsList(recordType));
            SortList();
            list.Init(records.Count);
        }

        public void OnListRowAdded(int index, GameObject go)
        {
            var row = go.GetComponent<RecordRow>();
            // Clearing the listeners first keeps a row that is passed here again from triggering
            // Reset more than once.
            row.OnCloseNewRecord.RemoveAllListeners();
            row.OnCloseNewRecord.AddListener(OnCloseNewRecord);

            // index is a position in the filtered, sorted records, so records must stay unchanged
            // between list.Init and these callbacks.
            OnRowAdded(go, records[index] as DBRecord);
        }

        protected void OnCloseNewRecord()
        {
            Reset();
        }

        protected virtual bool FilterRecord(DBRecord record)
        {
            return true;
        }

        protected virtual void SortList()
        {

        }

        protected virtual System.Collections.IList GetFilteredList(System.Collections.IList list)
        {
            List<DBRecord> newList = new List<DBRecord>();

            foreach (var r in list)
            {
                if (FilterRecord(r as DBRecord))
                {
                    newList.Add(r as DBRecord);
                }
            }

            return newList;
        }

        protected virtual void OnRowAdded(GameObject go, DBRecord record)
        {
            throw new System.Exception("OnRowAdded must be overriden!");
        }
    }
}
