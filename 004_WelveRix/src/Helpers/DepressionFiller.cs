using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using MapLib;

namespace WelveRix.Helpers
{
    /// <summary>
    /// Raises every pit of a surface to the level where its water would spill out (priority flood): water leaves the
    /// field across its edge and into cells without data.
    /// </summary>
    public static class DepressionFiller
    {
        /// <returns>A copy of <paramref name="raster"/> with its depressions filled.</returns>
        public static RasterStoreFast FillDepressions(RasterStoreFast raster, ProgressChangedEventHandler progress, CancellationToken cancellationToken = default)
        {
            return raster.Clone(FillDepressions(raster.Grid, raster.NullValue, progress, cancellationToken));
        }

        public static double[,] FillDepressions(double[,] grid, double nullValue, ProgressChangedEventHandler progress = null, CancellationToken cancellationToken = default)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var filled = (double[,])grid.Clone();
            var done = new bool[columns, rows];
            var queue = new PriorityQueue<(int column, int row), double>();
            bool valid(int c, int r) => c >= 0 && r >= 0 && c < columns && r < rows && grid[c, r] != nullValue && !double.IsNaN(grid[c, r]);

            var total = 0;
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (!valid(c, r))
                    {
                        continue;
                    }

                    total++;
                    var onEdge = false;
                    for (var dc = -1; dc <= 1 && !onEdge; dc++)
                    {
                        for (var dr = -1; dr <= 1 && !onEdge; dr++)
                        {
                            onEdge = (dc != 0 || dr != 0) && !valid(c + dc, r + dr);
                        }
                    }

                    if (onEdge)
                    {
                        done[c, r] = true;
                        queue.Enqueue((c, r), grid[c, r]);
                    }
                }
            }

            var processed = 0;
            while (queue.TryDequeue(out var cell, out var level))
            {
                if (++processed % 10000 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Invoke(null, new ProgressChangedEventArgs(100 * processed / Math.Max(1, total), null));
                }

                for (var dc = -1; dc <= 1; dc++)
                {
                    for (var dr = -1; dr <= 1; dr++)
                    {
                        var c = cell.column + dc;
                        var r = cell.row + dr;
                        if (!valid(c, r) || done[c, r])
                        {
                            continue;
                        }

                        done[c, r] = true;
                        filled[c, r] = Math.Max(grid[c, r], level);
                        queue.Enqueue((c, r), filled[c, r]);
                    }
                }
            }

            progress?.Invoke(null, new ProgressChangedEventArgs(100, null));
            return filled;
        }
    }
}
