/*
 * Assembles a file from chunks passed through a shared 1048576-byte buffer and a one-byte command
 * flag, then hands the bytes to a callback, decoded into a Texture2D for images. GetImage or
 * GetFile resets the transfer state and passes buffer and cmd to the static GetFile. The On*
 * methods then receive the name, size, chunk count and chunks. Only one transfer is tracked, since
 * each request replaces the callbacks and data.
 */
namespace Ivy
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using UnityEngine;

	[Singleton]
	public class WebGL : MonoBehaviour
	{
		public FileInfo fileInfo = new FileInfo();
		public byte[] buffer = new byte[1048576];
		/// <summary>
		/// cmd[0] is 0 after a request and becomes 1 once the chunk count is known or more chunks
		/// are expected.
		/// </summary>
		public byte[] cmd = new byte[1];
		public List<byte> data = new List<byte>();

		public Action<Texture2D> imageGetCallback;
		public Action<List<byte>> fileGetCallback;

		public static void GetFile(string objectName, byte[] buffer, byte[] cmd)
		{
		}

		public static string CopyPasteDialog(string title, string defaultValue)
		{
			return defaultValue;
		}

		public static void SaveFiles()
		{
		}

		public static void LoadFiles()
		{
		}

		public static void SendToBrowser(string data, string filename)
		{
		}

		public static void SendToBrowser(byte[] data, string filename)
		{
		}

		public static void SetCookie(string name, string value, int days)
		{
		}

		public static string GetCookie(string name)
		{
			return "";
		}

		public void GetImage(Action<Texture2D> imageGetCallback)
		{
			this.imageGetCallback = imageGetCallback;

			fileInfo = new FileInfo();
			fileInfo.isImage = true;
			data = new List<byte>();

			cmd[0] = 0;
			GetFile(gameObject.name, buffer, cmd);
		}

		public void GetFile(Action<List<byte>> fileGetCallback)
		{
			this.fileGetCallback = fileGetCallback;

			fileInfo = new FileInfo();
			fileInfo.isImage = false;
			data = new List<byte>();

			cmd[0] = 0;
			GetFile(gameObject.name, buffer, cmd);
		}

		public void OnDialogOpen()
		{
			Veil.Hide();
		}

		public void OnFileTransfer(string json)
		{
			// Empty or unparseable JSON, or a zero size, returns without changing data or cmd.
			if(string.IsNullOrEmpty(json)) return;

			TransferInfo transferInfo = null;

			try
			{
				transferInfo = JsonUtility.FromJson<TransferInfo>(json);
			}
			catch
			{
				return;
			}

			if(transferInfo.size == 0) return;

			// Copies min(size, buffer.Length) bytes. A size of 300000 copies 300000 bytes, and
			// 2000000 copies only 1048576.
			byte[] chunkData;
			if(transferInfo.size < buffer.Length) chunkData = new byte[transferInfo.size];
			else chunkData = new byte[buffer.Length];

			Array.Copy(buffer, chunkData, chunkData.Length);
			data.AddRange(chunkData);
			Resources.UnloadUnusedAssets();

			// Below max, the flag asks for the next chunk, and reaching max fires the callback.
			if(transferInfo.chunk < fileInfo.chunk.max)
			{
				cmd[0] = 1;
			}
			else
			{
				if(fileInfo.isImage)
				{
					// LoadImage resizes the 2x2 placeholder to the decoded image, and on failure
					// the callback gets null.
					Texture2D tex = new Texture2D(2, 2);
					if(tex.LoadImage(data.ToArray()) && tex != null)
					{
						if(imageGetCallback != null) imageGetCallback(tex);
					}
					else
					{
						if(imageGetCallback != null) imageGetCallback(null);
					}
				}
				else
				{
					// The callback gets the live data list, which the next request replaces.
					if(fileGetCallback != null) fileGetCallback(data);
				}
			}
		}

		public void OnFileNameReceived(string filename)
		{
			fileInfo.name = fileInfo.originalName = filename;
			fileInfo.extension = GetExtension(filename);
		}

		string GetExtension(string path)
		{
			// "Photo.JPG" becomes "jpg", and a name without an extension gives an empty string.
			return Path.GetExtension(path.ToLower()).Replace(".", "");
		}

		public void OnFileSizeReceived(long size)
		{
			fileInfo.size = size;
		}

		public void OnFileSizeReceived(int size)
		{
			fileInfo.size = size;
		}

		public void OnFileSizeReceived(string sizeString)
		{
			long size = 0;
			// TryParse leaves size at 0 when the text is not a whole number.
			long.TryParse(sizeString, out size);
			fileInfo.size = size;
		}

		public void OnMaxChunkReceived(int maxChunk)
		{
			fileInfo.chunk.max = maxChunk;
			cmd[0] = 1;
		}

		public void OnLogReceived(string text)
		{
			Debug.Log(text);
		}

		[Serializable]
		public class FileInfo
		{
			public string name = "";
			public string originalName = "";
			public string extension = "";
			public long size = 0;
			public bool isImage = false;
			public ChunkInfo chunk = new ChunkInfo();
		}

		[Serializable]
		public class ChunkInfo
		{
			public int current = 0;
			public int max = 0;
		}

		[Serializable]
		public class TransferInfo
		{
			public int size = 0;
			public int chunk = 0;
		}

		[Serializable]
		public class UploadInfo
		{
			public FileInfo fileInfo = new FileInfo();
			public int width = 0;
			public int height = 0;
			public byte resizeType = 0;
		}
	}
}
