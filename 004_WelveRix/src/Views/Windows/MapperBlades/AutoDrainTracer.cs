/*
 * Follows a surface downhill from a cell: the path an auto drain takes from where the user starts
 * it. The grid is [x, y] as the project's rasters keep it; cells holding the null value are not
 * surface.
 */
using System.Collections.Generic;
using CommonLib.HelperCode;
using MapLib;

namespace WelveRix.Views.Windows.MapperBlades
{
    public static class AutoDrainTracer
    {
        /// <summary>
        /// Steepest descent over the grid ([x, y], null cells skipped): from the start cell it steps to
        /// the lowest of the eight neighbours while that is lower, and stops at a pit or the grid's edge.
        /// </summary>
        public static List<Point<int>> TraceDownhill(double[,] grid, double nullValue, Point<int> start)
        {
            var path = new List<Point<int>>();
            int width = grid.GetLength(0), height = grid.GetLength(1);
            int x = start.X, y = start.Y;
            if (x < 0 || y < 0 || x >= width || y >= height || grid[x, y] == nullValue)
                return path;
            path.Add(new Point<int>(x, y));
            while (path.Count < width * height)
            {
                Point<int> next = null;
                var best = grid[x, y];
                foreach (var n in GridHelpers.GetAllNeighbors(x, y, grid, nullValue, width, height))
                    if (grid[n.X, n.Y] < best)
                    {
                        best = grid[n.X, n.Y];
                        next = n;
                    }
                if (next is null)
                    break;
                x = next.X;
                y = next.Y;
                path.Add(next);
            }
            return path;
        }
    }
}
