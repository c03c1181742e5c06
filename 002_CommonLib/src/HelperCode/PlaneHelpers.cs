using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary> Heights on planes and cells given by the heights of their corners. </summary>
    public static class PlaneHelpers
    {
        /// <summary>
        /// The height at location on the plane through three points (a, b, c with heights za, zb, zc),
        /// found from the plane's normal. Throws when the three points lie on one line.
        /// </summary>
        public static double ValueOn3PointPlaneByNormal(Point location, Point a, Point b, Point c, double za, double zb, double zc)
        {
            // normal = (b - a) x (c - a)
            double abx = b.X - a.X, aby = b.Y - a.Y, abz = zb - za;
            double acx = c.X - a.X, acy = c.Y - a.Y, acz = zc - za;
            double nx = aby * acz - abz * acy;
            double ny = abz * acx - abx * acz;
            double nz = abx * acy - aby * acx;
            if (nz == 0)
                throw new ArgumentException("The three points lie on one line, so they don't define a plane.");
            return za - (nx * (location.X - a.X) + ny * (location.Y - a.Y)) / nz;
        }

        /// <summary>
        /// Bilinear interpolation in a cell: fx and fy (0..1) are the fractions from corner 0 towards corner 1
        /// (along x) and corner 2 (along y); corner 3 is diagonal to corner 0. Missing corners are left out and the
        /// others weighted again; null when no corner with weight has a value.
        /// </summary>
        public static double? ValueOnQuadByBilinearInterpolation(double fx, double fy, double? z0, double? z1, double? z2, double? z3)
        {
            double weightSum = 0, valueSum = 0;
            void add(double weight, double? z)
            {
                if (!z.HasValue || weight <= 0)
                    return;
                weightSum += weight;
                valueSum += weight * z.Value;
            }
            add((1 - fx) * (1 - fy), z0);
            add(fx * (1 - fy), z1);
            add((1 - fx) * fy, z2);
            add(fx * fy, z3);
            return weightSum > 0 ? valueSum / weightSum : null;
        }
    }
}
