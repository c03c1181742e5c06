using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MapLib;
using Shapes2DHelper;
using Xunit;
using static WelveRix.Tests.MapLib.MapLibTestData;

namespace WelveRix.Tests.MapLib
{
    public class GridRuleTests
    {
        [Fact]
        public void CellsAndUtmPositionsMapBothWays()
        {
            var raster = Raster(5, 3, 2, (x, y) => 10 * x + y);
            var e = raster.Envelope;
            for (var x = 0; x < 5; x++)
                for (var y = 0; y < 3; y++)
                {
                    var cell = GridHelpers.GetGridLocation(e, raster.Grid, RasterMorphs.GridPoint2UTM(raster, x, y));
                    Assert.Equal((x, y), (cell.X, cell.Y));
                }
            // row 0 is the north edge; the east and south edges belong to the last column and row
            Assert.Equal((0, 0), (GridHelpers.GetGridLocation(e, raster.Grid, new Point(e.X, e.Y + e.Height)) is var a ? (a.X, a.Y) : default));
            Assert.Equal((4, 2), (GridHelpers.GetGridLocation(e, raster.Grid, new Point(e.X + e.Width, e.Y)) is var b ? (b.X, b.Y) : default));
            Assert.Equal(-1, GridHelpers.GetGridLocation(e, raster.Grid, new Point(e.X - 1, e.Y)).X);
            Assert.Null(raster.Utm2GridPoint(new Point(e.X - 1, e.Y)));
            var centre = RasterMorphs.GridPoint2UTM(raster, 2, 1);
#pragma warning disable CS0612 // the distance-weighted sampler is marked obsolete
            Assert.Equal(21, RasterMorphs.GetRasterValueBilinearDistanceWeighted(raster, centre.X, centre.Y), 9);
#pragma warning restore CS0612
        }

        [Fact]
        public void SubsetOverAnotherEnvelopeIsNullOffTheRaster()
        {
            var raster = Raster(4, 4, 1, (x, y) => x);
            var shifted = new Rect(raster.Envelope.X + 2, raster.Envelope.Y, 4, 4);

            var subset = raster.GetGridSubset(shifted);

            Assert.Equal(2, subset[0, 0]);
            Assert.Equal(3, subset[1, 3]);
            Assert.Equal(raster.NullValue, subset[2, 0]);
            Assert.Throws<GridSizeException>(() => raster.Grid.VerifyGridSizes(new double[4, 3]));
            Assert.Throws<GridSizeException>(() => GridHelpers.VerifyGridSizes(raster.Envelope, shifted));
        }

        /// <summary>A null cell of either surface is left out: it is null in their difference, and no sample of an average grade.</summary>
        [Fact]
        public void NullCellsAreLeftOutOfDifferencesAndGrades()
        {
            var first = Raster(20, 3, 1, (x, y) => 100 + 0.02 * x);
            var second = Raster(20, 3, 1, (x, y) => x >= 10 ? Null : 99);

            var difference = RasterMorphs.createDifferenceMap(first, second);
            Assert.Equal(1, difference.Grid[0, 1], 9);
            Assert.Equal(difference.NullValue, difference.Grid[15, 1]);

            var e = second.Envelope;
            var grade = Raster(20, 3, 1, (x, y) => x >= 10 ? Null : 100 + 0.02 * x).GetAverageGradeFraction(new Point(e.X + 0.5, e.Y + 1.5), new Point(e.X + 19.5, e.Y + 1.5));
            Assert.Equal(-0.02, grade, 6);
        }

        [Fact]
        public void QuantizedCellsTakeTheMeanOfTheirClass()
        {
            var grid = new[,] { { 1.0, 2.0 }, { 3.0, Null }, { 10.0, 12.0 } };

            var classes = GridHelpers.QuantizeGrid(grid, Null, new[] { new GridHelpers.Range(double.NegativeInfinity, 3), new GridHelpers.Range(3, double.PositiveInfinity) });

            Assert.Equal(2, classes[0, 0]);
            Assert.Equal(2, classes[1, 0]);
            Assert.Equal(Null, classes[1, 1]);
            Assert.Equal(11, classes[2, 1]);
        }

        [Fact]
        public void SimplifiedZonesKeepTheirSharedBorderIdentical()
        {
            // two zones sharing a jagged border
            var border = Enumerable.Range(0, 21).Select(i => new Point(10 + (i % 2) * 0.05, i)).ToList();
            var west = new Polygon(new[] { new Point(0, 0) }.Concat(border).Concat(new[] { new Point(0, 20) }).ToList()) { Value = 1 };
            var east = new Polygon(Enumerable.Reverse(border).Concat(new[] { new Point(20, 0), new Point(20, 20) }.Reverse()).ToList()) { Value = 2 };

            var simplifier = new PolygonSimplifier(new List<Polygon> { west, east }, 0.5);
            simplifier.EstablishTopology();
            simplifier.SimplificationMethod = SimplificationMethods.RamerDouglasPeucker;
            var zones = simplifier.RemakePolygons();

            var westBorder = zones[0].PolyCoords.Where(p => p.X > 5).ToList();
            var eastBorder = zones[1].PolyCoords.Where(p => p.X < 15).ToList();
            Assert.True(westBorder.Count < border.Count);
            Assert.Equal(westBorder.OrderBy(p => p.Y), eastBorder.OrderBy(p => p.Y));
            Assert.Equal(new[] { 1.0, 2.0 }, zones.Select(z => z.Value));
        }

        [Fact]
        public void LayerNamesUsedByTheProgramFindTheirSavedLayer()
        {
            Assert.Equal(TCI.LayerNames[SurfaceLayerTypesV2.CutAndFill], TCI.LayerNames[SurfaceLayerTypesV2.CutFill]);
            Assert.Equal(TCI.LayerNames[SurfaceLayerTypesV2.Design], TCI.LayerNames[SurfaceLayerTypesV2.Target]);
            Assert.Equal(TCI.LayerNames[SurfaceLayerTypesV2.ElevationAsApplied], TCI.LayerNames[SurfaceLayerTypesV2.AsApplied]);
            Assert.True(SurfaceLayerTypesV2.DesignSurface.SurfaceLayerTypeIsElevationModel());
            Assert.False(SurfaceLayerTypesV2.CutFill.SurfaceLayerTypeIsElevationModel());
        }
    }
}
