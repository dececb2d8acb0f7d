/*
 * Screen for issuing fiscal printer reports. Each action first checks for a printer connection,
 * then shows a veil message, sends one command and hides the veil when that command finishes. The
 * four date fields are set only from their labels: a calendar pick is followed by RefreshDates,
 * which parses the label text back into the field. Region settings in Awake change which rows show
 * and how they are labelled. The list rows expand and collapse like an accordion.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
	[Singleton]
	public class FiscalReportsScreen : Screen
	{
		[Singleton]
		public FiscalMobile fiscal;

		[Singleton]
		public Settings settings;

		[Singleton]
		public DeviceManager deviceManager;

		[Singleton]
		public FiscalPrinterScreen fiscalPrinterScreen;

		[Singleton]
		public Web web;

		public CalendarUI calendar;

		public Transform listContent;
		public GameObject xmlReportRow;
		public TextMeshProUGUI xmlStartDateText;
		public TextMeshProUGUI xmlEndDateText;
		public TextMeshProUGUI fmStartDateText;
		public TextMeshProUGUI fmEndDateText;
		public TextMeshProUGUI departmentReport;
		public TMP_InputField fmStartNumber;
		public TMP_InputField fmEndNumber;

		public Toggle toggleShortDates;
		public Toggle toggleShortNumbers;

		protected DateTime xmlStartDate;
		protected DateTime xmlEndDate;
		protected DateTime fmStartDate;
		protected DateTime fmEndDate;



		/// <summary>
		/// Bulgaria hides the XML row and relabels the department report; Romania only relabels it.
		/// </summary>
		private void Awake()
		{
			if(Cloud.region.Equals("bg"))
			{
				xmlReportRow.SetActive(false);
				departmentReport.text = Dictionary.Translate("Z Report");
			}
			else if(Cloud.region.Equals("ro"))
			{
				departmentReport.text = Dictionary.Translate("Detailed report");
			}

			// Labels and fields start at today, in the same format that RefreshDates parses.
			xmlStartDateText.text = xmlEndDateText.text = fmStartDateText.text = fmEndDateText.text = DateTime.Today.ToString("dd-MM-yyyy");

			fmEndDate = fmStartDate = xmlEndDate = xmlStartDate = DateTime.Today;

			RefreshDates();
		}

		/// <summary>
		/// The clear flag goes straight to the command. The veil hides on Finished whatever the
		/// printer answered.
		/// </summary>
		public void IssueFiscalReport(bool clear)
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3f, Veil.MessageBoxButtons.OK);
				return;
			}

			var cmd = new FiscalReportCommand(fiscal.printer, clear);
			Veil.ShowMessage("Printing fiscal report...");
			cmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   Veil.Hide();
		   };
			cmd.Send();
		}

		/// <summary>
		/// Same flow as IssueFiscalReport, with the command's extra flag set to true.
		/// </summary>
		public void IssueFiscalPluReport(bool clear)
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3f, Veil.MessageBoxButtons.OK);
				return;
			}

			var cmd = new FiscalReportCommand(fiscal.printer, clear, true);
			Veil.ShowMessage("Printing fiscal report...");
			cmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   Veil.Hide();
		   };
			cmd.Send();
		}

		public void IssueOperatorsReport(bool clear)
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3f, Veil.MessageBoxButtons.OK);
				return;
			}

			var cmd = new OperatorReportCommand(fiscal.printer, clear);
			Veil.ShowMessage("Printing fiscal report...");
			cmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   // This is the only report whose veil hides after a one-second delay.
			   Veil.Hide(1f);
		   };
			cmd.Send();
		}

		public void IssueDepartmentsReport(bool clear)
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3f, Veil.MessageBoxButtons.OK);
				return;
			}

			var cmd = new DepartmentReportCommand(fiscal.printer, clear);
			Veil.ShowMessage("Printing fiscal report...");
			cmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   Veil.Hide();
		   };
			cmd.Send();
		}

		public void IssueFMReport(bool xml)
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3f, Veil.MessageBoxButtons.OK);
				return;
			}

			// The XML path sends two commands in order: GetReportTextCommand first, then the XML
			// date-range report inside its Finished handler. The path returns early, so the
			// printed FM report below never runs with it.
			if (xml)
			{
				Veil.ShowMessage("Generating XML reports...");

				var reportTextCmd = new GetReportTextCommand(fiscal.printer);
				reportTextCmd.Finished += delegate (FiscalPrinterCommand command)
				{
					var cmd = new XMLReportCommand(fiscal.printer, xmlStartDate, xmlEndDate);
					cmd.Finished += delegate (FiscalPrinterCommand command2)
					{
						// The file list is read from the finished command that is passed in, then
						// handed to the share sheet.
						cmd = command2 as XMLReportCommand;
						Veil.Hide();
						web.ShareFiles(cmd.filePaths);
					};

					// The printer flag is set before Send so the printer object knows XML data is
					// coming back.
					fiscal.printer.receivingXmlReport = true;
					cmd.Send();
				};

				reportTextCmd.Send();

				return;
			}

			Veil.ShowMessage("Printing fiscal report...");
			// The date range comes from the FM fields, and the short-dates toggle selects the
			// short form.
			var fmCmd = new FMReportCommand(fiscal.printer, fmStartDate, fmEndDate, toggleShortDates.isOn);
			fmCmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   Veil.Hide();
		   };
			fmCmd.Send();
		}

		public void IssueFMReportByNumber()
		{
			if (fiscal.printer == null)
			{
				Veil.ShowMessage("Not connected to fiscal printer!", 3f, Veil.MessageBoxButtons.OK);
				return;
			}

			// The numbers come from free text through Math.GetInt.
			var fmStart = Math.GetInt(fmStartNumber.text);
			var fmEnd = Math.GetInt(fmEndNumber.text);

			Veil.ShowMessage("Printing fiscal report...");
			var fmCmd = new FMReportCommand(fiscal.printer, fmStart, fmEnd, toggleShortNumbers.isOn);
			fmCmd.Finished += delegate (FiscalPrinterCommand command)
		   {
			   Veil.Hide();
		   };
			fmCmd.Send();
		}

		/// <summary>
		/// The field changes only when RefreshDates rereads the label, so the calendar must leave
		/// its result in that label in dd-MM-yyyy form.
		/// </summary>
		public void SetXmlStartDate()
		{
			calendar.Show(xmlStartDate, xmlStartDateText, CalendarUI.CalendarType.Days, delegate () { RefreshDates(); });
		}

		public void SetXmlEndDate()
		{
			calendar.Show(xmlEndDate, xmlEndDateText, CalendarUI.CalendarType.Days, delegate () { RefreshDates(); });
		}

		public void SetFmStartDate()
		{
			calendar.Show(fmStartDate, fmStartDateText, CalendarUI.CalendarType.Days, delegate () { RefreshDates(); });
		}

		public void SetFmEndDate()
		{
			calendar.Show(fmEndDate, fmEndDateText, CalendarUI.CalendarType.Days, delegate () { RefreshDates(); });
		}

		/// <summary>
		/// All four labels are reparsed on each call. ParseExact with the invariant culture throws
		/// FormatException if any label is not exactly dd-MM-yyyy.
		/// </summary>
		protected void RefreshDates()
		{
			xmlStartDate = DateTime.ParseExact(xmlStartDateText.text, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
			xmlEndDate = DateTime.ParseExact(xmlEndDateText.text, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

			fmStartDate = DateTime.ParseExact(fmStartDateText.text, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
			fmEndDate = DateTime.ParseExact(fmEndDateText.text, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Toggles one row: a row taller than 100 counts as open and collapses. Otherwise every row
		/// collapses and this one grows to the sum of its children's heights, e.g. children of 100,
		/// 60 and 60 give 220.
		/// </summary>
		public void OpenField(Transform t)
		{
			var rect = t.GetComponent<RectTransform>();

			if (rect.rect.height > 100)
			{
				CloseField(t);
				return;
			}

			CloseAllFields();

			var total = 0f;

			for (var i = 0; i < t.childCount; i++)
				total += t.GetChild(i).GetComponent<RectTransform>().rect.height;

			rect.sizeDelta = new Vector2(rect.rect.width, total);
		}

		/// <summary>
		/// 100 is the collapsed height, the same value OpenField uses to tell open from closed.
		/// </summary>
		public void CloseField(Transform t)
		{
			var rect = t.GetComponent<RectTransform>();
			rect.sizeDelta = new Vector2(rect.rect.width, 100);
		}

		/// <summary>
		/// Destroys the GameObject this screen component sits on, not a single row.
		/// </summary>
		public void RemoveField()
		{
			Destroy(gameObject);
		}

		/// <summary>
		/// This includes the row that OpenField is about to expand, which is then resized after
		/// this loop.
		/// </summary>
		protected void CloseAllFields()
		{
			for (var i = 0; i < listContent.childCount; i++)
				CloseField(listContent.GetChild(i));
		}
	}
}
