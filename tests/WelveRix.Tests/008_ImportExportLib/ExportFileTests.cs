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
