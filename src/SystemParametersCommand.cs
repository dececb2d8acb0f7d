/*
 * Reads the printer's system parameters with command id 0xA6. While receiveExtra is on,
 * FiscalPrinter passes the raw buffer to OnExtraReceived, which appends each line's third tab
 * field to textReport. When the final framed reply arrives, OnDataReceived scans textReport for
 * the first two lines holding N#, records their numbers and clears areSet if either ends in a
 * value of zero or less.
 */
using System;
using System.Collections.Generic;

namespace Ivy {
    public class SystemParametersCommand : FiscalPrinterCommand {
        protected FiscalPrinter fiscalPrinter;
        public string textReport = "";
        public int[] lineNumbers = new int[2];
        public bool areSet = true;

        public SystemParametersCommand(FiscalPrinter printer) : base(printer) {
            // Makes FiscalPrinter route raw bytes here until a framed reply carrying id 0xA6
            // arrives.
            receiveExtra = true;
            fiscalPrinter = printer;
            id = 0xA6;
        }

        public override void OnDataReceived(List<byte> data) {
            string[] lines = textReport.Split('\r');
            int i = 0;
            foreach(string lineItem in lines) {
                string line = lineItem.Trim();
                // Only the first two N# lines count, which keeps the index inside the two-slot
                // lineNumbers array.
                if(line.Contains("N#") && i < 2) {
                    string[] items = line.Split(' ');
                    if(Math.GetDouble(items[items.Length - 1]) <= 0) {
                        areSet = false;
                    }
                    // Takes the two characters after the first one. Example: a trimmed line
                    // beginning #07 gives 7.
                    lineNumbers[i] = Math.GetInt(line.Substring(1, 2));
                    i++;
                }
            }

            base.OnDataReceived(data);
        }

        public override void OnExtraReceived(List<byte> receiveBuffer) {
            // накапливаем ответ так длинна данных для запроса бывшего более 50 байт
            if(receiveBuffer.IndexOf(0x1A) >= 0 && receiveBuffer.IndexOf(0x0A) > receiveBuffer.IndexOf(0x1A)) {
                // Takes the span from 0x1A through 0x0A and splits it on tabs; a line with fewer
                // than three fields adds nothing.
                List<byte> line = receiveBuffer.GetRange(receiveBuffer.IndexOf(0x1A), receiveBuffer.IndexOf(0x0A) - receiveBuffer.IndexOf(0x1A) + 1);
                string[] elements = fiscalPrinter.encoding.GetString(line.ToArray()).Split('\t');
                if(elements.Length >= 3) {
                    textReport += elements[2];
                }
                // The buffer is emptied after each line so the next chunk starts fresh, and the
                // byte 0x11 goes out 0.01 s later.
                receiveBuffer.Clear();
                fiscalPrinter.Send(new byte[]{0x11}, 0.01f);
            }
        }
    }
}
