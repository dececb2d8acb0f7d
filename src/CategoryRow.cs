using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SFB;

namespace Ivy
{
	/// <summary>
	///  Category add / edit / delete row
	/// </summary>
	public class CategoryRow : RecordRow
	{
		/// <summary>
		/// Image icon
		/// </summary>
		public Image imageIcon;

		/// <summary>
		/// Not active icon
		/// </summary>
		public GameObject imageNotActive;

		/// <summary>
		/// Image upload icon - copy of image icon 
		/// </summary>
		public Image imageUploadIcon;

		/// <summary>
		/// Syncronized with fiscal icon
		/// </summary>
		public GameObject imageNoSync;

		/// <summary>
		/// Text name
		/// </summary>
		public TextMeshProUGUI textName;

		/// <summary>
		/// Input name
		/// </summary>
		public TMP_InputField inputName;

		/// <summary>
		/// Dropdown vat
		/// </summary>
		public TMP_Dropdown dropdownVat;

		/// <summary>
		/// Dropdown UM
		/// </summary>
		public TMP_Dropdown dropdownUnit;

		/// <summary>
		/// Toggle disable
		/// </summary>
		public Toggle disableToggle;

		/// <summary>
		/// Button camera
		/// </summary>
		public GameObject buttonCamera;

		/// <summary>
		/// Main category
		/// </summary>
		protected Category category;

		/// <summary>
		/// Row's screen
		/// </summary>
		protected CategoryScreen categoryScreen;

		/// <summary>
		/// Is new record
		/// </summary>
		protected bool isNewRecord;

		/// <summary>
		/// Web GL - singleton
		/// </summary>
		[Singleton]
		public WebGL webGL;

		/// <summary>
		/// Fiscal mobile - singleton
		/// </summary>
		[Singleton]
		public FiscalMobile fiscal;

		/// <summary>
		/// Fiscal printer sync - singleton
		/// </summary>
		[Singleton]
		public FiscalPrinterSync fiscalPrinterSync;

		/// <summary>
		/// Sub screen - singleton
		/// </summary>
		[Singleton]
		public SubscriptionScreen subscriptionScreen;

		/// <summary>
		/// Awake
		/// </summary>
		void Awake()
		{
			// The camera button stays hidden for every row; the unit dropdown is shown only for
			// the "ro" region, and FillFields fills it only there.
			buttonCamera.SetActive(false);
			if(Cloud.region.Equals("ro")) dropdownUnit.gameObject.SetActive(true);
		}

		/// <summary>
		/// Init record
		/// </summary>
		/// <param name="record">Record</param>
		public override void Init(DBRecord record)
		{
			base.Init(record);
			// Cached here because the image reader, Validate and Reset are all reached through the
			// parent screen.
			this.categoryScreen = GetComponentInParent<CategoryScreen>();
		}

		/// <summary>
		/// Init actual record - clone DBRecord
		/// </summary>
		protected override void InitRecord()
		{
			// Edits go to a clone, so the shared record changes only when a save succeeds and the
			// clone is assigned back.
			category = DBRecord.Clone<Category>(record);

			textName.text = string.Format("{0}\n{1}", category.Index, category.name);
			disableToggle.isOn = category.active;

			DownloadFile.SetImage(category.img, imageIcon); // record is Cat
			// The no-sync flag shows whether or not the category is active. The not-active flag
			// shows only for categories the printer already has.
			imageNoSync.SetActive(!fiscalPrinterSync.IsCategorySynced(category));
			imageNotActive.SetActive(!category.active && fiscalPrinterSync.IsCategorySynced(category));
		}

		/// <summary>
		/// Fill fields of input fields
		/// </summary>
		protected override void FillFields()
		{
            inputName.text = category.name;

			FillDropdown(dropdownVat, typeof(VatGroup), category.vat, "{0}: {1}%", new string[] { "name", "vat" }, false);
			// Checking option 0 assumes the VAT list has at least one entry. Only a first option
			// ending in "0%" is relabelled.
			if (Cloud.region.Equals("ro") && dropdownVat.options[0].text.EndsWith("0%"))
				dropdownVat.options[0].text = "FĂRĂ TVA: 0%";

			if (Cloud.region.Equals("ro"))
			{
				FillDropdown(dropdownUnit, typeof(Unit), category.unit, "{0}", new string[] { "name" }, false);
			}

			// Refresh ends in RefreshFields, which runs screen validation with the values just
			// filled.
			Refresh();
		}

		/// <summary>
		/// On name change
		/// </summary>
		public void OnNameChange()
		{
			category.name = inputName.text;
		}

		/// <summary>
		/// On vat change
		/// </summary>
		public void OnVatChange()
		{
			var vatGroups = DB.current.GetRecords<VatGroup>();
			// The dropdown position indexes the VAT records directly, with no placeholder entry,
			// so the dropdown and record order must match.
			category.vatGroup = vatGroups[dropdownVat.value];

			if (category.vatGroup != null)
			{
				category.vat = category.vatGroup.id;
			}
			else
			{
				category.vat = "";
			}
		}

		/// <summary>
		/// On unit change
		/// </summary>
		public void OnUnitChange()
		{
			var unitGroups = DB.current.GetRecords<Unit>();
			// Same direct mapping as VAT: dropdown position N is unit record N.
			category.measureUnit = unitGroups[dropdownUnit.value];

			if (category.measureUnit != null)
			{
				category.unit = category.measureUnit.id;
			}
			else
			{
				category.unit = "";
			}
		}

