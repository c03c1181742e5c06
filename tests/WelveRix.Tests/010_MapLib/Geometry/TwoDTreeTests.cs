using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TwoDTree.Double;
using Xunit;

namespace WelveRix.Tests.MapLib.Geometry
{
    public class TwoDTreeTests
    {
        private static (TwoDTree<int> tree, List<Point> points) makeTree()
        {
            // Random points, then a row of points in scan order as the grid-edge trees get them.
            var random = new Random(7);
            var points = Enumerable.Range(0, 400).Select(i => new Point(random.NextDouble() * 100, random.NextDouble() * 100))
                .Concat(Enumerable.Range(0, 100).Select(i => new Point(i, 50.5)))
                .ToList();
            var tree = new TwoDTree<int>();
            for (var i = 0; i < points.Count; i++)
            {
                tree.Insert(points[i].X, points[i].Y, i);
            }
            return (tree, points);
        }

        [Fact]
        public void NearestMatchesBruteForce()
        {
            var (tree, points) = makeTree();
            var random = new Random(11);
            for (var q = 0; q < 200; q++)
            {
                var query = new Point(random.NextDouble() * 120 - 10, random.NextDouble() * 120 - 10);
                var expected = points.Min(p => (p - query).LengthSquared);

                Assert.Equal(expected, (points[tree.Nearest(query.X, query.Y)] - query).LengthSquared);
                Assert.Equal(expected, (tree.NearestNode(query.X, query.Y).Point - query).LengthSquared);
            }
            Assert.Equal(points.Count, tree.NumberOfNodes);
            Assert.Null(new TwoDTree<int>().NearestNode(1, 1));
        }

        [Fact]
        public void RadialSearchMatchesBruteForceNearestFirst()
        {
            var (tree, points) = makeTree();
            var query = new Point(40, 52);

            var found = tree.RadialSearchSortedNodes(query.X, query.Y, 12);

            var expected = Enumerable.Range(0, points.Count).Where(i => (points[i] - query).Length <= 12).OrderBy(i => i);
            Assert.Equal(expected, found.Select(f => f.Value.Value).OrderBy(i => i));
            Assert.Equal(found.Select(f => f.Key).OrderBy(k => k), found.Select(f => f.Key));
            Assert.All(found, f => Assert.Equal((f.Value.Point - query).LengthSquared, f.Key, 9));
        }

        [Fact]
        public void SearchFindsExactPointsAndUpdateChangesTheirValue()
        {
            var (tree, points) = makeTree();

            Assert.True(tree.Search(37, 50.5));
            Assert.False(tree.Search(37, 50.6));

            tree.Update(37, 50.5, -1);
            Assert.Equal(-1, tree.Nearest(37.1, 50.5));
        }
    }
}
