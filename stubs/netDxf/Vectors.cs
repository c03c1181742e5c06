// Stand-in for netDxf's vectors and colours (not served): plain coordinates, and DXF's AutoCAD Color
// Index (ACI) with an RGB value for each index.
using System;

namespace netDxf
{
    public struct Vector2
    {
        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    public struct Vector3
    {
        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    /// <summary>
    /// A DXF colour: an AutoCAD Color Index (1-255, or 256 "by layer"); made from RGB it keeps the RGB value and
    /// is written as the nearest index. The RGB of the indexes 10-249 follows AutoCAD's scheme of 24 hues in
    /// five shades, full and half saturated (approximate values).
    /// </summary>
    public class AciColor
    {
        private static readonly byte[][] Palette = makePalette();

        internal AciColor(short index)
        {
            Index = index;
            var rgb = Palette[Math.Max((short)0, Math.Min((short)255, index))];
            R = rgb[0];
            G = rgb[1];
            B = rgb[2];
        }

        public AciColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
            Index = nearestIndex(r, g, b);
        }

        /// <summary>Index 7: white on a dark background, black on a light one.</summary>
        public static AciColor Default => new AciColor(7);

        internal static AciColor ByLayer => new AciColor(256);

        internal short Index { get; }

        public bool IsByLayer => Index == 256;

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        internal static AciColor FromTrueColor(int rgb)
        {
            return new AciColor((byte)((rgb >> 16) & 0xff), (byte)((rgb >> 8) & 0xff), (byte)(rgb & 0xff));
        }

        private static short nearestIndex(byte r, byte g, byte b)
        {
            short best = 7;
            var bestDistance = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                var p = Palette[i];
                var d = (p[0] - r) * (p[0] - r) + (p[1] - g) * (p[1] - g) + (p[2] - b) * (p[2] - b);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            return best;
        }

        private static byte[][] makePalette()
        {
            var palette = new byte[256][];
            palette[0] = new byte[] { 0, 0, 0 };
            byte[][] first =
            {
                new byte[] { 255, 0, 0 }, new byte[] { 255, 255, 0 }, new byte[] { 0, 255, 0 }, new byte[] { 0, 255, 255 },
                new byte[] { 0, 0, 255 }, new byte[] { 255, 0, 255 }, new byte[] { 255, 255, 255 }, new byte[] { 128, 128, 128 },
                new byte[] { 192, 192, 192 }
            };
            Array.Copy(first, 0, palette, 1, first.Length);
            double[] values = { 1.0, 0.8, 0.6, 0.5, 0.3 };
            for (var i = 10; i < 250; i++)
            {
                var hue = (i / 10 - 1) * 15.0;
                var value = values[(i % 10) / 2];
                var saturation = i % 2 == 0 ? 1.0 : 0.5;
                palette[i] = hsv(hue, saturation, value);
            }
            byte[] grays = { 51, 91, 132, 173, 214, 255 };
            for (var i = 250; i < 256; i++)
            {
                palette[i] = new[] { grays[i - 250], grays[i - 250], grays[i - 250] };
            }
            return palette;
        }

        private static byte[] hsv(double hue, double saturation, double value)
        {
            var c = value * saturation;
            var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
            var m = value - c;
            double r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; }
            else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; }
            else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return new[] { (byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255) };
        }
    }
}
