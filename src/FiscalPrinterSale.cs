/*
 * Runs one sale on a fiscal printer as a chain of asynchronous commands, where each command's
 * Finished handler starts the next step. The constructor reads day info to fill in missing invoice
 * and document numbers, logs the sale, then opens it on the printer. The items go next, one per
 * command, then the payment totals and, for invoices, the invoice command: before the totals in
 * region "ro" and after them in "bg". The close follows. A failed step sets error and cancels the
 * sale; a paper problem stops the chain until the printer reports a paper change, and then
 * cancels. OnFinish fires after a close or cancel, so listeners read error and timeout to learn
 * the outcome.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UniRx;
using UnityEngine;
using UnityEngine.Events;

namespace Ivy {
	public class FiscalPrinterSale {
		/// <summary>
		/// None is the default; each failing step overwrites this, so only the last set value
		/// remains when OnFinish fires.
		/// </summary>
		public enum FiscalError {None, ClientCommandFailed, OpenSaleFailed, WrongPassword, ZReportNeeded, SaleItemFailed, InvoiceCommandFailed, TotalSumFailed, CloseSaleFailed, Timeout, OutOfPaper, ForbiddenOperation, CancelSale};
		public enum PaymentMethods {Cash, Card, Vouchers, Bank, Other};

		[Singleton] FiscalPrinterScreen fiscalPrinterScreen; 

		/// <summary>
		/// Set only for regions "ro" and "bg", and indexed in step with sale.pay, so the slot order
		/// of sale.pay decides which printer code each amount is sent with.
		/// </summary>
		public string[] paymentCodes;
		public UnityEvent OnFinish = new UnityEvent();
		public FiscalError error; 
		public int errorCode; 
		protected FiscalPrinter fiscalPrinter;
		protected Sale sale;
		/// <summary>
		/// Index of the next entry of sale.data to send; starts at 0 and only moves forward after
		/// the printer accepts an item.
		/// </summary>
		protected int saleInfoIndex;
		/// <summary>
		/// Index of the next sale.pay slot to total; zero or negative slots are skipped over in
		/// SendTotal.
		/// </summary>
		protected int totalIndex;
		public bool timeout;
		/// <summary>
		/// One 15-second timer shared by all steps. Observable.Interval would tick repeatedly, but
		/// Timeout disposes it on the first tick, so it fires at most once per start.
		/// </summary>
		protected IDisposable timer; 
		public SaleInfo currentSaleInfo; 

		protected List<double> totals = new List<double>(); 

		/// <summary>
		/// Only sends the day-info command; the rest of the sale runs from that command's Finished
		/// handler.
		/// </summary>
		public FiscalPrinterSale(FiscalPrinter fiscalPrinter, Sale sale) {
			timeout = false; 

			if (Cloud.region.Equals("ro")) {
				paymentCodes = new string[] {"3","1","6","7","9"};
			} else if (Cloud.region.Equals("bg")) {
				paymentCodes = new string[] {"P","N","C","D","B"};
			}
			this.fiscalPrinter = fiscalPrinter;
			this.sale = sale; 
			this.totalIndex = 0; 

			DayInfoCommand cmd = new DayInfoCommand(fiscalPrinter); 
			cmd.Finished += (FiscalPrinterCommand command) => {
				cmd = command as DayInfoCommand; 

				// A preset invoice number is kept; only an empty one takes the printer's next
				// invoice number.
				if (IsInvoice() && string.IsNullOrEmpty(sale.invNo)) {
					sale.invNo = cmd.nextInv.ToString(); 
				}

				if (string.IsNullOrEmpty(sale.docNo)) {
					if (Cloud.region.Equals("bg")) {
						// For example, operator Index 3 and nextDoc 42 give
						// "{serial}-0003-0000042", with the printer serial first.
						this.sale.docNo = $"{Cloud.printerSerial}-{Cloud.op.Index:0000}-{cmd.nextDoc:0000000}";
					} else {
						// Other regions use the bare counter padded to seven digits, for example
						// 42 becomes "0000042".
						this.sale.docNo = $"{cmd.nextDoc:0000000}";
					}
				}

				sale.dateTime = DateTime.Now;
				sale.fin = false;

				// The sale goes into SalesLog with fin false before any printing command, so it is
				// recorded even if a later step fails.
				SalesLog.Add(sale);

				OpenSale(sale.docNo);
			};
			cmd.Send();
		}

		public void OpenSale(string docNo) {
			WriteToLog("OpenSale"); 

			OpenSaleCommand cmd = null; 
			// A reversed sale opens as a non-invoice with its reversal details and keeps its
			// stored docNo; any other sale stores the docNo it is opened with.
			if (sale.st == Sale.Status.Reversed) {
				cmd = new OpenSaleCommand(fiscalPrinter, Cloud.op.pid, Cloud.op.pass.ToString(), docNo, false, sale.rDetails);
			} else {
				sale.docNo = docNo;
				cmd = new OpenSaleCommand(fiscalPrinter, Cloud.op.pid, Cloud.op.pass.ToString(), docNo, IsInvoice(), null);
			}

			cmd.Finished += OnOpenSaleFinished;
			
			// This timer is assigned without disposing an earlier one; SendSaleInfo and CloseSale
			// cancel it later.
			timer = Observable.Interval(TimeSpan.FromSeconds(15)).Subscribe(_ => {
				Timeout(); 
			});

			cmd.Send();
		}

		public void OnOpenSaleFinished(FiscalPrinterCommand cmd) {
			if (!cmd.success) {
				WriteToLog("error:"+cmd.errorCode); 
				// Printer codes map as follows: 66 to WrongPassword, 82 or 91 to ZReportNeeded, 7
				// to ForbiddenOperation, and any other code to OpenSaleFailed.
				if (cmd.errorCode == 66) {
					error = FiscalError.WrongPassword; 
				} else if (cmd.errorCode == 82 || cmd.errorCode == 91) {
					error = FiscalError.ZReportNeeded; 
				} else if (cmd.errorCode == 7) {
					error = FiscalError.ForbiddenOperation; 
				} else {
					error = FiscalError.OpenSaleFailed; 
				}
				foreach (FiscalPrinter.ErrorFlags err in cmd.errorFlags) {
					Debug.Log(err);
				}
				// The paper check comes before the cancel, so with a paper flag the cancel waits
				// for the paper change that IsOutOfPaper hooks up.
				if (IsOutOfPaper(cmd)) {
					return;
				}
				CancelSale(); 
				return; 
			}

			// A paper flag stops the chain even when the open succeeded.
			if (IsOutOfPaper(cmd)) {
				return; 
			}			

			WriteToLog("success"); 
			SendSaleInfo(); 
		}

		/// <summary>
		/// Recurses through command callbacks: each accepted item raises saleInfoIndex and calls
		/// this again. With 3 items, indices 0, 1 and 2 are sent, and at 3 the flow moves on; with
		/// no items it moves on at once.
		/// </summary>
		protected void SendSaleInfo() {
			if (saleInfoIndex >= sale.data.Count) {
				if (IsInvoice() && Cloud.region.Equals("ro")) {
					SendInvoice();
				} else {
					SendTotal(); 
				}
				return; 
			}

			// The timer restarts for every item, so the 15-second limit applies to each command
			// rather than to the whole sale.
			CancelTimeout();
			timer = Observable.Interval(TimeSpan.FromSeconds(15)).Subscribe(_ => {
				Timeout();
			});

			currentSaleInfo = sale.data[saleInfoIndex]; 

			WriteToLog("Item: "+currentSaleInfo.itemN);
			SaleItemCommand cmd = new SaleItemCommand(fiscalPrinter, currentSaleInfo);
			cmd.Finished += (FiscalPrinterCommand command) => {
				if (!command.success) {
					error = FiscalError.SaleItemFailed; 
					WriteToLog("error:"+command.errorCode); 
					if (IsOutOfPaper(command)) {
						return;
					}
					CancelSale(); 
					return; 
				}

				if (IsOutOfPaper(command)) {
					return;
				}

				saleInfoIndex++; 
				WriteToLog("success"); 
				SendSaleInfo(); 
			}; 
			cmd.Send();
		}

		protected void SendInvoice() {
			WriteToLog("SendInvoice"); 
			// The client's eik wins over one already stored on the sale.
			if (sale.client != null) {
				sale.eik = sale.client.eik; 
			}
			if (String.IsNullOrEmpty(sale.eik)) {
				Veil.ShowMessage("Invalid client information!");
				error = FiscalError.InvoiceCommandFailed;
				CancelSale(); 
				return; 
			}

			// When there is no client, the first stored client with the same eik is used. If none
			// matches, sale.client stays null and only the eik is sent.
			if (sale.client == null && sale.eik != null) {
				foreach (Client c in DB.current.data.clients) {
					if (c.eik.Equals(sale.eik)) {
						sale.client = c;
						break; 
					}
				}
			}
			// With no client, the client and its vatNo are passed as null and the printer gets
			// only the eik.
			InvoiceCommand cmd = new InvoiceCommand(fiscalPrinter, sale.client, sale.eik, sale.client?.vatNo);
			cmd.Finished += (FiscalPrinterCommand command) => {
				if (!command.success) {
					error = FiscalError.InvoiceCommandFailed; 
					WriteToLog("error:"+command.errorCode); 
					if (IsOutOfPaper(command)) {
						return;
					}
					CancelSale(); 
					return;  
				}

				if (IsOutOfPaper(command)) {
					return;
				}

				// In "ro" the invoice comes before the totals; in "bg" the totals have already
				// run, so the sale closes.
				if (Cloud.region.Equals("ro")) {
					SendTotal();
				} else {
					CloseSale();
				}
			};
			WriteToLog("Finished"); 
			cmd.Send();
		}

		protected void SendTotal() {
			WriteToLog("SendTotal"); 
			// For example, pay {0, 20, 5} skips slot 0 and sends 20 with paymentCodes[1] first.
			while (totalIndex < sale.pay.Length && sale.pay[totalIndex] <= 0) {
				totalIndex++; 
			}

			// Reached when every positive slot has been sent, or when none was positive.
			if (totalIndex >= sale.pay.Length) {
				if (IsInvoice() && Cloud.region.Equals("bg")) {
					SendInvoice();
				} else {
					CloseSale(); 
				}
				return; 
			}

			TotalSumCommand cmd = null; 
			// A reversed sale sends the whole sale.total once, with the first payment code,
			// whatever the slots hold.
			if (sale.st == Sale.Status.Reversed) {
				cmd = new TotalSumCommand(fiscalPrinter, paymentCodes[0], sale.total);
			} else {
				cmd = new TotalSumCommand(fiscalPrinter, paymentCodes[totalIndex], sale.pay[totalIndex]);
			}
			cmd.Finished += (FiscalPrinterCommand command) => {
				if (!command.success) {
					error = FiscalError.TotalSumFailed; 
					WriteToLog("error:"+command.errorCode); 
					if (IsOutOfPaper(command)) {
						return;
					}
					CancelSale(); 
					return;  
				}

				if (IsOutOfPaper(command)) {
					return;
				}

				if (sale.st == Sale.Status.Reversed) {
					if (IsInvoice() && Cloud.region.Equals("bg")) {
						SendInvoice();
					} else {
						CloseSale(); 
					}
				} else {
					// When the printer reports the sum as paid, the later slots are zeroed so the
					// stored sale only holds amounts actually sent. With pay {0, 20, 5} and 20
					// covering it, slot 2 becomes 0.
					if ((command as TotalSumCommand).paid) {
						for (int i = totalIndex+1; i < sale.pay.Length; i++) {
							sale.pay[i] = 0; 
						}

						if (IsInvoice() && Cloud.region.Equals("bg")) {
							SendInvoice();
						} else {
							CloseSale(); 
						}

						return; 
					} else {
						totalIndex++; 
					}

					SendTotal(); 
				}
			};
			WriteToLog("success");
			cmd.Send();
		}

		protected void CloseSale() {
			WriteToLog("CloseSale"); 
			// The timer stops before the close command so a slow close cannot set timeout.
			CancelTimeout();
			CloseSaleCommand cmd = new CloseSaleCommand(fiscalPrinter);
			// OnFinish fires whether or not the close succeeded; a failed close sets error, so
			// callers should check error and timeout rather than assume success.
			cmd.Finished += (FiscalPrinterCommand command) => {
				// A printer out of paper refuses the close too.
				if (!command.success || command.errorFlags.Contains(FiscalPrinter.ErrorFlags.OutOfPaper)) {
					error = FiscalError.CloseSaleFailed;
					WriteToLog("error:"+command.errorCode);
				} else {
					WriteToLog("success");
				}
				OnFinish.Invoke();
			};
			cmd.Send();
		}

		/// <summary>
		/// OnFinish fires whatever the cancel command reports; error keeps the value set by the
		/// step that failed.
		/// </summary>
		public void CancelSale() {
			WriteToLog("CancelSale"); 
			CancelSaleCommand cmd = new CancelSaleCommand(fiscalPrinter);
			cmd.Finished += (FiscalPrinterCommand command) => {
				CancelTimeout(); 
				WriteToLog("success");
				OnFinish.Invoke();
			};
			cmd.Send();
		}

		/// <summary>
		/// Only sets the flag and stops the timer; the pending command keeps running and can still
		/// complete the sale.
		/// </summary>
		protected void Timeout() {
			timeout = true; 
			CancelTimeout(); 
		}

		protected void CancelTimeout() {
			if (timer != null) {
				timer.Dispose(); 
				timer = null; 
			}
		}
		/// <summary>
		/// RunningOutOfPaper counts the same as OutOfPaper. When true, the caller must stop,
		/// because the sale is cancelled, and OnFinish fired, only after the printer reports a
		/// paper change.
		/// </summary>
		protected bool IsOutOfPaper(FiscalPrinterCommand cmd) {
			if (cmd.errorFlags.Contains(FiscalPrinter.ErrorFlags.OutOfPaper) || cmd.errorFlags.Contains(FiscalPrinter.ErrorFlags.RunningOutOfPaper)) {
				error = FiscalError.OutOfPaper; 
				Veil.ShowMessage("OutOfPaper");
				fiscalPrinter.OnPaperChange(() => {
					Debug.Log("Paper changed!"); 
					CancelSale(); 
				});
				WriteToLog("IsOutOfPaper"); 
				return true;
			}
			return false; 
		}

		/// <summary>
		/// Lines are kept only in debug mode and carry a millisecond timestamp, for example
		/// "14:03:07.215 OpenSale".
		/// </summary>
		public void WriteToLog(string s) {
			if (!Cloud.isDebug) {
				return; 
			}
			commandLog.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); 
		}
		private StringBuilder commandLog = new StringBuilder();
		/// <summary>
		/// Uploads the lines gathered so far under "&lt;docNo&gt;-log" and then clears them, so a
		/// second call sends only newer lines.
		/// </summary>
		public void SendLog() {
			if (!Cloud.isDebug) {
				return; 
			}
			SyncLog($"{sale.docNo}-log", commandLog.ToString()); 
			commandLog.Clear(); 
		}

		/// <summary>
		/// The caller gets no result, so a failed upload goes unnoticed here.
		/// </summary>
		protected void SyncLog(string name, string data) {
			Cloud.Request(new SyncSaleStatusRequest(name, data), (success, result) => {
				CloudResponse resp = null;
				if (success) {
					resp = JsonUtility.FromJson<CloudResponse>(result); 
				}
			});
		}

		/// <summary>
		/// A sale counts as an invoice when it has either a non-empty eik or a client.
		/// </summary>
		protected bool IsInvoice() {
			return !String.IsNullOrEmpty(sale.eik) || sale.client != null; 
		}
	}
}
