using System.IO;
using System.Windows.Media.Imaging;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Converts between WPF bitmaps and System.Drawing bitmaps (through a lossless PNG in memory, so transparency is kept).
    /// </summary>
    public static class BitmapExtensions
    {
        public static System.Drawing.Bitmap ToBitmap(this BitmapSource source)
        {
            using (var stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(stream);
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
    }
}
