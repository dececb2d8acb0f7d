using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SFB;

namespace Ivy
{
	/// <summary>
	/// Item add / edit / delete row
	/// </summary>
	public class ItemRow : RecordRow
	{
		/// <summary>
		/// Image icon
		/// </summary>
		public Image imageIcon;

		/// <summary>
		/// Image upload icon - copy of image icon
		/// </summary>
		public Image imageUploadIcon;

		/// <summary>
		/// Image no sync with fiscal icon
		/// </summary>
		public GameObject imageNoSync;

		/// <summary>
		/// Image not active icon
		/// </summary>
		public GameObject imageNotActive;

		/// <summary>
		/// Text name
		/// </summary>
		public TextMeshProUGUI textName;

		/// <summary>
		/// Text price
		/// </summary>
		public TextMeshProUGUI textPrice;

		/// <summary>
		/// Input name
		/// </summary>
		public TMP_InputField inputName;

		/// <summary>
		/// Input price without vat
		/// </summary>
		public TMP_InputField inputPriceWithoutVat;

		/// <summary>
		/// Input price with vat
		/// </summary>
		public TMP_InputField inputPriceWithVat;

		/// <summary>
		/// Input final price
		/// </summary>
		public TMP_InputField inputFinalPrice;

		/// <summary>
		/// Input discount
		/// </summary>
		public TMP_InputField inputDiscount;

		/// <summary>
		/// Input barcode
		/// </summary>
		public TMP_InputField inputBarcode;

		/// <summary>
		/// Id input
		/// </summary>
		public TMP_InputField inputId;

		/// <summary>
		/// Dropdown category
		/// </summary>
		public TMP_Dropdown dropdownCategory;

		/// <summary>
		/// Dropdown vat
		/// </summary>
		public TMP_Dropdown dropdownVat;

		/// <summary>
		/// Dropdown UM
		/// </summary>
		public TMP_Dropdown dropdownUnit;

		/// <summary>
		/// Text button discount
		/// </summary>
		public TextMeshProUGUI buttonDiscount;

		/// <summary>
		/// Toggle disable
		/// </summary>
		public Toggle disableToggle;

		/// <summary>
		/// Button barcode
		/// </summary>
		public GameObject buttonBarcode;

		/// <summary>
		/// Button camera
		/// </summary>
		public GameObject buttonCamera;

		/// <summary>
		/// Main item
		/// </summary>
		protected Item item;

		/// <summary>
		/// Item screen
		/// </summary>
		protected ItemScreen itemScreen;

		/// <summary>
		/// Is new record
		/// </summary>
		protected bool isNewRecord;

		/// <summary>
		/// Discount type
		/// </summary>
		protected DiscountType discountType = DiscountType.Percent;

		/// <summary>
		/// Fiscal printer sync - singleton
		/// </summary>
		[Singleton]
		public FiscalPrinterSync fiscalPrinterSync;

		/// <summary>
		/// Fiscal printer screen - singleton
		/// </summary>
		[Singleton]
		public FiscalPrinterScreen fiscalPrinterScreen;

		/// <summary>
		/// Subscription screen - singleton
		/// </summary>
		[Singleton]
		public SubscriptionScreen subscriptionScreen;

		/// <summary>
		/// Fiscal mobile - singleton
		/// </summary>
		[Singleton]
		public FiscalMobile fiscal;

		/// <summary>
		/// Settings - singleton
		/// </summary>
		[Singleton]
		public Settings settings;

		/// <summary>
		/// WebGL - singleton
		/// </summary>
		[Singleton]
		public WebGL webGL;

		/// <summary>
		/// Awake
		/// </summary>
		void Awake()
		{
			buttonBarcode.SetActive(false);
			buttonCamera.SetActive(false);
		}

		/// <summary>
		/// Init row
		/// </summary>
		/// <param name="record"> Item </param>
		public override void Init(DBRecord record)
		{
			base.Init(record);
			itemScreen = GetComponentInParent<ItemScreen>();
		}

