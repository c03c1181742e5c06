/*
 * Geometry helpers for polylines of WPF Point, Point3D, XYZPoint or Point<int>: interpolation and
 * length, the point or pose at a distance along a line, nearest-segment and side-of-line queries,
 * segment subdivision, smoothing and curve fits that overwrite arrays in place, intersections and
 * loop trimming, Clipper clipping and offsetting, elevation sampling, and blade-line fitting over
 * a cross-section. Every method is static and no state is shared between calls. Many of them
 * chain: distance lookups end in Interpolate, nearest-point queries run GetNearestSegmentOfLine
 * then GetNearestPointOnLineSegment, GetLineCoordinates calls IsRightSideOfLine, and
 * GetBladePosition drives calculateBladePosition and SamplePointsBetweenXs. IEnumerable inputs are
 * often enumerated several times, so a lazy source is re-run on each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

using ClipperLib;

using CommonLib.HelperCode;
using CommonLib.MatrixMath;

using static CommonLib.HelperCode.AngleCalcs;
using static CommonLib.HelperCode.GeoCalcs;
using static CommonLib.HelperCode.UnitConversions;

namespace CommonLib.HelperCode
{
    public static class PolyLineUtils
    {
        /// <summary>
        /// Both overloads marked Obsolete forward their arguments unchanged to the matching
        /// Interpolate overload, so they give identical results.
        /// </summary>
        [Obsolete("Use Interpolate instead. Simpler and clearer name")]
        public static Point GetPointPartWayBetweenPoints(Point a, Point b, double proportion) => Interpolate(a, b, proportion);

        [Obsolete("Use Interpolate instead. Simpler and clearer name")]
        public static Point3D GetPointPartWayBetweenPoints(Point3D a, Point3D b, double proportion) => Interpolate(a, b, proportion);

        /// <summary>
        /// Linear interpolation a + proportion·(b − a), applied to X and Y separately. The
        /// proportion is not clamped, so values outside 0..1 extrapolate along the same line:
        /// a=(0,0), b=(10,0) with proportion 1.5 gives (15,0), and with −0.5 gives (−5,0).
        /// </summary>
        public static Point Interpolate(this Point a, Point b, double proportion)
        {
            double x = a.X + proportion * (b.X - a.X);
            double y = a.Y + proportion * (b.Y - a.Y);
            return new Point(x, y);
        }

        /// <summary>
        /// This method returns a new point part way along (<em>0&lt;=<paramref name="proportion"/>&lt;=1</em>) the line connecting <paramref name="point1"/> and <paramref name="point2"/>.
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <param name="proportion"></param>
        /// <returns></returns>
        public static Point3D Interpolate(Point3D point1, Point3D point2, double proportion)
        {
            // Same formula as the 2D overload, applied to Z as well; the range in the summary is
            // not enforced, so any proportion is accepted. Example: (0,0,0) to (4,8,12) at 0.25
            // gives (1,2,3).
            double x = point1.X + proportion * (point2.X - point1.X);
            double y = point1.Y + proportion * (point2.Y - point1.Y);
            double z = point1.Z + proportion * (point2.Z - point1.Z);
            return new Point3D(x, y, z);
        }

        /// <summary>
        /// XYZPoint version of the same formula; the result is built from the three interpolated
        /// coordinates alone, so nothing else from point1 or point2 is set on it.
        /// </summary>
        public static XYZPoint Interpolate(XYZPoint point1, XYZPoint point2, double proportion)
        {
            double x = point1.X + proportion * (point2.X - point1.X);
            double y = point1.Y + proportion * (point2.Y - point1.Y);
            double z = point1.Z + proportion * (point2.Z - point1.Z);
            return new XYZPoint(x, y, z);
        }

        /// <summary>
        /// These Length extensions only forward to LengthOfPolyline, but the overloads measure
        /// differently: Point3D segments include the Z difference, while XYZPoint segments are
        /// measured in plan (X and Y only).
        /// </summary>
        public static double Length(this IEnumerable<Point3D> points) => LengthOfPolyline(points);
        public static double Length(this IEnumerable<Point> points) => LengthOfPolyline(points);
        public static double Length(this IEnumerable<XYZPoint> points) => LengthOfPolyline(points);
        /// <summary>
        /// Sums the straight-line distances between consecutive points. Null or empty input gives
        /// 0, and so does a single point, because nothing follows it. Example: (0,0),(3,4),(3,10)
        /// gives 5 + 6 = 11. Any, FirstOrDefault and the Skip loop each enumerate the source, so it
        /// is read three times.
        /// </summary>
        public static double LengthOfPolyline(this IEnumerable<Point> points)
        {
            if (points is null || !points.Any())
                return 0;
            double sum = 0;
            var lastPoint = points.FirstOrDefault();
            foreach (var point in points.Skip(1))
            {
                sum += (lastPoint - point).Length;
                lastPoint = point;
            }
            return sum;
        }

        /// <summary>
        /// Plan length: each step uses DistanceBetween_2DOnly, so Z is ignored, and (0,0,0) to
        /// (3,4,100) adds 5 rather than the 3D length.
        /// </summary>
        public static double LengthOfPolyline(this IEnumerable<XYZPoint> points)
        {
            if (points is null || !points.Any())
                return 0;
            double sum = 0;
            XYZPoint lastPoint = points.FirstOrDefault();
            foreach (XYZPoint point in points.Skip(1))
            {
                sum += DistanceBetween_2DOnly(lastPoint, point);
                lastPoint = point;
            }
            return sum;
        }

        /// <summary>
        /// Full 3D length through Vector3D.Length, so (0,0,0) to (1,2,2) adds 3. Null, empty and
        /// single-point input give 0, as in the other overloads.
        /// </summary>
        public static double LengthOfPolyline(IEnumerable<Point3D> points)
        {
            if (points is null || !points.Any())
                return 0;
            double sum = 0;
            var lastPoint = points.FirstOrDefault();
            foreach (var point in points.Skip(1))
            {
                sum += (lastPoint - point).Length;
                lastPoint = point;
            }
            return sum;
        }

        /// <summary>
        /// An overload for the <see cref="PointAtDistanceAlongLine(IEnumerable{Point}, double)"/> method.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public static XYZPoint PointAtDistanceAlongLine(IEnumerable<XYZPoint> line, double distance)
        {
            // Converts each XYZPoint to Point3D and delegates. The Point3D overload counts
            // distance in plan but interpolates Z along with X and Y. The result is wrapped back
            // into an XYZPoint.
            return new XYZPoint(PointAtDistanceAlongLine(line.Select(point => point.ToPoint3D()), distance));
        }

        /// <summary>
        /// This method returns the point that is a given distance along a line.
        /// </summary>
        /// <param name="distance">The distance from the start point to seek. The distance must be in the range 0 - Line's Length, otherwise the start or end points of the line will be returned.</param>
        /// <param name="line">A line of one or more points.</param>
        /// <returns>A point the distance along the line.</returns>
        public static Point PointAtDistanceAlongLine(IEnumerable<Point> line, double distance)
        {
            // Null or empty lines throw; unlike LengthOfPolyline, there is no fallback to zero.
            if (line is null || !line.Any())
                throw new ArgumentException(nameof(line), "is null or has no items");

            // A single-point line, or a distance at or before the start, returns the first point
            // unchanged.
            if (line.Skip(1).Any() == false || distance <= 0)
                return line.First();

            // currentLength is the distance from the start to previousPoint, and a segment is
            // chosen when distance falls within [currentLength, currentLength + segment length].
            // Example: for (0,0),(10,0),(10,10) and distance 15, the first segment (0..10) is
            // skipped. The walk lands on the second segment (10..20) at proportion 0.5, giving
            // (10,5).
            var currentLength = 0.0;
            var previousPoint = line.First();
            foreach (Point currentPoint in line.Skip(1))
            {
                var currentSegmentLength = (currentPoint - previousPoint).Length;
                var currentDistance = currentLength + currentSegmentLength;
                if (distance < currentLength || distance > currentDistance)
                {
                    currentLength = currentDistance;
                    previousPoint = currentPoint;
                    continue;
                }

                // Only a zero-length segment whose start sits exactly at the requested distance
                // reaches this test; returning its start avoids dividing by zero.
                if (currentSegmentLength == 0)
                    return previousPoint;

                var proportion = (distance - currentLength) / currentSegmentLength;
                return Interpolate(previousPoint, currentPoint, proportion);
            }

            // A distance beyond the total length falls out of the loop and returns the last point.
            // Nothing is extrapolated here; PointAtDistanceAlongInfiniteLine does that.
            return previousPoint;
        }
        /// <summary>
        /// Routes integer points through the Point3D overload with Z = 0 and converts the result
        /// back to Point&lt;int&gt;.
        /// </summary>
        public static Point<int> PointAtDistanceAlongLine(IEnumerable<Point<int>> line, double distance)
        {
            return new Point<int>(PointAtDistanceAlongLine(line.Select(point => point.ToPoint().To3D(0)), distance).ToPoint());
        }
        /// <summary>
        /// Segment lengths come from DistanceBetween2D, so distance is counted in plan while
        /// Interpolate also moves Z. A purely vertical step has plan length 0, so if the distance
        /// lands on it, its start is returned.
        /// </summary>
        public static Point3D PointAtDistanceAlongLine(IEnumerable<Point3D> line, double distance)
        {
            if (line is null || !line.Any())
                throw new ArgumentException(nameof(line), "is null or has no items");

            if (line.Skip(1).Any() == false || distance <= 0)
                return line.First();

            var currentLength = 0.0;
            var previousPoint = line.First();
            foreach (Point3D currentPoint in line.Skip(1))
            {
                var currentSegmentLength = previousPoint.DistanceBetween2D(currentPoint);
                var currentDistance = currentLength + currentSegmentLength;
                if (distance < currentLength || distance > currentDistance)
                {
                    currentLength = currentDistance;
                    previousPoint = currentPoint;
                    continue;
                }

                if (currentSegmentLength == 0)
                    return previousPoint;

                var proportion = (distance - currentLength) / currentSegmentLength;
                return Interpolate(previousPoint, currentPoint, proportion);
            }

            return previousPoint;
        }

        /// <summary>
        /// Returns a Pose at a plan distance along the line. It throws for null, fewer than two
        /// points, a NaN distance, or a line whose points all share one X,Y. Distances past the end
        /// extrapolate along the last segment that has plan length. Negative distances extrapolate
        /// backward off the first such segment, because it passes the distance &lt;=
        /// currentDistance test with a negative proportion.
        /// </summary>
        public static Pose PoseAtDistanceAlongLine2D(IEnumerable<Point3D> line, double distance)
        {
            ExceptionHelper.ThrowIfArgNull(line, nameof(line));
            ExceptionHelper.ThrowIfArgOutOfRange(line.CountIsLesserThan(2), nameof(line));
            ExceptionHelper.ThrowIfArgOutOfRange(double.IsNaN(distance), nameof(distance));

            var previousPoint = line.First();
            var extrapolatedPreviousPoint = previousPoint;

            var currentLength = 0.0;
            // Rejecting an all-coincident line guarantees at least one segment with plan length.
            // That keeps the divisor in the final return non-zero.
            ExceptionHelper.ThrowIfArgOutOfRange(line.All(p => p.X == previousPoint.X && p.Y == previousPoint.Y), nameof(line));

            foreach (Point3D currentPoint in line.Skip(1))
            {
                // A point with the same X,Y as its predecessor is not measured, but previousPoint
                // still moves to it, so the next segment starts at the later duplicate and takes
                // its Z.
                if (currentPoint.X == previousPoint.X && currentPoint.Y == previousPoint.Y)
                {
                    previousPoint = currentPoint;
                    continue;
                }
                // Remembers the start of the latest segment that has plan length; the final return
                // extrapolates along it.
                extrapolatedPreviousPoint = previousPoint;
                var currentSegmentLength = currentPoint.DistanceBetween2D(previousPoint);
                var currentDistance = currentLength + currentSegmentLength;

                if (distance <= currentDistance)
                {
                    var proportion = (distance - currentLength) / currentSegmentLength;
                    return Pose.InterpolateBetween(previousPoint, currentPoint, proportion);
                }

                currentLength += currentSegmentLength;

                previousPoint = currentPoint;
            }

            // Past the end, the proportion is 1 plus the overshoot divided by the last segment's
            // plan length. Example: for (0,0),(10,0) and distance 12, currentLength ends at 10, so
            // proportion 1.2 is passed for the segment (0,0)->(10,0).
            return Pose.InterpolateBetween(extrapolatedPreviousPoint, previousPoint, 1 + (distance - currentLength) / (DistanceBetween2D(previousPoint, extrapolatedPreviousPoint)));
        }
        /// <summary>
        /// Same walk as the two-argument Point overload, but it also reports segmentIndex, the
        /// zero-based segment that holds the distance. The index stays 0 on the early returns. A
        /// distance past the end leaves it equal to the segment count, so a three-point line ends
        /// at 2, one past the last valid segment index.
        /// </summary>
        public static Point PointAtDistanceAlongLine(IEnumerable<Point> line, double distance, out int segmentIndex)
        {
            if (line is null || !line.Any())
                throw new ArgumentException(nameof(line), "is null or has no items");

            segmentIndex = 0;

            if (line.Skip(1).Any() == false || distance <= 0)
                return line.First();

            var currentLength = 0.0;
            var previousPoint = line.First();
            foreach (Point currentPoint in line.Skip(1))
            {
                var currentSegmentLength = (currentPoint - previousPoint).Length;
                var currentDistance = currentLength + currentSegmentLength;

                // Both bounds are inclusive, so a distance exactly on a vertex is assigned to the
                // earlier segment at proportion 1.
                if (currentLength <= distance && distance <= currentDistance)
                {
                    if (currentSegmentLength == 0)
                        return previousPoint;

                    var proportion = (distance - currentLength) / currentSegmentLength;
                    return Interpolate(previousPoint, currentPoint, proportion);
                }

                currentLength += currentSegmentLength;

                previousPoint = currentPoint;
                ++segmentIndex;
            }

            return previousPoint;
        }

        /// <summary>
        /// Finds how far along the line the point is.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="point"></param>
        /// <returns>Distance along the line</returns>
        public static double DistanceOfPointAlongLine(IEnumerable<Point> line, Point point)
        {
            // Measures how far along the line the foot of the given point lies. The nearest
            // segment is the first with the strictly smallest distance, so ties go to the earlier
            // one. The proportion along it is capped at 1 but not floored at 0, so a negative
            // proportion gives a result below that segment's start distance. Example: for line
            // (0,0),(10,0),(10,10) and point (12,4), the second segment is nearest at distance 2
            // and proportion 0.4, giving 10 + 4 = 14.
            if (line is null || !line.Any())
                throw new ArgumentException(nameof(line), "is null or has no items");

            Point notFound = new(double.NaN, double.NaN);
            Point lineSegmentStart = notFound, lineSegmentEnd = notFound;
            double closestDistance = double.MaxValue;
            double closestSegmentDistStart = 0, currentLength = 0;
            Point currentPoint = line.First();
            foreach (var pt in line.Skip(1))
            {
                var currentDistance = DistanceOfPointToLine(currentPoint, pt, point, isSegment: true);
                if (closestDistance > currentDistance)
                {
                    closestDistance = currentDistance;
                    closestSegmentDistStart = currentLength;
                    lineSegmentStart = currentPoint;
                    lineSegmentEnd = pt;
                }

                // Length is added after the comparison, so closestSegmentDistStart holds the
                // distance to the start of the chosen segment, not to its end.
                currentLength += (currentPoint - pt).Length;

                currentPoint = pt;
            }

            if (lineSegmentStart == notFound || lineSegmentEnd == notFound)
                throw new InvalidOperationException("Unable to find the specified point on the line");
            var proportionOfSegment = ProportionOfDistanceAlongSegment((lineSegmentStart, lineSegmentEnd), point);

            if (proportionOfSegment > 1)
                proportionOfSegment = 1;

            var lengthAlongSegment = proportionOfSegment * Math.Abs((lineSegmentStart - lineSegmentEnd).Length);

            // This returns a length along the line from the first point to the closest point to the given point
            return closestSegmentDistStart + lengthAlongSegment;
        }
        /// <summary>
        /// Plan version for XYZPoint lines: ToPoint drops Z, and a null or empty line returns 0
        /// instead of throwing.
        /// </summary>
        public static double DistanceOfPointAlongLine2D(IEnumerable<XYZPoint> line, Point point)
        {
            if (line is null || !line.Any())
                return 0;

            Point notFound = new(double.NaN, double.NaN);
            Point lineSegmentStart = notFound, lineSegmentEnd = notFound;
            double closestDistance = double.MaxValue;
            double closestSegmentDistStart = 0, currentLength = 0;
            Point currentPoint = line.First().ToPoint();
            foreach (XYZPoint pt2 in line.Skip(1))
            {
                var pt = pt2.ToPoint();
                var currentDistance = DistanceOfPointToLine(currentPoint, pt, point, isSegment: true);
                if (closestDistance > currentDistance)
                {
                    closestDistance = currentDistance;
                    closestSegmentDistStart = currentLength;
                    lineSegmentStart = currentPoint;
                    lineSegmentEnd = pt;
                }

                currentLength += (currentPoint - pt).Length;

                currentPoint = pt;
            }

            if (lineSegmentStart == notFound || lineSegmentEnd == notFound)
                throw new InvalidOperationException("Unable to find the specified point on the line");
            var proportionOfSegment = ProportionOfDistanceAlongSegment((lineSegmentStart, lineSegmentEnd), point);

            if (proportionOfSegment > 1)
                proportionOfSegment = 1;

            var lengthAlongSegment = proportionOfSegment * Math.Abs((lineSegmentStart - lineSegmentEnd).Length);

            // This returns a length along the line from the first point to the closest point to the given point
            return closestSegmentDistStart + lengthAlongSegment;
        }

        /// <summary>
        /// Finds a point the <paramref name="distance"/> away from the start of the <paramref name="line"/>
        /// </summary>
        /// <param name="line"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public static Point3D PointAtDistanceAlongInfiniteLine(IEnumerable<Point3D> line, double distance)
        {
            // Extends PointAtDistanceAlongLine past both ends. Distances within [0, length] are
            // delegated, a negative distance moves back along the first segment's direction, and a
            // larger one continues along the last segment's direction. Example:
            // (0,0,0),(10,0,0),(10,10,0) has length 20, so distance 25 uses the last segment with
            // 25 − 20 + 10 = 15 and t = 1.5, giving (10,15,0). Distance −5 gives t = −0.5 on the
            // first segment, which is (−5,0,0).
            if (line is null || !line.Any())
                throw new ArgumentException(nameof(line), "is null or has no items");
            // At least two points are needed so there is a segment to extend.
            if (!line.CountIsGreaterOrEqualTo(2))
                throw new ArgumentException("The line is too short");

            double length = 0;
            if (distance >= 0)
            {
                // The length is computed only for non-negative distances; for negative ones it
                // stays 0 and the backward branch does not use it.
                length = Length(line);
                if (length >= distance)
                    return PointAtDistanceAlongLine(line, distance);
            }

            Point3D point0;
            point0 = new Point3D();
            Point3D point1;
            point1 = new Point3D();
            // A NaN distance fails both this test and the length test below, because every
            // comparison with NaN is false, so it reaches the final InvalidOperationException.
            if (distance < 0)
            {
                point0 = line.First();
                point1 = line.Skip(1).First();
            }
            else if (length < distance)
            {
                // Lists and arrays read their last two points by index. Any other sequence is
                // walked once, shifting point1 into point0, so both end up as the last two points.
                if (line is List<Point3D> pointList)
                {
                    point0 = pointList[pointList.Count - 2];
                    point1 = pointList[pointList.Count - 1];
                }
                else if (line is Point3D[] pointArray)
                {
                    point0 = pointArray[pointArray.Length - 2];
                    point1 = pointArray[pointArray.Length - 1];
                }
                else
                    foreach (var point in line)
                    {
                        point0 = point1;
                        point1 = point;
                    }

                // Re-bases the distance on point0. Subtracting the full length leaves the
                // overshoot past the end, and adding the last segment's length measures it from
                // that segment's start, so t below is greater than 1.
                distance -= length;
                distance += (point1 - point0).Length;
            }
            else
                throw new InvalidOperationException("The program has entered an invalid state. Please try again or contact support");

            // t is the distance as a fraction of the end segment's length, and the lines below
            // evaluate point0 + t·(point1 − point0) on each axis.
            double l = (point1 - point0).Length;
            double t = distance / l;

            double vx = point1.X - point0.X;
            double vy = point1.Y - point0.Y;
            double vz = point1.Z - point0.Z;

            double x = point0.X + (vx * t);
            double y = point0.Y + (vy * t);
            double z = point0.Z + (vz * t);
            return new Point3D(x, y, z);
        }
        /// <summary>
        /// 2D twin of the Point3D overload with the same branching; Length here is the sum of plain
        /// 2D segment lengths.
        /// </summary>
        public static Point PointAtDistanceAlongInfiniteLine(IEnumerable<Point> line, double distance)
        {
            if (line is null || !line.Any())
                throw new ArgumentException(nameof(line), "is null or has no items");
            if (!line.CountIsGreaterOrEqualTo(2))
                throw new ArgumentException("The line is too short");

            double length = 0;
            if (distance >= 0)
            {
                length = Length(line);
                if (length >= distance)
                    return PointAtDistanceAlongLine(line, distance);
            }

            Point point0;
            point0 = new Point();
            Point point1;
            point1 = new Point();
            if (distance < 0)
            {
                point0 = line.First();
                point1 = line.Skip(1).First();
            }
            else if (length < distance)
            {
                if (line is List<Point> pointList)
                {
                    point0 = pointList[pointList.Count - 2];
                    point1 = pointList[pointList.Count - 1];
                }
                else if (line is Point[] pointArray)
                {
                    point0 = pointArray[pointArray.Length - 2];
                    point1 = pointArray[pointArray.Length - 1];
                }
                else
                    foreach (var point in line)
                    {
                        point0 = point1;
                        point1 = point;
                    }

                distance -= length;
                distance += (point1 - point0).Length;
            }
            else
                throw new InvalidOperationException("The program has entered an invalid state. Please try again or contact support");

            double l = (point1 - point0).Length;
            double t = distance / l;

            double vx = point1.X - point0.X;
            double vy = point1.Y - point0.Y;

            double x = point0.X + (vx * t);
            double y = point0.Y + (vy * t);
            return new Point(x, y);
        }
        /// <summary>
        /// Goes through the Point3D LimitSegmentLength with Z = 0, and the results are cast back
        /// with (int). The cast truncates toward zero, so an inserted vertex at x = 2.7 becomes 2
        /// and one at −2.7 becomes −2.
        /// </summary>
        public static IEnumerable<Point<int>> LimitSegmentLength(this IEnumerable<Point<int>> line, double maxSegmentLength)
        {
            return LimitSegmentLength(line.Select(point => new Point3D(point.X, point.Y, 0)), maxSegmentLength).Select(point => new Point<int>((int)point.X, (int)point.Y));
        }
        /// <summary>
        /// Uses the 3D overload, so segment lengths are compared as Point3D lengths, which include
        /// Z.
        /// </summary>
        public static IEnumerable<XYZPoint> LimitSegmentLength(this IEnumerable<XYZPoint> line, double maxSegmentLength)
        {
            return LimitSegmentLength(line.Select(point => (Point3D)point), maxSegmentLength).Select(point => new XYZPoint(point));
        }

        /// <summary>
        /// This overload of <see cref="IsRightSideOfLine"/> determines which side of the line the <paramref name="lastPoint"/> is on based on the
        /// direction.
        /// </summary>
        /// <param name="lastPoint"></param>
        /// <param name="lineA"></param>
        /// <param name="lineB"></param>
        /// <param name="heading"></param>
        /// <returns>True if on the side the the number is headed(right), false if on the side the number is not headed</returns>
        public static bool IsRightSideOfOneLineWithDirection(Point lastPoint, Point lineA, Point lineB, double heading)
        {
            // Decides a side relative to the direction of travel given by heading. The endpoints
            // are ordered so startPoint has the smaller Y, and IsRightSideOfLine gives the side of
            // that ordered segment. The answer is kept when heading lies strictly within 90°
            // either side of the segment's bearing, and inverted otherwise.
            Point startPoint, endPoint;
            if (lineA.Y > lineB.Y)
            {
                startPoint = new Point(lineB.X, lineB.Y);
                endPoint = new Point(lineA.X, lineA.Y);
            }
            else
            {
                startPoint = new Point(lineA.X, lineA.Y);
                endPoint = new Point(lineB.X, lineB.Y);
            }
            List<Point> points = new()
            {
                startPoint,
                endPoint
            };

            bool rightOfAB = IsRightSideOfLine(lastPoint, points);

            double bearing = GeoCalcs.Points2Bearing(startPoint, endPoint);

            // Find the left and right bounds of the bearing.
            // The bounds are 90 left and 90 right of the vector betweeen
            // lineA and lineB.
            double leftBound = Math.Abs((bearing + 270) % 360);
            // Example: a bearing of 0 gives leftBound 270 and rightBound 90, so the wrap-around
            // branch applies. Headings in (270,360) or [0,90) keep rightOfAB, while 180 inverts
            // it. A bearing of 90 gives bounds 0 and 180 and uses the plain range check. A heading
            // exactly on a bound is treated as facing away.
            double rightBound = Math.Abs((bearing + 90) % 360);

            if (rightBound < leftBound)
            {
                if ((heading > leftBound && heading < 360)
                    || (heading >= 0 && heading < rightBound))
                    return rightOfAB;
                return !rightOfAB;
            }

            if (heading > leftBound && heading < rightBound)
                return rightOfAB;
            return !rightOfAB;
        }

        /// <summary>
        /// Find if point is on the right side of the line
        /// </summary>
        /// <param name="point"></param>
        /// <param name="line"></param>
        /// <param name="startOfSegmentIndexNullable"></param>
        /// <returns></returns>
        public static bool IsRightSideOfLine(Point point, IList<Point> line, int? startOfSegmentIndexNullable = null)
        {
            #region Helper functions

            // Walks backward from searchIndex past points with the same X,Y. It stops at index 0
            // and returns line[0] even if that point is still a duplicate.
            Point getUniquePointBefore(int searchIndex)
            {
                Point original = line[searchIndex];
                Point guess = original;
                while (guess.X == original.X
                    && guess.Y == original.Y
                    && searchIndex > 0)
                    guess = line[--searchIndex];
                return guess;
            }

            // Forward counterpart of the helper above; it stops at the last index and may return a
            // duplicate there.
            Point getUniquePointAfter(int searchIndex)
            {
                Point original = line[searchIndex];
                Point guess = original;
                while (guess.X == original.X
                    && guess.Y == original.Y
                    && searchIndex < line.Count - 1)
                    guess = line[++searchIndex];
                return guess;
            }
            #endregion

            Point nearestPoint;
            int startOfSegmentIndex;
            // With an explicit segment index, only that segment is searched for the nearest point.
            // Otherwise the nearest segment of the whole line is found and its index is written to
            // startOfSegmentIndex.
            if (startOfSegmentIndexNullable.HasValue)
            {
                if (line.Count <= startOfSegmentIndexNullable + 1)
                    throw new ArgumentOutOfRangeException($"{nameof(startOfSegmentIndexNullable)} value was bigger than the line length ({startOfSegmentIndexNullable})");
                if (startOfSegmentIndexNullable == -1)
                    throw new ArgumentOutOfRangeException($"{nameof(startOfSegmentIndexNullable)} value was out of range ({startOfSegmentIndexNullable})");
                startOfSegmentIndex = startOfSegmentIndexNullable.Value;
                nearestPoint = GetNearestPointOnLine(line.Skip(startOfSegmentIndex).Take(2), point);
            }
            else
                (nearestPoint, _) = GetNearestPointAndSegmentOnLine(line, point, out startOfSegmentIndex);

            // Repeats the range checks for the searched case. GetNearestSegmentOfLine reports −1
            // when the line has fewer than two points, and that lands on one of these throws.
            if (line.Count <= startOfSegmentIndex + 1)
                throw new ArgumentOutOfRangeException($"{nameof(startOfSegmentIndex)} value was bigger than the line length ({startOfSegmentIndex})");
            if (startOfSegmentIndex == -1)
                throw new ArgumentOutOfRangeException($"{nameof(startOfSegmentIndex)} value was out of range ({startOfSegmentIndex})");

            // A proportion at or beyond 0 or 1 means the nearest point is a vertex; the block
            // below then judges the side against both segments meeting there.
            double proportionOfSegment = ProportionOfDistanceAlongSegment(line[startOfSegmentIndex], line[startOfSegmentIndex + 1], nearestPoint);
            if (double.IsNaN(proportionOfSegment))
                throw new InvalidOperationException("proportionOfDistanceAlongSegment was a NaN");

            // Compute NormalizeAngle between the true heading and the heading of the current segment
            var compareToHeading = (point - nearestPoint).ToDegrees();

            if (proportionOfSegment >= 1 || proportionOfSegment <= 0)
            {
                // Want to use the heading of the adjacent points/segment since we are at the edge of the line
                // 1 = the point is closest geographically to the end of the current point, so we want to measure
                // our heading angle against which ever segment the end is a part of
                // 0 = the point is closest geographically to the beginning of the current point, so we want to measure
                // our heading angle against which ever segment the end is a part of
                var comparisonPoint = proportionOfSegment <= 0 ? startOfSegmentIndex : startOfSegmentIndex + 1;

                // A line counts as closed when its last point equals its first, which lets the
                // vertex test wrap around.
                bool isClosedLine = line.Last() == line[0];
                // swapping holds for an interior vertex (index 1 through Count − 2) that has a
                // neighbour on each side. Endpoints of an open line fail it and fall through to
                // the single-segment test.
                bool swapping = line.Count >= comparisonPoint + 2 && comparisonPoint >= 1;
                if (swapping || isClosedLine)
                {
                    Point prevPoint;
                    Point nextPoint;
                    Point testPointA;
                    // On an open line the neighbours skip duplicate points, so neither bearing is
                    // taken from a zero-length step.
                    if (!isClosedLine)
                    {
                        prevPoint = getUniquePointBefore(comparisonPoint);
                        testPointA = line[comparisonPoint];
                        nextPoint = getUniquePointAfter(comparisonPoint);
                    }
                    else if (comparisonPoint == 0 || comparisonPoint == line.Count)
                    {
                        // At index 0 of a closed line, line[Count − 2] serves as the previous
                        // point because line[Count − 1] repeats line[0].
                        prevPoint = line[line.Count - 2];
                        testPointA = line[comparisonPoint];
                        nextPoint = line[comparisonPoint + 1];
                    }
                    else if (comparisonPoint == -1 || comparisonPoint == (line.Count - 1))
                    {
                        // At the last index of a closed line, the next point wraps to line[1] for
                        // the same reason.
                        prevPoint = line[line.Count - 2];
                        testPointA = line[line.Count - 1];
                        nextPoint = line[1];
                    }
                    else
                    {
                        // At an interior vertex of a closed line, the immediate neighbours are
                        // used without skipping duplicates.
                        prevPoint = line[comparisonPoint - 1];
                        testPointA = line[comparisonPoint];
                        nextPoint = line[comparisonPoint + 1];
                    }

                    // Find the headings of the two segments concerning the testPointA that we care about
                    double prevSegmentHeading = Points2Bearing(prevPoint, testPointA);
                    double nextSegmentHeading = Points2Bearing(testPointA, nextPoint);

                    // Example: prevSegmentHeading 0 and nextSegmentHeading 90 give a positive turn
                    // of 90. A compareToHeading of 45 then returns false (45 − 0 > 0 but 45 − 90 <
                    // 0), while 120 returns true.
                    if (NormalizeAngleMinus180To180(nextSegmentHeading - prevSegmentHeading) > 0)
                    {
                        // If between the segments, the angle is positive to go from the previous heading to the next heading, so you
                        // need to be positive from the previous and the next as well
                        var returnVal = NormalizeAngleMinus180To180(compareToHeading - prevSegmentHeading) > 0 && NormalizeAngleMinus180To180(compareToHeading - nextSegmentHeading) > 0;
                        return returnVal;
                    }

                    // The angle to go from the previous heading to the next heading is negative, so you need to negative from both directions
                    return !(NormalizeAngleMinus180To180(compareToHeading - prevSegmentHeading) < 0) || !(NormalizeAngleMinus180To180(compareToHeading - nextSegmentHeading) < 0);
                }
            }

            // Compute the heading of the current line
            var currentLineHeading = Points2Bearing(line[startOfSegmentIndex], line[startOfSegmentIndex + 1]);

            // Return if the heading and the current heading
            return NormalizeAngleMinus180To180(compareToHeading - currentLineHeading) > 0;
        }

        /// <summary>
        /// Limits the length of line segments to <paramref name="maxSegmentLength"/> by inserting vertices to
        /// long segments and interpolating their positions.
        /// </summary>
        /// <param name="line">The polyline.</param>
        /// <param name="maxSegmentLength">The maximal allowed segment length.</param>
        /// <returns></returns>
        public static IEnumerable<Point> LimitSegmentLength(this IEnumerable<Point> line, double maxSegmentLength)
        {
            // Lifts each point to Z = 0, runs the Point3D overload and drops Z again.
            return LimitSegmentLength(line.Select(point => point.To3D(0)), maxSegmentLength).Select(point => point.ToPoint());
        }

        /// <summary>
        /// Limits the length of line segments to <paramref name="maxSegmentLength"/> by inserting vertices to
        /// long segments and interpolating their positions.
        /// </summary>
        /// <param name="line">The polyline.</param>
        /// <param name="maxSegmentLength">The maximal allowed segment length.</param>
        /// <returns></returns>
        public static IEnumerable<Point3D> LimitSegmentLength_2DOnly(this IEnumerable<Point3D> line, double maxSegmentLength)
        {
            // This is an iterator, so the null and range checks run only when enumeration begins,
            // not at the call. Lengths are measured in plan with DistanceBetween2D. Inserted
            // vertices come from PointAtDistanceAlongLine on the two-point segment, which also
            // interpolates Z.
            ExceptionHelper.ThrowIfArgNull(line, nameof(line));

            if (maxSegmentLength <= 0)
                throw new ArgumentOutOfRangeException("Distance must be positive.", nameof(maxSegmentLength));

            // Zero or one point is passed through unchanged.
            if (!line.Skip(1).Any())
                foreach (var point in line)
                    yield return point;
            else
            {
                var maxSegmentLengthSquared = maxSegmentLength * maxSegmentLength;

                var previousPoint = line.First();
                yield return previousPoint;
                foreach (var point in line.Skip(1))
                {
                    // Math.Pow squares the plan distance so it can be compared with
                    // maxSegmentLengthSquared.
                    if (Math.Pow(previousPoint.DistanceBetween2D(point), 2) > maxSegmentLengthSquared)
                    {
                        var segment = new Point3D[] { previousPoint, point };
                        var segmentlength = previousPoint.DistanceBetween2D(point);
                        // A long segment is split into ceil(length / max) equal sections, and the
                        // interior division points are yielded before the segment's own end point.
                        // Example: plan length 10 with max 3 gives 4 sections and new vertices at
                        // 2.5, 5 and 7.5.
                        var numberOfSections = Math.Ceiling(segmentlength / maxSegmentLength);

                        // Keeps the loop below from running without end, for example when the
                        // coordinates are infinite or maxSegmentLength is so small that the ratio
                        // overflows.
                        if (double.IsInfinity(numberOfSections))
                            throw new InvalidOperationException("Trying to split the line into infinite sections");

                        for (var i = 1; i <= numberOfSections - 1; i++)
                            yield return PointAtDistanceAlongLine(segment, i * segmentlength / numberOfSections);
                    }
                    yield return point;
                    previousPoint = point;
                }
            }
        }

        /// <summary>
        /// Limits the length of line segments to <paramref name="maxSegmentLength"/> by inserting vertices to
        /// long segments and interpolating their positions.
        /// </summary>
        /// <param name="line">The polyline.</param>
        /// <param name="maxSegmentLength">The maximal allowed segment length.</param>
        /// <returns></returns>
        public static IEnumerable<Point3D> LimitSegmentLength(this IEnumerable<Point3D> line, double maxSegmentLength)
        {
            // Same lazy subdivision, measured in full 3D, with inserted vertices placed by
            // Interpolate at i / numberOfSections. Example: (0,0,0) to (6,0,8) has length 10, so
            // with max 4 it gets 3 sections and vertices at proportions 1/3 and 2/3.
            ExceptionHelper.ThrowIfArgNull(line, nameof(line));

            if (maxSegmentLength <= 0)
                throw new ArgumentOutOfRangeException("Distance must be positive.", nameof(maxSegmentLength));

            if (!line.Skip(1).Any())
                foreach (var point in line)
                    yield return point;
            else
            {
                var maxSegmentLengthSquared = maxSegmentLength * maxSegmentLength;

                var previousPoint = line.First();
                yield return previousPoint;
                foreach (var point in line.Skip(1))
                {
                    // Comparing squared lengths avoids a square root for segments that need no
                    // split.
                    if ((point - previousPoint).LengthSquared > maxSegmentLengthSquared)
                    {
                        var segment = new Point3D[] { previousPoint, point };
                        var segmentlength = (point - previousPoint).Length;
                        var numberOfSections = Math.Ceiling(segmentlength / maxSegmentLength);

                        if (double.IsInfinity(numberOfSections))
                            throw new InvalidOperationException("Trying to split the line into infinite sections");

                        for (var i = 1; i <= numberOfSections - 1; i++)
                            yield return Interpolate(previousPoint, point, i / numberOfSections);
                    }
                    yield return point;
                    previousPoint = point;
                }
            }
        }

        /// <summary>
        /// Returns the line segment that you'd be on after traveling <paramref name="distance"/>
        /// </summary>
        /// <param name="points">Line</param>
        /// <param name="distance">Distance from the first point</param>
        /// <returns>Index for the line segment based on the ordering of the points in the points parameter (first (index 0) line segment is: points[0] → points[1]).</returns>
        public static int GetLineSegmentIndexFromDistance(IList<Point> points, double distance)
        {
            // Returns the first segment whose end is at or beyond the distance; for segment
            // lengths 5 and 5, distance 7 gives 1. A distance of 0 or less gives 0, and a distance
            // beyond the total gives Count − 1, one more than the last segment index. An empty or
            // single-point list gives 0.
            var index = 0;
            var distanceSoFar = 0d;
            for (var i = 0; i < points.Count - 1; i++)
            {
                distanceSoFar += Distance(points[i], points[i + 1]);
                if (distanceSoFar >= distance)
                    return index;
                index++;
            }

            return index;
        }

        /// <summary>
        /// Gets the distance to the end of the given line segment
        /// </summary>
        /// <param name="points">Line</param>
        /// <param name="segmentIndex">Index for the line segment based on the ordering of the points in the points parameter (first (index 0) line segment is: points[0] → points[1]).</param>
        /// <returns>Distance along the line to the end of the given line segment</returns>
        public static double DistanceToLineSegment(IList<Point> points, int segmentIndex)
        {
            // Sums the lengths of segments 0 through segmentIndex − 1. That is the distance from
            // points[0] to points[segmentIndex], the start of that segment. Example: segment
            // lengths 3, 4, 5 with segmentIndex 2 give 7. An index at or beyond the segment count,
            // or a negative one, never matches and returns the whole length.
            if (segmentIndex == 0)
                return 0;

            var currentIndex = 0;
            var distanceSoFar = 0d;
            for (var i = 0; i < points.Count - 1; i++)
            {
                distanceSoFar += Distance(points[i], points[i + 1]);
                currentIndex++;
                if (segmentIndex == currentIndex)
                    break;
            }

            return distanceSoFar;
        }

        /// <summary>
        /// 3D Euclidean distance, taken as the square root of DistanceBetweenSquared.
        /// </summary>
        [Obsolete("Use (pointA-pointB).Length instead. it's significantly faster (see implementationSpeedOfDistanceCalculations_InbuiltVsOurs)")]
        public static double DistanceBetween(this Point3D pointA, Point3D pointB)
        {
            return Math.Sqrt(DistanceBetweenSquared(pointA, pointB));
        }

        [Obsolete("Use (pointA-pointB).Length instead. it's significantly faster (see implementationSpeedOfDistanceCalculations_InbuiltVsOurs)")]
        public static double DistanceBetween(this Point pointA, Point pointB)
        {
            var dX = pointB.X - pointA.X;
            var dY = pointB.Y - pointA.Y;
            return Math.Sqrt(dX * dX + dY * dY);
        }

        /// <summary>
        /// Plan distance between XYZPoints; Z plays no part.
        /// </summary>
        public static double DistanceBetween_2DOnly(this XYZPoint pointA, XYZPoint pointB)
        {
            var dX = pointB.X - pointA.X;
            var dY = pointB.Y - pointA.Y;
            return Math.Sqrt(dX * dX + dY * dY);
        }

        /// <summary>
        /// Squared 3D distance, for comparing distances without a square root.
        /// </summary>
        public static double DistanceBetweenSquared(this XYZPoint pointA, XYZPoint pointB)
        {
            var dX = pointB.X - pointA.X;
            var dY = pointB.Y - pointA.Y;
            var dZ = pointB.Z - pointA.Z;
            return dX * dX + dY * dY + dZ * dZ;
        }

        /// <summary>
        /// Plan distance for Point3D, used by the plan-based walks above.
        /// </summary>
        public static double DistanceBetween2D(this Point3D pointA, Point3D pointB)
        {
            var dX = pointB.X - pointA.X;
            var dY = pointB.Y - pointA.Y;

            return Math.Sqrt(dX * dX + dY * dY);
        }

        [Obsolete("Use (pointA-pointB).Length instead. it's significantly faster (see implementationSpeedOfDistanceCalculations_InbuiltVsOurs)")]
        public static double DistanceBetweenSquared(this Point3D pointA, Point3D pointB)
        {
            var dX = pointB.X - pointA.X;
            var dY = pointB.Y - pointA.Y;
            var dZ = pointB.Z - pointA.Z;
            return dX * dX + dY * dY + dZ * dZ;
        }

        [Obsolete("Use (pointA-pointB).Length instead. it's significantly faster (see implementationSpeedOfDistanceCalculations_InbuiltVsOurs)")]
        public static double DistanceBetweenSquared(this Point pointA, Point pointB)
        {
            var dX = pointB.X - pointA.X;
            var dY = pointB.Y - pointA.Y;
            return dX * dX + dY * dY;
        }

        /// <summary>
        /// Converts atan2's angle, counterclockwise from +X, into one measured clockwise from +Y by
        /// taking 90 minus the degrees. Examples: towards (0,1) gives 0, towards (1,0) gives 90 and
        /// towards (0,−1) gives 180. Towards (−1,0) gives −90, which NormalizeAngle0To360 brings
        /// into its range.
        /// </summary>
        public static double DegreeFromPointToPoint(Point pointA, Point pointB)
        {
            var dX = pointB.X - pointA.X;
            var rad = Math.Atan2(pointB.Y - pointA.Y, dX);
            return NormalizeAngle0To360(90 - rad * 180 / Math.PI);
        }

        /// <summary>
        /// Same conversion applied to the X and Y of XYZPoints; Z is ignored.
        /// </summary>
        public static double DegreeFromPointToPoint(XYZPoint pointA, XYZPoint pointB)
        {
            var dX = pointB.X - pointA.X;
            var rad = Math.Atan2(pointB.Y - pointA.Y, dX);
            return NormalizeAngle0To360(90 - rad * 180 / Math.PI);
        }
        /// <summary>
        /// Smooths only X and Y through the Point[] overload. It then rebuilds XYZPoints, pairing
        /// each result by index with the original item's Z and Tag. The source is enumerated twice,
        /// once to build the array and once to copy Z and Tag.
        /// </summary>
        public static List<XYZPoint> SmoothPointsTwoDirectional(this IEnumerable<XYZPoint> points, double smoothness, double? startDirDeg = null, double? endDirDeg = null, int startRampCount = 5)
        {
            List<XYZPoint> lst = new();
            var pairPoints = points.Select(v => v.ToPoint()).ToArray();
            SmoothPointsTwoDirectional(ref pairPoints, smoothness, startDirDeg, endDirDeg, startRampCount);
            int i = 0;
            foreach (var item in points)
            {
                lst.Add(new XYZPoint(pairPoints[i]) { Z = item.Z, Tag = item.Tag });
                i++;
            }
            return lst;
        }

        public static void SmoothPointsTwoDirectional(
            ref Point[] points,
            double smoothness,
            double? startDirDeg = null,
            double? endDirDeg = null,
            int startRampCount = 5)
        {
            // Arrays of two or fewer points are left alone. smoothness is clamped into [0,1] so
            // the one-directional passes never throw on range.
            if (points is null || points.Length <= 2)
                return;
            smoothness = Math.Max(0, Math.Min(smoothness, 1));
            var pts = new Point[points.Length];

            Array.Copy(points, points, points.Length);
            // pts is a reversed copy, so the second pass smooths from the last point back toward
            // the first and is seeded with endDirDeg.
            Array.Copy(points, pts, points.Length);
            Array.Reverse(pts);

            // The forward pass overwrites points in place; SmoothPointsOneDirectional leaves the
            // first and last entries untouched.
            SmoothPointsOneDirectional(points, smoothness, smoothness, startDirDeg, startRampCount);

            SmoothPointsOneDirectional(pts, smoothness, smoothness, endDirDeg, startRampCount);

            // Reversing pts back lines up the indices. Each point then moves toward the backward
            // result by r = j / (n − 1), so the start keeps the forward pass and the end takes the
            // backward pass. The middle of a 5-point array (j = 2) is their average. Both end
            // points stay put because neither pass moves them.
            Array.Reverse(pts);
            double sum = points.Length - 1;
            for (var j = 0; j < points.Length; j++)
            {
                double r = j / sum;
                points[j] += r * (pts[j] - points[j]);
            }
        }
        /// <summary>
        /// Double exponential smoothing in place; points[0] and the last point are never changed. A
        /// beta below 0 defaults to alpha. Both inputs are inverted (1 − value) before use. An
        /// input of 0 leaves every point unchanged, and an input of 1 sets each point to the
        /// previous smoothed point plus the running trend.
        /// </summary>
        public static void SmoothPointsOneDirectional(Point[] points, double alpha, double beta = -1, double? trendSeedDegrees = null, int startRampCount = 5)
        {
            if (beta < 0)
                beta = alpha;
            if (alpha < 0.0 || alpha > 1.0)
                throw new ArgumentOutOfRangeException("Your alpha smooth must be in the range of 0 to 1.");
            if (beta < 0 || beta > 1)
                throw new ArgumentOutOfRangeException("Your alpha smooth must be in the range of 0 to 1.");

            var ownAlpha = alpha;
            alpha = 1 - alpha;
            beta = 1 - beta;

            // Clamps the ramp to [1, Length − 1] so the seed loop below reads no further than the
            // last point.
            startRampCount = Math.Max(1, Math.Min(startRampCount, points.Length - 1));

            Vector actualTrend;
            // Without a seed direction, the trend is estimated from the average offset of the
            // first points.
            if (trendSeedDegrees is null)
                actualTrend = EstimateStartingStepSize(points, startRampCount);
            else
            {
                // grab the distance between points from 0 to trendSeed
                var rampMeanStep = 0.0;
                for (var j = 0; j < startRampCount; j++)
                    rampMeanStep += (points[j + 1] - points[j]).Length;

                rampMeanStep /= startRampCount;

                // create the vector for the trend
                actualTrend = new Vector(0, rampMeanStep).Rotate(trendSeedDegrees.Value);
            }

            // Scales the starting trend by 1 − 0.69 times the smoothing input. An input of 0
            // leaves it unchanged, and an input of 1 cuts it to 0.31 of its size.
            actualTrend *= 1 - 0.69 * ownAlpha;
            for (var i = 1; i < points.Length - 1; i++)
            {
                // points[i − 1] has already been smoothed, so each correction carries forward. The
                // new point is the smoothed predecessor plus alpha of the raw step plus (1 −
                // alpha) of the trend.
                points[i] = points[i - 1] + alpha * (points[i] - points[i - 1]) + (1 - alpha) * actualTrend;

                // The trend follows the smoothed step just taken, weighted by beta against its
                // previous value.
                actualTrend = beta * (points[i] - points[i - 1]) + (1 - beta) * actualTrend;
            }
        }

        /// <summary>
        /// Estimates a per-point step from the first k points. The mean of points 1..k minus
        /// points[0] is divided by (k + 1)/2, the mean number of steps for evenly spaced points.
        /// Example: x = 0,1,2,3 with k = 3 gives mean 2, minus 0, divided by 2, a step of 1. k is
        /// clamped into [0, Length − 1], so a single point or k ≤ 0 gives the zero vector.
        /// </summary>
        public static Vector EstimateStartingStepSize(Point[] points, int startRampCount)
        {
            startRampCount = Math.Max(0, Math.Min(startRampCount, points.Length - 1));
            Vector sum = new(0, 0);
            if (startRampCount > 0)
            {
                for (var j = 1; j <= startRampCount; j++)
                {
                    sum.X += points[j].X;
                    sum.Y += points[j].Y;
                }

                sum /= startRampCount;
                sum.X -= points[0].X;
                sum.Y -= points[0].Y;
                sum /= (0.5 * (startRampCount + 1));
            }
            return sum;
        }

        /// <summary>
        /// XYZPoint variant. With fromEnd it averages the k points before the last and subtracts
        /// the last, giving a step that points back from the end. Example: x = 0,1,2,3 from the end
        /// with k = 3 gives 1 − 3 = −2, divided by 2, a step of −1. Z is ignored.
        /// </summary>
        public static Vector EstimateStartingStepSize(XYZPoint[] points, int startRampCount, bool fromEnd = false)
        {
            startRampCount = Math.Max(0, Math.Min(startRampCount, points.Length - 1));
            Vector sum = new(0, 0);
            if (startRampCount > 0)
            {
                if (fromEnd)
                {
                    var start = points.Length - 1;
                    for (var j = start - 1; j >= (start - startRampCount); j--)
                    {
                        sum.X += points[j].X;
                        sum.Y += points[j].Y;
                    }
                    sum.X = (sum.X / startRampCount) - points[start].X;
                    sum.Y = (sum.Y / startRampCount) - points[start].Y;
                }
                else
                {
                    for (var j = 1; j <= startRampCount; j++)
                    {
                        sum.X += points[j].X;
                        sum.Y += points[j].Y;
                    }
                    sum.X = (sum.X / startRampCount) - points[0].X;
                    sum.Y = (sum.Y / startRampCount) - points[0].Y;
                }
                sum /= (0.5 * (startRampCount + 1));
            }
            return sum;
        }

        /// <summary>
        /// Holt-style smoothing in place, with a separate level and trend for X and Y; the first
        /// and last points are kept. points[0] and points[1] are read unconditionally, so the array
        /// needs at least two points. As in SmoothPointsOneDirectional, the inputs are inverted
        /// before use.
        /// </summary>
        public static void SmoothPoints(Point[] points, double alpha, double beta = -1, int startRampCount = 5)
        {
            if (beta < 0)
                beta = alpha;
            if (alpha < 0.0 || alpha > 1.0)
                throw new ArgumentOutOfRangeException("Your alpha smooth must be in the range of 0 to 1.");
            if (beta < 0 || beta > 1)
                throw new ArgumentOutOfRangeException("Your alpha smooth must be in the range of 0 to 1.");

            alpha = 1 - alpha;
            beta = 1 - beta;
            // The level starts at points[1] and the trend at the first step, so the first forecast
            // in the loop is points[1] plus that step.
            var x = points[1].X;
            var xTrend = points[1].X - points[0].X;
            var y = points[1].Y;
            var yTrend = points[1].Y - points[0].Y;
            double lastX, lastXTrend, lastY;
            for (var i = 1; i < points.Length - 1; i++)
            {
                // lastX and lastY blend the raw point with the forecast of level plus trend.
                // points[i] still holds its raw value here because it is overwritten only below.
                lastX = alpha * points[i].X + (1 - alpha) * (x + xTrend);
                lastXTrend = beta * (lastX - x) + (1 - beta) * xTrend;

                lastY = alpha * points[i].Y + (1 - alpha) * (y + yTrend);
                var lastYTrend = beta * (lastY - y) + (1 - beta) * yTrend;

                // For the first startRampCount interior points, the output is a plain blend with
                // the already smoothed previous point; later points take the Holt level. The level
                // and trend keep updating during the ramp either way.
                if (i <= startRampCount)
                    points[i] = new Point(
                        alpha * points[i].X + (1 - alpha) * points[i - 1].X,
                        alpha * points[i].Y + (1 - alpha) * points[i - 1].Y);
                else
                    points[i] = new Point(lastX, lastY);
                x = lastX;
                xTrend = lastXTrend;
                y = lastY;
                yTrend = lastYTrend;
            }
        }

        /// <summary>
        /// This will smooth the avg position of a line from two directions and then send the avg of those two directions in to smooth the points. This gives you much better looking results when been cut with the ECP for a way point
        /// using smooth polyline
        /// </summary>
        /// <param name="points"></param>
        /// <param name="alpha"></param>
        /// <param name="beta"></param>
        public static void SmoothPointsTwoWay(ref Point[] points, double alpha, double beta = -1)
        {
            // Runs SmoothPoints forward and on a reversed copy, then averages the two results
            // equally at each index. Arrays shorter than three points are left alone.
            if (points.Length < 3)
                return;
            Point[] pts = new Point[points.Length];

            Array.Copy(points, points, points.Length);
            Array.Copy(points, pts, points.Length);
            Array.Reverse(pts);

            SmoothPoints(points, alpha, beta);
            SmoothPoints(pts, alpha, beta);

            Array.Reverse(pts);

            for (var i = 0; i < points.Length; i++)
                points[i] = new Point((points[i].X + pts[i].X) / 2, (points[i].Y + pts[i].Y) / 2);
        }
        /// <summary>
        /// Replaces the points with samples of a least-squares quadratic fit, where X and Y are
        /// each a·t² + b·t + c and t is cumulative path length. Arrays with fewer than five points
        /// are left unchanged, and null throws. The ends are not pinned, and output points are
        /// spaced at equal t steps, so spacing along the line is evened out too.
        /// </summary>
        public static void HeavySmoothPointsFreeEnds(ref Point[] points)
        {
            if (points is null)
                throw new ArgumentNullException(nameof(points), "Cannot smooth nothing");
            if (!points.CountIsGreaterOrEqualTo(5))
                return;

            // solve for second degree polynomial (quadratic) fits for X and Y
            double sumX = 0;
            double sumXF1t = 0;
            double sumXF2t = 0;
            double sumY = 0;
            double sumYF1t = 0;
            double sumYF2t = 0;
            double sumF1t = 0;
            double sumF2t = 0;
            double sumF3t = 0;
            double sumF4t = 0;

            var point = points[0];
            double cumDist = 0;
            for (var i = 0; i < points.Length; i++)
            {
                // On the first pass point is points[0], so the first point sits at t = 0.
                cumDist += (points[i] - point).Length;

                var f2t = cumDist * cumDist;

                sumF4t += f2t * f2t;
                sumF3t += f2t * cumDist;
                sumF2t += f2t;
                sumF1t += cumDist;

                var x = points[i].X;

                sumX += x;
                sumXF1t += x * cumDist;
                sumXF2t += x * f2t;

                var y = points[i].Y;

                sumY += y;
                sumYF1t += y * cumDist;
                sumYF2t += y * f2t;

                point = points[i];
            }

            // Normal equations of the quadratic fit: [[Σt⁴, Σt³, Σt²], [Σt³, Σt², Σt], [Σt², Σt,
            // n]] · [a, b, c] = [Σx·t², Σx·t, Σx]. The matrix is inverted once and reused for Y.
            var temp = new Matrix(3, 3);
            temp[0, 0] = sumF4t;
            temp[1, 1] = sumF2t;
            temp[2, 2] = points.Length;

            temp[0, 1] = sumF3t;
            temp[1, 0] = sumF3t;
            temp[0, 2] = sumF2t;
            temp[2, 0] = sumF2t;

            temp[1, 2] = sumF1t;
            temp[2, 1] = sumF1t;

            var inverted = temp.Invert();
            var vector = new Matrix(3, 1);
            vector[0, 0] = sumXF2t;
            vector[1, 0] = sumXF1t;
            vector[2, 0] = sumX;
            double[] fitX = Matrix.ToArray(inverted * vector);
            vector[0, 0] = sumYF2t;
            vector[1, 0] = sumYF1t;
            vector[2, 0] = sumY;
            double[] fitY = Matrix.ToArray(inverted * vector);

            // Output samples run from t = 0 to the total length in equal steps; a total of 12 over
            // 5 points gives t = 0, 3, 6, 9, 12.
            double scale = cumDist / (points.Length - 1);
            cumDist = 0;

            for (var i = 0; i < points.Length; i++)
            {
                // Horner form of a·t² + b·t + c.
                points[i].X = (fitX[0] * cumDist + fitX[1]) * cumDist + fitX[2];
                points[i].Y = (fitY[0] * cumDist + fitY[1]) * cumDist + fitY[2];
                cumDist += scale;
            }
        }

        /// <summary>
        /// Fits X and Y as cubics in normalised path length s ∈ [0,1] that pass exactly through the
        /// first and last points: x(s) = x0 + s·xDelta + a·s(s² − 1) + b·s(s − 1). Both correction
        /// terms are 0 at s = 0 and at s = 1, so only a and b are fitted and the ends stay fixed.
        /// Arrays with fewer than four points are unchanged.
        /// </summary>
        public static void HeavySmoothPointsLockEnds(
            ref Point[] points,
            double maxSpacing = 2)
        {
            if (points is null)
                throw new ArgumentNullException(nameof(points), "Cannot smooth nothing");

            if (!points.CountIsGreaterOrEqualTo(4))
                return;

            // solve for third degree polynomial (cubic) fits for X and Y

            double sumXF1t = 0;
            double sumXF2t = 0;
            double sumYF1t = 0;
            double sumYF2t = 0;

            double sumF1tF1t = 0;
            double sumF2tF2t = 0;
            double sumF1tF2t = 0;

            var x0 = points[0].X;
            var y0 = points[0].Y;

            var xDelta = points[points.Length - 1].X - x0;
            var yDelta = points[points.Length - 1].Y - y0;

            // scale maps cumulative length onto [0,1] to give s.
            var scale = 1.0 / Length(points);

            var cumDist = 0.0;

            // Accumulates the 2×2 normal equations for a and b. They fit the residual left after
            // removing the straight chord from the first point to the last.
            void accum(double cum, double x, double y)
            {
                var part1t = cum * (cum * cum - 1);
                var part2t = cum * (cum - 1);

                sumF1tF1t += part1t * part1t;
                sumF2tF2t += part2t * part2t;
                sumF1tF2t += part1t * part2t;

                var diffx = x - x0 - (cum * xDelta);

                sumXF1t += diffx * part1t;
                sumXF2t += diffx * part2t;
                var diffy = y - y0 - (cum * yDelta);

                sumYF1t += diffy * part1t;
                sumYF2t += diffy * part2t;

            }

            var point = points[0];
            for (var i = 0; i < points.Length; i++)
            {
                var dist = (points[i] - point).Length;
                // Long gaps get extra interpolated samples at most maxSpacing apart, so a long
                // straight stretch is weighted by its length. Example: a gap of 5 with maxSpacing
                // 2 gives 3 sections and two extra samples, at 1/3 and 2/3 of the gap.
                if (dist > maxSpacing)
                {
                    var cumX = cumDist;
                    var sections = (int)Math.Ceiling(dist / maxSpacing);
                    var deltaD = dist / sections;
                    for (var j = 1; j < sections; j++)
                    {
                        cumX += deltaD;

                        var proportion = (cumX - cumDist) / dist;
                        var x = (1 - proportion) * point.X + proportion * points[i].X;
                        var y = (1 - proportion) * point.Y + proportion * points[i].Y;
                        var cum = cumX * scale;
                        accum(cum, x, y);
                    }
                }

                cumDist += dist;
                var cumSoFar = cumDist * scale;
                accum(cumSoFar, points[i].X, points[i].Y);
                point = points[i];
            }

            var temp = new Matrix(2, 2);
            temp[0, 0] = sumF1tF1t;
            temp[1, 1] = sumF2tF2t;
            temp[0, 1] = sumF1tF2t;
            temp[1, 0] = sumF1tF2t;

            var inverted = temp.Invert();
            var vector = new Matrix(2, 1);
            vector[0, 0] = sumXF1t;
            vector[1, 0] = sumXF2t;
            double[] fitX = Matrix.ToArray(inverted * vector);
            vector[0, 0] = sumYF1t;
            vector[1, 0] = sumYF2t;
            double[] fitY = Matrix.ToArray(inverted * vector);

            // The output is evaluated at equally spaced s = i / (n − 1), not at each point's own
            // path position, so spacing is evened out. s = 0 gives (x0, y0) and s = 1 gives the
            // last point.
            for (var i = 0; i < points.Length; i++)
            {
                var cum = i / (points.Length - 1.0);
                var part1t = cum * (cum * cum - 1);
                var part2t = cum * (cum - 1);

                points[i].X = fitX[0] * part1t + fitX[1] * part2t + (xDelta * cum) + x0;
                points[i].Y = fitY[0] * part1t + fitY[1] * part2t + (yDelta * cum) + y0;
            }
        }

        /// <summary>
        /// Fits a closed-loop curve in which X and Y are each c + a·p1(s) + b·p2(s), with p1 = s⁴ −
        /// 2s² + s and p2 = s³ − 1.5s² + 0.5s. Both basis terms are 0 at s = 0 and s = 1, and their
        /// slopes match there too (1 and 0.5 at both ends). The fitted curve therefore returns to
        /// its start with the same tangent. Arrays with fewer than five points are unchanged.
        /// </summary>
        public static void HeavySmoothPointsLoopEnds(
            ref Point[] points,
            double maxSpacing = 2)
        {
            if (points is null)
                throw new ArgumentNullException(nameof(points), "Cannot smooth nothing");

            if (!points.CountIsGreaterOrEqualTo(5))
                return;
            // solve for polynomial fits for X and Y

            double sumX = 0;
            double sumXF1t = 0;
            double sumXF2t = 0;
            double sumY = 0;
            double sumYF1t = 0;
            double sumYF2t = 0;
            double sumF1t = 0;
            double sumF2t = 0;

            double sumF1tF1t = 0;
            double sumF2tF2t = 0;
            double sumF1tF2t = 0;

            void accum(double cum, double x, double y)
            {
                var part1t = cum * cum * (cum * cum - 2) + cum;
                var part2t = cum * (cum * (cum - 1.5) + 0.5);

                sumF1t += part1t;
                sumF2t += part2t;

                sumF1tF1t += part1t * part1t;
                sumF2tF2t += part2t * part2t;
                sumF1tF2t += part1t * part2t;

                sumX += x;

                sumXF1t += x * part1t;
                sumXF2t += x * part2t;
                sumY += y;

                sumYF1t += y * part1t;
                sumYF2t += y * part2t;
            }

            var scale = 1.0 / Length(points);

            var cumDist = 0.0;

            // sections counts every sample fed to accum: it starts at the number of original
            // points and grows by one for each inserted gap sample. It becomes the n term of the
            // normal matrix.
            var sections = points.Length;
            var point = points[0];
            for (var i = 0; i < points.Length; i++)
            {
                var dist = (points[i] - point).Length;
                if (dist > maxSpacing)
                {
                    var cumX = cumDist;
                    var actualSections = (int)Math.Ceiling(dist / maxSpacing);
                    var deltaD = dist / actualSections;
                    for (var j = 1; j < actualSections; j++)
                    {
                        sections += 1;
                        cumX += deltaD;

                        var proportion = (cumX - cumDist) / dist;
                        var x = (1 - proportion) * point.X + proportion * points[i].X;
                        var y = (1 - proportion) * point.Y + proportion * points[i].Y;
                        var cum = cumX * scale;
                        accum(cum, x, y);
                    }
                }

                cumDist += dist;
                var cumSoFar = cumDist * scale;
                accum(cumSoFar, points[i].X, points[i].Y);
                point = points[i];
            }

            // Normal equations for [a, b, c]: [[Σp1², Σp1p2, Σp1], [Σp1p2, Σp2², Σp2], [Σp1, Σp2,
            // n]].
            var temp = new Matrix(3, 3);
            temp[0, 0] = sumF1tF1t;
            temp[1, 1] = sumF2tF2t;
            temp[2, 2] = sections;

            temp[0, 1] = sumF1tF2t;
            temp[1, 0] = sumF1tF2t;
            temp[0, 2] = sumF1t;
            temp[2, 0] = sumF1t;

            temp[1, 2] = sumF2t;
            temp[2, 1] = sumF2t;

            var inverted = temp.Invert();
            var vector = new Matrix(3, 1);
            vector[0, 0] = sumXF1t;
            vector[1, 0] = sumXF2t;
            vector[2, 0] = sumX;
            double[] fitX = Matrix.ToArray(inverted * vector);
            vector[0, 0] = sumYF1t;
            vector[1, 0] = sumYF2t;
            vector[2, 0] = sumY;
            double[] fitY = Matrix.ToArray(inverted * vector);

            var maxC = points.Length;
            // Every point but the last is evaluated at equal s steps; the last is then copied from
            // the first, which closes the loop exactly.
            for (var i = 0; i < points.Length - 1; i++)
            {
                var cum = i / (maxC - 1.0);
                var part1t = cum * cum * (cum * cum - 2) + cum;
                var part2t = cum * (cum * (cum - 1.5) + 0.5);

                points[i].X = fitX[0] * part1t + fitX[1] * part2t + fitX[2];
                points[i].Y = fitY[0] * part1t + fitY[1] * part2t + fitY[2];
            }
            points[points.Length - 1] = points[0];
        }

        /// <summary>
        /// Smallest segment distance from point to the polyline. With fewer than two points the
        /// result starts as the distance to the first point. For an empty sequence that is the
        /// default Point (0,0), so the distance to the origin is returned.
        /// </summary>
        public static double DistanceToLine(this IEnumerable<Point> linePoints, Point point)
        {
            var result = double.MaxValue;
            var previousPoint = linePoints.FirstOrDefault();
            if (linePoints.CountIsLesserThan(2))
                result = (previousPoint - point).Length;

            foreach (var currentPoint in linePoints.Skip(1))
            {
                var current = DistanceOfPointToLine(previousPoint, currentPoint, point, isSegment: true);
                previousPoint = currentPoint;

                if (result > current)
                    result = current;
            }
            return result;
        }
        /// <summary>
        /// XYZPoint variant measured in plan. It has no single-point case, so fewer than two points
        /// returns double.MaxValue.
        /// </summary>
        public static double DistanceToLine(IEnumerable<XYZPoint> linePoints, Point point)
        {
            var result = double.MaxValue;
            var previousPoint = linePoints.FirstOrDefault();

            foreach (var currentPoint in linePoints.Skip(1))
            {
                var current = DistanceOfPointToLine(previousPoint, currentPoint, point, isSegment: true);
                previousPoint = currentPoint;

                if (result > current)
                    result = current;
                previousPoint = currentPoint;
            }
            return result;
        }

        /// <summary>
        /// For each sample, finds its nearest non-negative and nearest non-positive signed segment
        /// distance and decides which side is closer. It keeps the largest closer-side distance on
        /// each side over all samples, and both results start at 0. Example: a sample 0.3 from one
        /// segment on the positive side and 1.0 from another on the negative side counts 0.3 toward
        /// LargestOffsetOutsideCut.
        /// </summary>
        public static (double LargestOffsetOutsideBoard, double LargestOffsetOutsideCut) MaxDistancesToLine(
            IEnumerable<Point> linePoints,
            IList<Point> sampleLocations)
        {
            if (linePoints is null || !linePoints.Any())
                throw new ArgumentOutOfRangeException(nameof(linePoints), "Need some points to measure the distance between.");

            if (sampleLocations is null || !sampleLocations.Any())
                throw new ArgumentOutOfRangeException(nameof(sampleLocations), "Need some points to measure the distance between.");

            if (linePoints.CountIsLesserThan(2))
                throw new ArgumentOutOfRangeException(nameof(linePoints), "Need at least two points to be a line.");

            var latestDistanceOutsideBoard = 0.0;
            var latestDistanceOutsideCut = 0.0;
            foreach (var sampleLocation in sampleLocations)
            {
                var maxDistanceOutsideBoard = double.MaxValue;
                var maxDistanceOutsideCut = double.MaxValue;
                var previousPoint = linePoints.FirstOrDefault();

                foreach (var currentPoint in linePoints.Skip(1))
                {
                    var signedDistance = SignedDistanceToSegment(previousPoint, currentPoint, sampleLocation);
                    // A distance of exactly 0 is caught by the first branch, so it counts only for
                    // the non-negative side.
                    if (signedDistance >= 0 && signedDistance < maxDistanceOutsideCut)
                        maxDistanceOutsideCut = signedDistance;
                    else if (signedDistance <= 0 && -signedDistance < maxDistanceOutsideBoard)
                        maxDistanceOutsideBoard = -signedDistance;

                    previousPoint = currentPoint;
                }

                // Strict comparisons mean a sample equally close on both sides adds to neither
                // result.
                if (maxDistanceOutsideCut < maxDistanceOutsideBoard
                    && maxDistanceOutsideCut < double.MaxValue
                    && maxDistanceOutsideCut > latestDistanceOutsideCut)
                    latestDistanceOutsideCut = maxDistanceOutsideCut;

                if (maxDistanceOutsideBoard < maxDistanceOutsideCut
                    && maxDistanceOutsideBoard < double.MaxValue
                    && maxDistanceOutsideBoard > latestDistanceOutsideBoard)
                    latestDistanceOutsideBoard = maxDistanceOutsideBoard;
            }
            return (latestDistanceOutsideBoard, latestDistanceOutsideCut);
        }

        /// <summary>
        /// Finds the nearest point along the polyline
        /// </summary>
        /// <param name="linePoints"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Point GetNearestPointOnLine(IEnumerable<Point> linePoints, Point point)
            => GetNearestPointAndSegmentOnLine(linePoints, point).NearestPoint;

        /// <summary>
        /// Returns the first segment with the strictly smallest distance, so ties go to the earlier
        /// one. With fewer than two points the loop does not run, both ends are default Points and
        /// segmentStartIndex stays −1.
        /// </summary>
        public static (Point, Point) GetNearestSegmentOfLine(IEnumerable<Point> linePoints, Point point,
            out int segmentStartIndex)
        {
            Point lineSegmentStart = default, lineSegmentEnd = default;

            double minDistance = double.MaxValue;
            var previousPoint = linePoints.FirstOrDefault();

            segmentStartIndex = -1;
            var index = 0;
            foreach (var pt in linePoints.Skip(1))
            {
                var currentDistance = DistanceOfPointToLine(previousPoint, pt, point, isSegment: true);
                if (minDistance > currentDistance)
                {
                    minDistance = currentDistance;
                    lineSegmentStart = previousPoint;
                    lineSegmentEnd = pt;
                    segmentStartIndex = index;
                }

                index++;
                previousPoint = pt;
            }

            return (lineSegmentStart, lineSegmentEnd);
        }
        /// <summary>
        /// XYZPoint variant that compares squared distances, which orders segments the same way
        /// without square roots. Its fallback is index 0 with two default-constructed XYZPoints,
        /// not −1.
        /// </summary>
        public static (XYZPoint, XYZPoint) GetNearestSegmentOfLine(IEnumerable<XYZPoint> linePoints, Point point, out int segmentStartIndex)
        {
            XYZPoint lineSegmentStart = new(), lineSegmentEnd = new();

            double closestDistanceSquared = double.MaxValue;
            var currentPoint = linePoints.FirstOrDefault();

            segmentStartIndex = 0;
            var currentIndex = 0;
            foreach (var pt in linePoints.Skip(1))
            {
                var currentDistanceSquared = DistanceOfPointToLineSquared(currentPoint, pt, point, isSegment: true);
                if (closestDistanceSquared > currentDistanceSquared)
                {
                    closestDistanceSquared = currentDistanceSquared;
                    lineSegmentStart = currentPoint;
                    lineSegmentEnd = pt;
                    segmentStartIndex = currentIndex;
                }

                currentIndex++;

                currentPoint = pt;
            }

            return (lineSegmentStart, lineSegmentEnd);
        }

        /// <summary>
        /// Converts a point into path coordinates (distance along, signed offset). X is the length
        /// from the start to the nearest point on the nearest segment. Y is the signed
        /// perpendicular distance, or, when the point projects past an end of that segment, the
        /// distance to that end signed by IsRightSideOfLine. Example: path (0,0),(10,0) and point
        /// (4,3) give X = 4 and an offset of magnitude 3.
        /// </summary>
        public static Point GetLineCoordinates(IList<Point> path, Point point)
        {
            Point currentPoint = path.FirstOrDefault();
            // define start and end points for line components
            Point startPoint = currentPoint, endPoint = currentPoint;

            var minDistance = double.MaxValue;

            var lengthUpToStartPoint = 0.0;
            var lengthUpToClosestPoint = 0.0;

            var pointIsClosestToEndOfLine = false;

            var pointIsClosestToStartOfLine = false;

            var closestLineSegmentIndex = -1;

            var index = 0;

            foreach (Point pathPoint in path.Skip(1))
            {
                var distanceFromLine = DistanceOfPointToLine(currentPoint, pathPoint, point, isSegment: true);

                var segmentLength = (currentPoint - pathPoint).Length;

                // The strict comparison keeps the earliest segment on ties, as
                // GetNearestSegmentOfLine does.
                if (minDistance > distanceFromLine)
                {
                    // break line segment down into line segment components
                    minDistance = distanceFromLine;

                    startPoint = currentPoint;
                    endPoint = pathPoint;
                    closestLineSegmentIndex = index;

                    var proportionOfCurrentSegment = ProportionOfDistanceAlongSegment(currentPoint, pathPoint, point);

                    pointIsClosestToEndOfLine = false;

                    pointIsClosestToStartOfLine = false;

                    // The proportion is clamped to [0,1] so the length along the path stays within
                    // this segment, and the flags record which end was passed.
                    if (proportionOfCurrentSegment > 1)
                    {
                        proportionOfCurrentSegment = 1;
                        pointIsClosestToEndOfLine = true;
                    }
                    if (proportionOfCurrentSegment < 0)
                    {
                        proportionOfCurrentSegment = 0;
                        pointIsClosestToStartOfLine = true;
                    }

                    lengthUpToClosestPoint = lengthUpToStartPoint + (segmentLength * proportionOfCurrentSegment);
                }

                ++index;

                currentPoint = pathPoint;
                // segmentLength is added after the comparison, so lengthUpToStartPoint is the
                // distance to the start of the current segment.
                lengthUpToStartPoint += segmentLength;
            }

            // A path with fewer than two points leaves closestLineSegmentIndex at −1, and
            // IsRightSideOfLine then throws ArgumentOutOfRangeException.
            var isRightSideOfLine = IsRightSideOfLine(point, path, closestLineSegmentIndex) ? 1 : -1;

            double lastLineSegmentCoordinate;

            if (pointIsClosestToStartOfLine)
                lastLineSegmentCoordinate = isRightSideOfLine * (point - startPoint).Length;
            else if (pointIsClosestToEndOfLine)
                lastLineSegmentCoordinate = isRightSideOfLine * (point - endPoint).Length;
            else
                lastLineSegmentCoordinate = CrossProduct(endPoint, startPoint, point) / Distance(startPoint, endPoint); // Signed distance to line

            return new(lengthUpToClosestPoint, lastLineSegmentCoordinate);
        }

        /// <summary>
        /// Finds the nearest point and the segment of line
        /// </summary>
        /// <param name="linePoints"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static (Point NearestPoint, (XYZPoint From, XYZPoint To) Segment) GetNearestPointAndSegmentOnLine(IEnumerable<XYZPoint> linePoints, Point point)
        {
            // Each tuple overload finds the nearest segment first and then projects the point onto
            // it; here the segment index is discarded.
            var (lineSegmentStart, lineSegmentEnd) = GetNearestSegmentOfLine(linePoints, point, out var index);
            return (GetNearestPointOnLineSegment(lineSegmentStart, lineSegmentEnd, point), (lineSegmentStart, lineSegmentEnd));
        }
        public static (Point NearestPoint, (Point segFrom, Point segTo) Segment) GetNearestPointAndSegmentOnLine(IEnumerable<Point> linePoints, Point point)
        {
            var (lineSegmentStart, lineSegmentEnd) = GetNearestSegmentOfLine(linePoints, point, out var index);
            return (GetNearestPointOnLineSegment(lineSegmentStart, lineSegmentEnd, point), (lineSegmentStart, lineSegmentEnd));
        }
        /// <summary>
        /// Variant with out parameters that scans using DistanceOfPointToLineSquared(Point, Point,
        /// Point), which clamps to the segment ends. Point is a struct, so assigning currentPoint
        /// to a variable copies it, and later edits to currentPoint's X and Y leave the stored
        /// segment start alone. segmentStartIndex stays 0 when there are fewer than two points.
        /// </summary>
        public static Point GetNearestPointAndSegmentOnLine(IEnumerable<XYZPoint> linePoints, Point point,
            out Point startOfClosestSegment, out Point endOfClosestSegment, out int segmentStartIndex)
        {
            startOfClosestSegment = new();
            endOfClosestSegment = new();

            double minDistanceSquared = double.MaxValue;
            var previousPoint = linePoints.FirstOrDefault().ToPoint();
            Point currentPoint = previousPoint;

            segmentStartIndex = 0;
            var index = 0;
            foreach (var pt in linePoints.Skip(1))
            {
                currentPoint.X = pt.X;
                currentPoint.Y = pt.Y;

                var currentDistanceSquared = DistanceOfPointToLineSquared(previousPoint, currentPoint, point);
                if (minDistanceSquared > currentDistanceSquared)
                {
                    minDistanceSquared = currentDistanceSquared;
                    startOfClosestSegment = previousPoint;

                    endOfClosestSegment.X = pt.X;
                    endOfClosestSegment.Y = pt.Y;

                    segmentStartIndex = index;
                }

                index++;

                previousPoint = currentPoint;
            }

            return GetNearestPointOnLineSegment(startOfClosestSegment, endOfClosestSegment, point);
        }
        /// <summary>
        /// Same as the overload without an index, but it passes the nearest segment's start index
        /// out.
        /// </summary>
        public static (Point NearestPoint, (Point From, Point To) Segment) GetNearestPointAndSegmentOnLine(IEnumerable<Point> linePoints, Point point,
            out int segmentStartIndex)
        {
            var (lineSegmentStart, lineSegmentEnd) = GetNearestSegmentOfLine(linePoints, point, out segmentStartIndex);
            return (GetNearestPointOnLineSegment(lineSegmentStart, lineSegmentEnd, point), (lineSegmentStart, lineSegmentEnd));
        }
        public static (Point NearestPoint, (XYZPoint From, XYZPoint To) Segment) GetNearestPointAndSegmentOnLine(IEnumerable<XYZPoint> linePoints, Point point,
            out int segmentStartIndex)
        {
            var (lineSegmentStart, lineSegmentEnd) = GetNearestSegmentOfLine(linePoints, point, out segmentStartIndex);
            return (GetNearestPointOnLineSegment(lineSegmentStart, lineSegmentEnd, point), (lineSegmentStart, lineSegmentEnd));
        }

        /// <summary>
        /// Finds the nearest point along <paramref name="lineSegmentStart"/>,<paramref name="lineSegmentEnd"/>
        /// </summary>
        /// <param name="lineSegmentStart"></param>
        /// <param name="lineSegmentEnd"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Point GetNearestPointOnLineSegment(Point lineSegmentStart, Point lineSegmentEnd, Point point)
        {
            // The DotProduct value serves as the proportion along the segment. At or below 1e-10
            // the start is returned, at or above 1 − 1e-10 the end, and otherwise the interpolated
            // point, so results within that tolerance of an end snap to the exact vertex.
            var distance = GeoCalcs.DotProduct(lineSegmentStart, lineSegmentEnd, point);

            if (distance <= 1e-10)
                return lineSegmentStart;

            if (distance >= 1 - 1e-10)
                return lineSegmentEnd;

            return new(
                lineSegmentStart.X + distance * (lineSegmentEnd.X - lineSegmentStart.X),
                lineSegmentStart.Y + distance * (lineSegmentEnd.Y - lineSegmentStart.Y));
        }
        /// <summary>
        /// Projects the point onto the segment with t = (d · (p − a)) / |d|², where d = b − a, then
        /// snaps to the ends with the same tolerance. Example: for a = (0,0) and b = (10,0), p =
        /// (4,3) gives t = 40/100 = 0.4 and returns (4,0), while p = (12,1) gives t = 1.2 and
        /// returns b.
        /// </summary>
        public static Point GetNearestPointOnLineSegment(XYZPoint lineSegmentStart, XYZPoint lineSegmentEnd, Point point)
        {
            var xDiff = lineSegmentEnd.X - lineSegmentStart.X;
            var yDiff = lineSegmentEnd.Y - lineSegmentStart.Y;
            var distance = xDiff * (point.X - lineSegmentStart.X) + yDiff * (point.Y - lineSegmentStart.Y);
            distance /= xDiff * xDiff + yDiff * yDiff;
            if (distance <= 1e-10)
                return (Point)lineSegmentStart;

            if (distance >= 1 - 1e-10)
                return (Point)lineSegmentEnd;

            return new(
                lineSegmentStart.X + distance * xDiff,
                lineSegmentStart.Y + distance * yDiff);
        }

        /// <summary>
        /// Returns a value indicating the proportion of the distance along the segment that a point is.
        /// e.g. value of 0 means the nearest point on the line is the start, 0.5 means it's half way along, and 1 is at the end.
        /// </summary>
        /// <param name="segment">The line segment.</param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static double ProportionOfDistanceAlongSegment((Point lineSegmentStart, Point lineSegmentEnd) segment, Point point) => ProportionOfDistanceAlongSegment(segment.lineSegmentStart, segment.lineSegmentEnd, point);
        /// <summary>
        /// The GeoCalcs value is passed through RoundToNearest(1e-8) before it is returned. Callers
        /// such as IsRightSideOfLine and GetLineCoordinates compare it against 0 and 1.
        /// </summary>
        public static double ProportionOfDistanceAlongSegment(Point lineSegmentStart, Point lineSegmentEnd, Point point)
        {
            double dotProduct = GeoCalcs.DotProduct(lineSegmentStart, lineSegmentEnd, point);
            var distanceToLine = dotProduct.RoundToNearest(1e-8);

            return distanceToLine;
        }
        /// <summary>
        /// Same projection as GetNearestPointOnLineSegment, but unrounded and unclamped. Points
        /// past the ends give values below 0 or above 1, for example 1.2 for (12,0) on
        /// (0,0)-&gt;(10,0).
        /// </summary>
        public static double ProportionOfDistanceAlongSegment(XYZPoint lineSegmentStart, XYZPoint lineSegmentEnd, Point point)
        {
            var lengthsProduct = (lineSegmentEnd.X - lineSegmentStart.X) * (point.X - lineSegmentStart.X) + (lineSegmentEnd.Y - lineSegmentStart.Y) * (point.Y - lineSegmentStart.Y);
            return lengthsProduct / ((lineSegmentEnd.X - lineSegmentStart.X) * (lineSegmentEnd.X - lineSegmentStart.X) + (lineSegmentEnd.Y - lineSegmentStart.Y) * (lineSegmentEnd.Y - lineSegmentStart.Y));
        }

        /// <summary>
        /// The perpendicular distance is the cross product divided by the segment length. With
        /// isSegment, a positive DotProduct with pointB as the middle argument returns the distance
        /// to pointB, and one with pointA in that place returns the distance to pointA; the
        /// perpendicular value then goes unused. Example: for A (0,0) and B (10,0), P (4,3) gives 3
        /// and P (13,4) gives 5.
        /// </summary>
        public static double DistanceOfPointToLine(Point pointA, Point pointB, Point measuredPoint, bool isSegment)
        {
            // Find how far the current segment is from the point
            var minDistance = CrossProduct(pointA, pointB, measuredPoint) / Distance(pointA, pointB);

            // For a segment, a point beyond either end is measured to that end point instead
            if (isSegment)
            {
                var onLine = UnitConversions.DotProduct(pointA, pointB, measuredPoint);
                if (onLine > 0)
                    return Distance(pointB, measuredPoint);

                onLine = UnitConversions.DotProduct(pointB, pointA, measuredPoint);
                if (onLine > 0)
                    return Distance(pointA, measuredPoint);
            }

            return Math.Abs(minDistance);
        }

        /// <summary>
        /// The distance is signed by the side of the infinite line, from CrossProduct(segmentEnd,
        /// segmentStart, point). Beyond either end the magnitude becomes the distance to that end,
        /// but the sign still comes from the line. A point on the line's extension past an end
        /// therefore has sign 0 and returns 0.
        /// </summary>
        public static double SignedDistanceToSegment(Point segmentStart, Point segmentEnd, Point point)
        {
            double distance = CrossProduct(segmentEnd, segmentStart, point) / Distance(segmentStart, segmentEnd);

            // Point not between endpoints.
            if (UnitConversions.DotProduct(segmentStart, segmentEnd, point) > 0)
                return Math.Sign(distance) * (point - segmentEnd).Length;

            if (UnitConversions.DotProduct(segmentEnd, segmentStart, point) > 0)
                return Math.Sign(distance) * (point - segmentStart).Length;
            return distance;
        }

        /// <summary>
        /// XYZPoint variant. The end-point tests come first, and the perpendicular case divides by
        /// the plan length, so Z is ignored throughout.
        /// </summary>
        public static double DistanceOfPointToLine(this XYZPoint pointA, XYZPoint pointB, Point measuredPoint, bool isSegment)
        {
            // For a segment, a point beyond either end is measured to that end point instead
            if (isSegment)
            {
                var onLine = UnitConversions.DotProduct(pointA, pointB, measuredPoint);
                if (onLine > 0)
                    return Distance(pointB, measuredPoint);

                onLine = UnitConversions.DotProduct(pointB, pointA, measuredPoint);
                if (onLine > 0)
                    return Distance(pointA, measuredPoint);
            }
            return Math.Abs(CrossProduct(pointA, pointB, measuredPoint) / pointB.DistanceBetween_2DOnly(pointA));
        }
        /// <summary>
        /// Squared variant for ordering comparisons; the perpendicular case squares the signed
        /// distance.
        /// </summary>
        public static double DistanceOfPointToLineSquared(XYZPoint pointA, XYZPoint pointB, Point measuredPoint, bool isSegment)
        {
            // For a segment, a point beyond either end is measured to that end point instead
            if (isSegment)
            {
                var onLine = UnitConversions.DotProduct(pointA, pointB, measuredPoint);
                if (onLine > 0)
                    return DistanceSquared(pointB, measuredPoint);

                onLine = UnitConversions.DotProduct(pointB, pointA, measuredPoint);
                if (onLine > 0)
                    return DistanceSquared(pointA, measuredPoint);
            }
            var temp = CrossProduct(pointA, pointB, measuredPoint) / pointB.DistanceBetween_2DOnly(pointA);
            return temp * temp;
        }

        /// <summary>
        /// Using the dot product, find the squared distance from segment AB to C.
        /// </summary>
        /// <param name="pointA">Line Start Point</param>
        /// <param name="pointB">Line End Point</param>
        /// <param name="measuredPoint">Measured Point</param>
        /// <returns></returns>
        public static double DistanceOfPointToLineSquared(Point pointA, Point pointB, Point measuredPoint)
        {
            // Tests which region of the segment the point lies in. A positive dot of AB with (P −
            // B) means P is past B, so the squared distance to B is returned. A negative dot with
            // (P − A) means P is before A, so the squared distance to A is returned. Otherwise the
            // result is the squared perpendicular distance cross² / |AB|². Example: for A (0,0)
            // and B (10,0), P (4,3) gives 30²/100 = 9 and P (12,1) gives 4 + 1 = 5.
            Vector lineSegment = (pointB - pointA);
            Vector pointVector = (measuredPoint - pointB);

            double dot_product = lineSegment.X * pointVector.X + lineSegment.Y * pointVector.Y;
            if (dot_product > 0)
                return (pointB - measuredPoint).LengthSquared;

            pointVector = (measuredPoint - pointA);

            dot_product = lineSegment.X * pointVector.X + lineSegment.Y * pointVector.Y;
            if (dot_product < 0)
                return (pointA - measuredPoint).LengthSquared;

            double cross_product = (lineSegment.X * pointVector.Y) - (lineSegment.Y * pointVector.X);
            double distancEuclidean = (cross_product * cross_product) / (pointA - pointB).LengthSquared;

            return distancEuclidean;
        }

        /// <summary>
        /// Filters the lines by who is inside and outside the polygons
        /// </summary>
        /// <param name="linePoints"></param>
        /// <param name="regions"></param>
        /// <param name="difference">If True, then a difference operator is computed, while false, an intersection operator is calculated.</param>
        /// <returns></returns>
        public static List<List<Point>> FilterPolyLinesByPolygons(
            List<List<Point>> linePoints,
            List<List<Point>> regions,
            bool difference = true)
        {
            // Clips open polylines against closed regions with Clipper, using even-odd fill.
            // Difference keeps the parts outside the regions, and intersection keeps the parts
            // inside. Coordinates go into IntPoint with no scale factor, so precision is limited
            // to whole units, unlike GetBoundingPolygon, which scales by 10,000.
            List<List<Point>> result = new();
            PolyTree polyTree = new();
            Clipper clip = new();
            // First() throws InvalidOperationException when linePoints, its first list, regions or
            // its first list is empty.
            var startPoint = linePoints.First().First();
            var endPoint = regions.First().First();

            linePoints.ForEach(lines =>
            {
                // Subjects are added with closed = false, so Clipper treats them as open paths and
                // returns them through OpenPathsFromPolyTree.
                clip.AddPath(lines.Select(p => new IntPoint(p.X, p.Y)).ToList(), PolyType.ptSubject, false);
            });
            regions.ForEach(clump =>
            {
                clip.AddPath(clump.Select(p => new IntPoint(p.X, p.Y)).ToList(), PolyType.ptClip, true);
            });
            clip.Execute(
              difference ? ClipType.ctDifference : ClipType.ctIntersection,
              polyTree,
              ClipperLib.PolyFillType.pftEvenOdd);
            Clipper.OpenPathsFromPolyTree(polyTree).ForEach(line =>
            {
                List<Point> newLine = new();
                line.ForEach((p) => newLine.Add(new Point(p.X, p.Y)));

                // Pieces with fewer than two points are dropped.
                if (newLine.Count > 1)
                    result.Add(newLine);
            });

            return result;
        }

        /// <summary>
        /// This overload of the <see cref="PolyLineUtils.FilterPolyLinesByPolygons"/> method will
        /// take a single list instead of a list of lists.
        /// </summary>
        /// <param name="linePoints"></param>
        /// <param name="regions"></param>
        /// <param name="difference"></param>
        /// <returns></returns>
        public static List<List<Point>> FilterPolyLinesByPolygons(
            List<Point> linePoints,
            List<List<Point>> regions,
            bool difference = true) => FilterPolyLinesByPolygons(new List<List<Point>>() { linePoints }, regions, difference);

        /// <summary>
        /// Obsolete with error set to true, so any call is a compile error; the body forwards to
        /// PerpendicularDistance.
        /// </summary>
        [Obsolete("Use the inner method directly", true)]
        public static double DistanceOfPointToInfiniteLine(Point linePoint1, Point linePoint2, Point point) => PerpendicularDistance(linePoint1, linePoint2, point);

        /// <summary>
        /// This method finds if two lines are intersecting. To be considered an intersection, the start and end points must
        /// match.
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <returns></returns>
        [Obsolete("We don't use tag to identify drain points anymore")]
        public static bool IsIntersecting(IEnumerable<Point> line1, IEnumerable<Point> line2)
        {
            // FindIntersection returns a default tuple when nothing crosses. The lines therefore
            // count as intersecting unless the point and all four segment ends equal the default
            // Point (0,0).
            var (intersection, segment1, segment2) = FindIntersection(line1, line2);

            return !(intersection == new Point() && segment1.line1Segment1 == new Point() && segment1.line1Segment2 == new Point() && segment2.line2Segment1 == new Point() && segment2.line2Segment2 == new Point());
        }
        /// <summary>
        /// The Point&lt;int&gt; FindIntersection returns null members when nothing crosses, so any
        /// non-null member means an intersection.
        /// </summary>
        public static bool IsIntersecting(IEnumerable<Point<int>> line1, IEnumerable<Point<int>> line2)
        {
            var (intersection, segment1, segment2) = FindIntersection(line1, line2);

            return !(intersection is null && segment1.line1Segment1 is null && segment1.line1Segment2 is null && segment2.line2Segment1 is null && segment2.line2Segment2 is null);
        }
        /// <summary>
        /// Tests every segment of line1 against every segment of line2 in order and returns the
        /// first hit. Identical segments short-circuit and return their shared start. Other
        /// parallel or overlapping collinear segments are not reported, because the segment test
        /// returns null for a zero denominator. Touching end points count.
        /// </summary>
        public static (Point? intersectionLocation, (Point<int> line1Segment1, Point<int> line1Segment2) line1, (Point<int> line2Segment1, Point<int> line2Segment2) line2) FindIntersection(IEnumerable<Point<int>> line1, IEnumerable<Point<int>> line2)
        {
            var previousPointOnLine1 = line1.FirstOrDefault();
            foreach (var currentPointOnLine1 in line1.Skip(1))
            {
                var previousPointOnLine2 = line2.FirstOrDefault();
                foreach (var currentPointOnLine2 in line2.Skip(1))
                {
                    if (previousPointOnLine1 == previousPointOnLine2
                        && currentPointOnLine1 == currentPointOnLine2)
                        return (new Point(previousPointOnLine1.X, previousPointOnLine1.Y), (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    var intersection = FindIntersectionOfLineSegmentWithLineSegment(
                                previousPointOnLine1,
                                currentPointOnLine1,
                                previousPointOnLine2,
                                currentPointOnLine2,
                                true);
                    if (intersection != null)
                        return (intersection, (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    previousPointOnLine2 = currentPointOnLine2;
                }
                previousPointOnLine1 = currentPointOnLine1;
            }

            return (null, default, default);
        }
        /// <summary>
        /// Same search on Point lines; when nothing is found, the default tuple has every
        /// coordinate at 0.
        /// </summary>
        public static (Point intersectionLocation, (Point line1Segment1, Point line1Segment2) line1, (Point line2Segment1, Point line2Segment2) line2) FindIntersection(IEnumerable<Point> line1, IEnumerable<Point> line2)
        {
            var previousPointOnLine1 = line1.FirstOrDefault();
            foreach (var currentPointOnLine1 in line1.Skip(1))
            {
                var previousPointOnLine2 = line2.FirstOrDefault();
                foreach (var currentPointOnLine2 in line2.Skip(1))
                {
                    if (previousPointOnLine1 == previousPointOnLine2 && currentPointOnLine1 == currentPointOnLine2)
                        return (previousPointOnLine1, (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    var intersection = FindIntersectionOfLineSegmentWithLineSegment(
                                previousPointOnLine1,
                                currentPointOnLine1,
                                previousPointOnLine2,
                                currentPointOnLine2,
                                true);
                    if (intersection != null)
                        return (intersection.Value, (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    previousPointOnLine2 = currentPointOnLine2;
                }
                previousPointOnLine1 = currentPointOnLine1;
            }

            return default;
        }
        /// <summary>
        /// Lazy variant that yields every hit instead of the first. A crossing exactly at a shared
        /// vertex can be yielded once for each segment meeting there.
        /// </summary>
        public static IEnumerable<(Point intersectionLocation, (Point line1Segment1, Point line1Segment2) line1, (Point line2Segment1, Point line2Segment2) line2)> FindIntersections(IEnumerable<Point> line1, IEnumerable<Point> line2)
        {
            var previousPointOnLine1 = line1.FirstOrDefault();
            foreach (var currentPointOnLine1 in line1.Skip(1))
            {
                var previousPointOnLine2 = line2.FirstOrDefault();
                foreach (var currentPointOnLine2 in line2.Skip(1))
                {
                    if (previousPointOnLine1 == previousPointOnLine2 && currentPointOnLine1 == currentPointOnLine2)
                        yield return (previousPointOnLine1, (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    var intersection = FindIntersectionOfLineSegmentWithLineSegment(
                                previousPointOnLine1,
                                currentPointOnLine1,
                                previousPointOnLine2,
                                currentPointOnLine2,
                                true);
                    if (intersection != null)
                        yield return (intersection.Value, (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    previousPointOnLine2 = currentPointOnLine2;
                }
                previousPointOnLine1 = currentPointOnLine1;
            }
        }

        /// <summary>
        /// This overload of <see cref="PolyLineUtils.FindIntersection(IEnumerable{Point}, IEnumerable{Point})"/>
        /// calculates the intersection in two dimensions only.
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <returns></returns>
        public static (Point location, (XYZPoint line1Segment1, XYZPoint line1Segment2) line1, (XYZPoint line1Segment1, XYZPoint line1Segment2) line2) FindIntersection2D(IEnumerable<XYZPoint> line1, IEnumerable<XYZPoint> line2)
        {
            // Same search on XYZPoint lines using the plan-only segment test, so Z plays no part
            // in finding the crossing.
            var previousPointOnLine1 = line1.FirstOrDefault();
            foreach (var currentPointOnLine1 in line1.Skip(1))
            {
                var previousPointOnLine2 = line2.FirstOrDefault();
                foreach (var currentPointOnLine2 in line2.Skip(1))
                {
                    if (previousPointOnLine1 == previousPointOnLine2 && currentPointOnLine1 == currentPointOnLine2)
                        return (previousPointOnLine1.ToPoint(), (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    var intersection = FindIntersectionOfLineSegmentWithLineSegment2D(
                                previousPointOnLine1,
                                currentPointOnLine1,
                                previousPointOnLine2,
                                currentPointOnLine2,
                                true);
                    if (intersection != null)
                        return (intersection.Value, (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));

                    previousPointOnLine2 = currentPointOnLine2;
                }
                previousPointOnLine1 = currentPointOnLine1;
            }

            return default;
        }

        /// <summary>
        /// This overload of <see cref="PolyLineUtils.FindIntersection(IEnumerable{Point}, IEnumerable{Point})"/>
        /// calculates the intersection in two dimensions only.
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <returns></returns>
        public static IEnumerable<(Point, (XYZPoint line1Segment1, XYZPoint line1Segment2) line1, (XYZPoint line1Segment1, XYZPoint line1Segment2) line2)> FindIntersections2D(IEnumerable<XYZPoint> line1, IEnumerable<XYZPoint> line2)
        {
            // Lazy plan variant. Pairs whose starts are equal are yielded without a geometric
            // test, and pairs whose ends are equal but whose starts differ are skipped. If both
            // lines continue past such a shared end, the next segment pair reports it as equal
            // starts.
            var previousPointOnLine1 = line1.FirstOrDefault();
            foreach (var currentPointOnLine1 in line1.Skip(1))
            {
                var previousPointOnLine2 = line2.FirstOrDefault();
                foreach (var currentPointOnLine2 in line2.Skip(1))
                {
                    if (previousPointOnLine1 == previousPointOnLine2 && currentPointOnLine1 == currentPointOnLine2)
                        yield return (previousPointOnLine1.ToPoint(), (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));
                    else if (previousPointOnLine1 == previousPointOnLine2)
                        yield return (previousPointOnLine1.ToPoint(), (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));
                    else if (currentPointOnLine1 != currentPointOnLine2)
                    {
                        var intersection = FindIntersectionOfLineSegmentWithLineSegment2D(
                                previousPointOnLine1,
                                currentPointOnLine1,
                                previousPointOnLine2,
                                currentPointOnLine2,
                                true);
                        if (intersection != null)
                            yield return (intersection.Value, (previousPointOnLine1, currentPointOnLine1), (previousPointOnLine2, currentPointOnLine2));
                    }

                    previousPointOnLine2 = currentPointOnLine2;
                }
                previousPointOnLine1 = currentPointOnLine1;
            }
        }

        /// <summary>
        /// Tests every pair of segments whose indices differ by at least two, in both orders, with
        /// end points counted. Adjacent segments are excluded because they always share a vertex. A
        /// closed ring of four or more points whose last point repeats its first reports true,
        /// since its first and last segments touch there and are not index-adjacent.
        /// </summary>
        public static bool PolylineIsSelfIntersecting(IEnumerable<Point> points)
        {
            if (points is null || !points.Any())
                return false;
            int index1 = 0;
            Point polyline1Point1 = points.FirstOrDefault();
            foreach (Point polyline1Point2 in points.Skip(1))
            {
                index1++;
                int index2 = 0;
                Point polyline2Point1 = points.FirstOrDefault();
                foreach (Point polyline2Point2 in points.Skip(1))
                {
                    index2++;

                    int lineIndexDifference = index1 - index2;

                    // adjacent segments cross at shared vertex
                    // we will only test for segments at least two removed from one another
                    if (lineIndexDifference != -1 && lineIndexDifference != 0 && lineIndexDifference != 1)
                    {
                        var intersection = FindIntersectionOfLineSegmentWithLineSegment(polyline1Point1, polyline1Point2, polyline2Point1, polyline2Point2, true);

                        if (intersection != null)
                            return true;
                    }

                    polyline2Point1 = polyline2Point2;
                }
                polyline1Point1 = polyline1Point2;
            }

            // no two segments in the path appear to intersect
            return false;
        }

        /// <summary>
        /// Trims the tail of a path that crosses back over its start. The earliest segment is
        /// tested against later, non-adjacent segments from the end backward. On the first hit the
        /// result runs from point closingOverlapStart + 1 through point closingOverlapEnd, followed
        /// by the intersection. Example: six points where segment 0–1 crosses segment 4–5 give
        /// points 1 to 4 plus the crossing. With no crossing, or fewer than four points, the same
        /// list instance is returned.
        /// </summary>
        public static List<Point> RemoveClosingTail(List<Point> path)
        {
            if (path != null && path.Count >= (2 + 2))
                for (var closingOverlapStart = 0; closingOverlapStart < (path.Count - 3); closingOverlapStart++)
                {
                    var segment1Start = path[closingOverlapStart];
                    var segment1End = path[closingOverlapStart + 1];
                    for (int closingOverlapEnd = path.Count - 2; closingOverlapEnd > closingOverlapStart + 1; closingOverlapEnd--)
                    {
                        var segment2Start = path[closingOverlapEnd];
                        var segment2End = path[(closingOverlapEnd + 1)];

                        var foundIntersection = FindIntersectionOfLineSegmentWithLineSegment(segment1Start, segment1End, segment2Start, segment2End, endPointsConsideredPartOfLineSegment: true);
                        if (foundIntersection != null)
                            return path.GetRange(closingOverlapStart + 1, (closingOverlapEnd - closingOverlapStart)).Append(foundIntersection.Value).ToList();
                    }
                }

            return path;
        }

        /// <summary>
        /// This will remove any loops from lines that cross backwards onto themselves
        /// </summary>
        /// <param name="path"></param>
        /// <param name="closed"></param>
        public static List<Point> RemoveLoops(List<Point> path, bool closed)
        {
            // Cuts out loops by jumping across them. From the current anchor (at first path[0])
            // the segment to path[firstPointIndex] is tested against later segments. Each crossing
            // found shortens that segment, and the last one becomes the new anchor and output
            // point, skipping the loop in between. Without a crossing the walk advances one point.
            // Null input returns an empty list, and fewer than four points returns the input
            // instance.
            List<Point> newPath = new();

            // Looking for any intersections over two segments apart, but we should always have the first one
            if (path != null && path.Count >= (2 + 2))
            {
                Point firstIntersectingLine = path[0];

                newPath.Add(firstIntersectingLine);

                Point? optimalLoopEnd = null;

                var firstPointIndex = 1;

                var loopStart = 0;

                var loopEnd = path.Count;

                while (firstPointIndex < loopEnd - 2)
                {
                    var loopIntersectionPoint = path[firstPointIndex];

                    var secondPointIndex = firstPointIndex + 2;

                    var inLoopFirstPointIndex = firstPointIndex + 1;
                    for (; secondPointIndex < loopEnd; secondPointIndex++)
                    {
                        var currentPoint = path[secondPointIndex - 1];
                        var nextPoint = path[secondPointIndex];

                        var foundIntersection = FindIntersectionOfLineSegmentWithLineSegment(firstIntersectingLine, loopIntersectionPoint, currentPoint, nextPoint, endPointsConsideredPartOfLineSegment: true);

                        if (foundIntersection != null)
                        {
                            loopIntersectionPoint = foundIntersection.Value;

                            inLoopFirstPointIndex = secondPointIndex;
                        }
                    }

                    if (optimalLoopEnd.HasValue)
                    {
                        var optimalEnd = path[secondPointIndex - 1];
                        var foundIntersection = FindIntersectionOfLineSegmentWithLineSegment(
                                                firstIntersectingLine, // A
                                                loopIntersectionPoint, // B
                                                optimalEnd, // C
                                                optimalLoopEnd.Value, // D
                                                endPointsConsideredPartOfLineSegment: false);
                        if (foundIntersection.HasValue)
                        {
                            loopIntersectionPoint = foundIntersection.Value;
                            inLoopFirstPointIndex = secondPointIndex;
                        }
                    }

                    // For closed paths, a jump that skips at least half of the current span is
                    // treated as enclosing the main loop. The output restarts and the span shrinks
                    // to the skipped points. The crossing is remembered, so later passes also test
                    // against the closing side that ends at it.
                    var pointsInLoop = (loopEnd - loopStart) / 2;
                    var distO = inLoopFirstPointIndex - firstPointIndex;
                    if (closed && distO >= pointsInLoop)
                    {
                        newPath.Clear();
                        loopEnd = inLoopFirstPointIndex;

                        loopStart = firstPointIndex - 1;
                        optimalLoopEnd = loopIntersectionPoint;
                    }
                    else
                        firstPointIndex = inLoopFirstPointIndex;

                    newPath.Add(loopIntersectionPoint);
                    firstIntersectingLine = loopIntersectionPoint;
                }

                // Appends the remaining points of the span unchanged.
                for (; firstPointIndex < loopEnd; firstPointIndex++)
                    newPath.Add(path[firstPointIndex]);
            }
            else if (path != null)
                newPath = path;

            return newPath;
        }
        /// <summary>
        /// Appends nextPoint while keeping the path free of loops. If the new segment from the last
        /// point crosses an earlier segment (the last segment excluded, end points not counted),
        /// everything after that segment's start is removed and the crossing is added first.
        /// Returns whether a cut happened. Example: (0,0),(10,0),(10,10),(5,10) plus (5,−5) crosses
        /// the first segment at (5,0), leaving (0,0),(5,0),(5,−5).
        /// </summary>
        public static bool AddPointWithoutLoops(
            List<Point> path,
            Point nextPoint)
        {
            Point? intersection = null;

            if (path.Count > 0)
            {
                intersection = findIntersectionOfSegmentWithLine(path[path.Count - 1], nextPoint, path, out var index, 0, path.Count - 1);
                if (intersection.HasValue)
                {
                    path.RemoveRange(index + 1, path.Count - 1 - index);

                    path.Add(intersection.Value);
                }
            }

            // nextPoint is not added when it repeats the final point, which includes the case
            // where the crossing lands exactly on it.
            if ((path.Count == 0) || (path[path.Count - 1].X != nextPoint.X || path[path.Count - 1].Y != nextPoint.Y))
                path.Add(nextPoint);

            return intersection.HasValue;
        }

        /// <summary>
        /// Finds the intersection of a line segment with a line
        /// </summary>
        /// <param name="segStart"></param>
        /// <param name="segEnd"></param>
        /// <param name="path"></param>
        /// <param name="pathSegmentIndexAtIntersection"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndexExclusive"></param>
        /// <returns></returns>
        private static Point? findIntersectionOfSegmentWithLine(
            Point segStart,
            Point segEnd,
            List<Point> path,
            out int pathSegmentIndexAtIntersection,
            int startIndex,
            int endIndexExclusive)
        {
            // Searches backward from the segment starting at endIndexExclusive − 2 down to
            // startIndex, so the most recent crossing wins; −1 is reported when nothing is found.
            // End points are excluded, so segments meeting only at a shared vertex do not count.
            pathSegmentIndexAtIntersection = -1;
            for (var existingSegmentStart = endIndexExclusive - 2; existingSegmentStart >= startIndex; existingSegmentStart--)
            {
                var foundIntersection
                    = FindIntersectionOfLineSegmentWithLineSegment(
                        segStart,
                        segEnd,
                        path[existingSegmentStart],
                        path[existingSegmentStart + 1],
                        false);
                if (foundIntersection.HasValue)
                {
                    pathSegmentIndexAtIntersection = existingSegmentStart;
                    return foundIntersection.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Find the point of intersection between two segments or null if they don't overlap
        /// </summary>
        /// <param name="start1"></param>
        /// <param name="end1"></param>
        /// <param name="start2"></param>
        /// <param name="end2"></param>
        /// <param name="endPointsConsideredPartOfLineSegment">Are the end points of segments considered part of the segments themselves that to match an end point would be considered an overlap?</param>
        /// <returns></returns>
        public static Point? FindIntersectionOfLineSegmentWithLineSegment(Point start1, Point end1, Point start2, Point end2, bool endPointsConsideredPartOfLineSegment = true)
        {
            // Parametric intersection. The value named ...AlongLine2 is the parameter along the
            // first segment, since the result is built from start1 and end1, and ...AlongLine1 is
            // the parameter along the second. Example: (0,0)–(10,0) against (5,−5)–(5,5) gives
            // denominator 100, both parameters 0.5 and the result (5,0).
            var deltaX21 = end1.X - start1.X;
            var deltaY21 = end1.Y - start1.Y;
            var deltaX43 = end2.X - start2.X;
            var deltaY43 = end2.Y - start2.Y;

            var denominator = deltaX21 * deltaY43 - deltaY21 * deltaX43;
            // A zero denominator also covers collinear overlapping segments, which therefore
            // return null.
            if (denominator == 0)
                // The two lines are parallel, so no intersection
                return null;

            // Find the proportion that the intersect is along the first line
            var intersectionProportionAlongLine2 = ((start1.Y - start2.Y) * deltaX43 - (start1.X - start2.X) * deltaY43) / denominator;

            var intersectionProportionAlongLine1 = ((start1.Y - start2.Y) * deltaX21 - (start1.X - start2.X) * deltaY21) / denominator;

            // Inclusive mode accepts parameters in [0,1], so segments touching at an end count.
            // Exclusive mode needs (0,1) on both segments.
            if (endPointsConsideredPartOfLineSegment)
            {
                if (intersectionProportionAlongLine2 < 0 || intersectionProportionAlongLine2 > 1
                || intersectionProportionAlongLine1 < 0 || intersectionProportionAlongLine1 > 1)
                    // Outside the bounds of the line segment, so no intersection
                    return null;
            }
            else
            {
                if (intersectionProportionAlongLine2 <= 0 || intersectionProportionAlongLine2 >= 1
                || intersectionProportionAlongLine1 <= 0 || intersectionProportionAlongLine1 >= 1)
                    // Outside the bounds of the line segment, so no intersection
                    return null;
            }

            return new(
                start1.X + intersectionProportionAlongLine2 * (end1.X - start1.X),
                start1.Y + intersectionProportionAlongLine2 * (end1.Y - start1.Y));
        }
        /// <summary>
        /// Plan-only twin for XYZPoints; Z is never read.
        /// </summary>
        public static Point? FindIntersectionOfLineSegmentWithLineSegment2D(XYZPoint start1, XYZPoint end1, XYZPoint start2, XYZPoint end2, bool endPointsConsideredPartOfLineSegment)
        {
            var deltaX21 = end1.X - start1.X;
            var deltaY21 = end1.Y - start1.Y;
            var deltaX43 = end2.X - start2.X;
            var deltaY43 = end2.Y - start2.Y;

            var denominator = deltaX21 * deltaY43 - deltaY21 * deltaX43;
            if (denominator == 0)
                // The two lines are parallel, so no intersection
                return null;

            // Find the proportion that the intersect is along the first line
            var intersectionProportionAlongLine2 = ((start1.Y - start2.Y) * deltaX43 - (start1.X - start2.X) * deltaY43) / denominator;

            var intersectionProportionAlongLine1 = ((start1.Y - start2.Y) * deltaX21 - (start1.X - start2.X) * deltaY21) / denominator;

            if (endPointsConsideredPartOfLineSegment)
            {
                if (intersectionProportionAlongLine2 < 0 || intersectionProportionAlongLine2 > 1
                || intersectionProportionAlongLine1 < 0 || intersectionProportionAlongLine1 > 1)
                    // Outside the bounds of the line segment, so no intersection
                    return null;
            }
            else
            {
                if (intersectionProportionAlongLine2 <= 0 || intersectionProportionAlongLine2 >= 1
                || intersectionProportionAlongLine1 <= 0 || intersectionProportionAlongLine1 >= 1)
                    // Outside the bounds of the line segment, so no intersection
                    return null;
            }

            return new(
                start1.X + intersectionProportionAlongLine2 * (end1.X - start1.X),
                start1.Y + intersectionProportionAlongLine2 * (end1.Y - start1.Y));
        }
        /// <summary>
        /// Twin for integer inputs; the parameters are computed in double, so the returned crossing
        /// is a fractional Point.
        /// </summary>
        public static Point? FindIntersectionOfLineSegmentWithLineSegment(Point<int> start1, Point<int> end1, Point<int> start2, Point<int> end2, bool endPointsConsideredPartOfLineSegment)
        {
            var deltaX21 = end1.X - start1.X;
            var deltaY21 = end1.Y - start1.Y;
            var deltaX43 = end2.X - start2.X;
            var deltaY43 = end2.Y - start2.Y;

            double denominator = deltaX21 * deltaY43 - deltaY21 * deltaX43;
            if (denominator == 0)
                // The two lines are parallel, so no intersection
                return null;

            // Find the proportion that the intersect is along the first line
            var intersectionProportionAlongLine2 = ((start1.Y - start2.Y) * deltaX43 - (start1.X - start2.X) * deltaY43) / denominator;

            var intersectionProportionAlongLine1 = ((start1.Y - start2.Y) * deltaX21 - (start1.X - start2.X) * deltaY21) / denominator;

            if (endPointsConsideredPartOfLineSegment)
            {
                if (intersectionProportionAlongLine2 < 0 || intersectionProportionAlongLine2 > 1
                || intersectionProportionAlongLine1 < 0 || intersectionProportionAlongLine1 > 1)
                    // Outside the bounds of the line segment, so no intersection
                    return null;
            }
            else
            {
                if (intersectionProportionAlongLine2 <= 0 || intersectionProportionAlongLine2 >= 1
                || intersectionProportionAlongLine1 <= 0 || intersectionProportionAlongLine1 >= 1)
                    // Outside the bounds of the line segment, so no intersection
                    return null;
            }

            return new(
                start1.X + intersectionProportionAlongLine2 * (end1.X - start1.X),
                start1.Y + intersectionProportionAlongLine2 * (end1.Y - start1.Y));
        }

        /// <summary>
        /// Find the fraction along the first line segment at which the second line segment intersects it.
        /// </summary>
        /// <param name="start1"></param>
        /// <param name="end1"></param>
        /// <param name="start2"></param>
        /// <param name="end2"></param>
        /// <returns></returns>
        public static double FractionAlongFirstSegment(Point start1, Point end1, Point start2, Point end2)
        {
            // Returns the parameter along the first segment's infinite line where it meets the
            // second segment. It returns NaN when the lines are parallel or when the crossing
            // falls outside [0,1) on the second segment. The first-segment value is not bounded:
            // (0,0)–(10,0) against (20,−1)–(20,1) gives 2.
            var deltaX21 = end1.X - start1.X;
            var deltaY21 = end1.Y - start1.Y;
            var deltaX43 = end2.X - start2.X;
            var deltaY43 = end2.Y - start2.Y;

            var denominator = deltaX21 * deltaY43 - deltaY21 * deltaX43;
            if (denominator == 0)
                // The two lines are parallel, so no intersection
                return double.NaN;

            var intersectionProportionAlongLine2 = ((start1.Y - start2.Y) * deltaX21 - (start1.X - start2.X) * deltaY21) / denominator;

            // Outside the bounds of the line segment, so no intersection
            if (intersectionProportionAlongLine2 < 0 || intersectionProportionAlongLine2 >= 1)
                return double.NaN;

            return ((start1.Y - start2.Y) * deltaX43 - (start1.X - start2.X) * deltaY43) / denominator;
        }

        /// <summary>
        /// Given a polyline, create new lines by shifting the current polyline by some amount
        /// </summary>
        /// <param name="points"></param>
        /// <param name="shiftDistance"></param>
        /// <param name="pathBreakDistance"></param>
        /// <returns></returns>
        public static List<XYZPoint> ShiftLines(IEnumerable<XYZPoint> points, double shiftDistance, double pathBreakDistance)
        {
            // Splits the points into runs at plan gaps larger than pathBreakDistance, shifts each
            // run along itself by shiftDistance, and concatenates the results.
            if (points is null)
                throw new ArgumentNullException(nameof(points));

            // pull out the list of sections that have points far enough apart break here
            var pathPointsToShift = points.GroupByDistance(pathBreakDistance).ToList();

            // this is where the line is broken into it's lines.
            var polylinesPartitionedByMaxLength = new List<List<XYZPoint>>();

            // loop thru different segments in the array of arrays
            foreach (var polyline in pathPointsToShift)
            {
                // if there was a point or points outside our desired range on the last pass of the foreach
                if (polylinesPartitionedByMaxLength.Any() && polyline.CountIs(1))
                    // add the last points from the last pass to this pass so that our smooth isn't broken
                    polylinesPartitionedByMaxLength.Last().AddRange(polyline);
                else
                    // Otherwise start a new segment
                    polylinesPartitionedByMaxLength.Add(polyline.ToList());
            }
            // ToArray supplies the IList that ShiftLine takes.
            return polylinesPartitionedByMaxLength.SelectMany(polyline => ShiftLine(polyline.ToArray(), shiftDistance)).ToList();
        }
        /// <summary>
        /// This will shift the lines a given distance along the current path
        /// </summary>
        /// <param name="polyline"></param>
        /// <param name="inlineShift"></param>
        /// <returns></returns>
        public static IEnumerable<XYZPoint> ShiftLine(IList<XYZPoint> polyline, double inlineShift)
        {
            // Slides each point along the line by inlineShift: the point at plan distance d
            // becomes the point at d + inlineShift and keeps its own Z. Inside [0, length]
            // PointAtDistanceAlongLine is used; outside it, PointAtDistanceAlongInfiniteLine
            // extends the end segments. Example: (0,0),(10,0),(10,10) shifted by 5 gives (5,0),
            // (10,5) and (10,15). A one-point polyline yields that point unchanged.
            if (polyline is null || !polyline.CountIsGreaterOrEqualTo(2))
            {
                yield return polyline.Single();
                yield break;
            }

            var polyline2d = polyline.To2dPoints().ToList();
            var lineLength2d = Length(polyline2d);

            var distanceAlongLine = 0.0;
            // To tell us what the last point was so we can see the distance between them
            var previousPoint = polyline2d.First();

            for (var i = 0; i < polyline2d.Count; i++)
            {
                var currentPoint = polyline2d[i];

                distanceAlongLine += (previousPoint - currentPoint).Length;
                var newDistance = distanceAlongLine + inlineShift;
                Point shiftedPoint;
                if (newDistance >= 0 && lineLength2d >= newDistance)
                    shiftedPoint = PointAtDistanceAlongLine(polyline2d, newDistance);
                else
                    shiftedPoint = PointAtDistanceAlongInfiniteLine(polyline2d, newDistance);

                yield return new XYZPoint(shiftedPoint.X, shiftedPoint.Y, polyline[i].Z);

                previousPoint = currentPoint;
            }
        }
        /// <summary>
        /// Lazily splits the points into consecutive runs, starting a new run whenever the plan gap
        /// to the previous point exceeds breakDistance. Example: X = 0, 1, 5, 6 with breakDistance
        /// 2 gives [0,1] and [5,6]. Fewer than two points yield one list, which is empty for empty
        /// input. The argument checks run only when enumeration starts.
        /// </summary>
        public static IEnumerable<List<XYZPoint>> GroupByDistance(
            this IEnumerable<XYZPoint> points,
            double breakDistance)
        {
            if (points is null)
                throw new ArgumentNullException(nameof(points));
            if (breakDistance < 0)
                throw new ArgumentException("Distance must be positive.", "maxPointDistance");

            if (!points.CountIsGreaterOrEqualTo(2))
                yield return points.ToList();
            else
            {
                var currentSection = new List<XYZPoint>();
                var breakDistanceSquared = breakDistance * breakDistance;

                currentSection.Add(points.First());

                var previousPoint = points.First();
                foreach (var point in points.Skip(1))
                {
                    if (previousPoint.DistanceBetweenSquared_2DOnly(point) > breakDistanceSquared)
                    {
                        yield return currentSection;
                        currentSection = new List<XYZPoint>();
                    }

                    currentSection.Add(point);

                    previousPoint = point;
                }

                // currentSection holds at least the last point here, so the final run is yielded.
                if (currentSection.Any())
                    yield return currentSection;
            }
        }

        /// <summary>
        /// Returns the boundbox for a line.
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static Rect BoundingBox(this IEnumerable<Point> line)
        {
            // Null or empty input returns default(Rect), a zero-size rect at the origin, not
            // Rect.Empty.
            Rect boundbox = default;
            if (line != null && line.Any())
            {

                var minX = double.MaxValue;
                var maxX = double.MinValue;

                var minY = double.MaxValue;
                var maxY = double.MinValue;

                foreach (var point in line)
                {
                    minX = point.X < minX ? point.X : minX;
                    maxX = point.X > maxX ? point.X : maxX;
                    minY = point.Y < minY ? point.Y : minY;
                    maxY = point.Y > maxY ? point.Y : maxY;
                }

                boundbox = new Rect(minX, minY, maxX - minX, maxY - minY);
            }
            return boundbox;
        }

        /// <summary>
        /// Buffers the polyline by distance using ClipperOffset with round joins and returns the
        /// first output polygon as Points. Coordinates are scaled by 10,000 and back; the
        /// constructor sets a miter limit of 2 and an arc tolerance of 0.25 scaled units, which is
        /// 0.000025 real units. Any further polygons from Execute are dropped, and an empty result
        /// throws when [0] is read. Cancellation is checked only before and after Execute.
        /// </summary>
        public static List<Point> GetBoundingPolygon(this IEnumerable<Point> line, int distance, EndType endType = EndType.etOpenRound, System.Threading.CancellationToken cancellationToken = default)
        {
            // Clipper works on int64 number types and doubles. Because the numbers that we are dealing with
            // have so much precision, we have to scale up the values. By setting it to 10^4, we'll have
            // four digits of precision to the right of our decimal place.
            double doubleMultiplier = 10000;

            var intPoints = line.Select(p => new IntPoint(p.X * doubleMultiplier, p.Y * doubleMultiplier)).ToList();

            ClipperOffset co = new(2, 0.25);
            co.AddPath(intPoints, JoinType.jtRound, endType);

            cancellationToken.ThrowIfCancellationRequested();

            List<List<IntPoint>> boundingPolygon = new();
            co.Execute(ref boundingPolygon, distance * doubleMultiplier);

            cancellationToken.ThrowIfCancellationRequested();

            var temp = boundingPolygon[0].Select(p => new Point(p.X / doubleMultiplier, p.Y / doubleMultiplier)).ToList();

            return temp;
        }

        /// <summary>
        /// Create markers along the <paramref name="trackLine"/> that get trigger elevation calls every
        /// <paramref name="verticalStep"/> until the <paramref name="getElevation"/> function runs out of information.
        /// </summary>
        /// <param name="trackLine"></param>
        /// <param name="verticalStep"></param>
        /// <param name="getElevation"></param>
        /// <returns></returns>
        public static List<XYZPoint> PolylineToMarkersVertical(List<Point> trackLine, double verticalStep, Func<Point, double?> getElevation)
        {
            // Walks the track in 2-unit steps, sampling elevation, and records a marker whenever
            // the elevation has moved at least verticalStep from the last marker. Null inputs
            // return null, verticalStep is raised to at least 0.005, and samples without an
            // elevation are skipped. At most one marker is added per step.
            if (trackLine is null || getElevation is null)
                return null;

            verticalStep = Math.Max(verticalStep, 5 / 1000d);

            var horizontalStep = 2d;

            var trackLength = LengthOfPolyline(trackLine);

            var distanceAlongLine = 0d;

            var first = true;

            List<XYZPoint> surveyLine = new();

            while (distanceAlongLine <= trackLength)
            {
                var current = PointAtDistanceAlongLine(trackLine, distanceAlongLine);
                if (getElevation(current) is double elevation)
                {
                    if (first)
                    {
                        surveyLine.Add(new(current.X, current.Y, elevation));
                        first = false;
                    }
                    else
                    {
                        var deltaElevation = Math.Abs(elevation - surveyLine[surveyLine.Count - 1].Z);
                        if (deltaElevation >= verticalStep)
                        {
                            // Places the marker exactly verticalStep from the last marker's Z,
                            // part way back through the latest 2-unit step. Example: with last
                            // marker Z 10, step 0.5 and new elevation 11, the proportion is 0.5,
                            // so the marker gets Z 10.5 at distanceAlongLine − 1.
                            var proportion = verticalStep / deltaElevation;
                            var previous = PointAtDistanceAlongLine(trackLine, distanceAlongLine - horizontalStep + proportion * horizontalStep);
                            double prevElevation = surveyLine[surveyLine.Count - 1].Z + proportion * (elevation - surveyLine[surveyLine.Count - 1].Z);
                            XYZPoint shiftedElevation = new(previous.X, previous.Y, prevElevation);
                            surveyLine.Add(shiftedElevation);
                        }
                    }
                }

                distanceAlongLine += horizontalStep;
            }

            return surveyLine;
        }

        /// <summary>
        /// Returns a point along the line that has the target elevation and the segment
        /// of the line that it is along.
        /// </summary>
        /// <param name="line">Line Points</param>
        /// <param name="targetElevation">Desired elevation</param>
        /// <param name="getElevation">Method to get elevation at a point</param>
        /// <param name="startLineSegmentIndex">Line Segment index / starting point</param>
        /// <param name="sampleDistance">Max distance between sampling</param>
        /// <returns></returns>
        public static Point? PolylineToPointFromElevation(
            IList<Point> line,
            double targetElevation,
            Func<Point, double?> getElevation,
            out int? startLineSegmentIndex,
            double sampleDistance = 20)
        {
            // Finds the first place along the line where the target elevation is met. Segments
            // longer than sampleDistance are split into equal sub-steps. Each consecutive pair of
            // sampled elevations is checked first for an exact hit and then for a crossing, which
            // is linearly interpolated. Null elevations skip the check. Returns null, with a null
            // index, when nothing is found; a one-point line matches only an exact elevation.
            startLineSegmentIndex = null;
            Point? result = null;

            if (line is not null)
            {
                if (line.Count >= 2)
                {
                    var previousElevation = getElevation(line[0]);
                    Point previousPoint = line[0];
                    for (var i = 0; i < line.Count - 1; i++)
                    {
                        var vectorStep = line[i] - line[i + 1];
                        var stepDistance = vectorStep.Length;
                        if (stepDistance > sampleDistance)
                        {
                            var sameDirVector = line[i + 1] - line[i];
                            // Example: a 50-unit segment with sampleDistance 20 gets ceil(2.5) = 3
                            // steps, so it is sampled at 1/3 and 2/3 of the way before the end
                            // point is checked.
                            var intermediatessCount = Math.Ceiling(stepDistance / sampleDistance);
                            for (var j = 1; j < intermediatessCount; j++)
                            {
                                var extraPoint = line[i] + j / intermediatessCount * sameDirVector;
                                var pastElevation = previousElevation;
                                previousElevation = getElevation(extraPoint);
                                if (pastElevation is not null)
                                {
                                    if (pastElevation == targetElevation)
                                    {
                                        startLineSegmentIndex = i;
                                        result = previousPoint;
                                        return result;
                                    }
                                    else if (previousElevation is not null && (pastElevation < targetElevation) ^ !(targetElevation <= previousElevation))
                                    {
                                        startLineSegmentIndex = i;
                                        // The XOR test above is true exactly when the target lies
                                        // between the two elevations, whether they rise or fall.
                                        // Example: pastElevation 10, previousElevation 12 and
                                        // target 11 give lineProportion 0.5.
                                        var lineProportion = (targetElevation - pastElevation.Value) / (previousElevation.Value - pastElevation.Value);
                                        result = previousPoint + lineProportion * (extraPoint - previousPoint);
                                        return result;
                                    }
                                }
                                previousPoint = extraPoint;
                            }
                        }

                        // we've sampled the breadth of a vector... so just check the destination since
                        // we rejected sampling internally
                        var nextPoint = line[i + 1];
                        // After any sub-samples, previousPoint is the last of them, so this check
                        // covers the piece from it to the segment's end.
                        var nextElevation = getElevation(nextPoint);
                        if (previousElevation is not null)
                        {
                            if (previousElevation == targetElevation)
                            {
                                startLineSegmentIndex = i;
                                result = previousPoint;
                                break;
                            }
                            else if (nextElevation == targetElevation)
                            {
                                startLineSegmentIndex = i;
                                result = nextPoint;
                                break;
                            }
                            else if (nextElevation is not null && (previousElevation < targetElevation) ^ !(targetElevation < nextElevation))
                            {
                                startLineSegmentIndex = i;
                                var lineProportion = (targetElevation - previousElevation.Value) / (nextElevation.Value - previousElevation.Value);
                                result = previousPoint + lineProportion * (nextPoint - previousPoint);
                                break;
                            }
                        }

                        previousPoint = nextPoint;
                        previousElevation = nextElevation;
                    }
                }
                else if (line.Count == 1)
                {
                    var elevation = getElevation(line[0]);
                    if (elevation == targetElevation)
                    {
                        startLineSegmentIndex = 0;
                        result = line[0];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Unit vector from from towards to; a zero step stays (0,0) instead of being divided by
        /// its zero length.
        /// </summary>
        public static Vector GetUnitStep(Point from, Point to)
        {
            var stepVector = to - from;

            // check for the zero vector as special case
            if (stepVector.X != 0 || stepVector.Y != 0)
                stepVector.Normalize();

            return stepVector;
        }

        /// <summary>
        /// Turns the unit step a quarter turn from (x, y) to (y, −x): (1,0) becomes (0,−1) and
        /// (0,1) becomes (1,0), which is clockwise when Y points up.
        /// </summary>
        public static Vector GetUnitSideStep(Point from, Point to)
        {
            var step = GetUnitStep(from, to);
            return new Vector(step.Y, -step.X);
        }

        /// <remarks>
        /// Bresenham
        /// </remarks>
        /// <see cref="https://rosettacode.org/wiki/Bitmap/Bresenham%27s_line_algorithm#C.23"/>
        public static IEnumerable<Point<int>> GetPointsOnLine(int x0, int y0, int x1, int y1)
        {
            // Swapping X and Y for steep lines makes X the major axis. One point is then produced
            // per major-axis unit, max(|dx|, |dy|) + 1 in total. Example: (0,0) to (4,2) yields
            // (0,0),(1,0),(2,1),(3,1),(4,2).
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                int t;
                t = x0;
                x0 = y0;
                y0 = t;
                t = x1;
                x1 = y1;
                y1 = t;
            }
            // Reorders the ends so X increases; when x0 > x1 the points come out from the given
            // end back to the start.
            if (x0 > x1)
            {
                int t;
                t = x0;
                x0 = x1;
                x1 = t;
                t = y0;
                y0 = y1;
                y1 = t;
            }
            int dx = x1 - x0;
            int dy = Math.Abs(y1 - y0);
            // error starts at half of dx, and Y steps whenever the accumulated minor-axis change
            // drives it below zero.
            int error = dx / 2;
            int ystep = (y0 < y1) ? 1 : -1;
            int y = y0;
            for (int x = x0; x <= x1; x++)
            {
                yield return new Point<int>((steep ? y : x), (steep ? x : y));
                error = error - dy;
                if (error < 0)
                {
                    y += ystep;
                    error = error + dx;
                }
            }
        }

        /// <summary>
        /// Modified from https://rosettacode.org/wiki/Bitmap/Bresenham%27s_line_algorithm#C.23
        /// </summary>
        public static List<Point<int>> GetPointsOnLineSolidOrdered(int x0, int y0, int x1, int y1)
        {
            // Each Y step adds a second point at the new Y, so consecutive points share an edge
            // rather than only a corner. The list is reversed back when the ends were swapped, so
            // it runs from (x0, y0) to (x1, y1). Example: (0,0) to (2,1) gives
            // (0,0),(1,0),(1,1),(2,1).
            var points = new List<Point<int>>();
            //Bresenham's line algorithm
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                int t;
                t = x0;
                x0 = y0;
                y0 = t;
                t = x1;
                x1 = y1;
                y1 = t;
            }
            bool reversed = x0 > x1;
            if (reversed)
            {
                int t;
                t = x0;
                x0 = x1;
                x1 = t;
                t = y0;
                y0 = y1;
                y1 = t;
            }
            int dx = x1 - x0;
            int dy = Math.Abs(y1 - y0);
            int error = dx / 2;
            int ystep = (y0 < y1) ? 1 : -1;
            int y = y0;
            for (int x = x0; x <= x1; x++)
            {
                points.Add(new Point<int>((steep ? y : x), (steep ? x : y)));

                error -= dy;
                if (error < 0)
                {
                    y += ystep;
                    error += dx;
                    points.Add(new Point<int>((steep ? y : x), (steep ? x : y)));
                }
            }
            if (reversed)
                points.Reverse();
            return points;
        }

        #region Blade Position
        /// <summary>
        /// Returns the blade height and the cross slope percentage for a design section. The
        /// default percentage is limited to ±1000 and NaN becomes 0. Internally slope = percent /
        /// −100, so 2% is −0.02, and the returned value converts back with −100. LeastSquares,
        /// Average and Classic are computed directly; other methods either force the default slope
        /// on a resampled design or iterate towards a consistent slope. A null or empty design
        /// throws.
        /// </summary>
        public static (double position, double slopePercent) GetBladePosition(
            this IList<Point> design,
            BladePositionAlgorithm crossSlopeMethod,
            double defaultCrossSlopePercentage = 0,
            bool forceSlope = false,
            double dControl = 0)
        {
            if (design is null)
                throw new ArgumentNullException(nameof(design));

            if (!design.Any())
                throw new ArgumentOutOfRangeException(nameof(design));

            if (defaultCrossSlopePercentage > 1000)
                defaultCrossSlopePercentage = 1000;
            if (defaultCrossSlopePercentage < -1000)
                defaultCrossSlopePercentage = -1000;
            if (double.IsNaN(defaultCrossSlopePercentage))
                defaultCrossSlopePercentage = 0;

            var slope = defaultCrossSlopePercentage / -100.0;
            var slopeTemp = slope;
            double position;
            double unitMultiplier = 1;

            if (crossSlopeMethod == BladePositionAlgorithm.LeastSquares || crossSlopeMethod == BladePositionAlgorithm.Average || crossSlopeMethod == BladePositionAlgorithm.Classic)
                calculateBladePosition(design, crossSlopeMethod, forceSlope, dControl, out position, ref slopeTemp);
            else if (forceSlope)
            {
                // If we are requesting regrade to force a particular slope, then we should not use the
                // passed on default cross slope as a parameter to the modeler. The 'xSlope' display in
                // the terminal will insist on updating to this parameter even if no slope was passed
                unitMultiplier = 1 / Math.Sqrt(1 + slopeTemp * slopeTemp);
                // unitMultiplier = 1/√(1 + s²) is the horizontal share of a unit length along
                // slope s, so s = 0.75 gives 0.8. The design is resampled between the scaled first
                // and last X before fitting.
                calculateBladePosition(
                    SamplePointsBetweenXs(
                        design,
                        unitMultiplier * design.First().X,
                        unitMultiplier * design.Last().X),
                    crossSlopeMethod,
                    forceSlope,
                    dControl,
                    out position,
                    ref slopeTemp);
            }
            else
            {
                // This algorithm attempts to guess at the existing design at its current station, then search
                // for a blade angle. In order to try to mimic what's actually at its current position for most
                // blade angles, because of the busy way compute templates get built chainages, we're just trying
                // to simulate what's at the nearest 10th of a foot
                var matchOtherBladeTemp = design;

                // Each pass solves for a slope, compares it with the slope used for resampling,
                // blends, and resamples. Passes stop once the two agree within 0.0005 or after 30
                // further passes, so the body runs at most 31 times.
                var maxIterations = 30;
                var proportionOfAdjustmentToMake = 1.0;

                var iterationCount = 0;
                var previousError = 0.0;

                double difference;
                bool hasMoreIterations;
                do
                {
                    // Each pass restarts from the default slope and lets calculateBladePosition
                    // replace it, because forceSlope is false here.
                    slopeTemp = defaultCrossSlopePercentage / -100;
                    calculateBladePosition(matchOtherBladeTemp, crossSlopeMethod, false, unitMultiplier * dControl, out position, ref slopeTemp);

                    difference = slopeTemp - slope;

                    hasMoreIterations = iterationCount < maxIterations && Math.Abs(difference) > 0.0005;

                    // Moves towards the new slope by proportionOfAdjustmentToMake; with the
                    // initial value of 1 it simply takes the new slope.
                    slopeTemp = (1 - proportionOfAdjustmentToMake) * slope + proportionOfAdjustmentToMake * slopeTemp;

                    // When the difference changes sign from the previous pass, the step size
                    // halves, which damps oscillation between two slopes.
                    if (previousError != 0 && (difference > 0) ^ (previousError > 0))
                        proportionOfAdjustmentToMake *= 0.5;

                    previousError = difference;

                    // want to sample, but only the X values are affected by the conversion to meters from Station and the Z is left alone
                    unitMultiplier = 1 / Math.Sqrt(1 + slopeTemp * slopeTemp);

                    matchOtherBladeTemp = SamplePointsBetweenXs(
                        design,
                        x1: unitMultiplier * design.First().X,
                        x2: unitMultiplier * design.Last().X);

                    slope = slopeTemp;

                    iterationCount += 1;
                } while (hasMoreIterations);

                // For SinglePoint, the height is recomputed at the control offset scaled by the
                // final unitMultiplier, using the final slope.
                if (crossSlopeMethod == BladePositionAlgorithm.SinglePoint)
                {
                    var xInStation = unitMultiplier * dControl;
                    var interpolatedY = InterpolateForY(design, xInStation, out var startLocationOfCutForCalculation);
                    var predictedBladePosition = interpolatedY - (xInStation * slopeTemp);

                    position = predictedBladePosition;
                }
            }
            return (position, -100 * slopeTemp);
        }

        /// <summary>
        /// Build a <see cref="IList{Point}"/> with a particular set of points from <paramref name="design"/> sampled along the
        /// X axis between two extremes.
        /// </summary>
        /// <param name="design"></param>
        /// <param name="x1"></param>
        /// <param name="x2"></param>
        /// <returns></returns>
        public static IList<Point> SamplePointsBetweenXs(IList<Point> design, double x1, double x2)
        {
            // need to spin through the design section and find where the 'x' input values are contained

            // this will be the output
            List<Point> result = new();

            // Samples a design ordered by rising X between x1 and x2: a point interpolated at x1,
            // then every design point up to x2, then a point interpolated at x2 where the design
            // first passes it. Example: design (0,0),(5,5),(10,0) with x1 = 2 and x2 = 8 gives
            // (2,2),(5,5),(8,2). If no design point passes x2, the last point before it ends the
            // list.
            var sampleLocation1 = design.FirstOrDefault();
            var foundFirstSeedPoint = true;

            foreach (var sampleLocation2 in design)
            {
                if (foundFirstSeedPoint)
                {
                    if (sampleLocation2.X > x1)
                    {
                        // extrapolate outside of the first location using the in between slope
                        var proportion = (x1 - sampleLocation1.X) / (sampleLocation2.X - sampleLocation1.X);

                        var newY = sampleLocation1.Y + proportion * (sampleLocation2.Y - sampleLocation1.Y);
                        result.Add(new Point(x1, newY));

                        foundFirstSeedPoint = false;
                    }
                    else if (sampleLocation2.X == x1)
                    {
                        result.Add(sampleLocation2);
                        foundFirstSeedPoint = false;
                    }
                }

                if (!foundFirstSeedPoint)
                {
                    // sample all throughout
                    if (sampleLocation2.X <= x2)
                    {
                        result.Add(sampleLocation2);

                        if (sampleLocation2.X == x2)
                            break;
                    }
                    else // trailing seed found
                    {
                        // extrapolate outside of the trailing location using the in between slope
                        var proportion = (x2 - sampleLocation1.X) / (sampleLocation2.X - sampleLocation1.X);

                        var newY = sampleLocation1.Y + proportion * (sampleLocation2.Y - sampleLocation1.Y);
                        result.Add(new Point(x2, newY));
                        break;
                    }
                }
                sampleLocation1 = sampleLocation2;
            }

            return result;
        }

        /// <summary>
        /// Dispatches on the algorithm. Classic takes the design height at X = 0 and, unless
        /// forced, the chord slope from first to last point; a vertical chord leaves the slope
        /// alone. LeastSquares uses LinearBestFitParams when there are two or more points. Average
        /// fits a slope, compresses the design by 1/√(1 + slope²) and takes the highest intercept.
        /// The remaining methods defer to the Pick* helpers, or with a forced slope take the
        /// intercept through the relevant point.
        /// </summary>
        internal static void calculateBladePosition(IList<Point> design, BladePositionAlgorithm crossSlopeMethod, bool forceSlope, double dControl, out double hBlade, ref double slope)
        {
            switch (crossSlopeMethod)
            {
                case BladePositionAlgorithm.Classic:
                    hBlade = InterpolateForY(design, 0, out _);

                    if (!forceSlope)
                    {
                        var startPoint = design.First();
                        var endPoint = design.Last();
                        if (startPoint.X != endPoint.X)
                        {
                            var dirSlope = (endPoint.Y - startPoint.Y) / (endPoint.X - startPoint.X);
                            slope = dirSlope;
                        }
                    }
                    break;

                case BladePositionAlgorithm.LeastSquares:
                    if (design.CountIsGreaterOrEqualTo(2))
                    {
                        var fit = new LinearBestFitParams(design, slope);

                        if (!forceSlope)
                            slope = fit.Slope;
                        hBlade = fit.Intercept;
                    }
                    else
                        hBlade = pickBladeHeight(design, slope);
                    break;

                case BladePositionAlgorithm.Average:
                    if (!forceSlope)
                        slope = LineOfBestFit.GetBestFitSlope(design);

                    var scale = 1 / Math.Sqrt(1 + slope * slope);
                    design = SamplePointsBetweenXs(design, scale * design.First().X, scale * design.Last().X);
                    hBlade = pickBladeHeight(design, slope);
                    break;

                case BladePositionAlgorithm.TrackLeft:
                    if (!forceSlope)
                        (hBlade, slope) = PickBladeCornerPosition(design, true);
                    else
                        hBlade = pickBladeHeight(design.First(), slope);
                    break;

                case BladePositionAlgorithm.TrackRight:
                    if (!forceSlope)
                        (hBlade, slope) = PickBladeCornerPosition(design, false);
                    else
                        hBlade = pickBladeHeight(design.Last(), slope);
                    break;

                case BladePositionAlgorithm.SinglePoint:
                    if (!forceSlope)
                        (hBlade, slope) = PickSinglePointPosition(design, dControl);
                    else
                    {
                        var interpolatedY = InterpolateForY(design, dControl, out var segment);

                        var predictedBladePosition = interpolatedY - (slope * dControl);

                        hBlade = predictedBladePosition;
                    }
                    break;

                default:
                    if (!forceSlope)
                        (hBlade, slope) = PickGloveBladePosition(design);
                    else
                        hBlade = pickBladeHeight(design, slope);
                    break;
            }
        }

        /// <summary>
        /// Linear interpolates along the given line the <paramref name="X"/> location on the line by using the
        /// nearest X coordinates on <paramref name="design"/>
        /// </summary>
        /// <param name="design"></param>
        /// <param name="X"></param>
        /// <param name="segment">Outputs the line segment index</param>
        /// <returns></returns>
        public static double InterpolateForY(IEnumerable<Point> design, double X, out int segment)
        {
            // Linear lookup of Y at X along a design ordered by rising X. X at or before the first
            // point returns its Y with segment 0, and X past the last point returns the last Y
            // with segment Count − 1. A vertical step (equal X) returns the earlier Y. Example:
            // for (0,0),(10,5),(20,5), X = 4 gives 2 in segment 0 and X = 15 gives 5 in segment 1.
            // A single point returns its Y.
            segment = 0;

            if (design is null || !design.CountIsGreaterOrEqualTo(2))
                return design.FirstOrDefault().Y;

            var x0 = design.FirstOrDefault().X;
            var y0 = design.FirstOrDefault().Y;

            if (X <= x0)
                return y0;

            foreach (var point1 in design.Skip(1))
            {
                if (x0 <= X && X <= point1.X)
                    if (x0 == point1.X)
                        return y0;
                    else
                        return y0 + ((X - x0) / (point1.X - x0) * (point1.Y - y0));

                segment += 1;
                x0 = point1.X;
                y0 = point1.Y;
            }

            return design.Last().Y;
        }

        /// <summary>
        /// Computes a windowed moving average on only the Y values of a 2d point-set.
        /// </summary>
        /// <param name="plotData"></param>
        /// <param name="windowSize">Window Radius.</param>
        /// <param name="effect">How much of each point should be an average, 0 = no averaging, 1 = thoroughly averaged</param>
        /// <returns></returns>
        public static IEnumerable<Point> MovingAverageY(IEnumerable<Point> plotData, int windowSize, double effect = 1)
        {
            // Centred moving average of Y, blended with the original by effect, which is clamped
            // into [0,1] after a small tolerance. An even windowSize is raised to the next odd
            // size. Output starts once half the window plus one values have arrived, and the edges
            // use partial windows. Example: windowSize 3 and Y = 1,2,3,4 give 1.5, 2, 3, 3.5. As
            // an iterator, its argument checks run only when enumeration starts.
            ExceptionHelper.ThrowIfArgNull(plotData, nameof(plotData));

            if (windowSize < 1)
                throw new ArgumentOutOfRangeException("The moving window size must be positive.");

            if (effect < -0.0001 || effect > 1.0001)
                throw new ArgumentOutOfRangeException("The weighting of the moving average must be between 0 and 1.");

            if (windowSize % 2 == 0)
                windowSize++;

            var minSize = windowSize / 2 + 1;

            if (effect < 0) effect = 0;
            if (effect > 1) effect = 1;
            double originalFactor = 1 - effect;

            Queue<double> window = new();
            Queue<double> xValues = new();
            Queue<double> yValues = new();
            double sum = 0;
            double count = 0;
            var i = 0;
            foreach (var item in plotData)
            {
                var y = item.Y;
                xValues.Enqueue(item.X);
                yValues.Enqueue(y);
                window.Enqueue(y);
                sum += y;
                // Once the window is full, the oldest value leaves, so sum and count describe at
                // most windowSize values around the point being output.
                if (++count > windowSize)
                {
                    sum -= window.Dequeue();
                    count--;
                }
                if (count >= minSize)
                    yield return new(xValues.Dequeue(), effect * sum / count + originalFactor * yValues.Dequeue());
                i += 1;
            }

            // Flushes the last half-window of pending points. Before each output, once enough
            // values lie behind it, the oldest window value is dropped, so the window shrinks
            // toward the end.
            while (xValues.Count > 0)
            {
                if (window.Count - xValues.Count >= minSize)
                {
                    sum -= window.Dequeue();
                    count--;
                }
                yield return new(xValues.Dequeue(), effect * sum / count + originalFactor * yValues.Dequeue());
            }
        }

        /// <summary>
        /// Highest intercept y − slope·x over the points, which defines the lowest line of that
        /// slope lying on or above every point. Example: slope 0.1 with (0,1),(10,3) gives max(1,
        /// 2) = 2. An empty design gives negative infinity.
        /// </summary>
        private static double pickBladeHeight(IEnumerable<Point> design, double slope)
        {
            var height = double.NegativeInfinity;

            foreach (var point in design)
            {
                var currentHeight = point.Y - slope * point.X;
                height = Math.Max(height, currentHeight);
            }

            return height;
        }

        /// <summary>
        /// Intercept of the line with this slope through a single point.
        /// </summary>
        private static double pickBladeHeight(Point design, double slope) => design.Y - slope * design.X;

        /// <summary>
        /// Takes the slope of the design segment containing dControl and returns the intercept of
        /// the line with that slope through the design point at dControl. When dControl sits
        /// exactly on a vertex, the segment before or after it is used. The slope stays 0 when no
        /// segment applies. Example: (0,0),(10,5) with dControl 4 gives y 2, slope 0.5 and
        /// intercept 0.
        /// </summary>
        public static (double pickedPosition, double slope) PickSinglePointPosition(IList<Point> design, double dControl)
        {
            double slope = 0;

            var interpolatedY = InterpolateForY(design, dControl, out var segmentIndex);

            if (design.Count >= 2 && segmentIndex < (design.Count - 1))
            {
                var cutArea1Segment1 = design[segmentIndex];
                var cutArea1Segment2 = design[segmentIndex + 1];

                var controlPointOnFirstPoint = segmentIndex == 0 && dControl == cutArea1Segment1.X;
                var controlPointOnEndPoint = segmentIndex == design.Count - 2;

                if ((cutArea1Segment1.X < dControl || controlPointOnFirstPoint) && (dControl < cutArea1Segment2.X || controlPointOnEndPoint))
                    slope = (cutArea1Segment2.Y - cutArea1Segment1.Y) / (cutArea1Segment2.X - cutArea1Segment1.X);
                else if (cutArea1Segment1.X == dControl && segmentIndex > 0)
                {
                    var segmentBeforeControlPoint = design[segmentIndex - 1];
                    if (segmentBeforeControlPoint.X != cutArea1Segment1.X)
                        slope = (cutArea1Segment1.Y - segmentBeforeControlPoint.Y) / (cutArea1Segment1.X - segmentBeforeControlPoint.X);
                }
                else if (cutArea1Segment2.X == dControl && segmentIndex < design.Count - 2)
                {
                    var segmentAfterControlPoint = design[segmentIndex + 2];
                    if (segmentAfterControlPoint.X != cutArea1Segment2.X)
                        slope = (segmentAfterControlPoint.Y - cutArea1Segment2.Y) / (segmentAfterControlPoint.X - cutArea1Segment2.X);
                }
            }
            else if (design.Count >= 2)
            {
                var cutArea1Segment1 = design[design.Count - 2];
                var cutArea1Segment2 = design[design.Count - 1];

                if (cutArea1Segment1.X != cutArea1Segment2.X && dControl <= cutArea1Segment2.X)
                    slope = (cutArea1Segment2.Y - cutArea1Segment1.Y) / (cutArea1Segment2.X - cutArea1Segment1.X);
            }
            return (interpolatedY - (slope * dControl), slope);
        }

        /// <summary>
        /// Walks the upper side of the section. From each start vertex it finds the steepest slope
        /// to any later vertex, with ties going to the farthest, and jumps to that vertex. It
        /// scores a blade of that slope resting on top of the section. The lowest score wins, and
        /// on a near tie (within 1e-14) the flatter slope wins. One point or none gives its Y, or
        /// 0, with slope 0.
        /// </summary>
        public static (double pickedPosition, double slope) PickGloveBladePosition(IList<Point> designSection)
        {
            // do algorithim comparison...
            double optimalSlope = 0;

            var optimalValue = designSection.FirstOrDefault().Y;
            var optimalError = System.Double.PositiveInfinity;
            var i = 0;
            while (i < designSection.Count - 1)
            {
                var firstLocation = designSection[i];

                var maxSlope = System.Double.NegativeInfinity;
                i++;
                for (var j = i; j < designSection.Count; j++)
                {
                    var secondLocation = designSection[j];
                    if (secondLocation.X != firstLocation.X)
                    {
                        var denominator = secondLocation.X - firstLocation.X;
                        var numerator = (secondLocation.Y - firstLocation.Y);
                        var currentSlope = numerator / denominator;

                        if (currentSlope >= maxSlope)
                        {
                            maxSlope = currentSlope;
                            i = j;
                        }
                    }
                }

                // must have found a proper control value
                if (!System.Double.IsNegativeInfinity(maxSlope))
                {
                    var currentError = getSquaredMeanRootBladeErrorAndHeight(designSection, maxSlope, out var currentValue);

                    // don't want to replace the angle if its just a slightly smaller horizontal angle but equivalent error
                    if (currentError < optimalError ||
                        (Math.Abs(currentError - optimalError) < 1E-14 &&
                        Math.Abs(maxSlope) < Math.Abs(optimalSlope)))
                    {
                        optimalSlope = maxSlope;

                        optimalValue = currentValue;

                        optimalError = currentError;
                    }
                }
            }
            return (optimalValue, optimalSlope);
        }

        /// <summary>
        /// Anchors the blade at the first point when trackLeft is set and at the last point
        /// otherwise. The XOR picks the largest slope to any other point for trackLeft and the
        /// smallest for the right. Either way, the line through the anchor stays on or above every
        /// point with a different X. If no other point has a different X, the result is the highest
        /// Y with an infinite slope.
        /// </summary>
        public static (double blade, double control) PickBladeCornerPosition(
            IList<Point> designSection,
            bool trackLeft)
        {
            var startSegment1 = trackLeft ? designSection.FirstOrDefault() : designSection.LastOrDefault();

            var bestValue = startSegment1.Y;

            var from = (trackLeft ? 1 : 0);

            var to = designSection.Count + (trackLeft ? 0 : -1);

            var optimalSlope = trackLeft ? System.Double.NegativeInfinity : System.Double.PositiveInfinity;

            for (var j = from; j < to; j++)
            {
                var cornerLine = designSection[j];
                if (cornerLine.X != startSegment1.X)
                {
                    var slope = (cornerLine.Y - startSegment1.Y) / (cornerLine.X - startSegment1.X);

                    if (trackLeft ^ (slope <= optimalSlope))
                        optimalSlope = slope;
                }
            }

            if (!System.Double.IsInfinity(optimalSlope))
                bestValue = startSegment1.Y - optimalSlope * startSegment1.X;
            else if (designSection.CountIsGreaterOrEqualTo(1))
                bestValue = designSection.Max(pt => pt.Y);
            return (bestValue, optimalSlope);
        }

        /// <summary>
        /// The blade height is the highest intercept. The error is the square of the mean of √gap,
        /// where gap is the non-negative distance the blade sits above each point. Example: gaps 0
        /// and 4 give (0 + 2)/2 = 1, which squares to 1.
        /// </summary>
        private static double getSquaredMeanRootBladeErrorAndHeight(IList<Point> design, double slope, out double height)
        {
            height = double.NegativeInfinity;

            foreach (var point in design)
            {
                var currentHeight = point.Y - slope * point.X;
                height = Math.Max(height, currentHeight);
            }

            var error = 0.0;
            foreach (var point in design)
            {
                var currentHeight = point.Y - slope * point.X;
                height = Math.Max(height, currentHeight);

                var currentError = slope * point.X + height - point.Y;

                error += Math.Sqrt(Math.Abs(currentError));
            }

            error /= design.Count;

            error *= error;

            return error;
        }

        /// <summary>
        /// Returns the mean of slope·x − y plus the final height, which equals the average vertical
        /// gap between the resting blade and the points; the height is also passed out.
        /// </summary>
        internal static double getMeanBladeErrorAndHeight(IList<Point> design, double slope, out double height)
        {
            var error = 0.0;

            height = double.NegativeInfinity;

            foreach (var point in design)
            {
                var currentHeight = point.Y - slope * point.X;
                height = Math.Max(height, currentHeight);

                var currentError = slope * point.X - point.Y;

                error += currentError;
            }

            error /= design.Count;

            error += height;

            return error;
        }

        /// <summary>
        /// Scores a blade of the given percentage slope resting on top of the section. Metric 1 is
        /// the largest gap, 2 the RMS gap, 3 the mean gap, and 4 the squared mean of √gap; any
        /// other metric returns 0. An empty section leaves the blade corner at 0.
        /// </summary>
        public static double BladeError(IEnumerable<Point> designSection, double slopePerCent, int errorMetric)
        {
            var slope = slopePerCent / -100;
            var bladeCorner = 0.0;

            var height = double.NegativeInfinity;
            foreach (var point in designSection)
            {
                var currentHeight = point.Y - slope * point.X;
                height = Math.Max(height, currentHeight);
            }

            if (!double.IsNegativeInfinity(height))
                bladeCorner = height;

            double error = 0;
            foreach (var point in designSection)
            {
                var currentError = bladeCorner + slope * point.X - point.Y;

                if (errorMetric == 1)
                    error = Math.Max(error, Math.Abs(currentError));
                else if (errorMetric == 2)
                    error += currentError * currentError;
                else if (errorMetric == 3)
                    error += Math.Abs(currentError);
                else if (errorMetric == 4)
                    error += Math.Sqrt(Math.Abs(currentError));
            }

            if (errorMetric == 2)
                error = Math.Sqrt(error / designSection.Count());
            else if (errorMetric == 3)
                error /= designSection.Count();
            else if (errorMetric == 4)
            {
                error /= designSection.Count();
                error *= error;
            }

            return error;
        }
        #endregion
        #region Moved methods from GeoCalcs

        #region Height/Slope Calculations

        /// <summary>
        /// Finds the perpendicular distance from the line to the point.
        /// </summary>
        /// <param name="linePoint1"></param>
        /// <param name="linePoint2"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static double PerpendicularDistance(Point linePoint1, Point linePoint2, Point point)
        {
            // Degenerate case, the distance is just the line between our point and the line point
            if (linePoint1.X == linePoint2.X && linePoint1.Y == linePoint2.Y)
                return (point - linePoint1).Length;

            // |v × (p1 − p)| / |v| is the parallelogram's area divided by its base. Example: for
            // line (0,0)–(10,0) and point (3,4), the cross product is −40 and the length 10,
            // giving distance 4.
            Vector v = linePoint2 - linePoint1;
            return Math.Abs(Vector.CrossProduct(v, linePoint1 - point)) / v.Length;
        }

        /// <summary>
        /// F is the absolute cross product of (P1 − P) and (P2 − P), twice the triangle's area, so
        /// F² / |P1P2|² is the squared plan distance from P to the line. Example: P1 (0,0), P2
        /// (10,0), P (3,4) gives F = 40 and a result of 1600/100 = 16. Returns 0 when P equals
        /// either end point.
        /// </summary>
        public static double PerpendicularDistance2DSquared(XYZPoint Point1, XYZPoint Point2, XYZPoint Point)
        {
            if (Point1 == Point || Point2 == Point)
                return 0;

            double CalcAdef = Point1.X - Point.X;
            double CalcBdef = Point1.Y - Point.Y;
            double CalcCdef = Point2.X - Point.X;
            double CalcDdef = Point2.Y - Point.Y;

            double F = Math.Abs((CalcAdef * CalcDdef) - (CalcCdef * CalcBdef));
            double Q = Point2.X - Point1.X;
            double R = Point2.Y - Point1.Y;
            double E = (Q * Q) + (R * R);

            return (F * F) / E;
        }

        /// <summary>
        /// 3D form |(P1 − P) × (P2 − P)|² / |P1 − P2|², the squared distance from P to the infinite
        /// line through P1 and P2.
        /// </summary>
        public static double PerpendicularDistance3DSquared(Point3D Point1, Point3D Point2, Point3D Point)
        {
            if (Point1 == Point || Point2 == Point)
                return 0;

            Vector3D v = (Point1 - Point);
            Vector3D n = (Point2 - Point);

            double x = (v.Y * n.Z) - (v.Z * n.Y);
            double y = (v.Z * n.X) - (v.X * n.Z);
            double z = (v.X * n.Y) - (v.Y * n.X);

            double ff = Math.Sqrt((x * x) + (y * y) + (z * z));
            double e = (Point1 - Point2).LengthSquared;

            return (ff * ff) / e;
        }

        /// <summary>
        /// XYZPoint twin of the 3D form, computed from explicit components.
        /// </summary>
        public static double PerpendicularDistance3DSquared(XYZPoint Point1, XYZPoint Point2, XYZPoint Point)
        {
            if (Point1 == Point || Point2 == Point)
                return 0;

            double v1 = Point1.X - Point.X;
            double v2 = Point1.Y - Point.Y;
            double v3 = Point1.Z - Point.Z;

            double n1 = Point2.X - Point.X;
            double n2 = Point2.Y - Point.Y;
            double n3 = Point2.Z - Point.Z;

            double x = (v2 * n3) - (v3 * n2);
            double y = (v3 * n1) - (v1 * n3);
            double z = (v1 * n2) - (v2 * n1);

            double ff = Math.Sqrt((x * x) + (y * y) + (z * z));
            double e = Point1.DistanceBetweenSquared(Point2);

            return (ff * ff) / e;
        }

        #endregion

        #region Compute Slopes

        /// <summary>
        /// True when point lies within threshold of the infinite line through prevPoint and
        /// nextPoint; if those two coincide, the distance to prevPoint is used instead.
        /// </summary>
        public static bool IsColinear(Point point, Point prevPoint, Point nextPoint, double threshold)
            => PerpendicularDistance(prevPoint, nextPoint, point) <= threshold;

        #endregion

        #endregion Moved methods from GeoCalcs
    }
}
