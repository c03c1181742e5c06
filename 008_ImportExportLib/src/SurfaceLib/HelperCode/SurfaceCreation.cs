using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    public enum SurfaceMethod
    {
        /// <summary>
        /// Survey points: each cell within the search distance of points takes the value of a weighted plane
        /// fitted to them; the surface is then grown out by the extrapolation distance (or to the boundary),
        /// gaps enclosed by the surface are filled, and the result is clipped to the boundaries.
        /// </summary>
        ExtrapolateThenInterpolate = 0,

        /// <summary>
        /// Points along drain lines: inverse distance weighting within the search distance (a plane can't be
        /// fitted to points on a line), grown by the extrapolation distance and clipped to the boundaries.
        /// </summary>
        Drainage = 1,

        /// <summary>
        /// Gridded data: the weighted plane fit reaches out to the full search distance around the points,
        /// with no clipping and no filling.
        /// </summary>
        Extreme = 2
    }

    /// <summary>
    /// Turns survey points into an elevation raster of square cells of pixelSize metres. The raster's cells line
    /// up on multiples of pixelSize, so surfaces of the same pixel size can be combined cell for cell.
    /// </summary>
    public class SurfaceCreation
    {
        private readonly double _pixelSize;
        private readonly double _searchDistance;
        private readonly double _extrapolationDistance;
        private readonly SurfaceMethod _surfaceMethod;

        public SurfaceCreation(double pixelSize, double searchDistance, double extrapolationDistance, SurfaceMethod surfaceMethod = SurfaceMethod.ExtrapolateThenInterpolate)
        {
            _pixelSize = pixelSize;
            _searchDistance = searchDistance;
            _extrapolationDistance = extrapolationDistance;
            _surfaceMethod = surfaceMethod;
        }

        /// <summary>Polygons (UTM) that limit the surface; a cell is kept when its centre is inside any of them.</summary>
        public IEnumerable<IEnumerable<Point>> Boundaries { get; set; }

        public string LayerNamePrefix { get; set; } = "Surface";

        public CancellationToken CancellationToken { get; set; }

        /// <summary>Grow the surface until it fills the boundaries, however far that is.</summary>
        public bool ExtrapolateToBoundary { get; set; }

        /// <summary>Raised with 0 at the start, 1 to 99 while working, and 100 at the end.</summary>
        public event ProgressChangedEventHandler SurfacingProgressUpdateEvent;

        public RasterStoreFast CreateSurface(PointsStore pointsStore, CancellationToken cancellationToken = default)
        {
            var points = pointsStore.Points.Where(p => !double.IsNaN(p.Z)).ToList();
            var surfaces = createSurfaces(points.Select(p => p.X).ToArray(),
                                          points.Select(p => p.Y).ToArray(),
                                          new[] { points.Select(p => p.Z).ToArray() },
                                          pointsStore.UTMNS,
                                          pointsStore.UTMZone,
                                          cancellationToken);
            if (surfaces == null)
            {
                return null;
            }

            surfaces[0].RasterName = LayerNamePrefix;
            return surfaces[0];
        }

        /// <summary>One raster per elevation the points carry, all on the same envelope.</summary>
        public IEnumerable<RasterStoreFast> CreateSurfaces(MultiPointsStore pointsStore, CancellationToken cancellationToken = default)
        {
            var points = pointsStore.Points.Where(p => p.Z != null && p.Z.Count > 0).ToList();
            var layerCount = points.Count == 0 ? 0 : points.Min(p => p.Z.Count);
            var values = Enumerable.Range(0, layerCount)
                                   .Select(layer => points.Select(p => p.Z[layer]).ToArray())
                                   .ToArray();
            var surfaces = createSurfaces(points.Select(p => p.X).ToArray(),
                                          points.Select(p => p.Y).ToArray(),
                                          values,
                                          pointsStore.UTMNS,
                                          pointsStore.UTMZone,
                                          cancellationToken);
            if (surfaces == null)
            {
                return Enumerable.Empty<RasterStoreFast>();
            }

            for (var i = 0; i < surfaces.Count; i++)
            {
                surfaces[i].RasterName = LayerNamePrefix + " " + (i + 1);
            }

            return surfaces;
        }

        private void reportProgress(int percent)
        {
            SurfacingProgressUpdateEvent?.Invoke(this, new ProgressChangedEventArgs(percent, Translation._("Surfacing")));
        }

        private List<RasterStoreFast> createSurfaces(double[] xs, double[] ys, double[][] layers, string utmNS, int utmZone, CancellationToken cancellationToken)
        {
            if (xs.Length == 0 || layers.Length == 0)
            {
                return null;
            }

            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, cancellationToken))
            {
                var token = linked.Token;
                reportProgress(0);

                var useBoundaries = _surfaceMethod != SurfaceMethod.Extreme && Boundaries != null && Boundaries.Any(b => b != null && b.Any());
                var boundaries = useBoundaries ? Boundaries.Where(b => b != null).Select(b => b.ToList()).Where(b => b.Count > 2).ToList() : new List<List<Point>>();

                // The grid: the points' extent, widened by how far the surface may reach, together with the
                // boundaries, on whole multiples of the pixel size.
                var reach = Math.Max(0, _searchDistance) + Math.Max(0, _extrapolationDistance);
                var minX = xs.Min() - reach;
                var maxX = xs.Max() + reach;
                var minY = ys.Min() - reach;
                var maxY = ys.Max() + reach;
                foreach (var point in boundaries.SelectMany(b => b))
                {
                    minX = Math.Min(minX, point.X);
                    maxX = Math.Max(maxX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxY = Math.Max(maxY, point.Y);
                }

                var left = Math.Floor(minX / _pixelSize) * _pixelSize;
                var bottom = Math.Floor(minY / _pixelSize) * _pixelSize;
                var columns = Math.Max(1, (int)Math.Ceiling((maxX - left) / _pixelSize));
                var rows = Math.Max(1, (int)Math.Ceiling((maxY - bottom) / _pixelSize));
                var top = bottom + rows * _pixelSize;

                var template = new RasterStoreFast(RasterDataTypes.Double, LayerNamePrefix);
                var nullValue = template.NullValue;

                var mask = boundaries.Count > 0 ? makeMask(boundaries, left, top, columns, rows) : null;

                var grids = new List<double[,]>();
                for (var layer = 0; layer < layers.Length; layer++)
                {
                    var progressStart = 1 + 98 * layer / layers.Length;
                    var progressSpan = 98 / layers.Length;
                    var grid = fitToGrid(xs, ys, layers[layer], left, top, columns, rows, nullValue, mask, progressStart, progressSpan, token);

                    var maxPasses = ExtrapolateToBoundary && mask != null
                        ? int.MaxValue
                        : (int)Math.Ceiling(Math.Max(0, _extrapolationDistance) / _pixelSize);
                    if (_surfaceMethod != SurfaceMethod.Extreme && maxPasses > 0)
                    {
                        growIntoNullCells(grid, nullValue, mask, null, maxPasses, token);
                    }

                    if (_surfaceMethod == SurfaceMethod.ExtrapolateThenInterpolate)
                    {
                        fillEnclosedGaps(grid, nullValue, mask, token);
                    }

                    grids.Add(grid);
                }

                var result = cropToData(grids, nullValue, left, top, utmNS, utmZone);
                reportProgress(100);
                return result;
            }
        }

        /// <summary>
        /// Each cell within the search distance of points gets a value from them. Weights fall smoothly to zero
        /// at the search distance. Drainage uses inverse distance weighting; the others fit a weighted plane
        /// (exact on planar ground), or a line where the points lie along one pass, or take the weighted mean.
        /// </summary>
        private double[,] fitToGrid(double[] xs, double[] ys, double[] zs, double left, double top, int columns, int rows,
                                    double nullValue, bool[,] mask, int progressStart, int progressSpan, CancellationToken token)
        {
            var grid = new double[columns, rows];
            var radius = _searchDistance > 0 ? _searchDistance : _pixelSize / 2;
            var radiusSquared = radius * radius;
            var narrowSpread = radiusSquared / 100;

            // Points sorted into square buckets one search distance wide.
            var bucketColumns = Math.Max(1, (int)Math.Ceiling(columns * _pixelSize / radius));
            var bucketRows = Math.Max(1, (int)Math.Ceiling(rows * _pixelSize / radius));
            var bucketOf = new int[xs.Length];
            var bucketStart = new int[bucketColumns * bucketRows + 1];
            for (var i = 0; i < xs.Length; i++)
            {
                var bx = Math.Clamp((int)Math.Floor((xs[i] - left) / radius), 0, bucketColumns - 1);
                var by = Math.Clamp((int)Math.Floor((top - ys[i]) / radius), 0, bucketRows - 1);
                bucketOf[i] = by * bucketColumns + bx;
                bucketStart[bucketOf[i] + 1]++;
            }

            for (var b = 0; b < bucketColumns * bucketRows; b++)
            {
                bucketStart[b + 1] += bucketStart[b];
            }

            var sorted = new int[xs.Length];
            var fillPosition = (int[])bucketStart.Clone();
            for (var i = 0; i < xs.Length; i++)
            {
                sorted[fillPosition[bucketOf[i]]++] = i;
            }

            var rowsDone = 0;
            var lastReported = progressStart;
            var progressLock = new object();
            Parallel.For(0, rows, new ParallelOptions { CancellationToken = token }, row =>
            {
                var cy = top - (row + 0.5) * _pixelSize;
                var by = Math.Clamp((int)Math.Floor((top - cy) / radius), 0, bucketRows - 1);
                for (var column = 0; column < columns; column++)
                {
                    grid[column, row] = nullValue;
                    if (mask != null && !mask[column, row])
                    {
                        continue;
                    }

                    var cx = left + (column + 0.5) * _pixelSize;
                    var bx = Math.Clamp((int)Math.Floor((cx - left) / radius), 0, bucketColumns - 1);

                    double s = 0, sx = 0, sy = 0, sz = 0, sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0;
                    for (var nby = Math.Max(0, by - 1); nby <= Math.Min(bucketRows - 1, by + 1); nby++)
                    {
                        for (var nbx = Math.Max(0, bx - 1); nbx <= Math.Min(bucketColumns - 1, bx + 1); nbx++)
                        {
                            var bucket = nby * bucketColumns + nbx;
                            for (var k = bucketStart[bucket]; k < bucketStart[bucket + 1]; k++)
                            {
                                var i = sorted[k];
                                var dx = xs[i] - cx;
                                var dy = ys[i] - cy;
                                var d2 = dx * dx + dy * dy;
                                if (d2 >= radiusSquared)
                                {
                                    continue;
                                }

                                double w;
                                if (_surfaceMethod == SurfaceMethod.Drainage)
                                {
                                    w = 1 / (d2 + 1e-6);
                                }
                                else
                                {
                                    var f = 1 - d2 / radiusSquared;
                                    w = f * f;
                                }

                                var z = zs[i];
                                s += w;
                                sx += w * dx;
                                sy += w * dy;
                                sz += w * z;
                                sxx += w * dx * dx;
                                sxy += w * dx * dy;
                                syy += w * dy * dy;
                                sxz += w * dx * z;
                                syz += w * dy * z;
                            }
                        }
                    }

                    if (s <= 0)
                    {
                        continue;
                    }

                    var mz = sz / s;
                    if (_surfaceMethod == SurfaceMethod.Drainage)
                    {
                        grid[column, row] = mz;
                        continue;
                    }

                    // Weighted covariances about the weighted centre of the points.
                    var mx = sx / s;
                    var my = sy / s;
                    var cxx = sxx / s - mx * mx;
                    var cxy = sxy / s - mx * my;
                    var cyy = syy / s - my * my;
                    var cxz = sxz / s - mx * mz;
                    var cyz = syz / s - my * mz;

                    var halfTrace = (cxx + cyy) / 2;
                    var spread = Math.Sqrt((cxx - cyy) * (cxx - cyy) / 4 + cxy * cxy);
                    var largest = halfTrace + spread;
                    var smallest = halfTrace - spread;

                    double value;
                    if (smallest > narrowSpread)
                    {
                        var determinant = cxx * cyy - cxy * cxy;
                        var slopeX = (cxz * cyy - cyz * cxy) / determinant;
                        var slopeY = (cyz * cxx - cxz * cxy) / determinant;
                        value = mz - slopeX * mx - slopeY * my;
                    }
                    else if (largest > narrowSpread)
                    {
                        double ex, ey;
                        if (Math.Abs(cxy) > 1e-12)
                        {
                            ex = largest - cyy;
                            ey = cxy;
                            var length = Math.Sqrt(ex * ex + ey * ey);
                            ex /= length;
                            ey /= length;
                        }
                        else
                        {
                            ex = cxx >= cyy ? 1 : 0;
                            ey = cxx >= cyy ? 0 : 1;
                        }

                        var slope = (cxz * ex + cyz * ey) / largest;
                        value = mz - slope * (mx * ex + my * ey);
                    }
                    else
                    {
                        value = mz;
                    }

                    grid[column, row] = value;
                }

                var done = Interlocked.Increment(ref rowsDone);
                var percent = progressStart + progressSpan * done / rows;
                if (percent > lastReported)
                {
                    lock (progressLock)
                    {
                        if (percent > lastReported)
                        {
                            lastReported = percent;
                            reportProgress(percent);
                        }
                    }
                }
            });

            return grid;
        }

        /// <summary>
        /// Null cells next to valued ones take the mean of their valued neighbours, ring by ring, for at most
        /// maxPasses rings. Only cells inside the mask, and in onlyThese when given, are filled.
        /// </summary>
        private static void growIntoNullCells(double[,] grid, double nullValue, bool[,] mask, bool[,] onlyThese, int maxPasses, CancellationToken token)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            bool canFill(int c, int r) => c >= 0 && r >= 0 && c < columns && r < rows && grid[c, r] == nullValue
                                          && (mask == null || mask[c, r]) && (onlyThese == null || onlyThese[c, r]);

            var queued = new bool[columns, rows];
            var frontier = new List<(int Column, int Row)>();
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (grid[c, r] == nullValue)
                    {
                        continue;
                    }

                    foreach (var (nc, nr) in neighbours(c, r))
                    {
                        if (canFill(nc, nr) && !queued[nc, nr])
                        {
                            queued[nc, nr] = true;
                            frontier.Add((nc, nr));
                        }
                    }
                }
            }

            for (var pass = 0; pass < maxPasses && frontier.Count > 0; pass++)
            {
                token.ThrowIfCancellationRequested();
                var values = new double[frontier.Count];
                for (var i = 0; i < frontier.Count; i++)
                {
                    double sum = 0;
                    var count = 0;
                    foreach (var (nc, nr) in neighbours(frontier[i].Column, frontier[i].Row))
                    {
                        if (nc >= 0 && nr >= 0 && nc < columns && nr < rows && grid[nc, nr] != nullValue)
                        {
                            sum += grid[nc, nr];
                            count++;
                        }
                    }

                    values[i] = sum / count;
                }

                for (var i = 0; i < frontier.Count; i++)
                {
                    grid[frontier[i].Column, frontier[i].Row] = values[i];
                }

                var next = new List<(int Column, int Row)>();
                foreach (var (c, r) in frontier)
                {
                    foreach (var (nc, nr) in neighbours(c, r))
                    {
                        if (canFill(nc, nr) && !queued[nc, nr])
                        {
                            queued[nc, nr] = true;
                            next.Add((nc, nr));
                        }
                    }
                }

                frontier = next;
            }
        }

        private static IEnumerable<(int, int)> neighbours(int c, int r)
        {
            for (var dc = -1; dc <= 1; dc++)
            {
                for (var dr = -1; dr <= 1; dr++)
                {
                    if (dc != 0 || dr != 0)
                    {
                        yield return (c + dc, r + dr);
                    }
                }
            }
        }

        /// <summary>
        /// Null cells that can't be reached from the grid's edge, or from outside the mask, without crossing a
        /// valued cell are gaps inside the surface: they are filled from their rims.
        /// </summary>
        private static void fillEnclosedGaps(double[,] grid, double nullValue, bool[,] mask, CancellationToken token)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var outside = new bool[columns, rows];
            var stack = new Stack<(int, int)>();
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    var onEdge = c == 0 || r == 0 || c == columns - 1 || r == rows - 1 || (mask != null && !mask[c, r]);
                    if (onEdge && grid[c, r] == nullValue)
                    {
                        outside[c, r] = true;
                        stack.Push((c, r));
                    }
                }
            }

            while (stack.Count > 0)
            {
                var (c, r) = stack.Pop();
                foreach (var (nc, nr) in new[] { (c + 1, r), (c - 1, r), (c, r + 1), (c, r - 1) })
                {
                    if (nc >= 0 && nr >= 0 && nc < columns && nr < rows && !outside[nc, nr] && grid[nc, nr] == nullValue)
                    {
                        outside[nc, nr] = true;
                        stack.Push((nc, nr));
                    }
                }
            }

            var gaps = new bool[columns, rows];
            var anyGap = false;
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (grid[c, r] == nullValue && !outside[c, r])
                    {
                        gaps[c, r] = true;
                        anyGap = true;
                    }
                }
            }

            if (!anyGap)
            {
                return;
            }

            // A first guess from the rims, then relaxed towards the smooth surface that meets the rims
            // (each cell the mean of its four neighbours), which is exact where the ground is planar.
            growIntoNullCells(grid, nullValue, mask, gaps, int.MaxValue, token);
            var gapCells = new List<(int Column, int Row)>();
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (gaps[c, r])
                    {
                        gapCells.Add((c, r));
                    }
                }
            }

            for (var iteration = 0; iteration < 2000; iteration++)
            {
                token.ThrowIfCancellationRequested();
                var largestChange = 0.0;
                foreach (var (c, r) in gapCells)
                {
                    var change = (grid[c - 1, r] + grid[c + 1, r] + grid[c, r - 1] + grid[c, r + 1]) / 4 - grid[c, r];
                    grid[c, r] += 1.9 * change;
                    largestChange = Math.Max(largestChange, Math.Abs(change));
                }

                if (largestChange < 1e-6)
                {
                    break;
                }
            }
        }

        /// <summary>True for the cells whose centre lies inside any of the polygons (even-odd rule per polygon).</summary>
        private bool[,] makeMask(List<List<Point>> polygons, double left, double top, int columns, int rows)
        {
            var mask = new bool[columns, rows];
            Parallel.For(0, rows, row =>
            {
                var y = top - (row + 0.5) * _pixelSize;
                foreach (var polygon in polygons)
                {
                    var crossings = new List<double>();
                    for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                    {
                        var a = polygon[i];
                        var b = polygon[j];
                        if ((a.Y > y) != (b.Y > y))
                        {
                            crossings.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                        }
                    }

                    crossings.Sort();
                    for (var k = 0; k + 1 < crossings.Count; k += 2)
                    {
                        var first = Math.Max(0, (int)Math.Ceiling((crossings[k] - left) / _pixelSize - 0.5));
                        var last = Math.Min(columns - 1, (int)Math.Floor((crossings[k + 1] - left) / _pixelSize - 0.5));
                        for (var column = first; column <= last; column++)
                        {
                            mask[column, row] = true;
                        }
                    }
                }
            });
            return mask;
        }

        /// <summary>Cuts the grids down to the cells any of them holds, keeping the cells on the same multiples.</summary>
        private List<RasterStoreFast> cropToData(List<double[,]> grids, double nullValue, double left, double top, string utmNS, int utmZone)
        {
            var columns = grids[0].GetLength(0);
            var rows = grids[0].GetLength(1);
            int minColumn = columns, maxColumn = -1, minRow = rows, maxRow = -1;
            foreach (var grid in grids)
            {
                for (var c = 0; c < columns; c++)
                {
                    for (var r = 0; r < rows; r++)
                    {
                        if (grid[c, r] != nullValue)
                        {
                            minColumn = Math.Min(minColumn, c);
                            maxColumn = Math.Max(maxColumn, c);
                            minRow = Math.Min(minRow, r);
                            maxRow = Math.Max(maxRow, r);
                        }
                    }
                }
            }

            if (maxColumn < 0)
            {
                return null;
            }

            var width = maxColumn - minColumn + 1;
            var height = maxRow - minRow + 1;
            var envelope = new Rect(left + minColumn * _pixelSize, top - (maxRow + 1) * _pixelSize, width * _pixelSize, height * _pixelSize);
            var result = new List<RasterStoreFast>();
            foreach (var grid in grids)
            {
                var cropped = new double[width, height];
                for (var c = 0; c < width; c++)
                {
                    for (var r = 0; r < height; r++)
                    {
                        cropped[c, r] = grid[c + minColumn, r + minRow];
                    }
                }

                result.Add(new RasterStoreFast(RasterDataTypes.Double, LayerNamePrefix)
                {
                    UTMNS = utmNS,
                    UTMZone = utmZone,
                    NullValue = nullValue,
                    Envelope = envelope,
                    ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                    Grid = cropped
                });
            }

            return result;
        }
    }
}
