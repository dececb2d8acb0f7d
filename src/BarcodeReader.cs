using System;
using Core;
using UnityEngine;
using ZXing;

namespace Ivy
{
    /// <summary>
    /// Reads barcodes from the camera while scanning: each new code goes to the callback once, until
    /// ClearInput lets the same code be read again when it comes back into view.
    /// </summary>
    [Singleton]
    public class BarcodeReader : CameraPreview
    {
        // Frames are decoded once every this many frames.
        private const int decodeInterval = 5;

        protected Action<string> onBarcode;
        protected string lastBarcode;
        // What the last decoded frame showed: a code that stays in view is read once.
        protected string inView;
        protected int frame;
        protected BarcodeReaderGeneric reader;

        public void StartScan(Action<string> onBarcode)
        {
            this.onBarcode = onBarcode;
            lastBarcode = inView = null;
            gameObject.SetActive(true);
        }

        public void StopScan()
        {
            onBarcode = null;
            gameObject.SetActive(false);
        }

        public void ClearInput()
        {
            lastBarcode = null;
        }

        private void Update()
        {
            frame++;
            if (onBarcode == null || camTexture == null || frame % decodeInterval != 0)
            {
                return;
            }
            string barcode = Decode();
            string seen = inView;
            inView = barcode;
            if (string.IsNullOrEmpty(barcode) || barcode.Equals(lastBarcode) || barcode.Equals(seen))
            {
                return;
            }
            lastBarcode = barcode;
            onBarcode(barcode);
        }

        protected string Decode()
        {
            int width = camTexture.width;
            int height = camTexture.height;
            Color[] pixels = camTexture.GetPixels();
            if (width <= 0 || height <= 0 || pixels == null || pixels.Length < width * height)
            {
                return null;
            }
            // GetPixels gives the rows bottom-up; the decoder wants them top-down.
            byte[] luminance = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                int source = (height - 1 - y) * width;
                int target = y * width;
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[source + x];
                    float gray = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                    luminance[target + x] = (byte)(System.Math.Clamp(gray, 0f, 1f) * 255f);
                }
            }
            if (reader == null)
            {
                reader = new BarcodeReaderGeneric();
                reader.Options.TryHarder = true;
            }
            Result result = reader.Decode(new RGBLuminanceSource(luminance, width, height, RGBLuminanceSource.BitmapFormat.Gray8));
            return result != null ? result.Text : null;
        }
    }
}
