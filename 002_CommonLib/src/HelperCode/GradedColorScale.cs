using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A two-colour scale: values from Minimum to Maximum are graded linearly from StartColor to EndColor;
    /// values outside the range take the end colours.
    /// </summary>
    public class GradedColorScale
    {
        public GradedColorScale(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Minimum { get; }
        public double Maximum { get; }
        public Color StartColor { get; set; } = Colors.Red;
        public Color EndColor { get; set; } = Colors.Green;

        public Color GetYieldColor(double value)
        {
            double fraction = Maximum == Minimum ? 0 : (value - Minimum) / (Maximum - Minimum);
            if (double.IsNaN(fraction) || fraction < 0)
                fraction = 0;
            else if (fraction > 1)
                fraction = 1;

            byte grade(byte start, byte end) => (byte)Math.Round(start + (end - start) * fraction);
            return Color.FromArgb(grade(StartColor.A, EndColor.A), grade(StartColor.R, EndColor.R),
                grade(StartColor.G, EndColor.G), grade(StartColor.B, EndColor.B));
        }

        /// <summary> A colour bar, 255 pixels wide and one high, from Minimum (left) to Maximum (right). </summary>
        public WriteableBitmap createBitmap()
        {
            const int width = 255;
            var bitmap = new WriteableBitmap(width, 1, 96, 96, PixelFormats.Pbgra32, null);
            var pixels = new byte[width * 4];
            for (int i = 0; i < width; i++)
            {
                var color = GetYieldColor(Minimum + (Maximum - Minimum) * i / (width - 1));
                pixels[i * 4] = color.B;
                pixels[i * 4 + 1] = color.G;
                pixels[i * 4 + 2] = color.R;
                pixels[i * 4 + 3] = color.A;
            }
            bitmap.WritePixels(new Int32Rect(0, 0, width, 1), pixels, width * 4, 0);
            return bitmap;
        }
    }
}
