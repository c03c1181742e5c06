using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Converts between WPF bitmaps and System.Drawing bitmaps (through a lossless PNG in memory, so transparency is kept), and saves them as PNG.
    /// </summary>
    public static class BitmapExtensions
    {
        public static System.Drawing.Bitmap ToBitmap(this BitmapSource source)
        {
            using (var stream = new MemoryStream())
            {
                source.PngEncoder().Save(stream);
                stream.Position = 0;
                using (var decoded = new System.Drawing.Bitmap(stream))
                    return new System.Drawing.Bitmap(decoded); // a copy no longer tied to the stream
            }
        }

        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                return BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            }
        }

        public static WriteableBitmap ToWriteableBitmap(this System.Drawing.Bitmap bitmap) => new WriteableBitmap(bitmap.ToBitmapSource());

        /// <summary> A PNG encoder holding the bitmap as its one frame. </summary>
        public static PngBitmapEncoder PngEncoder(this BitmapSource bitmap)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            return encoder;
        }

        /// <summary> Writes the bitmap to a PNG file. </summary>
        public static void Save(this BitmapSource bitmap, string filename)
        {
            using (var stream = File.Create(filename))
                bitmap.PngEncoder().Save(stream);
        }

        /// <summary>
        /// Writes the bitmap to a PNG file, scaled up (keeping its shape) to at least minWidth x minHeight pixels; -1 keeps its size.
        /// Gives back the size written and the bitmap written.
        /// </summary>
        public static void SaveImage(this BitmapSource bitmap, string filename, int minWidth, int minHeight, out int width, out int height, out BitmapSource outputBitmap)
        {
            double scale = Math.Max(Math.Max(1, (double)minWidth / bitmap.PixelWidth), (double)minHeight / bitmap.PixelHeight);
            outputBitmap = scale > 1 ? new TransformedBitmap(bitmap, new ScaleTransform(scale, scale)) : bitmap;
            width = outputBitmap.PixelWidth;
            height = outputBitmap.PixelHeight;
            outputBitmap.Save(filename);
        }
    }
}
