/*
 * Static 2D geometry helpers that treat a bearing as degrees clockwise from the +Y axis, so 0
 * points up and 90 points along +X. Distances come from WPF Point and Vector arithmetic, and the
 * XYZPoint overloads read only X and Y. OffsetToBearing turns offsets and point pairs into
 * bearings, normalized with AngleCalcs.NormalizeAngle0To360, and HeadingVector goes the other way.
 * MovePoint and RotatePointAroundPoint hand off to Point extension methods, while
 * RotatePointsAroundPoint does its own rotation.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode
{
    public static class GeoCalcs
    {
        /// <summary>
        /// Calculates the distance between two Points using their 2D coordinates
        /// </summary>
        public static double Distance(System.Windows.Point point1, System.Windows.Point point2)
        {
            // Point minus Point gives a Vector, whose Length is the straight-line distance.
            return (point2 - point1).Length;
        }
        public static double Distance(XYZPoint point1, System.Windows.Point point2)
        {
            return Math.Sqrt(DistanceSquared(point1, point2));
        }
        public static double DistanceSquared(System.Windows.Point point1, System.Windows.Point point2)
        {
            return (point2 - point1).LengthSquared;
        }
        public static double DistanceSquared(XYZPoint point1, Point point2)
        {
            // Only X and Y of the XYZPoint are used, so any height it carries doesn't change the
            // result.
            double resultX = (point2.X - point1.X);
            double resultY = (point2.Y - point1.Y);
            return ((resultX * resultX) + (resultY * resultY));
        }

        public static double OffsetToBearing(double x, double y)
        {
            // A zero offset has no direction, so 0 is returned instead of whatever Atan2 would
            // give.
            if (x == 0 && y == 0)
            { return 0; }
            else
            {
                // Atan2 gets x first, so the angle is measured from +Y toward +X: (1,0) gives 90,
                // (0,-1) gives 180, and (-1,0) gives -90, which normalizing turns into 270.
                double bearing = AngleCalcs.NormalizeAngle0To360(Rad2Deg(Math.Atan2(x, y)));
                return bearing;
            }
        }
        public static double OffsetToBearing(Vector offset)
        {
            return OffsetToBearing(offset.X, offset.Y);
        }
        public static double Points2Bearing(Point start, Point end)
        {
            return OffsetToBearing(end - start);
        }

        public static double BearingShift(double bearingNew, double bearingOld)
        {
            // Gives the signed turn from bearingOld to bearingNew, wrapped into (-180, 180]. For
            // example, new 10 and old 350 give -340, which is below -180, so the result becomes 10
            // + 360 - 350 = 20. An exact -180 is reported as +180.
            var result = Math.Round(bearingNew - bearingOld, 5);

            if (result < -180)
            { result = bearingNew + 360 - bearingOld; }
            else if (result > 180)
            { result = bearingNew - 360 - bearingOld; }
            else if (result == -180)
            { result = 180; }

            return result;
        }

        /// <summary>
        /// Converts a compass bearing into dy/dx of that direction on an X-right, Y-up plane, which
        /// is the cotangent of the bearing: 45 gives 1 and 135 gives -1. Due north (0 or 360) and
        /// due south (180) are vertical and get positive and negative infinity. 90 and 270 give a
        /// slope near 0. Bearings outside 0 to 360 match no branch and return 0.
        /// </summary>
        public static double BearingToCartesianSlope(double bearing)
        {
            double slopeResult = 0.0d;

            if (bearing > 0 && bearing <= 90)
            { slopeResult = Math.Tan(Deg2Rad(90 - bearing)); }
            else if (bearing > 90 && bearing < 180)
            { slopeResult = -1 * Math.Tan(Deg2Rad(bearing - 90)); }
            else if (bearing > 180 && bearing <= 270)
            { slopeResult = Math.Tan(Deg2Rad(270 - bearing)); }
            else if (bearing > 270 && bearing < 360)
            { slopeResult = -1 * Math.Tan(Deg2Rad(bearing - 270)); }
            else if (bearing == 0 || bearing == 360)
            { slopeResult = double.PositiveInfinity; }
            else if (bearing == 180)
            { slopeResult = double.NegativeInfinity; }

            return slopeResult;
        }

        public static List<Point> RotatePointsAroundPoint(IEnumerable<Point> listOfPoints, Point rotationPoint, double rotationAngle)
        {
            var rotatedPoints = new List<Point>();
            // Positive angles turn counterclockwise with Y up, so rotating (1,0) by 90 about the
            // origin gives about (0,1). Each point is shifted so the pivot is the origin, rotated,
            // and shifted back. The input is read once and a new list is returned, which is empty
            // for empty input.
            var rotationAngleRad = Deg2Rad(rotationAngle);

            foreach (var orgPoint in listOfPoints)
            {
                var translatedX = orgPoint.X - rotationPoint.X;
                var translatedY = orgPoint.Y - rotationPoint.Y;

                var rotatedVect = new Vector((translatedX * (Math.Cos(rotationAngleRad)) - translatedY * (Math.Sin(rotationAngleRad))),
                                                (translatedX * (Math.Sin(rotationAngleRad)) + translatedY * (Math.Cos(rotationAngleRad))));
                rotatedPoints.Add(new Point(rotationPoint.X + rotatedVect.X, rotationPoint.Y + rotatedVect.Y));
            }
            return rotatedPoints;
        }

        public static Point RotatePointAroundPoint(Point point, Point rotationPoint, double rotationAngleDegrees)
        {
            return point.RotateAroundPoint(rotationPoint, rotationAngleDegrees);
        }

        /// <summary>
        /// Only forwards to MovePoint, and the compiler warns wherever it is still called.
        /// </summary>
        [Obsolete("Renamed to MovePoint")]
        public static Point GetEndPoint(Point startPoint, double angle, double distance)
        {
            return MovePoint(startPoint, angle, distance);
        }
        public static Point MovePoint(Point startPoint, double headingDegrees, double distance)
        {
            return startPoint.MovePoint(headingDegrees, distance);
        }
        public static Vector HeadingVector(double degrees, double length = 1)
        {
            // X uses sine and Y uses cosine, so 0 degrees points along +Y and 90 along +X.
            // HeadingVector(90, 2) is about (2, 0).
            return new Vector { X = length * Math.Sin((degrees) * 0.017453292519943295), Y = length * Math.Cos((degrees) * 0.017453292519943295) };
        }

        /// <summary>
        /// Multiplies by 180/π; Deg2Rad below multiplies by π/180.
        /// </summary>
        public static double Rad2Deg(double radians)
        { return ((radians) * 57.29577951308232); }

        public static double Deg2Rad(double degrees)
        { return ((degrees) * 0.017453292519943295); }

        /// <summary>
        /// Returns the projection parameter of point onto the line through the segment, AP·AB
        /// divided by |AB|². 0 puts the foot of the perpendicular at the start and 1 at the end,
        /// and values between lie on the segment. For example, start (0,0), end (10,0) and point
        /// (5,3) give 50 / 100 = 0.5. A zero-length segment divides by zero.
        /// </summary>
        public static double DotProduct(Point lineSegmentStart, Point lineSegmentEnd, Point point)
        {
            return (((point.X - lineSegmentStart.X) * (lineSegmentEnd.X - lineSegmentStart.X))
                    + ((point.Y - lineSegmentStart.Y) * (lineSegmentEnd.Y - lineSegmentStart.Y))) / GeoCalcs.DistanceSquared(lineSegmentStart, lineSegmentEnd);
        }

        /// <summary>
        /// Same projection, but the denominator comes from the XYZPoint's own squared-distance
        /// method.
        /// </summary>
        public static double DotProduct(XYZPoint lineSegmentStart, XYZPoint lineSegmentEnd, Point point)
        {
            return (((point.X - lineSegmentStart.X) * (lineSegmentEnd.X - lineSegmentStart.X))
                    + ((point.Y - lineSegmentStart.Y) * (lineSegmentEnd.Y - lineSegmentStart.Y))) / lineSegmentStart.DistanceBetweenSquared_2DOnly(lineSegmentEnd);
        }
    }
}
