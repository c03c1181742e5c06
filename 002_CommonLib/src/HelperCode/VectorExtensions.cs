/*
 * Rotates and converts WPF vectors in the compass convention, where angles run clockwise from +Y.
 * The Vector3D overloads work on X and Y and either keep Z or drop it.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
    public static class VectorExtensions
    {
        private const double DEGTORAD = 0.01745329251994329576923690768489;
        public static Vector Rotate(this Vector vector, double degrees)
        {
            return RotateRadians(vector, degrees * DEGTORAD);
        }
        public static Vector RotateRadians(this Vector vector, double radians)
        {
            // Negating the angle makes positive values turn clockwise. Rotating (0,1) by 90
            // degrees gives cs 0 and sn -1, so the result is (1,0).
            var cs = Math.Cos(-radians);
            var sn = Math.Sin(-radians);

            return new Vector(cs * vector.X - sn * vector.Y, sn * vector.X + cs * vector.Y);
        }
        public static double ToDegrees(this Vector vector)
        {
            // X goes first into Atan2, so (1,0) gives 90 and (0,-1) gives 180. Results run from
            // -180 to 180 and are not normalized to 0–360.
            return Math.Atan2(vector.X, vector.Y) / DEGTORAD;
        }
        public static double ToRadians(this Vector vector)
        {
            return Math.Atan2(vector.X, vector.Y);
        }
        public static double ToRadians(this Vector3D vector)
        {
            // Z is ignored, and only the direction in the X-Y plane is measured.
            return Math.Atan2(vector.X, vector.Y);
        }
        /// <summary> The percent grade of a profile vector (X across, Y up) in the direction it points: rising is positive either way. </summary>
        public static double VectorToGrade(this Vector vector) => 100 * vector.Y / Math.Abs(vector.X);
        public static Point ToPoint(this Vector vector)
        {
            return new Point(vector.X,vector.Y);
        }
        
        public static Vector3D RotateIn2d(this Vector3D vector, double degrees)
        {
            return RotateIn2dRadians(vector, degrees * DEGTORAD);
        }
        public static Vector3D RotateIn2dRadians(this Vector3D vector, double radians)
        {
            // Only X and Y rotate, and Z is copied unchanged, like a turn about the Z axis.
            var twodVector = new Vector(vector.X, vector.Y).RotateRadians(radians);
            return new Vector3D(twodVector.X, twodVector.Y, vector.Z);
        }
        public static Point3D ToPoint(this Vector3D vector)
        {
            return new Point3D(vector.X, vector.Y, vector.Z);
        }
        public static Point ToPoint2D(this Vector3D vector)
        {
            return new Point(vector.X, vector.Y);
        }
        public static Vector To2D(this Vector3D vector)
        {
            return new Vector(vector.X, vector.Y);
        }
    }
}
