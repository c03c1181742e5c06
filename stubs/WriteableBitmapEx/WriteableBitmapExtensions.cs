// Stand-in for WriteableBitmapEx (not served): the WriteableBitmap extensions its callers use, as plain
// WPF pixel work on 32-bit premultiplied BGRA (Pbgra32) pixels: a locking context, bilinear resize
// and straight lines.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace System.Windows.Media.Imaging
{
    /// <summary>Keeps a bitmap's back buffer locked while in use; disposing it unlocks it.</summary>
    public struct BitmapContext : IDisposable
    {
        private readonly WriteableBitmap _bitmap;

        internal BitmapContext(WriteableBitmap bitmap)
        {
            _bitmap = bitmap;
            _bitmap.Lock();
        }

        public void Dispose()
        {
            _bitmap?.Unlock();
        }
    }

    public static class WriteableBitmapExtensions
    {
        public enum Interpolation
        {
            Bilinear,
        }

        public static BitmapContext GetBitmapContext(this WriteableBitmap bmp) => new BitmapContext(bmp);

        /// <summary>A new bitmap of the given size with the pixels resampled.</summary>
        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation)
        {
            int sw = bmp.PixelWidth, sh = bmp.PixelHeight;
            int[] src = ReadPixels(bmp);
            var dst = new int[width * height];
            double xRatio = width > 1 ? (sw - 1) / (double)(width - 1) : 0;
            double yRatio = height > 1 ? (sh - 1) / (double)(height - 1) : 0;
            for (int y = 0; y < height; y++)
            {
                double sy = y * yRatio;
                int y0 = (int)sy, y1 = Math.Min(y0 + 1, sh - 1);
                double fy = sy - y0;
                for (int x = 0; x < width; x++)
                {
                    double sx = x * xRatio;
                    int x0 = (int)sx, x1 = Math.Min(x0 + 1, sw - 1);
                    double fx = sx - x0;
                    int result = 0;
                    for (int shift = 0; shift < 32; shift += 8)
                    {
                        double top = channel(src[y0 * sw + x0], shift) * (1 - fx) + channel(src[y0 * sw + x1], shift) * fx;
                        double bottom = channel(src[y1 * sw + x0], shift) * (1 - fx) + channel(src[y1 * sw + x1], shift) * fx;
                        result |= ((int)Math.Round(top * (1 - fy) + bottom * fy) & 0xFF) << shift;
                    }
                    dst[y * width + x] = result;
                }
            }
            var resized = new WriteableBitmap(width, height, bmp.DpiX, bmp.DpiY, PixelFormats.Pbgra32, null);
            resized.WritePixels(new Int32Rect(0, 0, width, height), dst, width * 4, 0);
            return resized;
        }

        private static int channel(int pixel, int shift) => (pixel >> shift) & 0xFF;

        /// <summary>A straight line from (x1, y1) to (x2, y2); the parts outside the bitmap are left out.</summary>
        public static void DrawLine(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            int pixel = premultiplied(color);
            using (var buffer = new PixelBuffer(bmp))
            {
                int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
                int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
                int error = dx + dy;
                while (true)
                {
                    if (x1 >= 0 && x1 < w && y1 >= 0 && y1 < h)
                        buffer[x1, y1] = pixel;
                    if (x1 == x2 && y1 == y2)
                        break;
                    int e2 = 2 * error;
                    if (e2 >= dy)
                    {
                        error += dy;
                        x1 += sx;
                    }
                    if (e2 <= dx)
                    {
                        error += dx;
                        y1 += sy;
                    }
                }
            }
        }

        internal static int premultiplied(Color c)
            => (c.A << 24) | (c.R * c.A / 255 << 16) | (c.G * c.A / 255 << 8) | (c.B * c.A / 255);

        /// <summary>The bitmap's pixels as Pbgra32, row by row.</summary>
        internal static int[] ReadPixels(BitmapSource bmp)
        {
            BitmapSource source = bmp.Format == PixelFormats.Pbgra32 ? bmp : new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
            var pixels = new int[source.PixelWidth * source.PixelHeight];
            source.CopyPixels(pixels, source.PixelWidth * 4, 0);
            return pixels;
        }
    }

    /// <summary>Direct access to the 32-bit pixels of a locked bitmap; disposing marks them changed and unlocks.</summary>
    internal sealed class PixelBuffer : IDisposable
    {
        private readonly WriteableBitmap _bitmap;
        private readonly IntPtr _buffer;
        private readonly int _stride;

        public PixelBuffer(WriteableBitmap bitmap)
        {
            if (bitmap.Format.BitsPerPixel != 32)
                throw new NotSupportedException("Only 32-bit bitmaps can be drawn on: " + bitmap.Format);
            _bitmap = bitmap;
            _bitmap.Lock();
            _buffer = bitmap.BackBuffer;
            _stride = bitmap.BackBufferStride;
        }

        public int this[int x, int y]
        {
            get => Marshal.ReadInt32(_buffer, y * _stride + x * 4);
            set => Marshal.WriteInt32(_buffer, y * _stride + x * 4, value);
        }

        public void Dispose()
        {
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
            _bitmap.Unlock();
        }
    }
}
