/*
 * Runs the sales screen, which holds several open sales at once and shows the current one as a
 * list of SaleRow rows. currentSale is kept as openSales[currentSaleIndex] by the new, next,
 * previous and clear handlers, and each of them rebuilds the list through RefreshSaleList.
 * AddSaleInfo adds scanned or picked items, merging repeats of inT items into one line, and
 * AddSaleRow wires each row's delete and refresh events into the total. The total button works out
 * VAT and hands the sale to the payment screen, whose OnFinished calls OnSaleFinished to log the
 * sale and, on success, drop it from the open list.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using System.Linq;
using System;
using System.Collections.Generic;
using Image = UnityEngine.UI.Image;

namespace Ivy
{
    [Singleton]
    public class SalesScreen : Screen
    {
        /// <summary>
        /// Starts as a sale outside openSales; OnEnable replaces it with a new or stored open sale.
        /// </summary>
        public Sale currentSale = new Sale();
        /// <summary>
        /// -1 means no sale is selected; OnNewSaleClick increments it, so the first sale gets index
        /// 0.
        /// </summary>
        protected int currentSaleIndex = -1;
        public List<Sale> openSales = new List<Sale>();
        public List salesList;
        [Singleton] public Numpad numpad;
        [Singleton] public PaymentScreen paymentScreen;
        [Singleton] public RegisterScreen registerScreen;
        [Singleton] public SyncLogs syncLogs;
        [Singleton] public Settings settings;
        [Singleton] public SubscriptionScreen subscriptionScreen;
        [Singleton] public DeviceManager deviceManager;
        [Singleton] public FiscalMobile fiscal;
        public ManagerMobile manager;

        public TextMeshProUGUI totalText;
        public TextMeshProUGUI saleTitle;
        public GameObject nextButton;
        public GameObject previousButton;
        public GameObject newSaleButton;

        protected SalesLog salesLog = new SalesLog();

        private void OnEnable()
        {
            numpad.Hide();

            // The first enable with no open sales creates one; later enables resume at the first
            // open sale.
            if (openSales.Count == 0)
            {
                OnNewSaleClick();
            }
            else
            {
                currentSaleIndex = 0;
                currentSale = openSales[0];
                RefreshSaleList();
            }
        }

        private void Awake()
        {
            // Subscribed in Awake rather than OnEnable, so the listener is added once per
            // instance.
            paymentScreen.OnFinished.AddListener(OnSaleFinished);
        }

        private void OnDisable()
        {
            numpad.Hide();
        }

        public SaleInfo AddSaleInfo(Item item, bool showInUI = true)
        {
            SaleInfo saleInfo = null;

            //if this item is T
            if (item.measureUnit != null && item.measureUnit.inT)
            {
                for (int i = 0; i < currentSale.data.Count; i++)
                {
                    if (currentSale.data[i].item.Equals(item.id))
                    {
                        saleInfo = currentSale.data[i];
                        saleInfo.qty++;
                        if (showInUI)
                        {
                            // Row index i matches data index because RefreshSaleList and
                            // AddSaleRow add rows in data order.
                            SaleRow row = salesList.GetRow(i).GetComponent<SaleRow>();
                            row.Refresh();
                            AnimateRow(row);
                        }
                        return saleInfo;
                    }
                }
            }
            saleInfo = new SaleInfo();
            saleInfo.item = item.id;
            saleInfo.itemPid = item.pid;
            saleInfo.itemN = item.name;
            saleInfo.soldItem = item;
            saleInfo.bprice = item.BasePrice;

            // originalDisc keeps the item's starting discount beside the editable disc.
            saleInfo.disc = saleInfo.originalDisc = item.DiscountAmount;
            // Non-inT lines start at 0, which makes SaleRow.Init open the editor for typing a
            // quantity.
            saleInfo.qty = item.measureUnit.inT ? 1 : 0;
            saleInfo.vat = item.vatGroup != null ? item.vatGroup.vat : 0;
            currentSale.data.Add(saleInfo);
            if (showInUI)
            {
                AddSaleRow(saleInfo);
            }
            return saleInfo;
        }

        private void AnimateRow(SaleRow saleRow)
        {
            // Pulses the row: it scales to 1.01 by 1.3 over 0.1 seconds, then back to 1 over
            // another 0.1 seconds.
            LeanTween.scale(saleRow.gameObject.GetComponent<RectTransform>(), new Vector3(1.01f, 1.3f, 1f), 0.1f)
                .setOnComplete(() =>
                {
                    LeanTween.scale(saleRow.gameObject.GetComponent<RectTransform>(), new Vector3(1, 1, 1), 0.1f);
                });
        }

        public void AddSaleRow(SaleInfo saleInfo)
        {
            GameObject newRow = salesList.AddRow();

            var saleRow = newRow.GetComponent<SaleRow>();
            // The closure reads the currentSale field when it runs, so it removes the line from
            // whichever sale is current at that moment.
            saleRow.OnRowDelete.AddListener(() =>
            {
                currentSale.data.Remove(saleRow.saleInfo);
                Destroy(saleRow.gameObject);
                RefreshTotal();
            });
            saleRow.OnRowRefresh.AddListener(() =>
            {
                RefreshTotal();
            });
            saleRow.Init(saleInfo);
            AnimateRow(saleRow);
            RefreshSaleBar();
            // ScrollToBottom is called by name via MonoBehaviour.Invoke after 0.11 seconds rather
            // than right away.
            salesList.Invoke("ScrollToBottom", 0.11f);
        }

        protected virtual void SortList()
        {
        }

        public void RefreshTotal()
        {
            totalText.text = string.Format("{0:0.00} {1}", currentSale.Total, settings.GetString("currency", ""));
        }

        public void RefreshSaleBar()
        {
            // Example with three sales at index 1: both previous and next are shown and the
            // new-sale button is hidden, since it only appears on the last sale once that sale has
            // lines.
            if (currentSaleIndex <= 0)
            {
                previousButton.SetActive(false);
            }
            else
            {
                previousButton.SetActive(true);
            }
            if (currentSaleIndex >= openSales.Count - 1)
            {
                nextButton.SetActive(false);
                if (currentSale.data.Count > 0)
                {
                    newSaleButton.SetActive(true);
                }
                else
                {
                    newSaleButton.SetActive(false);
                }
            }
            else
            {
                nextButton.SetActive(true);
                newSaleButton.SetActive(false);
            }

            // With index 1 of three sales the title reads the translated "Sale" followed by "2/3".
            saleTitle.text = string.Format("{0} {1}/{2}", Dictionary.Translate("Sale"), currentSaleIndex + 1, openSales.Count);
        }

        public void OnNewSaleClick()
        {
            // The new sale is appended at the end; the new-sale button only shows on the last
            // sale, so the incremented index matches its position.
            currentSaleIndex++;
            numpad.Hide();
            currentSale = new Sale();
            openSales.Add(currentSale);
            RefreshSaleList();
        }

        public void OnNextSaleClick()
        {
            // Clamps at the last index instead of moving past the end.
            if (currentSaleIndex >= openSales.Count - 1)
            {
                currentSaleIndex = openSales.Count - 1;
            }
            else
            {
                currentSaleIndex++;
            }

            numpad.Hide();
            currentSale = openSales[currentSaleIndex];
            RefreshSaleList();
        }

        public void OnPreviousClick()
        {
            // Clamps at 0 instead of going negative.
            if (currentSaleIndex <= 0)
            {
                currentSaleIndex = 0;
            }
            else
            {
                currentSaleIndex--;
            }

            numpad.Hide();
            currentSale = openSales[currentSaleIndex];
            RefreshSaleList();
        }

        public void OnTotalButtonClick()
        {
            numpad.Hide();
            registerScreen.barcodeReader.StopScan();
            
            // Scanning is stopped even when the sale is empty and the payment screen is not
            // opened.
            if (currentSale.data.Count == 0) { return; }
            CalculateSaleVat();
            paymentScreen.Show(currentSale);
        }

        protected void CalculateSaleVat()
        {
            // Gross totals per VAT group, seeded with every group in the database so each group
            // adds to the sum below even with no lines.
            Dictionary<string, double> vatGroupTotals = new Dictionary<string, double>();
            List<VatGroup> vatGroups = DB.current.GetRecords<VatGroup>();
            foreach (VatGroup vg in vatGroups)
            {
                vatGroupTotals.Add(vg.id, 0d);
            }
            foreach (SaleInfo si in currentSale.data)
            {
                // Lines with zero price or no VAT group add nothing.
                if (si.Price == 0 || si.soldItem.vatGroup == null)
                    continue;

                vatGroupTotals[si.soldItem.vatGroup.id] += si.qty * si.Price;
            }

            currentSale.vat = 0;
            foreach (VatGroup vg in vatGroups)
            {
                // VAT is taken out of a gross amount: gross / (1 + rate) * rate, e.g. 121 at 21%
                // gives 121 / 1.21 * 0.21 = 21.
                vatGroupTotals[vg.id] = vatGroupTotals[vg.id] / (1 + vg.vat * 0.01) * (vg.vat * 0.01);
                currentSale.vat += vatGroupTotals[vg.id];
            }
            // Rounded to two decimals only after all groups are summed.
            currentSale.vat = Math.Round(currentSale.vat, 2);
        }

        protected void OnSaleFinished(bool success)
        {
            RefreshTotal();

            if (fiscal.printer != null)
            {
                // The timestamp is moved back by the printer's timeDiff seconds, e.g. a timeDiff
                // of 5 stamps the sale 5 seconds earlier than the device clock.
                currentSale.dateTime = DateTime.Now.AddSeconds(-fiscal.printer.info.timeDiff);
            }
            else
            {
                currentSale.dateTime = DateTime.Now;
            }

            if (!success)
            {
                currentSale.st = Sale.Status.Canceled;
                subscriptionScreen.LogOperator(OperatorLogInfo.Action.CancelSale, currentSale.docNo);
            }
            else
            {
                currentSale.st = Sale.Status.Finished;
            }
            currentSale.fin = true;
            // The payment screen may have changed the lines' discounts since the total was taken.
            CalculateSaleVat();
            // Both finished and canceled sales are logged.
            SalesLog.Add(currentSale);
            if (!success)
            {
                // Logged with its numbers; a retry prints under new ones.
                currentSale.docNo = "";
                currentSale.invNo = "";
                return;
            }

            // On success the sale leaves the open list and the screen moves to a neighbouring or a
            // new sale.
            OnClearButtonClick();

            if (Cloud.expired)
            {
                manager.ShowInterstitial();
            }
        }

        public void OnClearButtonClick()
        {
            paymentScreen.Reset();
            // Removing index 0 of three sales leaves two; OnPreviousClick clamps at 0 and shows
            // the former second sale. With none left, the index resets to -1 so the new sale lands
            // at 0.
            openSales.Remove(currentSale);
            if (openSales.Count == 0)
            {
                currentSaleIndex = -1;
                OnNewSaleClick();
            }
            else
            {
                OnPreviousClick();
            }
        }

        public void RefreshSaleList()
        {
            // Rows are rebuilt from scratch; each AddSaleRow wires new listeners and animates, and
            // lines still at quantity 0 reopen their editor.
            salesList.Clear();
            for (int i = 0; i < currentSale.data.Count; i++)
            {
                AddSaleRow(currentSale.data[i]);
            }
            RefreshTotal();
            RefreshSaleBar();
        }
    }
}
