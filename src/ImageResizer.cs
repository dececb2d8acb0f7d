/*
 * Scales a texture by a single percentage so it keeps its aspect ratio. Without fill, the result
 * fits inside width by height. With fill, it covers that box, and any overflow is cropped around
 * the centre into a new ARGB32 texture; the scaled one is then destroyed.
 */
using UnityEngine;
using VacuumShaders.TextureAdjustments;

namespace Ivy
{
	public class ImageResizer
	{
		public static Texture2D Resize(Texture tex, int width, int height, bool fill = false)
		{
			Texture2D result = null;
			var sourceRatio = (float)tex.width / (float)tex.height;
			var targetRatio = (float)width / (float)height;

			var resizeAdj = new Adjust_Resize(true);
			var percent = 100f;

			if (fill)
			{
				// Both shapes are landscape or both are portrait. Example: a 200x100 source into
				// 100x100 gives targetRatio=1 < sourceRatio=2, so the scale is the height ratio,
				// 100%, and a fill crops the width to 100.
				if ((sourceRatio < 1 && targetRatio < 1) || (sourceRatio >= 1 && targetRatio >= 1))
				{
					if (targetRatio >= sourceRatio)
						percent = (float)width / (float)tex.width * 100f;
					else
						percent = (float)height / (float)tex.height * 100f;
				}
				else
				{
					// For mixed shapes, e.g. a 100x200 source into 200x100, targetRatio 2 is not
					// below 0.5, so the width ratio of 200% gives 200x400 and a later vertical
					// crop.
					if (targetRatio < sourceRatio)
						percent = (float)height / (float)tex.height * 100f;
					else
						percent = (float)width / (float)tex.width * 100f;
				}
			}
			else
			{
				if ((sourceRatio < 1 && targetRatio < 1) || (sourceRatio >= 1 && targetRatio >= 1))
				{
					// Example of a fit: a 200x100 source into 100x100 gives targetRatio 1 <
					// sourceRatio 2, so the width ratio of 50% is used and the result is 100x50.
					if (targetRatio < sourceRatio)
						percent = (float)width / (float)tex.width * 100f;
					else
						percent = (float)height / (float)tex.height * 100f;
				}
				else
				{
					if (targetRatio < sourceRatio)
						percent = (float)width / (float)tex.width * 100f;
					else
						percent = (float)height / (float)tex.height * 100f;
				}
			}

			resizeAdj.resizeType = Adjust_Resize.RESIZE_TYPE.percent;
			resizeAdj.percent = percent;

			TextureAdjustments.RenderAll(tex, ref result, new AdjustmentBase[] { resizeAdj });

			if (fill)
			{
				var startX = 0;
				var startY = 0;
				// Clamping keeps the crop rectangle inside the rendered texture.
				width = Mathf.Min(width, result.width);
				height = Mathf.Min(height, result.height);

				// Only one axis is cropped. A wider result keeps a centred strip; otherwise a
				// taller one is trimmed equally top and bottom, e.g. height 400 to 100 starts at
				// row 150.
				if (result.width > width)
				{
					var cropped = new Texture2D(width, height, TextureFormat.ARGB32, false);
					startX = (int)((result.width - width) * 0.5f);
					cropped.SetPixels(0, 0, width, height, result.GetPixels(startX, 0, width, height));
					cropped.Apply();
					Object.Destroy(result);
					return cropped;
				}
				else if (result.height > height)
				{
					var cropped = new Texture2D(width, height, TextureFormat.ARGB32, false);
					startY = (int)((result.height - height) * 0.5f);
					cropped.SetPixels(0, 0, width, height, result.GetPixels(0, startY, width, height));
					cropped.Apply();
					Object.Destroy(result);
					return cropped;
				}
			}

			return result;
		}
	}
}
