using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ClipperLib;
using CommonLib.HelperCode;
using Shapes2DHelper;
using Xunit;

namespace WelveRix.Tests.MapLib.Geometry
{
    public class Shapes2DHelperTests
    {
        // An L shape: the square 0..10 with its top-right quarter 5..10 x 5..10 cut away.
        private static readonly List<Point> lShape = new List<Point>
        {
            new Point(0, 0), new Point(10, 0), new Point(10, 5), new Point(5, 5), new Point(5, 10), new Point(0, 10)
        };

        [Fact]
        public void PointInPolygonHandlesConcaveShapesAndHoles()
        {
            Assert.True(PolygonMath.PointInPolygon(lShape, new Point(2, 8)));
            Assert.False(PolygonMath.PointInPolygon(lShape, new Point(8, 8)));
            Assert.True(PolygonMath.PointInPolygon(lShape.Append(lShape[0]), new Point(8, 2)));

            var zone = new Polygon(lShape);
            zone.AddInnerRing(new Polygon(new List<Point> { new Point(1, 1), new Point(1, 2), new Point(2, 2), new Point(2, 1) }));
            Assert.False(zone.PointInPolygon(new Point(1.5, 1.5)));
            Assert.True(zone.PointInPolygon(new Point(3, 3)));
            Assert.Equal(75 - 1, zone.NetArea, 9);
        }

        [Fact]
        public void ScanLineFillGivesEachCellCentreInsideOnce()
        {
            var cells = PolygonMath.GetPointsWithinPolygonByScanLine(lShape, 1);
            Assert.Equal(75, cells.Count);
            Assert.Equal(cells.Count, cells.Distinct().Count());
            Assert.All(cells, c => Assert.True(PolygonMath.PointInPolygon(lShape, c)));

            // Two triangles sharing a diagonal tile a square: every centre belongs to exactly one of them.
            var a = new List<Point> { new Point(0, 0), new Point(7, 0), new Point(7, 7) };
            var b = new List<Point> { new Point(0, 0), new Point(7, 7), new Point(0, 7) };
            var both = a.GetPointsWithinPolygonByScanLineOblique(1).Concat(b.GetPointsWithinPolygonByScanLineOblique(1)).ToList();
            Assert.Equal(49, both.Count);
            Assert.Equal(49, both.Distinct().Count());
        }

        [Fact]
        public void LineThroughPolygonMeetsItsEdgesInOrder()
        {
            var square = new List<Point> { new Point(0, 0), new Point(0, 10), new Point(10, 10), new Point(10, 0) };
            var hits = PolygonMath.PointsWhereLineIntersectsPolygon(new Point(20, 5), new Point(30, 5), square);
            Assert.Equal(new[] { new Point(0, 5), new Point(10, 5) }, hits);
            Assert.Equal(2, PolygonMath.PointsWhereLineIntersectsPolygon(new Point(0, 0), new Point(1, 1), square).Count);
        }

        [Fact]
        public void ConvexHullIsClosedInTheAskedDirectionWithCornersOnly()
        {
            var points = new List<Point>();
            for (var x = 0; x <= 4; x++)
                for (var y = 0; y <= 3; y++)
                    points.Add(new Point(x, y));

            var hull = PolygonUtils.GetConvexHull(points, true, true);

            Assert.Equal(5, hull.Count);
            Assert.Equal(hull[0], hull[4]);
            Assert.True(PolygonUtils.IsClockwise(hull));
            Assert.Equal(new[] { new Point(0, 0), new Point(0, 3), new Point(4, 0), new Point(4, 3) },
                hull.Take(4).OrderBy(p => p.X).ThenBy(p => p.Y));
        }

        [Fact]
        public void DouglasPeuckerDropsPointsWithinToleranceOnly()
        {
            var line = new List<Point> { new Point(0, 0), new Point(1, 0.01), new Point(2, -0.01), new Point(3, 0), new Point(3, 3) };
            Assert.Equal(new[] { line[0], line[3], line[4] }, LineSimplifier.DouglasPeuckerReduction(line, 0.1));

            // A closed ring stays closed and keeps its corners.
            var ring = new List<Point> { new Point(0, 0), new Point(5, 0.01), new Point(10, 0), new Point(10, 10), new Point(0, 10), new Point(0, 0) };
            var reduced = LineSimplifier.DouglasPeuckerReductionMaybeRing(ring, 0.1);
            Assert.Equal(new[] { ring[0], ring[2], ring[3], ring[4], ring[0] }, reduced);
        }

        [Fact]
        public void OffsetGrowsPolygonAndKeepsItsDirection()
        {
            var clockwiseSquare = new List<Point> { new Point(0, 0), new Point(0, 10), new Point(10, 10), new Point(10, 0) };
            Assert.Equal(-100, PolygonUtils.SignedPolygonArea(clockwiseSquare), 9);

            var grown = PolygonUtils.OffsetPolygon(clockwiseSquare, 1, JoinType.jtMiter);

            Assert.Equal(-144, PolygonUtils.SignedPolygonArea(grown), 6);
            Assert.True(PolygonUtils.IsClockwise(grown));
        }
    }
}
