/*
 * Imports a JSON grid file as one raster. ImportRasterAsync reads the file text asynchronously,
 * and ParseJson turns it into a RasterStoreFast. ImportInternal then makes sure the project's UTM
 * zone can accept the raster and reprojects the raster into that zone before wrapping it as an
 * import layer. getRasterDataType translates the grid's data type name into the raster data type
 * enum.
 */
using ImportExportLib.JsonGrid;
using ImportExportLib.JsonGrid.Structures;
using ImportExportLib.DotSpatial;
using MapLib;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Linq;
using NGettext.Wpf;

using static ImportExportLib.ImportExportHelper;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;
using CommonLib;
using CommonLib.HelperCode;

namespace ImportExportLib
{
    public partial class JSONGrid_Import : ImportBase, IImportSingleFile
    {
        public static string DefaultExtension = ".jsongrid";
        public static string DefaultFileDialogFilter = "JSONGrid Format (*.jsongrid)|*.jsongrid";

        /// <summary>
        /// The base is configured for rasters only and without cancellation support, so the token
        /// passed to ImportInternal is not consulted.
        /// </summary>
        public JSONGrid_Import() : base(
                name: () => Translation._("JSONGrid"),
                telemetryName: "JSONGrid",
                supportsCancellation: false,
                supportsRasters: true,
                supportsMarkers: false,
                supportsPoints: false)
        {
        }

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public override string Description => Translation._("Imports a single surface.");

        internal override async Task<ImportResults> ImportInternal(
            string path,
            Tracker tracker,
            ProgressChangedEventHandler progressChanged = null,
            CancellationToken cancellationToken = default)
        {
            // The imported raster is placed in a one-element array, which the Rasters projection
            // below maps into import layers.
            var rasters = new[] {
                await ImportRasterAsync(path) };

            // The zone must be settled before reprojection, because ReprojectRaster targets
            // UtmManager's current zone. If the raster's zone cannot be accepted, an error result
            // is returned and nothing is imported.
            if (!UtmManager.SetUTMZoneIfRequired(rasters.First().UTMZone, rasters.First().UTMNS))
                return ImportResults.Error(Translation._("Can't import the grid, it's too far away from current data"));

            DotSpatialHelpers.ReprojectRaster(rasters.First(), UtmManager.UTMZone, UtmManager.UTMNS);

            return new ImportResults()
            {
                Rasters = rasters.Select(r => new ImportRasterLayer(r)).ToArray(),
            };
        }

        public static async Task<RasterStoreFast> ImportRasterAsync(string filename)
            => ParseJson(await FileHelpers.ReadAllTextAsync(filename));

        private static RasterDataTypes getRasterDataType(string jsonGridDataType)
        {
            // Parsing ignores case, so "Float" and "FLOAT" both map to Single, and "ARGB" maps
            // back to ARGBByte as the exporter writes it. A name Enum.Parse cannot match throws
            // from Enum.Parse itself. The default case is reached only by a parsed value outside
            // the listed cases, such as a numeric string that names no member.
            switch ((JsonGridDataTypes)Enum.Parse(typeof(JsonGridDataTypes), jsonGridDataType, true))
            {
                case JsonGridDataTypes.@bool:
                    return RasterDataTypes.Boolean;
                case JsonGridDataTypes.@sbyte:
                    return RasterDataTypes.SByte;
                case JsonGridDataTypes.@byte:
                    return RasterDataTypes.Byte;
                case JsonGridDataTypes.int16:
                    return RasterDataTypes.Int16;
                case JsonGridDataTypes.uint16:
                    return RasterDataTypes.UInt16;
                case JsonGridDataTypes.int32:
                    return RasterDataTypes.Int32;
                case JsonGridDataTypes.uint32:
                    return RasterDataTypes.UInt32;
                case JsonGridDataTypes.int64:
                    return RasterDataTypes.Int64;
                case JsonGridDataTypes.uint64:
                    return RasterDataTypes.UInt64;
                case JsonGridDataTypes.@float:
                    return RasterDataTypes.Single;
                case JsonGridDataTypes.@double:
                    return RasterDataTypes.Double;
                case JsonGridDataTypes.ARGB:
                    return RasterDataTypes.ARGBByte;
                default:
                    throw new Exception("The json grid had a data type of '" + jsonGridDataType + "'. This is not supported.");
            }
        }
    }
}
