/*
 * Turns a SoftwareBitmap into the gray-level array that ZXing's LuminanceSource reads. The
 * constructor computes the whole array once, and Matrix and getRow then serve it or single rows of
 * it.
 */
using System;
using ZXing;
using Windows.Graphics.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Renvaren.UI.WindowsRT
{
    class SoftwareBitmapLuminanceSource : LuminanceSource
    {
        readonly byte[] luminances;

        public SoftwareBitmapLuminanceSource(SoftwareBitmap bitmap) : base(bitmap.PixelWidth, bitmap.PixelHeight)
        {
            byte[] newLuminances = new byte[bitmap.PixelWidth * bitmap.PixelHeight];
            // Assumes four bytes per pixel in blue, green, red, alpha order with no row padding.
            // Alpha is ignored.
            byte[] pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyToBuffer(pixels.AsBuffer());
            for (int i = 0; i < newLuminances.Length; i++)
            {
                int blue = pixels[i * 4];
                int green = pixels[i * 4+1];
                int red = pixels[i * 4 +2];
                // Takes a plain average of the three channels. For example, B=30, G=60, R=90 gives
                // 60.
                newLuminances[i] = (byte)((blue + green + red) / 3);
            }
            this.luminances = newLuminances;
        }

        public override byte[] Matrix
        {
            get { 
                return luminances; 
            }
        }

        /// <summary>
        /// Reuses the caller's buffer when it holds at least Width bytes. Row y starts at offset
        /// y*Width.
        /// </summary>
        public override byte[] getRow(int y, byte[] row)
        {
            if (row == null || row.Length < Width)
            {
                row = new byte[Width];
            }

            Array.Copy(luminances, y * Width, row, 0, Width);
            return row;
        }
    }
}
