using System.IO;
using System.Linq;
using ImportExportLib;
using MapLib;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>Exports whose files the program doesn't read back: each writes its file with the data in it.</summary>
    [Collection("ImportExport")]
    public class ExportFileTests
    {
        [Theory]
        [InlineData("STL", ".stl")]
        [InlineData("DXF 3D faces", ".dxf")]
        [InlineData("CSV grid", ".csv")]
        [InlineData("TelviTro survey", ".ags")]
        [InlineData("Logga", ".TerraLoggaProject")]
        [InlineData("KMZ", ".kmz")]
        [InlineData("TCI", ".tci")]
        [InlineData("TCI without lines", ".tci")]
        public void ExportWritesItsFile(string format, string extension)
        {
            var path = TempFile("export" + extension);
            var surface = new[] { Plane() };
            var survey = Survey();
            var nothing = new LineworkPath[0];
            bool exported = format switch
            {
                "STL" => Export<STL_Export>().Export(path, surface, utmZone: Zone, utmNS: NS),
                "DXF 3D faces" => Export<DXF_3DFaces_Export>().Export(path, surface, utmZone: Zone, utmNS: NS),
                "CSV grid" => Export<CSV_Grid_Export>().Export(path, surface, utmZone: Zone, utmNS: NS),
                "TelviTro survey" => Export<TelviTroSurveyExport>().Export(path, surveyPoints: survey, utmZone: Zone, utmNS: NS),
                "Logga" => Export<LoggaProject_Export>().Export(path, surveyPoints: survey, utmZone: Zone, utmNS: NS),
                "KMZ" => Export<KMZ_Export>().Export(path, markers: new[] { new PointLabel("MB", At(5, 7, 100)) }, lineworks: new[] { new LineworkPath(survey, "Line") }, utmZone: Zone, utmNS: NS),
                "TCI without lines" => Export<TCI_Export>().Export(path, new[] { Plane(), Plane(SurfaceLayerTypesV2.Design, 0.5) }, utmZone: Zone, utmNS: NS),
                _ => Export<TCI_Export>().Export(path, new[] { Plane(), Plane(SurfaceLayerTypesV2.Design, 0.5) }, new PointLabel[0], nothing, nothing, utmZone: Zone, utmNS: NS),
            };
            Assert.True(exported, format);
            Assert.True(new FileInfo(path).Length > 100, format);
        }

        /// <summary>The closed solid of a surface with a hole in it has no open edge: its bottom leaves the hole open as the top does.</summary>
        [Fact]
        public void ClosedStlOfASurfaceWithAHoleHasNoOpenEdge()
        {
            var path = TempFile("solid.stl");
            var surface = Plane();
            for (int c = 8; c < 12; c++)
                for (int r = 3; r < 7; r++)
                    surface.Grid[c, r] = surface.NullValue;
            var stl = (STL_Export)Export<STL_Export>();
            (stl.CloseSolid, stl.TriangulationQuality) = (true, 100);
            Assert.True(stl.Export(path, new[] { surface }, utmZone: Zone, utmNS: NS));

            var edges = new System.Collections.Generic.Dictionary<string, int>();
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.ReadBytes(80);
                for (var facets = reader.ReadUInt32(); facets > 0; facets--)
                {
                    reader.ReadBytes(12);
                    var corners = Enumerable.Range(0, 3).Select(_ => string.Join(",", Enumerable.Range(0, 3).Select(__ => System.Math.Round(reader.ReadSingle(), 2)))).ToArray();
                    reader.ReadUInt16();
                    foreach (var key in Enumerable.Range(0, 3).Select(k => string.Join("|", new[] { corners[k], corners[(k + 1) % 3] }.OrderBy(c => c))))
                        edges[key] = (edges.TryGetValue(key, out var n) ? n : 0) + 1;
                }
            }
            Assert.All(edges, e => Assert.Equal(2, e.Value));
        }

        /// <summary>The prescription's zones share out every cell of the surface, its lowest ones too.</summary>
        [Fact]
        public void PrescriptionZonesCoverTheWholeSurface()
        {
            var surface = Plane();
            var breaks = Shapefile_Prescription_Export.FindClassBreaks(surface, ClassificationMethods.EqualInterval, 1, 3, 3, -1);
            var zones = Shapefile_Prescription_Export.CreateZones(surface, breaks);
            Assert.Equal(200 * surface.CellArea, zones.Sum(z => z.Area), 6);
        }

        /// <summary>A zone smaller than the minimum is merged into the zone around it, though that zone lies on the grid's edge.</summary>
        [Fact]
        public void SmallPrescriptionZoneMergesIntoTheZoneAroundIt()
        {
            var surface = new RasterStoreFast(RasterDataTypes.Double, "Zones")
            {
                Envelope = new System.Windows.Rect(Origin.X, Origin.Y, 30, 30),
                Grid = new double[,] { { 1, 1, 1 }, { 1, 2, 1 }, { 1, 1, 1 } }
            };

            var consolidated = new ZoneConsolidatorOneShot(surface, ZoneConsolidationCuttofMethods.AreaInField, 2 * surface.CellArea).ConsolidateImmediate();

            Assert.Equal(1, consolidated[1, 1]);
        }
    }
}
