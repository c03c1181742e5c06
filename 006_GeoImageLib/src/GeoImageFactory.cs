/*
 * Picks a loader for a georeferenced image file by its lower-cased extension and returns what it
 * loads as a sequence of images. The filename is checked first (not blank, file exists), then the
 * extension is checked against AcceptedImageExtensions. KML/KMZ and JSON grid files go to their
 * own loaders. TIFFs try a world file first and then embedded GeoTIFF tags, and every other
 * accepted extension is loaded through a world file. GeoImageException carries a message meant for
 * the user and passes through unchanged, while other TIFF parsing errors are wrapped with a
 * translated message, the file size and the original message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Resources;
using GeoImageLib.GeoImages;
using ImportExportLib;
using ImportExportLib.Models;

namespace GeoImageLib
{
    public class GeoImageFactory
    {
        /// <summary>
        /// Compared with the lower-cased extension including its leading dot, so entries must be
        /// lower case and dotted. Any accepted extension that no branch below handles falls through
        /// to the world-file loader.
        /// </summary>
        public static string[] AcceptedImageExtensions =
        {
            ".tiff", ".tif", ".jpg", ".jpeg", ".png", ".gif", ".bmp", JSONGrid_Import.DefaultExtension, ".kml", ".kmz"
        };

        /// <summary>
        /// Returns a sequence because a KML/KMZ file can yield several images; every other branch
        /// returns a one-element array. utmZone and utmNs go only to loaders that can read
        /// projected coordinates; the JSON grid loader gets the filename alone.
        /// </summary>
        public static IEnumerable<GeoImage> Create(string filename, int utmZone, string utmNs)
        {
            // check file and parameters

            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("Parameter was null or empty", "filename");
            }

            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("File doesn't exist (" + filename + ")");
            }

            // check extension and call appropriate Create method

            string ext = System.IO.Path.GetExtension(filename).ToLowerInvariant();

            if (!AcceptedImageExtensions.Contains(ext))
            {
                throw new GeoImageException("Unsupported file type (" + ext + "). Perhaps try loading it into Google Earth Pro and exporting the image as a KMZ");
            }
            else if (ext == ".kmz" || ext == ".kml")
            {
                return KMLImage.Create(filename, utmZone, utmNs);
            }
            else if (ext == JSONGrid_Import.DefaultExtension)
            {
                return new JsonGridGeoImage[] { JsonGridGeoImage.Create(filename) };
            }

            // if we have TIFF files, first check for TFW files, then attempt to extract native Geo Tiff references

            long filesize = 0;

            if (ext == ".tif" || ext == ".tiff")
            {
                // A world file next to the TIFF takes precedence over embedded GeoTIFF tags. If
                // loading through it throws, control falls through to the embedded-tag attempt
                // below instead of failing.
                if (GeoImages.WorldFile.GetWorldFilePathFromImagePath(filename).Any(f => File.Exists(f)))
                {
                    try { return new WorldFileBased[] { WorldFileBased.Create(filename, utmZone, utmNs) }; }
                    catch { }    // ignore exception if TFW file was corrupt or invalid
                }

                // if no WLD file found, attempt to load native geo tiff values into Extent property

                try
                {
                    // get image file size
                    var fi = new System.IO.FileInfo(filename);
                    // Read before parsing so the error message below can report the size; if this
                    // read itself fails, the message shows 0 bytes.
                    filesize = fi.Length;

                    // attempt to load geo-reference info from GeoTIFF tags or image->GeoReference
                    var utm = UTMManager.I;
                    utm.SetUtmZone(utmZone, utmNs);    // if utmZone=0, then input cannot be UTM coords!
                    GeoTiff geo = GeoImages.GeoTiff.Create(filename, utm);
                    // A null result leaves the try block and reaches the world-file loader at the
                    // end of the method, so a TIFF without tags still gets one more attempt.
                    if (geo != null) return new GeoTiff[] { geo };
                }
                catch (GeoImageException)
                {
                    throw;    // prevent falling through to 'Unable to parse the image. It may not include geo-reference information.'
                }
                catch (Exception e)
                {
                    // message for general case
                    string error = "";

                    // message exceptions related to size/memory
                    if (e is OverflowException || e is OutOfMemoryException)
                    {
                        error += NGettext.Wpf.Translation._("Unable to parse the image. It may be too big to import.");
                    }
                    else
                    {
                        error += NGettext.Wpf.Translation._("Unable to parse the image. It may not include geo-reference information.");
                    }

                    // add technical info
                    error += Environment.NewLine +
                        NGettext.Wpf.Translation._("File") + string.Format(": {0} ({1} bytes)", filename, filesize) + Environment.NewLine +
                        NGettext.Wpf.Translation._("Message") + ": " + e.Message;

                    // The original exception is kept as the inner exception, so its type and stack
                    // trace are not lost behind the translated text.
                    throw new Exception(error, e);
                }
            }

            // Reached for JPEG, PNG, GIF and BMP files and for TIFFs whose tags gave no result;
            // exceptions from this call are not caught here and go straight to the caller.
            return new WorldFileBased[] {WorldFileBased.Create(filename, utmZone, utmNs)};
        }
    }

    /// <summary>
    /// Marks georeferencing failures whose message is already fit for the user; Create rethrows it
    /// as is instead of wrapping it. The protected constructor is the deserialization constructor
    /// that a [Serializable] exception needs.
    /// </summary>
    [Serializable]
    public class GeoImageException : Exception
    {
        public GeoImageException() { }
        public GeoImageException(string message) : base(message) { }
        public GeoImageException(string message, Exception innerException) : base(message, innerException) { }
        protected GeoImageException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
