// Stand-in for UnityEngine textures: Texture2D with real pixels, PNG/JPG through StbImageSharp/StbImageWriteSharp, Sprite, and WebCamTexture (the camera)
using System;
using System.IO;
namespace UnityEngine
{
    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get { return w; } set { throw new NotSupportedException("width is read-only"); } }
        public virtual int height { get { return h; } set { throw new NotSupportedException("height is read-only"); } }
        public TextureWrapMode wrapMode { get; set; }

        // All pixels, rows bottom-up as in Unity.
        internal virtual Color[] Pixels { get { return new Color[w * h]; } }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        readonly bool opaque;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true)
        {
        }
        /// <summary>
        /// Unlike Unity, the mipChain argument is ignored and no mip levels are made. The format
        /// only decides whether alpha is forced to 1, which happens for RGB24; every other format
        /// keeps full colour with alpha.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            opaque = textureFormat == TextureFormat.RGB24;
            Reinitialize(width, height, new Color[width * height]);
        }
        internal override Color[] Pixels { get { return pixels; } }

        internal void Reinitialize(int width, int height, Color[] colors)
        {
            w = width;
            h = height;
            pixels = colors;
            if (opaque)
            {
                for (int i = 0; i < pixels.Length; i++) pixels[i].a = 1f;
            }
        }
        /// <summary>
        /// Unity uploads the pixels to the GPU here. This stub keeps only the CPU array, which
        /// SetPixels has already changed, so Apply does nothing.
        /// </summary>
        public void Apply()
        {
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Check(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(pixels, (y + row) * w + x, result, row * blockWidth, blockWidth);
            }
            return result;
        }
        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, w, h, colors);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Check(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * w + x, blockWidth);
                if (opaque)
                {
                    for (int i = 0; i < blockWidth; i++) pixels[(y + row) * w + x + i].a = 1f;
                }
            }
        }
        void Check(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > w || y + blockHeight > h)
            {
                throw new ArgumentException("Texture rectangle is out of bounds");
            }
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color[] pixels = tex.Pixels;
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = pixels[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    rgba[i] = ToByte(c.r);
                    rgba[i + 1] = ToByte(c.g);
                    rgba[i + 2] = ToByte(c.b);
                    rgba[i + 3] = ToByte(c.a);
                }
            }
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(rgba, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            int w, h;
            Color[] pixels = Decode(data, out w, out h);
            if (pixels == null) return false;
            tex.Reinitialize(w, h, pixels);
            return true;
        }

        // PNG/JPG bytes to Unity's pixel order (rows bottom-up); null if they are no image.
        internal static Color[] Decode(byte[] data, out int w, out int h)
        {
            w = h = 0;
            StbImageSharp.ImageResult image;
            try
            {
                // StbImageSharp also reads formats such as BMP, TGA and GIF, so LoadImage accepts
                // them here. Unity's LoadImage accepts only PNG and JPG.
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return null;
            }
            w = image.Width;
            h = image.Height;
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    var d = image.Data;
                    pixels[(h - 1 - y) * w + x] = new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f);
                }
            }
            return pixels;
        }

        static byte ToByte(float f)
        {
            return (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
        }
    }

    // The device camera. Its frame is the image file named by WebCamTexture.source (null: a blank 640x480 frame).
    public sealed class WebCamTexture : Texture
    {
        public static string source { get; set; }

        Color[] frame;
        string framePath;
        DateTime frameTime;

        public bool isPlaying { get; private set; }
        public override int width { get { Grab(); return w; } }
        public override int height { get { Grab(); return h; } }
        internal override Color[] Pixels { get { Grab(); return frame; } }

        public void Play()
        {
            isPlaying = true;
        }
        public void Pause()
        {
            Grab();
            isPlaying = false;
        }
        public void Stop()
        {
            isPlaying = false;
        }
        public Color[] GetPixels()
        {
            Grab();
            return (Color[])frame.Clone();
        }

        // A playing camera shows the current source; a paused one keeps its last frame.
        void Grab()
        {
            if (frame != null && !isPlaying) return;
            string path = source;
            DateTime time = path != null && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (frame != null && path == framePath && time == frameTime) return;
            framePath = path;
            frameTime = time;
            frame = time != DateTime.MinValue ? ImageConversion.Decode(File.ReadAllBytes(path), out w, out h) : null;
            if (frame == null)
            {
                w = 640;
                h = 480;
                frame = new Color[w * h];
                for (int i = 0; i < frame.Length; i++) frame[i].a = 1f;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }
        /// <summary>
        /// Unlike Unity's Sprite, which keeps its rect, pivot and pixelsPerUnit, this stub ignores
        /// those arguments and keeps only the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }
}
