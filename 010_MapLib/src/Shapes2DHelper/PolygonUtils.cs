using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

using ClipperLib;

namespace CommonLib.HelperCode
{
    public static class PolygonUtils
    {
        /// <summary>
        /// Appends the first point to the end of the list when the last point is not already the same,
        /// and returns the same list.
        /// </summary>
        public static IList<T> ClosePolygon<T>(this IList<T> polygon)
        {
            if (polygon.Count > 1 && !EqualityComparer<T>.Default.Equals(polygon[0], polygon[polygon.Count - 1]))
            {
                polygon.Add(polygon[0]);
            }
            return polygon;
        }

        /// <summary>
        /// Removes the last point from the list when it repeats the first.
        /// </summary>
        public static void UnclosePolygon<T>(IList<T> polygon)
        {
            if (polygon.Count > 1 && EqualityComparer<T>.Default.Equals(polygon[0], polygon[polygon.Count - 1]))
            {
                polygon.RemoveAt(polygon.Count - 1);
            }
        }

        /// <summary>
        /// Area by the shoelace formula: positive when the points run counter-clockwise (x east, y north),
        /// negative when clockwise.
        /// </summary>
        public static double SignedPolygonArea(IList<Point> polygon)
        {
            var twiceArea = 0.0;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                twiceArea += (polygon[j].X - polygon[i].X) * (polygon[j].Y + polygon[i].Y);
            }
            return twiceArea / 2;
        }

        public static bool IsClockwise(IList<Point> polygon)
        {
            return SignedPolygonArea(polygon) < 0;
        }

        public static List<Point> RemoveConsecutiveDuplicates(IList<Point> points)
        {
            var result = new List<Point>(points.Count);
            foreach (var point in points)
            {
                if (result.Count == 0 || result[result.Count - 1] != point)
                {
                    result.Add(point);
                }
            }
            return result;
        }

        /// <summary>
        /// Convex hull of the points (Andrew's monotone chain), without collinear points, in the requested
        /// direction; when <paramref name="closePolygon"/> is true the first point is repeated at the end.
        /// </summary>
        public static List<Point> GetConvexHull(IList<Point> points, bool closePolygon, bool clockwise,
            CancellationToken cancellationToken = default)
        {
            var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (sorted.Count < 3)
            {
                return sorted;
            }

            // Lower hull left to right, then upper hull right to left: counter-clockwise.
            var hull = new List<Point>(sorted.Count + 1);
            for (var pass = 0; pass < 2; pass++)
            {
                var start = hull.Count;
                foreach (var point in pass == 0 ? sorted : Enumerable.Reverse(sorted))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    while (hull.Count >= start + 2
                           && Vector.CrossProduct(hull[hull.Count - 1] - hull[hull.Count - 2], point - hull[hull.Count - 2]) <= 0)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(point);
                }
                hull.RemoveAt(hull.Count - 1); // it starts the other chain
            }

            if (clockwise)
            {
                hull.Reverse();
            }
            if (closePolygon)
            {
                hull.Add(hull[0]);
            }
            return hull;
        }

        /// <summary>
        /// Grows the polygon outward by <paramref name="delta"/> (shrinks it when negative), keeping its
        /// direction. Where the offset splits the shape, the largest part is returned.
        /// </summary>
        public static List<Point> OffsetPolygon(IEnumerable<Point> polygon, double delta, JoinType joinType)
        {
            // Clipper works on integers: scale up to keep four decimal places.
            double doubleMultiplier = 10000;

            var points = polygon.ToList();
            var intPoints = points.Select(p => new IntPoint(p.X * doubleMultiplier, p.Y * doubleMultiplier)).ToList();

            ClipperOffset co = new(2, 0.25);
            co.AddPath(intPoints, joinType, EndType.etClosedPolygon);

            List<List<IntPoint>> offsetPolygons = new();
            co.Execute(ref offsetPolygons, delta * doubleMultiplier);

            var largest = offsetPolygons.OrderByDescending(p => Math.Abs(Clipper.Area(p))).FirstOrDefault();
            if (largest == null)
            {
                return new List<Point>();
            }

            var result = largest.Select(p => new Point(p.X / doubleMultiplier, p.Y / doubleMultiplier)).ToList();
            if (IsClockwise(result) != IsClockwise(points))
            {
                result.Reverse();
            }
            return result;
        }
    }
}
