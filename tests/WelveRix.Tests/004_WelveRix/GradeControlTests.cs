using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using MapLib;
using MapLib.Models;
using WelveRix.Helpers;
using WelveRix.Models;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>Machine control (F) below the AppModel that feeds it GPS fixes.</summary>
    public class GradeControlTests
    {
        [Fact]
        public void CrossSlopeFollowsTheDesignAndEasesWithALimitedCut()
        {
            // The blade elevation and cross slope AppModel sends with cross-slope control on.
            var design = Raster(20, 20, 1, (x, y) => 100 + 0.02 * x);
            var ground = Raster(20, 20, 1, (x, y) => 100.5);
            var cutFill = RasterMorphs.CreateDifferenceMap(design, ground, 0);
            var blade = new Point3D(design.Envelope.X + 10.5, design.Envelope.Y + 10.5, 100.4);
            (Limits, double?, double?) target(double cutLimit) => AppModel.GetDesiredElevationAndCrossSlope(blade, design, ground, cutFill,
                EquipmentType.Scraper, LorvaLioMaxTotalCutFillTypes.Static, cutLimit, 100, 10, false, false, 0, 0, null,
                new DictionaryQueue<Point<int>, double?>(18), false, 0, 4, BladePositionAlgorithm.LeastSquares, true, 0, 0);

            var (limits, elevation, crossSlope) = target(10);
            var (limitedBy, limitedElevation, limitedCrossSlope) = target(0.15);

            Assert.Equal(Limits.UnLimited, limits);
            Assert.Equal(100.2, elevation.Value, 6);
            Assert.Equal(2, Math.Abs(crossSlope.Value), 6);
            Assert.Equal(Limits.AtCut, limitedBy);
            Assert.Equal(100.35, limitedElevation.Value, 6);
            Assert.Equal(crossSlope.Value / 2, limitedCrossSlope.Value, 6);
        }

        [Fact]
        public void BladePassRecordsAsAppliedAndItsCutFill()
        {
            // AppModel.applyAsAppliedData, then the as-applied cut/fill refresh.
            var ground = Raster(20, 20, 1, (x, y) => 100.5);
            var design = Raster(20, 20, 1, (x, y) => 100);
            var asApplied = ground.Clone();
            var cutFill = RasterMorphs.CreateDifferenceMap(design, ground, 0.02);
            var cutFillAsApplied = RasterMorphs.CreateDifferenceMap(design, asApplied, 0.02);
            var project = new LorvaLioProjectVariablesV2();
            project.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>
            {
                [SurfaceLayerTypesV2.Elevation] = ground, [SurfaceLayerTypesV2.Design] = design, [SurfaceLayerTypesV2.CutFill] = cutFill,
                [SurfaceLayerTypesV2.AsApplied] = asApplied, [SurfaceLayerTypesV2.CutFillAsApplied] = cutFillAsApplied
            });
            project.Temp.CutFillStats = CutFillStats.Calculate(cutFill); // as the design step left it
            Point3DAndHeading at(double y) => new Point3DAndHeading(500010, 6000000 + y, 100, 0, TravelDirections.Forward, TravelDirections.Forward);

            var applied = AsAppliedLogic.applyAsAppliedData(at(10), at(5), new DictionaryQueue<Point<int>, double?>(18), asApplied, ground, design,
                0.02, BladePositionAlgorithm.LeastSquares, false, 0, 0, 5, 4);
            var refreshed = new ManualResetEventSlim();
            void onUpdated() => refreshed.Set();
            Singleton.CommunicationsHub.OnAsAppliedUpdated += onUpdated;
            try
            {
                CutFill.RefreshAsAppliedCutFillAsync(project, 0.02);
                Assert.True(refreshed.Wait(10000));
            }
            finally
            {
                Singleton.CommunicationsHub.OnAsAppliedUpdated -= onUpdated;
            }

            Assert.True(applied);
            Assert.Equal(100, asApplied.GetElevation(new Point(500010, 6000007.5)).Value, 6);
            Assert.Equal(100.5, asApplied.GetElevation(new Point(500003, 6000007.5)).Value, 6);
            Assert.Equal(0, cutFillAsApplied.GetElevation(new Point(500010, 6000007.5)).Value, 6);
            Assert.Equal(-0.5, cutFillAsApplied.GetElevation(new Point(500003, 6000007.5)).Value, 6);
            Assert.False(AsAppliedLogic.applyAsAppliedData(at(25), at(5), new DictionaryQueue<Point<int>, double?>(18), asApplied, ground, design,
                0.02, BladePositionAlgorithm.LeastSquares, false, 0, 0, 5, 4), "a 20 m jump is a lost fix, not a pass");
        }
    }
}
