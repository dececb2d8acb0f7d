/*
 * Overrides the base fiscal printer's checksum: it adds up the data bytes and returns four
 * characters, each 0x30 plus one hex digit of the sum.
 */
using System.Collections.Generic;
using System.Text;

namespace Ivy
{
    public class FiscalPrinterDaisy : FiscalPrinter
    {
        public FiscalPrinterDaisy(BluetoothManager bluetoothManager, BluetoothDevice device) : base(bluetoothManager, device)
        {
        }

        /// <summary>
        /// Calculates the checksum
        /// </summary>
        /// <param name="data">HEX codes</param>
        protected override List<byte> GetChecksum(List<byte> data)
        {
            List<byte> checkSum = new List<byte>(4);

            ushort sum = 0;

            foreach(byte b in data)
            {
                // Wraps modulo 65536, so only the low 16 bits survive.
                sum += b;
            }

            foreach(byte b in Encoding.ASCII.GetBytes(sum.ToString("X4")))
            {
                // Moves 'A'-'F' down to 0x3A-0x3F, so sum 0x12AB yields bytes 0x31, 0x32, 0x3A,
                // 0x3B.
                if (b >= 0x41)
                    checkSum.Add((byte)(b - 7));
                else
                    checkSum.Add(b);
            }

            return checkSum;
        }
    }
}
