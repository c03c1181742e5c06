using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.Models;
using ImportExportLib.TCISaveFormat;
using JdEicHelpers;
using MapLib;
using WelveRix.Models;
using WelveRix.Views.WizardPages;
using Xunit;
using TrueIf = WelveRix.Views.WizardPages.TrueIf;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>The export page's layer list and the options its panels set, as the page hands them to the formats.</summary>
    [Collection("ImportExport")]
    public class ExportPageTests
    {
        [Fact]
        public async Task DrainsChosenAsGuidanceGoToAnIDitchProjectAndComeBackInAnotherZone()
        {
            // The layer list's "as guidance" box on the project's drains
            var project = new LorvaLioProjectVariablesV2(LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber) { UtmZone = Zone, UtmNS = NS };
            foreach (var i in new[] { 1, 2 })
            {
                project.Drains.Add(new DrainLine { Name = "D" + i, Points = new[] { At(2, 10 * i, 99), At(30, 10 * i, 98.5) }.ToObservable() });
                project.PointLabels ??= new ObservableCollection<PointLabel>();
                project.PointLabels.Add(new PointLabel("M" + i, At(2, 10 * i, 99)));
            }
            var layers = WizardPageExport_Vellezo.GetLayers(project).ToList();
            var drains = layers.Single(l => l.Name == "Drains");
            drains.IsGuidanceLine = true;
            var export = Export<iDitchProject_Export>();
            Assert.True(TrueIf.ShouldLayerBeEnabled(drains, export));
            var guidance = layers.Where(l => l.DataIsLinework && l.IsGuidanceLine).SelectMany(l => (IEnumerable<LineworkPath>)l.Data).ToList();
            Assert.Null(export.InvalidMessage(null, layers.GetMarkers(), null, guidance, null, Zone, NS));
            var path = TempFile("drains.idz");
            Assert.True(export.Export(path, markers: layers.GetMarkers(), guidanceLines: guidance, utmZone: Zone, utmNS: NS));

            // Into a project of the next zone, the markers move with the drains they sit on
            var import = ImportFactory.GetImportForFile(path);
            import.UtmManager = new UTMManager(55, NS);
            var read = await import.Import(path);
            Assert.Equal(new[] { "D1", "D2" }, read.PointLayers.Select(l => l.Name).OrderBy(n => n));
            Assert.Equal(new[] { "M1", "M2" }, read.Markers.Select(m => m.Name).OrderBy(n => n));
            foreach (var (drain, marker) in read.PointLayers.OrderBy(l => l.Name).Zip(read.Markers.OrderBy(m => m.Name)))
            {
                var start = drain.Points.Single().First();
                Assert.True(start.X > 700000 && System.Math.Abs(start.X - marker.Position.X) < 0.01 && System.Math.Abs(start.Y - marker.Position.Y) < 0.01);
                Assert.Equal(99, start.Z, 3);
            }
        }

        [Fact]
        public void ContoursWithoutLabelsAreListedAsLevees()
        {
            // a project whose contours came without labels: the collection gives them none
            var project = new LorvaLioProjectVariablesV2(LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber) { UtmZone = Zone, UtmNS = NS };
            project.ContourCollection = new ContourCollection(new List<double> { 99 }, new List<System.Windows.Point[]> { new[] { At(0, 0, 99).ToPoint(), At(30, 0, 99).ToPoint() } }, null);

            var levees = WizardPageExport_Vellezo.GetLayers(project).Single(l => l.Name == "Levees");
            Assert.Equal(2, ((IEnumerable<LineworkPath>)levees.Data).Single().Path.Count);
        }

        [Fact]
        public void LoggaFileNamesTheGrowerFarmAndFieldChosenOnItsPanel()
        {
            // The panel's selectors set Client, Farm and Field
            var export = (LoggaProject_Export)Export<LoggaProject_Export>();
            (export.Client, export.Farm, export.Field) = ("Smith", "Kurrajong", "North 3");
            var path = TempFile("survey.TerraLoggaProject");
            Assert.True(export.Export(path, surveyPoints: Survey(), utmZone: Zone, utmNS: NS));

            LoggaProject_Export.TerraLoggaProjectVariables saved;
            using (var reader = File.OpenText(path))
                saved = (LoggaProject_Export.TerraLoggaProjectVariables)new XmlSerializer(typeof(LoggaProject_Export.TerraLoggaProjectVariables)).Deserialize(reader);
            Assert.Equal(("Smith", "Kurrajong", "North 3"), (saved.SelectedGrower, saved.SelectedFarm, saved.SelectedField));
            Assert.Equal(Survey().Select(p => (p.X, p.Y, p.Z)), saved.DataList.Select(p => (p.X, p.Y, p.Z)));
        }

        [Theory]
        [InlineData(typeof(RCD_Curve_Export))]
        [InlineData(typeof(UploadToJD_Curve_Export))]
        public void CurveExportNeedsTheProfileItsPanelSets(System.Type type)
        {
            // Without a profile a Gen 4 card is refused with the format's message; the panel's boxes set it, and the card carries it
            var export = (RCD_Curve_Export)ExportFactory.GetAllExports().Single(e => e.GetType() == type);
            var lines = new[] { new LineworkPath(Survey(), "Row 1"), new LineworkPath(Survey().Select(p => At(p.X - Origin.X, p.Y - Origin.Y + 10, p.Z)), "Row 2") };
            (export.SystemType, export.Profile) = (SystemType.GS4, "");
            Assert.Equal("A profile must be set for Gen 4", export.InvalidMessage(null, null, null, lines, null, Zone, NS));
            (export.Profile, export.Client, export.Farm, export.Field, export.CurveType) = ("Dozer", "Smith", "Kurrajong", "North 3", CurveTypes.CurvedTrackLine);
            Assert.Null(export.InvalidMessage(null, null, null, lines, null, Zone, NS));

            GlobalProperties.TempPath = Path.GetDirectoryName(TempFile("card"));
            var folder = GlobalProperties.CurverUploadTempFolder;
            if (export is UploadToJD_Curve_Export jd)
                jd.ExportToTempFolder(guidanceLines: lines, utmZone: Zone, utmNS: NS);
            else
                Assert.True(export.Export(folder, guidanceLines: lines, utmZone: Zone, utmNS: NS));
            Assert.Equal("Dozer", (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(folder, "RCD", "Setup.json")))["Profile"]);
        }
        [Theory]
        [InlineData(typeof(CSV_Export), ".csv")]
        [InlineData(typeof(ESRI_ASCII_Export), ".asc")]
        [InlineData(typeof(FieldLevelII_QuareNo_TMX_Export), ".gps")]
        [InlineData(typeof(KML_Export), ".kml")]
        [InlineData(typeof(STL_Export), ".stl")]
        public void OptionSetOnItsPanelReachesTheFile(System.Type type, string extension)
        {
            // The panel's option, through the copy a single-file-or-folder format makes as the Export button does
            var path = TempFile("options" + extension);
            var surface = Plane();
            surface.Grid[0, 0] = surface.NullValue;
            RasterStoreFast[] rasters = { surface };
            PointLabel[] markers = null;
            List<XYZPoint> survey = null;
            var listed = ExportFactory.GetAllExports().Single(e => e.GetType() == type);
            switch (listed)
            {
                case CSV_Export csv:
                    csv.LengthType = LengthTypes.FEET;
                    (rasters, survey) = (null, Survey());
                    break;
                case ESRI_ASCII_Export esri:
                    (esri.ExportAsCornerOrCenterOfExtent, esri.NoData_Value) = (true, -1);
                    break;
                case FieldLevelII_QuareNo_TMX_Export tmx:
                    tmx.CardName = "North 3";
                    rasters = new[] { Plane(SurfaceLayerTypesV2.Design, 0.5), Plane(SurfaceLayerTypesV2.CutFill, 0.5, flat: true) };
                    markers = new[] { new PointLabel("MB", At(1, 1, PlaneZ(1, 1) + 0.5)) };
                    break;
                case KML_Export kml:
                    kml.KMLDocumentName = "North 3";
                    (rasters, markers) = (null, new[] { new PointLabel("MB", At(5, 7, 100)) });
                    break;
                case STL_Export stl:
                    stl.MillimeterScale = true;
                    break;
            }
            var export = listed is IExportSingleFileOrFolder either ? either.GetExportType(rasters, markers, null, null, survey, Zone, NS) : listed;
            Assert.True(export.Export(path, rasters, markers, null, null, survey, Zone, NS), type.Name);

            var lines = File.ReadAllLines(path);
            switch (listed)
            {
                case CSV_Export _:
                    Assert.Equal("Longitude,Latitude,Elevation(ft)", lines[0]);
                    Assert.Equal(survey[0].Z / 0.3048, double.Parse(lines[1].Split(',')[2], System.Globalization.CultureInfo.InvariantCulture), 3);
                    break;
                case ESRI_ASCII_Export _:
                    Assert.Equal(("XLLCORNER " + Origin.X, "NODATA_VALUE -1"), (lines[2], lines[5]));
                    Assert.StartsWith("-1 ", lines[6]);
                    break;
                case FieldLevelII_QuareNo_TMX_Export _:
                    Assert.StartsWith("North 3", new global::ImportExportLib.QuareNo.Trimble.TrimbleStorage(path).getCard().name);
                    break;
                case KML_Export _:
                    Assert.Contains("<name>North 3</name>", File.ReadAllText(path));
                    break;
                default:
                    using (var reader = new BinaryReader(File.OpenRead(path)))
                    {
                        reader.ReadBytes(80);
                        var top = 0f;
                        for (var facets = reader.ReadUInt32(); facets > 0; facets--)
                        {
                            var facet = Enumerable.Range(0, 12).Select(_ => reader.ReadSingle()).ToArray();
                            reader.ReadUInt16();
                            top = new[] { top, facet[5], facet[8], facet[11] }.Max();
                        }
                        Assert.InRange(top, 0.1f, 0.101f); // heights of about 100 m, a thousandth
                    }
                    break;
            }
        }
    }
}
