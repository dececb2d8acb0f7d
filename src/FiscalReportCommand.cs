/*
 * Defines the report and setup commands for the fiscal printer. The report commands,
 * FiscalReportCommand and KlenReportCommand, take their text in extra blocks. Their
 * OnExtraReceived consumes part of the shared receive buffer, removes it, and sends a single 0x11
 * byte to the printer. The setup commands for items, payments, units and operators encode their
 * values into parameters and read a synced flag or counters from the final reply. Several of them
 * show a Veil message for particular error codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ivy
{
    public class FiscalReportCommand : FiscalPrinterCommand
    {
        protected FiscalPrinter fiscalPrinter;
        public string textReport = "";

        public FiscalReportCommand(FiscalPrinter printer, bool clear, bool items = false) : base(printer)
        {
            fiscalPrinter = printer;
            // The items form uses id 111 and sends Z to clear or 0 otherwise; the other form uses
            // id 69 and sends 0 to clear or 2 otherwise.
            if (items)
            {
                id = 111;
                parameters = clear ? "Z" : "0";
            }
            else
            {
                id = 69;
                parameters = clear ? "0" : "2";
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            base.OnDataReceived(data);
        }

        public override void OnExtraReceived(List<byte> receiveBuffer)
        {
            // Acts only once the buffer holds a byte 26 and the pair 10, 13 somewhere after its
            // start; until then the bytes stay for the next call.
            if (receiveBuffer.IndexOf(26) >= 0 && IndexOf(receiveBuffer, new byte[] { 0x0A, 0x0D }) > 0)
            {
                // The block runs from the first 26 through the first 10, both included. For the
                // bytes x, 26, a, tab, b, tab, c, 10, 13, the text splits into three tab fields,
                // and c with its line feed is appended to textReport.
                List<byte> block = receiveBuffer.GetRange(receiveBuffer.IndexOf(26), receiveBuffer.IndexOf(10) - receiveBuffer.IndexOf(26) + 1);
                string[] fields = System.Text.Encoding.ASCII.GetString(block.ToArray()).Split('\t');
                if (fields.Length >= 3)
                {
                    textReport += fields[2];
                }
                // Everything from the start of the buffer through the 10, 13 pair is removed,
                // including any bytes before the 26 marker; in the example above all nine bytes
                // go.
                receiveBuffer.RemoveRange(0, IndexOf(receiveBuffer, new byte[] { 0x0A, 0x0D }) + 2);
                // The 0x11 byte is sent only after a block has been consumed.
                fiscalPrinter.Send(new byte[] { 0x11 }, 1.0f);
            }
        }

    }

    public class GetConstantsCommand : FiscalPrinterCommand
    {
        protected FiscalPrinter fiscalPrinter;
        public int paymentsCount;
        public int operatorsCount;

        public GetConstantsCommand(FiscalPrinter fiscalPrinter) : base(fiscalPrinter)
        {
            this.fiscalPrinter = fiscalPrinter;
            id = 128;
            parameters = "";
        }

        public override void OnDataReceived(List<byte> data)
        {
            string buffer = System.Text.Encoding.ASCII.GetString(data.ToArray());
            string[] blocks = buffer.Split(',');
            // Needs at least 21 comma fields; zero-based field 2 becomes paymentsCount and field
            // 20 becomes operatorsCount.
            if (blocks.Length >= 21)
            {
                paymentsCount = Math.GetInt(blocks[2], 0);
                operatorsCount = Math.GetInt(blocks[20], 0);
            }
            base.OnDataReceived(data);
        }
    }

    public class GetReportTextCommand : FiscalPrinterCommand
    {
        protected FiscalPrinter fiscalPrinter;

        public GetReportTextCommand(FiscalPrinter fiscalPrinter) : base(fiscalPrinter)
        {
            this.fiscalPrinter = fiscalPrinter;
            id = 153;
            parameters = "";
        }

        public override void OnDataReceived(List<byte> data)
        {
            // The reply only switches FiscalPrinter.receivingTextReport on before the base handler
            // runs; this command stores no text of its own.
            fiscalPrinter.receivingTextReport = true;
            base.OnDataReceived(data);
        }
    }

    public class InvoiceCommand : FiscalPrinterCommand
    {
        public InvoiceCommand(FiscalPrinter printer, Client client, string eik, string vatNo) : base(printer)
        {
            id = 57;
            
            // Region ro, or a null client, sends the EIK alone. For bg with a client, the fields
            // are tab-separated: EIK, VAT number, an empty field, then person, name and address.
            // Any other region with a client leaves parameters as the base set them.
            if(Cloud.region.Equals("ro") || client == null)
            {
                parameters = eik;
            } else
              if (Cloud.region.Equals("bg"))
            {
                parameters = eik + "\t" + vatNo + "\t\t" + client.person + "\t" + client.name + "\t" + client.address;
            }
        }
    }

    public class ItemSyncCommand : FiscalPrinterCommand
    {
        public Item item;
        public int itemIndex;
        public bool synced;
        public string name = "";

        public ItemSyncCommand(FiscalPrinter printer, Item item, int itemIndex) : base(printer)
        {
            id = 107;
            this.item = item;
            this.itemIndex = itemIndex;
            string vatSym = "";
            int cat = item.category.Index;
            // Matches the item's VAT group by id; if several records share that id, the name of
            // the last match becomes the symbol.
            var groups = DB.current.GetRecords<VatGroup>();
            for (int j = 0; j < groups.Count; j++)
            {
                if (groups[j].id.Equals(item.vatGroup.id))
                {
                    vatSym = groups[j].name;
                }
            }
            // The price is formatted invariantly to three decimals and the name is cut to 20
            // characters. VAT symbol A, index 7, price 2.5, name Tea and category 3 give
            // PA7,2.500,Tea, a carriage return, then ,3.
            parameters = FormattableString.Invariant($"P{vatSym}{itemIndex},{item.FinalPrice:0.000},{(item.name.Length > 20 ? item.name.Substring(0, 20) : item.name)}\r,{cat}");
        }

        public override void OnDataReceived(List<byte> data)
        {
            // synced is only ever set to true here; a reply without P leaves it at its previous
            // value.
            if (System.Text.Encoding.ASCII.GetString(data.ToArray()).StartsWith("P"))
            {
                synced = true;
            }
            base.OnDataReceived(data);
        }
    }

    public class KlenReportCommand : FiscalPrinterCommand
    {
        public enum ReceiptStatus
        {
            None,
            Fiscal,
            Canceled,
            Other
        }

        public ReceiptStatus status = ReceiptStatus.None;
        public string data = "";

        protected FiscalPrinter fiscalPrinter;

        public KlenReportCommand(FiscalPrinter printer, int docNo) : base(printer)
        {
            id = 195;
            receiveExtra = true;
            fiscalPrinter = printer;
            // The document number fills both bounds of the range, so the request covers docNo
            // alone.
            parameters = string.Format("R21,{0},{1},1", docNo, docNo);
        }

        public override void OnDataReceived(List<byte> d)
        {
            status = ReceiptStatus.Other;

            // data holds the text that OnExtraReceived collected. The canceled marker is checked
            // before the fiscal one, so text holding both counts as Canceled; text starting with E
            // gives None, and anything else gives Other.
            if (data.Contains("АНУЛИРАН БОН"))
            {
                status = ReceiptStatus.Canceled;
            }
            else
            if (data.Contains("ФИСКАЛЕН БОН"))
            {
                status = ReceiptStatus.Fiscal;
            }
            else
            if (data.StartsWith("E"))
            {
                status = ReceiptStatus.None;
            }
            else
            {
                status = ReceiptStatus.Other;
            }

            base.OnDataReceived(d);

            // Runs after the base handler, so every report reply is followed by this extra
            // command.
            new TestCommand(fiscalPrinter, 0x2C, "").Send();
        }

        public override void OnExtraReceived(List<byte> receiveBuffer)
        {
            // Takes the text up to the first line feed, dropping the feed itself, and decodes it
            // with the printer's own encoding; without a feed, the whole buffer is taken and
            // cleared.
            if (receiveBuffer.Contains(10))
            {
                data += fiscalPrinter.encoding.GetString(receiveBuffer.ToArray(), 0, receiveBuffer.IndexOf(10));
                receiveBuffer.RemoveRange(0, receiveBuffer.IndexOf(10) + 1);
            }
            else
            {
                data += fiscalPrinter.encoding.GetString(receiveBuffer.ToArray());
                receiveBuffer.Clear();
            }

            // 0x11 goes out after every chunk, whether or not a full line was found.
            fiscalPrinter.Send(new byte[] { 0x11 });
        }
    }

    public class LastDocNoCommand : FiscalPrinterCommand
    {
        public string docNo = "";

        public LastDocNoCommand(FiscalPrinter printer) : base(printer)
        {
            id = 113;
        }

        public override void OnDataReceived(List<byte> data)
        {
            docNo = System.Text.Encoding.ASCII.GetString(data.ToArray());
            base.OnDataReceived(data);
        }
    }

    public class OpenSaleCommand : ReceiptCommand
    {
        public OpenSaleCommand(FiscalPrinter printer, int operatorId, string password, string docNo = "", bool isInvoice = false,
            Sale.ReverseDetails reverseDetails = null) : base(printer)
        {
            id = 48;

            // Region ro sends operator, password and a fixed 1. Region bg sends operator, password
            // and docNo, then either a reverse section or, for an invoice, a tab and I; the
            // reverse section takes precedence over isInvoice.
            if(Cloud.region.Equals("ro"))
            {
                parameters = $"{operatorId},{password},1";
            } else
            if (Cloud.region.Equals("bg"))
            {
                parameters = $"{operatorId},{password},{docNo}";

                if(reverseDetails != null && reverseDetails.sale != null)
                {
                    var date = TimeHelper.GetDateTime(reverseDetails.sale.time).ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);
                    string invNo = "";
                    // The original document number is split on hyphens and its third part becomes
                    // invNo, so A-B-42 gives 42; without a hyphen, invNo stays empty.
                    if (reverseDetails.sale.docNo.Contains("-"))
                    {
                        string[] docNoParts = reverseDetails.sale.docNo.Split('-');
                        invNo = docNoParts[2];
                    }
                    // An original invoice number adds a tab, C, that number and a comma; otherwise
                    // a tab and R are added. Both are followed by the reason, invNo, the original
                    // time as dd-MM-yy HH:mm:ss, a tab and fM.
                    if (!string.IsNullOrEmpty(reverseDetails.sale.invNo))
                    {

                        parameters += "\tC" + reverseDetails.sale.invNo + ",";
                    } else
                    {
                        parameters += "\tR";
                    }
                    parameters += $"{reverseDetails.reason},{invNo},{date}\t{reverseDetails.sale.fM}";
                } else
                if(isInvoice)
                    {
                    parameters += "\tI";
                }
            }
        }
    }

    public class OperatorReportCommand : FiscalPrinterCommand
    {
        public OperatorReportCommand(FiscalPrinter printer, bool clear = false) : base(printer)
        {
            // Clearing uses id 104 and sends the current operator's pid and pass; the plain report
            // uses id 105, and no parameters are set here.
            if (clear)
            {
                id = 104;
                parameters = $"{Cloud.op.pid},{Cloud.op.pass}";
            } else
            {
                id = 105;
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            // Error code 66 shows the Wrong Password message before the base handler runs.
            if (errorCode == 66)
            {
                Veil.ShowMessage("Wrong Password");
            }
            base.OnDataReceived(data);
        }

    }

    public class PaymentTypeCommand : FiscalPrinterCommand
    {
        public bool isTest;
        public bool synced;

        public PaymentTypeCommand(FiscalPrinter printer) : base(printer)
        {
            isTest = true;
            id = 151;
            parameters = "R1";
        }

        public PaymentTypeCommand(FiscalPrinter printer, int number, string name, int tagNo = 0) : base(printer)
        {
            id = 151;
            // Payment 0 carries nothing between the tab and the tag. Other payments carry 1
            // formatted as 1.000, so number 2, name Card and tag 7 give P2,Card, a tab, then
            // 1.000,7.
            if (number == 0)
            {
                parameters = $"P{number},{name}\t,{tagNo}";
            } else
            {
                parameters = FormattableString.Invariant($"P{number},{name}\t{1:0.000},{tagNo}");
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            // The reply is decoded with code page 1251; ASCII would turn the Cyrillic in the
            // expected test reply into question marks, and the comparison could never match.
            string buffer = System.Text.Encoding.GetEncoding(1251).GetString(data.ToArray());
            if (isTest)
            {
                // In test mode, synced depends only on the reply prefix, and error codes are not
                // examined.
                synced = buffer.StartsWith("1,С КАРТА\t1.000\t7");
                base.OnDataReceived(data);
                return;
            }
            if(errorCode == 91)
            {
                Veil.ShowMessage("ZReportNeeded");
            } else
            if(errorCode == 92)
            {
                Veil.ShowMessage("ZReportNeeded");
            }
            // Codes 91 and 92 show the same message; synced is true only when the error code is 0.
            synced = errorCode == 0;
            base.OnDataReceived(data);
        }
    }

    public class PrinterInfoCommand : FiscalPrinterCommand
    {
        public string response = "";
        public string cpu = "";

        public PrinterInfoCommand(FiscalPrinter printer) : base(printer)
        {
            id = 160;
            parameters = "S";
        }

        public override void OnDataReceived(List<byte> data)
        {
            if (data != null)
            {
                response = System.Text.Encoding.ASCII.GetString(data.ToArray());
                string[] fields = response.Split(',');
                // cpu is the last comma field and is set only when the reply has at least two
                // fields.
                if (fields.Length > 1)
                {
                    cpu = fields[fields.Length - 1];
                }
            }

            base.OnDataReceived(data);
        }
    }

}
