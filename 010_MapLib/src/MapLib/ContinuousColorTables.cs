/*
 * Builds three parallel red, green and blue lookup tables that turn a scaled value from 1 to 255
 * into a color, and renders value grids or a legend strip through them. Each constructor fills
 * slots 1 to 255 from a different source: a two-color gradient, a gradient bent around a mean and
 * standard deviation, a discrete color table sampled over a data range, or a density histogram
 * drawn in gray. MatchColor reads only slots 1 to 255 and makes anything outside that range
 * transparent. createBitmap passes each cell through MatchColor into a frozen WPF bitmap.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;

namespace MapLib
{
    [Serializable]
    public class ContinuousColorTables
    {
        /// <summary>
        /// Indexed by scaled value. MatchColor reads slots 1 to 255, so each array needs at least
        /// 256 entries.
        /// </summary>
        public int[] ColorTableRed { get; set; } = new int[256];
        public int[] ColorTableGreen { get; set; } = new int[256];
        public int[] ColorTableBlue { get; set; } = new int[256];

        /// <summary>
        /// Leaves all three tables zeroed, which is the state IsDefault reports as true.
        /// </summary>
        public ContinuousColorTables() { }

        /// <summary>
        /// Populate the members from a 2-color scale
        /// </summary>
        /// <param name="start">The color prior to 1</param>
        /// <param name="end">The color post to 255</param>
        public ContinuousColorTables(Color start, Color end)
        {
            // The scale covers the same 1 to 255 range as the loop index, so each slot i is passed
            // to it unchanged. Slot 0 is not written and stays zero.
            GradedColorScale surfaceMapScale = new GradedColorScale(1, 255) { StartColor = start, EndColor = end};

            for (int i = 1; i < 256; i++)
            {
                Color myColor = surfaceMapScale.GetYieldColor(i);

                ColorTableRed[i] = myColor.R;
                ColorTableGreen[i] = myColor.G;
                ColorTableBlue[i] = myColor.B;
            }

        }

        /// <summary>
        /// Populate the members from a 2-color scale
        /// </summary>
        /// <param name="start">The color prior to 1</param>
        /// <param name="end">The color post to 255</param>
        public ContinuousColorTables(Color start, Color end, double min, double mean, double max, double sd)
        {
            // A flat or inverted range falls back to 1, so the index formulas below never divide
            // by zero.
            double range = max > min ? max - min : 1;
            // Each statistic is placed on the 1 to 255 slot scale. Example: min 0, max 100, mean
            // 50, sd 10 gives meanIndex 1 + 254 * 0.5 = 128, minIndex 1 + 254 * 0.2 = 51.8 rounded
            // to 52, and maxIndex 204.2 rounded to 204.
            int meanIndex = System.Convert.ToInt32(1 + 254 * (mean - min) / range);
            int minIndex = System.Convert.ToInt32(1 + 254 * (mean - 3 * sd - min) / range);
            int maxIndex = System.Convert.ToInt32(1 + 254 * (mean + 3 * sd - min) / range);
            // minIndex and maxIndex lie three deviations either side of the mean, so delta is the
            // width of one standard deviation in slots. In the example above, (204 - 52) / 6 is
            // about 25.3.
            double delta = (maxIndex - minIndex) / 6.0;

            GradedColorScale surfaceMapScale = new GradedColorScale(1, 255) { StartColor = start, EndColor = end };

            for (int i = 1; i < 256; i++)
            {
                // Each slot's distance from the mean slot is expressed in deviations before it is
                // passed to Phi. In the example, slot 153 gives (153 - 128) / 25.3, which is about
                // 1.
                double position = ColorHelpers.Phi((i-meanIndex)/delta);
                Color myColor = surfaceMapScale.GetYieldColor(1 + position * 255);

                ColorTableRed[i] = myColor.R;
                ColorTableGreen[i] = myColor.G;
                ColorTableBlue[i] = myColor.B;
            }
        }

        /// <summary>
        /// Populate the members from a discrete color table
        /// </summary>
        /// <param name="min">The lowest data value</param>
        /// <param name="max">The highest data value</param>
        public ContinuousColorTables(double min, double max, List<DiscreteColorTableEntry> colorTableList, bool cutFill = true)
        {
            // With cutFill, the range is widened so it always contains zero. For example, min 5
            // and max 20 become 0 and 20.
            if (cutFill)
            {
                if (min > 0) min = 0;
                if (max < 0) max = 0;
            }

            double range = max - min;
            for (int i = 1; i < 256; i++)
            {
                // Slot i samples min + i * range / 255, except slot 1, which is pinned to min.
                // Slot 255 lands exactly on max.
                double value = i == 1 ? min : min + (i) * (range / 255);
                Color myColor = RasterBitmapHelpers.MatchColorToDiscreteColorTable(colorTableList, value);
                
                double nextvalue = i == 255 ? max : min + (i + 1) * (range / 255) ;
                // Any slot whose value is at or below zero while the next slot's value is at or
                // above zero takes the color of zero itself. This keeps the zero crossing visible
                // in the table.
                if (value <= 0 && nextvalue >= 0)
                {
                    myColor = RasterBitmapHelpers.MatchColorToDiscreteColorTable(colorTableList, 0);
                }

                ColorTableRed[i] = myColor.R;
                ColorTableGreen[i] = myColor.G;
                ColorTableBlue[i] = myColor.B;
            }

        }

        /// <summary>
        /// Use the data statistics to create a color table for the data
        /// </summary>
        /// <param name="stats"></param>
        /// <param name="colorTableList"></param>
        public ContinuousColorTables(DataStatistics stats, List<DiscreteColorTableEntry> colorTableList, bool cutFill = true) : this(stats.Minimum, stats.Maximum, colorTableList, cutFill)
        {


        }

        /// <summary>
        /// Use the raster's statistics and color table list to create a color table for the data
        /// </summary>
        /// <param name="rasterStore"></param>
        public ContinuousColorTables(RasterStoreFast rasterStore) : this(rasterStore.ZStatistics, rasterStore.ColorTableList)
        {

        }

        /// <summary>
        /// Create a color table for a density map
        /// </summary>
        /// <param name="densityArray"></param>
        public ContinuousColorTables(int[] densityArray)
        {
            // The 255 counts map one-to-one onto slots 1 to 255, with slot i reading
            // densityArray[i - 1].
            if (densityArray.Length != 255)
            {
                throw new Exception("The MakeDensityColorTable densityArray variable must have 255 members");
            }

            // Slot 0 is set to black explicitly. Only slots 1 to 255 are used by MatchColor.
            ColorTableRed[0] = 0;
            ColorTableGreen[0] = 0;
            ColorTableBlue[0] = 0;
            int maxDensity = Int32.MinValue;
            int minDensity = Int32.MaxValue;
            for (int i = 0; i < densityArray.Length; i++)
            {
                maxDensity = maxDensity < densityArray[i] ? densityArray[i] : maxDensity;
                minDensity = minDensity > densityArray[i] ? densityArray[i] : minDensity; ;
            }

            for (int i = 1; i < 256; i++)
            {
                // Gray level falls from white as density rises, using integer division. Example:
                // maxDensity 40 and a count of 10 give 255 - 2550 / 40 = 255 - 63 = 192. If every
                // count is zero, each slot is white.
                int colorVal = maxDensity == 0 ? 255 : 255 - 255 * densityArray[i - 1] / maxDensity;
                ColorTableRed[i] = colorVal;
                ColorTableGreen[i] = colorVal;
                ColorTableBlue[i] = colorVal;
            }
        }

        /// <summary>
        /// Legend strip: 255 columns by one row holding the scaled values 1 to 255, so the bitmap
        /// shows the whole table in order.
        /// </summary>
        public WriteableBitmap createBitmap()
        {
            int[,] pallete = new int[255, 1];

            for (int i = 0; i < 255; i++)
            {
                pallete[i, 0] = i + 1; // 1..255
            }

            return createBitmap(pallete);
        }

        /// <summary>
        /// The first array dimension becomes the bitmap width and the second its height. Each cell
        /// is treated as a scaled value for MatchColor.
        /// </summary>
        public WriteableBitmap createBitmap(int[,] zValueArray)
        {
            int ColumnCount = zValueArray.GetLength(0);
            int RowCount = zValueArray.GetLength(1);

            WriteableBitmap myBitmap = new WriteableBitmap(ColumnCount, RowCount, 96, 96,
                PixelFormats.Pbgra32, null);
            // Pbgra32 has 32 bits per pixel, so this is 4 bytes, and each row has no padding
            // beyond width * 4.
            int bytesPerPixel = (myBitmap.Format.BitsPerPixel + 7) / 8;
            int stride = myBitmap.PixelWidth * bytesPerPixel;
            byte[] pixels = new byte[stride * myBitmap.PixelHeight];
            Int32Rect rect = new Int32Rect(0, 0, myBitmap.PixelWidth, myBitmap.PixelHeight);

            int destIndex = 0;
            for (int r = 0; r < RowCount; r++)
            {
                for (int c = 0; c < ColumnCount; c++)
                {
                    if (Double.IsNaN( zValueArray[c, r]))
                    {
                        pixels[destIndex++] = 255; // B
                        pixels[destIndex++] = 255; // G
                        pixels[destIndex++] = 255; // R
                        pixels[destIndex++] = 0;
                    } 
                    else
                    {
                        // Values outside 1 to 255 come back fully transparent from MatchColor.
                        Color myColor = MatchColor(zValueArray[c, r]);

                        // the pixel string has the color ordering: A, R, G, B in reverse order
                        pixels[destIndex++] = myColor.B;
                        pixels[destIndex++] = myColor.G;
                        pixels[destIndex++] = myColor.R;
                        pixels[destIndex++] = myColor.A;
                    }
                }
            }

            myBitmap.WritePixels(rect, pixels, stride, 0);

            // Freezing makes the bitmap read-only, which lets it be used from threads other than
            // the one that created it.
            myBitmap.Freeze();
            return myBitmap;
        }

        /// <summary>
        /// Values below 1 or above 255 give a fully transparent color. Values in range give an
        /// opaque color taken from the three tables.
        /// </summary>
        public Color MatchColor(int scaledValue)
        {
            if (scaledValue < 1 || scaledValue > 255)
            {
                return Color.FromArgb(0, 0, 0, 0);  // transparent color
            }

            return Color.FromArgb(255, (byte)ColorTableRed[scaledValue],
                (byte)ColorTableGreen[scaledValue], (byte)ColorTableBlue[scaledValue]);
        }

        /// <summary>
        /// Keeps the caller's arrays as they are, so later changes to them show up in this table.
        /// </summary>
        public ContinuousColorTables(int[] red, int[] green, int[] blue)
        {
            ColorTableRed = red;
            ColorTableGreen = green;
            ColorTableBlue = blue;
        }

        /// <summary>
        /// True only when every entry of all three tables is zero, as left by the parameterless
        /// constructor.
        /// </summary>
        public bool IsDefault()
        {
            if (this.ColorTableRed.All(v => v == 0) && this.ColorTableGreen.All(v => v == 0) && this.ColorTableBlue.All(v => v == 0))
            {
                return true;
            }
            return false;
        }
    }

}
