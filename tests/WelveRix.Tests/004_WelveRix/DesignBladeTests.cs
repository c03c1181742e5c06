using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;
using MapLib;
using WelveRix.Helpers;
using WelveRix.Models;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>The map's design blades through the AppModel methods their buttons call, with the values their boxes bind.</summary>
    [Collection(nameof(AppModel))]
    public class DesignBladeTests
    {
        /// <summary>A field falling 1 % to the north (row 0), with a bump and a hollow, surfaced and open in the design map; the settings cache in a folder of its own.</summary>
        private static (AppModel, LorvaLioProjectVariablesV2) surfacedField(LorvaLioDesignTypes design = LorvaLioDesignTypes.BestFit)
        {
            MessageBoxHelper.IsInTest = true;
            var app = new AppModel();
            CacheUtil.CacheFileLocation = Path.Combine(Directory.CreateTempSubdirectory().FullName, "PropertyCache");
            CacheUtil.ClearCache();
            var project = app.ProjectVariables = app.CreateNewProjectVariablesFromSettings(app.ApplicationSettings);
            var ground = Raster(30, 20, 2, (x, y) => 100 + 0.02 * y + (Math.Abs(x - 8) + Math.Abs(y - 10) < 4 ? 0.5 : 0) - (Math.Abs(x - 22) + Math.Abs(y - 10) < 4 ? 0.4 : 0));
            project.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>
            {
                [SurfaceLayerTypesV2.Original] = ground, [SurfaceLayerTypesV2.Elevation] = ground.Clone(), [SurfaceLayerTypesV2.Primary] = ground.Clone(),
                [SurfaceLayerTypesV2.Design] = ground.Clone(), [SurfaceLayerTypesV2.DesignSrc] = ground.Clone(), [SurfaceLayerTypesV2.Corrected] = ground.Clone()
            });
            project.Temp.CurrentWizardStep = LorvaLioWizardSteps.DesignSurface;
            project.Temp.CurrentDesignType = design;
            app.SetupModelPriorToShowingMapperScreen(false);
            return (app, project);
        }

        /// <summary>The fits finish on a worker thread, under the busy indicator.</summary>
        private static void waitWhileBusy(AppModel app)
        {
            for (var i = 0; i < 200 && app.BusyIndicationStatus.ShowBusyIndicator; i++)
                Thread.Sleep(50);
        }

        /// <summary>The best-fit blade's Apply.</summary>
        private static RasterStoreFast applyBestFit(AppModel app)
        {
            app.ApplyBestFit();
            waitWhileBusy(app);
            return app.ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Corrected];
        }

        private static double cutOverFill(LorvaLioProjectVariablesV2 project, RasterStoreFast design) =>
            GridHelpers.CalculateCutFillRatio(project.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Original].Grid, design.Grid, design.NullValue);

        [Fact]
        public void TheCutFillRatioTypedBalancesTheBestFitAndIsKept()
        {
            // A new project starts at 1; 1.4 typed into the best-fit blade's box gives cut = 1.4 × fill, and the settings cache keeps it.
            var (app, project) = surfacedField();
            Assert.Equal(1.0, project.CutFillRatio);

            project.CutFillRatio = 1.4;
            var design = applyBestFit(app);

            Assert.InRange(cutOverFill(project, design), 1.39, 1.41);
            Assert.Equal(1.4, app.CreateNewProjectVariablesFromSettings(app.ApplicationSettings).CutFillRatio);
        }

        [Fact]
        public void MultiFitBalancesToTheRatioItsBoxBinds()
        {
            // The multi-fit blade's "Target cut/fill ratio" box binds ProjectVariables.CutFillRatio, which ApplyConstrainedSlopes reads.
            var (app, project) = surfacedField(LorvaLioDesignTypes.MultiFit);
            project.CutFillRatio = 1.4;
            var slopes = project.Temp.SlopeVariables;
            slopes.SlopeDirection = 0;
            slopes.SlopeMinimumAsPercent = -2;
            slopes.SlopeMaximumAsPercent = 2;

            app.ApplyConstrainedSlopes();
            waitWhileBusy(app);

            // balanced, then smoothed (ConstrainedStripsSmooth), which moves the ratio a little
            Assert.InRange(cutOverFill(project, project.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Target]), 1.35, 1.45);
        }

        [Fact]
        public void AutoDirectionAfterADirectionalFitAppliesTheFittedDirection()
        {
            // A directional fit at 90°, then the blade's Auto direction and Apply.
            var (app, project) = surfacedField();
            var fit = project.Temp.BestFitParameters;
            fit.SlopeDirection = 90;
            fit.PrimaryBestFitMethod = DirectionalBestFitMethods.DirectionalBestFit;
            applyBestFit(app);
            Assert.Equal(90, fit.SlopeDirection, 6);

            app.AutoSetPrimaryDirection();
            applyBestFit(app);

            Assert.False(fit.ManuallySetPrimaryDirection);
            Assert.InRange(fit.SlopeDirection, 1, 20); // the field falls north, a little east with the bump west of the hollow
        }

        [Fact]
        public void ManualSlopeAndSlopeRangeTypedInTheBladeShapeTheDesign()
        {
            // The field falls 1 % north; the primary direction is north (row 0), each row 2 m.
            var (app, project) = surfacedField();
            var fit = project.Temp.BestFitParameters;
            fit.SlopeDirection = 0;
            fit.SecondaryBestFitMethod = DirectionalBestFitMethods.DirectionalBestFit;
            fit.PrimaryBestFitMethod = DirectionalBestFitMethods.ManualSlope;
            fit.PrimaryForcedPercentSlope = -0.3;
            var design = applyBestFit(app);
            Assert.Equal(-0.006, design.Grid[5, 4] - design.Grid[5, 5], 6);

            fit.PrimaryBestFitMethod = DirectionalBestFitMethods.ManualSlopeRange;
            fit.PrimaryForcedPercentSlopeMin = -0.5;
            fit.PrimaryForcedPercentSlopeMax = -0.4;
            design = applyBestFit(app);
            Assert.Equal(-0.01, design.Grid[5, 4] - design.Grid[5, 5], 6);
        }

        [Fact]
        public void EveryValueModeTheElevationGridOffersIsDrawn()
        {
            // The Values list (EnumValues of ElevationsGridValueMode) and the map's AnnotationShapes.createElevationGrid.
            var (_, project) = surfacedField();
            var ground = project.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Original];
            var cutFill = RasterMorphs.CreateDifferenceMap(ground, ground.Clone(), 0.02, LorvaLioCutFillColorSchemesV2.Default, "");
            var points = new[] { new System.Windows.Point(500010, 6000010) };

            foreach (ElevationsGridValueMode mode in EnumValues.GetValues(typeof(ElevationsGridValueMode)))
                Assert.NotEmpty(AnnotationShapes.createElevationGrid(ground, cutFill, mode, points, 2).ToList());
        }
    }
}
