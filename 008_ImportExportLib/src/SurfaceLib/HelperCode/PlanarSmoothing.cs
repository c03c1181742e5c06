using CommonLib.HelperCode;
using NGettext.Wpf;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SurfaceLib.HelperCode
{
    public enum BlendResult
    {
        AreaWasFullyFlat = 0,
        ReachedAtOrBelowMaximumSlope = 1,
        AreaCouldNotMinimizeSlope = 2,
        ReachedMaximumIterations = 3
    }

    /// <summary>
    /// Smoothing that leaves planes as they are: each cell takes the value at its centre of a line fitted, by
    /// weighted least squares, to the cells along the primary direction, and then of one fitted along the cross
    /// direction. Bumps and hollows are smoothed away, while a planar design keeps its slopes.
    /// Grids are double[column,row] with row 0 to the north; cells equal to nullValue hold no data and stay so.
    /// </summary>
    public static class PlanarSmoothing
    {
        /// <summary>
        /// An oriented smoothing window: primarySmoothingDistance metres long along the primary direction
        /// (degrees clockwise from north), crossSmoothingDistance metres across it.
        /// </summary>
        public class SmoothingKernel
        {
            private readonly double _cellSize;
            private readonly double _primaryColumnStep;
            private readonly double _primaryRowStep;
            private readonly int _primaryHalfLength;
            private readonly int _crossHalfLength;

            public SmoothingKernel(double cellSize, double primaryDegreesRotatedFromNorth, double primarySmoothingDistance, double crossSmoothingDistance)
            {
                _cellSize = cellSize;
                var radians = primaryDegreesRotatedFromNorth * Math.PI / 180;
                // Columns run east, rows run south.
                _primaryColumnStep = Math.Sin(radians);
                _primaryRowStep = -Math.Cos(radians);
                _primaryHalfLength = (int)Math.Floor(primarySmoothingDistance / 2 / cellSize);
                _crossHalfLength = (int)Math.Floor(crossSmoothingDistance / 2 / cellSize);
            }

            internal double[,] Smooth(double[,] grid, double nullValue, bool[,] only, CancellationToken token)
            {
                var alongPrimary = smoothAlong(grid, nullValue, only, _primaryColumnStep, _primaryRowStep, _primaryHalfLength, token);
                return smoothAlong(alongPrimary, nullValue, only, -_primaryRowStep, _primaryColumnStep, _crossHalfLength, token);
            }

            private static double[,] smoothAlong(double[,] grid, double nullValue, bool[,] only, double columnStep, double rowStep, int halfLength, CancellationToken token)
            {
                var columns = grid.GetLength(0);
                var rows = grid.GetLength(1);
                var result = (double[,])grid.Clone();
                if (halfLength < 1)
                {
                    return result;
                }

                Parallel.For(0, rows, new ParallelOptions { CancellationToken = token }, row =>
                {
                    for (var column = 0; column < columns; column++)
                    {
                        if (grid[column, row] == nullValue || (only != null && !only[column, row]))
                        {
                            continue;
                        }

                        double s = 0, st = 0, stt = 0, sz = 0, stz = 0;
                        for (var k = -halfLength; k <= halfLength; k++)
                        {
                            if (!sample(grid, nullValue, column + k * columnStep, row + k * rowStep, out var z))
                            {
                                continue;
                            }

                            var f = (double)k / (halfLength + 1);
                            var w = 1 - f * f;
                            s += w;
                            st += w * k;
                            stt += w * k * k;
                            sz += w * z;
                            stz += w * k * z;
                        }

                        var mt = st / s;
                        var mz = sz / s;
                        var variance = stt / s - mt * mt;
                        result[column, row] = variance > 1e-9 ? mz - (stz / s - mt * mz) / variance * mt : mz;
                    }
                });

                return result;
            }

            /// <summary>Bilinear value at a fractional cell position, when all the cells it needs hold data.</summary>
            private static bool sample(double[,] grid, double nullValue, double column, double row, out double value)
            {
                value = 0;
                // Positions within rounding error of a cell are taken as that cell.
                var c0 = (int)Math.Floor(column + 1e-9);
                var r0 = (int)Math.Floor(row + 1e-9);
                var fc = column - c0;
                var fr = row - r0;
                if (fc < 1e-9)
                {
                    fc = 0;
                }

                if (fr < 1e-9)
                {
                    fr = 0;
                }

                var c1 = fc == 0 ? c0 : c0 + 1;
                var r1 = fr == 0 ? r0 : r0 + 1;
                if (c0 < 0 || r0 < 0 || c1 >= grid.GetLength(0) || r1 >= grid.GetLength(1))
                {
                    return false;
                }

                var z00 = grid[c0, r0];
                var z10 = grid[c1, r0];
                var z01 = grid[c0, r1];
                var z11 = grid[c1, r1];
                if (z00 == nullValue || z10 == nullValue || z01 == nullValue || z11 == nullValue)
                {
                    return false;
                }

                value = (z00 * (1 - fc) + z10 * fc) * (1 - fr) + (z01 * (1 - fc) + z11 * fc) * fr;
                return true;
            }

            /// <summary>The steepest slope (percent) of any cell in the area, from its neighbours' differences.</summary>
            internal double MaximumSlope(double[,] grid, double nullValue, bool[,] area)
            {
                var columns = grid.GetLength(0);
                var rows = grid.GetLength(1);
                double slopeAt(int c, int r, int dc, int dr)
                {
                    var before = c - dc >= 0 && r - dr >= 0 && grid[c - dc, r - dr] != nullValue;
                    var after = c + dc < columns && r + dr < rows && grid[c + dc, r + dr] != nullValue;
                    if (before && after)
                    {
                        return (grid[c + dc, r + dr] - grid[c - dc, r - dr]) / (2 * _cellSize);
                    }

                    if (after)
                    {
                        return (grid[c + dc, r + dr] - grid[c, r]) / _cellSize;
                    }

                    return before ? (grid[c, r] - grid[c - dc, r - dr]) / _cellSize : 0;
                }

                var maximum = 0.0;
                for (var c = 0; c < columns; c++)
                {
                    for (var r = 0; r < rows; r++)
                    {
                        if (!area[c, r] || grid[c, r] == nullValue)
                        {
                            continue;
                        }

                        var east = slopeAt(c, r, 1, 0);
                        var south = slopeAt(c, r, 0, 1);
                        maximum = Math.Max(maximum, 100 * Math.Sqrt(east * east + south * south));
                    }
                }

                return maximum;
            }
        }

        public static double[,] SmoothField(double[,] grid, double nullValue, double cellSize, double primaryDegreesRotatedFromNorth,
                                            double primarySmoothingDistance, double crossSmoothingDistance, CancellationToken cancellationToken = default)
        {
            return new SmoothingKernel(cellSize, primaryDegreesRotatedFromNorth, primarySmoothingDistance, crossSmoothingDistance)
                .Smooth(grid, nullValue, null, cancellationToken);
        }

        /// <summary>
        /// Smooths the area marked in trackingGrid (cells holding a finite distance of zero or more) again and
        /// again until no slope in it is steeper than maximumPercentSlope, smoothing stops bringing the slope
        /// down, or maximumIterations is reached. Returns how it ended, the steepest slope left, and the grid.
        /// </summary>
        public static (BlendResult blendResult, double resultSlope, double[,] grid) KillSlopes(double[,] grid, double nullValue, double cellSize,
                                            SmoothingKernel kernel, double maximumPercentSlope, int maximumIterations, float[,] trackingGrid,
                                            ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var area = new bool[columns, rows];
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    var distance = trackingGrid[c, r];
                    area[c, r] = distance >= 0 && float.IsFinite(distance) && distance != float.MaxValue;
                }
            }

            var slope = kernel.MaximumSlope(grid, nullValue, area);
            if (slope <= maximumPercentSlope)
            {
                return (BlendResult.AreaWasFullyFlat, slope, grid);
            }

            var current = grid;
            for (var iteration = 1; iteration <= maximumIterations; iteration++)
            {
                token.ThrowIfCancellationRequested();
                progressChanged.Report(100 * iteration / maximumIterations, Translation._("Blending"));

                var smoothed = kernel.Smooth(current, nullValue, area, token);
                var smoothedSlope = kernel.MaximumSlope(smoothed, nullValue, area);
                if (smoothedSlope <= maximumPercentSlope)
                {
                    return (BlendResult.ReachedAtOrBelowMaximumSlope, smoothedSlope, smoothed);
                }

                if (smoothedSlope >= slope * 0.999)
                {
                    return smoothedSlope < slope
                        ? (BlendResult.AreaCouldNotMinimizeSlope, smoothedSlope, smoothed)
                        : (BlendResult.AreaCouldNotMinimizeSlope, slope, current);
                }

                current = smoothed;
                slope = smoothedSlope;
            }

            return (BlendResult.ReachedMaximumIterations, slope, current);
        }
    }
}
