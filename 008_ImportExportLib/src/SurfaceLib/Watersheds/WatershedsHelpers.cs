using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CommonLib.HelperCode
{
    public enum SegmentationMethods
    {
        Gaussian = 0,
        Rainfall = 1,
        Pocknee = 2,
        Immersion = 3
    }
}

namespace SurfaceLib.Watersheds
{
    /// <summary>
    /// Splits an elevation grid (double[column,row], nullValue for no data) into watersheds. The result holds the
    /// watershed number (1 to count) of each cell, and nullValue where the source had no data.
    /// </summary>
    public interface IWatershedSegmentation
    {
        /// <param name="minimumDepth">Hollows shallower than this (metres) don't form watersheds of their own.</param>
        (double[,] watersheds, int count) GetWatersheds(double[,] grid, double nullValue, double minimumDepth, CancellationToken token = default);
    }

    public static class WatershedsHelpers
    {
        private static readonly int[] _dc = { -1, 0, 1, -1, 1, -1, 0, 1 };
        private static readonly int[] _dr = { -1, -1, -1, 0, 0, 1, 1, 1 };

        /// <summary>
        /// Renumbers the watersheds in a random (but repeatable) order, so that neighbouring watersheds, which
        /// were numbered one after the other, get colours far apart on a continuous colour table.
        /// </summary>
        public static double[,] ShuffleWatersheds(double[,] watersheds, double nullValue, int count)
        {
            var random = new Random(count);
            var order = Enumerable.Range(1, count).OrderBy(_ => random.Next()).ToArray();
            var columns = watersheds.GetLength(0);
            var rows = watersheds.GetLength(1);
            var result = new double[columns, rows];
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    var label = watersheds[c, r];
                    result[c, r] = label == nullValue || label < 1 || label > count ? label : order[(int)label - 1];
                }
            }