		/// <summary>
		/// Init actual record - clone item
		/// </summary>
		protected override void InitRecord()
		{
			// The row edits a clone; the shared record is replaced only after a successful save.
			item = (record as Item).Clone<Item>();

			textName.text = string.Format("{0}\n{1}", item.pid, item.name);
			textPrice.text = string.Format("{0:0.00} {1}", item.FinalPrice, settings.GetString("currency", ""));
			// Inactive items never show the no-sync flag.
			imageNoSync.SetActive(!fiscalPrinterSync.IsItemSynced(item) && item.active);
			imageNotActive.SetActive(!item.active);

			DownloadFile.SetImage(item.img, imageIcon); // record is Item
		}

		/// <summary>
		/// Fill fields of input fields
		/// </summary>
		protected override void FillFields()
		{
			if (item.pid == 0)
			{
				inputId.text = GetLowestAvailableID().ToString();
			}

            inputId.text = $"{item.pid}";
			inputName.text = item.name;
			inputBarcode.text = item.barcode;
			// Edit mode starts with the upload preview showing the row's current picture.
			imageUploadIcon.sprite = imageIcon.sprite;

			inputFinalPrice.readOnly = true;

			// Category	
			disableToggle.isOn = item.active;

			FillDropdown(dropdownCategory, typeof(Category), item.cat, "{0}", new string[] { "name" }, true);
			// Choosing a category also sets the item's VAT group and, for "ro", its unit. So this
			// must run before those dropdowns are filled.
			OnCategoryChange();

			FillDropdown(dropdownVat, typeof(VatGroup), item.vatGroup == null ? "" : item.vatGroup.id, "{0}: {1}%", new string[] { "name", "vat" }, false);
			// VAT cannot be edited here; it follows the category.
			dropdownVat.interactable = false;
			if (Cloud.region.Equals("ro") && dropdownVat.options[0].text.EndsWith("0%"))
				dropdownVat.options[0].text = "FĂRĂ TVA: 0%";
			OnVatChange();
			// A new item starts on the second VAT option.
			if (string.IsNullOrEmpty(item.id) && dropdownVat.options.Count > 0)
				dropdownVat.value = 1;

			FillDropdown(dropdownUnit, typeof(Unit), item.unit, "{0}", new string[] { "name" }, false);
			if (Cloud.region.Equals("ro")) dropdownUnit.interactable = false;
			OnUnitChange();

			Refresh();
		}

		public void OnNameChange()
		{
			item.name = inputName.text;
		}

		/// <summary>
		/// On id change
		/// </summary>
		public void OnIDChange()
		{
			// Text that does not parse sets the pid to 0.
			int.TryParse(inputId.text, out item.pid);
		}

		public void OnVatChange()
		{
			var vatGroups = DB.current.GetRecords<VatGroup>();
			// The dropdown position indexes the VAT records directly.
			item.vatGroup = vatGroups[dropdownVat.value];

			Refresh();
		}


		public void OnCategoryChange()
		{
			// Option 0 is the empty "no category" entry added by FillDropdown. Record N is
			// therefore at option N+1.
			if (dropdownCategory.value == 0)
			{
				item.category = null;
				item.cat = "";
				return;
			}
			else
			{
				var categories = DB.current.GetRecords<Category>();
				item.category = categories[dropdownCategory.value - 1];
				if (item.category != null)
				{
					item.cat = item.category.id;
					item.vatGroup = item.category.vatGroup;
					if (Cloud.region.Equals("ro"))
					{
						item.measureUnit = item.category.measureUnit;
						// For "ro" the unit is taken from the category. This assumes the category
						// has a unit.
						item.unit = item.measureUnit.id;
					}
				}
				else
				{
					item.cat = "";
				}
			}
			Refresh();
		}

		public void OnBasePriceChange()
		{
			double.TryParse(inputPriceWithoutVat.text, out double val);
			item.BasePrice = val;

			Refresh();
		}

		public void OnFinalPriceChange()
		{
			double.TryParse(inputPriceWithVat.text, out double val);
			// The price with VAT is rounded to 2 decimals: 12.345 becomes 12.35 (banker's rounding
			// gives 12.34). The other values are derived from it by Item.
			item.PriceWithVat = Math.Round(val, 2);

			Refresh();
		}


		public void OnDiscountChange()
		{
			double value = 0;
			if (double.TryParse(inputDiscount.text, out value))
			{
				if (discountType == DiscountType.Amount)
				{
					// An amount discount is capped at the price with VAT, so the final price
					// cannot go below zero through the amount.
					if (value > item.PriceWithVat)
					{
						value = item.PriceWithVat;
					}

					item.DiscountAmount = value;
				}
				else
				{
					// A percent discount is kept between -10000 and 99.99. A negative percent
					// raises the price.
					if (value > 99.99)
					{
						value = 99.99;
					}
					else if (value < -10000)
					{
						value = -10000;
					}

					item.DiscountPercent = value;
				}
			}

			Refresh();
		}

