/*
 * Turns the rasters produced by an import into georeferenced images, each with a colour-legend
 * strip drawn below the raster. The generic Create runs the import synchronously, renders every
 * raster through getBitmap into a frozen bitmap, and widens the extent downward so that the added
 * strip is covered in map units. Because Create is an iterator, the import and its error checks
 * run only when the result is first enumerated.
 */
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GeoImageLib.GeoImages
{
    public class IImportBasedGeoImage : GeoImage
    {
        /// <summary>
        /// Even the ICanScan check and the thrown import errors are deferred until enumeration,
        /// since this is a yield-based iterator.
        /// </summary>
        internal static IEnumerable<T> Create<T>(IImport import, string filename) where T : GeoImage, new()
        {
            if (import is ICanScan)
                throw new InvalidOperationException("Developer warning - you probably can't use this type as ICanScan normally means user imput is required");

            // Blocks on the asynchronous import by reading Result.
            var results = import.Import(filename).Result;

            if(!string.IsNullOrWhiteSpace(results.ErrorMessage))
            {
                throw new Exception(results.ErrorMessage);
            }
            
            // A null Rasters collection yields no images rather than failing.
            var rasters = results.Rasters?.Select(r => r.Raster) ?? Enumerable.Empty<RasterStoreFast>();

            foreach (var r in rasters)
            {
                const int legendHeight = 35;

                var bm = getBitmap(r, legendHeight);

                // Converts the legend's pixel height into map units. For a 200-pixel raster
                // (bm.Height 235) spanning 1000 units: 200/1000 = 0.2 pixels per unit, so delta =
                // 35/0.2 = 175.
                double delta = legendHeight / ((bm.Height - legendHeight) / r.Envelope.Height);

                yield return new T()
                {
                    Bitmap = bm,
                    Extent = new Rect(r.Envelope.X, r.Envelope.Y - delta, r.Envelope.Width, r.Envelope.Height + delta),
                    UtmNS = r.UTMNS,
                    UtmZone = r.UTMZone
                };
            }
        }


        private static WriteableBitmap getBitmap(RasterStoreFast raster, int legendHeight)
        {
            // Fills in a default colour table on the raster itself, which changes the caller's
            // raster, so that the legend always has colours.
            if (raster.ContinuousColorTable.IsDefault())
                raster.ContinuousColorTable = ColorTablesLib.DefaultGreenToRedContinuousColorTable();

            var rasterBitmap = MapLib.RasterBitmapHelpers.ToBitmap(raster, true);

            var legendBitmap = raster.ContinuousColorTable.createBitmap();

            var drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                // Draw the bitmap and the legend below it
                dc.DrawImage(rasterBitmap, new Rect(0, 0, rasterBitmap.Width, rasterBitmap.Height));
                dc.DrawImage(legendBitmap, new Rect(0, rasterBitmap.Height, rasterBitmap.Width, legendHeight));

                // Create some text to draw
                var textHeight = legendHeight / 5;
                // Integer division gives textHeight 7, so the font size is 35 - 14 = 21.
                var typeFaceSize = legendHeight - textHeight * 2;
                var typeFace = new Typeface("Arial");
                var formattedText = new FormattedText(
                    raster.ZStatistics.Minimum.ToString("N2"),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeFace,
                    typeFaceSize,
                    System.Windows.Media.Brushes.Black,
                    96d);

                dc.DrawText(formattedText, new Point(2, rasterBitmap.Height));


                // With RightToLeft flow, the text drawn at width - 2 ends at that point, which
                // right-aligns the maximum label.
                formattedText = new FormattedText(
                    raster.ZStatistics.Maximum.ToString("N2"),
                    CultureInfo.CurrentCulture,
                    FlowDirection.RightToLeft,
                    typeFace,
                    typeFaceSize,
                    System.Windows.Media.Brushes.Black,
                    96);

                dc.DrawText(formattedText, new Point(rasterBitmap.Width - 2, rasterBitmap.Height));
            }

            // Create a render bitmap and push the surface to it
            var renderBitmap =
              new RenderTargetBitmap(
                rasterBitmap.PixelWidth,
                rasterBitmap.PixelHeight + legendHeight,
                96d,
                96d,
                PixelFormats.Pbgra32);
            // The target's height is the raster's pixel height plus the legend, at 96 dpi, which
            // matches the DIP coordinates used when drawing.
            renderBitmap.Render(drawingVisual);

            var ret = renderBitmap.ToBitmap().ToWriteableBitmap();
            // Freezing makes the bitmap read-only and lets other threads use it.
            ret.Freeze();
            return ret;
        }

        /// <summary>
        /// A non-generic entry point that yields this concrete type.
        /// </summary>
        public static IEnumerable<IImportBasedGeoImage> Create(IImport import, string filename)
        {
            return Create<IImportBasedGeoImage>(import, filename);
        }

        /// <summary>
        /// Copies the four property values into a new instance.
        /// </summary>
        public override GeoImage Clone()
        {
            return new IImportBasedGeoImage()
            {
                Bitmap = Bitmap,
                Extent = Extent,
                UtmNS = UtmNS,
                UtmZone = UtmZone
            };
        }
    }
}
