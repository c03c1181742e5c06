using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using MapLib.DesignTools;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.MapLib
{
    public class DesignJobTests
    {
        [Fact]
        public void MultiFitDrainIsDesignedByTheOptimiserAndCutIntoTheSurface()
        {
            var (ground, drain) = HumpAndDrain(5);
            var y0 = ground.Envelope.Y + 2.5;

            drain.RecalculateDrainProfileFromSettings(ground, ground, multiFitMessageAlarm: false);

            Assert.True(drain.DidMultiFitSucceed);
            var profile = drain.DrainProfile;
            for (var i = 1; i < profile.Count; i++)
            {
                if (profile[i].X - profile[i - 1].X < 1e-6) continue;
                var slope = 100 * (profile[i].Y - profile[i - 1].Y) / (profile[i].X - profile[i - 1].X);
                Assert.InRange(Math.Abs(slope), 0.1 - 1e-3, 2 + 1e-3);
            }
            // the hump is cut: the drain runs below the ground there
            var atHump = profile.First(p => p.X >= 20);
            Assert.True(atHump.Y < 100.2);

            var design = ground.Clone();
            var (cut, cutCells, fill, fillCells) = DrainDesign.CreateDrainsSurface(ground, design, new[] { drain });
            Assert.True(cut > 0);
            Assert.True(cutCells > 0);
            var hump = RasterMorphs.UTM2GridPoint(design, new Point(ground.Envelope.X + 20.5, y0));
            Assert.True(design[hump.X, hump.Y] < ground[hump.X, hump.Y]);
        }

        [Fact]
        public void AutoDrainPathsMeetingInAValleyFormOneTree()
        {
            // a valley along column 4 running south (row index increasing)
            var valley = Raster(9, 12, 2, (x, y) => 50 + Math.Abs(x - 4) * 0.5 - y * 0.1);
            List<Point<int>> path(params (int x, int y)[] cells) => cells.Select(c => new Point<int>(c.x, c.y)).ToList();
            var trunk = Enumerable.Range(5, 7).Select(y => (4, y)).ToArray();
            var west = path(new[] { (1, 2), (2, 3), (3, 4), (4, 5) }.Concat(trunk.Skip(1)).ToArray());
            var east = path(new[] { (7, 1), (6, 2), (5, 3), (4, 4) }.Concat(trunk).ToArray());

            var tree = new AutoDrainTree();
            tree.InsertMany(new[] { west, east }, valley);

            Assert.Single(tree.Roots);
            Assert.Equal(2, tree.GetLeafNodes().Count());
            var root = tree.Roots[0];
            Assert.Equal(new Point<int>(4, 11), root.GridPoints.Last());
            // every branch ends where the trunk starts
            foreach (var leaf in tree.GetLeafNodes())
            {
                Assert.Equal(leaf.Parent.GridPoints.First(), leaf.FullGridPoints.SkipWhile(p => p != leaf.GridPoints.Last()).Skip(1).First());
            }
        }

        [Fact]
        public void TerraceSetFindsUphillAndSpacesTerraces()
        {
            // slope rising 2 % to the north
            var slope = Raster(20, 20, 5, (x, y) => 200 + (19 - y) * 0.1);
            var e = slope.Envelope;
            var north = new ObservableCollection<Point> { new Point(e.X + 50, e.Y + 10), new Point(e.X + 50, e.Y + 90) };
            var terraces = new TerraceSet("T", north);

            terraces.RefreshPrevailingSlopeAndIsUphill(slope);
            Assert.True(terraces.IsUphill);
            var south = new TerraceSet("T2", new ObservableCollection<Point>(north.Reverse()));
            south.RefreshPrevailingSlopeAndIsUphill(slope);
            Assert.False(south.IsUphill);

            terraces.TerraceDistanceFromA = 10;
            terraces.AddTerraceDistance();
            terraces.AddTerraceDistance();
            terraces.AddTerraceDistance();
            Assert.Equal(new[] { 10.0, 20, 30 }, terraces.Terraces.Select(t => t.StartDistance));
            Assert.Equal(40, terraces.TerraceDistanceFromA);
        }

        [Fact]
        public void TerraceAddedBelowTheOthersLeavesTheNextDistanceAfterTheLast()
        {
            var e = Raster(20, 20, 5, (x, y) => 200).Envelope;
            var terraces = new TerraceSet("T", new ObservableCollection<Point> { new Point(e.X + 50, e.Y + 10), new Point(e.X + 50, e.Y + 90) });

            foreach (var distance in new[] { 10.0, 20, 5 })
            {
                terraces.TerraceDistanceFromA = distance;
                terraces.AddTerraceDistance();
            }

            Assert.Equal(new[] { 5.0, 10, 20 }, terraces.Terraces.Select(t => t.StartDistance));
            Assert.Equal(30, terraces.TerraceDistanceFromA);
        }

        [Fact]
        public void TrackTurnsAtItsMiddlePointAndHeadsOnToItsLast()
        {
            // east 10 m, then north 10 m
            var track = new TrackPoints(new[] { new Point(0, 0), new Point(10, 0), new Point(10, 10) }, 1);

            Assert.Equal(3, track.Count());
            Assert.Equal(45, track.get(1).GetTurningAngle(), 6); // measured from the previous point
            Assert.Equal(90, track.get(2).GetHeading(), 6);
        }

        [Fact]
        public void CutFillStatsOfSeveralRastersAddUp()
        {
            // each raster: one cell cut, one filled, one within the 0.1 m zero calibration
            RasterStoreFast cutFill(double cut, double fill)
            {
                var raster = Raster(3, 1, 10, (x, y) => x == 0 ? -cut : x == 1 ? fill : 0.05);
                raster.ZeroCutFillRange = 0.1;
                return raster;
            }

            var stats = global::MapLib.Models.CutFillStats.CalcCutFillStats(new List<RasterStoreFast> { cutFill(0.5, 0.3), cutFill(0.2, 0.4) });

            Assert.Equal((0.5, 0.4), (stats.MaxCut, stats.MaxFill));
            Assert.Equal((200.0, 200.0), (stats.AreaOfCutFudged, stats.AreaOfFillFudged));
            Assert.Equal(-70, stats.VolumeOfCutFudged, 6);
            Assert.Equal(70, stats.VolumeOfFillFudged, 6);
        }

        [Fact]
        public void RegionCountsCellsCutDeeperThanItsMaxCutDepth()
        {
            // output 2 m below the source, save one cell where the source has no value
            var region = new Region
            {
                SourceRaster = Raster(4, 4, 10, (x, y) => x == 3 && y == 3 ? Null : 100),
                OutputRaster = Raster(4, 4, 10, (x, y) => 98)
            };

            Assert.Equal(15, region.PixelsGreaterThanMaxCutDepth);
            region.MaxCutDepth = 3;
            Assert.Equal(0, region.PixelsGreaterThanMaxCutDepth);
        }

        [Fact]
        public void ClassifiedRasterIsClumpedAndVectorisedIntoZones()
        {
            // two zones: value 1 west of column 3, value 2 east of it, one null cell
            var raster = Raster(6, 4, 10, (x, y) => x == 5 && y == 0 ? Null : x < 3 ? 1 : 2);

            var clumps = ZoneClump.FindZonesByScanMethod(raster.Grid, out var ids);
            var values = ZoneClump.GetClumpValues(raster.Grid, clumps);
            Assert.Equal(3, clumps.Count); // two zones and the null cell
            Assert.Equal(ids[0, 0], ids[2, 3]);
            Assert.NotEqual(ids[0, 0], ids[3, 0]);

            var zones = ZoneVectorizer.ConvertGridCoordsToReal(raster, ZoneVectorizer.Vectorize(raster));
            Assert.Equal(2, zones.Count);
            var west = zones.Single(z => z.Value == 1);
            var east = zones.Single(z => z.Value == 2);
            Assert.Equal(12 * 100, west.NetArea, 3);
            Assert.Equal(11 * 100, east.NetArea, 3);
            Assert.True(west.PointInPolygon(new Point(raster.Envelope.X + 15, raster.Envelope.Y + 20)));
            Assert.False(east.PointInPolygon(new Point(raster.Envelope.X + 55, raster.Envelope.Y + 35)));
        }

        [Fact]
        public void ConcaveHullFollowsTheNotchOfAPointCloud()
        {
            // a C-shaped cloud of points on a 1 m lattice: the 0..20 square less the notch 16..20 x 8..12
            var points = new List<Point>();
            for (var x = 0; x <= 20; x++)
                for (var y = 0; y <= 20; y++)
                    if (!(x > 15 && y > 7 && y < 13))
                        points.Add(new Point(x, y));

            var hull = global::MapLib.ConcaveHull.ConcaveHull.GenerateHull(points, 2);
            var convex = PolygonUtils.GetConvexHull(points, false, true, default);

            Assert.True(Math.Abs(PolygonUtils.SignedPolygonArea(hull)) < Math.Abs(PolygonUtils.SignedPolygonArea(convex)) - 20, string.Join(";", hull));
            Assert.False(Shapes2DHelper.PolygonMath.PointInPolygon(hull, new Point(18, 10)));
            Assert.True(Shapes2DHelper.PolygonMath.PointInPolygon(hull, new Point(2, 10)));
            Assert.All(points, p => Assert.True(Shapes2DHelper.PolygonMath.PointInPolygon(hull, p) || hull.Any(h => (h - p).Length < 1e-9)
                || PolyLineUtils.DistanceToLine(hull.Append(hull[0]), p) < 1e-6));
        }

        [Fact]
        public void CancellingTheHullWhileItSortsIsACancellation()
        {
            // columns of survey points share their X, so the sort compares Y, where it checks the token
            var points = Enumerable.Range(0, 20).SelectMany(x => Enumerable.Range(0, 3).Select(y => new Point(x, y * 5))).ToList();

            Assert.ThrowsAny<OperationCanceledException>(() => global::MapLib.ConcaveHull.ConcaveHull.GenerateHull(points, 2, true, new System.Threading.CancellationToken(true)));
        }

        [Fact]
        public void SwathWidthIsTheSpacingOfTheDrivenPasses()
        {
            // five passes 12 m apart, driven alternately north and south, a point each metre
            var points = new List<XYZPoint>();
            for (var pass = 0; pass < 5; pass++)
            {
                var ys = Enumerable.Range(0, 200).Select(i => (double)i);
                foreach (var y in pass % 2 == 0 ? ys : ys.Reverse())
                    points.Add(new XYZPoint(1000 + pass * 12, 5000 + y, 10));
            }

            Assert.Equal(12, SwathWidthAnalyser.GetSwathWidth(points), 0);
        }

        [Fact]
        public void CutFillBiasBalancesTheDesign()
        {
            // raw rolls ±0.5 m around 10, design flat at 10.3: mostly fill
            var raw = new double[20, 20];
            var design = new double[20, 20];
            for (var x = 0; x < 20; x++)
                for (var y = 0; y < 20; y++)
                {
                    raw[x, y] = 10 + 0.5 * Math.Sin(x * 0.7) * Math.Cos(y * 0.4);
                    design[x, y] = 10.3;
                }

            var bias = CutFillBias.CalculateCutBiasJJ(raw, design, Null, 1.2, 0, 2, 0.01, out var balanced);

            Assert.True(bias < 0);
            Assert.Equal(1.2, CutFillBias.CalculateCutFillRatio(raw, balanced, Null, 2), 1);
            Assert.Equal(1.2, GridHelpers.CalculateCutFillRatio(raw, balanced, Null), 1);
            Assert.Equal(10.3, design[0, 0]); // the input design is not changed
        }

        [Fact]
        public void CutFillBiasLeavesItsBestBiasAppliedWhenItStalls()
        {
            // the design reaches no cells, so no bias brings in the asked import; the search stalls and must leave its best (no) bias applied
            var applied = new List<double>();
            CutFillBias.EstimateVerticalShiftForVolumes(100, 1.2, bias => { applied.Add(bias); return (0, 0, 0, 0); }, 4, out var maxedOut);

            Assert.False(maxedOut);
            Assert.True(applied.Count > 2);
            Assert.Equal(0, applied.Last());

            // a sweep design asked for an import alone balances at a ratio of 1
            Assert.Equal(0, global::MapLib.Design_Tools.SweepDesign.Apply(Raster(4, 4, 1, (x, y) => 10), Array.Empty<global::MapLib.Design_Tools.SweepLine>(), importExport: 100).cutVolumeM3);
        }

        /// <summary>A sweep profile's nodes, once replaced (its node list cleared), no longer change the profile; its new nodes do.</summary>
        [Fact]
        public void ReplacedSweepNodesNoLongerChangeTheProfile()
        {
            var profile = new global::MapLib.Design_Tools.SweepProfile(new Point(-2, 0), new Point(2, 0));
            var replaced = profile.Nodes[0];
            profile.ReplaceNodesWith(new[] { new Point(-3, 0), new Point(3, 0) });
            var changes = new List<string>();
            profile.PropertyChangedRecursive += (sender, names) => changes.Add(names);

            replaced.X = -1;
            Assert.Empty(changes);
            profile.Nodes[0].X = -4;
            Assert.NotEmpty(changes);
        }
    }
}
