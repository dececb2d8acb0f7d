using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Reverses (storno) the sale open in the stats screen ("bg" printers only): the operator
    /// picks the reason, the printer prints the storno receipt of all the sale's lines, and the
    /// reversal is logged to the day's rsales_ log and to the operator log.
    /// </summary>
    [Singleton]
    public class ReverseSaleScreen : Screen
    {
        [Singleton]
        public StatsScreen statsScreen;
        [Singleton]
        public FiscalMobile fiscal;
        [Singleton]
        public FiscalPrinterScreen fiscalPrinterScreen;
        [Singleton]
        public DeviceManager deviceManager;
        [Singleton]
        public SubscriptionScreen subscriptionScreen;
        [Singleton]
        public Settings settings;

        public TextMeshProUGUI labelInfo;
        public TMP_Dropdown dropdownReason;

        /// <summary>
        /// The storno reasons of the fiscal receipt; the option index is the reason code sent to
        /// the printer.
        /// </summary>
        protected static readonly string[] reasons = { "Operator error", "Refund", "Tax base reduction" };

        /// <summary>
        /// The sale to reverse.
        /// </summary>
        protected Sale sale;

        private void OnEnable()
        {
            sale = statsScreen.currentSale;

            List<string> options = new List<string>();
            foreach (string reason in reasons)
            {
                options.Add(Dictionary.Translate(reason));
            }
            dropdownReason.ClearOptions();
            dropdownReason.AddOptions(options);

            if (sale != null)
            {
                labelInfo.text = string.Format("{0}\n{1:dd-MM-yyyy HH:mm:ss}\n{2}: {3:0.00} {4}", sale.docNo, sale.dateTime, Dictionary.Translate("Total"), sale.total, settings.GetString("currency", ""));
            }
            else
            {
                labelInfo.text = "";
            }
        }

        public void OnPrintButtonClick()
        {
            if (sale == null)
            {
                Hide();
                return;
            }

            if (Cloud.isAudit)
            {
                Veil.ShowMessage("This action is not allowed in audit mode!", 0f, Veil.MessageBoxButtons.OK);
                return;
            }

            // Only the "bg" printer command knows the storno form of a receipt.
            if (!Cloud.region.Equals("bg"))
            {
                return;
            }

            if (fiscal.printer == null)
            {
                Veil.ShowMessage("Not connected to fiscal printer!", 3);
                return;
            }

            // An invoice is reversed with a credit note to the same client.
            Client client = null;
            if (!string.IsNullOrEmpty(sale.eik))
            {
                client = DB.current.FindRecord<Client>("eik", sale.eik);
                if (client == null)
                {
                    Veil.ShowMessage("Invalid client information!");
                    return;
                }
            }

            fiscalPrinterScreen.CheckPrinterTime((bool success) =>
            {
                if (success)
                {
                    PrintReversal(client);
                }
            });
        }

        public void OnCloseButtonClick()
        {
            Hide();
        }

        protected void PrintReversal(Client client)
        {
            Sale reversal = new Sale();
            reversal.st = Sale.Status.Reversed;
            reversal.rDetails = new Sale.ReverseDetails() { reason = dropdownReason.value, sale = sale };
            reversal.id = GUID.Get();
            reversal.dId = Cloud.deviceId;
            reversal.fM = deviceManager.data.fiscalInfo.memory;
            reversal.op = Cloud.op.id;
            reversal.opName = Cloud.op.name;
            reversal.opPid = Cloud.op.pid;
            foreach (SaleInfo saleInfo in sale.data)
            {
                reversal.data.Add(saleInfo.Clone());
            }
            reversal.total = sale.total;
            reversal.vat = sale.vat;
            reversal.disc = sale.disc;
            // The printer takes the whole amount back under the first payment.
            reversal.pay[0] = sale.total;
            reversal.eik = sale.eik;
            reversal.client = client;

            FiscalPrinterSale printerSale = new FiscalPrinterSale(fiscal.printer, reversal);
            Veil.ShowMessage("Printing receipt...", 0, Veil.MessageBoxButtons.None);
            printerSale.OnFinish.AddListener(() =>
            {
                OnReversalFinished(printerSale, reversal);
            });
        }

        protected void OnReversalFinished(FiscalPrinterSale printerSale, Sale reversal)
        {
            // The printer code logs every sale it opens as unfinished in the sales_ log; a
            // reversal belongs in the rsales_ log instead.
            RemoveFromSalesLog(reversal);

            if (printerSale.error != FiscalPrinterSale.FiscalError.None)
            {
                Veil.ShowMessage(Dictionary.Translate(printerSale.error.ToString()), 4);
                return;
            }

            // The time of the printer's clock, as finished sales are logged.
            reversal.dateTime = DateTime.Now.AddSeconds(fiscal.printer != null ? -fiscal.printer.info.timeDiff : 0);
            reversal.fin = true;
            AddToReversedLog(reversal);

            subscriptionScreen.LogOperator(OperatorLogInfo.Action.ReverseSale, sale.docNo);

            Veil.ShowMessage("Done!", 4);
            Hide();
        }

        protected void RemoveFromSalesLog(Sale reversal)
        {
            SalesLog log = SalesLog.Load(reversal.dateTime);
            if (log == null || log.items.RemoveAll(s => !s.fin && s.docNo.Equals(reversal.docNo)) == 0)
            {
                return;
            }
            string path = SyncLogs.GetPath("sales_" + reversal.dateTime.ToString("yyyyMMdd"));
            JSON.Save(path, log);
            SyncLogs.Meta.SetSync(path, false);
        }

        protected void AddToReversedLog(Sale reversal)
        {
            string path = SyncLogs.GetPath("rsales_" + reversal.dateTime.ToString("yyyyMMdd"));
            SalesLog log = null;
            if (File.Exists(path))
            {
                log = JSON.Load<SalesLog>(path);
            }
            if (log == null)
            {
                log = new SalesLog();
            }
            log.items.Add(reversal);
            JSON.Save(path, log);
            SyncLogs.Meta.SetSync(path, false);
        }
    }
}
