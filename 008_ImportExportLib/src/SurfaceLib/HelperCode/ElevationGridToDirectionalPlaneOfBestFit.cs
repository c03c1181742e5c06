using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Fits a plane to an elevation grid (double[column,row], row 0 to the north) whose slopes are taken along a
    /// chosen primary direction (compass degrees) and the direction 90 degrees clockwise from it. Each slope is
    /// fitted by least squares, or fixed, or kept within limits, as the best fit methods and limits say.
    /// </summary>
    public class ElevationGridToDirectionalPlaneOfBestFit
    {
        private readonly double[,] _grid;
        private readonly Rect _envelope;
        private readonly double _nullValue;
        private readonly double _cellSize;

        public ElevationGridToDirectionalPlaneOfBestFit(double[,] grid, Rect envelope, double nullValue, double cellSize)
        {
            _grid = grid;
            _envelope = envelope;
            _nullValue = nullValue;
            _cellSize = cellSize;
        }

        public event Action<ElevationGridToDirectionalPlaneOfBestFit> ProcessingStartedEvent;

        public event EventHandler<int> ProcessingProgressUpdateEvent;

        public event Action<ElevationGridToDirectionalPlaneOfBestFit> ProcessingCompletededEvent;

        /// <summary>The plane on the cells of the grid that hold data; nullValue elsewhere.</summary>
        public double[,] DirectionalPlaneOfBestFitGrid { get; private set; }

        public double PrimarySlopeDirection { get; private set; }

        /// <summary>Rise (percent) when moving along the primary direction.</summary>
        public double PrimaryPercentSlope { get; private set; }

        /// <summary>Rise (percent) when moving 90 degrees clockwise from the primary direction.</summary>
        public double SecondaryPercentSlope { get; private set; }

        /// <param name="useStrips">Fit each strip of stripWidth metres (strips run along the primary direction) on its own.</param>
        /// <param name="verticalOffset">Added to the fitted plane.</param>
        public void CreateDirectionalPlaneOfBestFitUsingRegression(double primaryDirection,
                                                                  DirectionalBestFitMethods primaryBestFitMethod, DirectionalBestFitMethods secondaryBestFitMethod,
                                                                  double primaryPercentSlope, double secondaryPercentSlope,
                                                                  bool limitPrimarySlope, double primaryPercentSlopeMin, double primaryPercentSlopeMax,
                                                                  bool limitSecondarySlope, double secondaryPercentSlopeMin, double secondaryPercentSlopeMax,
                                                                  bool secondarySlopeCannotExceedPrimarySlope,
                                                                  bool useStrips, double stripWidth, double verticalOffset)
        {
            ProcessingStartedEvent?.Invoke(this);

            var columns = _grid.GetLength(0);
            var rows = _grid.GetLength(1);
            var radians = primaryDirection * Math.PI / 180;
            var centreX = _envelope.Width / 2;
            var centreY = _envelope.Height / 2;

            // Position of each cell with data along (u) and across (v) the primary direction, in metres.
            var cells = new List<(int Column, int Row, double U, double V, double Z)>();
            for (var column = 0; column < columns; column++)
            {
                for (var row = 0; row < rows; row++)
                {
                    var z = _grid[column, row];
                    if (z == _nullValue || double.IsNaN(z))
                    {
                        continue;
                    }

                    var x = (column + 0.5) * _cellSize - centreX;
                    var y = centreY - (row + 0.5) * _cellSize;
                    cells.Add((column, row, x * Math.Sin(radians) + y * Math.Cos(radians), x * Math.Cos(radians) - y * Math.Sin(radians), z));
                }
            }

            var groups = useStrips && stripWidth > 0
                ? cells.GroupBy(c => (long)Math.Floor(c.V / stripWidth)).Select(g => g.ToList()).ToList()
                : new List<List<(int Column, int Row, double U, double V, double Z)>> { cells };

            var result = new double[columns, rows];
            for (var column = 0; column < columns; column++)
            {
                for (var row = 0; row < rows; row++)
                {
                    result[column, row] = _nullValue;
                }
            }

            var done = 0;
            foreach (var group in groups.Where(g => g.Count > 0))
            {
                var (primary, secondary) = fitSlopes(group, primaryBestFitMethod, secondaryBestFitMethod, primaryPercentSlope / 100, secondaryPercentSlope / 100,
                                                     limitPrimarySlope, primaryPercentSlopeMin / 100, primaryPercentSlopeMax / 100,
                                                     limitSecondarySlope, secondaryPercentSlopeMin / 100, secondaryPercentSlopeMax / 100,
                                                     secondarySlopeCannotExceedPrimarySlope);
                var intercept = group.Average(c => c.Z - primary * c.U - secondary * c.V) + verticalOffset;
                foreach (var cell in group)
                {
                    result[cell.Column, cell.Row] = intercept + primary * cell.U + secondary * cell.V;
                }

                done += group.Count;
                ProcessingProgressUpdateEvent?.Invoke(this, 100 * done / cells.Count);

                PrimaryPercentSlope = primary * 100;
                SecondaryPercentSlope = secondary * 100;
            }

            PrimarySlopeDirection = primaryDirection;
            DirectionalPlaneOfBestFitGrid = result;
            ProcessingCompletededEvent?.Invoke(this);
        }

        /// <summary>
        /// The primary slope is fixed (ManualSlope) or fitted together with the secondary one; the secondary slope
        /// is then fixed or fitted given the primary one. Fitted slopes are held within their limits when the
        /// limit is on or the method is ManualSlopeRange.
        /// </summary>
        private static (double Primary, double Secondary) fitSlopes(List<(int Column, int Row, double U, double V, double Z)> cells,
                                                                    DirectionalBestFitMethods primaryMethod, DirectionalBestFitMethods secondaryMethod,
                                                                    double primaryFixed, double secondaryFixed,
                                                                    bool limitPrimary, double primaryMin, double primaryMax,
                                                                    bool limitSecondary, double secondaryMin, double secondaryMax,
                                                                    bool secondaryCannotExceedPrimary)
        {
            var mu = cells.Average(c => c.U);
            var mv = cells.Average(c => c.V);
            var mz = cells.Average(c => c.Z);
            double suu = 0, svv = 0, suv = 0, suz = 0, svz = 0;
            foreach (var c in cells)
            {
                var du = c.U - mu;
                var dv = c.V - mv;
                var dz = c.Z - mz;
                suu += du * du;
                svv += dv * dv;
                suv += du * dv;
                suz += du * dz;
                svz += dv * dz;
            }

            double primary;
            if (primaryMethod == DirectionalBestFitMethods.ManualSlope)
            {
                primary = primaryFixed;
            }
            else
            {
                var determinant = suu * svv - suv * suv;
                primary = determinant > 1e-12 * Math.Max(1, suu * svv) ? (suz * svv - svz * suv) / determinant
                        : suu > 0 ? suz / suu : 0;
                if (limitPrimary || primaryMethod == DirectionalBestFitMethods.ManualSlopeRange)
                {
                    primary = Math.Min(Math.Max(primary, Math.Min(primaryMin, primaryMax)), Math.Max(primaryMin, primaryMax));
                }
            }

            double secondary;
            if (secondaryMethod == DirectionalBestFitMethods.ManualSlope)
            {
                secondary = secondaryFixed;
            }
            else
            {
                secondary = svv > 0 ? (svz - primary * suv) / svv : 0;
                if (limitSecondary || secondaryMethod == DirectionalBestFitMethods.ManualSlopeRange)
                {
                    secondary = Math.Min(Math.Max(secondary, Math.Min(secondaryMin, secondaryMax)), Math.Max(secondaryMin, secondaryMax));
                }
            }

            if (secondaryCannotExceedPrimary && Math.Abs(secondary) > Math.Abs(primary))
            {
                secondary = Math.Sign(secondary) * Math.Abs(primary);
            }

            return (primary, secondary);
        }
    }
}
