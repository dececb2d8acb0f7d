/*
 * Tracks which categories, units and items the fiscal printer already holds in their current form,
 * so that only new or changed records are sent to it. Each record's id maps to the GetHash value
 * it had when last sent successfully, and these maps are saved encrypted under the account folder
 * as "printerSync". Sync runs categories, then units, then items. Each pass sends one printer
 * command per stale record, records the hash on success and reports to its callback. Init must run
 * first to load the saved state; until then every record counts as stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ivy
{
	[Singleton]
	public class FiscalPrinterSync : MonoBehaviour
	{
		[Singleton]
		public FiscalMobile fiscal;

		[Singleton]
		public DeviceManager deviceManager;

		/// <summary>
		/// Failure count for the pass in progress. Each SyncX resets it and all three passes share
		/// it, so it is only meaningful while the passes run one after another.
		/// </summary>
		public int notSynced = 0;

		/// <summary>
		/// Record id to that record's GetHash at its last successful send. A record is stale when
		/// it has no entry or its hash differs, so any edit that changes the hash causes a resend.
		/// </summary>
		public Dictionary<string, string> itemSync = new Dictionary<string, string>();
		public Dictionary<string, string> categorySync = new Dictionary<string, string>();
		public Dictionary<string, string> unitSync = new Dictionary<string, string>();

		public void Init()
		{
			Load();
		}

		public void Sync(Action<bool> callback, bool resync = false)
		{
			// Each pass starts only inside the previous pass's callback. Because the passes share
			// notSynced, this nesting keeps their failure counts apart.
			SyncCategories((bool categoriesSynced) =>
			{
				fiscal.printer.info.departmentsSynced = true;
				deviceManager.Save();
				SyncUnits((bool unitsSynced) =>
				{
					// A unit failure stops the chain before items and reports false.
					if (!unitsSynced)
					{
						Veil.ShowMessage("Cannot synchronize with printer!", 5f, Veil.MessageBoxButtons.OK);
						if (callback != null)
							callback(false);
						return;
					}

					SyncItems((bool itemsSynced) =>
					   {
						   // On success the veil hides after one second; either way the caller
						   // gets the items result.
						   if (!itemsSynced)
							   Veil.ShowMessage("Cannot synchronize with printer!", 5f, Veil.MessageBoxButtons.OK);
						   else
							   Veil.Hide(1f);

						   if (callback != null)
							   callback(itemsSynced);
					   });
				});
			});
		}

		/// <summary>
		/// Commands for all stale categories are sent at once without waiting for replies.
		/// Completion is judged when the reply arrives for the category whose id matches the last
		/// list entry, reporting true only if no failure has been counted by then. Example: three
		/// stale categories where the second fails gives notSynced 1, so if the last reply comes in
		/// last the callback gets false. An empty list reports true at once.
		/// </summary>
		public void SyncCategories(Action<bool> callback)
		{
			notSynced = 0;
			var categories = DB.current.GetRecords<Category>();
			var categoriesNotSynced = new List<Category>();

			for (var i = 0; i < categories.Count; i++)
				if (!IsCategorySynced(categories[i]) && !categoriesNotSynced.Contains(categories[i]))
					categoriesNotSynced.Add(categories[i]);

			if (categoriesNotSynced.Count == 0)
			{
				callback(true);
				return;
			}

			foreach (var category in categoriesNotSynced)
			{
				Veil.ShowMessage(Dictionary.Translate("Synchronizing categories") + "...");

				SyncCategory(category, (index, syncedCategory, success) =>
				{
					// The counter shows the replying category's position in the list, so replies
					// arriving out of order show e.g. "3/3" before "2/3".
					Veil.ShowMessage(string.Format("{0}... {1}/{2}", Dictionary.Translate("Synchronizing categories"), categoriesNotSynced.IndexOf(syncedCategory) + 1, categoriesNotSynced.Count), 5f);

					if (!success)
						notSynced++;

					if (syncedCategory.id.Equals(categoriesNotSynced.Last().id))
						if (callback != null)
							callback(notSynced == 0);
				});
			}
		}

		/// <summary>
		/// Same flow as SyncCategories: all commands are sent at once and completion is judged on
		/// the reply for the last listed item.
		/// </summary>
		public void SyncItems(Action<bool> callback)
		{
			notSynced = 0;
			var items = DB.current.GetRecords<Item>();
			var itemsNotSynced = new List<Item>();

			for (var i = 0; i < items.Count; i++)
				if (!IsItemSynced(items[i]) && !itemsNotSynced.Contains(items[i]))
					itemsNotSynced.Add(items[i]);

			if (itemsNotSynced.Count == 0)
			{
				callback(true);
				return;
			}

			foreach (var item in itemsNotSynced)
			{
				Veil.ShowMessage(Dictionary.Translate("Synchronizing items") + "...");

				SyncItem(item, (index, syncedItem, success) =>
				{
					Veil.ShowMessage(string.Format("{0}... {1}/{2}", Dictionary.Translate("Synchronizing items"), itemsNotSynced.IndexOf(syncedItem) + 1, itemsNotSynced.Count));
					if (!success)
						notSynced++;

					if (syncedItem.id.Equals(itemsNotSynced.Last().id))
						if (callback != null)
							callback(notSynced == 0);
				});
			}
		}

		public void SyncUnits(Action<bool> callback)
		{
			// Units are sent only for the "ro" region. Other regions report success at once and
			// leave notSynced untouched.
			if (!Cloud.region.Equals("ro"))
			{
				callback(true);
				return;
			}

			notSynced = 0;
			var units = DB.current.GetRecords<Unit>();
			var unitsNotSynced = new List<Unit>();

			for (var i = 0; i < units.Count; i++)
				if (!IsUnitSynced(units[i]) && !unitsNotSynced.Contains(units[i]))
					unitsNotSynced.Add(units[i]);

			if (unitsNotSynced.Count == 0)
			{
				callback(true);
				return;
			}

			// One message with an OK button is shown before sending; per-reply updates show no
			// counts.
			Veil.ShowMessage(Dictionary.Translate("Synchronizing units") + "...", 0, Veil.MessageBoxButtons.OK);

			foreach (var unit in unitsNotSynced)
			{
				SyncUnit(unit, (index, syncedUnit, success) =>
				{
					Veil.ShowMessage(Dictionary.Translate("Synchronizing units") + "...", 5f);
					if (!success)
						notSynced++;

					if (syncedUnit.id.Equals(unitsNotSynced.Last().id))
						if (callback != null)
							callback(notSynced == 0);
				});
			}
		}

		public void SyncItem(Item item, Action<int, Item, bool> callback)
		{
			// The printer slot comes from the item's pid. Without a printer connection the item
			// fails at once.
			var index = item.pid;

			if (fiscal.printer == null)
			{
				callback(index, item, false);
				return;
			}

			var cmd = new ItemSyncCommand(fiscal.printer, item, index);
			cmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   var syncCommand = command as ItemSyncCommand;

			   if (syncCommand.synced)
			   {
				   SetSync(item);

				   if (callback != null)
					   callback(syncCommand.index, item, syncCommand.synced);
			   }
			   else
			   {
				   // For error code 21 the callback waits until the user dismisses the dialog, so
				   // the whole items pass stays open until then.
				   if (syncCommand.errorCode == 21)
				   {
					   Veil.ShowMessage("Value is out of range!", 0, Veil.MessageBoxButtons.OK, delegate (bool confirm)
						{
							if (callback != null)
								callback(syncCommand.index, item, syncCommand.synced);
						});
				   }
				   else
				   {
					   if (callback != null)
						   callback(syncCommand.index, item, syncCommand.synced);
				   }
			   }
		   };
			cmd.Send();
		}

		public void SyncCategory(Category category, Action<int, Category, bool> callback)
		{
			var index = category.Index;
			if (fiscal.printer == null)
			{
				callback(index, category, false);
				return;
			}

			Debug.Log(category.vat);
			Debug.Log(category.vatGroup);
			// The last argument is 1 when the category has no unit string, otherwise the index of
			// its measure unit.
			var cmd = new DepartmentCommand(fiscal.printer, index, category.name, category.vatGroup.name, string.IsNullOrEmpty(category.unit) ? 1 : category.measureUnit.Index);
			cmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   var syncCommand = command as DepartmentCommand;

			   if (syncCommand.synced)
				   SetSync(category);

			   // The callback gets the department id reported by the command, not the index passed
			   // in.
			   if (callback != null)
				   callback(syncCommand.departmentId, category, syncCommand.synced);
		   };
			cmd.Send();
		}

		public void SyncUnit(Unit unit, Action<int, Unit, bool> callback)
		{
			var index = unit.Index;

			if (fiscal.printer == null)
			{
				callback(index, unit, false);
				return;
			}

			// This check lets direct callers skip records already sent. Within SyncUnits the list
			// is already filtered, so there it never triggers.
			if (IsUnitSynced(unit))
			{
				callback(index, unit, true);
				return;
			}

			var cmd = new UnitSyncCommand(fiscal.printer, unit, index);
			cmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   var syncCommand = command as UnitSyncCommand;

			   if (syncCommand.synced)
				   SetSync(unit);

			   if (callback != null)
				   callback(syncCommand.index, unit, syncCommand.synced);
		   };
			cmd.Send();
		}

		public bool IsItemSynced(Item item)
		{
			// True only when a stored hash exists and equals the record's current GetHash.
			if (!itemSync.ContainsKey(item.id))
				return false;

			if (itemSync[item.id].Equals(item.GetHash()))
				return true;

			return false;
		}

		public bool IsCategorySynced(Category category)
		{
			if (!categorySync.ContainsKey(category.id))
				return false;

			if (categorySync[category.id].Equals(category.GetHash()))
				return true;

			return false;
		}

		public bool IsUnitSynced(Unit unit)
		{
			if (!unitSync.ContainsKey(unit.id))
				return false;

			if (unitSync[unit.id].Equals(unit.GetHash()))
				return true;

			return false;
		}

		public void SetSync(Item item)
		{
			// This is an upsert followed by a full Save, so every successful record rewrites the
			// whole file.
			if (!itemSync.ContainsKey(item.id))
				itemSync.Add(item.id, item.GetHash());
			else
				itemSync[item.id] = item.GetHash();

			Save();
		}

		public void SetSync(Category category)
		{
			if (!categorySync.ContainsKey(category.id))
				categorySync.Add(category.id, category.GetHash());
			else
				categorySync[category.id] = category.GetHash();

			Save();
		}

		public void SetSync(Unit unit)
		{
			if (!unitSync.ContainsKey(unit.id))
				unitSync.Add(unit.id, unit.GetHash());
			else
				unitSync[unit.id] = unit.GetHash();

			Save();
		}

		/// <summary>
		/// Load replays saved entries through this overload, so Save also runs once per loaded
		/// entry.
		/// </summary>
		public void SetSync(Dictionary<string, string> syncList, SyncInfo syncInfo)
		{
			if (!syncList.ContainsKey(syncInfo.id))
				syncList.Add(syncInfo.id, syncInfo.hash);
			else
				syncList[syncInfo.id] = syncInfo.hash;

			Save();
		}

		/// <summary>
		/// Empties all three maps and saves them, so the next Sync resends every record.
		/// </summary>
		public void ClearSync()
		{
			itemSync.Clear();
			categorySync.Clear();
			unitSync.Clear();

			Save();
		}

		protected void Load()
		{
			// This is the same path JSON.Load resolves for "printerSync" when an account is set.
			if (System.IO.File.Exists(Application.persistentDataPath + "/" + Cloud.account + "/printerSync"))
			{
				var data = JSON.Load<Data>("printerSync");

				// A missing or unreadable file, or one without an items list, resets everything to
				// unsynced.
				if (data == null || data.items == null)
				{
					ClearSync();
					return;
				}

				// Loaded entries merge into the current maps: matching ids are overwritten and
				// other ids are kept.
				foreach (var info in data.items)
					SetSync(itemSync, info);

				foreach (var info in data.categories)
					SetSync(categorySync, info);

				foreach (var info in data.units)
					SetSync(unitSync, info);
			}
			else
				ClearSync();
		}

		/// <summary>
		/// Shape written to disk. JsonUtility does not serialize dictionaries, so each map is
		/// stored as a list of id/hash pairs.
		/// </summary>
		[Serializable]
		public class Data
		{
			public List<SyncInfo> items = new List<SyncInfo>();
			public List<SyncInfo> categories = new List<SyncInfo>();
			public List<SyncInfo> units = new List<SyncInfo>();
		}

		[Serializable]
		public class SyncInfo
		{
			public string id = "";
			public string hash = "";
		}

		/// <summary>
		/// Without an account nothing is written, and the sync state lives only in memory.
		/// </summary>
		public void Save()
		{
			if (string.IsNullOrEmpty(Cloud.account))
				return;

			var data = new Data();

			foreach (var info in itemSync)
				data.items.Add(new SyncInfo { id = info.Key, hash = info.Value });

			foreach (var info in categorySync)
				data.categories.Add(new SyncInfo { id = info.Key, hash = info.Value });

			foreach (var info in unitSync)
				data.units.Add(new SyncInfo { id = info.Key, hash = info.Value });

			JSON.Save("printerSync", data);
		}
	}
}
