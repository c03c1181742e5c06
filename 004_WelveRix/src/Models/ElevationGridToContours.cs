using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using MapLib;

namespace WelveRix.Models
{
    /// <summary>
    /// Traces contour lines through a raster (marching squares over the cell centres). The lines are in grid units:
    /// X is the column and Y the row (down from the north edge) of the cell centres.
    /// </summary>
    public static class ElevationGridToContours
    {
        /// <returns>One entry per traced line: its elevation and its points. Closed lines end on their first point.</returns>
        public static List<Tuple<double, List<Point>>> CreateVectorContours(RasterStoreFast raster, List<double> elevations, CancellationToken cancellationToken = default)
        {
            var result = new List<Tuple<double, List<Point>>>();
            if (raster?.Grid == null || elevations == null)
            {
                return result;
            }

            foreach (var elevation in elevations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var line in Trace(raster.Grid, raster.NullValue, elevation))
                {
                    result.Add(Tuple.Create(elevation, line));
                }
            }

            return result;
        }

        public static List<List<Point>> Trace(double[,] grid, double nullValue, double level)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var points = new Dictionary<long, Point>();
            var links = new Dictionary<long, List<long>>();

            bool valid(double v) => v != nullValue && !double.IsNaN(v);
            long horizontal(int c, int r) => ((long)r * columns + c) * 2;
            long vertical(int c, int r) => ((long)r * columns + c) * 2 + 1;

            long cross(long edge, double x0, double y0, double v0, double x1, double y1, double v1)
            {
                if (!points.ContainsKey(edge))
                {
                    var t = v1 == v0 ? 0.5 : (level - v0) / (v1 - v0);
                    points[edge] = new Point(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t);
                }

                return edge;
            }

            void link(long a, long b)
            {
                if (a == b)
                {
                    return;
                }

                if (!links.TryGetValue(a, out var la)) links[a] = la = new List<long>();
                if (!links.TryGetValue(b, out var lb)) links[b] = lb = new List<long>();
                la.Add(b);
                lb.Add(a);
            }

            for (var c = 0; c < columns - 1; c++)
            {
                for (var r = 0; r < rows - 1; r++)
                {
                    double tl = grid[c, r], tr = grid[c + 1, r], br = grid[c + 1, r + 1], bl = grid[c, r + 1];
                    if (!valid(tl) || !valid(tr) || !valid(br) || !valid(bl))
                    {
                        continue;
                    }

                    bool aTl = tl >= level, aTr = tr >= level, aBr = br >= level, aBl = bl >= level;
                    long? top = aTl != aTr ? cross(horizontal(c, r), c, r, tl, c + 1, r, tr) : null;
                    long? right = aTr != aBr ? cross(vertical(c + 1, r), c + 1, r, tr, c + 1, r + 1, br) : null;
                    long? bottom = aBl != aBr ? cross(horizontal(c, r + 1), c, r + 1, bl, c + 1, r + 1, br) : null;
                    long? left = aTl != aBl ? cross(vertical(c, r), c, r, tl, c, r + 1, bl) : null;
                    var crossings = new[] { top, right, bottom, left }.Where(e => e.HasValue).Select(e => e.Value).ToList();
                    if (crossings.Count == 2)
                    {
                        link(crossings[0], crossings[1]);
                    }
                    else if (crossings.Count == 4)
                    {
                        // A saddle: the mean of the corners decides which corners the higher ground joins.
                        var centreAbove = (tl + tr + br + bl) / 4 >= level;
                        if (centreAbove == aTl)
                        {
                            link(top.Value, right.Value);
                            link(bottom.Value, left.Value);
                        }
                        else
                        {
                            link(left.Value, top.Value);
                            link(right.Value, bottom.Value);
                        }
                    }
                }
            }

            var lines = new List<List<Point>>();
            var visited = new HashSet<long>();
            // Open lines start at an end; what is left are closed loops.
            foreach (var start in links.Keys.Where(k => links[k].Count == 1).Concat(links.Keys.ToList()))
            {
                if (visited.Contains(start))
                {
                    continue;
                }

                var line = new List<Point>();
                long? previous = null;
                var current = start;
                while (true)
                {
                    visited.Add(current);
                    line.Add(points[current]);
                    var next = links[current].Where(n => n != previous && !visited.Contains(n)).Cast<long?>().FirstOrDefault();
                    if (next == null)
                    {
                        if (line.Count > 2 && links[current].Contains(start) && links[start].Count > 1)
                        {
                            line.Add(points[start]);
                        }

                        break;
                    }

                    previous = current;
                    current = next.Value;
                }

                lines.Add(line);
            }

            return lines;
        }
    }
}
