using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;

namespace Shapes2DHelper
{
    /// <summary>
    /// Douglas-Peucker reduction of lines and rings: drops the points that lie within the tolerance of
    /// the simplified shape.
    /// </summary>
    public static class LineSimplifier
    {
        public static List<Point> DouglasPeuckerReduction(IList<Point> points, double tolerance)
        {
            return reduce(points, tolerance, distance2D);
        }

        public static List<XYZPoint> DouglasPeuckerReduction2D(IList<XYZPoint> points, double tolerance)
        {
            return reduce(points, tolerance, (p, a, b) => distance2D(toPoint(p), toPoint(a), toPoint(b)));
        }

        public static List<XYZPoint> DouglasPeuckerReduction3D(IEnumerable<XYZPoint> points, double tolerance = 0.001)
        {
            return reduce(points as IList<XYZPoint> ?? points.ToList(), tolerance, distance3D);
        }

        /// <summary>
        /// Reduces a closed shape, whether or not its last point repeats the first; the result keeps the
        /// input's closing point when it had one.
        /// </summary>
        public static List<Point> DouglasPeuckerRingReduction(IList<Point> ring, double tolerance)
        {
            return reduceRing(ring, tolerance, distance2D, (a, b) => a == b);
        }

        public static List<XYZPoint> DouglasPeuckerRingReduction2D(IList<XYZPoint> ring, double tolerance)
        {
            return reduceRing(ring, tolerance, (p, a, b) => distance2D(toPoint(p), toPoint(a), toPoint(b)),
                (a, b) => a.X == b.X && a.Y == b.Y);
        }

        /// <summary>
        /// Reduces the points as a ring when the last point repeats the first, otherwise as a line.
        /// </summary>
        public static List<Point> DouglasPeuckerReductionMaybeRing(IList<Point> points, double tolerance)
        {
            if (points.Count > 3 && points[0] == points[points.Count - 1])
            {
                return DouglasPeuckerRingReduction(points, tolerance);
            }
            return DouglasPeuckerReduction(points, tolerance);
        }

        private static List<T> reduce<T>(IList<T> points, double tolerance, Func<T, T, T, double> distance)
        {
            if (points.Count < 3)
            {
                return points.ToList();
            }
            var keep = new bool[points.Count];
            markKept(points, 0, points.Count - 1, tolerance, distance, keep);
            return points.Where((p, i) => keep[i]).ToList();
        }

        private static List<T> reduceRing<T>(IList<T> ring, double tolerance, Func<T, T, T, double> distance,
            Func<T, T, bool> samePosition)
        {
            var isClosed = ring.Count > 1 && samePosition(ring[0], ring[ring.Count - 1]);
            var open = isClosed ? ring.Take(ring.Count - 1).ToList() : ring.ToList();
            if (open.Count < 4)
            {
                return ring.ToList();
            }

            // Split the ring at the point farthest from its first point and reduce both halves as lines.
            var far = 1;
            for (var i = 2; i < open.Count; i++)
            {
                if (distance(open[i], open[0], open[0]) > distance(open[far], open[0], open[0]))
                {
                    far = i;
                }
            }
            var closed = open.Concat(new[] { open[0] }).ToList();
            var keep = new bool[closed.Count];
            markKept(closed, 0, far, tolerance, distance, keep);
            markKept(closed, far, closed.Count - 1, tolerance, distance, keep);

            var result = closed.Where((p, i) => keep[i]).ToList();
            if (!isClosed)
            {
                result.RemoveAt(result.Count - 1);
            }
            return result;
        }

        private static void markKept<T>(IList<T> points, int first, int last, double tolerance,
            Func<T, T, T, double> distance, bool[] keep)
        {
            keep[first] = true;
            keep[last] = true;
            var spans = new Stack<(int first, int last)>();
            spans.Push((first, last));
            while (spans.Count > 0)
            {
                var (a, b) = spans.Pop();
                var farthest = -1;
                var maxDistance = tolerance;
                for (var i = a + 1; i < b; i++)
                {
                    var d = distance(points[i], points[a], points[b]);
                    if (d > maxDistance)
                    {
                        maxDistance = d;
                        farthest = i;
                    }
                }
                if (farthest != -1)
                {
                    keep[farthest] = true;
                    spans.Push((a, farthest));
                    spans.Push((farthest, b));
                }
            }
        }

        private static Point toPoint(XYZPoint p) => new Point(p.X, p.Y);

        /// <summary>Distance from p to the segment a-b.</summary>
        private static double distance2D(Point p, Point a, Point b)
        {
            var ab = b - a;
            var lengthSquared = ab.LengthSquared;
            var t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, Vector.Multiply(p - a, ab) / lengthSquared));
            return (p - (a + t * ab)).Length;
        }

        private static double distance3D(XYZPoint p, XYZPoint a, XYZPoint b)
        {
            var pa = new Vector3D(p.X - a.X, p.Y - a.Y, p.Z - a.Z);
            var ab = new Vector3D(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
            var lengthSquared = ab.LengthSquared;
            var t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, Vector3D.DotProduct(pa, ab) / lengthSquared));
            return (pa - t * ab).Length;
        }
    }
}