		/// <summary>
		/// On discount type click
		/// </summary>
		public void OnDiscountTypeClick()
		{
			SetDiscountType(discountType == DiscountType.Amount ? DiscountType.Percent : DiscountType.Amount);
		}

		/// <summary>
		/// Set discount type
		/// </summary>
		/// <param name="discountType">Discount type</param>
		protected void SetDiscountType(DiscountType discountType)
		{
			if (this.discountType == discountType)
				return;

			this.discountType = discountType;

			Refresh();
		}

		/// <summary>
		/// Get lowest available id
		/// </summary>
		/// <returns>int</returns>
		public int GetLowestAvailableID()
		{
			// The lowest free pid from 101 up. Pids 101,102,104 give 103; no items give 101; pids
			// 101..103 give 104.
			int[] pids = new int[DB.current.data.items.Count];
			for (int i = 0; i < DB.current.data.items.Count; i++)
			{
				pids[i] = DB.current.data.items[i].pid;
			}
			System.Array.Sort(pids);

			int id = 101;
			for (int i = 0; i < pids.Length; i++)
			{
				// Sorted, so a pid equal to id takes it; pids below 101 and repeated ones are passed
				// over.
				if (pids[i] == id)
				{
					id++;
				}
			}
			return id;
		}

		/// <summary>
		/// On unit change
		/// </summary>
		public void OnUnitChange()
		{
			var unitGroups = DB.current.GetRecords<Unit>();
			item.measureUnit = unitGroups[dropdownUnit.value];

			if (item.measureUnit != null)
			{
				item.unit = item.measureUnit.id;
			}
			else
			{
				item.unit = "";
			}
		}

		/// <summary>
		/// On disable toggle change
		/// </summary>
		public void OnDisableToggleChange()
		{
			item.active = disableToggle.isOn;
		}

		/// <summary>
		/// On barcode scan click
		/// </summary>
		public void OnBarcodeScanClick()
		{
			// The scanned value goes through the input field, so OnBarcodeChange stores it on the
			// item.
			itemScreen.barcodeReader.StartScan((barcode) => {
				inputBarcode.text = barcode;
			});
		}

		/// <summary>
		/// On barcode change
		/// </summary>
		public void OnBarcodeChange()
		{
			item.barcode = inputBarcode.text;
		}

		/// <summary>
		/// On image reader click
		/// </summary>
		public void OnImageReaderClick()
		{
			if (Cloud.isAudit)
				return;

			itemScreen.imageReader.Capture((texture) => {
				texture = ImageResizer.Resize(texture, 128, 128, true);
				itemScreen.imageReader.gameObject.SetActive(false);
				SetImage(texture);
			});
		}

		/// <summary>
		/// On gallery click
		/// </summary>
		public void OnGalleryClick()
		{
			if (Cloud.isAudit)
				return;

			var extensions = new[] {
				new ExtensionFilter("Image Files", "png", "jpg", "jpeg")
			};

			var paths = StandaloneFileBrowser.OpenFilePanel("Select image", "", extensions, false);
			if (paths.Length > 0)
			{
				var bytes = File.ReadAllBytes(paths[0]);
				var texture = new Texture2D(2, 2);
				texture.LoadImage(bytes);
				texture = ImageResizer.Resize(texture, 128, 128, true);

				SetImage(texture);
			}
		}

