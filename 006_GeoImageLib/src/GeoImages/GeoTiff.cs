/*
 * Loads a TIFF file as a geo-image placed in the current UTM zone. Files the WPF TIFF decoder
 * cannot read go to the GeoTiff import path. For readable files, LibTiff reads the georeferencing
 * tags, the UTMManager checks or sets the surface zone, and the bitmap is reprojected into the
 * manager's zone. The result is frozen and rejected if its extent is degenerate.
 */
using ImportExportLib.Models;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;
using ImportExportLib;
using CommonLib.HelperCode;
using NGettext.Wpf;
using CommonLib;
using System.Runtime.CompilerServices;
using GeoImageLib.Vec2Image.DataSources;
using CommonLib.Models;

namespace GeoImageLib.GeoImages
{
    public class GeoTiff : GeoImage
    {
        public int ImagePixelWidth { get; set; }
        public int ImagePixelHeight { get; set; }
        public double Height => Extent.Height;
        public double Width => Extent.Width;

        public static GeoTiff Create(string filename, UTMManager utmManager)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("'filename' cannot be null or whitespace", nameof(filename));
            }

            // test if general tiff
            using (Stream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    // The decoder is built only to test whether WPF can read the file; the object
                    // itself is discarded.
                    TiffBitmapDecoder _ = new TiffBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.None);
                }
                catch (IOException e)
                {
                    // Access errors are reported to the caller instead of falling through to the
                    // GeoTiff path.
                    Telemetry.TrackException(e);
                    throw new GeoImageException($"{NGettext.Wpf.Translation._(("Unable to access the file."))}\n"
                        + $"{NGettext.Wpf.Translation._(("Details:"))}" + e.Message, e);
                }
                catch (Exception _)
                {
                    // if the above code fails, this is probably a geotiff
                    var geotiffImport = new GeoTiff_Import();
                    // Any other decode failure sends the file to the import path. Only its first
                    // image is returned, and the UTM check below is skipped.
                    return IImportBasedGeoImage.Create<GeoTiff>(geotiffImport, filename).First();
                }
            }

            // try standard tiff
            using var tiff = Tiff.Open(filename, "r");
            // Reached only when WPF decoded the file; LibTiff opens it again to read zone,
            // hemisphere, size and envelope.
            var tiffNice = GeoTiff_Import.TiffNice.Read(tiff);

            // Check if in correct UTM zone, else show a message
            if (!utmManager.SetUTMZoneIfRequired(tiffNice.UtmZone, tiffNice.UtmNs))
            {
                // A false result from the manager means the file's zone cannot be used with the
                // current surface, so nothing is built.
                throw new GeoImageException(NGettext.Wpf.Translation._("Unable to import images that are too far from the current surface."));
            }

            var uri = new Uri(Path.GetFullPath(filename));
            BitmapImage defTiffBitmapImage = new BitmapImage(uri);

            var gi = new GeoTiff
            {
                ImagePixelHeight = tiffNice.ImageHeight,
                ImagePixelWidth = tiffNice.ImageWidth,
                Name = Path.GetFileNameWithoutExtension(filename),
                UtmNS = utmManager.UTMNS,
                UtmZone = utmManager.UTMZone,
            };

            if (tiffNice.IsLatLon)
            {
                // Lat/lon envelopes are projected straight into the manager's zone, and the
                // returned bounding box becomes the image extent.
                var (image, boundingBox) = BitmapHelpers.TransformLlBitmapToUtm(defTiffBitmapImage,
                    tiffNice.Envelope, utmManager.UTMZone, utmManager.UTMNS, 0);

                gi.Bitmap = image;
                gi.Extent = boundingBox;
            }
            else
            {
                // UTM images are converted from the file's own zone and hemisphere into the
                // manager's, which may be the same.
                var (image, boundingBox) = BitmapHelpers.TransformUtmBitmapToDifferentUtm(defTiffBitmapImage,
                    tiffNice.Envelope, tiffNice.UtmZone, tiffNice.UtmNs, utmManager.UTMZone, utmManager.UTMNS);

                gi.Bitmap = image;
                gi.Extent = boundingBox;
            }

            // Freezing makes the bitmap immutable and usable from other threads; any later attempt
            // to modify it throws.
            gi.Bitmap.Freeze();
            // Extents under 0.1 in either direction, such as a box 0.05 high, are rejected before
            // the image is returned.
            if (gi.Height < 0.1 || gi.Width < 0.1)
            {
                // Zero height has been known to happen due to bad data from projection,
                // It causes use of otherwise innane floating point values due to exceptions in transforms 
                throw new GeoImageException("Origin of image is borked, please check your Projector is in focus. The data we have from the projection is not useful.");
            }
            return gi;
        }
        public override GeoImage Clone()
        {
            // Builds a new GeoTiff from the same property values; nothing is read from disk again.
            return new GeoTiff
            {
                Name = Name,
                UtmNS = UtmNS,
                UtmZone = UtmZone,
                ImagePixelWidth = ImagePixelWidth,
                ImagePixelHeight = ImagePixelHeight,
                Bitmap = Bitmap,
                Extent = Extent
            };
        }
    }
}
