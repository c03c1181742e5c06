using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary> Least-squares straight lines through (X, Y) points. </summary>
    public static class LineOfBestFit
    {
        /// <summary> The least-squares slope; 0 (flat) when there are fewer than two points. </summary>
        public static double GetBestFitSlope(IEnumerable<Point> points)
        {
            return points.CountIsGreaterOrEqualTo(2) ? new LinearBestFitParams(points).Slope : 0;
        }

        /// <summary> The best-fitting line of the given slope (in percent): only the intercept is fitted (the mean of Y - slope * X). </summary>
        public static LinearBestFitParams GetLineOfBestFitWhenSlopeConstant(List<Point> points, double slopePercentage)
        {
            double slope = slopePercentage / 100;
            double intercept = points.Count == 0 ? 0 : points.Average(p => p.Y - slope * p.X);
            double meanX = points.Count == 0 ? double.NaN : points.Average(p => p.X);
            return new LinearBestFitParams(slope, intercept, meanX);
        }
    }
}
