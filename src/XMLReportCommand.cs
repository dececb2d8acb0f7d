/*
 * Runs command 0x5E to fetch signed XML reports for a date range. The printer then sends a series
 * of framed replies, which reach OnExtraReceived, and each frame is answered with a reply frame.
 * Data frames append their payload to reportData. Header frames save any pending data and name the
 * next file, and end frames save it. Frame type 0x08 clears receiveExtra, which ends the exchange.
 * Each saved path is added to filePaths, and FixData undoes a two-byte 0x7D escape before the
 * bytes are written.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ivy
{
    public class XMLReportCommand : FiscalPrinterCommand
    {
        protected FiscalPrinter fiscalPrinter;

        public List<string> filePaths = new List<string> ();
        protected bool receivingZ = true;
        protected List<byte> reportData = new List<byte> ();
        protected string filename = "";

        public XMLReportCommand (FiscalPrinter printer, System.DateTime startDate, System.DateTime endDate) : base (printer)
        {
            fiscalPrinter = printer;

            id = 0x5E;
            receiveExtra = true;
            // Both dates are written as two-digit day, month and year, separated by commas, with
            // the SignRep suffix.
            parameters = string.Format ("{0:ddMMyy},{1:ddMMyy},SignRep", startDate, endDate);
        }

        public override void OnDataReceived (List<byte> data)
        {
            base.OnDataReceived (data);
        }

        public override void OnExtraReceived (List<byte> receiveBuffer)
        {
            // Nothing happens until the buffer holds a 0x7E start and a 00 7C terminator; partial
            // frames stay in the buffer for the next call.
            if (receiveBuffer.IndexOf (0x7E) < 0 || IndexOf (receiveBuffer, new byte[] { 0x00, 0x7C }) == -1) return;

            List<byte> sendBuffer = new List<byte> ();

            // The reply is built as: 0x7E, the frame type plus 0x10, four zero bytes, a four-byte
            // block that depends on the type, then 00 7C. For example, a type 0x04 frame gets
            // reply type 0x14.
            int frameStart = receiveBuffer.IndexOf (0x7E);
            byte frameType = receiveBuffer[frameStart + 1];
            sendBuffer.Add (0x7E);
            sendBuffer.Add ((byte)(0x10 + receiveBuffer[frameStart + 1]));
            sendBuffer.AddRange (new byte[] { 0x00, 0x00, 0x00, 0x00 });

            if (frameType == 0x01) {
                sendBuffer.AddRange (new byte[] { 0x00, 0x00, 0x19, 0x03 });

                // The payload runs from 10 bytes after 0x7E up to the first 00 7C. For example,
                // with 0x7E at 0 and the terminator at 50, bytes 10 to 49 are appended, which is
                // 40 bytes.
                int start = receiveBuffer.IndexOf (0x7E) + 10;
                int length = IndexOf (receiveBuffer, new byte[] { 0x00, 0x7C }) - start;
                reportData.AddRange (receiveBuffer.GetRange (start, length));
            } else if (frameType == 0x04) { //memorised
                if (!string.IsNullOrEmpty (filename) && reportData.Count > 0) {
                    SaveFile ();
                }
                sendBuffer.AddRange (new byte[] { 0xD8, 0x93, 0x89, 0x03 });

                List<byte> numberBytes = receiveBuffer.GetRange (frameStart + 2, 4);
                // The report number is read little-endian from the four bytes after the type. For
                // example, 05 00 00 00 gives 5, and the file name ends _XML_0005.p7b.
                int reportNumber = numberBytes[0] + (numberBytes[1] << 8) + (numberBytes[2] << 16) + (numberBytes[3] << 24);

                filename = string.Format ("FM_{0:yyyyMMdd_HHmmss}_XML_{1:0000}.p7b", System.DateTime.Now, reportNumber);
                receivingZ = true;
            } else if (frameType == 0x05) {
                sendBuffer.AddRange (new byte[] { 0x4C, 0xA7, 0xD3, 0x00 });
                // Types 0x05 and 0x07 save without checking for a name or data, unlike the header
                // types.
                SaveFile ();
            } else if (frameType == 0x06) {
                if (!string.IsNullOrEmpty (filename) && reportData.Count > 0) {
                    SaveFile ();
                }
                sendBuffer.AddRange (new byte[] { 0x72, 0x25, 0xB3, 0x66 });

                List<byte> numberBytes = receiveBuffer.GetRange (frameStart + 2, 8);
                int zNumber = numberBytes[0] + (numberBytes[1] << 8) + (numberBytes[2] << 16) + (numberBytes[3] << 24);
                // Two little-endian ints follow the type: the Z number first, then the report
                // number. Both go into the file name.
                int reportNumber = numberBytes[4] + (numberBytes[5] << 8) + (numberBytes[6] << 16) + (numberBytes[7] << 24);

                filename = string.Format ("FM_{0:yyyyMMdd_HHmmss}_XML_{1:0000}_{2:0000}.p7b", System.DateTime.Now, zNumber, reportNumber);
                receivingZ = false;
            } else if (frameType == 0x07) {
                sendBuffer.AddRange (new byte[] { 0x7D, 0x5C, 0xA7, 0xD3, 0x00 });
                SaveFile ();
            } else if (frameType == 0x08) {
                if (!string.IsNullOrEmpty (filename) && reportData.Count > 0) {
                    SaveFile ();
                }
                sendBuffer.AddRange (new byte[] { 0x2A, 0x12, 0x5B, 0x0F });

                receiveExtra = false;
            }

            sendBuffer.AddRange (new byte[] { 0x00, 0x7C });

            fiscalPrinter.DebugPacket (receiveBuffer, false, "xml_log.txt");
            fiscalPrinter.DebugPacket (sendBuffer, true, "xml_log.txt");

            // The answered frame, up to and including its 00 7C, is removed, so any following
            // frame stays in the buffer. A header frame of type 0x04 is sent with 2 as the second
            // argument; every other type gets 0.2.
            receiveBuffer.RemoveRange (0, IndexOf (receiveBuffer, new byte[] { 0x00, 0x7C }) + 2);
            fiscalPrinter.Send (sendBuffer.ToArray (), frameType == 0x04 ? 2f : 0.2f);
        }

        protected void SaveFile ()
        {
            // Files go under the persistent data path in a folder named after the cloud account.
            // The name and buffer are reset afterwards, so the next header starts a new file.
            string filePath = Application.persistentDataPath + "/"  + Cloud.account + "/" + filename;
            Veil.ShowMessage (Dictionary.Translate ("Generating XML reports...") + "\n" + filename, 0);
            filePaths.Add (filePath);

            FixData ();
            File.WriteAllBytes (filePath, reportData.ToArray ());

            filename = "";
            reportData.Clear ();
        }

        protected void FixData()
        {
            // Scans backwards from the second-to-last byte, so RemoveAt never shifts bytes that
            // are still to be checked. A pair 7D x with |0x50 - x| at most 0x0F becomes one byte,
            // 0x70 plus that difference. For example, 7D 5D becomes 7D and 7D 5C becomes 7C.
            for(int i = reportData.Count - 2; i >= 0; i--)
            {
                if(reportData[i] == 0x7D)
                {
                    byte b = (byte) Mathf.Abs (0x50 - reportData[i + 1]);
                    if(b <= 0x0F)
                    {
                        reportData[i] = (byte)(0x70 + b);
                        reportData.RemoveAt (i + 1);
                    }
                }
            }
        }
    }
}
