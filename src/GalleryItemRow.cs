using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
	/// <summary>
	/// Gallery item row
	/// </summary>
	public class GalleryItemRow : MonoBehaviour
	{
		/// <summary>
		/// Image
		/// </summary>
		public Image image;

		/// <summary>
		/// On click
		/// </summary>
		public Action<Texture> onClick;

		/// <summary>
		/// Init
		/// </summary>
		/// <param name="path">Path</param>
		/// <param name="delay">Delay</param>
		/// <param name="onClick">On click</param>
		public IEnumerator Init(string path, float delay, Action<Texture> onClick = null)
		{
			// The click handler is stored before the wait, so clicks during the delay already
			// reach the callback.
			this.onClick = onClick;

			// The delay staggers file loads so many rows do not decode images in the same frame.
			yield return new WaitForSeconds(delay);

			if (File.Exists(path))
			{
				var bytes = File.ReadAllBytes(path);
				var texture = new Texture2D(2, 2);
				texture.LoadImage(bytes);
				// Thumbnails are cut to 128x128, the same size the rows use for stored images.
				texture = ImageResizer.Resize(texture, 128, 128, true);

				this.image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);
			}
		}

		/// <summary>
		/// On click
		/// </summary>
		public void OnClick()
		{
			if (onClick != null)
			{
				// The texture handed back is the resized thumbnail, not the full file.
				onClick(image.sprite.texture);
			}
		}
	}
}
