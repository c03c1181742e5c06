/*
 * Turns two-dimensional raster grids of z-values into WPF WriteableBitmaps, draws grid overlays on
 * them, exports them as PNG streams and turns images back into raster stores. Public entry points
 * take a RasterStore and fetch its grid from RasterStoreFast.Grid when available, or from GetGrid
 * otherwise. They pick thematic rendering when discrete color tables are present and continuous
 * rendering from a 256-entry color ramp otherwise. Both renderers get a bitmap and a matching byte
 * buffer from generateBitmapToDrawOn, fill the buffer in BGRA order with one parallel task per
 * column, then copy it in with a single WritePixels call and optionally freeze the result. Null
 * cells share the static fully transparent color.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;
using Color = System.Windows.Media.Color;
using static NGettext.Wpf.Translation;
using MessageBox = System.Windows.MessageBox;


namespace MapLib
{
    public static class RasterBitmapHelpers
    {
        const double MINIMUM_OVERLAY_PIXEL_SIZE_METERS = 0.1;

        /// <summary>
        /// Uses the continuous ramp when ColorTableList is null or empty, scaling val against the
        /// store's Z statistics before the lookup; otherwise val is matched against the discrete
        /// entries.
        /// </summary>
        public static Color GetColorFromRasterStore<T>(T rasterStore, double val)
            where T : RasterStore, new()
        {
            if (rasterStore.ColorTableList == null || rasterStore.ColorTableList.Count == 0)
            {
                var stats = rasterStore.ZStatistics;
                var scaledValue = BitmapHelpers.ScaledValue(val, stats.Range, stats.Minimum);
                return rasterStore.ContinuousColorTable.MatchColor(scaledValue);
            }

            return MatchColorToDiscreteColorTable(rasterStore.ColorTableList, val);
        }

        /// <summary>
        /// Returns the first entry whose half-open range [Minimum, Maximum) holds value, or whose
        /// Minimum equals its Maximum and equals value. With no match it clamps: values below the
        /// smallest Minimum take that entry's color, and anything else takes the entry with the
        /// largest Maximum. Example: with red [0,10) and blue [10,20), 10 gives blue, -5 gives red
        /// and 20 also gives blue.
        /// </summary>
        public static Color MatchByteColorToDiscreteColorTable(List<DiscreteColorTableEntry> list, double value)
        {
            var minumum = Double.MaxValue;
            var maximum = Double.MinValue;

            DiscreteColorTableEntry minEntry = null, maxEntry = null;
            foreach (var item in list)
            {
                // A zero-width entry matches only its exact value, since the half-open test can
                // never hold for it.
                if ((item.Minimum == item.Maximum && value == item.Minimum) ||
                    (value >= item.Minimum && value < item.Maximum))
                {
                    return item.ToColor();
                }

                // Strict less-than keeps the first entry among those sharing the smallest Minimum.
                if (item.Minimum < minumum)
                {
                    minumum = item.Minimum;
                    minEntry = item;
                }

                // Greater-or-equal lets the last entry among those sharing the largest Maximum
                // win.
                if (item.Maximum >= maximum)
                {
                    maximum = item.Maximum;
                    maxEntry = item;

                }

            } // end of for each item in list loop

            // For an empty list minumum stays Double.MaxValue, so ordinary values land here with
            // minEntry null and get opaque black.
            if (value < minumum)
                return minEntry?.ToColor() ?? System.Windows.Media.Color.FromArgb(255, 0, 0, 0);

            // Reached only when no entry was seen and value is not below Double.MaxValue, for
            // instance NaN, which yields opaque white.
            if (maxEntry == null)
                return Color.FromArgb(255, 255, 255, 255);

            return maxEntry.ToColor();
        }

        /// <summary>
        /// Builds a new SolidColorBrush from the discrete match on each call.
        /// </summary>
        public static Brush MatchBrushToDiscreteColorTable(List<DiscreteColorTableEntry> list, double value)
        {
            return new SolidColorBrush(MatchColorToDiscreteColorTable(list, value));
        }

        /// <summary>
        /// Uses the same matching and clamping as MatchByteColorToDiscreteColorTable but tracks the
        /// fallback colors directly. An empty list gives opaque black for ordinary values and
        /// opaque white when value is not below Double.MaxValue.
        /// </summary>
        public static Color MatchColorToDiscreteColorTable(List<DiscreteColorTableEntry> list, double value)
        {
            var minumum = Double.MaxValue;
            var maximum = Double.MinValue;

            var minColor = System.Windows.Media.Color.FromArgb(255, 0, 0, 0);
            var maxColor = System.Windows.Media.Color.FromArgb(255, 255, 255, 255);

            foreach (var item in list)
            {
                if ((item.Minimum == item.Maximum && value == item.Minimum) ||
                    (value >= item.Minimum && value < item.Maximum))
                {
                    return item.ToColor();
                }

                if (item.Minimum < minumum)
                {
                    minumum = item.Minimum;
                    minColor = item.ToColor();
                }

                if (item.Maximum >= maximum)
                {
                    maximum = item.Maximum;
                    maxColor = item.ToColor();
                }

            } // end of for each item in list loop

            // A value below the smallest Minimum takes that entry's color. A value at or above it
            // with no match, such as one past the top or in a gap between entries, takes the color
            // of the entry with the largest Maximum.
            return value < minumum ? minColor : maxColor;
        }

        /// <summary>
        /// Reads RasterStoreFast.Grid directly when the store is that type and otherwise asks
        /// GetGrid for the cells, then renders with the store's NullValue and discrete color table.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingThematicColors<T>(T raster, bool freeze = true)
            where T : RasterStore, new()
        {
            return CreateBitmapUsingThematicColors((raster as RasterStoreFast)?.Grid ?? raster.GetGrid(),
                raster.NullValue, raster.ColorTableList, freeze);
        }

        /// <summary>
        /// The first array index is the column (x) and the second is the row (y). Each parallel
        /// task owns one column, so tasks write disjoint byte ranges of colorArray and need no
        /// locking.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingThematicColors(double[,] zValueArray, double nullValue,
            List<DiscreteColorTableEntry> colortableList, bool freeze = true)
        {
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);

            var (wb, colorArrayRowByteCount, colorArray, rect, bytesPerPixel) =
                generateBitmapToDrawOn(columnCount, rowCount, PixelFormats.Pbgra32);

            Parallel.For(0, columnCount, x =>
            {
                // NaN never compares equal, so the first non-null cell of each column always
                // triggers a lookup; after that, runs of equal values reuse the previous color.
                var lastZ = double.NaN;
                var newColor = new Color();
                for (var y = 0; y < rowCount; y++)
                {
                    var zval = zValueArray[x, y];
                    // Null cells become fully transparent pixels and leave lastZ untouched.
                    if (zval == nullValue)
                    {
                        writeColorToBgraColorArray(_transparentColor, colorArray, x, y, bytesPerPixel, columnCount);
                        continue;
                    }

                    if (lastZ != zval)
                    {
                        newColor = MatchByteColorToDiscreteColorTable(colortableList, zval);
                        lastZ = zval;
                    }

                    writeColorToBgraColorArray(newColor, colorArray, x, y, bytesPerPixel, columnCount);
                } // end for y
            });

            //force the WB to use the pixels
            wb.WritePixels(rect, colorArray, colorArrayRowByteCount, 0);

            // Freeze the WB since they are expensive to create.
            if (freeze)
                wb.Freeze();
            // Freezing makes the bitmap read-only and usable from other threads; callers that
            // still need to draw on it pass freeze false.
            return wb;
        }


        /// <summary>
        /// Passes the full grid from GetGrid along with the store's statistics and discrete table.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingThematicColorsConvertedToContinuousColors<T>(T rasterStore)
            where T : RasterStore, new()
        {
            return CreateBitmapUsingThematicColorsConvertedToContinuousColors(rasterStore.GetGrid(),
                rasterStore.NullValue, rasterStore.ZStatistics, rasterStore.ColorTableList, rasterStore.RasterDataType);
        }

        /// <summary>
        /// Builds a ContinuousColorTables from the statistics and the discrete entries, then
        /// renders through the continuous path. Pixels are therefore colored by the 256-entry ramp
        /// rather than by exact entry matches.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingThematicColorsConvertedToContinuousColors(double[,] grid,
            double nullValue,
            DataStatistics dataStatistics, List<DiscreteColorTableEntry> colorTableList,
            RasterDataTypes rasterDataType)
        {
            return CreateBitmapUsingContinuousColors(grid, nullValue, dataStatistics,
                new ContinuousColorTables(dataStatistics, colorTableList, true), rasterDataType);
        }

        /// <summary>
        /// Extension form. A null store returns null instead of throwing, and the store's own
        /// statistics set the color range.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors<T>(this T rasterStore, bool freeze = true)
            where T : RasterStore, new()
        {
            return rasterStore == null
                ? null
                : CreateBitmapUsingContinuousColors((rasterStore as RasterStoreFast)?.Grid ?? rasterStore.GetGrid(),
                    rasterStore.NullValue, rasterStore.ZStatistics, rasterStore.ContinuousColorTable,
                    rasterStore.RasterDataType, freeze);
        }

        /// <summary>
        /// Lets the caller set the color range with zMin and zMax and supply the color tables,
        /// independent of the store's statistics; a null store returns null.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors<T>(T rasterStore, double zMin, double zMax,
    ContinuousColorTables continuousColorTables)
         where T : RasterStore, new()
        {
            return rasterStore == null
                ? null
                : CreateBitmapUsingContinuousColors((rasterStore as RasterStoreFast)?.Grid ?? rasterStore.GetGrid(),
                    rasterStore.NullValue, zMin, zMax, continuousColorTables,
                    rasterStore.RasterDataType);
        }

        
        /// <summary>
        /// Overrides only the statistics used for scaling; the grid, null value and ramp come from
        /// the store.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors<T>(T rasterStore, DataStatistics dataStatistics)
            where T : RasterStore, new()
        {
            return CreateBitmapUsingContinuousColors(rasterStore.GetGrid(), rasterStore.NullValue, dataStatistics,
                rasterStore.ContinuousColorTable, rasterStore.RasterDataType);
        }



        /// <summary>
        /// Forwards the Minimum and Maximum of the statistics as the color range.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors(double[,] zValueArray, double nullValue,
            DataStatistics dataStatistics, ContinuousColorTables continuousColorTables, RasterDataTypes rasterDataType,
            bool freeze = true)
        {
            return CreateBitmapUsingContinuousColors(zValueArray, nullValue, dataStatistics.Minimum, dataStatistics.Maximum, continuousColorTables, rasterDataType, freeze);
        }

        /// <summary>
        /// Shows a nonblocking message and returns null when any failure is caught, so every caller
        /// must handle a null bitmap. ARGBByte grids go to CreateBitmapFromARGBByteValues; every
        /// other type is mapped linearly onto ramp indices 1 to 255.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors(double[,] zValueArray, double nullValue,
            double minimum, double maximum, ContinuousColorTables continuousColorTables, RasterDataTypes rasterDataType,
            bool freeze = true)
        {
            try
            {
                return RunWith.RetryIfRunsOutOfMemory(() =>
                {
                    var columnCount = zValueArray.GetLength(0);
                    var rowCount = zValueArray.GetLength(1);

                    const int bytesPerPixel = 4;
                    var colorArrayRowByteCount = columnCount * bytesPerPixel;
                    var colorArray = new byte[colorArrayRowByteCount * rowCount];

                    WriteableBitmap wb;

                    var rect = new Int32Rect(0, 0, columnCount, rowCount);

                    // Cells of this type already carry packed color values, as ToRasterStore
                    // writes them, so no ramp is applied.
                    if (rasterDataType == RasterDataTypes.ARGBByte)
                    {
                        wb = zValueArray.CreateBitmapFromARGBByteValues(nullValue, freeze);
                    }
                    else
                    {
                        (wb, colorArrayRowByteCount, colorArray, rect, var _) =
                            generateBitmapToDrawOn(columnCount, rowCount, PixelFormats.Pbgra32);

                        var stats_Minimum = minimum;
                        var stats_Range = maximum - minimum;

                        // Index 0 is reserved for transparency and the scaling below never selects
                        // it, so data cells always get an opaque ramp color from indices 1 to 255.
                        var byteColorArray = new Color[256]; // 0 is transparent
                        byteColorArray[0] = Color.FromArgb(0, 0, 0, 0);
                        // Reads ramp positions 1 to 255 of each channel table and casts them to
                        // byte.
                        for (int i = 1; i < 256; i++)
                        {
                            byteColorArray[i] = Color.FromArgb(255, 
                                (byte)continuousColorTables.ColorTableRed[i], 
                                (byte)continuousColorTables.ColorTableGreen[i], 
                                (byte)continuousColorTables.ColorTableBlue[i]);
                        }


                        Parallel.For(0, columnCount, x =>
                        {
                            for (var y = 0; y < rowCount; y++)
                            {
                                var zval = zValueArray[x, y];
                                if (zval == nullValue)
                                {
                                    writeColorToBgraColorArray(_transparentColor, colorArray, x, y, bytesPerPixel, columnCount);
                                    continue;
                                }
                                // The index is 1 + (int)(254 * (zval - min) / range), clamped to
                                // 1..255, and a zero range gives the middle entry 128. Example
                                // with minimum 0 and maximum 100: zval 50 gives 1 + 127 = 128,
                                // zval 100 gives 255, and zval -20 computes -49 and is clamped to
                                // 1.
                                var c = byteColorArray[stats_Range == 0
                                    ? 128
                                    : Math.Max(1, Math.Min(byteColorArray.Length - 1, 1 + (int)((byteColorArray.Length - 2.0) * (zval - stats_Minimum) / stats_Range)))];

                                writeColorToBgraColorArray(c, colorArray, x, y, bytesPerPixel, columnCount);
                            } // end for y
                        });

                        //force the WB to use the pixels
                        wb.WritePixels(rect, colorArray, colorArrayRowByteCount, 0);

                        // Freeze the WB since they are expensive to create.
                        if (freeze)
                            wb.Freeze();

                    }

                    return wb;
                });

            }
            catch (OutOfMemoryException)
            {
                // An out-of-memory failure from the rendering block only produces a message here
                // and then falls through to return null.
                MessageBoxHelper.ShowNonblocking(_("There was insufficient memory available to complete this operation. Try closing some applications and trying again..."));
            }
            catch (AggregateException e) when (e.InnerExceptions.Any())
            {
                // Parallel.For wraps exceptions thrown inside its tasks in an AggregateException.
                // The message reports the count but only the first inner message. An
                // AggregateException with no inner exceptions fails this filter and lands in the
                // general handler.
                MessageBoxHelper.ShowNonblocking(_("There were {0} errors while attempting to map data.", e.InnerExceptions.Count) + Environment.NewLine + e.InnerExceptions.First().Message);
                Telemetry.TrackException(e);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowNonblocking(_("There was an error while attempting to map data.") + Environment.NewLine + ex.Message);
                Telemetry.TrackException(ex);
            }

            // Reached only after one of the handlers above has run.
            return null;
        }

        /// <summary>
        /// Creates a 96-DPI bitmap with no palette and a tightly packed byte buffer of the same
        /// size. It also returns the row stride, the full-image rect and the bytes per pixel that
        /// the fill loops and WritePixels need.
        /// </summary>
        private static (WriteableBitmap wb, int colorArrayRowByteCount, byte[] colorArray, Int32Rect rect, int bytesPerPixel)
            generateBitmapToDrawOn(int pixelWidth, int pixelHeight, PixelFormat format)
        {
            // run this memory intensive code with retry - in case we are on a new thread and an OutOfMemory exception is going to happen, fail quickly instead of hanging
            var wb = RunWith.RetryIfRunsOutOfMemory(() => new WriteableBitmap(pixelWidth, pixelHeight, 96, 96,
                format, null));

            // Rounds bits up to whole bytes: 32 bits gives 4, 24 gives 3.
            var bytesPerPixel = (wb.Format.BitsPerPixel + 7) / 8; //supports values not divisible by 8
            // Rows have no padding: a 100-pixel Pbgra32 row is 400 bytes, and the same value is
            // the stride later passed to WritePixels.
            var colorArrayRowByteCount = wb.PixelWidth * bytesPerPixel;
            var colorArray = new byte[colorArrayRowByteCount * wb.PixelHeight];

            var rect = new Int32Rect(0, 0, wb.PixelWidth, wb.PixelHeight);
            return (wb, colorArrayRowByteCount, colorArray, rect, bytesPerPixel);
        }

        /// <summary>
        /// Writes one pixel in B, G, R, A byte order starting at offset and returns the offset just
        /// past it, so successive calls fill consecutive pixels.
        /// </summary>
        static int writeColorToColorArray(CommonLib.HelperCode.ByteColor c, byte[] bitmapColorArray, int offset)
        {
            bitmapColorArray[offset++] = c.B;
            bitmapColorArray[offset++] = c.G;
            bitmapColorArray[offset++] = c.R;
            bitmapColorArray[offset++] = c.A;
            return offset;
        }

        /// <summary>
        /// Does the same sequential BGRA write for a WPF Color.
        /// </summary>
        static int writeColorToColorArray(Color c, byte[] bitmapColorArray, int offset)
        {
            bitmapColorArray[offset++] = c.B;
            bitmapColorArray[offset++] = c.G;
            bitmapColorArray[offset++] = c.R;
            bitmapColorArray[offset++] = c.A;
            return offset;
        }

        /// <summary>
        /// Computes a row-major byte offset from column-major coordinates: with columnCount 100, x
        /// 3, y 2 and 4 bytes per pixel, the pixel starts at (2*100 + 3)*4 = 812. Formats with
        /// fewer than 4 bytes per pixel are rejected because four bytes are written per pixel.
        /// </summary>
        static void writeColorToBgraColorArray(Color color, byte[] bitmapColorArray,
            int x, int y, int bytesPerPixel, int columnCount)
        {
            if (bytesPerPixel < 4)
                throw new FormatException(
                    "Only images with 4 or more bytes per pixel are currently supported. Please report to support.");

            var offset = (y * columnCount + x) * bytesPerPixel;
            bitmapColorArray[offset++] = color.B;
            bitmapColorArray[offset++] = color.G;
            bitmapColorArray[offset++] = color.R;
            bitmapColorArray[offset++] = color.A;
        }

        /// <summary>
        /// Does the positional BGRA write for a ByteColor, with the same offset formula and the
        /// same 4-byte minimum.
        /// </summary>
        static void writeColorToColorArray(CommonLib.HelperCode.ByteColor color, byte[] bitmapColorArray,
            int x, int y, int bytesPerPixel, int columnCount)
        {
            if (bytesPerPixel < 4)
                throw new FormatException(
                    "Only images with 4 or more bytes per pixel are currently supported. Please report to support.");

            var offset = (y * columnCount + x) * bytesPerPixel;
            bitmapColorArray[offset++] = color.B;
            bitmapColorArray[offset++] = color.G;
            bitmapColorArray[offset++] = color.R;
            bitmapColorArray[offset++] = color.A;
        }

        /// <summary>
        /// Byte rasters are shifted up by one, so byte 0 becomes 1 and 255 becomes 256; other types
        /// are scaled by BitmapHelpers.ScaledValue with the statistics. Any exception is sent to
        /// telemetry and int.MinValue is returned, which is how callers can spot a failure.
        /// </summary>
        public static int ScaledValue(double value, DataStatistics stats, RasterDataTypes rasterDataType)
        {
            var scaledByte = int.MinValue;
            try
            {
                if (rasterDataType == RasterDataTypes.Byte)
                {
                    scaledByte = (int) value + 1;
                }
                else
                {
                    scaledByte = BitmapHelpers.ScaledValue(value, stats);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
            }
            return scaledByte;
        }
        
        /// <summary>
        /// Renders the store with Raster2Bitmap and converts the WriteableBitmap to a
        /// System.Drawing.Image through its ToBitmap extension.
        /// </summary>
        public static System.Drawing.Image Raster2Image(RasterStoreFast rasterStore)
        {
            return Raster2Bitmap(rasterStore).ToBitmap();
        }

        /// <summary>
        /// Alias for Raster2Bitmap.
        /// </summary>
        public static WriteableBitmap ToBitmap(this RasterStoreFast rasterStore, bool freeze = true) => Raster2Bitmap(rasterStore, freeze);
        public static WriteableBitmap Raster2Bitmap(this RasterStoreFast rasterStore, bool freeze = true)
        {
            // Both renderers are told not to freeze, so freezing is decided once below. The
            // continuous path can return null, hence the null-conditional Freeze.
            var bmp = (rasterStore.DiscreteColorTablesAreValid()) ? 
                CreateBitmapUsingThematicColors(rasterStore, false) : 
                CreateBitmapUsingContinuousColors(rasterStore, false);

            if (freeze)
            {
                bmp?.Freeze();
            }

            return bmp;
        }

        /// <summary>
        /// Draws gray grid lines every gridLinesSpacing map units and can label cell values at each
        /// grid point. With a spacing of zero or less, the bitmap is only frozen and returned.
        /// Drawing writes into bmp, so it must be unfrozen, for example from Raster2Bitmap with
        /// freeze false. The result may be a new, enlarged bitmap, so callers must use the return
        /// value.
        /// </summary>
        public static WriteableBitmap DrawGridLines(this RasterStoreFast rasterStore,WriteableBitmap bmp,double gridLinesSpacing = 0,bool drawText = true,bool freeze = true)
        {
            if (gridLinesSpacing > 0)
            {
                using (var context = bmp.GetBitmapContext())
                {
                    var scale = 1.0;
                    var minimumPixelWidth = 800;
                    var minimumPixelHeight = 1000;

                    // Small bitmaps are enlarged by a whole-number factor until both minimums are
                    // met. Example: 300 by 400 pixels gives max(1000/400, 800/300) = 2.67, rounded
                    // up to 3, so the bitmap becomes 900 by 1200 and the spacing triples.
                    var pixelWidthOrHeightHasTooFewPixelsToCalculateMaximumOfMinimumPixels = bmp.PixelWidth < minimumPixelWidth ||
                                                                             bmp.PixelHeight < minimumPixelHeight;
                    if (pixelWidthOrHeightHasTooFewPixelsToCalculateMaximumOfMinimumPixels)
                    {
                        scale = Math.Ceiling(Math.Max(minimumPixelHeight / (double) bmp.PixelHeight,
                            minimumPixelWidth / (double) bmp.PixelWidth));
                        bmp = bmp.Resize((int) (bmp.PixelWidth * scale), (int) (bmp.PixelHeight * scale),
                            WriteableBitmapExtensions.Interpolation.Bilinear);
                        gridLinesSpacing *= scale;
                        if (gridLinesSpacing <= 0)
                        {
                            throw new InvalidOperationException("Unable to draw raster due to unexpected condition");
                        }
                    }

                    // Each vertical line is drawn in segments ending at 3500, 7000, 21000 and so
                    // on, each end multiplied by the next counter value, with a final segment to
                    // the bottom edge. Horizontal lines are split the same way along the width.
                    // Bitmaps under 3500 pixels get a single segment.
                    var d = 3500;
                    // The pixel step is the spacing, already multiplied by scale, divided by the
                    // cell width: a 10-unit spacing over 2-unit cells at scale 3 draws a line
                    // every 15 pixels.
                    for (double x = 0; x < bmp.PixelWidth; x += gridLinesSpacing / rasterStore.CellWidth)
                    {
                        var e1 = d;
                        var i = 1;
                        var k = 0;
                        while (e1 < bmp.PixelHeight)
                        {
                            bmp.DrawLine((int) x, k, (int) x, e1, Colors.Gray);
                            k = e1;
                            i++;
                            e1 *= i;
                        }

                        bmp.DrawLine((int) x, k, (int) x, bmp.PixelHeight, Colors.Gray);
                    }

                    // Uses <= so a line at the bottom edge is drawn when the step divides the
                    // height exactly.
                    for (double y = 0; y <= bmp.PixelHeight; y += gridLinesSpacing / rasterStore.CellHeight)
                    {
                        var e1 = d;
                        var i = 1;
                        var k = 0;
                        while (e1 < bmp.PixelWidth)
                        {
                            bmp.DrawLine(k, (int) y, e1, (int) y, Colors.Gray);
                            k = e1;
                            i++;
                            e1 *= i;
                        }

                        bmp.DrawLine(k, (int) y, bmp.PixelWidth, (int) y, Colors.Gray);
                    }

                    if (drawText)
                    {
                        var values = new List<(string txt, int x, int y)>();
                        // Steps here are counted in raster cells, so scale is divided back out;
                        // each label sits one pixel right of and below its scaled grid point.
                        for (double col = 0; col < rasterStore.ColumnCount; col += gridLinesSpacing / scale / rasterStore.CellWidth)
                        {
                            for (double row = 0; row < rasterStore.RowCount; row += gridLinesSpacing / scale / rasterStore.CellHeight)
                            {
                                var val = rasterStore?[(int) col, (int) row] ??
                                          rasterStore.GetGridCellValue((int) col, (int) row);
                                // Null cells get no label; other values are converted from meters
                                // to the chosen length units and printed with two decimals.
                                if (val != rasterStore.NullValue)
                                {
                                    val = Units.Meters2ChosenLengthUnits(val);
                                    values.Add((val.ToString("F2"), (int) (col * scale) + 1, (int) (row * scale) + 1));
                                }
                            }
                        }

                        if (values.Any())
                        {
                            // Starting at 20, the font shrinks one point at a time until the
                            // widest label fits in half the spacing minus 2, stopping at size 1
                            // even if labels still overflow.
                            var maxW = gridLinesSpacing * 0.5 - 2;
                            var fontSize = 20;
                            GlyphFont font;
                            while (true)
                            {
                                font = LetterGlyphTool.GetFont(new PortableFontDesc("Arial", fontSize));

                                if (values.Max(v => font.GetTextWidth(v.txt)) <= maxW || fontSize <= 1)
                                    break;
                                fontSize -= 1;
                            }

                            foreach (var (txt, x, y) in values)
                            {
                                // Draws black text over a nearly transparent white background.
                                bmp.DrawString(x, y, Colors.Black, Color.FromArgb(10, 255, 255, 255), font, txt);
                            }

                        }
                        else
                        {
                            // Reached when every sampled cell was null.
                            Telemetry.Error("No values. In Raster2Bitmap");
                        }

                    }
                }
            }


            // Freezes on request whether or not any lines were drawn.
            if (freeze)
            {
                bmp.Freeze();
            }

            return bmp;
        }

    

        /// <summary>
        /// Saves an png image of the current RasterStore.
        /// </summary>
        /// <param name="raster"></param>
        /// <param name="filename"></param>
        public static void SaveImageOfRasterStore(RasterStoreFast raster, string filename)
        {
            // Passes -1 for both minimum sizes and discards the size and bitmap outputs.
            SaveImageOfRasterStore(raster, filename, -1, -1, out var _, out var _, out var _);
        }

        public static void SaveImageOfRasterStore(RasterStoreFast rasterStore, string filename, int minWidth, int minHeight, out int width, out int height, out System.Windows.Media.Imaging.BitmapSource outputBitmap)
        {
            // Renders with Raster2Bitmap, which freezes by default, then hands the bitmap to
            // SaveImage with the requested minimums.
            Raster2Bitmap(rasterStore).SaveImage(filename, minWidth, minHeight, out width, out height, out outputBitmap);
        }

        /// <summary>
        /// Reprojects the store into a latitude/longitude grid with UtmGrid2LlGridNew, returns its
        /// bounds through the out parameters and PNG-encodes the rendered grid into a new
        /// MemoryStream. The stream is left positioned after the written data, so readers must set
        /// Position to 0 first.
        /// </summary>
        public static MemoryStream GetLlBitmapFromRasterStore<T>(this T rasterStore, out double north, out double south, out double west, out double east)
            where T : RasterStore, new()
        {
            var grid = new UtmGrid2LlGridNew();

            grid.CreateGrid(rasterStore, true);

            north = grid.MaxLat;
            south = grid.MinLat;
            west = grid.MinLon;
            east = grid.MaxLon;
            WriteableBitmap bitmap;
            if (rasterStore.DiscreteColorTablesAreValid())
            {
                // Discrete tables are blended into a continuous ramp here instead of being matched
                // exactly. Both branches apply the original store's statistics and null value to
                // the reprojected grid.
                bitmap = CreateBitmapUsingThematicColorsConvertedToContinuousColors(grid.LlGrid, rasterStore.NullValue, rasterStore.ZStatistics, rasterStore.ColorTableList, rasterStore.RasterDataType);
            }
            else
            {
                bitmap = CreateBitmapUsingContinuousColors(grid.LlGrid, rasterStore.NullValue, rasterStore.ZStatistics, rasterStore.ContinuousColorTable, rasterStore.RasterDataType);
            }

            var memoryStream = new MemoryStream();
            bitmap.PngEncoder().Save(memoryStream);
            return memoryStream;
        }

        /// <summary>
        /// Builds a Double raster with the given UTM placement and the default thermal ramp, then
        /// fills Grid according to the pixel format. Gray32Float pixels are taken as numbers
        /// directly, and so are Gray8 pixels, with 0 turned into NullValue. Any other format is
        /// read as colors and stored as an ARGBByte raster.
        /// </summary>
        public static RasterStoreFast ToRasterStore(this BitmapSource image, Rect envelope, int utmZone, string utmNs)
        {
            var rasterStoreFast = new RasterStoreFast()
            {
                RasterDataType = RasterDataTypes.Double,
                UTMNS = utmNs,
                UTMZone = utmZone,
                Envelope = envelope,
                ContinuousColorTable = ColorTablesLib.DefaultThermalContinuousColorTable()
            };
            if (image.Format == PixelFormats.Gray32Float)
            {
                rasterStoreFast.Grid = image.GetPixelsAsNumbers();
            }
            else if (image.Format == PixelFormats.Gray8)
            {
                rasterStoreFast.Grid = image.GetPixelsAsNumbers();
                GridHelpers.ReplaceValueInPlace(rasterStoreFast.Grid, 0, rasterStoreFast.NullValue);
            }
            else
            {
                // Each pixel with nonzero alpha is stored as the integer built from its Blue,
                // Green and Red bytes plus 255 for alpha; pixels with alpha 0 become NullValue. On
                // a little-endian machine, pure red gives bytes 0, 0, 255, 255, read as
                // 0xFFFF0000, which is -65536.
                var pixels = image.GetPixels();
                rasterStoreFast.RasterDataType = RasterDataTypes.ARGBByte;

                GC.Collect();

                var w = image.PixelWidth;
                var h = image.PixelHeight;
                double[,] grid;
                grid = rasterStoreFast.Grid = new double[w, h];

                for (var ind2 = 0; ind2 < h; ind2++)
                {
                    // Source pixels are row-major, so each row starts at ind2 * w, while the grid
                    // is indexed [column, row].
                    var ind2Temp = ind2 * w;
                    for (var ind1 = 0; ind1 < w; ind1++)
                    {
                        var thisPixel = pixels[ind2Temp + ind1];
                        if (thisPixel.Alpha == 0)
                        {
                            grid[ind1, ind2] = rasterStoreFast.NullValue;
                        }
                        else
                        {
                            var temp = new byte[] { thisPixel.Blue, thisPixel.Green, thisPixel.Red, 255 };
                            grid[ind1, ind2] = BitConverter.ToInt32(temp, 0);
                        }
                    } // end for ind1 loop
                } // end for ind2 loop

            }

            return rasterStoreFast;
        }

        /// <summary>
        /// Fully transparent black, written for every cell equal to the null value.
        /// </summary>
        static Color _transparentColor = Color.FromArgb(0, 0, 0, 0);
    }
}
