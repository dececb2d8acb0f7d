/*
 * Runs the payment step of a sale. One payment row per payment method takes amounts, and a
 * sale-wide discount is spread over the sale's lines by the stored discount priority setting. An
 * optional invoice section finds, fills and saves a client record. Show binds the sale and puts
 * the full total into the first row. Edits go through OnInputChange or OnDiscountChange, which
 * redraw the summary via GetAllPayments; that call also sets the overflow and overPayment flags.
 * OnPrintButtonClick checks those flags and the lines, confirms printer time, then PrintReceipt
 * starts the fiscal sale and a polling timer, and FinishSale ends either path.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Ookii.Dialogs;
using static Ivy.FiscalPrinterSale;
using TMPro;
using static Ivy.SettingsScreen;

namespace Ivy
{
	[Singleton]
	public class PaymentScreen : Screen
	{
		public Toggle toggleInvoice, toggleDuplicate, toggleVatNumber;
		public TMP_InputField eikInput, vatNumberInput, companyNameInput, addressInput, frpInput, clientDiscountInput;
		public GameObject clientList, paymentList;
		protected GameObject[] buttons;
		protected TMP_InputField[] inputs;
		public TextMeshProUGUI summaryText;
		public TMP_InputField inputSaleDiscount;
		public TMP_Dropdown discountDropdown;
		[Singleton]
		public Settings settings;
		public GridLayoutGroup mainGrid;
		Client currentClient;
		Sale currentSale;
		[Singleton]
		public FiscalMobile fiscal;
		[Singleton]
		public SalesScreen salesScreen;
		[Singleton]
		public FiscalPrinterScreen fiscalPrinterScreen;
		[Singleton]
		public DeviceManager deviceManager;
		[Singleton]
		public RegisterScreen registerScreen;
		/// <summary>
		/// Invoked with true after a successful print, and with false for errors other than
		/// ClientCommandFailed and OpenSaleFailed, which only show a message.
		/// </summary>
		public FinishedEvent OnFinished = new FinishedEvent();

		/// <summary>
		/// Set by GetAllPayments when a row holds a positive amount after the rows before it
		/// already reached the total; printing is refused while it is set.
		/// </summary>
		bool overflow;
		/// <summary>
		/// Set by GetAllPayments when any row other than the first is larger than the whole total
		/// on its own; only the first row may exceed it.
		/// </summary>
		bool overPayment;

		/// <summary>
		/// Pending status poll. CancelCheckSaleTimer disposes it before a new poll is scheduled and
		/// when the sale finishes.
		/// </summary>
		protected IDisposable checkSaleTimer;
		public class FinishedEvent : UnityEvent<bool>
		{

		}

		/// <summary>
		/// Each child of paymentList must hold its button at child 0 and its input at child 1. The
		/// j-th child is tagged with the j-th PaymentMethods name, so row order must follow enum
		/// order, and more rows than enum names would index past methodNames.
		/// </summary>
		void Awake()
		{
			int count = paymentList.transform.childCount;
			buttons = new GameObject[count];
			inputs = new TMP_InputField[count];
			string[] methodNames = Enum.GetNames(typeof(FiscalPrinterSale.PaymentMethods));
			for (int j = 0; j < paymentList.transform.childCount; j++)
			{
				buttons[j] = paymentList.transform.GetChild(j).GetChild(0).gameObject;
				buttons[j].GetComponentInChildren<DictionaryItem>().key = methodNames[j];
				inputs[j] = paymentList.transform.GetChild(j).GetChild(1).GetComponent<TMP_InputField>();

			}
			Reset();

			// In region "ro" the duplicate toggle is hidden, so it stays off after Reset.
			if (Cloud.region.Equals("ro"))
			{
				toggleDuplicate.gameObject.SetActive(false);
			}
		}

		private void OnEnable()
		{
			OnDiscountChange();
			toggleVatNumber.isOn = false;
		}

		/// <summary>
		/// The marker at child 0 of a payment button is shown only while that row holds text other
		/// than empty or "0.00".
		/// </summary>
		public void RefreshButtons()
		{
			if (currentSale == null)
			{
				return;
			}
			for (int i = 0; i < inputs.Length; i++)
			{
				if (string.IsNullOrEmpty(inputs[i].text) || inputs[i].text.Equals("0.00"))
				{
					buttons[i].transform.GetChild(0).gameObject.SetActive(false);
				}
				else
				{
					if(inputs[i].text.Equals("0.00"))
					{
						return;
					}
					buttons[i].transform.GetChild(0).gameObject.SetActive(true);
				}
			}
		}

		/// <summary>
		/// The sale must be bound before OnButtonClick, which reads its total to fill the first
		/// payment row.
		/// </summary>
		public void Show(Sale currentSale)
		{
			this.currentSale = currentSale;
			Show();
			OnButtonClick(paymentList.transform.GetChild(0));
			RefreshPrices();
			FillDropdown();
		}

		/// <summary>
		/// Options follow DiscountPriority enum order, so the stored "discountType" integer is used
		/// directly as the index; the dropdown is display-only here.
		/// </summary>
		public void FillDropdown()
		{
			discountDropdown.ClearOptions();
			List<string> options = new List<string>();
			string[] enumNames = Enum.GetNames(typeof(SettingsScreen.DiscountPriority));
			foreach (var v in enumNames)
			{
				options.Add(Dictionary.Translate(v));
			}
			discountDropdown.AddOptions(options);
			discountDropdown.value = settings.GetInt("discountType", 0);
			discountDropdown.interactable = false;
		}
		public void OnDiscountChange()
		{
			if (currentSale == null)
			{
				return;
			}
			// RestoreDiscount runs before anything else, so each pass starts from the lines' own
			// discounts and repeated edits do not compound on the previous result.
			SettingsScreen.DiscountPriority priority = (SettingsScreen.DiscountPriority)settings.GetInt("discountType", 0);
			currentSale.RestoreDiscount();
			double discount = Math.GetDouble(inputSaleDiscount.text);
            // More than two digits after the point drops the last character, e.g. "12.345" becomes
            // "12.34"; the value already parsed, 12.345, is still used for this pass.
            int idx = inputSaleDiscount.text.IndexOf(".");
            if (idx >= 0 && inputSaleDiscount.text.Length - idx - 1 > 2)
            {
				inputSaleDiscount.text = inputSaleDiscount.text.Substring(0, inputSaleDiscount.text.Length - 1);
			}
			// Above 100 the value and the text are capped at 100; below -10000 only the value is
			// clamped. A negative percent raises the line prices.
			if (discount > 100)
			{
				discount = 100;
				inputSaleDiscount.text = "100";
			}
			else if(discount < -10000)
            {
				discount = -10000;
            }
			// Sale priority replaces every line's discount, e.g. 10 on a 25.00 line gives disc
			// 2.50 and discPerc 10. A zero percent leaves the restored discounts unchanged.
			if (priority == SettingsScreen.DiscountPriority.Sale)
			{
				if (discount != 0)
				{
					foreach (SaleInfo sa in currentSale.data)
					{
						sa.disc = (discount / 100) * sa.soldItem.PriceWithVat;
						sa.disc = Math.Round(sa.disc, 2);
						sa.discPerc = discount;
					}
				}
			}
			else if (priority == SettingsScreen.DiscountPriority.Item)
			{
				// Item priority gives the sale percent only to lines with no discount of their
				// own; discounted lines keep theirs.
				foreach (SaleInfo sa in currentSale.data)
				{
					double saleInfoDiscount = (discount / 100) * sa.soldItem.PriceWithVat;
					if (sa.disc == 0)
					{
						sa.disc = Math.Round(saleInfoDiscount, 2);
						sa.discPerc = discount;
					}
				}
			}
			else if (priority == SettingsScreen.DiscountPriority.Highest)
			{
				if (discount != 0)
				{
					// Amount and percent are maximised separately, so a line keeps the larger of
					// its own amount and the sale amount.
					foreach (SaleInfo sa in currentSale.data)
					{
						double disc = sa.disc;
						double saleInfoDisc = (discount / 100) * sa.soldItem.PriceWithVat;
						sa.disc = Math.Round(System.Math.Max(disc, saleInfoDisc), 2);
						sa.discPerc = System.Math.Max(sa.discPerc, discount);
					}
				}
			}
			else if(priority == SettingsScreen.DiscountPriority.Sum)
			{
				// Percents add: 2.00 off a 20.00 line is 10, plus a sale 15 gives 25 and disc
				// 5.00. A result of 100 or more is cut to 99.99, so a line is never fully free.
				foreach (SaleInfo sa in currentSale.data)
				{
					// The line's own percent is taken from its restored discount, not from the
					// last pass.
					sa.discPerc = (sa.soldItem.PriceWithVat > 0 ? sa.disc / sa.soldItem.PriceWithVat * 100 : 0) + discount;
					if(sa.discPerc >= 100)
                    {
						sa.discPerc = 99.99;
                    }
					sa.disc = Math.Round((sa.discPerc * 0.01) * sa.soldItem.PriceWithVat, 2);
				}
			}
			else if (priority == SettingsScreen.DiscountPriority.Multiply)
			{
				// Remaining fractions multiply: 10 own and 20 sale leave 0.9 × 0.8 = 0.72, so
				// 28.00 comes off a 100.00 line. The percent is then recomputed from the rounded
				// amount. A zero-price line keeps factor 0 and gets disc 0.
				foreach (SaleInfo sa in currentSale.data)
				{
					double discountPercent = 0;
					if(sa.soldItem.PriceWithVat > 0)
                    {
						discountPercent = 1 - (sa.disc / sa.soldItem.PriceWithVat);
					}
					double discountPercentNew = 1 - (discount / 100);
					sa.disc = sa.soldItem.PriceWithVat - (discountPercent * discountPercentNew) * sa.soldItem.PriceWithVat;
					sa.disc = Math.Round(sa.disc, 2);
					RecalculateDiscountPercent(sa);
				}
			}
			RefreshPrices();
			// Every payment row is zeroed and the first gets the new total, so any split across
			// methods entered earlier is discarded.
			foreach (TMP_InputField input in inputs)
			{
				input.text = "0.00";
			}
			inputs[0].text = currentSale.total.ToString("0.00");
		}
		/// <summary>
		/// The percent is taken from the stored amount and rounded to two decimals; a zero price
		/// gives 0 instead of dividing by zero.
		/// </summary>
		protected void RecalculateDiscountPercent(SaleInfo saleInfo)
        {
			if(saleInfo.soldItem.PriceWithVat == 0)
            {
				saleInfo.discPerc = 0;
				return;
            }
			saleInfo.discPerc = Math.Round((saleInfo.disc / saleInfo.soldItem.PriceWithVat) * 100, 2);
		}
		/// <summary>
		/// The four summary lines use TextMeshPro pos tags to align values in one column. Paid
		/// turns red while below the total. Change is paid minus total, floored at zero, e.g. total
		/// 30.00 and paid 50.00 gives 20.00.
		/// </summary>
		public void RefreshPrices()
		{
			if(currentSale == null)
            {
				return;
            }
			string totalPrice = string.Format("{0:0.00} {1}", currentSale.Total, settings.GetString("currency"));
			double sum = GetAllPayments();
			string paid = string.Format("{0:0.00} {1}", sum, settings.GetString("currency"));
			if (sum < currentSale.total)
			{
				paid = string.Format("<color=\"red\">{0:0.00} {1} </color>", sum, settings.GetString("currency"));
			}
			double change = sum - currentSale.total;
			if (change < 0)
			{
				change = 0;
			}
			string changeStr = string.Format("{0:0.00} {1}", change, settings.GetString("currency"));
			summaryText.text = string.Format("{0}: <pos=150>{1:0.00} {2}</pos>\n" +
				"{3}: <pos=150>{4}</pos>\n" +
				"{5}: <pos=150>{6}</pos>\n" +
				"{7}:<pos=150>{8}</pos>",
				Dictionary.Translate("Discount"), currentSale.disc, settings.GetString("currency"),
				Dictionary.Translate("Total"), totalPrice,
				Dictionary.Translate("Paid"), paid,
				Dictionary.Translate("Change"), changeStr);
		}
		/// <summary>
		/// Unparsable text counts as 0. Each amount is copied into currentSale.pay at the row's
		/// index, which the print path relies on. Example with total 30: rows 30 and 5 set
		/// overflow; rows 10 and 40 set overPayment.
		/// </summary>
		public double GetAllPayments()
		{
			overflow = false;
			overPayment = false;
			double sum = 0;
			bool onFullSum = false;
			for (int i = 0; i < inputs.Length; i++)
			{
				double.TryParse(inputs[i].text, out double payment);
				if (i > 0 && payment > currentSale.total)
				{
					overPayment = true;
				}
				if (payment > 0 && onFullSum)
				{
					overflow = true;
				}
				currentSale.pay[i] = payment;
				sum = sum + payment;
				if (sum >= currentSale.total)
				{
					onFullSum = true;
				}
			}
			return Math.Round(sum, 2);
		}
		/// <summary>
		/// Negative or unparsable amounts become "0.00", and a field is written only when its text
		/// differs from the formatted value.
		/// </summary>
		public void FormatPrices()
		{
			foreach (TMP_InputField input in inputs)
			{
				double.TryParse(input.text, out double payment);
				if (payment < 0)
				{
					payment = 0;
				}
				if (input.text.Equals(string.Format("{0:0.00}", payment)) == false)
				{
					input.text = string.Format("{0:0.00}", payment);
				}
			}
		}

		public void OnInputChange()
		{
			RefreshButtons();
			RefreshPrices();
		}
		/// <summary>
		/// The clicked row's sibling index picks the input, so item must be a direct child of
		/// paymentList; that row gets the whole total and all others zero.
		/// </summary>
		public void OnButtonClick(Transform item)
		{
			int index = item.GetSiblingIndex();
			for (int i = 0; i < inputs.Length; i++)
			{
				if (i == index)
				{
					inputs[i].text = currentSale.total.ToString("0.00");
				}
				else
				{
					inputs[i].text = "0.00";
				}
			}
			RefreshButtons();
		}
		/// <summary>
		/// Toggles the client's input field
		/// </summary>
		public void OnToggleChange()
		{
			// This local array, unlike the field of the same name, holds the client fields,
			// including inactive ones. In region "ro" the second-to-last field stays hidden even
			// with invoice on. Hidden fields are emptied.
			TMP_InputField[] inputs = clientList.GetComponentsInChildren<TMP_InputField>(true);
			for (int i = 0; i < inputs.Length; i++)
			{
				bool state = toggleInvoice.isOn;
				if (i == inputs.Length - 2 && Cloud.region.Equals("ro"))
                {
					state = false;
                }
				inputs[i].gameObject.SetActive(state);
				if (!state)
				{
					inputs[i].text = "";
				}
			}
		}
		/// <summary>
		/// Sends commands to the printer
		/// </summary>
		public void OnPrintButtonClick()
		{
			// GetAllPayments must run before the flag checks below, since it resets and recomputes
			// overflow and overPayment. The total is rounded the same way as the sum before
			// comparing.
			if (Math.Round(currentSale.total, 2) > GetAllPayments())
			{
				Veil.ShowMessage("Payments are less than the total amount!", 5);
				return;
			}

			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3);
				return;
			}

			if (overPayment)
			{
				Veil.ShowMessage("Only cash payment can exceed the total amount!");
				return;
			}

			if (overflow)
			{
				Veil.ShowMessage("You have too many payments!");
				return;
			}

			// Every line needs a positive price and a positive quantity.
			foreach (SaleInfo info in currentSale.data)
			{
				if (info.Price <= 0 || info.qty <= 0)
				{
					Veil.ShowMessage("Cannot sell an item with price less than or equal to zero!");
					return;
				}
			}
			// In region "bg" the printer's payment methods must already be synced.
			if (Cloud.region.Equals("bg"))
            {
				if (!fiscal.printer.info.paymentsSynced)
				{
					Veil.ShowMessage("Payment methods are not set!");
					return;
				}
			}
			if (toggleInvoice.isOn)
			{
				// The client is saved without waiting for the result. The sale takes the client
				// and eik at once, and printing starts only if CheckPrinterTime reports success.
				if (Validate())
				{
					SaveClient(null);
					currentSale.client = currentClient;
					currentSale.eik = currentClient.eik;
					fiscalPrinterScreen.CheckPrinterTime((bool success) =>
                    {
                        if (success)
                        {
							PrintReceipt(); 
						}
                    });
				}
				else
				{
					Veil.ShowMessage("Please enter valid client information!");
				}
			}
			else
			{
				// Client and eik are cleared so an earlier invoice client does not stay on this
				// sale.
				currentSale.client = null;
				currentSale.eik = "";
				fiscalPrinterScreen.CheckPrinterTime((bool success) =>
				{
					if (success)
					{
						PrintReceipt();
					}
				});
			}
		}
		/// <summary>
		/// The eik is upper-cased before lookup. The VAT field is assigned after the toggle, so the
		/// stored number is what remains. ApplyClientDiscount runs in both branches.
		/// </summary>
		public void OnEikChange()
		{
			eikInput.text = eikInput.text.ToUpper();
			currentClient = DB.current.FindRecord<Client>("eik", eikInput.text);
			if (currentClient != null)
			{
				companyNameInput.text = currentClient.name;

				toggleVatNumber.isOn = !string.IsNullOrEmpty(currentClient.vatNo);
				vatNumberInput.text = currentClient.vatNo;

				addressInput.text = currentClient.address;
				frpInput.text = currentClient.person;
				clientDiscountInput.text = currentClient.disc.ToString();
			}
			else
			{
				companyNameInput.text = "";

				toggleVatNumber.isOn = false;

				addressInput.text = "";
				frpInput.text = "";
				clientDiscountInput.text = "";
			}
			ApplyClientDiscount();
		}

		/// <summary>
		/// Runs only when both fields parse. The client value is trimmed to two decimals and
		/// clamped to the range -10000 to 100, then the sale discount field gets the larger value,
		/// e.g. client 15 and sale 10 give "15". The lines change only on the next
		/// OnDiscountChange.
		/// </summary>
		public void ApplyClientDiscount()
		{
			if (double.TryParse(clientDiscountInput.text, out double clientDiscount) && double.TryParse(inputSaleDiscount.text, out double discount))
			{
				int idx = clientDiscountInput.text.IndexOf(".");
				if (idx >= 0 && clientDiscountInput.text.Length - idx - 1 > 2)
				{
					clientDiscountInput.text = clientDiscountInput.text.Substring(0, clientDiscountInput.text.Length - 1);
				}
				if (clientDiscount > 100)
				{
					clientDiscount = 100;
					clientDiscountInput.text = "100";
				}
				else if(clientDiscount < -10000)
	            {
					clientDiscount = -10000;
					clientDiscountInput.text = "-10000";
				}
				if (clientDiscount > discount)
				{
					inputSaleDiscount.text = clientDiscount.ToString();
				}
				else
				{
					inputSaleDiscount.text = discount.ToString();
				}
			}
		}

		/// <summary>
		/// Updates the client found by eik or a new one. The discount is kept only if its text
		/// parses. DB.current must be a CloudDB, and the save result reaches callback when one is
		/// given.
		/// </summary>
		public void SaveClient(Action<bool> callback)
		{
			if(currentClient == null)
			{
				currentClient = new Client();
			}
			currentClient.eik = eikInput.text;
			currentClient.vatNo = vatNumberInput.text;

			currentClient.name = companyNameInput.text;

			currentClient.address = addressInput.text;
			currentClient.person = frpInput.text;
			if(double.TryParse(clientDiscountInput.text, out double disc))

            {
				currentClient.disc = disc;
			}
			(DB.current as CloudDB).Save(currentClient, (bool saved) =>
			{
				if (callback != null)
				{
					callback(saved);
				}
			});
		}

		/// <summary>
		/// Checking the toggle sets the VAT number to the region prefix plus the eik, only in "bg"
		/// and "ro" and only with a non-empty eik; unchecking it clears the field.
		/// </summary>
		public void OnVatToggleChange()
		{
			if (toggleVatNumber.isOn)
			{
				if (!string.IsNullOrEmpty(eikInput.text))
				{
					if (Cloud.region.Equals("bg"))
					{
						vatNumberInput.text = "BG" + eikInput.text;
					}
					else if (Cloud.region.Equals("ro"))
					{
						vatNumberInput.text = "RO" + eikInput.text;
					}
				}
			}
			else
			{
				vatNumberInput.text = "";
			}
		}
		/// <summary>
		/// Refreshes the sales list and asks a connected printer to recheck sales before hiding.
		/// </summary>
		public void OnCloseButtonClick()
		{
			salesScreen.RefreshSaleList();
			if (fiscal.printer != null)
			{
				fiscal.printer.CheckSalesStatus();
			}
			Hide();
		}

		/// <summary>
		/// Executes the command for printing a receipt
		/// </summary>
		protected void PrintReceipt()
		{
			currentSale.id = GUID.Get();
			currentSale.dId = Cloud.deviceId;
			currentSale.fM = deviceManager.data.fiscalInfo.memory;
			currentSale.disc = Math.Round(currentSale.disc, 2);
			currentSale.op = Cloud.op.id;
			currentSale.opName = Cloud.op.name;
			currentSale.opPid = Cloud.op.pid;
			FiscalPrinterSale printerSale = new FiscalPrinterSale(fiscal.printer, currentSale);
			Veil.ShowMessage("Printing receipt...", 0, Veil.MessageBoxButtons.None);
			CancelCheckSaleTimer();
			checkSaleTimer = Observable.Timer(TimeSpan.FromSeconds(15)).Subscribe((long _) =>
			{
				CheckSaleStatus(printerSale);
			});
			printerSale.OnFinish.AddListener(() =>
			{
				CancelCheckSaleTimer();
				printerSale.SendLog();
				FinishSale(printerSale);

			});
		}
		/// <summary>
		/// Needs a docNo; the segment after its last '-' is the receipt number, e.g. "A-12-345"
		/// gives 345. The queue is cleared before the report is sent. Canceled sets CancelSale
		/// unless an error is already recorded, Fiscal clears the error, and any other status polls
		/// again after 5 seconds. With debugOnly no outcome is handled. Returns false only when a
		/// precondition fails.
		/// </summary>
		protected bool CheckSaleStatus(FiscalPrinterSale printerSale, bool debugOnly = false)
		{
			if (printerSale == null || currentSale == null || string.IsNullOrEmpty(currentSale.docNo))
			{
				return false;
			}
			string[] parts = currentSale.docNo.Split('-');
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3);
				return false;
			}
			Veil.ShowMessage("Printing receipt...", 0, Veil.MessageBoxButtons.OK, (bool confirm) =>
			{
				Veil.Hide(0);
			});
			fiscal.printer.ClearQueue();
			KlenReportCommand klenCmd = new KlenReportCommand(fiscal.printer, Math.GetInt(parts[parts.Length - 1]));
			klenCmd.Finished += delegate (FiscalPrinterCommand cmd)
			{
				if (debugOnly)
				{
					return;
				}
				if (klenCmd.status == KlenReportCommand.ReceiptStatus.Canceled)
				{
					if (printerSale.error == FiscalError.None)
					{
						printerSale.error = FiscalError.CancelSale;
					}
					FinishSale(printerSale);
				}
				else if (klenCmd.status == KlenReportCommand.ReceiptStatus.Fiscal)
				{
					printerSale.error = FiscalError.None;
					FinishSale(printerSale);
				}
				else
				{
					CancelCheckSaleTimer();
					checkSaleTimer = Observable.Timer(TimeSpan.FromSeconds(5)).Subscribe((long _) =>
					{
						CheckSaleStatus(printerSale);
					});
				}
			};
			klenCmd.Send();
			return true;
		}
		protected void CancelCheckSaleTimer()
		{
			if(checkSaleTimer != null)
            {
				checkSaleTimer.Dispose();
				checkSaleTimer = null;
            }
		}

		/// <summary>
		/// Gets sale's status, resets states and executes onFinish action
		/// </summary>
		protected void FinishSale(FiscalPrinterSale printerSale)
		{
			CancelCheckSaleTimer();
			if (printerSale.error != FiscalError.None)
			{
				Veil.ShowMessage(Dictionary.Translate(printerSale.error.ToString()), 4);
				if (printerSale.error != FiscalError.ClientCommandFailed && printerSale.error != FiscalError.OpenSaleFailed)
				{
					OnFinished.Invoke(false);
				}
			}
			else
			{
				currentSale = null;

				for (int i = 0; i < inputs.Length; i++)
				{
					inputs[i].text = "0.00";
				}

				if (toggleDuplicate.isOn)
				{
					Veil.ShowMessage("Press OK to print the duplicate!", 0, Veil.MessageBoxButtons.OK, (confirm) =>
					{
						FiscalPrinterCommand cmd = new FiscalPrinterCommand(fiscal.printer);
						cmd.id = 109;
						cmd.parameters = "1";
						cmd.Send();
						Veil.ShowMessage("Done!", 4);
					});
				}
				else
				{
					Veil.ShowMessage("Done!", 4);
				}
				OnFinished.Invoke(true);
				Hide();
				Reset();
			}
		}
		public void PrintDuplicate()
		{

		}
		/// <summary>
		/// Payment rows are not touched here; FinishSale zeroes them itself.
		/// </summary>
		public void Reset()
		{
			toggleInvoice.isOn = false;
			toggleDuplicate.isOn = false;
			inputSaleDiscount.text = "0.00";
		}
	}
	
}
