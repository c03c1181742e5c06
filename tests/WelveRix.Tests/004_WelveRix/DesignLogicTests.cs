using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;
using MapLib;
using SurfaceLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Views.Windows.MapperBlades;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.WelveRix
{
    /// <summary>The design jobs (E) and the drain and boundary edits (C), below the AppModel that joins them to the map.</summary>
    public class DesignLogicTests
    {
        private static double maxCut(double[,] ground, double[,] design)
        {
            double max = 0;
            for (var x = 0; x < ground.GetLength(0); x++)
                for (var y = 0; y < ground.GetLength(1); y++)
                    max = Math.Max(max, ground[x, y] - design[x, y]);
            return max;
        }

        [Fact]
        public void BestFitPlaneIsBalancedToTheCutFillRatio()
        {
            // As AppModel.createPlaneOfBestFitAsync does it: fit the plane, then shift it to the field's cut/fill ratio.
            var ground = Raster(30, 20, 2, (x, y) => 100 + 0.02 * x - 0.01 * y + ((x * 7 + y * 3) % 5 - 2) * 0.05);
            var plane = global::TopoLib.FitPlaneToGrid.GetPlaneOfBestFit(ground.Grid, out var coefficients, ground.NullValue);

            var (ratio, _) = CutFill.ApplyCutFillRatioAndImportVolume(ground.Grid, plane, ground.NullValue, ground.Envelope, 1.5, 0);

            Assert.InRange(ratio, 1.5 - 0.01, 1.5 + 0.01);
            Assert.True(plane.Cast<double>().Average() < ground.Grid.Cast<double>().Average(), "more cut than fill lowers the plane");
            CutFill.ApplyCutFillRatioAndImportVolume(ground.Grid, plane, ground.NullValue, ground.Envelope, double.NaN, -200);
            var fillMinusCut = 0.0;
            for (var x = 0; x < 30; x++)
                for (var y = 0; y < 20; y++)
                    fillMinusCut += (plane[x, y] - ground.Grid[x, y]) * 4;
            Assert.InRange(fillMinusCut, -200.5, -199.5);
        }

        [Fact]
        public void CutFillRatioShiftIsReturnedAsTheVerticalOffset()
        {
            // AppModel.createPlaneOfBestFitAsync adds the returned offset to the plane's coefficients.
            var ground = Raster(30, 20, 2, (x, y) => 100 + 0.02 * x - 0.01 * y + ((x * 7 + y * 3) % 5 - 2) * 0.05);
            var plane = global::TopoLib.FitPlaneToGrid.GetPlaneOfBestFit(ground.Grid, out _, ground.NullValue);
            var before = plane[3, 4];

            var (_, offset) = CutFill.ApplyCutFillRatioAndImportVolume(ground.Grid, plane, ground.NullValue, ground.Envelope, 1.5, 0);

            Assert.True(offset < 0);
            Assert.Equal(plane[3, 4] - before, offset, 9);
        }

        [Fact]
        public void DirectionalFitKeepsItsSlopeLimitAndIsBalanced()
        {
            // As AppModel.createDirectionalPlaneOfBestFit does it: fit along the direction, then balance to the cut/fill ratio.
            var ground = Raster(30, 20, 2, (x, y) => 100 + 0.03 * 2 * x + ((x * 5 + y * 3) % 4 - 1.5) * 0.02);
            var fit = new ElevationGridToDirectionalPlaneOfBestFit(GridHelpers.CloneGrid(ground.Grid), ground.Envelope, ground.NullValue, ground.CellWidth);

            fit.CreateDirectionalPlaneOfBestFitUsingRegression(90, DirectionalBestFitMethods.FindBest, DirectionalBestFitMethods.ManualSlope, 0, 0,
                true, 0, 1, false, 0, 0, false, false, 0, 0);
            var design = fit.DirectionalPlaneOfBestFitGrid;
            var (ratio, _) = CutFill.ApplyCutFillRatioAndImportVolume(ground.Grid, design, ground.NullValue, ground.Envelope, 1, 0);

            Assert.Equal(1, fit.PrimaryPercentSlope, 9);
            Assert.InRange(ratio, 0.99, 1.01);
            Assert.Equal(0.02, design[11, 4] - design[10, 4], 9);
            Assert.Equal(design[10, 4], design[10, 15], 9);
        }

        [Fact]
        public void MultiFitStripsKeepTheirSlopeBetweenTheLimits()
        {
            // Strips run east; the ground rises 1 %, then 4 %, against limits of 0 to 2 %.
            var ground = Raster(40, 6, 1, (x, y) => 50 + (x < 20 ? 0.01 * x : 0.2 + 0.04 * (x - 20)));
            var grid = GridHelpers.CloneGrid(ground.Grid);

            var result = BestFitPlane.BestStrips(ground, grid, ground.NullValue, 90, 0, 2, 0.1, out var incomplete, out var fraction);

            Assert.False(incomplete);
            Assert.Equal(1, fraction);
            var fit = result.DirectionalStripsOfBestFitGrid;
            for (var y = 0; y < 6; y++)
            {
                for (var x = 1; x < 40; x++)
                {
                    var slope = 100 * (fit[x, y] - fit[x - 1, y]);
                    Assert.InRange(slope, -1e-6, 2 + 1e-6);
                }
                Assert.Equal(ground.Grid[5, y] + 0.1, fit[5, y], 6);
            }
            // slopes that do fit are kept, an upside-down range leaves nothing fitted
            BestFitPlane.BestStrips(ground, grid, ground.NullValue, 90, 2, 0, 0, out incomplete, out fraction);
            Assert.True(incomplete);
            Assert.Equal(0, fraction);
        }

        [Fact]
        public void ConstrainedProfileIsTheLeastSquaresOptimum()
        {
            var distances = Enumerable.Range(0, 12).Select(i => 2.0 * i).ToArray();
            var random = new Random(3);
            var heights = distances.Select(d => 10 + random.NextDouble()).ToArray();
            var z = BestFitPlane.FitConstrainedProfile(distances, heights, -0.05, 0.02);

            double cost(double[] p) => p.Zip(heights, (a, b) => (a - b) * (a - b)).Sum();
            bool feasible(double[] p) => Enumerable.Range(1, p.Length - 1).All(i => (p[i] - p[i - 1]) / 2 >= -0.05 - 1e-9 && (p[i] - p[i - 1]) / 2 <= 0.02 + 1e-9);
            Assert.True(feasible(z));
            for (var trial = 0; trial < 20000; trial++)
            {
                var other = (double[])z.Clone();
                other[random.Next(other.Length)] += (random.NextDouble() - 0.5) * 0.02;
                if (feasible(other))
                {
                    Assert.True(cost(other) >= cost(z) - 1e-12);
                }
            }
        }

        [Fact]
        public void RegionBlendDistanceIsMeasuredFromTheBorders()
        {
            // AppModel.applyRegionSmoothAsync hands this map to PlanarSmoothing.KillSlopes as its blend area.
            var raster = Raster(20, 20, 1, (x, y) => 10);
            var border = new[] { new Point(raster.Envelope.X + 10.5, raster.Envelope.Y + 10.5) };

            var map = border.MakeProximityMapByPixels(3, raster);

            Assert.Equal(0, map[10, 9], 3);
            Assert.Equal(2, map[12, 9], 3);
            Assert.Equal(float.MaxValue, map[14, 9]);
        }

        [Fact]
        public void LeveesOfARegionReplaceOnlyThatRegionsLevees()
        {
            // AppModel.ApplyLeveesAsync, region by region.
            var hill = Raster(40, 40, 1, (x, y) => 20 - 0.1 * Math.Sqrt((x - 20) * (x - 20) + (y - 20) * (y - 20)));
            var model = new ContoursCreationModel { StartElevation = 19.5, VerticalInterval = 0.5, MinContourSize = 0 };
            var existing = new ContourCollection(new[]
            {
                new ContourData { RegionId = 7, Elevation = 1, Line = new List<Point> { new Point(0, 0), new Point(1, 1) } },
                new ContourData { RegionId = 3, Elevation = 2, Line = new List<Point> { new Point(0, 0), new Point(1, 1) } }
            });
            var added = -1;

            var contours = ContoursCreationModel.CreateContours(model, hill, hill, true, null, existing, 3, v => added = v).ToList();

            Assert.True(added >= 2);
            Assert.Single(contours, c => c.RegionId == 7);
            Assert.Equal(added, contours.Count(c => c.RegionId == 3));
            Assert.DoesNotContain(contours, c => c.RegionId == 3 && c.Elevation == 2);
            var collection = new ContourCollection(contours.Select((c, i) => new ContourData(c, i == 0 ? model : null)));
            Assert.Equal(0.5, collection.Contours[0].VerticalInterval);
        }

        [Fact]
        public void LeveesWithoutAnIntervalTakeOneFromTheSurface()
        {
            // A new ContoursCreationModel has no vertical interval yet.
            var hill = Raster(40, 40, 1, (x, y) => 20 - 0.1 * Math.Sqrt((x - 20) * (x - 20) + (y - 20) * (y - 20)));
            var model = new ContoursCreationModel { StartElevation = 19.5, VerticalInterval = double.NaN, MinContourSize = 0 };

            var contours = model.CreateContours(hill, true);

            Assert.True(model.VerticalInterval > 0);
            Assert.True(contours.Contours.Count > 1);
        }

        [Fact]
        public void ContoursCloseAroundAHill()
        {
            var cone = new double[21, 21];
            for (var c = 0; c < 21; c++)
                for (var r = 0; r < 21; r++)
                    cone[c, r] = 10 - Math.Sqrt((c - 10) * (c - 10) + (r - 10) * (r - 10));

            var lines = ElevationGridToContours.Trace(cone, -9999, 5);

            var line = Assert.Single(lines);
            Assert.Equal(line.First(), line.Last());
            Assert.All(line, p => Assert.InRange(Math.Sqrt((p.X - 10) * (p.X - 10) + (p.Y - 10) * (p.Y - 10)), 4.8, 5.2));
        }

        [Fact]
        public void DrainsAreCutNoDeeperThanAllowedAndTheFieldIsBalanced()
        {
            // DrainApplicator, as AppModel.ApplyDrains calls it.
            var (ground, drain) = HumpAndDrain(7);
            drain.RecalculateDrainProfileFromSettings(ground, ground, multiFitMessageAlarm: false);

            var free = DrainApplicator.DrainSurface(ground, null, new[] { drain }, double.NaN, 0, 5);
            var limited = DrainApplicator.DrainSurface(ground, null, new[] { drain }, double.NaN, 0, 0.1);
            var balanced = DrainApplicator.DrainSurface(ground, ground, new[] { drain }, 1, 0, 5);

            Assert.True(maxCut(ground.Grid, free.Grid) > 0.1, "the hump is cut deeper than 0.1 m without the limit");
            Assert.InRange(maxCut(ground.Grid, limited.Grid), 0.05, 0.1 + 1e-9);
            Assert.InRange(GridHelpers.CalculateCutFillRatio(ground.Grid, balanced.Grid, ground.NullValue), 0.99, 1.01);
        }

        [Fact]
        public void DrainProgressStaysWithin100OnAFieldWiderThanLong()
        {
            // The progress AppModel.ApplyDrains shows while DrainApplicator cuts the drains in; 40 columns by 7 rows
            var (ground, drain) = HumpAndDrain(7);
            drain.RecalculateDrainProfileFromSettings(ground, ground, multiFitMessageAlarm: false);
            var reported = new List<int>();

            DrainApplicator.DrainSurface(ground, null, new[] { drain }, double.NaN, 0, 5, (s, e) => reported.Add(e.ProgressPercentage));

            Assert.NotEmpty(reported);
            Assert.All(reported, p => Assert.InRange(p, 0, 100));
        }

        [Fact]
        public void DepressionsFillToTheirSpillLevel()
        {
            // MapperPage's water-depression overlay is the filled surface minus the surface.
            var field = Raster(6, 6, 1, (x, y) => 10);
            field.Grid[2, 2] = 8;
            field.Grid[3, 2] = 9;
            field.Grid[0, 3] = 9.5; // on the edge: drains away

            var filled = DepressionFiller.FillDepressions(field, null);
            var depth = GridHelpers.SubtractGridsToNewGrid(filled.Grid, field.Grid, filled.NullValue);

            Assert.Equal(2, depth[2, 2], 9);
            Assert.Equal(1, depth[3, 2], 9);
            Assert.Equal(0, depth[0, 3], 9);
            Assert.Equal(0, depth[4, 4], 9);
        }

        [Fact]
        public void RainRunsOffASlopeAndIsNeverCreated()
        {
            // The steps WaterSimulation runs.
            var slope = Raster(20, 10, 2, (x, y) => 100 - 0.05 * x);
            var sim = new WaterSimLogic();
            sim.Initialize(0.01, slope);
            Assert.Equal(0.01 * 200 * 4, sim.AppliedVolume, 6);

            var previous = sim.AppliedVolume;
            for (var i = 0; i < 60; i++)
            {
                sim.ProcessNextIteration();
                var now = sim.WaterRasterStore.ZStatistics.Sum * sim.WaterRasterStore.CellArea;
                Assert.True(now <= previous + 1e-9);
                previous = now;
            }

            Assert.Equal(60, sim.StepCount);
            Assert.True(previous < 0.5 * sim.AppliedVolume);
            Assert.All(sim.WaterRasterStore.Grid.Cast<double>(), d => Assert.True(d >= -1e-12));
        }

        [Fact]
        public void BoundaryGrowsByTheScaleDistance()
        {
            var square = new BoundaryLine();
            foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 100), (0, 100), (0, 0) })
                square.Points.Add(new XYZPoint(500000 + x, 6000000 + y, 0));

            var grown = new EditBoundary().ScaleBoundary(square, 10);

            var xs = grown.Points.Select(p => p.X - 500000).ToList();
            var ys = grown.Points.Select(p => p.Y - 6000000).ToList();
            Assert.Equal(-10, xs.Min(), 6);
            Assert.Equal(110, xs.Max(), 6);
            Assert.Equal(-10, ys.Min(), 6);
            Assert.Equal(110, ys.Max(), 6);
            Assert.Equal(grown.Points.First(), grown.Points.Last());
        }

        [Fact]
        public void DrainIsExtendedAlongItsLastSegment()
        {
            var drain = new DrainLine { Points = new[] { new XYZPoint(0, 0, 10), new XYZPoint(0, 10, 9) }.ToObservable() };
            var extend = new ExtendDrainLogic { Drain = drain, IsPointA = false, Distance = 5 };
            extend.Height = -0.5;

            var added = extend.ExtendDrain();

            Assert.Equal(3, drain.Points.Count);
            Assert.Same(added, drain.Points.Last());
            Assert.Equal(0, added.X, 9);
            Assert.Equal(15, added.Y, 9);
            Assert.Equal(8.5, added.Z, 9);
            MessageBoxHelper.IsInTest = true; // its message is shown, not raised
            Assert.Null(new ExtendDrainLogic { Drain = new DrainLine(), Distance = 5 }.ExtendDrain()); // a drain without points yet
        }

        [Fact]
        public void CrossingDrainsAreFound()
        {
            var east = new DrainLine { Name = "E", Points = new[] { new XYZPoint(0, 5, 1), new XYZPoint(10, 5, 1) }.ToObservable() };
            var north = new DrainLine { Name = "N", Points = new[] { new XYZPoint(4, 0, 2), new XYZPoint(4, 20, 4) }.ToObservable() };

            var crossings = IntersectionInfo.CalcIntersections(east, new[] { east, north }, null);

            var crossing = Assert.Single(crossings);
            Assert.Same(north, crossing.IntersectingDrain);
            Assert.Equal(new Point(4, 5), crossing.intersection.point);
            Assert.Equal(4, crossing.DistanceFromOrigin, 9);
            Assert.Equal(2.5, crossing.DrainDesignElevation, 9); // a quarter of the way along the north drain
        }

        [Fact]
        public void BladeTargetIsHeldToTheStaticCutLimit()
        {
            // The elevation AppModel sends to the grade controller.
            var design = Raster(10, 10, 1, (x, y) => 100);
            var ground = Raster(10, 10, 1, (x, y) => 100.5);
            var cutFill = Raster(10, 10, 1, (x, y) => -0.5);
            var at = new Point(design.Envelope.X + 5.5, design.Envelope.Y + 5.5);

            var (limits, target) = AppModel.GetDesiredElevation(at, design, ground, cutFill, LorvaLioMaxTotalCutFillTypes.Static, 0.2, 100, 0.3,
                false, false, 0, 0, null, new DictionaryQueue<Point<int>, double?>(18), false, false, null);

            Assert.Equal(Limits.StaticCut, limits);
            Assert.Equal(100.3, target.Value, 9);
        }

        [Fact]
        public void PatternDrainsAreLaidInParallelOnTheSurface()
        {
            // The parallel laterals AppModel.ApplyPatternDrains adds to the project.
            var ground = Raster(60, 60, 1, (x, y) => 100 - 0.01 * y);
            var pattern = new PatternDrains { LockCopyDirectionWithHeading = false, CopyCount = 3, CopyDirection = 90, CopyOffsetOrigin = 10 };
            pattern.UpdateUserLine(new Point(ground.Envelope.X + 10.5, ground.Envelope.Y + 10.5), 0, 30);

            var drains = pattern.ToDrainlines(ground, existingPatternDrainCount: 2).ToList();

            Assert.Equal(3, drains.Count);
            Assert.All(drains, d => Assert.True(d.IsPatternDrain));
            Assert.Equal("Pattern Drain 3", drains[0].Name);
            var starts = drains.Select(d => d.RealPoints.First().X - ground.Envelope.X).ToList();
            Assert.Equal(new[] { 10.5, 20.5, 30.5 }, starts.Select(x => Math.Round(x, 1)));
            Assert.All(drains, d => Assert.Equal(30, d.DrainLength, 0));
            Assert.All(drains.SelectMany(d => d.RealPoints), p => Assert.Equal(ground.GetRasterValueClosestQuad(p), p.Z, 6));
        }

        [Fact]
        public void ElevationGridIsWrittenAsCsv()
        {
            var design = Raster(20, 20, 1, (x, y) => 100 + 0.1 * x);
            var rasters = new Dictionary<SurfaceLayerTypesV2, RasterStoreFast> { [SurfaceLayerTypesV2.FinalDesign] = design };

            var csv = ElevationGridModel.ToCSV(rasters, ElevationsGridValueMode.Elevation, 2, 5, 0).ToString()
                .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            Assert.StartsWith("Latitude,Longitude,UTM X (Zone 55S),UTM Y (Zone 55S),", csv[0]);
            Assert.True(csv.Length > 4);
            foreach (var row in csv.Skip(1))
            {
                var cells = row.Split(',');
                var x = double.Parse(cells[2], System.Globalization.CultureInfo.InvariantCulture);
                if (x - design.Envelope.X < 0.5 || x - design.Envelope.X > 19.5) continue;
                // the surface rises 0.1 per metre east from the first cell centre
                var expected = 100 + 0.1 * (x - design.Envelope.X - 0.5);
                Assert.Equal(expected, double.Parse(cells[4], System.Globalization.CultureInfo.InvariantCulture), 2);
                Assert.InRange(double.Parse(cells[0], System.Globalization.CultureInfo.InvariantCulture), -90, 0);
            }
        }

        [Theory]
        [InlineData(30)]
        [InlineData(120)]
        [InlineData(200)]
        [InlineData(291.8)]
        public void FlowPathsPointDownTheSlope(double fall)
        {
            // The arrows FlowPathsDesign asks FlowPathsModel for, on a plane falling 2 % towards the compass bearing `fall`
            // (rows run south, columns east).
            var (east, north) = (Math.Sin(fall * Math.PI / 180), Math.Cos(fall * Math.PI / 180));
            var surface = Raster(40, 30, 1, (x, y) => 100 - 0.02 * (east * x - north * y));

            var points = FlowPathsModel.GetFlowpathsPointsAndHeading(surface, 5, 0, 300);

            Assert.True(points.Count > 20);
            Assert.All(points, p =>
            {
                Assert.Equal(fall, p.Heading, 2);
                Assert.Equal(2, Math.Abs(p.SlopePercent), 3);
                Assert.Equal(0, Math.IEEERemainder(p.X - (surface.Envelope.X + 20), 5), 6);
            });
        }

        [Fact]
        public void CircleGuideIsExportedAsAClosedCircle()
        {
            // Applied circle guides go to the exports as linework.
            var guide = new CircleGuide { Center = new Point(500100, 6000100), Radius = 50 };

            var line = Assert.Single(guide.ExportAsLinework());

            Assert.Equal(Colors.Black, line.LineColor);
            Assert.Equal(181, line.Path.Count);
            Assert.Equal((line.Path.First().X, line.Path.First().Y), (line.Path.Last().X, line.Path.Last().Y));
            Assert.All(line.Path, p => Assert.Equal(50, Math.Sqrt((p.X - 500100) * (p.X - 500100) + (p.Y - 6000100) * (p.Y - 6000100)), 6));
        }
    }
}
