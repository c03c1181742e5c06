using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImportExportLib;
using ImportExportLib.Models;
using MapLib;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>How the factories pick imports and exports, how projections are chosen, and what bad input gives.</summary>
    [Collection("ImportExport")]
    public class RulesTests
    {
        [Fact]
        public void TheFactoryPicksTheImportByExtensionAndXmlByItsRoot()
        {
            Assert.IsType<LAS_Import>(ImportFactory.GetImportForFile("survey.LAS"));
            Assert.IsType<CSV_Import>(ImportFactory.GetImportByExtension(".csv"));
            Assert.IsType<RCD_Import>(ImportFactory.GetImportForFile(Path.Combine("card", "RCD")));
            Assert.Null(ImportFactory.GetImportForFile("notes.doc"));

            var fieldLevel = TempFile("field.xml");
            File.WriteAllText(fieldLevel, "<?xml version=\"1.0\" encoding=\"utf-16\"?><field_level/>");
            var landXml = TempFile("site.xml");
            File.WriteAllText(landXml, "<LandXML/>");
            Assert.IsType<FieldLevelXML_Import>(ImportFactory.GetImportForFile(fieldLevel));
            Assert.IsType<LandXml_Import>(ImportFactory.GetImportForFile(landXml));

            // the factories offer the public top-level classes: a shapefile reader that isn't an import is left out,
            // nor the internal earthworks export, and a single-file-or-folder export offers itself, not its two variants
            Assert.DoesNotContain(ImportFactory.GetAllImports(), i => i.Name == "Shapefile (EGIS)");
            Assert.DoesNotContain(ExportFactory.GetAllExports(), e => e.GetType().Name == "BrirorenEarthworks_Export");
            Assert.Contains(ExportFactory.GetAllExports(), e => e.GetType() == typeof(CSV_Export));
            Assert.DoesNotContain(ExportFactory.GetAllExports(), e => e is CSV_Export.CSV_ExportSingle);
        }

        [Fact]
        public async Task LandXmlScanTakesTheProjectionAndUnitsFromTheFile()
        {
            var path = TempFile("site.xml");
            File.WriteAllText(path, "<LandXML><Units><Imperial linearUnit=\"foot\"/></Units><CoordinateSystem epsgCode=\"32755\"/></LandXML>");
            var import = (LandXml_Import)ImportFactory.GetImportForFile(path);
            Assert.Null(await import.Scan(path));

            Assert.Equal(GenericCoordinateSystemTypes.UTM, import.Projection.CoordinateSystemType);
            Assert.Equal(55, import.Projection.SelectedProjection.Zone);
            Assert.True(import.Projection.SelectedProjection.IsSouth);
            Assert.Equal(CommonLib.HelperCode.InteropLengthUnits.FEET_INTERNATIONAL, import.Projection.ElevationUnits);
        }

        [Fact]
        public async Task BadInputGivesAMessage()
        {
            var csv = TempFile("bad.csv");
            File.WriteAllText(csv, "Longitude,Latitude,Elevation\n151.0,-27.0,100\nabc,-27.0,100\n");
            var import = ImportFactory.GetImportForFile(csv);
            PickProjection(import);
            Assert.StartsWith("Line 3", (await import.Import(csv)).ErrorMessage);

            Assert.NotNull((await ImportFactory.GetImportByExtension(".gps").Import(TempFile("missing.gps"))).ErrorMessage);

            var folder = Path.GetDirectoryName(TempFile("empty"));
            var adapt = (ICanScan)ImportFactory.GetImportForFile(Path.Combine(folder, "field.jd-data"));
            Assert.Contains("ADAPT", await adapt.Scan(folder));

            var asc = TempFile("bad.asc");
            File.WriteAllText(asc, "rows 3\n");
            Assert.NotNull(await ((ICanScan)ImportFactory.GetImportForFile(asc)).Scan(asc));

            // a Field Level II grid reaches about 8 km from its master bench
            var fmx = (FieldLevelII_QuareNo_FMX_Export)Export<FieldLevelII_QuareNo_FMX_Export>();
            var rasters = new[] { Plane(SurfaceLayerTypesV2.Design), Plane(SurfaceLayerTypesV2.CutFill, 0.1, flat: true) };
            Assert.Null(fmx.InvalidMessage(rasters, new[] { new PointLabel("MB", At(1, 1, 100)) }, null, null, null, Zone, NS));
            Assert.Contains("too far", fmx.InvalidMessage(rasters, new[] { new PointLabel("MB", At(10000, 1, 100)) }, null, null, null, Zone, NS));

            // a LandXML file without units or data is scanned and then gets the import's own message
            var bare = TempFile("bare.xml");
            File.WriteAllText(bare, "<LandXML><Surfaces/></LandXML>");
            var landXml = ImportFactory.GetImportForFile(bare);
            Assert.Null(await ((ICanScan)landXml).Scan(bare));
            landXml.UtmManager = new UTMManager(Zone, NS);
            Assert.Equal("No data was found in the given file.", (await landXml.Import(bare)).ErrorMessage);
            var idz = TempFile("bad.idz");
            File.WriteAllText(idz, "not a project");
            var iDitch = ImportFactory.GetImportForFile(idz);
            iDitch.UtmManager = new UTMManager(Zone, NS);
            Assert.Equal("Can't read this file as an iDitch project.", (await iDitch.Import(idz)).ErrorMessage);
        }
    }
}
