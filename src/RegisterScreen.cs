/*
 * Shows categories and items from the local database and adds a chosen item to the current sale.
 * At top level with empty search it lists active categories, then active items without a category.
 * An open category lists its items, and search text lists items by name substring or exact pid
 * across all categories. Refresh rebuilds records and sizes the list, the list calls OnRowAdded to
 * bind each row, and row clicks come back to OnRowClick. OnRowClick opens a category, or checks
 * printer sync and passes an item to the sales screen. Barcode scans reach the same path through a
 * dictionary rebuilt for each scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Ivy
{
	/// <summary>
	/// Init sets colour, name and image by record type; a record that is neither Item nor Category
	/// leaves the row's previous look. OnClick forwards the record only when a callback was given.
	/// </summary>
	public class RegisterItemRow : MonoBehaviour
	{
		public TextMeshProUGUI text;
		public Image background;
		public Image image;
		public Color categoryColor;
		public Color itemColor;
		DBRecord record;
		Action<DBRecord> onClick;

		public void Init(DBRecord record, Action<DBRecord> onClick = null)
		{
			this.record = record;
			this.onClick = onClick;
			if ((record as Item) != null)
			{
				Item i = record as Item;
				background.color = itemColor;
				text.text = i.name;
				DownloadFile.SetImage(i.img, image);
			}
			else if ((record as Category) != null)
			{
				Category c = record as Category;
				background.color = categoryColor;
				text.text = c.name;
				DownloadFile.SetImage(c.img, image);
			}
		}

		public void OnClick()
		{
			if (onClick != null)
			{
				onClick(record);
			}
		}

	}
	[Singleton]
	public class RegisterScreen : Screen
	{
		public BarcodeReader barcodeReader;
		public TextMeshProUGUI title;
		public TMP_InputField searchField;
		public GameObject backButton;
		public List list;
		[Singleton]
		public SalesScreen salesScreen;
		[Singleton]
		public FiscalPrinterSync fiscalPrinterSync;
		[Singleton]
		public CSVManager csvManager;
		[Singleton]
		public FiscalMobile fiscal;
		protected SortButton.SortType sortType = SortButton.SortType.NameAsc;
		public GridLayoutGroup mainGrid;
		protected Category currentCategory;
		public SortButton sortButton;
		/// <summary>
		/// Keys are barcodes; when items share a barcode, the first one found keeps it.
		/// </summary>
		public Dictionary<string, Item> barcodeDictionary = new Dictionary<string, Item>();

		/// <summary>
		/// Rows of the current view, read by index in OnRowAdded; at top level categories come
		/// first.
		/// </summary>
		protected IList records;

		void Awake()
		{
			sortButton.onChangeSort.AddListener(OnSortChange);
			list.OnRowAdded.AddListener(OnRowAdded);
		}

		/// <summary>
		/// Reset waits one frame, and AddTo ties that subscription to this object so it does not
		/// outlive it.
		/// </summary>
		private void OnEnable()
		{
			Observable.NextFrame().Subscribe((UniRx.Unit _) =>
			{
				Reset();
			}).AddTo(this);
			if(fiscal.printer != null)
			{
				fiscal.printer.CheckSalesStatus();
			}
		}

		/// <summary>
		/// Leaving the screen returns to the top level with an empty search and stops any active
		/// scan.
		/// </summary>
		private void OnDisable()
		{
			currentCategory = null;
			searchField.text = "";
			if (barcodeReader.gameObject.activeSelf)
			{
				barcodeReader.StopScan();
			}
		}

		public void OnSortChange(SortButton.SortType sortType)
		{
			this.sortType = sortType;
			Refresh();
		}
		public void Refresh()
		{
			// The title is "Categories" at top level, otherwise the search text, otherwise the
			// open category's name; search outranks the category.
			backButton.SetActive(currentCategory != null);
			if (ShouldShowCategories())
			{
				this.title.text = Dictionary.Translate("Categories");
			}
			else if (searchField.text.Length > 0)
			{ 
				this.title.text = searchField.text;
			}
			else
			{
				this.title.text = currentCategory.name;
			}

			if (ShouldShowCategories()) {

				IList listCats = GetFilteredList(DB.current.GetRecords<Category>());
				listCats = SortCats(listCats);

				IList listItems = GetFilteredList(DB.current.GetRecords<Item>());
				listItems = SortItems(listItems);

				records = new List<DBRecord>();
				foreach (object c in listCats)
				{
					((List<DBRecord>)records).Add((DBRecord)c);
				}
				foreach (object c in listItems)
				{
					((List<DBRecord>)records).Add((DBRecord)c);
				}
			}
			else
			{
				records = GetFilteredList(DB.current.GetRecords<Item>());
				records = SortItems(records);
			}
			// Init gets only a count; rows are bound later through OnRowAdded, so records must be
			// replaced before this call.
			list.Init(records.Count);
		}
		/// <summary>
		/// Descending orders reverse the ascending result, so equal keys come out in reverse of
		/// their input order; a sort type with no case keeps input order.
		/// </summary>
		public List<Category> SortCats(IList records)
		{
			IEnumerable<Category> enumerableCats = records.Cast<Category>();
			switch (this.sortType)
			{
				case SortButton.SortType.AddedAsc:
					enumerableCats = enumerableCats.OrderBy(f => f.addTime).ToList();
					break;
				case SortButton.SortType.AddedDesc:
					enumerableCats = enumerableCats.OrderBy(f => f.addTime).Reverse().ToList();
					break;
				case SortButton.SortType.NameAsc:
					enumerableCats = enumerableCats.OrderBy(f => f.name).ToList();
					break;
				case SortButton.SortType.NameDesc:
					enumerableCats = enumerableCats.OrderBy(f => f.name).Reverse().ToList();
					break;
			}
			return enumerableCats.ToList();
		}
		/// <summary>
		/// Every record must be an Item or the cast throws while the list is built.
		/// </summary>
		public List<Item> SortItems(IList records)
		{
			IEnumerable<Item> enumerableItems = records.Cast<Item>();
			switch (this.sortType)
			{
				case SortButton.SortType.AddedAsc:
					enumerableItems = enumerableItems.OrderBy(f => f.addTime).ToList();
					break;
				case SortButton.SortType.AddedDesc:
					enumerableItems = enumerableItems.OrderBy(f => f.addTime).Reverse().ToList();
					break;
				case SortButton.SortType.NameAsc:
					enumerableItems = enumerableItems.OrderBy(f => f.name).ToList();
					break;
				case SortButton.SortType.NameDesc:
					enumerableItems = enumerableItems.OrderBy(f => f.name).Reverse().ToList();
					break;
			}
			return enumerableItems.ToList();
		}
		public void Reset()
		{
			list.Reset();
			Refresh();
		}

		public void OnRowAdded(int index, GameObject go)
		{
			go.GetComponent<RegisterItemRow>().Init(records[index] as DBRecord, OnRowClick);
		}
		/// <summary>
		/// Categories show only with empty search and no open category.
		/// </summary>
		protected bool ShouldShowCategories()
		{
			if(searchField.text.Length > 0)
			{
				return false;
			}
			if(currentCategory != null)
			{
				return false;
			}

			return true;
		}
		protected IList GetFilteredList(IList list)
		{
			List<DBRecord> filteredList = new List<DBRecord>();
			foreach (object o in list)
			{
				if (FilterRecord(o as DBRecord))
				{
					filteredList.Add(o as DBRecord);
				}
			}
			return filteredList;
		}

		/// <summary>
		/// Inactive records never pass, and active categories always pass. An item passes on a
		/// case-insensitive name match or an exact pid match while searching, on belonging to the
		/// open category inside one, and on having no category at top level. Any other record type
		/// is rejected.
		/// </summary>
		protected virtual bool FilterRecord(DBRecord record)
		{ 
			if (!record.active)
			{
				return false;
			}
			if(record as Category != null)
			{
				return true;
			}
			if(record as Item != null)
			{
				Item i = record as Item;
				if (!string.IsNullOrEmpty(searchField.text))
				{
					if (i.name.ToLower().Contains(searchField.text.ToLower()))
					{
						return true;
					}
					if (i.pid.ToString().Equals(searchField.text))
					{
						return true;
					}
				}
				else if (currentCategory != null)
				{
					return i.cat.Equals(currentCategory.id);
				}
				else
				{
					return string.IsNullOrEmpty(i.cat);
				}
			}
			return false;
		}

		public void OnBackButtonClick()
		{
			currentCategory = null;
			Reset();
		}

		/// <summary>
		/// Outside the Windows editor an item must be synced with the printer, and so must its
		/// category. In region "ro" an item's unit must also exist and be synced. A category opens
		/// and reloads the list.
		/// </summary>
		public void OnRowClick(DBRecord record)
		{
			if(record as Item != null)
			{
				Item item = record as Item;
				if (Application.platform != RuntimePlatform.WindowsEditor)
				{
					if (!fiscalPrinterSync.IsItemSynced(item))
					{
						Veil.ShowMessage("Item is not synchronized with printer!");
						return;
					}
					if (!fiscalPrinterSync.IsCategorySynced(item.category))
					{
						Veil.ShowMessage("Item's category is not synchronized with printer!");
						return;
					}
					if (!string.IsNullOrEmpty(item.unit) && Cloud.region.Equals("ro"))
					{
						Unit u = DB.current.GetRecord<Unit>(item.unit);
						if(u == null || !fiscalPrinterSync.IsUnitSynced(u))
                        {
							Veil.ShowMessage("Item's measure unit is not synchronized with printer!");
							return;
						}
					}
				}

				salesScreen.AddSaleInfo(record as Item);
			}
			else if(record as Category != null)
			{
				currentCategory = record as Category;
				Reset();
			}
		}
		private void CreateBarcodesDictionary()
        {
			barcodeDictionary.Clear();
			foreach(Item i in DB.current.GetRecords<Item>())
            {
				if (!string.IsNullOrEmpty(i.barcode) && !barcodeDictionary.ContainsKey(i.barcode))
				{
					barcodeDictionary.Add(i.barcode, i);
				}
			}
        }
		/// <summary>
		/// The dictionary is rebuilt each scan, so items added since the last scan are found. A
		/// known code takes the same path as a row click; an unknown one shows a message and clears
		/// the input once confirmed.
		/// </summary>
		public void OnBarcodeScanClick()
        {
			CreateBarcodesDictionary();
			barcodeReader.StartScan((string barcode) =>
			{
				if (!string.IsNullOrEmpty(barcode))
				{
					if (barcodeDictionary.ContainsKey(barcode))
					{
						OnRowClick(barcodeDictionary[barcode]);
						barcodeReader.ClearInput();
					}
					else
					{
						Veil.ShowMessage("Barcode not found!", 0, Veil.MessageBoxButtons.OK, (bool confirm) =>
						{
							barcodeReader.ClearInput();
						});
					}
				}
			});
		}
	}
}
