// Stand-in for the VacuumShaders "Texture Adjustments" asset: the percent resize, done on the CPU with bilinear sampling
using System;
using UnityEngine;
namespace VacuumShaders.TextureAdjustments
{
    public abstract class AdjustmentBase
    {
        internal bool enabled;
    }

    public class Adjust_Resize : AdjustmentBase
    {
        public enum RESIZE_TYPE { percent }
        public RESIZE_TYPE resizeType;
        public float percent = 100f;
        public Adjust_Resize(bool enabled)
        {
            this.enabled = enabled;
        }
    }

    public static class TextureAdjustments
    {
        // Applies the enabled adjustments in turn to a copy of the source and puts the result in a new texture.
        public static void RenderAll(Texture sourceTexture, ref Texture2D dstTexture, AdjustmentBase[] adjustments)
        {
            int w = sourceTexture.width, h = sourceTexture.height;
            Color[] pixels = (Color[])sourceTexture.Pixels.Clone();
            foreach (AdjustmentBase adjustment in adjustments)
            {
                var resize = adjustment as Adjust_Resize;
                if (resize == null || !resize.enabled) continue;
                int nw = Math.Max(1, (int)Math.Round(w * resize.percent / 100.0));
                int nh = Math.Max(1, (int)Math.Round(h * resize.percent / 100.0));
                pixels = Resize(pixels, w, h, nw, nh);
                w = nw;
                h = nh;
            }
            dstTexture = new Texture2D(w, h);
            dstTexture.SetPixels(pixels);
            dstTexture.Apply();
        }

        static Color[] Resize(Color[] src, int w, int h, int nw, int nh)
        {
            var dst = new Color[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                float sy = Math.Clamp((y + 0.5f) * h / nh - 0.5f, 0f, h - 1);
                int y0 = (int)sy, y1 = Math.Min(y0 + 1, h - 1);
                float fy = sy - y0;
                for (int x = 0; x < nw; x++)
                {
                    float sx = Math.Clamp((x + 0.5f) * w / nw - 0.5f, 0f, w - 1);
                    int x0 = (int)sx, x1 = Math.Min(x0 + 1, w - 1);
                    float fx = sx - x0;
                    dst[y * nw + x] = Mix(Mix(src[y0 * w + x0], src[y0 * w + x1], fx), Mix(src[y1 * w + x0], src[y1 * w + x1], fx), fy);
                }
            }
            return dst;
        }

        static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}
