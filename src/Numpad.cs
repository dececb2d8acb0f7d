/*
 * Provides an on-screen keypad that edits a sale's final price, discount percentage or quantity.
 * Show stores the register title, puts the item name in its place and hides the back button, then
 * shows the sale. OnLabelClick picks which field the keys edit. Each key press goes through
 * OnButtonClick to build numpadText. RefreshSaleInfo then parses that text back into saleInfo,
 * Refresh redraws the summary labels, and OnRefresh fires. Hide restores the title, fires OnHide
 * and clears both events' listeners, so listeners must be added again for every session.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Ivy
{
	[Singleton]
	public class Numpad : MonoBehaviour
	{
		[Singleton]
		public RegisterScreen registerScreen;
		/// <summary>
		/// The order of this enum matters: OnLabelClick casts its index to Labels and also indexes
		/// labelsArray with it, so labelsArray must follow the order price, discount, quantity.
		/// </summary>
		public enum Labels { priceLabel, discountLabel, qtyLabel };
		private Labels selectedLabel = Labels.qtyLabel;

		public string[] buttonLables;

		public TextMeshProUGUI numpadText;
		public TextMeshProUGUI nameText;
		public TextMeshProUGUI priceText;
		public TextMeshProUGUI priceWithVatText;
		public TextMeshProUGUI discountText;
		public TextMeshProUGUI quantityText;
		public TextMeshProUGUI amountText;
		public TextMeshProUGUI[] labelsArray;

		public Color borderColor;
		public Color selectedColor;

		private SaleInfo saleInfo;

		public UnityEvent OnRefresh = new UnityEvent();
		public UnityEvent OnHide = new UnityEvent();

		/// <summary>
		/// Holds the register title for as long as the keypad is shown, so that Hide can put it
		/// back.
		/// </summary>
		private string oldTitle = "";

		public void OnEnable()
		{
			// Every enable selects the quantity field and empties the entry text.
			OnLabelClick((int)Numpad.Labels.qtyLabel);
            // Resize is called by name 0.1 s later through Invoke, so renaming that method
            // silently breaks this call.
            Invoke("Resize", 0.1f);
		}

        protected void Resize()
        {
            var grid = GetComponent<GridLayoutGroup>();
            var rt = GetComponent<RectTransform>();
            // Cells are a fifth of the panel height wide and an eighth of it high. For an 800-high
            // panel that gives 160×100 cells with spacing of about 13.3×8.3.
            grid.cellSize = new Vector3(rt.rect.height / 5f, rt.rect.height / 8);

            grid.spacing = grid.cellSize / 12f;
            grid.padding = new RectOffset(0, 0, 160, 0);
        }

		public void Show(SaleInfo saleInfo)
		{
			// The title is saved before it is overwritten. saleInfo is set and drawn before
			// SetActive, so OnEnable runs with the data already in place.
			oldTitle = registerScreen.title.text;
			registerScreen.title.text = saleInfo.soldItem.name;
			registerScreen.backButton.SetActive(false);
			this.saleInfo = saleInfo;
			Refresh();
			gameObject.SetActive(true);
		}

		public void Hide()
		{
			// Returns early when already hidden, so OnHide never fires twice and oldTitle is not
			// overwritten with an empty string.
			if (gameObject.activeSelf == false)
				return;

			registerScreen.title.text = oldTitle;
			registerScreen.backButton.SetActive(true);
			oldTitle = "";

			gameObject.SetActive(false);

			// OnHide is invoked before its listeners are removed, so the current listeners still
			// hear this hide.
			OnRefresh.RemoveAllListeners();
			OnHide.Invoke();
			OnHide.RemoveAllListeners();
		}

		public void OnLabelClick(int labelIndex)
		{
			for (int i = 0; i < labelsArray.Length; i++)
			{
				// All label borders are reset before the chosen one is highlighted. An index past
				// labelsArray throws.
				labelsArray[i].GetComponentInChildren<UnityEngine.UI.ProceduralImage.ProceduralImage>().color = borderColor;
			}

			labelsArray[labelIndex].GetComponentInChildren<UnityEngine.UI.ProceduralImage.ProceduralImage>().color = selectedColor;
			selectedLabel = (Labels)labelIndex;

			numpadText.text = "";
		}

		/// <summary>
		/// Loads the current value of the selected field into the entry text. Discount shows 0.00
		/// when the item price is zero.
		/// </summary>
		public void RefreshNumpad()
		{
			numpadText.text = "";

            if(selectedLabel == Labels.priceLabel)
            {
				numpadText.text = saleInfo.Price.ToString("0.00");
			}

			else if (selectedLabel == Labels.discountLabel)
			{
                if (saleInfo.soldItem.PriceWithVat == 0)
                {
                    numpadText.text = "0.00";
                    return;
                }
				numpadText.text = saleInfo.discPerc.ToString("0.00");
			}

			else if (selectedLabel == Labels.qtyLabel)
			{
				numpadText.text = saleInfo.qty.ToString();
			}
		}

		public void RefreshSaleInfo()
		{
            // An empty entry, for example right after a label click, leaves the sale unchanged.
            if (numpadText.text.Length <= 0)
                return;

			if(selectedLabel == Labels.priceLabel)
			{                
				// The price field takes the final price, and the discount is worked back from it.
				// With PriceWithVat 20 and an entry of 15, disc is 5 and discPerc is 25. When the
				// price is zero only disc is set to 0.
				saleInfo.disc = saleInfo.originalDisc = saleInfo.soldItem.PriceWithVat - Math.Round(Math.GetDouble(numpadText.text, 0d), 2);
                saleInfo.disc = Math.Round(saleInfo.disc, 2);
                if (saleInfo.soldItem.PriceWithVat != 0)
                    saleInfo.discPerc = saleInfo.disc / saleInfo.soldItem.PriceWithVat * 100;
                else
                    saleInfo.disc = 0;
            }
			else if (selectedLabel == Labels.discountLabel)
			{
				saleInfo.discPerc = Math.GetDouble(numpadText.text, 0d);
                // Percentages of 100 or more are clamped, and the entry text is rewritten to
                // match, so an entry of 150 becomes 99.99.
                if(saleInfo.discPerc >= 100)
                {
                    saleInfo.discPerc = 99.99;
                    numpadText.text = "99.99";
                }
				// For example, 12.5 % of 40 gives a disc of 5.00.
				saleInfo.disc = saleInfo.originalDisc = saleInfo.discPerc / 100 * saleInfo.soldItem.PriceWithVat;
				saleInfo.disc = Math.Round(saleInfo.disc, 2);
			}
			else if (selectedLabel == Labels.qtyLabel)
			{
				var qty = Math.GetDouble(numpadText.text, 0d);
				// Whole-unit measures round to an integer with System.Math.Round's default to-even
				// rule, so 2.5 becomes 2. Other measures keep three decimals.
				if (saleInfo.soldItem.measureUnit.inT)
					saleInfo.qty = System.Math.Round(qty);
				else
					saleInfo.qty = Math.Round(qty, 3);
			}
			Refresh();
		}

        protected void Refresh()
        {
            nameText.text = saleInfo.soldItem.name;
            priceText.text = Dictionary.Translate("Final Price") + "\n" + $"{Math.Round(saleInfo.Price, 2):0.00}";
            priceWithVatText.text = Dictionary.Translate("Price (with Vat)") + "\n" + $"{saleInfo.soldItem.PriceWithVat:0.00}";
			if (saleInfo.soldItem.PriceWithVat == 0)
				discountText.text = Dictionary.Translate("Discount") + "\n" + $"{(0):0.00}%";
			else
				discountText.text = Dictionary.Translate("Discount") + "\n" + $"{(saleInfo.discPerc):0.00}%";
            quantityText.text = Dictionary.Translate("Quantity") + "\n" + (saleInfo.soldItem.measureUnit.inT ? saleInfo.qty.ToString() : saleInfo.qty.ToString("0.000"));
			// The total is the rounded line amount; a price of 4.99 with quantity 3 gives 14.97.
			amountText.text = Dictionary.Translate("Total") + "\n" + $"{Math.Round(saleInfo.Price * saleInfo.qty, 2):0.00}";
        }

		public void OnButtonClick(TextMeshProUGUI textField)
		{            
			if (textField.text.Equals("."))
			{
				// The decimal point is appended only once.
				if (numpadText.text.Contains(".") == false)
				{
					numpadText.text += ".";
				}
			}
			else if (textField.text.Equals("<"))
			{
				// Backspacing from one character or from an empty entry leaves "0" rather than an
				// empty string.
				if (numpadText.text.Length <= 1)
				{
					numpadText.text = "0";
				}
				else
				{
					numpadText.text = numpadText.text.Remove(numpadText.text.Length - 1);
				}
			}
			else
			{
       
				// An entry that reads as zero and has no point is dropped, so "0" followed by 5
				// becomes "5" rather than "05".
				if (Math.GetDouble(numpadText.text, 0d) == 0 && numpadText.text.Contains(".") == false)
				{
					numpadText.text = "";
				}

				if(numpadText.text.Contains("."))
				{
                    // With a point the text is capped at 13 characters, and the decimals at 3 for
                    // quantity or 2 otherwise. Without a point it is capped at 10 characters. The
                    // "." key skips these caps.
                    if (numpadText.text.Length > 12)
                        return;
					int dotIndex = numpadText.text.IndexOf(".");
					int decimals = numpadText.text.Length - dotIndex - 1;

					if((selectedLabel == Labels.qtyLabel && decimals < 3) || (selectedLabel != Labels.qtyLabel && decimals < 2))
					{
						numpadText.text += textField.text;
					}
				}
				else
				{
                    if (numpadText.text.Length > 9)
                        return;
					numpadText.text += textField.text;
				}
			}
			// Every key press, including "." and backspace, writes straight into the sale and
			// notifies the listeners.
			RefreshSaleInfo();
			OnRefresh.Invoke();
		}
	}
}
