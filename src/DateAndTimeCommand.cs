/*
 * Builds the printer command that reads or sets the clock. The no-argument constructor sends empty
 * parameters, and its reply is parsed into date. The DateTime constructor formats the value to
 * send. OnDataReceived also records certain error codes in zReportNeeded before handing the reply
 * to the base class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ivy
{
    public class DateAndTimeCommand : FiscalPrinterCommand
    {
        public DateTime date;
        public bool zReportNeeded;
        public string response = "";

        public DateAndTimeCommand(FiscalPrinter printer) : base(printer)
        {
            id = 62;
            parameters = "";
        }

        public DateAndTimeCommand(FiscalPrinter printer, DateTime dateTime) : base(printer)
        {
            id = 61;
            // Region ro puts 0000 and a comma before the timestamp; other regions send the bare
            // dd-MM-yy HH:mm:ss text.
            if (Cloud.region.Equals("ro"))
            {
                parameters = "0000," + dateTime.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else
            {
                parameters = dateTime.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        public override void OnDataReceived(List<byte> data)
        {
            // Error codes 82 and 91 raise the flag; this class never clears it.
            if (errorCode == 82 || errorCode == 91)
            {
                zReportNeeded = true;
            }
            if (data != null)
            {
                response = Encoding.ASCII.GetString(data.ToArray());
                // Dots become hyphens, so a reply written with dots as separators still matches
                // the dd-MM-yy pattern.
                response = response.Replace('.', '-');
                if (!DateTime.TryParseExact(response, "dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    // An unparsable reply leaves date at DateTime.MinValue, which callers can test
                    // for.
                    date = new DateTime();
                }
            }

            base.OnDataReceived(data);
        }
    }
}
