/*
 * Reads and writes JsonUtility data as files under the app's persistent data folder. Names not
 * already under that folder go into the signed-in account's subfolder, except settings.json, which
 * stays at the root. Text is encrypted by default, with a key built from the account when none is
 * given.
 */
using System;
using System.IO;
using UnityEngine;

namespace Ivy
{
	public class JSON
	{
		/// <summary>
		/// Returns the type's default when the file is missing or its text comes back empty.
		/// </summary>
		public static T Load<T>(string filename, bool decrypt = true, string key = null)
		{
			var json = LoadJson(filename, decrypt, key);
			if (!string.IsNullOrEmpty(json))
				return JsonUtility.FromJson<T>(json);

			return default(T);
		}

		public static string LoadJson(string filename, bool decrypt = true, string key = null)
		{
			string path = null;

			// A name that already starts with the persistent data path is used as given.
			if (!filename.StartsWith(Application.persistentDataPath))
			{
				if (!string.IsNullOrEmpty(Cloud.account) && !filename.EndsWith("settings.json"))
					path = Application.persistentDataPath + "/" + Cloud.account + "/" + filename;
				else
					path = Application.persistentDataPath + "/" + filename;
			}
			else
				path = filename;

			if (File.Exists(path))
			{
				var data = File.ReadAllText(path);
				if (decrypt)
				{
					// Without an explicit key or an account, and for settings.json, the key is passed to Decrypt as null.
					if (string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(Cloud.account) && !filename.EndsWith("settings.json"))
						key = GetKey();

					data = Security.Decrypt(data, key);
				}

				return data;
			}

			return null;
		}

		public static void Save(string filename, object data, bool encrypt = true, string key = null)
		{
			string path = null;

			if (!filename.StartsWith(Application.persistentDataPath))
			{
				if (!string.IsNullOrEmpty(Cloud.account) && !filename.EndsWith("settings.json"))
					path = Application.persistentDataPath + "/" + Cloud.account + "/" + filename;
				else
					path = Application.persistentDataPath + "/" + filename;
			}
			else
				path = filename;

			// The target folder is created first, so an account's first save works.
			var dir = System.IO.Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			var text = JsonUtility.ToJson(data);

			if (encrypt)
			{
				// Uses the same key rule as LoadJson, so a file can only be read back with the
				// account that saved it; settings.json is readable before login.
				if (string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(Cloud.account) && !filename.EndsWith("settings.json"))
					key = GetKey();

				text = Security.Encrypt(text, key);
			}

			File.WriteAllText(path, text);
		}

		public static string GetKey()
		{
			return "<KEY_PREFIX>" + Cloud.account + "<KEY_SUFFIX>";
		}

		/// <summary>
		/// Builds a key from the Base64 form of a given account instead of the current one. Load
		/// and Save here use only the parameterless form.
		/// </summary>
		public static string GetKey(string account)
		{
			return "<KEY_PREFIX>" + Security.Base64EncodeString(account) + "<KEY_SUFFIX>";
		}
	}
}
