/*
 * Turns numeric grids and packed colour values into WPF bitmaps, reprojects georeferenced images
 * between latitude/longitude and UTM grids, and reads, loads, resizes, rotates and converts
 * images. The grid-to-bitmap methods share generateBitmapToDrawOn, which returns a bitmap, a flat
 * 4-byte-per-pixel buffer and its stride. Callers fill that buffer row by row through the
 * writeColor helpers, then copy it in with one WritePixels call. The reprojection methods work
 * backwards from each destination pixel centre to the nearest source pixel, so every output pixel
 * gets exactly one lookup and no holes appear. Several results are frozen so that other threads
 * can read them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
namespace CommonLib.HelperCode
{
    /// <summary>
    /// Used in reading or creating bitmaps
    /// </summary>
    public static class BitmapHelpers
    {
        /// <summary>
        /// Lower bound for the output pixel size in the UTM transforms. For example, a 10 m extent
        /// across 1000 source pixels would give 0.01 m pixels; the floor raises this to 0.1 m,
        /// giving a 100-pixel-wide result instead of 1000.
        /// </summary>
        private const double MINIMUM_OVERLAY_PIXEL_SIZE_METERS = 0.1;

        /// <summary>
        /// Writes each grid cell to its own computed position, so the visiting order does not
        /// matter. Returns null for a null grid. The format is premultiplied Pbgra32 and ByteColor
        /// values are written unchanged, so colours whose alpha is 0 with zero channels, or whose
        /// alpha is 255, display as intended.
        /// </summary>
        private static WriteableBitmap createBitmapFromByteColorGrid(ByteColor[,] colorGrid, bool freeze = true)
        {
            if (colorGrid == null) return null;
            // Dimension 0 is x (columns) and dimension 1 is y (rows); grid row y becomes pixel row
            // y counted from the top.
            int ySize = colorGrid.GetLength(1);
            int xSize = colorGrid.GetLength(0);

            // Define the image palette
            (WriteableBitmap bob, int stride, byte[] Pixels1d, System.Windows.Int32Rect rect, int BytesPerPixel) = generateBitmapToDrawOn(xSize, ySize, System.Windows.Media.PixelFormats.Pbgra32);

            for (int y = 0; y < ySize; y++) // Write rows
            {
                for (int x = 0; x < xSize; x++) //Write columns
                {
                    // With 4 bytes per pixel and a stride of xSize*4 there is no row padding, so
                    // (y*xSize + x)*4 is the pixel's byte offset. For example, x=2, y=1 in a
                    // 10-wide grid lands at byte 48.
                    writeColorToColorArray(colorGrid[x, y], Pixels1d, x, y, BytesPerPixel, xSize);
                }
            }

            // One bulk copy into the bitmap after the buffer is complete, rather than per-pixel
            // writes.
            bob.WritePixels(rect, Pixels1d, stride, 0);
            // A frozen bitmap can no longer be changed, but it can be used from other threads;
            // pass freeze=false to keep it writable.
            if (freeze) bob.Freeze();

            return bob;
        }

        /// <summary>
        /// Colours each z value with colorScaler and writes pixels sequentially with a running byte
        /// index i. Because the buffer has no padding, that index stays aligned with row-major
        /// x-inner order. NaN and infinite cells become white.
        /// </summary>
        public static System.Windows.Media.Imaging.WriteableBitmap CreateBitmap(double[,] zValueArray, GradedColorScale colorScaler)
        {
            // Running byte offset into Pixels1d; it advances by exactly 4 for every cell in both
            // branches, so it always points at the next pixel.
            int i = 0;
            int ySize = zValueArray.GetLength(1);
            int xSize = zValueArray.GetLength(0);
            (System.Windows.Media.Imaging.WriteableBitmap bob, int stride, byte[] Pixels1d, System.Windows.Int32Rect rect, int BytesPerPixel) = generateBitmapToDrawOn(xSize, ySize, System.Windows.Media.PixelFormats.Bgr32);
            for (int y = 0; y < ySize; y++) // Write rows
            {
                for (int x = 0; x < xSize; x++) //Write columns
                {
                    // Bgr32 ignores the fourth byte, so the 0 written as alpha has no visible
                    // effect; these cells show as white.
                    if (double.IsNaN(zValueArray[x, y]) || double.IsInfinity(zValueArray[x, y]))
                    {
                        Pixels1d[i++] = 255; //BLUE
                        Pixels1d[i++] = 255; // GREEN
                        Pixels1d[i++] = 255; // RED
                        Pixels1d[i++] = 0; // Alpha
                    }
                    else
                        i = writeColorToColorArray(colorScaler.GetYieldColor(zValueArray[x, y]), Pixels1d, i);
                }
            }

            bob.WritePixels(rect, Pixels1d, stride, 0);
            // Freezing makes the bitmap read-only and usable from threads other than the creating
            // one.
            bob.Freeze();

            return bob;
        }

        /// <summary>
        /// Produces the same pixel layout and NaN/infinity handling as CreateBitmap: row-major, y=0
        /// at the top, invalid cells white, and a frozen result.
        /// </summary>
        public static System.Windows.Media.Imaging.WriteableBitmap CreateLlBitmap(double[,] zValueArray,
            GradedColorScale colorScaler)
        {
            // Byte offset that advances 4 per cell, in step with the nested loops.
            int i = 0;
            int xSize = zValueArray.GetLength(0);
            int ySize = zValueArray.GetLength(1);
            (System.Windows.Media.Imaging.WriteableBitmap bob, int stride, byte[] Pixels1d, System.Windows.Int32Rect rect,
                int BytesPerPixel) = generateBitmapToDrawOn(xSize, ySize, System.Windows.Media.PixelFormats.Bgr32);
            for (int y = 0; y < ySize; y++) // Write rows
            {
                for (int x = 0; x < xSize; x++) //Write columns
                {
                    if (double.IsNaN(zValueArray[x, y]) || double.IsInfinity(zValueArray[x, y]))
                    {
                        Pixels1d[i++] = 255; //BLUE
                        Pixels1d[i++] = 255; // GREEN
                        Pixels1d[i++] = 255; // RED
                        Pixels1d[i++] = 0; // Alpha
                    }
                    else
                        i = writeColorToColorArray(colorScaler.GetYieldColor(zValueArray[x, y]), Pixels1d, i);
                }
            }

            bob.WritePixels(rect, Pixels1d, stride, 0);
            bob.Freeze();

            return bob;
        }
        /// <summary>
        /// Downloads an image, decodes it with System.Drawing, and converts it to a frozen
        /// BitmapSource. Freezing lets the result be handed back across the await to a thread other
        /// than the one that built it.
        /// </summary>
        public static async Task<BitmapSource> GetBitmapSourceFromURLAsync(string url, CancellationToken token = default)
        {
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = await client.GetAsync(url, token);
                // Throws for any non-success HTTP status, before any decoding is attempted.
                response.EnsureSuccessStatusCode();
                using (var image = Image.FromStream(await response.Content.ReadAsStreamAsync()))
                using (var bitmap = new Bitmap(image))
                {
                    var bitmapSource = bitmap.ToBitmapSource();
                    bitmapSource.Freeze();
                    return bitmapSource;
                }
            }
        }

        /// <summary>
        /// Move through stored color values in order to draw the bitmap. Y values need to be reversed since they are drawn from top to bottom
        /// Written to take 4 bytes per pixel to accommodate alpha channel.
        /// </summary>
        /// <param name="zValueArray"></param>
        /// <param name="nullValue"></param>
        /// <param name="freeze"></param>
        /// <returns></returns>
        public static WriteableBitmap CreateBitmapFromARGBByteValues(this double[,] zValueArray, double nullValue, bool freeze = true)
        {
            // Treats each z value as a packed 0xRRGGBB integer and builds a ByteColor grid, then
            // hands it to createBitmapFromByteColorGrid.
            int xSize = zValueArray.GetLength(0);
            int ySize = zValueArray.GetLength(1);
            var colorGrid = new ByteColor[xSize, ySize];

            ByteColor transparentByteColor = new ByteColor(0, 0, 0, 0);
            // Define the image palette
            Parallel.For(0, xSize, x =>
            {
                for (int y = 0; y < ySize; y++)
                {
                    // The double is truncated toward zero before the comparisons. For example,
                    // -9999.7 becomes -9999, so only integral nullValue values can ever match.
                    int mask = (int)(zValueArray[x, y]);
                    // The int is widened to double for this comparison. Cells equal to nullValue
                    // and cells equal to 0 both become fully transparent.
                    if (mask == nullValue)
                        colorGrid[x, y] = transparentByteColor;
                    else if (mask == 0)
                        colorGrid[x, y] = new ByteColor(0, 0, 0, 0);
                    else
                        colorGrid[x, y] = new ByteColor(a: 255,
                                                        r: (byte)(mask >> 16),
                                                        g: (byte)(mask >> 8),
                                                        b:  (byte)mask);
                }
            });
            return createBitmapFromByteColorGrid(colorGrid, freeze);
        }

        /// <summary>
        /// Creates a 96-dpi bitmap in the requested format through RunWith.RetryIfRunsOutOfMemory,
        /// plus a zeroed buffer sized for it. BytesPerPixel rounds bits up to whole bytes: 32 bits
        /// gives 4. Stride is width*BytesPerPixel with no padding; a 100-pixel-wide image has a
        /// stride of 400 and a buffer of 400*height bytes.
        /// </summary>
        private static (WriteableBitmap bob, int stride, byte[] Pixels1d, System.Windows.Int32Rect rect, int BytesPerPixel) generateBitmapToDrawOn(int pixelWidth, int pixelHeight, System.Windows.Media.PixelFormat format)
        {
            WriteableBitmap bob = RunWith.RetryIfRunsOutOfMemory(()=>new WriteableBitmap(pixelWidth, pixelHeight, 96d, 96d, format, null));
            int BytesPerPixel = (bob.Format.BitsPerPixel + 7) / 8;
            int stride = bob.PixelWidth * BytesPerPixel;
            byte[] Pixels1d = new byte[stride * bob.PixelHeight];
            System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, bob.PixelWidth, bob.PixelHeight);
            return (bob, stride, Pixels1d, rect, BytesPerPixel);
        }

        /// <summary>
        /// Sequential writer: stores B, G, R, A starting at offset and returns offset+4, so callers
        /// can chain it across a row.
        /// </summary>
        private static int writeColorToColorArray(ByteColor c, byte[] bitmapColorArray, int offset)
        {
            bitmapColorArray[offset++] = c.B; //BLUE
            bitmapColorArray[offset++] = c.G; // GREEN
            bitmapColorArray[offset++] = c.R; // RED
            bitmapColorArray[offset++] = c.A; // Alpha
            return offset;
        }

        /// <summary>
        /// Same as the ByteColor overload, but for a WPF Color; it also returns the offset just
        /// past the pixel.
        /// </summary>
        private static int writeColorToColorArray(System.Windows.Media.Color c, byte[] bitmapColorArray, int offset)
        {
            bitmapColorArray[offset++] = c.B; //BLUE
            bitmapColorArray[offset++] = c.G; // GREEN
            bitmapColorArray[offset++] = c.R; // RED
            bitmapColorArray[offset++] = c.A; //alpha

            return offset;
        }

        /// <summary>
        /// Position-based writer: the offset is computed from x, y and the column count, assuming
        /// no row padding. It rejects formats narrower than 4 bytes because it always writes four.
        /// </summary>
        private static void writeColorToBgraColorArray(System.Windows.Media.Color color, byte[] bitmapColorArray, int x, int y, int bytesPerPixel, int columnCount)
        {
            if (bytesPerPixel < 4)
                throw new FormatException("Only images with 4 or more bytes per pixel are currently supported. Please report to support.");
            int offset = (y * columnCount + x) * bytesPerPixel;
            bitmapColorArray[offset++] = color.B; //BLUE
            bitmapColorArray[offset++] = color.G; // GREEN
            bitmapColorArray[offset++] = color.R; // RED
            bitmapColorArray[offset++] = color.A; //alpha
        }

        /// <summary>
        /// Used by createBitmapFromByteColorGrid. Throws FormatException before writing when
        /// bytesPerPixel &lt; 4, because four bytes are always written.
        /// </summary>
        private static void writeColorToColorArray(ByteColor color, byte[] bitmapColorArray, int x, int y, int bytesPerPixel, int columnCount)
        {
            if (bytesPerPixel < 4)
                throw new FormatException("Only images with 4 or more bytes per pixel are currently supported. Please report to support.");
            int offset = (y * columnCount + x) * bytesPerPixel;
            bitmapColorArray[offset++] = color.B; //BLUE
            bitmapColorArray[offset++] = color.G; // GREEN
            bitmapColorArray[offset++] = color.R; // RED
            bitmapColorArray[offset++] = color.A; //alpha

        }

        /// <summary>
        /// Maps value linearly from [min, min+range] onto 1..255. value=min gives 1,
        /// value=min+range gives 255, and value=min+range/2 gives 1+127=128. A range whose
        /// magnitude is below 0.0001 returns the midpoint 128 instead of dividing by a near-zero
        /// number.
        /// </summary>
        public static int ScaledValue(double value, double range, double min)
        {
            if (Math.Abs(range) < .0001)
                return 128;
            // The intermediate result is clamped to ±1,000,000 so that values far outside the
            // range cannot overflow the int conversion; results outside 1..255 are still possible.
            double scaledNum = 1 + Math.Max(-1000000, Math.Min(1000000, (((254 * (value - min)) / range))));
            // Convert.ToInt32 rounds to the nearest integer, with ties going to the even integer.
            return Convert.ToInt32(Math.Max(int.MinValue, Math.Min(int.MaxValue, scaledNum)));
        }

        public static int ScaledValue(double value, DataStatistics stats)
        {
            // Uses the statistics' range and minimum as the scaling bounds.
            return ScaledValue(value, stats.Range, stats.Minimum);
        }

        /// <summary>
        /// This function accepts a bitmap in Lat Lon, and transforms it into a UTM projection with the given extent. 
        /// This will calculate a target pixel size that is as large or larger as the source bitmap 
        /// in order to avoid star artifacts in the transformation.
        /// </summary>
        /// <param name="sourceBitmap"></param>
        /// <param name="extentLl"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNS"></param>
        /// <param name="rotation"></param>
        /// <returns></returns>
        public static (BitmapSource image, System.Windows.Rect extentUtm) TransformLlBitmapToUtm(this System.Windows.Media.Imaging.BitmapSource sourceBitmap, System.Windows.Rect extentLl, int utmZone, string utmNS, double rotation = 0)
        {
            // Both argument checks run before anything else is touched.
            if (sourceBitmap == null) throw new ArgumentNullException(nameof(sourceBitmap));
            if (string.IsNullOrEmpty(utmNS))
                throw new ArgumentException($"'{nameof(utmNS)}' cannot be null or empty.", nameof(utmNS));

            // The caller's bitmap is frozen in place when possible, so it becomes read-only after
            // this call.
            if (sourceBitmap.CanFreeze)
                sourceBitmap.Freeze();

            // The extent's centre is the pivot for the rotation applied in ConvertToUtm and for
            // the inverse rotation applied to every pixel below.
            System.Windows.Point rotationPoint = extentLl.GetCenter();
            System.Windows.Rect extentUtm = extentLl.ConvertToUtm(utmZone, utmNS, rotationPoint, rotation);
            // Size of one source pixel in degrees; this is used to turn a latitude/longitude back
            // into a source column and row.
            double pxWidthLon = extentLl.Width / sourceBitmap.PixelWidth;
            double pxHeightLat = extentLl.Height / sourceBitmap.PixelHeight;

            double pxWidthUtm = extentUtm.Width / sourceBitmap.PixelWidth;
            double pxHeightUtm = extentUtm.Height / sourceBitmap.PixelHeight;

            // Takes the larger of the UTM width and height per source pixel, so the output is
            // never finer than the source in either direction. For example, a 1000 m by 500 m
            // extent over 100x100 source pixels gives max(10, 5) = 10 m pixels and a 100x50
            // output.
            double pixelSize = Math.Max(MINIMUM_OVERLAY_PIXEL_SIZE_METERS, Math.Max(pxWidthUtm, pxHeightUtm));
            double halfPixel = 0.5 * pixelSize;
            int xPix = (int)Math.Round(extentUtm.Width / pixelSize);
            int yPix = (int)Math.Round(extentUtm.Height / pixelSize);

            // Output rows are packed with whole-byte rounding and use the source's pixel format,
            // so output pixels can be copied byte for byte from the source.
            int rawStride = ((xPix * sourceBitmap.Format.BitsPerPixel) + 7) / 8;
            byte[] rawImage = new byte[rawStride * yPix];

            int sourceStride = ((sourceBitmap.PixelWidth * sourceBitmap.Format.BitsPerPixel) + 7) / 8;
            byte[] sourcePixels = new byte[(sourceBitmap.PixelHeight) * sourceStride];
            sourceBitmap.CopyPixels(sourcePixels, sourceStride, 0);

            // Each parallel iteration fills one output row, writing only from y*rawStride onward,
            // so rows never overlap. sourcePixels is only read.
            int bytesPerPixel = sourceBitmap.Format.BitsPerPixel / 8;
            Parallel.For(0, yPix, y =>
            {
                int redArrayOffset = y * rawStride;
                for (int x = 0; x < xPix; x++)
                {
                    // Centre of output pixel (x, y). Row 0 starts at extentUtm.Bottom (the largest
                    // northing) and moves down by one pixel per row, so the image is north-up.
                    System.Windows.Point utmPoint = new System.Windows.Point(
                        extentUtm.X + (x * pixelSize) + halfPixel,
                        extentUtm.Bottom - (y * pixelSize) - halfPixel);

                    // Inverse mapping: the destination pixel centre goes back to
                    // latitude/longitude and is then rotated by -rotation around the same pivot,
                    // which undoes the rotation applied to the extent.
                    System.Windows.Point latLon = CoordsConvert.ConvertUtmToLl(utmPoint, utmZone, utmNS);
                    System.Windows.Point latLonRotated = rotation == 0 ? latLon :
                                                                         latLon.HaversineRotatePointAroundPoint(
                                                                                    rotationPoint, -rotation);

                    // Nearest-neighbour source index. The -0.5 makes a pixel centre map to its own
                    // index: a latitude half a pixel below extentLl.Bottom gives 0.5-0.5, which
                    // rounds to row 0.
                    int sourceX = (int)Math.Round(((latLonRotated.X - extentLl.X) / pxWidthLon) - 0.5);
                    int sourceY = (int)Math.Round(((extentLl.Bottom - latLonRotated.Y) / pxHeightLat) - 0.5);

                    // Points that fall outside the source get 255 in every byte. For 4-byte
                    // formats that is opaque white, which MakeTransparent below turns transparent.
                    if ((sourceX < 0) ||
                        (sourceX >= sourceBitmap.PixelWidth) ||
                        (sourceY < 0) ||
                        (sourceY >= sourceBitmap.PixelHeight))
                    {
                        for (int channel = 0; channel < bytesPerPixel; channel++)
                        {
                            rawImage[redArrayOffset++] = 255;
                        }
                    }
                    else
                    {
                        // Copies the whole source pixel, all bytesPerPixel bytes, unchanged.
                        int sourceOffset = (sourceY * sourceStride) + (bytesPerPixel * sourceX);
                        for (int channel = 0; channel < bytesPerPixel; channel++)
                        {
                            rawImage[redArrayOffset++] = sourcePixels[sourceOffset++];
                        }
                    }
                }
            });

            // The raw buffer is wrapped with the source's format, dpi and palette, then converted
            // to a System.Drawing bitmap so MakeTransparent can be applied.
            System.Drawing.Bitmap resultInDrawing =
                BitmapExtensions.ToBitmap(BitmapSource.Create(
                                                              xPix,
                                                              yPix,
                                                              sourceBitmap.DpiX,
                                                              sourceBitmap.DpiY,
                                                              sourceBitmap.Format,
                                                              sourceBitmap.Palette,
                                                              rawImage,
                                                              rawStride));
            // Every opaque white pixel becomes transparent, including white pixels copied from the
            // source, not only the fill outside its bounds.
            resultInDrawing.MakeTransparent(System.Drawing.Color.FromArgb(alpha: 255, red: 255, green: 255, blue: 255));
            var result = resultInDrawing.ToBitmapSource();
            result.Freeze();
            // The intermediate System.Drawing bitmap is disposed only after the frozen
            // BitmapSource has been made from it.
            resultInDrawing.Dispose();
            return (result, extentUtm);
        }

        /// <summary>
        /// This function accepts a bitmap in Lat Lon, and transforms it into a UTM projection with the given extent. 
        /// This will calculate a target pixel size that is as large or larger as the source bitmap 
        /// in order to avoid star artifacts in the transformation.
        /// </summary>
        /// <param name="sourceBitmap"></param>
        /// <param name="extentLl"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNS"></param>
        /// <param name="rotation"></param>
        /// <returns></returns>
        public static (BitmapSource image, System.Windows.Rect extentUtm) TransformLlBitmapToUtm(this System.Drawing.Bitmap sourceBitmap, System.Windows.Rect extentLl, int utmZone, string utmNS, double rotation = 0)
        {
            if (sourceBitmap == null) throw new ArgumentNullException(nameof(sourceBitmap));
            if (string.IsNullOrEmpty(utmNS))
                throw new ArgumentException($"'{nameof(utmNS)}' cannot be null or empty.", nameof(utmNS));

            // Converts to a BitmapSource and delegates to the BitmapSource overload. The arguments
            // are checked first, so invalid input is rejected before the conversion runs.
            return TransformLlBitmapToUtm(sourceBitmap.ToBitmapSource(),extentLl,utmZone,utmNS,rotation);
        }

        /// <summary>
        /// This function accepts a bitmap in one UTM zone, and transforms it into a different UTM zone. 
        /// This will calculate a target pixel size that is as large or larger as the source bitmap 
        /// in order to avoid star artifacts in the transformation.
        /// </summary>
        /// <param name="sourceBitmap"></param>
        /// <param name="sourceExtentUtm"></param>
        /// <param name="sourceUtmZone"></param>
        /// <param name="sourceUtmNs"></param>
        /// <param name="destUtmZone"></param>
        /// <param name="destUmNs"></param>
        /// <returns></returns>
        public static (BitmapSource image, System.Windows.Rect extentUtm) TransformUtmBitmapToDifferentUtm(BitmapSource sourceBitmap, System.Windows.Rect sourceExtentUtm, int sourceUtmZone, string sourceUtmNs, int destUtmZone, string destUmNs)
        {
            if (sourceBitmap == null) throw new ArgumentNullException(nameof(sourceBitmap));
            if (string.IsNullOrEmpty(sourceUtmNs))
                throw new ArgumentException($"'{nameof(sourceUtmNs)}' cannot be null or empty.", nameof(sourceUtmNs));
            if (string.IsNullOrEmpty(destUmNs))
                throw new ArgumentException($"'{nameof(destUmNs)}' cannot be null or empty.", nameof(destUmNs));

            // When the zone and hemisphere already match, the input bitmap and extent are returned
            // as they are. The hemisphere strings are compared ordinally, so "N" and "n" count as
            // different.
            if (sourceUtmZone == destUtmZone && sourceUtmNs == destUmNs) return (sourceBitmap, sourceExtentUtm);
            
            // The destination extent comes from converting the source rectangle to
            // latitude/longitude and then to the destination zone.
            System.Windows.Rect destExtentUtm = sourceExtentUtm.ConvertToLL(sourceUtmZone, sourceUtmNs)
                                                               .ConvertToUtm(destUtmZone, destUmNs);
            double pxWidthSourceUtm = sourceExtentUtm.Width / sourceBitmap.PixelWidth;
            double pxHeightSourceUtm = sourceExtentUtm.Height / sourceBitmap.PixelHeight;

            // The destination extent is divided by the source pixel counts. Taking the larger of
            // width and height keeps output pixels at least as coarse as the source.
            double pixelWidthDestUtm  = destExtentUtm.Width / sourceBitmap.PixelWidth;
            double pixelHeightDestUtm = destExtentUtm.Height / sourceBitmap.PixelHeight;

            double pixelSize = Math.Max(MINIMUM_OVERLAY_PIXEL_SIZE_METERS, Math.Max(pixelWidthDestUtm, pixelHeightDestUtm));
            double halfPixel = 0.5 * pixelSize;
            int xPix = (int)Math.Round(destExtentUtm.Width / pixelSize);
            int yPix = (int)Math.Round(destExtentUtm.Height / pixelSize);

            int rawStride = ((xPix * sourceBitmap.Format.BitsPerPixel) + 7) / 8;
            byte[] rawImage = new byte[rawStride * yPix];

            int sourceStride = ((sourceBitmap.PixelWidth * sourceBitmap.Format.BitsPerPixel) + 7) / 8;
            byte[] sourcePixels = new byte[(sourceBitmap.PixelHeight) * sourceStride];
            sourceBitmap.CopyPixels(sourcePixels, sourceStride, 0);

            int bytesPerPixel = sourceBitmap.Format.BitsPerPixel / 8;
            // Runs row by row on the calling thread. Each row starts at y*rawStride, with output
            // row 0 at the top (largest northing).
            for (int y = 0; y < yPix; y++)
            {
                int arrayOffset = y * rawStride;
                for (int x = 0; x < xPix; x++)
                {
                    System.Windows.Point utmPoint = new System.Windows.Point(
                        destExtentUtm.X + (x * pixelSize) + halfPixel,
                        destExtentUtm.Bottom - (y * pixelSize) - halfPixel);
                    
                    // Round trip for each destination pixel centre: destination UTM to
                    // latitude/longitude, then to source-zone UTM, which gives the point to
                    // sample.
                    System.Windows.Point originalUtm = 
                        CoordsConvert.ConvertLlToUtm(CoordsConvert.ConvertUtmToLl(utmPoint, destUtmZone, destUmNs), sourceUtmZone, sourceUtmNs);

                    // Nearest source pixel; the -0.5 aligns pixel centres with their integer
                    // indices, as in the latitude/longitude transform.
                    int sourceX = (int)Math.Round(((originalUtm.X - sourceExtentUtm.X) / pxWidthSourceUtm) - 0.5);
                    int sourceY = (int)Math.Round(((sourceExtentUtm.Bottom - originalUtm.Y) / pxHeightSourceUtm) - 0.5);

                    if ((sourceX < 0) || 
                    (sourceX >= sourceBitmap.PixelWidth) || 
                    (sourceY < 0) || 
                    (sourceY >= sourceBitmap.PixelHeight))
                    {
                        // Points outside the source get 0 in every byte; for Bgra32 this is
                        // transparent black.
                        for (int channel = 0; channel < bytesPerPixel; channel++)
                        {
                            rawImage[arrayOffset++] = 0;
                        }
                    }
                    else
                    {
                        int sourceOffset = (sourceY * sourceStride) + (bytesPerPixel * sourceX);
                        for (int channel = 0; channel < bytesPerPixel; channel++)
                        {
                            rawImage[arrayOffset++] = sourcePixels[sourceOffset++];
                        }
                    }
                }
            }

            // The result is not frozen, unlike TransformLlBitmapToUtm, and no colour is made
            // transparent.
            return (BitmapSource.Create(
               xPix,
               yPix,
               sourceBitmap.DpiX,
               sourceBitmap.DpiY,
               sourceBitmap.Format,
               sourceBitmap.Palette,
               rawImage,
               rawStride), destExtentUtm);
        }

        /// <summary>
        /// Returns one PixelColor per pixel, in row-major order from the top-left pixel. Any format
        /// other than Bgra32 is first converted to Bgra32, so each pixel is read as 4 bytes and the
        /// stride is width*4.
        /// </summary>
        public static PixelColor[] GetPixels(this BitmapSource bitmap)
        {
            if (bitmap.Format == PixelFormats.Gray32Float)
            {
                bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Gray32Float, null, 0);
            }

            if (bitmap.Format != PixelFormats.Bgra32)
            {
                bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            }

            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            int bitsPerPixel = bitmap.Format.BitsPerPixel;
            int bytesPerPixel = bitsPerPixel / 8;
            int stride = ((width * bitsPerPixel) + 7) / 8;
            byte[] pixels = new byte[stride * height];
            PixelColor[] colorPixels = new PixelColor[pixels.Length / bytesPerPixel];
            bitmap.CopyPixels(pixels, stride, 0);
            Parallel.For(0, colorPixels.Length, i =>
            {
                // Preset to 255 so that, when only three bytes are copied, alpha stays opaque.
                byte[] colorOffsets = { 255, 255, 255, 255 };
                if (bytesPerPixel == 3)
                    System.Buffer.BlockCopy(pixels, i * 4, colorOffsets, 0, 3);
                else
                    System.Buffer.BlockCopy(pixels, i * 4, colorOffsets, 0, 4);

                // Memory order is B, G, R, A; the bytes are remapped into PixelColor's R, G, B, A
                // fields.
                colorPixels[i] = new PixelColor { Red = colorOffsets[2], Green = colorOffsets[1], Blue = colorOffsets[0], Alpha = colorOffsets[3] };
            });
            return colorPixels;
        }

        /// <summary>
        /// This will get the intensity pixel values of all of the bands within the source and
        /// copy them to a results array.  This allows the Z values to be read to numbers in the system.
        /// </summary>
        public static double[,] GetPixelsAsNumbers(this BitmapSource bitmapSource)
        {
            // Only single-channel grey formats are accepted; anything else throws a plain
            // Exception, not an ArgumentException.
            if (bitmapSource.Format != PixelFormats.Gray32Float && bitmapSource.Format != PixelFormats.Gray8)
            {
                throw new Exception("The bitmap must be formatted as PixelFormats.Gray32Float or PixelFormats.Gray8");
            }

            int width = bitmapSource.PixelWidth;
            int height = bitmapSource.PixelHeight;
            int bitsPerPixel = bitmapSource.Format.BitsPerPixel;
            int stride = ((width * bitsPerPixel) + 7) / 8;
            byte[] pixels = new byte[stride * height];
            double[,] colorPixels = new double[width, height];
            bitmapSource.CopyPixels(pixels, stride, 0);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Gray32Float pixels are 4-byte floats read at x*4 within the row; Gray8
                    // pixels are single bytes, giving 0..255. The result is indexed [x, y] with
                    // y=0 as the top row.
                    colorPixels[x, y] = bitmapSource.Format == PixelFormats.Gray32Float ?
                                        BitConverter.ToSingle(pixels,(y * stride) + (x * 4)) :
                                        pixels[(y * stride) + (x)];
                }
            }
            return colorPixels;
        }

        /// <summary>
        /// Transforms a bitmap based on the extents entered and what those extents should be re-written as
        /// </summary>
        /// <param name="img"></param>
        /// <param name="oldExtent"></param>
        /// <param name="newPixelSize"></param>
        /// <param name="newExtent"></param>
        /// <returns></returns>
        public static System.Windows.Media.Imaging.RenderTargetBitmap Resize(this BitmapSource img, System.Windows.Rect oldExtent, double newPixelSize, System.Windows.Rect newExtent)
        {
            // Draws img into a new pixel grid whose cells are newPixelSize wide. The offset and
            // size of the old extent are both expressed in new-pixel units. For example, old
            // (100,200,50,40), new (90,190,80,60) and size 2 give oldRect (5,5,25,20) on a 40x30
            // target.
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                // Y is offset from newExtent.Y without flipping, so positions follow the extents'
                // own Y direction.
                System.Windows.Rect oldRect = new System.Windows.Rect((oldExtent.X - newExtent.X) / newPixelSize, (oldExtent.Y - newExtent.Y) / newPixelSize,
                                                                      oldExtent.Width / newPixelSize, oldExtent.Height / newPixelSize);
                drawingContext.DrawImage(img, oldRect);
            }
            // The target size rounds up so that a partial last pixel is still included. Areas the
            // image does not cover stay transparent. Drawing coordinates are in 1/96-inch units,
            // so a DpiX other than 96 scales the drawn positions by DpiX/96.
            System.Windows.Media.Imaging.RenderTargetBitmap resizedImage = new RenderTargetBitmap((int)Math.Ceiling(newExtent.Width / newPixelSize),
                                                                                                   (int)Math.Ceiling(newExtent.Height / newPixelSize),
                                                                                                   img.DpiX, img.DpiY, PixelFormats.Pbgra32);
            resizedImage.Render(drawingVisual);
            return resizedImage;
        }

        /// <summary>
        /// Transforms a bitmap based on how they are placed on the map
        /// </summary>
        /// <param name="img"></param>
        /// <param name="oldExtent"></param>
        /// <param name="newExtent"></param>
        /// <returns></returns>
        public static RenderTargetBitmap ResizeByScreenCoordinate(this BitmapSource img, System.Windows.Rect oldExtent, System.Windows.Rect newExtent)
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                // The absolute differences of the bottom-left corners give offsets that are never
                // negative. For example, old (10,50) and new (4,60) give xCopy 6 and yCopy 10,
                // whichever corner lies further out.
                double xCopy = Math.Abs(oldExtent.BottomLeft.X - newExtent.BottomLeft.X);

                double yCopy = Math.Abs(oldExtent.BottomLeft.Y - newExtent.BottomLeft.Y);

                System.Windows.Rect oldRect = new System.Windows.Rect(xCopy, yCopy, oldExtent.Width, oldExtent.Height);

                drawingContext.DrawImage(img, oldRect);
            }
            // At 96 dpi one drawing unit is one pixel, so the target is newExtent's size rounded
            // up.
            RenderTargetBitmap resizedImage = new RenderTargetBitmap((int)Math.Ceiling(newExtent.Width), (int)Math.Ceiling(newExtent.Height), 96d, 96d, PixelFormats.Pbgra32);
            resizedImage.Render(drawingVisual);
            return resizedImage;
        }
        /// <summary>
        /// Angle given should be in clockwise rotation like a compass
        /// </summary>
        /// <param name="b">Image to rotate</param>
        /// <param name="Angle">Angle of rotation clockwise</param>
        /// <returns></returns>
        public static System.Drawing.Bitmap Rotate(this System.Drawing.Bitmap b, float Angle)
        {
            // Corners are taken relative to the centre so that rotating them gives the bounding
            // box of the rotated image.
            float halfWidth = b.Width / 2f;
            float halfHeight = b.Height / 2f;
            // The sign is flipped here, but only the box size uses this angle, and that size is
            // the same for either direction.
            float angleRadians = -(float)(Angle / 180d * Math.PI);
            PointF[] points = new PointF[]
          {
              new PointF(-halfWidth, -halfHeight),
              new PointF(halfWidth, -halfHeight),
              new PointF(halfWidth, halfHeight),
              new PointF(-halfWidth, halfHeight)
          };
            for (int i = 0; i < 4; i++)
            {
                PointF point = points[i]; var rotated = new System.Drawing.PointF
                (
                    (float)(point.X * Math.Cos(angleRadians) - point.Y * Math.Sin(angleRadians)),
                    (float)(point.X * Math.Sin(angleRadians) + point.Y * Math.Cos(angleRadians))
                );
                points[i] = rotated;
            }
            float minX = points[0].X;
            float maxX = minX;
            float minY = points[0].Y;
            float maxY = minY;
            for (int i = 1; i < 4; i++)
            {
                var point = points[i];
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
            // For example, 100x50 at 90° gives a 50x100 box. At 45° the box is (100+50)·0.7071 ≈
            // 106.07 each way, which rounds up to 107x107.
            var size = new System.Drawing.SizeF(maxX - minX, maxY - minY);
            var r = new System.Drawing.Bitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
            using (var gr = Graphics.FromImage(r))
            {
                // Transforms apply last-to-first to the drawing: the image is first centred on the
                // origin, then rotated by Angle (clockwise on this y-down surface), then moved to
                // the centre of the new canvas.
                gr.TranslateTransform(size.Width / 2f, size.Height / 2f);
                gr.RotateTransform(Angle);
                gr.TranslateTransform(-b.Width / 2f, -b.Height / 2f);
                gr.DrawImage(b, 0, 0);
            }
            // A new Bitmap is returned and the source is left unchanged; the caller owns the
            // result and must dispose it.
            return r;
        }

        public static WriteableBitmap LoadImage(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename)) throw new ArgumentException("Parameter was null or empty", nameof(filename));
            if (!File.Exists(filename)) throw new FileNotFoundException("File doesn't exist (" + filename + ")");
            WriteableBitmap result;
            // The extension test is case-insensitive, so "scan.Tif" also counts as a TIFF.
            if (Path.GetExtension(filename).ToUpperInvariant() == ".TIFF" || Path.GetExtension(filename).ToUpperInvariant() == ".TIF")
            {
                // Only the first frame of a multi-page TIFF is used. PreservePixelFormat keeps
                // formats such as Gray32Float or Gray8 intact, which GetPixelsAsNumbers requires.
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    result = new WriteableBitmap(new TiffBitmapDecoder(
                                              stream,
                                              System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                                              BitmapCacheOption.Default).Frames[0]);
            }
            else
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // Other formats are loaded through BitmapImage from a relative or absolute path.
                bitmapImage.UriSource = new Uri(filename, UriKind.RelativeOrAbsolute);
                bitmapImage.EndInit();
                result = new WriteableBitmap(bitmapImage);
            }
            // Freezing makes the loaded image read-only and usable from any thread.
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Decodes the bytes with System.Drawing and calls MakeTransparent on the result before
        /// returning it. The caller owns the returned Bitmap.
        /// </summary>
        public static Bitmap ByteArrayToBitmap(byte[] byteArray)
        {
            using (var ms = new MemoryStream(byteArray))
            {
                Bitmap img =  new Bitmap(ms);
                img.MakeTransparent();
                return img;
            }
        }

        /// <summary> The bitmap as the bytes of a PNG file. </summary>
        public static byte[] ToByteArray(this Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                // PNG keeps the alpha channel, so transparency set by MakeTransparent survives a
                // round trip through ByteArrayToBitmap.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static ImageSource BitmapFromUri(Uri source)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = source;
            // With OnLoad, the whole image is read when EndInit runs, so the source is not kept
            // open afterward. The result is not frozen.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>
        /// Fields are in R, G, B, A order, while bitmap memory is in B, G, R, A order; GetPixels
        /// does the reordering.
        /// </summary>
        public struct PixelColor
        {
            public byte Red;
            public byte Green;
            public byte Blue;
            public byte Alpha;
        }
    }
}
