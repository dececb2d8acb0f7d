/*
 * Defines a batch of fiscal printer commands. Each constructor sets the numeric id and builds the
 * parameters text, often choosing its layout by Cloud.region. Each OnDataReceived override reads
 * the ASCII reply into public fields, such as counters or a synced flag, and then calls the base
 * handler. Commands derived from ReceiptCommand also get the receipt counters parsed by that base.
 */
using System;
using System.Collections.Generic;

namespace Ivy
{
    public class CancelSaleCommand : ReceiptCommand
    {
        public CancelSaleCommand(FiscalPrinter printer) : base(printer)
        {
            id = 130;
        }
    }

    public class ClientCommand : FiscalPrinterCommand
    {
        public bool synced;
        public string eik = "";
        public string name = "";

        /// <summary>
        /// Parameters are P followed by the EIK exactly as given.
        /// </summary>
        public ClientCommand(FiscalPrinter printer, string eik) : base(printer)
        {
            id = 152;
            this.eik = eik;
            parameters = "P" + eik;
        }

        public override void OnDataReceived(List<byte> data)
        {
            // synced is true only when the reply text begins with P.
            if (System.Text.Encoding.ASCII.GetString(data.ToArray()).StartsWith("P"))
            {
                synced = true;
            }
            else
            {
                synced = false;
            }
            base.OnDataReceived(data);
        }
    }

    public class CloseSaleCommand : FiscalPrinterCommand
    {
        public CloseSaleCommand(FiscalPrinter printer) : base(printer)
        {
            id = 56;
        }
    }

    public class DayInfoCommand : FiscalPrinterCommand
    {
        protected FiscalPrinter fiscalPrinter;

        public int lastZ = 0;
        public int nextDoc = 0;
        public int nextInv = 0;

        public DayInfoCommand(FiscalPrinter printer) : base(printer)
        {
            fiscalPrinter = printer;
            id = 110;
            parameters = "A";
        }

        public override void OnDataReceived(List<byte> data)
        {
            var buffer = System.Text.Encoding.ASCII.GetString(data.ToArray());
            var blocks = buffer.Split(',');

            // The last three comma fields are read, so a reply a,b,12,345,6 yields lastZ 12,
            // nextDoc 345 and nextInv 6; a reply with fewer than five fields leaves the previous
            // values.
            if (blocks.Length >= 5)
            {
                lastZ = Math.GetInt(blocks[blocks.Length - 3], 0);
                nextDoc = Math.GetInt(blocks[blocks.Length - 2], 0);
                nextInv = Math.GetInt(blocks[blocks.Length - 1], 0);
            }

            base.OnDataReceived(data);
        }
    }

    public class DepartmentCommand : FiscalPrinterCommand
    {
        public bool isTest;
        public int departmentId;
        public bool synced;
        public string name = "";

        public DepartmentCommand(FiscalPrinter printer) : base(printer)
        {
            isTest = true;
            id = 131;
            parameters = "R01";
        }

        /// <summary>
        /// For department 2, name Food and VAT symbol B, the parameters are P2,Food, a carriage
        /// return, then B,0,9; region ro appends the measure id, giving B,0,9,1 for measure 1.
        /// </summary>
        public DepartmentCommand(FiscalPrinter printer, int departmentId, string name, string vatGroupSymbol, int measureId = 0) : base(printer)
        {
            id = 131;
            this.departmentId = departmentId;
            this.name = name;
            parameters = $"P{departmentId},{name}\r{vatGroupSymbol},0,9";

            if (Cloud.region.Equals("ro"))
            {
                parameters += $",{measureId}";
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            if (System.Text.Encoding.ASCII.GetString(data.ToArray()).StartsWith("P"))
            {
                synced = true;
            }
            else
            {
                synced = false;
            }
            base.OnDataReceived(data);
        }
    }

    public class DepartmentReportCommand : FiscalPrinterCommand
    {
        public DepartmentReportCommand(FiscalPrinter printer, bool clear = false) : base(printer)
        {
            id = 165;
            // When clear is set, region ro sends 1 and other regions Z; otherwise ro sends 0 and
            // other regions X.
            if (clear)
            {
                if (Cloud.region.Equals("ro"))
                {
                    parameters = "1";
                }
                else
                {
                    parameters = "Z";
                }
            }
            else
            {
                if (Cloud.region.Equals("ro"))
                {
                    parameters = "0";
                }
                else
                {
                    parameters = "X";
                }
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            base.OnDataReceived(data);
        }
    }

    public class DiagnosticInfoCommand : FiscalPrinterCommand
    {
        public byte country = 0;
        public string firmwareRev = "";
        public string firmwareDate = "";
        public string firmwareTime = "";
        public string epromChecksum = "";
        public string sw = "";
        public string serialNo = "";
        public string fiscalMem = "";

        public DiagnosticInfoCommand(FiscalPrinter printer, bool epromCheckSum = false) : base(printer)
        {
            id = 90;
            parameters = epromCheckSum ? "1" : "0";
        }

        public override void OnDataReceived(List<byte> data)
        {
            if (data != null)
            {
                var buffer = System.Text.Encoding.ASCII.GetString(data.ToArray());
                var blocks = buffer.Split(',');
                // The first comma field holds revision, date and time separated by spaces; fewer
                // than three parts leave all the firmware fields empty.
                var fw = blocks[0].Split(' ');
                if (fw.Length >= 3)
                {
                    firmwareRev = fw[0];
                    firmwareDate = fw[1];
                    firmwareTime = fw[2];
                }
                if (blocks.Length >= 5)
                {
                    epromChecksum = blocks[1];
                    sw = blocks[2];
                    country = (byte)Math.GetInt(blocks[3], 0);
                    serialNo = blocks[4];
                    // fiscalMem is filled only for region bg.
                    fiscalMem = Cloud.region.Equals("bg") ? blocks[5] : "";
                }
            }
            base.OnDataReceived(data);
        }
    }

    public class EikInfoCommand : FiscalPrinterCommand
    {
        public string eik = "";

        public EikInfoCommand(FiscalPrinter printer) : base(printer)
        {
            id = 99;
            parameters = "";
        }

        public override void OnDataReceived(List<byte> data)
        {
            if (data != null)
            {
                eik = System.Text.Encoding.ASCII.GetString(data.ToArray());
            }
            base.OnDataReceived(data);
        }
    }

    public class FMReportCommand : FiscalPrinterCommand
    {
        protected FiscalPrinter fiscalPrinter;

        public FMReportCommand(FiscalPrinter printer, DateTime startDate, DateTime endDate, bool isShort) : base(printer)
        {
            fiscalPrinter = printer;
            // isShort picks between two ids here, and between two other ids in the number-range
            // form.
            id = isShort ? (byte)0x4F : (byte)0x5E;
            // Both dates are written as ddMMyy and separated by a comma.
            parameters = string.Format("{0:ddMMyy},{1:ddMMyy}", startDate, endDate);

        }

        public FMReportCommand(FiscalPrinter printer, int startNumber, int endNumber, bool isShort) : base(printer)
        {
            fiscalPrinter = printer;
            id = isShort ? (byte)0x5F : (byte)0x49;
            // The numbers are sent plainly, so 5 and 9 give 5,9.
            parameters = string.Format("{0},{1}", startNumber, endNumber);
        }

        public override void OnDataReceived(List<byte> data)
        {
            base.OnDataReceived(data);
        }
    }
}
