using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommonLib.HelperCode;
using ImportExportLib;
using ImportExportLib.Models;
using ImportExportLib.TCISaveFormat;
using MapLib;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using WelveRix.Models;
using WelveRix.Views.WizardPages;
using TrueIf = WelveRix.Views.WizardPages.TrueIf;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>
    /// Project save and open and the bundled samples. The program's own Save, Load and Load2 read
    /// AppModel.Instance, whose construction makes DispatcherTimers (user32 on Linux), and every project read sets
    /// SensorLoggingMode, whose setter reads AppModel.Instance too; so these go through what they hand on to.
    /// </summary>
    [Collection("ImportExport")]
    public class ProjectFileTests
    {
        [Fact]
        public void ProjectIsSavedWithItsLayersAndReadBackByTheImport()
        {
            // A new project as AppModel makes it, saved by the base Save that LorvaLioProjectVariablesV2.Save hands on to
            var project = new LorvaLioProjectVariablesV2(LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber) { UtmZone = 55, UtmNS = "S" };
            var elevation = Raster(10, 8, 2, (x, y) => 100 + 0.05 * x);
            var design = Raster(10, 8, 2, (x, y) => x == 0 ? Null : 100.2);
            project.ElevationList = new ObservableCollection<XYZPoint>(Enumerable.Range(0, 4).Select(i => new XYZPoint(500001 + 4 * i, 6000003, 100 + 0.1 * i)));
            project.Drains.Add(new DrainLine { Name = "D1", Points = new[] { new XYZPoint(500001, 6000001, 99), new XYZPoint(500019, 6000001, 98) }.ToObservable() });
            project.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> { [SurfaceLayerTypesV2.Elevation] = elevation });
            Assert.False(project.HasDesignRaster);
            project.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Design] = design;
            Assert.True(project.HasDesignRaster);
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Field.tci");

            project.Save(file, "Created using tests");

            // As the import window reads a project
            var import = ImportFactory.GetImportForFile(file);
            Assert.IsType<TCI_Import>(import);
            import.UtmManager = new UTMManager(55, "S");
            var read = import.Import(file).Result;
            Assert.Null(read.ErrorMessage);
            Assert.Equal(new[] { SurfaceLayerTypesV2.Elevation, SurfaceLayerTypesV2.Design }, read.Rasters.Select(r => r.RasterType).OrderBy(t => t));
            var readDesign = read.Rasters.Single(r => r.RasterType == SurfaceLayerTypesV2.Design).Raster;
            var readElevation = read.Rasters.Single(r => r.RasterType == SurfaceLayerTypesV2.Elevation).Raster;
            Assert.Equal(100.45, readElevation.Grid[9, 3], 5);
            Assert.Equal(100.2, readDesign.Grid[5, 5], 5);
            Assert.Equal(readDesign.NullValue, readDesign.Grid[0, 5]);
            Assert.Equal(4, read.PointLayers.Single(l => l.LineType == ImportPointsType.ElevationSurvey).Points.Single().Count);
            Assert.Equal("D1", read.PointLayers.Single(l => l.LineType == ImportPointsType.Drain).Name);
        }

        [Fact]
        public void ProjectWithUnlabelledContoursIsReadBackByTheImport()
        {
            // contours that came without labels, as the collection gives them when labels are missing
            var project = new LorvaLioProjectVariablesV2(LorvaLioProjectVariablesV2_JustWhatsSerialised.CurrentVersionNumber) { UtmZone = 55, UtmNS = "S" };
            project.ContourCollection = new ContourCollection(new System.Collections.Generic.List<double> { 99 },
                new System.Collections.Generic.List<System.Windows.Point[]> { new[] { new System.Windows.Point(500001, 6000001), new System.Windows.Point(500019, 6000001) } }, null);
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Field.tci");
            project.Save(file, "Created using tests");

            var import = ImportFactory.GetImportForFile(file);
            import.UtmManager = new UTMManager(55, "S");
            var read = import.Import(file).Result;
            Assert.Null(read.ErrorMessage);
            Assert.Equal(2, read.PointLayers.Single(l => l.LineType == ImportPointsType.Linework).Points.Single().Count);
        }

        [Fact]
        public void DrainProfileIsSavedAndReadBackOnACommaDecimalSystem()
        {
            // The drains text the project file (and the drains export) carries, written and read on a German system
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var drain = new DrainLine
                {
                    Name = "D1",
                    Points = new[] { new XYZPoint(500001, 6000001, 99), new XYZPoint(500019, 6000001, 98) }.ToObservable(),
                    DrainProfile = new() { new System.Windows.Point(0, 99.5), new System.Windows.Point(18, 98.25) }
                };

                var text = LorvaLioProjectVariables.DrainsToString(new ObservableCollection<DrainLine> { drain });

                Assert.Equal(drain.DrainProfile, LorvaLioProjectVariables.StringToDrainPoints(text.Split('|')[1]));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("Sample_Field", 15, 20061, 0)]
        [InlineData("Sample_Drain", 14, 0, 4)]
        public void BundledSamplesHoldWhatTheSamplePageChecks(string sample, int zone, int points, int drains)
        {
            // LorvaLioProjectVariablesV2.Load's reading of the file. The samples carry no version, so Load then
            // re-reads the same XML as the old LorvaLioProjectVariables, a DependencyObject (no dispatcher here).
            var bytes = sample == "Sample_Field" ? Properties.Resources.Sample_Field : Properties.Resources.Sample_Drain;
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, sample + ".tci");
            File.WriteAllBytes(file, bytes);

            var info = PctiRead.ReadPctiDocumentInfoSection(file, out var error, PctiCompressionMethods.GZipStream);
            Assert.True(string.IsNullOrWhiteSpace(error), error);
            Assert.Equal("BRIROREN LorvaLio Image", info.FormatName);
            var project = FileHelpers.DeserializeFromString<LorvaLioProjectVariablesV2>(info.CustomXml.Replace("LorvaLioProjectVariables", "LorvaLioProjectVariablesV2"));

            Assert.Equal(("N", zone, points, drains), (project.UtmNS, project.UtmZone, project.ElevationList.Count, project.Drains.Count));
            var layers = PctiLayerList.GetAllLayers(file).Select(l => TCI.LayerNames.Single(n => n.Value == l.LayerName).Key);
            Assert.Equal(new[] { SurfaceLayerTypesV2.Elevation, SurfaceLayerTypesV2.Design }, layers.OrderBy(t => t));
        }

        [Fact]
        public void ExportWizardOffersTheSurveyedSurfaceToImageExports()
        {
            // H: the export page's check; only an edited DEM grid needs a format that names it.
            var kml = ExportFactory.GetAllExports().Single(e => e.GetType() == typeof(KML_Export));
            var layer = new ExportLayer { Name = "Elevation", Data = Raster(4, 4, 1, (x, y) => 100), RasterLayerType = SurfaceLayerTypesV2.Elevation };

            Assert.True(TrueIf.ShouldLayerBeEnabled(layer, kml));
            layer.RasterLayerType = SurfaceLayerTypesV2.EditedDemGrid;
            Assert.False(TrueIf.ShouldLayerBeEnabled(layer, kml));
        }
    }
}
