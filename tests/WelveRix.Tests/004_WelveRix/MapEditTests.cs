using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using MapLib;
using WelveRix.Helpers;
using WelveRix.Models;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>Map edits, markers, surfacing, save and delete and grade control through the program's AppModel.</summary>
    [Collection(nameof(AppModel))]
    public class MapEditTests
    {
        /// <summary>The receiver's port: what the program writes to it is kept.</summary>
        private class Port : SerialPortReader
        {
            public string Sent = "";
            public override void Write(string data) => Sent += data;
        }

        private static (AppModel, LorvaLioProjectVariablesV2, Port, GPSManager) newProject()
        {
            MessageBoxHelper.IsInTest = true;
            var port = new Port { ForceNotOpen = true };
            var manager = new GPSManager(port, new GPSManager.GPSConfiguration { UtmZone = 56, UtmNS = "S", ImplementConfiguration = ImplementConfiguration.Single });
            var app = new AppModel(manager);
            var project = app.ProjectVariables = new LorvaLioProjectVariablesV2 { UtmZone = 56, UtmNS = "S" };
            project.ElevationList = new ObservableCollection<XYZPoint>(Enumerable.Range(0, 36).Select(i => new XYZPoint(500000 + i % 6 * 10, 6000000 + i / 6 * 10, 100 + i % 6 * 0.1)));
            project.Boundaries = new ObservableCollection<BoundaryLine> { new BoundaryLine { Name = "b", Points = new ObservableCollection<XYZPoint>(new[] { new XYZPoint(500000, 6000000, 0), new XYZPoint(500050, 6000000, 0), new XYZPoint(500050, 6000050, 0), new XYZPoint(500000, 6000000, 0) }) } };
            return (app, project, port, manager);
        }

        private static void grading(LorvaLioProjectVariablesV2 project, double x0 = 500000, double y0 = 6000000)
        {
            var design = Raster(40, 40, 1, (x, y) => 100, x0, y0);
            project.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> { [SurfaceLayerTypesV2.Design] = design, [SurfaceLayerTypesV2.CutFill] = design.Clone() });
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.SaveAsTaskDocumentationPdf; // the grading blade's tab
        }

        [Fact]
        public void EditsInTheSurfacingMapReachWhatItDrawsAndSurfaces()
        {
            // "Create the elevation surface" opens the map in ImportRawMapData (WizardController_Vellezo).
            var (app, project, _, _) = newProject();
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.ImportRawMapData;
            app.SetupModelPriorToShowingMapperScreen(false);

            project.Temp.SelectedElevationList = project.CurrentElevationPoints.Take(4).ToList();
            app.DeleteSelectedSurveyPoints();
            app.DeleteBoundaries(project.CurrentBoundaries.ToList());

            Assert.Equal(32, app.GetCombinedElevationPoints().Count());
            Assert.Empty(project.CurrentBoundaries);
            Assert.Equal(36, project.ElevationList.Count);

            // Surfacing (the blade's SurfaceDataPoints) first asks whether the edited points are kept.
            var asked = new List<string>();
            MessageBoxHelper.OnMessageBoxRequested += (message, _) => asked.Add(message);
            app.CheckIfChangesToCollectedPointsShouldBePersisted();
            Assert.Contains("Keep changes to elevation points?", asked);
        }

        [Fact]
        public void HeightOffsetInTheCollectMapIsWhatKeepChangesSaves()
        {
            // The selection (FilterPoints_Vellezo) is taken from the points the map draws; "Keep changes" copies those.
            var (app, project, _, _) = newProject();
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.CollectRawMapData;
            app.SetupModelPriorToShowingMapperScreen(false);

            project.Temp.SelectedElevationList = project.CurrentElevationPoints.Take(1).ToList();
            app.modifySelectedElevationHeight(0.5);

            Assert.Equal(100.5, project.CurrentElevationPoints[0].Z, 6);
            Assert.Equal(100, project.ElevationList[0].Z, 6);
            Assert.True(project.ElevationPointsBeingCollectedHasChanged);
        }

        [Fact]
        public void DeleteSurfaceLeavesNoSurface()
        {
            // Survey tab, Delete surface, Yes.
            var (app, project, _, _) = newProject();
            project.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> { [SurfaceLayerTypesV2.Elevation] = Raster(6, 6, 10, (x, y) => 100) });

            app.UnattendedSurfacing(true).Wait();

            Assert.Null(project.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.ElevationSurface));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SwmImportSurfacesThePointsItAdds(bool withADrivenDrainWithoutHeights)
        {
            // SwmSelectPage_Vellezo's Select adds the points, hands them to collection and surfaces them unattended;
            // a driven drain whose points have no heights is left out and the points still surface.
            var (app, project, _, _) = newProject();
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.Step4;
            project.ElevationPointsBeingCollected = project.ElevationList;
            if (withADrivenDrainWithoutHeights)
                project.Drains = new ObservableCollection<DrainLine> { new DrainLine { Name = "d", Points = new ObservableCollection<XYZPoint>(new[] { new XYZPoint(500010, 6000010, double.NaN), new XYZPoint(500040, 6000010, double.NaN) }) } };

            app.UnattendedSurfacing(false).Wait();

            Assert.NotNull(project.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.ElevationSurface));
        }

        [Fact]
        public void ResurfacingTellsTheMapOfTheNewSurface()
        {
            // The surfacing map's "Create surface" over an existing surface: the map hears of the change when surfacing ends.
            var (app, project, _, _) = newProject();
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.ImportRawMapData;
            app.SetupModelPriorToShowingMapperScreen(false);
            project.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> { [SurfaceLayerTypesV2.Elevation] = Raster(6, 6, 10, (x, y) => 100) });
            var changes = 0;
            project.SurfaceRasterStoresHistory.OnChanged += (_, _) => changes++;

            app.SurfaceDataPoints(false).Wait();

            Assert.NotNull(project.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.ElevationSurface));
            Assert.NotEqual(0, changes);
        }

        [Fact]
        public void SurfacedProjectIsSavedAndReopenedWithItsSurface()
        {
            // The surfacing map's "Create surface", then the save LorvaLioProjectVariablesV2.Save hands on to, and Open.
            var (app, project, _, _) = newProject();
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.ImportRawMapData;
            app.SetupModelPriorToShowingMapperScreen(false);
            app.SurfaceDataPoints().Wait();
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Field.tci");

            project.Save(file, "Created using tests");

            var read = LorvaLioProjectVariablesV2.Load(file);
            Assert.NotNull(read.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.ElevationSurface));
        }

        [Fact]
        public void ARestoreFileOpensUnderTheProjectsName()
        {
            // AppModel offers "<project>.backup" as a restore file; its extension may be in capitals.
            var (_, project, _, _) = newProject();
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Field.tci");
            project.Save(file, "Created using tests");
            File.Copy(file, file + ".BACKUP");

            var read = LorvaLioProjectVariablesV2.Load(file + ".BACKUP");

            Assert.Equal(file, read.Temp.ProjectFilename);
        }

        [Fact]
        public void MarkersFromTheSurveyTabTakeTheSurveyWithoutASurface()
        {
            // The Survey tab's Markers button opens the collect map; with no surface the marker blade's cursor
            // resets to the survey's centre and a click takes the height of the nearest survey point.
            var (app, project, _, _) = newProject();
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.CollectRawMapData;
            project.Temp.CurrentDesignType = LorvaLioDesignTypes.PointLabelManager;
            app.SetupModelPriorToShowingMapperScreen(false);

            Assert.Equal(new System.Windows.Point(500025, 6000025), project.Temp.BoundingBox.GetCenter());
            Assert.Equal(100.3, app.GetNearestElevationPointZ(new System.Windows.Point(500031, 6000012)), 6);
        }
    

        [Fact]
        public void StandingStillWhileGradingSendsTheDesignElevation()
        {
            // AppModel's one-second timer when the machine stands still in the grading step.
            var (app, project, port, _) = newProject();
            grading(project);
            app.TargetElevations[Implement.Implement1] = 100.25;

            Assert.True(app.OutputNMEAStringIfNotMovingOrControlling());
            Assert.StartsWith("$JD,ELEV,100.25\r\n", port.Sent);
        }

        [Fact]
        public void BladeFixesWhileGradingCountPasses()
        {
            // Each fix of blade 1 goes through AppModel.gpsChanged, as InitializeFromSettingsAsync subscribes it.
            var (app, project, port, manager) = newProject();
            manager.ImplementUpdated += app.gpsChanged;
            app.ApplicationSettings.Implement.Implement1Width = 4;
            app.ApplicationSettings.EnablePassCount = true;
            void fix(int i) => port.AddDataStringForTests(Comms.GPSManagerTests.Sentence($"GPGGA,10150{i}.00,2729.{9999 - 20 * i:0000}000,S,15154.0000000,E,4,12,0.8,400.000,M,0.0,M,1.0,0001"));
            fix(0);
            var start = manager.Implement1.UtmPositionZeroCalibrated;
            grading(project, start.X - 20, start.Y - 20);
            project.Temp.MachineControlIsActive = true;

            fix(1);
            fix(2);

            var passes = project.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.PassCount];
            Assert.Equal(1, passes.GetElevation(new System.Windows.Point(start.X, start.Y + 2)).Value);
        }
    }
}
