/*
 * Turns grids of values into ByteColor grids for rendering, and also provides HSL/RGB conversion,
 * packed-integer byte swapping and a few colour lookups. Each grid conversion returns an array
 * with the input's two dimensions, treating the first as y and the second as x. Missing or zero
 * cells become fully transparent black. DoubleArray2ByteColorArray normalises each value into the
 * given range and asks a GradedColorScale for its colour, caching colours by rounded value.
 * ColorExtensionMethods expose the parts of RGB2HSL as extension methods on WPF colours.
 */
using System;
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    public static class ColorHelpers
    {
        private static readonly double ROOT2 = Math.Sqrt(2.0);

        /// <summary>
        /// Hue, saturation and lightness are fractions in [0,1], and the hue is split into six
        /// sextants of 1/6 each. A component outside [0,1] can push a channel past 255, and
        /// Convert.ToByte then throws OverflowException.
        /// </summary>
        public static Color HSL2RGB(double h, double sl, double l)

        {
            double v;
            double r, g, b;
            r = l; // default to gray
            g = l;
            b = l;
            // v is the largest channel and m (below) the smallest. For h 0, s 1, l 0.5: v is 1, m
            // is 0, the sextant is 0 and fract is 0, so r 1, g 0, b 0, which is pure red.
            v = l <= 0.5 ? l * (1.0 + sl) : l + sl - l * sl;

            // When v is zero (lightness zero), all channels stay at l, giving black.
            if (v > 0)
            {
                double m;
                double sv;
                double fract, vsf, mid1, mid2;
                int sextant;
                m = l + l - v;
                sv = (v - m) / v;
                h *= 6.0;
                sextant = (int) h;
                // fract is the position within the sextant; vsf ramps one channel up (mid1) or
                // down (mid2) between m and v.
                fract = h - sextant;
                vsf = v * sv * fract;
                mid1 = m + vsf;
                mid2 = v - vsf;
                switch (sextant)
                {
                    case 0:
                        r = v;
                        g = mid1;
                        b = m;
                        break;
                    case 1:
                        r = mid2;
                        g = v;
                        b = m;
                        break;
                    case 2:
                        r = m;
                        g = v;
                        b = mid1;
                        break;
                    case 3:
                        r = m;
                        g = mid2;
                        b = v;
                        break;
                    case 4:
                        r = mid1;
                        g = m;
                        b = v;
                        break;
                    case 5:
                        r = v;
                        g = m;
                        b = mid2;
                        break;
                }
            }

            Color rgb = new Color();
            // Convert.ToByte rounds to the nearest value rather than truncating.
            rgb.R = Convert.ToByte(r * 255.0f);
            rgb.G = Convert.ToByte(g * 255.0f);
            rgb.B = Convert.ToByte(b * 255.0f);
            rgb.A = 255;
            return rgb;
        }

        /// <summary>
        /// Inverse of HSL2RGB; all outputs are fractions in [0,1], so the hue is not in degrees.
        /// Black returns 0,0,0 early, and any gray returns with hue and saturation 0.
        /// </summary>
        public static void RGB2HSL(Color rgb, out double h, out double s, out double l)

        {
            double r = rgb.R / 255.0;
            double g = rgb.G / 255.0;
            double b = rgb.B / 255.0;

            h = 0;
            s = 0;
            l = 0;

            double v;
            v = Math.Max(r, g);
            v = Math.Max(v, b);
            double m;
            m = Math.Min(r, g);
            m = Math.Min(m, b);

            l = (m + v) / 2.0f;
            if (l <= 0.0f)
            {
                return;
            }

            double vm = v - m;
            s = vm;

            if (s > 0.0f)
            {
                s /= l <= 0.5f ? (v + m) : (2.0f - v - m);
            }
            else
            {
                return;
            }

            double r2 = (v - r) / vm;
            double g2 = (v - g) / vm;
            double b2 = (v - b) / vm;

            // The hue is chosen by which channel is largest and offset by the others. For pure
            // green (0,255,0): v 1, m 0, l 0.5 and s 1; green is largest and blue is minimal, so h
            // = 1 + r2 = 2, which divided by 6 gives 1/3.
            if (r == v)
            {
                h = g == m ? 5.0f + b2 : 1.0f - g2;
            }
            else if (g == v)
            {
                h = b == m ? 1.0f + r2 : 3.0f - b2;
            }
            else
            {
                h = r == m ? 3.0f + g2 : 5.0f - r2;
            }

            h /= 6.0f;
        }

        /// <summary>
        /// Swaps the low byte and the third byte of a packed integer, keeping the top byte and the
        /// second byte, so 0xFF112233 becomes 0xFF332211. The same call converts in both
        /// directions. The right shift is arithmetic, but shifting back left by 24 keeps only the
        /// top byte.
        /// </summary>
        public static int AbgrToArgb(int Abrg)

        {
            // Place the alpha value
            int Argb = Abrg >> 24 << 24;
            // Cut the bytes to avoid bits outside the total
            // Place the Red byte
            Argb = Argb | (((Abrg >> 16) & 255));
            // Place the Green Byte
            Argb = Argb | (((Abrg >> 8) & 255) << 8);
            // Place the Blue Byte
            Argb = Argb | (((Abrg >> 0) & 255) << 16);
            return Argb;
        }


        /// <summary>
        ///     This doesn't create a useful color, because RGB color is argb notation.
        ///     Use <see cref="AbgrToArgb" /> to convert the Abgr back to ARGB if needed.
        /// </summary>
        /// <param name="Abrg">A badly formated Abrg Color</param>
        ///     The color contend of this IColor is in most cases identic to the Abrg.
        ///     to convert the abgr to simple rgb, use
        ///     <see cref="AbgrToArgb" />
        ///     <returns>A that is badly formated and almost useless</returns>
        public static System.Drawing.Color AbgrToColor(int Abrg)
        {
            // System.Drawing.Color.FromArgb reads the swapped integer as alpha, red, green, blue.
            return System.Drawing.Color.FromArgb(AbgrToArgb(Abrg));
        }

        public static ByteColor Color2ByteColor(Color color)
        {
            ByteColor newColorCell = new ByteColor(color.A, color.R, color.G, color.B);
            return newColorCell;
        }

        /// <summary>
        /// Each cell is truncated to an Int32 and its bytes are read as a packed colour. On a
        /// little-endian machine, byte 2 becomes red, byte 1 green and byte 0 blue, with alpha
        /// always 255. For example, 16744448 (0xFF8000) gives R 255, G 128, B 0.
        /// </summary>
        public static ByteColor[,] Int32Array2ByteColorArray(double[,] zValues)
        {
            int columns = zValues.GetLength(0);
            int rows = zValues.GetLength(1);
            ByteColor[,] colorByteArray = new ByteColor[columns, rows];
            byte[] bytes = new byte[4];
            for (int y = 0; y < columns; y++)
            {
                for (int x = 0; x < rows; x++)
                {
                    bytes = BitConverter.GetBytes((System.Int32) zValues[y, x]);
                    // Zero is tested on the original double, so a value such as 0.5 that truncates
                    // to 0 still becomes opaque black rather than transparent.
                    if (zValues[y, x] == 0)
                    {
                        colorByteArray[y, x] = new ByteColor(0, 0, 0, 0);
                    }
                    else
                    {
                        colorByteArray[y, x] = new ByteColor(255, bytes[2], bytes[1], bytes[0]);
                    }
                }
            }

            return colorByteArray;
        }

        /// <summary>
        /// Values are mapped onto the range rangeMin to rangeMax. NaN and negative infinity become
        /// transparent, while positive infinity clamps to the top of the scale.
        /// </summary>
        public static ByteColor[,] DoubleArray2ByteColorArray(double[,] zValues, double rangeMin, double rangeMax,
            GradedColorScale colorScaler)
        {
            int columns = zValues.GetLength(0);
            int rows = zValues.GetLength(1);

            //cache the color scale, saves a lot of on demand calculations
            //and seams to render great still.
            //only ammount of caching we need
            var valueScaleCache = new System.Collections.Generic.Dictionary<double, ByteColor>();

            ByteColor cachedColor;
            ByteColor[,] colorByteArray = new ByteColor[columns, rows];
            for (int y = 0; y < columns; y++)
            {
                for (int x = 0; x < rows; x++)
                {
                    var value = zValues[y, x];

                    if (double.IsNaN(value) || value == double.NegativeInfinity)
                    {
                        colorByteArray[y, x] = new ByteColor(0, 0, 0, 0);
                    }
                    else
                    {
                        // A zero-width range would divide by zero, so every valid cell becomes
                        // opaque black instead.
                        if (rangeMax == rangeMin)
                        {
                            cachedColor = new ByteColor(255, 0, 0, 0);
                        }
                        else
                        {
                            // Rounding to two decimals limits the cache to at most 101 keys, so
                            // GetYieldColor runs at most 101 times per call. With range 10 to 20,
                            // the value 13.456 gives 0.3456, which rounds to 0.35; the value 25
                            // gives 1.5, which is clamped to 1.
                            double normValue = Math.Round((value - rangeMin) / (rangeMax - rangeMin), 2);
                            if (normValue > 1)
                            {
                                normValue = 1;
                            }
                            else if (normValue < 0)
                            {
                                normValue = 0;
                            }

                            if (!valueScaleCache.TryGetValue(normValue, out cachedColor))
                            {
                                cachedColor = Color2ByteColor(colorScaler.GetYieldColor(normValue));
                                valueScaleCache.Add(normValue, cachedColor);
                            }
                        }

                        colorByteArray[y, x] = cachedColor;
                    }
                }
            }

            valueScaleCache = null;
            return colorByteArray;
        }


        /// <summary>
        /// Only offValue is compared; every other cell gets onColor, whether or not it matches
        /// onValue.
        /// </summary>
        public static ByteColor[,] OnOffArray2ByteColorArray(byte[,] zValues, byte offValue, byte onValue,
            Color offColor, Color onColor)
        {
            int columns = zValues.GetLength(0);
            int rows = zValues.GetLength(1);
            ByteColor offByteColor = new ByteColor(offColor.A, offColor.R, offColor.G, offColor.B);
            ByteColor onByteColor = new ByteColor(onColor.A, onColor.R, onColor.G, onColor.B);
            ByteColor[,] colorByteArray = new ByteColor[columns, rows];
            for (int y = 0; y < columns; y++)
            {
                for (int x = 0; x < rows; x++)
                {
                    if (zValues[y, x] == offValue)
                    {
                        colorByteArray[y, x] = offByteColor;
                    }
                    else
                    {
                        colorByteArray[y, x] = onByteColor;
                    }
                }
            }

            return colorByteArray;
        }


        /// <summary>
        /// Same rule for doubles using exact equality, so a value merely close to offValue counts
        /// as on.
        /// </summary>
        public static ByteColor[,] OnOffArray2ByteColorArray(double[,] zValues, double offValue, double onValue,
            Color offColor, Color onColor)
        {
            int columns = zValues.GetLength(0);
            int rows = zValues.GetLength(1);
            ByteColor offByteColor = new ByteColor(offColor.A, offColor.R, offColor.G, offColor.B);
            ByteColor onByteColor = new ByteColor(onColor.A, onColor.R, onColor.G, onColor.B);
            ByteColor[,] colorByteArray = new ByteColor[columns, rows];
            for (int y = 0; y < columns; y++)
            {
                for (int x = 0; x < rows; x++)
                {
                    if (zValues[y, x] == offValue)
                    {
                        colorByteArray[y, x] = offByteColor;
                    }
                    else
                    {
                        colorByteArray[y, x] = onByteColor;
                    }
                }
            }

            return colorByteArray;
        }


        /// <summary>
        /// Accepts anything WPF's ColorConverter parses, such as colour names or hex strings. A
        /// parse failure is passed to TrackException and returns null.
        /// </summary>
        public static Color? GetColorByName(string strColorName)
        {
            Color? color = null;
            try
            {
                var temp = ColorConverter.ConvertFromString(strColorName);
                if (temp != null)
                {
                    color = (Color?) temp;
                }
            }
            catch (Exception e)
            {
                e.TrackException();
            }

            return color;
        }

        /// <summary>
        /// Builds a ramp from index 0 to totalCount − 1 with red fixed at 255, green from 50 to 200
        /// and blue from 200 to 250. With totalCount 3, index 1 gives (255,125,225); with a single
        /// item the result is (255,50,200). The colour is also written to the console.
        /// </summary>
        public static Color TreatmentColors(int index, int totalCount)
        {
            int g = 50;
            int b = 200;
            if (totalCount > 1)
            {
                g = 50 + System.Convert.ToInt32((double) index * 150 / (totalCount - 1));
                b = 200 + System.Convert.ToInt32((double) index * 50 / (totalCount - 1));
            }

            Color selectedColor = Color.FromRgb(255, (byte) g, (byte) b);
            Console.WriteLine(selectedColor);
            return selectedColor;
        }

        /// <summary>
        /// Standard normal cumulative distribution, computed as 0.5·(1+erf(x/√2)), with erf from a
        /// polynomial approximation. For Phi(0): t is 1, the coefficients sum to about 1 and y is
        /// about 0, so the result is 0.5. The saved sign makes Phi(−x) equal 1 − Phi(x).
        /// </summary>
        public static double Phi(double x)
        {
            // constants
            double a1 = 0.254829592;
            double a2 = -0.284496736;
            double a3 = 1.421413741;
            double a4 = -1.453152027;
            double a5 = 1.061405429;
            double p = 0.3275911;
            // Save the sign of x
            int sign = 1;
            if (x < 0)
                sign = -1;
            x = Math.Abs(x) / ROOT2;
            // A&S formula 7.1.26
            double t = 1.0 / (1.0 + p * x);
            double y = 1.0 - (((((a5 * t + a4) * t) + a3) * t + a2) * t + a1) * t * Math.Exp(-x * x);
            return 0.5 * (1.0 + sign * y);
        }
    }

    public static class ColorExtensionMethods
    {
        /// <summary>
        /// Each accessor runs the full RGB2HSL conversion; the hue is a fraction of the circle, not
        /// degrees.
        /// </summary>
        public static double GetHue(this Color color)
        {
            ColorHelpers.RGB2HSL(color, out double valueHue, out double _, out double _);

            return valueHue;
        }

        public static double GetSaturation(this Color color)
        {
            ColorHelpers.RGB2HSL(color, out double _, out double valueSat, out double _);

            return valueSat;
        }

        public static double GetLuminosity(this Color color)
        {
            ColorHelpers.RGB2HSL(color, out double _, out double _, out double valueLum);

            return valueLum;
        }
    }

    /// <summary>
    /// A plain ARGB byte quadruple. Its default value is transparent black, the same value the grid
    /// converters write for empty cells.
    /// </summary>
    public struct ByteColor
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public ByteColor(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            B = b;
            G = g;
        }

        /// <summary>
        /// Prints the channels in R,G,B,A order, although the constructor takes A first.
        /// </summary>
        public override string ToString()
        {
            return string.Format("RGBA({0},{1},{2},{3})", R, G, B, A);
        }
    }

    public struct ByteColorRGB
    {
        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public ByteColorRGB(byte r, byte g, byte b)
        {
            R = r;
            B = b;
            G = g;
        }

        public override string ToString()
        {
            return string.Format("RGB:{0},{1},{2}", R, G, B);
        }
    }
}
