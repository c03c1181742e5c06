using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Shapes2DHelper
{
    public static class PolygonMath
    {
        /// <summary>
        /// Returns true when the point lies inside the polygon (even-odd rule). The polygon may be given
        /// closed (last point repeating the first) or open.
        /// </summary>
        public static bool PointInPolygon(IEnumerable<Point> polygon, Point point)
        {
            var vertices = polygon as IList<Point> ?? polygon.ToList();
            var inside = false;
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                var a = vertices[i];
                var b = vertices[j];
                if ((a.Y > point.Y) != (b.Y > point.Y)
                    && point.X < a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Returns the points where the infinite line through <paramref name="lineStart"/> and
        /// <paramref name="lineEnd"/> crosses the edges of the polygon, ordered along the line from
        /// <paramref name="lineStart"/> towards <paramref name="lineEnd"/>.
        /// </summary>
        public static List<Point> PointsWhereLineIntersectsPolygon(Point lineStart, Point lineEnd, IList<Point> polygon)
        {
            var direction = lineEnd - lineStart;
            var hits = new List<(double t, Point p)>();
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                var edge = b - a;
                var denominator = Vector.CrossProduct(direction, edge);
                if (denominator == 0)
                {
                    continue; // parallel to this edge
                }

                var fromStart = a - lineStart;
                var u = Vector.CrossProduct(fromStart, direction) / denominator; // position along the edge
                if (u < 0 || u > 1)
                {
                    continue;
                }

                var t = Vector.CrossProduct(fromStart, edge) / denominator; // position along the line
                if (hits.Any(h => Math.Abs(h.t - t) < 1e-9))
                {
                    continue; // the line passes through a vertex shared by two edges
                }
                hits.Add((t, a + u * edge));
            }

            return hits.OrderBy(h => h.t).Select(h => h.p).ToList();
        }

        /// <summary>
        /// Returns the centres of the cells of a grid of <paramref name="pixelSize"/> (cells aligned to
        /// multiples of the pixel size) that lie inside the polygon.
        /// </summary>
        public static List<Point> GetPointsWithinPolygonByScanLine(IList<Point> polygon, double pixelSize)
        {
            return scanLine(polygon, pixelSize, CancellationToken.None);
        }

        /// <summary>
        /// As <see cref="GetPointsWithinPolygonByScanLine"/>, for polygons with edges at any angle, cancellable.
        /// </summary>
        public static List<Point> GetPointsWithinPolygonByScanLineOblique(this IList<Point> polygon, double pixelSize,
            CancellationToken cancellationToken = default)
        {
            return scanLine(polygon, pixelSize, cancellationToken);
        }

        private static List<Point> scanLine(IList<Point> polygon, double pixelSize, CancellationToken cancellationToken)
        {
            var result = new List<Point>();
            if (polygon == null || polygon.Count < 3 || !(pixelSize > 0))
            {
                return result;
            }

            var minY = polygon.Min(p => p.Y);
            var maxY = polygon.Max(p => p.Y);
            var firstRow = (long)Math.Ceiling(minY / pixelSize - 0.5);
            var lastRow = (long)Math.Floor(maxY / pixelSize - 0.5);
            var crossings = new List<double>();

            for (var row = firstRow; row <= lastRow; row++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var y = (row + 0.5) * pixelSize;

                // Each edge counts once for the half-open span [lower y, upper y), so neighbouring
                // polygons never both claim a cell centre lying on their shared edge.
                crossings.Clear();
                for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                {
                    // Lower end first, so an edge shared by two polygons gives both the same crossing.
                    var a = polygon[i].Y < polygon[j].Y ? polygon[i] : polygon[j];
                    var b = polygon[i].Y < polygon[j].Y ? polygon[j] : polygon[i];
                    if (a.Y <= y && y < b.Y)
                    {
                        crossings.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                    }
                }
                crossings.Sort();

                for (var k = 0; k + 1 < crossings.Count; k += 2)
                {
                    var firstColumn = (long)Math.Ceiling(crossings[k] / pixelSize - 0.5);
                    var endColumn = (long)Math.Ceiling(crossings[k + 1] / pixelSize - 0.5);
                    for (var column = firstColumn; column < endColumn; column++)
                    {
                        result.Add(new Point((column + 0.5) * pixelSize, y));
                    }
                }
            }

            return result;
        }
    }
}
