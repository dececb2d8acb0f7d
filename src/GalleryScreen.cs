using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ivy
{
	/// <summary>
	/// Gallery screen
	/// </summary>
	[Singleton]
	public class GalleryScreen : Screen
	{
		/// <summary>
		/// Settings - singleton
		/// </summary>
		[Singleton]
		public Settings settings;

		/// <summary>
		/// List
		/// </summary>
		public List list;

		/// <summary>
		/// Actual gallery path
		/// </summary>
		private string galleryPath = "";

		/// <summary>
		/// Paths of found image files
		/// </summary>
		private List<FileInfo> filePaths = new List<FileInfo>();

		/// <summary>
		/// Start time
		/// </summary>
		private float startTime;

		/// <summary>
		/// Callback
		/// </summary>
		private Action<Texture> callback;

		/// <summary>
		/// Awake
		/// </summary>
		void Awake()
		{
			// The gallery path is fixed once at Awake. GetImages reads it every time the screen is
			// enabled.
			InitPaths();
		}

		/// <summary>
		/// Enable
		/// </summary>
		void OnEnable()
		{
			// The listener is added on each enable and all listeners are removed on disable, so
			// one is never added twice.
			list.OnRowAdded.AddListener(OnRowAdded);
			GetImages();
		}

		/// <summary>
		/// Disable
		/// </summary>
		void OnDisable()
		{
			list.OnRowAdded.RemoveAllListeners();
		}

		/// <summary>
		/// On row seted
		/// </summary>
		/// <param name="index">Index</param>
		/// <param name="go">Game object</param>
		private void OnRowAdded(int index, GameObject go)
		{
			// Row N is due 0.1 s per index after the scan: row 5 starts at startTime + 0.5 s. Rows
			// created later than that get a delay of 0.
			float delay = startTime + 0.1f * index - Time.time;
			if (delay < 0)
			{
				delay = 0;
			}

			// The coroutine runs on the settings object, so it keeps running while this screen is
			// inactive.
			settings.StartCoroutine(go.GetComponent<GalleryItemRow>().Init(filePaths[index].FullName, delay, callback));
		}

		/// <summary>
		/// Init paths - browse only c drive
		/// </summary>
		protected void InitPaths()
		{
			// browse only c drive
			galleryPath = "C:/";
		}

		/// <summary>
		/// Show
		/// </summary>
		/// <param name="callback">Callback</param>
		public void Show(Action<Texture> callback)
		{
			this.callback = callback;
			// Rows made before this call still hold the old callback, so it is replaced on every
			// visible row.
			Show();

			var rows = GetComponentsInChildren<GalleryItemRow>(false);
			foreach (GalleryItemRow row in rows)
			{
				row.onClick = callback;
			}
		}

		/// <summary>
		/// Get images
		/// </summary>
		public void GetImages()
		{
			if (!Directory.Exists(galleryPath))
			{
				return;
			}

			DirectoryInfo dir = new DirectoryInfo(galleryPath);
			FileInfo[] info = dir.GetFiles("*.*");

			// An empty folder returns early and leaves the previous file list and rows unchanged.
			if (info.Length == 0)
			{
				return;
			}

			filePaths.Clear();

			foreach (FileInfo f in info)
			{
				// The match is on the extension, in any case: "photo.JPG" is listed, "png_notes.txt"
				// is not.
				string extension = f.Extension.ToLower();
				if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
				{
					filePaths.Add(f);
				}
			}

			// some delay between created rows
			startTime = Time.time;

			list.Init(filePaths.Count);
		}
	}
}
