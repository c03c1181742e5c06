using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>Surfaces exported by the program's exports and read back by its imports.</summary>
    [Collection("ImportExport")]
    public class GridFormatTests
    {
        [Theory]
        [InlineData("ESRI ASCII", ".asc")]
        [InlineData("JSON grid", ".jsongrid")]
        [InlineData("Briroren earthworks", ".BrirorenEarthworksGrid")]
        [InlineData("Field Level II TMX", ".gps")]
        public async Task SurfaceRoundTrip(string format, string extension)
        {
            var path = TempFile("surface" + extension);
            var elevation = Plane();
            var design = Plane(SurfaceLayerTypesV2.Design, 0.5);
            var cutFill = Plane(SurfaceLayerTypesV2.CutFill, 0.5, flat: true);
            var reported = false;
            bool exported = format switch
            {
                "ESRI ASCII" => Export<ESRI_ASCII_Export>().Export(path, new[] { elevation }, utmZone: Zone, utmNS: NS, progressChanged: (s, e) => reported = true),
                "JSON grid" => Export<JSONGrid_Export>().Export(path, new[] { elevation }, utmZone: Zone, utmNS: NS),
                "Briroren earthworks" => ((IExport)System.Activator.CreateInstance(typeof(BrirorenEarthworks_Import).Assembly.GetType("ImportExportLib.BrirorenEarthworks_Export"), true)).Export(path, new[] { elevation, design }, utmZone: Zone, utmNS: NS),
                _ => Export<FieldLevelII_QuareNo_TMX_Export>().Export(path, new[] { design, cutFill },
                    new[] { new PointLabel("MB", At(1, 1, PlaneZ(1, 1) + 0.5)) }, utmZone: Zone, utmNS: NS),
            };
            Assert.True(exported, format);
            Assert.True(reported || format != "ESRI ASCII");

            var results = await ImportAsTheProgram(path);
            var surface = format is "Field Level II TMX" or "Briroren earthworks"
                ? results.Rasters.First(r => r.Raster.LayerType == SurfaceLayerTypesV2.Design).Raster
                : results.Rasters.Single().Raster;
            double expected = PlaneZ(11, 9) + (format is "ESRI ASCII" or "JSON grid" ? 0 : 0.5);
            Assert.Equal(expected, surface.GetElevation(new System.Windows.Point(Origin.X + 11, Origin.Y + 9)).Value, 2);
        }

        /// <summary>In longitudes and latitudes, each value is the surface's at the centre of its cell.</summary>
        [Fact]
        public void EsriAsciiInLatLonHoldsTheValueAtEachCellsCentre()
        {
            var path = TempFile("surface.asc");
            var export = (ESRI_ASCII_Export)Export<ESRI_ASCII_Export>();
            (export.ExportInLatLonOrUtm, export.ExportAsCornerOrCenterOfExtent) = (true, true);
            Assert.True(export.Export(path, new[] { Plane() }, utmZone: Zone, utmNS: NS));

            var words = File.ReadAllText(path).Split(new[] { ' ', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            double number(int index) => double.Parse(words[index], System.Globalization.CultureInfo.InvariantCulture);
            var (columns, cellSize) = ((int)number(1), number(9));
            var extent = new System.Windows.Rect(Origin.X, Origin.Y, 40, 20).ConvertToLL(Zone, NS);
            foreach (var (i, j) in new[] { (0, 0), (10, 4) })
            {
                var centre = CoordsConvert.ConvertLlToUtm(new System.Windows.Point(number(5) + cellSize * (i + 0.5), extent.Bottom - cellSize * (j + 0.5)), Zone, NS);
                Assert.Equal(PlaneZ(centre.X - Origin.X, centre.Y - Origin.Y), number(12 + j * columns + i), 2);
            }
        }

        [Theory]
        [InlineData(typeof(FieldLevelII_QuareNo_TMX_Export))]
        [InlineData(typeof(FieldLevelII_QuareNo_FMX_Export))]
        public async Task FieldLevelIIWithARowDirectionReadsBackWhereItWas(System.Type type)
        {
            // the grid's rows run at the row direction: its design, benchmarks and section lines turn with it and back
            var path = TempFile("turned.gps");
            var export = (FieldLevelII_QuareNo_TMX_Export)ExportFactory.GetAllExports().Single(e => e.GetType() == type);
            export.RowDirectionDegrees = 30;
            var markers = new[] { new PointLabel("MB", At(5, 7, PlaneZ(5, 7) + 0.5)), new PointLabel("Pump", At(30, 15, 100)) };
            var drain = new LineworkPath(new System.Collections.Generic.List<XYZPoint> { At(2, 2, 0), At(38, 18, 0) }, "D1");
            Assert.True(export.Export(path, new[] { Plane(SurfaceLayerTypesV2.Design, 0.5), Plane(SurfaceLayerTypesV2.CutFill, 0.5, flat: true) },
                markers, new[] { drain }, utmZone: Zone, utmNS: NS), export.ErrorMessage);

            var results = await ImportAsTheProgram(path);
            var design = results.Rasters.First(r => r.Raster.LayerType == SurfaceLayerTypesV2.Design).Raster;
            foreach (var (x, y) in new[] { (5.0, 5.0), (20.0, 10.0), (35.0, 15.0) })
                Assert.Equal(PlaneZ(x, y) + 0.5, ValueAt(design, x, y).Value, 2);
            bool near(XYZPoint p, double x, double y) => System.Math.Abs(p.X - Origin.X - x) < 0.5 && System.Math.Abs(p.Y - Origin.Y - y) < 0.5;
            Assert.Contains(results.Markers, m => m.Name == "Pump" && near(m.Position, 30, 15));
            Assert.Contains(results.PointLayers.SelectMany(l => l.Points.SelectMany(p => p)), p => near(p, 2, 2));

            // the same export again with another bench keeps none of the first
            Assert.True(export.Export(path, new[] { Plane(SurfaceLayerTypesV2.Design, 0.5), Plane(SurfaceLayerTypesV2.CutFill, 0.5, flat: true) },
                new[] { new PointLabel("MB", At(20, 10, PlaneZ(20, 10) + 0.5)) }, utmZone: Zone, utmNS: NS), export.ErrorMessage);
            Assert.DoesNotContain((await ImportAsTheProgram(path)).Markers, m => near(m.Position, 5, 7));
        }
    }
}
