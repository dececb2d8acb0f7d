using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SFB;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
	/// <summary>
	/// Category screen
	/// </summary>
	public class CategoryScreen : LibrarySection
	{
		/// <summary>
		/// Image reader - singleton
		/// </summary>
		[Singleton]
		public ImageReader imageReader;

		/// <summary>
		/// CSV manager - singleton
		/// </summary>
		[Singleton]
		public CSVManager csvManager;

		/// <summary>
		/// Gallery screen - singleton
		/// </summary>
		[Singleton]
		public GalleryScreen galleryScreen;

		/// <summary>
		/// Init
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			// Set after base.Awake so the library section lists Category records.
			recordType = typeof(Category);
		}

		/// <summary>
		/// Sort list
		/// </summary>
		protected override void SortList()
		{
			IEnumerable<Category> categoryList = records.Cast<Category>();

			switch (sortType)
			{
				case SortButton.SortType.AddedAsc:
					records = categoryList.OrderBy(f => f.addTime).ToList<DBRecord>();
					break;

				case SortButton.SortType.AddedDesc:
					// Descending order is the ascending order reversed. So records with equal keys
					// also come out in reverse order.
					records = categoryList.OrderBy(f => f.addTime).Reverse().ToList<DBRecord>();
					break;

				case SortButton.SortType.NameAsc:
					records = categoryList.OrderBy(f => f.name).ToList<DBRecord>();
					break;

				case SortButton.SortType.NameDesc:
					records = categoryList.OrderBy(f => f.name).Reverse().ToList<DBRecord>();
					break;
			}
		}

		/// <summary>
		/// Refresh
		/// </summary>
		public override void Refresh()
		{
			// call base method:
			base.Refresh();
			// At 50 categories or more the add button is hidden after every refresh, which caps
			// creation from this screen.
			if (records.Count >= 50)
				addButton.gameObject.SetActive(false);
		}

		/// <summary>
		/// On row added
		/// </summary>
		/// <param name="go">Game object</param>
		/// <param name="record">Record</param>
		protected override void OnRowAdded(GameObject go, DBRecord record)
		{
			go.GetComponent<CategoryRow>().Init(record as Category);
		}

		/// <summary>
		/// Filter record
		/// </summary>
		/// <param name="record">Record</param>
		/// <returns>true</returns>
		protected override bool FilterRecord(DBRecord record)
		{
			Category category = record as Category;

			// An empty filter shows every category.
			if (string.IsNullOrEmpty(filterText))
			{
				return true;
			}

			// The name match ignores case and matches anywhere in the name: filter "dr" matches
			// "Drinks" and "Cold drinks".
			if (category.name.ToLower().Contains(filterText.ToLower()))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// On add record
		/// </summary>
		public void OnAddRecord()
		{
			// A new Category has no id yet. OnSaveClick treats an empty id as a new record.
			Category record = new Category();
			OnAddRecord(record);
		}

		/// <summary>
		/// Export categories
		/// </summary>
		public void ExportCategories()
		{
			Veil.ShowMessage("Exporting categories...");
			try
			{
				var extensions = new[] {
					new ExtensionFilter("CSV Files", "csv")
				};
				var paths = StandaloneFileBrowser.OpenFolderPanel("Select folder", "", false);
				if (paths.Length > 0)
				{
					csvManager.ShareFile(csvManager.ExportCSV(csvManager.GetCategoriesCSV(), "DB_Categories", paths[0]));
				}
			}
			catch { }

			Reset();
			Veil.Hide();
		}
	}
}
