using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace TopoLib
{
    public static class PlaneCalcs
    {
        /// <summary>
        /// Calculate directional slope using regression coefficients.
        /// Result is in same units as X and Y. If defined in lat long, then this is degrees, so need to transform to meters.
        /// </summary>
        /// <param name="coefficients">
        /// Coefficients defining the plane. Can be calculated from regression or from three fixed points.
        /// </param>
        /// <param name="bearing"></param>
        /// <returns></returns>
        public static double CalculatePercentSlopeAlongBearing(double[] coefficients, double bearing)
        {
            double rise = 100;

            // Calculate two points spaced along the bearing, move in positive direction
            Point startPoint = new Point(0, 0);
            Point endPoint = startPoint.MovePoint(bearing, rise);

            // Calculate Z value based on X and Y values.
            double startElevation = coefficients[0] * startPoint.Y + coefficients[1] * startPoint.X + coefficients[2];
            double endElevation = coefficients[0] * endPoint.Y + coefficients[1] * endPoint.X + coefficients[2];

            double run = endElevation - startElevation;

            return 100 * run / rise;
        }

        /// <summary>
        /// Result is in same units as X and Y. If defined in lat long, then this is degrees, so need to transform to meters.
        /// </summary>
        /// <param name="planeParameters">
        /// Parameters defining the plane. Can be calculated from regression or from three fixed points.
        /// </param>
        /// <param name="bearing"></param>
        /// <returns></returns>
        public static double CalculatePercentSlopeAlongBearing(PlaneParameters planeParameters, double bearing)
        {
            double rise = 100;

            // Calculate two points spaced along the bearing, move in positive direction
            Point startPoint = new Point(0, 0);
            Point endPoint = startPoint.MovePoint(bearing, rise);

            // Calculate Z value based on X and Y values.
            double startElevation = (planeParameters.D - planeParameters.A * startPoint.X - planeParameters.B * startPoint.Y) / planeParameters.C;
            double endElevation = (planeParameters.D - planeParameters.A * endPoint.X - planeParameters.B * endPoint.Y) / planeParameters.C;

            double run = endElevation - startElevation;

            return 100 * run / rise;
        }

        /// <summary>
        /// Calculate the max elevation slope (not the direction). This is defined by 1/m, where m is
        /// slope from a vector perpedicular to the xy plane to the surface of the plane.
        /// This is calculated from ax + by + cz = d, where the normal vector perpendicular to the xy plane is [0,0,1]^T
        /// which leaves m as the magnitude of the vector [a/c, b/c, 1]^T, and 1/m is the max elevation magnitude
        /// </summary>
        /// <param name="planeParameters"></param>
        /// <returns>A percent, not a value on the rage [0,1], so to get value multiply by 0.01</returns>
        public static double CalculateMaximumPositivePercentSlope(PlaneParameters planeParameters)
        {
            return 100 * Math.Sqrt(planeParameters.A / planeParameters.C * (planeParameters.A / planeParameters.C) + planeParameters.B / planeParameters.C * (planeParameters.B / planeParameters.C));
        }

        /// <remarks>
        /// If positive slope needed, just multiply resulting vector by -1
        /// </remarks>
        public static double CalculateDirectionOfMaxSlopeFromPlaneCoefficients(double[] coefficients)
        {
            //https://en.wikipedia.org/wiki/Gradient
            Point origin = new Point(0, 0);
            Point endpoint = new Point(-coefficients[1], -coefficients[0]);
            return GeoCalcs.Points2Bearing(origin, endpoint);
        }

        public static double CalculateDirectionOfMaxPositiveSlope(PlaneParameters planeParameters)
        {
            //https://en.wikipedia.org/wiki/Gradient
            List<double> vectorComponents = new List<double>() { -1 * planeParameters.A / planeParameters.C, -1 * planeParameters.B / planeParameters.C };
            Point origin = new Point(0, 0);
            Point endpoint = new Point(vectorComponents[0], vectorComponents[1]);
            return GeoCalcs.Points2Bearing(origin, endpoint);
        }

        public static double[] CalculatePlaneCoefficientsFromThreePoints(Point p1, Point p2, Point p3, double z1, double z2, double z3)
        {
            if (double.IsNaN(p1.X))
                throw new ArgumentNullException(nameof(p1), "Argument.X is NaN");
            if (double.IsNaN(p1.Y))
                throw new ArgumentNullException(nameof(p1), "Argument.Y is NaN");
            if (double.IsInfinity(p1.X))
                throw new ArgumentNullException(nameof(p1), "Argument.X is IsInfinity");
            if (double.IsInfinity(p1.Y))
                throw new ArgumentNullException(nameof(p1), "Argument.Y is IsInfinity");

            if (double.IsNaN(p2.X))
                throw new ArgumentNullException(nameof(p2), "Argument.X is NaN");
            if (double.IsNaN(p2.Y))
                throw new ArgumentNullException(nameof(p2), "Argument.Y is NaN");
            if (double.IsInfinity(p2.X))
                throw new ArgumentNullException(nameof(p2), "Argument.X is IsInfinity");
            if (double.IsInfinity(p2.Y))
                throw new ArgumentNullException(nameof(p2), "Argument.Y is IsInfinity");

            if (double.IsNaN(p3.X))
                throw new ArgumentNullException(nameof(p3), "Argument.X is NaN");
            if (double.IsNaN(p3.Y))
                throw new ArgumentNullException(nameof(p3), "Argument.Y is NaN");
            if (double.IsInfinity(p3.X))
                throw new ArgumentNullException(nameof(p3), "Argument.X is IsInfinity");
            if (double.IsInfinity(p3.Y))
                throw new ArgumentNullException(nameof(p3), "Argument.Y is IsInfinity");

            if (double.IsNaN(z1))
                throw new ArgumentNullException(nameof(z1), "Argument is NaN");
            if (double.IsNaN(z2))
                throw new ArgumentNullException(nameof(z2), "Argument is NaN");
            if (double.IsNaN(z3))
                throw new ArgumentNullException(nameof(z3), "Argument is NaN");
            if (double.IsInfinity(z1))
                throw new ArgumentNullException(nameof(z1), "Argument is Infinity");
            if (double.IsInfinity(z2))
                throw new ArgumentNullException(nameof(z2), "Argument is Infinity");
            if (double.IsInfinity(z3))
                throw new ArgumentNullException(nameof(z3), "Argument is Infinity");

            var n1 = new Vector3D(p2.X - p1.X, p2.Y - p1.Y, z2 - z1);
            var n2 = new Vector3D(p3.X - p1.X, p3.Y - p1.Y, z3 - z1);
            var n = new Vector3D(n1.Y * n2.Z - n1.Z * n2.Y, -1 * (n1.X * n2.Z - n1.Z * n2.X), n1.X * n2.Y - n1.Y * n2.X);

            double d = (p1.X * n.X + p1.Y * n.Y + z1 * n.Z) / n.Z;

            return new double[] { -1 * n.Y / n.Z, -1 * n.X / n.Z, d };
        }
    }
}
