/*
 * Follows a surface downhill from a cell: the path an auto drain takes from where the user starts
 * it. The grid is [x, y] as the project's rasters keep it; cells holding the null value are not
 * surface.
 */
using System.Collections.Generic;
using CommonLib.HelperCode;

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
                int bestX = -1, bestY = -1;
                var best = grid[x, y];
                for (var dx = -1; dx <= 1; dx++)
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if ((dx == 0 && dy == 0) || nx < 0 || ny < 0 || nx >= width || ny >= height || grid[nx, ny] == nullValue)
                            continue;
                        if (grid[nx, ny] < best)
                        {
                            best = grid[nx, ny];
                            bestX = nx;
                            bestY = ny;
                        }
                    }
                if (bestX < 0)
                    break;
                x = bestX;
                y = bestY;
                path.Add(new Point<int>(x, y));
            }
            return path;
        }
    }
}
