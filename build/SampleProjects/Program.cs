// Writes the sample projects that the program bundles, through its own TCI export:
// Sample_Field.tci, a field in UTM 15N surveyed in passes (20061 elevation points, no drains), and
// Sample_Drain.tci, a field in UTM 14N with four drains and no elevation points.
// Usage: SampleProjects <output folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;

static class Program
{
    static void Main(string[] args)
    {
        var export = ExportFactory.GetAllExports().OfType<TCI_Export>().Single();

        // 20061 points at 0.5 m along passes 9 m apart, over a gentle slope with low swells; the design is the slope.
        Func<double, double, double> field = (x, y) => 250 + 0.002 * x + 0.001 * y + 0.15 * Math.Sin(x / 40) * Math.Cos(y / 55);
        var origin = new Point(430000, 4650000);
        var points = Enumerable.Range(0, 20061).Select(i =>
        {
            int pass = i / 601;
            double along = (i % 601) * 0.5;
            double x = pass * 9, y = pass % 2 == 0 ? along : 300 - along;
            return new XYZPoint(origin.X + x, origin.Y + y, field(x, y));
        }).ToList();
        var fieldSurfaces = new[] { Surface(origin, 300, 300, 15, field), Surface(origin, 300, 300, 15, (x, y) => 250 + 0.002 * x + 0.001 * y, SurfaceLayerTypesV2.Design) };
        Check(export, export.Export(Path.Combine(args[0], "Sample_Field.tci"), fieldSurfaces, new PointLabel[0],
            new LineworkPath[0], new LineworkPath[0], points, 15, "N"));

        // Four drains running down a plane (designed as it stands) that falls to the south-east.
        Func<double, double, double> slope = (x, y) => 400 - 0.003 * x - 0.004 * y;
        var drainOrigin = new Point(610000, 4280000);
        var drains = Enumerable.Range(0, 4).Select(d => new LineworkPath(
            Enumerable.Range(0, 41).Select(k => new XYZPoint(drainOrigin.X + 40 + 80 * d + k * 0.5, drainOrigin.Y + 380 - k * 9, slope(40 + 80 * d + k * 0.5, 380 - k * 9))),
            "Drain " + (d + 1))).ToList();
        Check(export, export.Export(Path.Combine(args[0], "Sample_Drain.tci"), new[] { Surface(drainOrigin, 400, 400, 14, slope), Surface(drainOrigin, 400, 400, 14, slope, SurfaceLayerTypesV2.Design) }, new PointLabel[0],
            new LineworkPath[0], drains, null, 14, "N"));
    }

    static void Check(IExport export, bool written)
    {
        if (!written)
            throw new InvalidOperationException(export.Error);
    }

    // A 2 m raster of the given size and layer whose cells take the function's value at their centres.
    static RasterStoreFast Surface(Point origin, int width, int height, int zone, Func<double, double, double> z, SurfaceLayerTypesV2 layer = SurfaceLayerTypesV2.Elevation)
    {
        var grid = new double[width / 2, height / 2];
        for (int c = 0; c < width / 2; c++)
            for (int r = 0; r < height / 2; r++)
                grid[c, r] = z(2 * c + 1, height - (2 * r + 1));
        return new RasterStoreFast(RasterDataTypes.Double, layer.ToString())
        {
            Envelope = new Rect(origin.X, origin.Y, width, height),
            UTMZone = zone,
            UTMNS = "N",
            LayerType = layer,
            Grid = grid
        };
    }
}
