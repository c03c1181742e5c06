/*
 * Extension helpers for WPF points, 3D points and XYZPoint. They convert between 2D, 3D and vector
 * types, run validity checks that reject NaN, infinity and sentinel values, and export CSV or
 * tab-separated text. Interpolation goes through PolyLineUtils, and other helpers compute bounding
 * rectangles and move or rotate a point. Conversions to 2D drop Z. The extent methods skip invalid
 * points before measuring, and the text exports format numbers with the invariant culture so
 * decimals use a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
    public static class PointExtensions
    {
        public static Point ToPoint(this Point3D point)
        {
            return new Point(point.X, point.Y);
        }

        public static List<Point> ToPointsList(this IEnumerable<Point3D> points)
        {
            // A null source gives null rather than an exception, unlike ToPoints below, whose
            // Select throws on null.
            if (points == null) return null;
            var list = points.Select(p => new Point(p.X, p.Y))?.ToList();
            return list;
        }

        public static List<Point> ToPoints(this IEnumerable<Point<int>> points)
        {
            return points.Select(p => new Point(p.X, p.Y)).ToList();
        }

        public static Point3D To3D(this Point point, double z)
        {
            return new Point3D(point.X, point.Y, z);
        }

        public static Vector3D ToVector(this Point3D point)
        {
            return new Vector3D(point.X, point.Y, point.Z);
        }
        
        public static Vector ToVector(this Point point)
        {
            return new Vector(point.X, point.Y);
        }

        public static bool IsRightForSurfacing(this XYZPoint point, bool isBoundary = false)
        {
            if (isBoundary)
            {
                // For boundaries Z is not checked, so a point with unknown height still qualifies.
                return pointValueSanityCheck(point.X) && pointValueSanityCheck(point.Y);
            }

            return pointValueSanityCheck(point.X) && pointValueSanityCheck(point.Y) && pointValueSanityCheck(point.Z);
        }

        private static bool pointValueSanityCheck(double n)
        {
            // double.MaxValue and double.MinValue fail as well as NaN and both infinities.
            return !double.IsInfinity(n) && !double.IsNaN(n) && n != double.MaxValue && n != double.MinValue;
        }

        public static bool HasNaN(this Point point)
        {
            return double.IsNaN(point.X) || double.IsNaN(point.Y);
        }

        public static bool HasInfinity(this Point point)
        {
            return double.IsInfinity(point.X) || double.IsInfinity(point.Y);
        }

        public static bool IsValid(this Point point)
        {
            return !point.HasNaN() && !point.HasInfinity();
        }

        public static bool HasNaN(this XYZPoint point)
        {
            // Only X and Y are examined, so an XYZPoint with NaN or infinite Z still counts as
            // valid here, unlike in IsRightForSurfacing.
            return double.IsNaN(point.X) || double.IsNaN(point.Y);
        }

        public static bool HasInfinity(this XYZPoint point)
        {
            return double.IsInfinity(point.X) || double.IsInfinity(point.Y);
        }

        public static bool IsValid(this XYZPoint point)
        {
            return !point.HasNaN() && !point.HasInfinity();
        }

        public static string ToExcel(this IEnumerable<Point> points)
        {
            return points.ToCSV('\t');
        }

        /// <summary>
        /// Exports a list of Points to a csv string
        /// </summary>
        /// <param name="points">Points</param>
        /// <param name="seperator">default ','</param>
        /// <returns></returns>
        public static string ToCSV(this IEnumerable<Point> points, char seperator = ',')
        {
            // Rows are joined with "\n" and have no trailing newline; for example (1.5, 2) and (3,
            // 4) give "1.5,2\n3,4". An empty sequence gives an empty string.
            return string.Join("\n", points.Select(p => FormattableString.Invariant($"{p.X}{seperator}{p.Y}")));
        }

        public static string ToExcel(this IEnumerable<Point3D> points)
        {
            return points.ToCSV('\t');
        }

        /// <summary>
        /// Exports a list of Point3D to a csv string
        /// </summary>
        /// <param name="points">Points</param>
        /// <param name="seperator">default ','</param>
        /// <returns></returns>
        public static string ToCSV(this IEnumerable<Point3D> points, char seperator = ',')
        {
            return string.Join("\n", points.Select(p => FormattableString.Invariant($"{p.X}{seperator}{p.Y}{seperator}{p.Z}")));
        }

        public static Point InterpolateWith(this Point a, Point b, double proportion)
        {
            return PolyLineUtils.Interpolate(a, b, proportion);
        }

        public static Point3D InterpolateWith(this Point3D a, Point3D b, double proportion)
        {
            return PolyLineUtils.Interpolate(a, b, proportion);
        }

        public static Rect ToExtent(this IEnumerable<Point> points)
        {
            return GetExtent(points);
        }

        public static Rect GetExtent(this IEnumerable<Point> points)
        {
            // Invalid points are dropped first, and if none remain an ArgumentException is thrown
            // instead of returning an empty Rect. The filtered sequence is lazy, so it is
            // enumerated twice, once by Any and once by the loop.
            points = points.Where(p => IsValid(p));
            if ((points?.Any() ?? false) == false)
                throw new ArgumentException(NGettext.Wpf.Translation._("No valid points to determine extent with"), nameof(points));

            // Minimums start at MaxValue and maximums at MinValue so the first point sets all
            // four. Example: (1,5) and (3,2) give Rect(1, 2, 2, 3); a single point gives a
            // zero-size Rect at that point.
            var xMin = double.MaxValue;
            var xMax = double.MinValue;
            var yMin = double.MaxValue;
            var yMax = double.MinValue;

            foreach (var point in points)
            {
                var x = point.X;
                var y = point.Y;

                if (x < xMin)
                    xMin = x;
                if (x > xMax)
                    xMax = x;
                if (y < yMin)
                    yMin = y;
                if (y > yMax)
                    yMax = y;
            }

            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        public static Rect GetExtent2D(this IEnumerable<XYZPoint> points)
        {
            // Validity here looks only at X and Y, so points with a bad Z still shape the extent.
            points = points.Where(p => IsValid(p));
            if ((points?.Any() ?? false) == false)
                throw new ArgumentException(NGettext.Wpf.Translation._("No valid points to determine extent with"), nameof(points));

            var xMin = double.MaxValue;
            var xMax = double.MinValue;
            var yMin = double.MaxValue;
            var yMax = double.MinValue;

            foreach (var loopPoint in points)
            {
                // Each point is converted to a 2D Point before measuring; the rest matches
                // GetExtent.
                var point = (Point)loopPoint;
                var x = point.X;
                var y = point.Y;

                if (x < xMin)
                    xMin = x;
                if (x > xMax)
                    xMax = x;
                if (y < yMin)
                    yMin = y;
                if (y > yMax)
                    yMax = y;
            }

            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        public static Point MovePoint(this Point startPoint, double headingDegrees, double distance)
        {
            // Heading is a compass bearing: 0 degrees moves along +Y and 90 along +X, increasing
            // clockwise. Example: from (0,0) with heading 90 and distance 10 the result is about
            // (10, 0).
            return new Point()
            {
                X = startPoint.X + distance * Math.Sin(headingDegrees * GlobalProperties.DEG2RAD),
                Y = startPoint.Y + distance * Math.Cos(headingDegrees * GlobalProperties.DEG2RAD)
            };
        }

        /// <summary>
        /// Rotate an X-Y Cartesian Coordinate Point Around Another in 2D
        /// </summary>
        /// <param name="point">Point in question</param>
        /// <param name="rotationPoint">Point we will rotate around</param>
        /// <param name="rotationAngleDegrees">Rotation angle in degrees</param>
        /// <returns></returns>
        public static Point RotateAroundPoint(this Point point, Point rotationPoint, double rotationAngleDegrees)
        {
            // A zero angle returns an equal new point without computing a rotation.
            if (rotationAngleDegrees == 0) return new Point(point.X, point.Y);

            // Change rotation angle to negative so that Cartesian Coordinate are positively aligned relative to Unity
            var vectorToRotate = new Vector(point.X - rotationPoint.X, point.Y - rotationPoint.Y).Rotate(-rotationAngleDegrees);
            // The offset from the pivot is rotated and then added back to the pivot's coordinates.
            return new Point(rotationPoint.X + vectorToRotate.X, rotationPoint.Y + vectorToRotate.Y);
        }
    }
}