		/// <summary>
		/// Sync item with printer
		/// </summary>
		public void SyncItem()
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3, Veil.MessageBoxButtons.OK);
				return;
			}

			Veil.ShowMessage("Synchronizing items", 5);

			fiscalPrinterSync.SyncItem(item, (index, syncedItem, success) => {
				if (success)
				{
					Veil.Hide();
					fiscalPrinterSync.Save();
				}
				else
				{
					Veil.ShowMessage("Cannot synchronize with printer!", 0, Veil.MessageBoxButtons.OK);
				}

				if (isNewRecord)
				{
					itemScreen.Reset();
				}
				else
				{
					// A new item makes the whole list reload instead of updating this row.
					imageNoSync.SetActive(!success);
				}
			});
		}

		/// <summary>
		/// SetImage
		/// </summary>
		/// <param name="texture">Texture</param>
		public void SetImage(Texture2D texture)
		{
			imageIcon.sprite = imageUploadIcon.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);

			// upload image
			var bytes = texture.EncodeToPNG();
			string fileName = GUID.Get() + ".png";
			// A new GUID file name per picture; the local copy is written before the upload
			// starts.
			File.WriteAllBytes(Application.persistentDataPath + "/" + Cloud.account + "/images/" + fileName, bytes);

			item.img = fileName;

			UploadFile.Start(fileName, "image", bytes, success => {
				if (!success)
				{
					Veil.ShowMessage("An error occurred while uploading the image!", 3, Veil.MessageBoxButtons.OK);

				}
			});
		}

		/// <summary>
		/// Refresh
		/// </summary>
		protected override void RefreshFields()
		{
			inputPriceWithoutVat.text = item.BasePrice.ToString("0.00");
			inputPriceWithVat.text = item.PriceWithVat.ToString("0.00");
			inputFinalPrice.text = item.FinalPrice.ToString("0.00");
			if (discountType == DiscountType.Amount)
			{
				inputDiscount.text = item.DiscountAmount.ToString("0.00");
			}
			else
			{
				inputDiscount.text = item.DiscountPercent.ToString("0.00");
			}
			buttonDiscount.text = (discountType == DiscountType.Amount) ? settings.GetString("currency", "") : "%";

			if (item.category != null)
			{
				// A category's VAT and unit decide the dropdown positions: record Index 3 shows
				// option 2. Both links must be set on the category.
				dropdownVat.value = item.category.vatGroup.Index - 1;
				if (Cloud.region.Equals("ro"))
				{
					dropdownUnit.value = item.category.measureUnit.Index - 1;
				}
			}
		}

		/// <summary>
		/// On save click
		/// </summary>
		public void OnSaveClick()
		{
			CancelInvoke("Save");
			// Save runs 0.25 s after the last click, so repeated clicks lead to one save.
			Invoke("Save", 0.25f);
		}

		/// <summary>
		/// Save item
		/// </summary>
		protected void Save()
		{
			// The final price must be above zero after the discount.
			if (item.FinalPrice <= 0)
			{
				Veil.ShowMessage("Final price cannot be 0 or negative!", 0, Veil.MessageBoxButtons.OK);

				return;
			}

			// avoid empty categories
			if (string.IsNullOrEmpty(item.cat))
			{
				Veil.ShowMessage("You must choose a category!", 0, Veil.MessageBoxButtons.OK);

				return;
			}

			// verificam daca produsul dupa pid exista deja in db
			List<Item> items = DB.current.data.items;
			// Pids must be unique among items other than this one. The id check lets an item keep
			// its own pid.
			foreach (Item itm in items)
			{
				if (item.pid == itm.pid && !item.id.Equals(itm.id))
				{
					Veil.ShowMessage("Item with this ID already exists!", 0, Veil.MessageBoxButtons.OK);
					return;
				}
			}

			if (itemScreen.Validate())
			{
				// Read before the save assigns an id, so the new-record branch below still works.
				isNewRecord = string.IsNullOrEmpty(item.id);

				Veil.ShowMessage("Saving...");
				(DB.current as CloudDB).Save(item, success => {
					if (!success)
					{
						Veil.ShowMessage("Cannot connect to server!", 2, Veil.MessageBoxButtons.OK);
					}
					else
					{
						DB.current.SetRecord<Item>(item);
						record = item;

						Veil.Hide();
						CloseField();

						if (fiscal.printer != null)
						{
							SyncItem();
						}
						else if (isNewRecord)
						{
							itemScreen.Reset();
						}

						// Logged after the local store is updated, so it uses the id given by the
						// server.
						subscriptionScreen.LogOperator(OperatorLogInfo.Action.ChangeRecord, "item_" + item.id);
					}
				}, () => {
					// The server data changed underneath, so the screen reloads and local edits
					// are dropped.
					Veil.ShowMessage("Database changed, reloading...", 2, Veil.MessageBoxButtons.None);
					itemScreen.Reset();
				});
			}
		}
	}
}
