using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>Markers, lines and survey points exported by the program's exports and read back by its imports.</summary>
    [Collection("ImportExport")]
    public class PointFormatTests
    {
        [Theory]
        [InlineData("CSV", ".csv")]
        [InlineData("Field Level XML", ".xml")]
        [InlineData("iDitch", ".idz")]
        [InlineData("KML", ".kml")]
        [InlineData("DXF", ".dxf")]
        [InlineData("Shapefile", ".shp")]
        public async Task PointsRoundTrip(string format, string extension)
        {
            var path = TempFile("points" + extension);
            var survey = Survey();
            var marker = new PointLabel("MB", At(5, 7, 100.5));
            var line = new LineworkPath(survey, "Line 1");
            var markers = new[] { marker };
            var lines = new[] { line };
            var dxf = (DXF_Point_Export)Export<DXF_Point_Export>();
            dxf.Projection.CoordinateSystemType = global::ImportExportLib.GenericCoordinateSystemTypes.LatLon; // the panel's default
            bool exported = format switch
            {
                "CSV" => Export<CSV_Export>().Export(path, markers: markers, utmZone: Zone, utmNS: NS),
                "Field Level XML" => Export<FieldLevelXML_Export>().Export(path, markers: markers, lineworks: lines, utmZone: Zone, utmNS: NS),
                "iDitch" => Export<iDitchProject_Export>().Export(path, markers: markers, guidanceLines: lines, utmZone: Zone, utmNS: NS),
                "KML" => Export<KML_Export>().Export(path, markers: markers, lineworks: lines, utmZone: Zone, utmNS: NS),
                "DXF" => dxf.Export(path, new RasterStoreFast[0], markers: markers, lineworks: lines, surveyPoints: survey, utmZone: Zone, utmNS: NS),
                _ => Export<Shapefile_Export>().Export(path, lineworks: lines, utmZone: Zone, utmNS: NS),
            };
            Assert.True(exported, format);

            var import = ImportFactory.GetImportForFile(path);
            if (import is IImportWithReprojection)
                PickProjection(import); // WGS 1984 in the panel; DXF markers and lines too
            var results = await Import(import, path);

            var positions = results.Markers.OrEmptyIfNull().Select(m => m.Position)
                .Concat(results.PointLayers.OrEmptyIfNull().SelectMany(l => l.Points.SelectMany(p => p))).ToList();
            var expected = format == "Shapefile" ? survey[2] : marker.Position;
            bool near(XYZPoint p, XYZPoint e) => System.Math.Abs(p.X - e.X) < 0.05 && System.Math.Abs(p.Y - e.Y) < 0.05;
            Assert.Contains(positions, p => near(p, expected));
            if (format == "DXF") // The marker and the line come back where they were, as the points do
            {
                Assert.True(near(results.Markers.Single().Position, marker.Position));
                Assert.All(results.PointLayers, l => Assert.Contains(l.Points.SelectMany(p => p), p => near(p, survey[2])));
            }
        }

        /// <summary>Markers alone, without linework, are exported and read back.</summary>
        [Theory]
        [InlineData(".xml")]
        [InlineData(".dxf")]
        [InlineData(".idz")]
        public async Task MarkersAloneRoundTrip(string extension)
        {
            var path = TempFile("markers" + extension);
            var marker = new PointLabel("MB", At(5, 7, 100.5));
            var dxf = (DXF_Point_Export)Export<DXF_Point_Export>();
            dxf.Projection.CoordinateSystemType = global::ImportExportLib.GenericCoordinateSystemTypes.LatLon;
            var export = extension == ".dxf" ? dxf : extension == ".idz" ? Export<iDitchProject_Export>() : Export<FieldLevelXML_Export>();
            Assert.True(export.Export(path, markers: new[] { marker }, utmZone: Zone, utmNS: NS));

            var import = ImportFactory.GetImportForFile(path);
            if (import is IImportWithReprojection)
                PickProjection(import);
            var read = (await Import(import, path)).Markers.Single().Position;
            Assert.True(System.Math.Abs(read.X - marker.Position.X) < 0.05 && System.Math.Abs(read.Y - marker.Position.Y) < 0.05, read.ToString());
        }
    }
}