		/// <summary>
		/// On image reader click
		/// </summary>
		public void OnImageReaderClick()
		{
			// Audit sessions cannot change images.
			if (Cloud.isAudit)
				return;

			categoryScreen.imageReader.Capture((texture) => {
				// Captured images are resized to 128x128 before they are stored and uploaded, the
				// same as gallery picks.
				texture = ImageResizer.Resize(texture, 128, 128, true);
				categoryScreen.imageReader.gameObject.SetActive(false);
				SetImage(texture);
			});
		}

		/// <summary>
		/// On disable toggle change
		/// </summary>
		public void OnDisableToggleChange()
		{
			category.active = disableToggle.isOn;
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
				// The 2x2 size is only a placeholder; LoadImage replaces the size and pixels with
				// the decoded file.
				var texture = new Texture2D(2, 2);
				texture.LoadImage(bytes);
				texture = ImageResizer.Resize(texture, 128, 128, true);

				SetImage(texture);
			}
		}

		/// <summary>
		/// Sync category with printer
		/// </summary>
		public void SyncCategory()
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3, Veil.MessageBoxButtons.OK);
				return;
			}

			// Unlike the error messages, this one has no OK button. It is closed by Veil.Hide on
			// success or replaced by the error message on failure.
			Veil.ShowMessage("Synchronizing categories", 5);

			if (!string.IsNullOrEmpty(category.vat))
			{
				// Links are resolved from the stored ids so the printer sync gets the current VAT
				// group and unit objects.
				category.vatGroup = DB.current.GetRecord<VatGroup>(category.vat);
			}
			if (!string.IsNullOrEmpty(category.unit))
			{
				category.measureUnit = DB.current.GetRecord<Unit>(category.unit);
			}

			fiscalPrinterSync.SyncCategory(category, (index, syncedCategory, success) => {
				if (success)
				{
					Veil.Hide();
					fiscalPrinterSync.Save();
				}
				else
				{
					Veil.ShowMessage("Cannot synchronize with printer!", 0, Veil.MessageBoxButtons.OK);
				}

				// A new record makes the whole list reload. An existing row only updates its own
				// sync icon.
				if (isNewRecord)
				{
					categoryScreen.Reset();
				}
				else
				{
					imageNoSync.SetActive(!success);
				}
			});
		}

		/// <summary>
		/// Set image
		/// </summary>
		/// <param name="texture">Texture</param>
		public void SetImage(Texture2D texture)
		{
			// The upload icon and the row icon share one sprite, so both show the new picture at
			// once.
			imageUploadIcon.sprite = imageIcon.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);

			// upload image
			var bytes = texture.EncodeToPNG();
			// A fresh GUID name per image means a replaced picture never overwrites an older file.
			// The record then points at the new name.
			string fileName = GUID.Get() + ".png";
			// The local copy lives under the account's images folder, presumably so the picture
			// can be shown before the upload finishes.
			File.WriteAllBytes(Application.persistentDataPath + "/" + Cloud.account + "/images/" + fileName, bytes);

			category.img = fileName;

			// The record already references the file name. If the upload fails, the save can still
			// go through, and only a message is shown.
			UploadFile.Start(fileName, "image", bytes, success => {
				if (!success)
				{
					Veil.ShowMessage("Cannot connect to server!", 4, Veil.MessageBoxButtons.OK);
				}
			});
		}

		/// <summary>
		/// Refresh fields
		/// </summary>
		protected override void RefreshFields()
		{
			categoryScreen.Validate();
		}

		/// <summary>
		/// On save click
		/// </summary>
		public void OnSaveClick()
		{
			if (categoryScreen.Validate())
			{
				// Read before the save, because saving gives the category an id. After that the
				// new-record case could not be told apart.
				isNewRecord = string.IsNullOrEmpty(category.id);

				if (string.IsNullOrEmpty(category.unit))
				{
					var unitGroups = DB.current.GetRecords<Unit>();
					// Without a chosen unit, the first unit record is used. This needs at least
					// one unit record to exist.
					category.unit = unitGroups[0].id;
				}
				if (category.measureUnit == null)
				{
					category.measureUnit = DB.current.GetRecord<Unit>(category.unit);
				}
				if (string.IsNullOrEmpty(category.vat))
				{
					var vatGroups = DB.current.GetRecords<VatGroup>();
					// Same default rule for VAT: the first VAT group is used when none is picked.
					category.vat = vatGroups[0].id;
					category.vatGroup = vatGroups[0];
				}

				Veil.ShowMessage("Saving...");
				(DB.current as CloudDB).Save(category, success => {
					if (!success)
					{
						Veil.ShowMessage("Cannot connect to server!", 2, Veil.MessageBoxButtons.OK);
					}
					else
					{
						// Logged only after the server accepts the save, so the log uses the
						// assigned id.
						subscriptionScreen.LogOperator(OperatorLogInfo.Action.ChangeRecord, "category_" + category.id);

						DB.current.SetRecord<Category>(category);
						((CloudDB)DB.current).FixLinks();	// refresh data links
						// From here on the row shows the saved clone as its record.
						record = category;

						Veil.Hide();
						CloseField();

						if (fiscal.printer != null)
						{
							// With a printer connected, the reset for new records happens in the
							// sync callback instead.
							SyncCategory();
						}
						else if (isNewRecord)
						{
							categoryScreen.Reset();
						}
					}
				}, () => {
					// This callback runs when the server data changed underneath. The screen
					// reloads and local edits are dropped.
					Veil.ShowMessage("Database changed, reloading...", 2, Veil.MessageBoxButtons.OK);
					categoryScreen.Reset();
				});
			}
		}
	}
}
