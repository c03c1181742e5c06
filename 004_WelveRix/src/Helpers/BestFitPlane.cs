using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MapLib;

namespace WelveRix.Helpers
{
    public class BestFitResult
    {
        /// <summary>The fitted surface, double[column,row] like the source grid; cells without a fit hold the null value.</summary>
        public double[,] DirectionalStripsOfBestFitGrid { get; set; }
    }

    /// <summary>
    /// Multi-fit design: the field is cut into strips one cell wide that run in the slope direction. Each strip gets the
    /// profile closest to its heights (least squares) whose slope, in the slope direction, stays between the minimum and
    /// the maximum slope everywhere; the slope may change along the strip.
    /// </summary>
    public static class BestFitPlane
    {
        /// <param name="rasterStoreSource">Gives the cell size.</param>
        /// <param name="grid">The heights to fit, double[column,row] with row 0 to the north.</param>
        /// <param name="slopeDirection">Degrees clockwise from north.</param>
        /// <param name="slopeMinimum">Percent; a fall in the slope direction is negative.</param>
        /// <param name="slopeMaximum">Percent.</param>
        /// <param name="verticalOffset">Added to the fitted heights.</param>
        /// <param name="incomplete">True when some cells could not be fitted.</param>
        /// <param name="fractionComplete">The share of the cells with heights that were fitted.</param>
        public static BestFitResult BestStrips(RasterStoreFast rasterStoreSource, double[,] grid, double nullValue, double slopeDirection, double slopeMinimum, double slopeMaximum,
            double verticalOffset, out bool incomplete, out double fractionComplete)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var cellSize = rasterStoreSource.CellWidth;
            var result = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);

            var radians = slopeDirection * Math.PI / 180;
            var sin = Math.Sin(radians);
            var cos = Math.Cos(radians);
            var strips = new Dictionary<long, List<(double along, int column, int row)>>();
            var cellCount = 0;
            for (var column = 0; column < columns; column++)
            {
                for (var row = 0; row < rows; row++)
                {
                    if (grid[column, row] == nullValue || double.IsNaN(grid[column, row]))
                    {
                        continue;
                    }

                    cellCount++;
                    double x = column, y = -row;
                    var across = (long)Math.Round(x * cos - y * sin);
                    if (!strips.TryGetValue(across, out var strip))
                    {
                        strips[across] = strip = new List<(double, int, int)>();
                    }

                    strip.Add((x * sin + y * cos, column, row));
                }
            }

            var fitted = 0;
            if (slopeMinimum <= slopeMaximum && cellCount > 0)
            {
                var lower = slopeMinimum / 100;
                var upper = slopeMaximum / 100;
                var gate = new object();
                Parallel.ForEach(strips.Values, strip =>
                {
                    strip.Sort((a, b) => a.along.CompareTo(b.along));
                    var start = 0;
                    var done = 0;
                    for (var i = 1; i <= strip.Count; i++)
                    {
                        // Cells more than two cells apart along the strip are fitted as separate runs.
                        if (i < strip.Count && strip[i].along - strip[i - 1].along <= 2)
                        {
                            continue;
                        }

                        var run = strip.GetRange(start, i - start);
                        var distances = run.Select(c => c.along * cellSize).ToArray();
                        var heights = run.Select(c => grid[c.column, c.row]).ToArray();
                        var profile = FitConstrainedProfile(distances, heights, lower, upper);
                        for (var k = 0; k < run.Count; k++)
                        {
                            if (!double.IsNaN(profile[k]) && !double.IsInfinity(profile[k]))
                            {
                                result[run[k].column, run[k].row] = profile[k] + verticalOffset;
                                done++;
                            }
                        }

                        start = i;
                    }

                    lock (gate)
                    {
                        fitted += done;
                    }
                });
            }

            fractionComplete = cellCount == 0 ? 1 : (double)fitted / cellCount;
            incomplete = fitted < cellCount;
            return new BestFitResult { DirectionalStripsOfBestFitGrid = result };
        }

        /// <summary>
        /// The heights z closest to <paramref name="heights"/> (least squares) with
        /// lower·d ≤ z[k] − z[k−1] ≤ upper·d for each step d between <paramref name="distances"/> (ascending).
        /// Solved exactly by dynamic programming on the derivative of the cost, which stays piecewise linear.
        /// </summary>
        public static double[] FitConstrainedProfile(IReadOnlyList<double> distances, IReadOnlyList<double> heights, double lower, double upper)
        {
            var n = heights.Count;
            var z = new double[n];
            if (n == 0)
            {
                return z;
            }

            // The derivative of the cost of the first k heights as a function of z[k-1]: pieces (a·z + c) between breakpoints.
            var breaks = new List<double>();
            var pieces = new List<(double a, double c)> { (2, -2 * heights[0]) };
            var minima = new double[n];
            for (var k = 1; k < n; k++)
            {
                var m = root(breaks, pieces);
                minima[k - 1] = m;
                var step = distances[k] - distances[k - 1];
                var lo = lower * step;
                var hi = upper * step;

                var newBreaks = new List<double>(breaks.Count + 2);
                var newPieces = new List<(double a, double c)>(pieces.Count + 2);
                var j = 0;
                while (j < breaks.Count && breaks[j] < m)
                {
                    newPieces.Add((pieces[j].a, pieces[j].c - pieces[j].a * lo));
                    newBreaks.Add(breaks[j] + lo);
                    j++;
                }

                newPieces.Add((pieces[j].a, pieces[j].c - pieces[j].a * lo));
                newBreaks.Add(m + lo);
                newPieces.Add((0, 0));
                newBreaks.Add(m + hi);
                newPieces.Add((pieces[j].a, pieces[j].c - pieces[j].a * hi));
                for (; j < breaks.Count; j++)
                {
                    newBreaks.Add(breaks[j] + hi);
                    newPieces.Add((pieces[j + 1].a, pieces[j + 1].c - pieces[j + 1].a * hi));
                }

                for (var p = 0; p < newPieces.Count; p++)
                {
                    newPieces[p] = (newPieces[p].a + 2, newPieces[p].c - 2 * heights[k]);
                }

                breaks = newBreaks;
                pieces = newPieces;
            }

            z[n - 1] = root(breaks, pieces);
            for (var k = n - 1; k > 0; k--)
            {
                var step = distances[k] - distances[k - 1];
                z[k - 1] = Math.Min(Math.Max(minima[k - 1], z[k] - upper * step), z[k] - lower * step);
            }

            return z;
        }

        /// <summary>Where the increasing piecewise linear function is zero.</summary>
        private static double root(List<double> breaks, List<(double a, double c)> pieces)
        {
            var j = 0;
            while (j < breaks.Count && pieces[j].a * breaks[j] + pieces[j].c < 0)
            {
                j++;
            }

            var (a, c) = pieces[j];
            if (a == 0)
            {
                return j < breaks.Count ? breaks[j] : breaks[j - 1];
            }

            return -c / a;
        }
    }
}
