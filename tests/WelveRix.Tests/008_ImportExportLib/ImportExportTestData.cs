using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.Models;
using MapLib;
using WelveRix.Models;
using WelveRix.Views.Windows;
using Xunit;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>Small surfaces, points and files for the format tests, near Dalby (UTM 56 S).</summary>
    internal static class ImportExportTestData
    {
        public const int Zone = 56;
        public const string NS = "S";
        public static readonly Point Origin = new Point(300000, 6990000);

        /// <summary>A 20 x 10 grid of 2 m cells on the plane z = 100 + 0.01 x + 0.02 y (x, y from the origin).</summary>
        public static RasterStoreFast Plane(SurfaceLayerTypesV2 layerType = SurfaceLayerTypesV2.Elevation, double offset = 0, string name = "Plane", bool flat = false)
        {
            var raster = new RasterStoreFast(RasterDataTypes.Double, name)
            {
                Envelope = new Rect(Origin.X, Origin.Y, 40, 20),
                UTMZone = Zone,
                UTMNS = NS,
                LayerType = layerType
            };
            var grid = new double[20, 10];
            for (int c = 0; c < 20; c++)
                for (int r = 0; r < 10; r++)
                    grid[c, r] = (flat ? 0 : PlaneZ(2 * c + 1, 20 - (2 * r + 1))) + offset;
            raster.Grid = grid;
            return raster;
        }

        public static double PlaneZ(double x, double y) => 100 + 0.01 * x + 0.02 * y;

        public static XYZPoint At(double x, double y, double z) => new XYZPoint(Origin.X + x, Origin.Y + y, z);

        public static List<XYZPoint> Survey() =>
            Enumerable.Range(0, 5).Select(i => At(4 * i + 1, 3 * i + 1, PlaneZ(4 * i + 1, 3 * i + 1))).ToList();

        public static string TempFile(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "welverix-ie-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        public static Point ToLatLon(double x, double y) => CoordsConvert.ConvertUtmToLl(new Point(Origin.X + x, Origin.Y + y), Zone, NS);

        /// <summary>Imports a file as the program does: the import the factory picks, its scan, then the import.</summary>
        public static async Task<ImportResults> ImportAsTheProgram(string path, double pixelSize = 2)
        {
            var import = ImportFactory.GetImportForFile(path);
            Assert.NotNull(import);
            return await Import(import, path, pixelSize);
        }

        /// <summary>The import window's steps: the format chosen in a project (of zone 56 S unless given), the file chosen and scanned, the panel, Import.</summary>
        public static async Task<ImportResults> Import(IImport import, string path, double pixelSize = 2, Action<IImport> afterScan = null, LorvaLioProjectVariablesV2 project = null)
        {
            ImportWindow_FilePicker_Vellezo.FormatChosen(import, project ?? new LorvaLioProjectVariablesV2 { UtmZone = Zone, UtmNS = NS });
            if (import is ICanScan scan)
                Assert.True(string.IsNullOrEmpty(await scan.Scan(path)), "scan");
            afterScan?.Invoke(import);
            if (import is IImportWithPixelSize withPixelSize)
                withPixelSize.PixelSize = pixelSize;
            var results = await import.Import(path);
            Assert.Null(results.ErrorMessage);
            return results;
        }

        /// <summary>Picks in the import's projection panel, its three lists in turn: WGS 1984, or the given WGS 84 UTM zone (south).</summary>
        public static void PickProjection(IImport import, int utmZone = 0)
        {
            var panel = ((IImportWithReprojection)import).Projection;
            panel.PickedCoordinateSystemType = utmZone > 0 ? CoordinateSystemTypeEnum.Projected : CoordinateSystemTypeEnum.Geographic;
            panel.PickedCoordinateSystemCategory = utmZone > 0 ? "UtmWgs1984" : "World";
            panel.PickedProjection = panel.Projections.First(p => utmZone == 0 || p.Zone == utmZone && p.IsSouth);
        }

        public static IExport Export<T>() where T : IExport => ExportFactory.GetAllExports().Single(e => e.GetType() == typeof(T));

        /// <summary>The surface's value at (x, y) from the origin, or null where it has none.</summary>
        public static double? ValueAt(RasterStoreFast raster, double x, double y) => raster.GetElevation(new Point(Origin.X + x, Origin.Y + y));
    }
}
