/*
 * Holds the receipt base command along with the sale item, system parameter, test, payment total,
 * unit and VAT rate commands. ReceiptCommand sets no id itself; its subclasses OpenSaleCommand and
 * CancelSaleCommand set it and share its parsing of a two-field receipt-count reply. Most of the
 * other classes build parameters in the constructor and read the reply before calling the base
 * handler. SystemParamsCommand instead sets parameters and sends from its own methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ivy
{
    public class ReceiptCommand : FiscalPrinterCommand
    {
        public int allReceipts = 0;
        public int fiscalReceipts = 0;

        public ReceiptCommand(FiscalPrinter printer) : base(printer)
        {
        }

        public override void OnDataReceived(List<byte> data)
        {
            // Counts are read only when errorFlags is empty and the reply has exactly two comma
            // fields, so 15,12 gives allReceipts 15 and fiscalReceipts 12; otherwise both keep
            // their previous values.
            if (errorFlags.Count == 0)
            {
                var buffer = System.Text.Encoding.ASCII.GetString(data.ToArray());
                var blocks = buffer.Split(',');

                if (blocks.Length == 2)
                {
                    allReceipts = Math.GetInt(blocks[0], 0);
                    fiscalReceipts = Math.GetInt(blocks[1], 0);
                }
            }

            base.OnDataReceived(data);
        }
    }

    public class SaleItemCommand : FiscalPrinterCommand
    {
        public int allReceipts = 0;
        public int fiscalReceipts = 0;

        public SaleItemCommand(FiscalPrinter printer, SaleInfo saleInfo) : base(printer)
        {
            id = 58;

            int itemPid = saleInfo.itemPid;
            if(saleInfo.disc != 0)
            {
                parameters = FormattableString.Invariant($"{itemPid}*{saleInfo.qty:0.000}@{saleInfo.price}");
            } else
            {
                parameters = FormattableString.Invariant($"{itemPid}*{saleInfo.qty:0.000}");
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            // Error code 5 shows the no-price message before the base handler runs.
            if(errorCode == 5)
            {
                Veil.ShowMessage("Trying to sell item with no price!");
            }
            base.OnDataReceived(data);
        }
    }

    public class SystemParamsCommand : FiscalPrinterCommand
    {
        protected FiscalPrinter fiscalPrinter;
        public string response = "";

        public SystemParamsCommand(FiscalPrinter printer) : base(printer)
        {
            fiscalPrinter = printer;
            id = 150;
        }

        /// <summary>
        /// Each of these methods rewrites parameters and sends this same instance, so response
        /// holds only the reply to the most recent call.
        /// </summary>
        public void GetInvoiceStart()
        {
            parameters = "R20";
            Send();
        }

        public void SetInvoiceStart(int index)
        {
            // SetInvoiceStart(100) sends P100,1; SetInvoiceEnd sends its index followed by a fixed
            // upper value.
            parameters = $"P{index},1";
            Send();
        }

        public void GetInvoiceEnd()
        {
            parameters = "R21";
            Send();
        }

        public void SetInvoiceEnd(int index)
        {
            parameters = $"P{index},9999999999";
            Send();
        }

        public override void OnDataReceived(List<byte> data)
        {
            response = System.Text.Encoding.ASCII.GetString(data.ToArray());
            base.OnDataReceived(data);
        }
    }

    public class TestCommand : FiscalPrinterCommand
    {

        public TestCommand(FiscalPrinter fiscalPrinter, byte id, string parameters) : base(fiscalPrinter)
        {
            this.id = id;
            this.parameters = parameters;
        }

        public override void OnDataReceived(List<byte> data)
        {
            var buffer = System.Text.Encoding.ASCII.GetString(data.ToArray());
            base.OnDataReceived(data);
        }
    }

    public class TotalSumCommand : FiscalPrinterCommand
    {
        public bool paid;

        public TotalSumCommand(FiscalPrinter printer, string paymentId, double sum) : base(printer)
        {
            id = 53;

            // Region ro puts a comma between payment id and sum, and other regions join them
            // directly, so payment P and sum 12.5 give a tab then P,12.50 for ro, or a tab then
            // P12.50 otherwise; the sum is always written with two decimals in invariant culture.
            if (Cloud.region.Equals("ro"))
            {
                parameters = "\t" + paymentId + "," + sum.ToString("0.00", CultureInfo.InvariantCulture);
            } else
            {
                parameters = "\t" + paymentId + sum.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            var response = System.Text.Encoding.ASCII.GetString(data.ToArray());
            // success is set before the base handler runs; paid becomes true only when the reply
            // starts with R, and it is never reset here.
            success = true;
            if(response.StartsWith("R"))
            {
                paid = true;
            }

            base.OnDataReceived(data);
        }
    }

    public class UnitSyncCommand : FiscalPrinterCommand
    {
        public Unit unit;
        public int unitIndex;
        public bool synced;
        public string name = "";

        public UnitSyncCommand(FiscalPrinter printer, Unit unit, int unitIndex) : base(printer)
        {
            id = 196;
            this.unit = unit;
            this.unitIndex = unitIndex;
            // The name is cut to 20 characters and followed by a tab, then 0 when inT is set or 3
            // otherwise; index 1 and unit kg with inT give P1,kg, a tab, then 0.
            parameters = $"P{unitIndex},{(unit.name.Length > 20 ? unit.name.Substring(0, 20) : unit.name)}\t{(unit.inT ? 0 : 3)}";
        }

        public override void OnDataReceived(List<byte> data)
        {
            if (System.Text.Encoding.ASCII.GetString(data.ToArray()).StartsWith("P"))
            {
                synced = true;
            }
            base.OnDataReceived(data);
        }
    }

    public class VatRatesCommand : FiscalPrinterCommand
    {
        /// <summary>
        /// Rates are appended and never cleared, so a reused instance accumulates the values from
        /// every reply.
        /// </summary>
        public List<double> rates = new List<double>();

        public VatRatesCommand(FiscalPrinter fiscalPrinter) : base(fiscalPrinter)
        {
            id = 97;
            parameters = "";
        }

        public override void OnDataReceived(List<byte> data)
        {
            string buffer = System.Text.Encoding.ASCII.GetString(data.ToArray());
            string[] blocks = buffer.Split(',');
            // Each comma field becomes one entry, in reply order.
            foreach(var block in blocks)
            {
                rates.Add(Math.GetDouble(block, 0));
            }

            base.OnDataReceived(data);
        }
    }
}
