/*
 * Imports an elevation GeoTIFF (one band of integer or floating-point values, georeferenced by
 * its model tie point and pixel scale, in WGS 84 UTM or latitude/longitude) as a surface in the
 * project's UTM zone. Its GeoTIFF tag and key tables are shared with the LAS import.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BitMiracle.LibTiff.Classic;
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.DotSpatial;
using ImportExportLib.Helpers;
using MapLib;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class GeoTiff_Import : ImportBase, IImportSingleFile
    {
        /// <summary>The GeoTIFF tags.</summary>
        public enum EXIFTags : ushort
        {
            ModelPixelScale = 33550,
            ModelTiepoint = 33922,
            ModelTransformation = 34264,
            GeoKeyDirectory = 34735,
            DoubleParams = 34736,
            AsciiParams = 34737
        }

        /// <summary>Values of the GTModelTypeGeoKey.</summary>
        public enum ModelTypeCodes : ushort
        {
            Undefined = 0,
            Projected = 1,
            Geographic = 2,
            Geocentric = 3
        }

        /// <summary>Values of the GeographicTypeGeoKey the program knows.</summary>
        public enum GeographicCSTypeCodes : ushort
        {
            GCS_WGS_84 = 4326
        }

        public static string DefaultExtension = ".tif";
        public static string DefaultFileDialogFilter = "GeoTIFF files (*.tif;*.tiff)|*.tif;*.tiff";

        public GeoTiff_Import() : base(() => _("GeoTIFF"), "GeoTIFF", false, true, false, false)
        {
        }

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public override string Description => _("Imports an elevation surface from a GeoTIFF in WGS 84 UTM or latitude/longitude.");

        internal override Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            using (var tiff = Tiff.Open(path, "r"))
            {
                if (tiff == null)
                {
                    return Task.FromResult(ImportResults.Error(_("Unable to read the file as a TIFF.")));
                }

                TiffNice info;
                try
                {
                    info = TiffNice.Read(tiff);
                }
                catch (InvalidDataException e)
                {
                    return Task.FromResult(ImportResults.Error(e.Message));
                }

                var raster = new RasterStoreFast(RasterDataTypes.Double, Path.GetFileNameWithoutExtension(path))
                {
                    Envelope = info.Envelope,
                    UTMZone = info.UtmZone,
                    UTMNS = info.UtmNs,
                    LayerType = SurfaceLayerTypesV2.Elevation
                };
                raster.Grid = readGrid(tiff, info, raster.NullValue, cancellationToken);

                if (!UtmManager.SetUTMZoneIfRequired(info.UtmZone, info.UtmNs))
                {
                    return Task.FromResult(ImportResults.Error(_("Can't import the grid, it's too far away from current data")));
                }

                if (info.IsLatLon)
                {
                    raster = LlGrid2UtmGrid.ReprojectLlToUtm(raster, UtmManager, progressChanged);
                }
                else
                {
                    raster.ReprojectRaster(UtmManager.UTMZone, UtmManager.UTMNS);
                }

                return Task.FromResult(new ImportResults { Rasters = new[] { new ImportRasterLayer(SurfaceLayerTypesV2.Elevation, raster) } });
            }
        }

        /// <summary>Reads the first band: column 0 is west, row 0 north; no-data and NaN cells become nulls.</summary>
        private static double[,] readGrid(Tiff tiff, TiffNice info, double nullValue, CancellationToken cancellationToken)
        {
            if (tiff.IsTiled())
            {
                throw new InvalidDataException(_("Tiled TIFF files aren't supported."));
            }

            int bits = tiff.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 8;
            int samples = tiff.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 1;
            var format = (SampleFormat)(tiff.GetField(TiffTag.SAMPLEFORMAT)?[0].ToInt() ?? (int)SampleFormat.UINT);
            double? noData = null;
            var noDataField = tiff.GetField(TiffTag.GDAL_NODATA);
            if (noDataField != null && double.TryParse(noDataField[noDataField.Length - 1].ToString().Trim('\0', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var nd))
            {
                noData = nd;
            }

            int bytes = bits / 8;
            var line = new byte[tiff.ScanlineSize()];
            var grid = new double[info.ImageWidth, info.ImageHeight];
            for (int row = 0; row < info.ImageHeight; row++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                tiff.ReadScanline(line, row);
                for (int col = 0; col < info.ImageWidth; col++)
                {
                    int offset = col * samples * bytes;
                    double value;
                    switch (format)
                    {
                        case SampleFormat.IEEEFP:
                            value = bits == 64 ? BitConverter.ToDouble(line, offset) : BitConverter.ToSingle(line, offset);
                            break;
                        case SampleFormat.INT:
                            value = bits == 32 ? BitConverter.ToInt32(line, offset) : bits == 16 ? BitConverter.ToInt16(line, offset) : (sbyte)line[offset];
                            break;
                        default:
                            value = bits == 32 ? BitConverter.ToUInt32(line, offset) : bits == 16 ? BitConverter.ToUInt16(line, offset) : line[offset];
                            break;
                    }

                    grid[col, row] = double.IsNaN(value) || value == noData ? nullValue : value;
                }
            }

            return grid;
        }

        /// <summary>The size and georeferencing of a GeoTIFF.</summary>
        public class TiffNice
        {
            public int ImageWidth { get; private set; }
            public int ImageHeight { get; private set; }
            public bool IsLatLon { get; private set; }
            public int UtmZone { get; private set; }
            public string UtmNs { get; private set; }

            /// <summary>The image's extent in the file's coordinates (longitude/latitude or UTM); Y is the south edge.</summary>
            public Rect Envelope { get; private set; }

            public static TiffNice Read(Tiff tiff)
            {
                var scale = tiff.GetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG)?[1].ToDoubleArray();
                var tiePoint = tiff.GetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG)?[1].ToDoubleArray();
                var keys = tiff.GetField(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG)?[1].ToShortArray();
                if (scale == null || scale.Length < 2 || tiePoint == null || tiePoint.Length < 6 || keys == null || keys.Length < 4)
                {
                    throw new InvalidDataException(_("The TIFF file has no georeferencing."));
                }

                var modelType = ModelTypeCodes.Undefined;
                int projectedCs = 0;
                int geographicCs = 0;
                for (int i = 4; i + 3 < keys.Length; i += 4)
                {
                    if (keys[i + 1] != 0)
                    {
                        continue; // the value is kept in another tag
                    }

                    switch ((KeyCode)(ushort)keys[i])
                    {
                        case KeyCode.GTModelTypeGeoKey:
                            modelType = (ModelTypeCodes)(ushort)keys[i + 3];
                            break;
                        case KeyCode.ProjectedCSTypeGeoKey:
                            projectedCs = (ushort)keys[i + 3];
                            break;
                        case KeyCode.GeographicTypeGeoKey:
                            geographicCs = (ushort)keys[i + 3];
                            break;
                    }
                }

                var nice = new TiffNice
                {
                    ImageWidth = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(),
                    ImageHeight = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt()
                };
                // The tie point ties raster point (i, j) to model point (x, y).
                double west = tiePoint[3] - tiePoint[0] * scale[0];
                double north = tiePoint[4] + tiePoint[1] * scale[1];
                nice.Envelope = new Rect(west, north - nice.ImageHeight * scale[1], nice.ImageWidth * scale[0], nice.ImageHeight * scale[1]);

                if (modelType == ModelTypeCodes.Geographic && geographicCs == (int)GeographicCSTypeCodes.GCS_WGS_84)
                {
                    var center = new Point(nice.Envelope.X + nice.Envelope.Width / 2, nice.Envelope.Y + nice.Envelope.Height / 2);
                    nice.IsLatLon = true;
                    nice.UtmZone = CoordsConvert.GetUtmZone(center);
                    nice.UtmNs = CoordsConvert.GetUtmNS(center);
                }
                else if (modelType == ModelTypeCodes.Projected && (projectedCs / 100 == 326 || projectedCs / 100 == 327))
                {
                    nice.UtmZone = CoordsConvert.GetUtmZoneFromSRID(projectedCs);
                    nice.UtmNs = CoordsConvert.GetUtmNSFromSRID(projectedCs);
                }
                else
                {
                    throw new InvalidDataException(_("Only GeoTIFF files in WGS 84 UTM or latitude/longitude are supported."));
                }

                return nice;
            }
        }
    }

    /// <summary>The GeoTIFF keys of a GeoKeyDirectory.</summary>
    public enum KeyCode : ushort
    {
        GTModelTypeGeoKey = 1024,
        GTRasterTypeGeoKey = 1025,
        GTCitationGeoKey = 1026,
        GeographicTypeGeoKey = 2048,
        GeogCitationGeoKey = 2049,
        GeogGeodeticDatumGeoKey = 2050,
        GeogLinearUnitsGeoKey = 2052,
        GeogAngularUnitsGeoKey = 2054,
        GeogEllipsoidGeoKey = 2056,
        ProjectedCSTypeGeoKey = 3072,
        PCSCitationGeoKey = 3073,
        ProjectionGeoKey = 3074,
        ProjLinearUnitsGeoKey = 3076,
        VerticalCSTypeGeoKey = 4096,
        VerticalCitationGeoKey = 4097,
        VerticalDatumGeoKey = 4098,
        VerticalUnitsGeoKey = 4099
    }
}