            return result;
        }

        internal static IEnumerable<(int Column, int Row, double Distance)> Neighbours(double[,] grid, double nullValue, int c, int r)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            for (var i = 0; i < 8; i++)
            {
                var nc = c + _dc[i];
                var nr = r + _dr[i];
                if (nc >= 0 && nr >= 0 && nc < columns && nr < rows && grid[nc, nr] != nullValue && !double.IsNaN(grid[nc, nr]))
                {
                    yield return (nc, nr, _dc[i] != 0 && _dr[i] != 0 ? Math.Sqrt(2) : 1);
                }
            }
        }

        internal static bool IsData(double[,] grid, double nullValue, int c, int r) => grid[c, r] != nullValue && !double.IsNaN(grid[c, r]);

        /// <summary>
        /// Where the water of each cell runs: its neighbour down the steepest slope, or (-1, -1) for a cell with
        /// no lower neighbour (or no data).
        /// </summary>
        internal static (int, int)[,] SteepestDescent(double[,] surface, double nullValue)
        {
            var columns = surface.GetLength(0);
            var rows = surface.GetLength(1);
            var downstream = new (int, int)[columns, rows];
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    downstream[c, r] = (-1, -1);
                    if (!IsData(surface, nullValue, c, r))
                    {
                        continue;
                    }

                    var steepest = 0.0;
                    foreach (var (nc, nr, distance) in Neighbours(surface, nullValue, c, r))
                    {
                        var slope = (surface[c, r] - surface[nc, nr]) / distance;
                        if (slope > steepest)
                        {
                            steepest = slope;
                            downstream[c, r] = (nc, nr);
                        }
                    }
                }
            }

            return downstream;
        }

        /// <summary>
        /// The h-minima transform: every hollow shallower than depth is filled to its spill level, deeper ones are
        /// raised by depth, so only hollows at least depth deep remain as minima.
        /// </summary>
        internal static double[,] FillShallowHollows(double[,] grid, double nullValue, double depth, CancellationToken token)
        {
            if (depth <= 0)
            {
                return grid;
            }

            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var result = new double[columns, rows];
            var queue = new PriorityQueue<(int, int), double>();
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    result[c, r] = IsData(grid, nullValue, c, r) ? grid[c, r] + depth : grid[c, r];
                    if (IsData(grid, nullValue, c, r))
                    {
                        queue.Enqueue((c, r), result[c, r]);
                    }
                }
            }

            while (queue.TryDequeue(out var cell, out var level))
            {
                var (c, r) = cell;
                if (level > result[c, r])
                {
                    continue;
                }

                token.ThrowIfCancellationRequested();
                foreach (var (nc, nr, _) in Neighbours(grid, nullValue, c, r))
                {
                    var candidate = Math.Max(grid[nc, nr], level);
                    if (candidate < result[nc, nr])
                    {
                        result[nc, nr] = candidate;
                        queue.Enqueue((nc, nr), candidate);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the flats (cells of one elevation joined together). A flat with no lower neighbour anywhere
        /// is a minimum and gets the next watershed number in labels. In a flat that does have a way down, each
        /// cell without a lower neighbour of its own is pointed (in downstream) at the next cell towards the
        /// nearest way out, so water crosses it.
        /// </summary>
        internal static int LabelMinima(double[,] grid, double nullValue, int[,] labels, (int, int)[,] downstream, CancellationToken token)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var visited = new bool[columns, rows];
            var count = 0;
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (visited[c, r] || !IsData(grid, nullValue, c, r) || downstream[c, r].Item1 >= 0)
                    {
                        continue;
                    }

                    token.ThrowIfCancellationRequested();
                    var level = grid[c, r];
                    var flat = new List<(int, int)> { (c, r) };
                    visited[c, r] = true;
                    for (var i = 0; i < flat.Count; i++)
                    {
                        foreach (var (nc, nr, _) in Neighbours(grid, nullValue, flat[i].Item1, flat[i].Item2))
                        {
                            if (!visited[nc, nr] && grid[nc, nr] == level)
                            {
                                visited[nc, nr] = true;
                                flat.Add((nc, nr));
                            }
                        }
                    }

                    var ways = flat.Where(p => downstream[p.Item1, p.Item2].Item1 >= 0).ToList();
                    if (ways.Count == 0)
                    {
                        count++;
                        foreach (var (fc, fr) in flat)
                        {
                            labels[fc, fr] = count;
                        }

                        continue;
                    }

                    var reached = new HashSet<(int, int)>(ways);
                    for (var i = 0; i < ways.Count; i++)
                    {
                        foreach (var (nc, nr, _) in Neighbours(grid, nullValue, ways[i].Item1, ways[i].Item2))
                        {
                            if (grid[nc, nr] == level && reached.Add((nc, nr)))
                            {
                                downstream[nc, nr] = ways[i];
                                ways.Add((nc, nr));
                            }
                        }
                    }
                }
            }

            return count;
        }

        internal static double[,] ToResult(int[,] labels, double[,] grid, double nullValue)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var result = new double[columns, rows];
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    result[c, r] = IsData(grid, nullValue, c, r) ? labels[c, r] : nullValue;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Rain falling on each cell runs down the steepest slope (of the eight neighbours) until it reaches a
    /// minimum; every cell belongs to the watershed of the minimum its water reaches.
    /// </summary>
    public class WatershedsRainfall : IWatershedSegmentation
    {
        public (double[,] watersheds, int count) GetWatersheds(double[,] grid, double nullValue, double minimumDepth, CancellationToken token = default)
        {
            var surface = WatershedsHelpers.FillShallowHollows(grid, nullValue, minimumDepth, token);
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var downstream = WatershedsHelpers.SteepestDescent(surface, nullValue);
            var labels = new int[columns, rows];
            var count = WatershedsHelpers.LabelMinima(surface, nullValue, labels, downstream, token);

            var path = new List<(int, int)>();
            for (var c = 0; c < columns; c++)
            {
                token.ThrowIfCancellationRequested();
                for (var r = 0; r < rows; r++)
                {
                    if (labels[c, r] != 0 || !WatershedsHelpers.IsData(surface, nullValue, c, r))
                    {
                        continue;
                    }

                    path.Clear();
                    var cell = (c, r);
                    while (labels[cell.Item1, cell.Item2] == 0)
                    {
                        path.Add(cell);
                        cell = downstream[cell.Item1, cell.Item2];
                    }

                    foreach (var (pc, pr) in path)
                    {
                        labels[pc, pr] = labels[cell.Item1, cell.Item2];
                    }
                }
            }

            return (WatershedsHelpers.ToResult(labels, grid, nullValue), count);
        }
    }

    /// <summary>
    /// Flooding from the minima: the water rises evenly over the whole surface, and each cell joins the
    /// watershed whose lake reaches it first.
    /// </summary>
    public class WatershedsImmersion : IWatershedSegmentation
    {
        public (double[,] watersheds, int count) GetWatersheds(double[,] grid, double nullValue, double minimumDepth, CancellationToken token = default)
        {
            var surface = WatershedsHelpers.FillShallowHollows(grid, nullValue, minimumDepth, token);
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var labels = new int[columns, rows];
            var count = WatershedsHelpers.LabelMinima(surface, nullValue, labels, WatershedsHelpers.SteepestDescent(surface, nullValue), token);

            var queue = new PriorityQueue<(int, int), (double, long)>();
            long order = 0;
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (labels[c, r] != 0)
                    {
                        queue.Enqueue((c, r), (surface[c, r], order++));
                    }
                }
            }

            while (queue.TryDequeue(out var cell, out var priority))
            {
                token.ThrowIfCancellationRequested();
                var (c, r) = cell;
                foreach (var (nc, nr, _) in WatershedsHelpers.Neighbours(surface, nullValue, c, r))
                {
                    if (labels[nc, nr] == 0)
                    {
                        labels[nc, nr] = labels[c, r];
                        queue.Enqueue((nc, nr), (Math.Max(surface[nc, nr], priority.Item1), order++));
                    }
                }
            }

            return (WatershedsHelpers.ToResult(labels, grid, nullValue), count);
        }
    }

    /// <summary>
    /// Watersheds by where the water leaves the field: hollows are filled to their spill level, and every cell
    /// belongs to the outlet on the edge of the data through which its water runs off. minimumDepth changes
    /// nothing here, as every hollow is filled.
    /// </summary>
    public class WatershedsPocknee : IWatershedSegmentation
    {
        public (double[,] watersheds, int count) GetWatersheds(double[,] grid, double nullValue, double minimumDepth, CancellationToken token = default)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var labels = new int[columns, rows];
            var expanded = new bool[columns, rows];
            var queue = new PriorityQueue<(int, int), (double, long)>();
            long order = 0;
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (!WatershedsHelpers.IsData(grid, nullValue, c, r))
                    {
                        continue;
                    }

                    var onEdge = c == 0 || r == 0 || c == columns - 1 || r == rows - 1
                                 || WatershedsHelpers.Neighbours(grid, nullValue, c, r).Count() < 8;
                    if (onEdge)
                    {
                        queue.Enqueue((c, r), (grid[c, r], order++));
                    }
                }
            }

            var count = 0;
            while (queue.TryDequeue(out var cell, out var priority))
            {
                var (c, r) = cell;
                if (expanded[c, r])
                {
                    continue;
                }

                token.ThrowIfCancellationRequested();
                expanded[c, r] = true;
                if (labels[c, r] == 0)
                {
                    labels[c, r] = ++count;
                }

                foreach (var (nc, nr, _) in WatershedsHelpers.Neighbours(grid, nullValue, c, r))
                {
                    if (labels[nc, nr] == 0)
                    {
                        labels[nc, nr] = labels[c, r];
                        queue.Enqueue((nc, nr), (Math.Max(grid[nc, nr], priority.Item1), order++));
                    }
                }
            }

            return (WatershedsHelpers.ToResult(labels, grid, nullValue), count);
        }
    }
}
