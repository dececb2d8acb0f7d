/*
 * Keeps the record database in step with a cloud server, on top of the local file store that DB
 * provides. Load(version) reads the local file first and fetches the full data set from the server
 * only when that read fails or the local version is older than the one asked for. Save, Delete and
 * Overwrite push changes, and when the server answers with a newer version they call Load with it,
 * which pulls the newer data. Ping does the same version check. FixLinks rebuilds the object
 * references that are not serialized, and it runs after every successful Load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Ivy {
    public class CloudDB : DB
    {

        /// <summary>
        /// Sent as the id of every Ping request.
        /// </summary>
        public string deviceId = "";

        public void Load(int version, Action<bool> callback = null)
        {
            // Set before loading, so that record helpers that go through DB.current, such as
            // DBRecord.Index and Item.Category, see this instance.
            DB.current = this;
            Load(delegate (bool localSuccess) {
                // Example: a local file at version 5 with version 7 asked for goes to the server,
                // while asking for 0 with a readable local file never does. When the local load
                // fails, short-circuiting skips the version test and data keeps what it held
                // before.
                if (!localSuccess || data.version < version)
                {
                    DBLoadRequest request = new DBLoadRequest();
                    Cloud.Request(request, delegate(bool success, string result) {
                        DBLoadResponse response = null;
                        if (success) response = JsonUtility.FromJson<DBLoadResponse>(result);
                       
                        if (response != null && response.success)
                        {
                            // Held before data is replaced, so the local VAT groups take the place
                            // of the server's whenever any exist; an empty local list keeps the
                            // server's.
                            List<VatGroup> oldVats = data.vats;
                            // The server sends its data compressed, so it is unpacked before it is
                            // parsed into DB.Data.
                            string dataStr = Archive.Decompress(response.data);
                            data = JsonUtility.FromJson<DB.Data>(dataStr);
                            if (oldVats.Count > 0) data.vats = oldVats;
                            // Writes the merged data to the local file, so the next local Load
                            // already sees the new version without asking the server.
                            Save();
                            FixLinks();
                            if (callback != null) callback(true);

                        }
                        else
                        {
                            // Covers both a failed request and a response whose success flag is
                            // false; data is left as it was.
                            if (callback != null) callback(false);
                        }
                    });
                }
                else
                {
                    FixLinks();
                    if (callback != null) callback(true);
                }
            });
        }

        public void Save(DBRecord record, Action<bool> completeCallback = null, Action reloadCallback = null)
        {
            // In audit mode nothing is sent and the caller gets false at once.
            if (Cloud.isAudit)
            {
                Veil.ShowMessage("This action is not allowed in audit mode!");
                if (completeCallback != null) completeCallback(false);
                return;
            }
            // Stamps modTime and, for a record with no id yet, assigns a new id and addTime, so
            // the server receives a new record that already has its identity.
            record.Init();
            string recordData = JsonUtility.ToJson(record);
            // The runtime type name, namespace included (for example Ivy.Item), tells the server
            // which list the JSON belongs to.
            string type = record.GetType().ToString();
            Cloud.Request(new SaveRequest(recordData, type), delegate (bool success, string result) {
                if (success)
                {
                    SaveResponse sr = JsonUtility.FromJson<SaveResponse>(result);
                    if (sr != null && completeCallback != null)
                    {
                        completeCallback(sr.success);
                        // A newer server version means the local copy is behind; Load then fetches
                        // it, and reloadCallback runs only if that fetch succeeds.
                        if (sr.version > data.version)
                        {
                            Load(sr.version, delegate (bool loadSuccess) {
                                if (loadSuccess && reloadCallback != null)  reloadCallback();
                            });
                        }
                        return;
                    }

                }
                if (completeCallback != null) completeCallback(false);
            });

        }

        public void Ping(Action<bool> callback = null)
        {
            Cloud.Request(new PingRequest(deviceId), delegate(bool success, string result) {
                // Only a failed request while Cloud.expired is set reports false; a failed request
                // otherwise still reaches callback(true) below.
                if (!success && Cloud.expired)
                {
                    Veil.ShowMessage("Cannot connect to server!");
                    if (callback != null) callback(false);
                    return;
                }

                // A successful round trip clears the offline flag.
                if (success && Cloud.offline) Cloud.offline = false;

                if (callback != null) callback(true);

                SaveResponse sr = null;

                if (success)  sr = JsonUtility.FromJson<SaveResponse>(result);

                if (success && sr != null)
                {
                    // The callback has already run by this point; any newer version is fetched
                    // afterwards with no completion report.
                    if (sr.success && sr.version > data.version) Load(sr.version);
                }
            });
        }

        public void Overwrite(Action<bool> callback = null)
        {
            // Sends the whole local data set under the type "overwrite" instead of a single
            // record.
            Cloud.Request(new SaveRequest(JsonUtility.ToJson(data), "overwrite"), delegate (bool success, string result) {
                if (success)
                {
                    SaveResponse sr = JsonUtility.FromJson<SaveResponse>(result);
                    if (sr != null)
                    {
                        if (callback != null)
                        { 
                            callback(sr.success);
                            if (sr.version > data.version) Load(sr.version);
                        }
                        return;
                    }

                }
                if (callback != null) callback(false);
            });
        }

        public void Delete(DBRecord record, Action<bool> completeCallback = null, Action reloadCallback = null)
        {
            // Unlike Save, the record is sent as it is, without Init stamping times or an id.
            string recordData = JsonUtility.ToJson(record);
            string type = record.GetType().ToString();
            Cloud.Request(new DBDeleteRequest(recordData, type), delegate (bool success, string result) {
                if (success)
                {
                    SaveResponse sr = JsonUtility.FromJson<SaveResponse>(result);
                    if (sr != null)
                    {
                        if (completeCallback != null)
                        {
                            completeCallback(sr.success);
                            // Same follow-up as Save: a newer server version triggers a Load, and
                            // reloadCallback runs after it succeeds.
                            if (sr.version > data.version)
                            {
                                Load(sr.version, delegate (bool loadSuccess) {
                                    if (loadSuccess && reloadCallback != null) reloadCallback();
                                });
                            }
                        }
                        return;
                    }

                }
                if (completeCallback != null) completeCallback(false);
            });

        }

        /// <summary>
        /// Links are stored as id strings (vat, unit, cat) and the matching object fields are
        /// NonSerialized, so after any deserialization they stay null until this resolves them
        /// through GetRecord. Categories are linked first because each item copies its VAT group
        /// from its category, and in region "ro" its measure unit as well.
        /// </summary>
        public void FixLinks()
        {
            if (data == null) data = new Data();
            if (data.items == null) data.items = new List<Item>();

            foreach (Category c in data.categories)
            { 
                if (!String.IsNullOrEmpty(c.vat)) c.vatGroup = GetRecord<VatGroup>(c.vat);
                if (!String.IsNullOrEmpty(c.unit)) c.measureUnit = GetRecord<Unit>(c.unit);
            }

            foreach (Item i in data.items)
            { 
                if (!String.IsNullOrEmpty(i.cat))
                {
                    i.category = GetRecord<Category>(i.cat);
                    i.vatGroup = i.category.vatGroup;
                    // In region "ro" an item's measure unit comes from its category; in other
                    // regions the item's own unit id is used instead.
                    if (Cloud.region.Equals("ro")) i.measureUnit = i.category.measureUnit;
                }
                if (!Cloud.region.Equals("ro") && !String.IsNullOrEmpty(i.unit)) i.measureUnit = GetRecord<Unit>(i.unit);
            }

            // In region "ro", whenever any VAT group exists, the first one's name is replaced with
            // a single space.
            if (Cloud.region.Equals("ro") && data.vats.Count > 0) data.vats[0].name = " ";
        }
    }
}
