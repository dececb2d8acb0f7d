/*
 * Holds every record list of the program in one serializable Data object and gives generic access
 * to them by record type through reflection. GetList finds the Data field whose list type name
 * contains the requested type name, and GetRecords, GetRecord, SetRecord, DeleteRecord and
 * FindRecord all build on it. GetRecords hands out a fresh copy, so SetRecord and DeleteRecord
 * edit that copy, write it back into the field, raise data.version and save the local "data" file.
 * DB.current is the shared instance that record classes use for their lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Ivy
{
    public class DB : IDB
    {
        /// <summary>
        /// One list per record type plus version, a counter raised by each local SetRecord or
        /// DeleteRecord and compared with the server's version by CloudDB.
        /// </summary>
        [Serializable]
        public class Data
        {
            public long version;
            public List<Item> items = new List<Item>();
            public List<Category> categories = new List<Category>();
            public List<VatGroup> vats = new List<VatGroup>();
            public List<Client> clients = new List<Client>();
            public List<Operator> operators = new List<Operator>();
            public List<Unit> units = new List<Unit>();
            public List<Subscriber> subscribers = new List<Subscriber>();
            public List<SubCode> codes = new List<SubCode>();
        }

        public Data data = new Data();

        /// <summary>
        /// Shared instance: CloudDB.Load assigns it, and the record classes read it for their
        /// lookups.
        /// </summary>
        public static DB current;

        /// <summary>
        /// Compares by id rather than by reference, so a clone or a record from the server still
        /// finds the position of the stored one; returns -1 when the id is absent.
        /// </summary>
        public int GetRecordIndex<T>(DBRecord record) 
        {
            List<T> list = GetRecords<T>(0, 0);
            for (int i = 0; i < list.Count; i++)
            {
                if (record.id.Equals((list[i] as DBRecord).id)) return i;
            }
            return -1;
        }

        /// <summary>
        /// An unknown id already gives null from GetRecord, so the result is -1 without the index
        /// scan.
        /// </summary>
        public int GetRecordIndex<T>(string recordId) 
        {
            T record = GetRecord<T>(recordId);
            if(record != null) return GetRecordIndex<T>(record as DBRecord);
            return -1;
        }

        /// <summary>
        /// Calls the generic GetRecords(0, 0) through reflection for a type known only at run time,
        /// and returns the whole list as a non-generic IList.
        /// </summary>
        public IList GetRecordsList(Type recordType)
        {
            Type thisType = this.GetType();
            MethodInfo theMethod = thisType.GetMethod("GetRecords", new Type[] { typeof (int), typeof(int) });
            MethodInfo generic = theMethod.MakeGenericMethod(recordType);
            var records = generic.Invoke(this, new object[] { 0, 0 });
            IList list = records as IList;
            return list;
        }
        /// <summary>
        /// Get record by ID
        /// </summary>
        public T GetRecord<T>(string id)
        {
            // Linear scan by id. Returns default(T), which is null for record classes, when the
            // type has no list in Data or no id matches.
            List<T> list = GetList<T>();
            if (list != null)
            {
                foreach (T i in list)
                {
                    if ((i as DBRecord).id.Equals(id)) return i;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Insert or create new record (depending on id)
        /// </summary>
        public void SetRecord<T>(DBRecord newRecord)
        {
            // The list is a copy from GetRecords, so it is changed here and assigned back to the
            // Data field further down. Replacing an existing record keeps its position; a new id
            // is appended at the end.
            List<T> list = GetRecords<T>(0, 0);
            bool found = false;

            for (int i = 0; i < list.Count; i++)
            {
                if ((list[i] as DBRecord).id.Equals(newRecord.id))
                {
                    found = true;
                    list.GetType().GetProperty("Item").SetValue(list, newRecord, new object[] { i });
                    break;
                }
            }
            if (!found)
            {
                list.GetType().GetMethod("Add").Invoke(list, new object[] { newRecord });
            }

            // Uses the same type-name match as GetList, so the edited copy lands in the field it
            // came from and replaces the old list object.
            FieldInfo[] fields = data.GetType().GetFields();
            foreach (FieldInfo info in fields)
            {
                if (info.FieldType.ToString().Contains(typeof(T).ToString()))
                {
                    info.SetValue(data, list);
                    break;
                }
            }
            // Every local change raises the version by one and writes the local file at once.
            data.version += 1;
            Save();
        }

        /// <summary>
        /// Remove record
        /// </summary>
        public void DeleteRecord<T>(DBRecord deleteRecord)
        {
            List<T> list = GetRecords<T>(0, 0);
            bool found = false;

            for (int i = 0; i < list.Count; i++)
            {
                if ((list[i] as DBRecord).id.Equals(deleteRecord.id))
                {
                    found = true;
                    // Swaps in the stored instance, because List.Remove compares by Equals, which
                    // for these classes is reference equality, and the record passed in may be a
                    // different object with the same id.
                    deleteRecord = list[i] as DBRecord;
                    break;
                }
            }
            // When the id is not found, the list is unchanged, but the version is still raised and
            // the file saved.
            if (found)
            {
                list.GetType().GetMethod("Remove").Invoke(list, new object[] { deleteRecord });
            }

            FieldInfo[] fields = data.GetType().GetFields();
            foreach (FieldInfo info in fields)
            {
                if (info.FieldType.ToString().Contains(typeof(T).ToString()))
                {
                    info.SetValue(data, list);
                    break;
                }
            }
            data.version += 1;
            Save();
        }

        /// <summary>
        /// Getting sublist from a list
        /// </summary>
        public List<T> GetRecords<T>(int startIndex = 0, int count = 0)
        {
            List<T> list = GetList<T>();
            if (list == null) return null;
            // Clamps the window: a startIndex past the end becomes Count, a count of zero or less
            // means "to the end", and an end past the list is cut to the last index. Example: with
            // five records, start 3 and count 4 give an end of 6, cut to 4, returning records 3
            // and 4; start 7 gives an empty list. Each call returns a new list, so adding to it or
            // removing from it does not touch data.
            if (startIndex >= list.Count) startIndex = list.Count;
            int endIndex = startIndex + count - 1;
            if (count <= 0) endIndex = list.Count - 1;
            else if (endIndex >= list.Count) endIndex = list.Count - 1;
            List<T> subList = new List<T>();
            if (startIndex >= 0 && endIndex >= startIndex)
            {
                for (int i = startIndex; i <= endIndex; i++)
                {
                    subList.Add(list[i]);
                }
            }
            return subList;
        }

        /// <summary>
        /// Gets the first record whose field equals the value passed (only one field)
        /// </summary>
        public T FindRecord<T>(string fieldName, string value)
        {
            List<T> list = GetRecords<T>(0, 0);
            foreach (T i in list)
            {
                // Reads a public field by name through reflection and compares its string form; a
                // null field value never matches.
                if (i.GetType().GetField(fieldName).GetValue(i)?.ToString().Equals(value) == true)
                    return i;
            }

            return default(T);
        }

        protected List<T> GetList<T>()
        {
            FieldInfo[] fields = data.GetType().GetFields();
            foreach (FieldInfo info in fields)
            {
                // Matches the type's full name inside the field type's name, for example Ivy.Item
                // inside the name of List<Ivy.Item>; the first matching field in declaration order
                // wins.
                if (info.FieldType.ToString().Contains(typeof(T).ToString()))
                {
                    return info.GetValue(data) as List<T>;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps, in order, the entries for which FilterRecord returns true; entries that are not
        /// DBRecord reach the filter as null.
        /// </summary>
        public virtual IList GetFilteredList(IList list, Func<DBRecord,bool> FilterRecord)
        {
            List<DBRecord> subList = new List<DBRecord>();
            foreach (object i in list)
            {
                if(FilterRecord(i as DBRecord)) subList.Add(i as DBRecord);
            }
            return subList;
        }

        /// <summary>
        /// Replaces data only when the stored file could be read; otherwise the current data is
        /// kept and the callback gets false.
        /// </summary>
        public virtual void Load(Action<bool> callback = null)
        {
            Data loaded = JSON.Load<Data>("data", true);
            if(loaded != null)
            {
                data = loaded;
                if(callback != null) callback(true);
            }
            else
            {
                if (callback != null) callback(false);
            }
        }

        public void Save(Action<bool> callback = null)
        {
            // The write is synchronous, so the callback always gets true once JSON.Save returns.
            JSON.Save("data", data, true);
            if (callback != null) callback(true);
        }

        /// <summary>
        /// Replaces, in place, the first array entry with the same id; nothing changes when no id
        /// matches.
        /// </summary>
        protected void SaveRecord(DBRecord[] list, DBRecord item)
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].id.Equals(item.id))
                {
                    list[i] = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Drops all records and resets the version to zero in memory only; the file is not touched
        /// until Save.
        /// </summary>
        public void Reset()
        {
            data = new Data();
        }
    }
}
