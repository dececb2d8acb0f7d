/*
 * Builds eight-character ids. Seven characters come from the Base64 form of the ticks elapsed
 * since a fixed epoch, with '/' and '+' replaced by random letters or digits. The result is
 * retried until it differs from the previous id, then one random symbol is appended.
 */
using System;
using UnityEngine;

namespace Ivy
{
	public class GUID
	{
		public static string lastGuid = "";
		protected static string symbols = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

		public static string Get()
		{
			var guid = "";

			do
			{
				// Base64 of the eight tick bytes gives 12 characters, and only the first seven are
				// kept. On little-endian hardware these come from the low-order, fastest-changing
				// bytes.
				guid = Convert.ToBase64String(BitConverter.GetBytes(DateTime.Now.Ticks - new DateTime(2010, 1, 1).Ticks)).Substring(0, 7);
				guid = guid.Replace('/', GetSymbol()).Replace('+', GetSymbol());
			} while (lastGuid.Equals(guid));

			lastGuid = guid;

			guid += GetSymbol().ToString();

			return guid;
		}

		public static char GetSymbol()
		{
			return symbols[UnityEngine.Random.Range(0, symbols.Length)];
		}
	}
}
