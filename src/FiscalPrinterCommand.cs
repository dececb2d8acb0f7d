/*
 * Base for one printer command. It holds the command id, index and parameter text, and sends
 * itself through the printer with a second argument of true. Once the reply has been parsed into
 * errorCode and errorFlags, OnDataReceived sets success and calls Finished.
 */
using System.Collections.Generic;
using static Ivy.FiscalPrinter;

namespace Ivy
{
	public class FiscalPrinterCommand
	{
		public delegate void OnFinished (FiscalPrinterCommand command);

		public byte id;
		public byte index;
		public string parameters = "";

		protected FiscalPrinter printer;

		public bool success;
		public byte errorCode;
		public List<ErrorFlags> errorFlags = new List<ErrorFlags> ();
		public bool isReceiptOpen;
		public string response = "";

		public bool receiveExtra = false;

		public OnFinished Finished;

		public FiscalPrinterCommand (FiscalPrinter printer)
		{
			this.printer = printer;
		}

		public virtual void Send ()
		{
			printer.Send (this, true);
		}

		public virtual void OnDataReceived (List<byte> data)
		{
			// A nonzero error code, or any of the five listed flags, marks failure; any other
			// flags still count as success. Finished is called whatever the outcome.
			if (errorCode != 0) {
				success = false;
			} else if (errorFlags.Contains(ErrorFlags.ForbiddenCommand) || errorFlags.Contains(ErrorFlags.WrongPassword) ||
					errorFlags.Contains(ErrorFlags.InvalidCommand) || errorFlags.Contains(ErrorFlags.SyntaxError) || errorFlags.Contains(ErrorFlags.PrinterError)) {
					success = false;
			} else {
				success = true;
			}

			if (Finished != null) Finished (this);
		}

		public virtual void OnExtraReceived (List<byte> data)
		{
		}

		/// <summary>
		/// Returns the first index where the whole pattern matches, or -1 when it is absent or
		/// longer than the buffer. For example, buffer 7E 01 00 7C with pattern 00 7C gives 2.
		/// </summary>
		public static int IndexOf (List<byte> buffer, byte[] patternToFind)
		{
			if (patternToFind.Length > buffer.Count)
				return -1;

			for (int i = 0; i <= buffer.Count - patternToFind.Length; i++) {
				bool found = true;

				for (int j = 0; j < patternToFind.Length; j++) {
					if (buffer[i + j] != patternToFind[j]) {
						found = false;
						break;
					}
				}

				if (found)
					return i;
			}

			return -1;
		}
	}
}
