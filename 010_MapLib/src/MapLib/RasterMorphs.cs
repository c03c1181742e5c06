/*
 * Static helpers that read, reshape and combine georeferenced raster grids, held either in
 * RasterStore and RasterStoreFast objects or as a bare double[,] with an envelope and a null
 * value. Nearly every method uses one layout: the grid is indexed [column, row], row 0 is the
 * northern edge, the envelope's Y is its southern edge, and a cell centre lies at X + (c +
 * 0.5)·width, Y + Height − (r + 0.5)·height. GridPoint2UTM computes that centre and the samplers
 * invert it. The value lookups (nearest cell, kernel mean, triangle plane, bilinear quad, inverse
 * distance, along-heading regression) feed the grade, blade, rotation, padding and merge routines
 * further down. Empty cells are found by comparing against the store's NullValue sentinel with ==,
 * and many methods write into the grid they were given and return the same store so calls can be
 * chained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ClipperLib;
using CommonLib;
using CommonLib.HelperCode;
using NGettext.Wpf;
using Shapes2DHelper;
using PoInt = CommonLib.HelperCode.PoInt;

namespace MapLib
{
    /// <summary>
    /// The class declares no fields, so every method depends only on its arguments and the stores
    /// passed in. Side effects stay in those stores' grids, envelopes and color tables, plus the
    /// telemetry and message-box calls made by a few methods.
    /// </summary>
    public static class RasterMorphs
    {
        /// <summary>
        ///     Method to get a polygonal outline of the outside boundary of a raster.
        ///     Inside shapes (islands)and curves will be smoothed out as well.
        /// </summary>
        /// <param name="input">impute raster</param>
        /// <returns>a shape of the outside boundary of the raster.</returns>
        public static IEnumerable<Polygon> GetRasterOutsidePolygons(RasterStoreFast input)
        {
            // Before vectorizing, the raster's grid is passed through MakeGridBinary together with
            // the null value. The traced outlines therefore follow the reduced grid that call
            // returns, not the zone values stored in the raster.
            var grid = GridHelpers.MakeGridBinary(input.Grid, input.NullValue);
            // Clone gives the vectorizer a store that carries the input's envelope and null value
            // but holds the reduced grid. Vectorize works on that store and returns polygons in
            // grid coordinates.
            var polygonsUnion = ZoneVectorizer.Vectorize(input.Clone(grid));
            // The grid-space polygons are mapped back to map coordinates using the input's
            // envelope and cell size. Callers therefore receive outlines in the same coordinate
            // space as the raster.
            return ZoneVectorizer.ConvertGridCoordsToReal(input, polygonsUnion);
        }

        /// <summary>
        /// Builds the outline polygons and runs them through PolygonSimplifier. The tolerance is
        /// the larger of the two cell dimensions, so a raster with 0.5 by 1.0 cells is simplified
        /// with a tolerance of 1.0. The output holds one coordinate list per polygon.
        /// </summary>
        public static List<List<Point>> GetRasterOutsideLinesSimplified(RasterStoreFast input)
        {
            var simplifydevice = new PolygonSimplifier(GetRasterOutsidePolygons(input).ToList(),
                Math.Max(input.CellHeight, input.CellWidth));
            // EstablishTopology runs before the simplification method is chosen and before
            // SimplifyPolygons is called. Any edit must keep this order of calls on the
            // simplifier.
            simplifydevice.EstablishTopology();
            simplifydevice.SimplificationMethod = SimplificationMethods.DouglasPeucker;
            simplifydevice.SimplifyPolygons();
            // After simplification the simplifier's CurrentPolygons replace the input list. Each
            // is reduced to its PolyCoords, so any structure beyond the coordinates is dropped.
            return simplifydevice.CurrentPolygons.Select(outer => outer.PolyCoords).ToList();
        }

        /// <summary>
        ///     Return the raster outlines with holes.
        ///     as Lists of points.
        ///     outlines are the first list in the list of lists.
        ///     holes that may exist are defined by additional lists.
        ///     inside outlines will have the opposite sense of the outside lines i.e. if outside is clockwise, inside
        ///     would be counter clockwise. Holes would then be clockwise etc.
        ///     This is analogous to GIS polygon data structure.
        /// </summary>
        public static List<List<Point>> GetRasterOutsideLines(RasterStoreFast input)
        {
            // Same outlines as the simplified variant, but unsimplified. Each entry is the
            // coordinate list of one polygon produced by GetRasterOutsidePolygons.
            return GetRasterOutsidePolygons(input).Select(outer => outer.PolyCoords).ToList();
        }

        /// <summary>
        ///     Apply a grid smoothing algorithm to RasterStore
        /// </summary>
        /// <param name="rasterStore">input rasterStore</param>
        /// <param name="kernelWidth">The size of the smoothing kernel: must be an odd number >= 3</param>
        /// <param name="progressEvent"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>input rasterStore for stylish chaining..</returns>
        public static T ApplyGridSmooth<T>(T rasterStore, int kernelWidth = 3,
            ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
            where T : RasterStore
        {
            // A kernel width of 1 or less means no smoothing. The same store instance comes back
            // untouched and the grid is never read.
            if (kernelWidth <= 1)
            {
                return rasterStore;
            }

            // A RasterStoreFast exposes its grid as a property, which is read directly. Any other
            // store falls back to GetGrid. The same pattern recurs throughout the file whenever a
            // method accepts a generic RasterStore.
            var newGrid = GridHelpers.SmoothGrid(((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid(),
                rasterStore.NullValue,
                kernelWidth, progressEvent, cancellationToken);
            // The smoothed grid is stored back through the Grid property on the fast type and
            // through SetGrid otherwise. Either way the caller's store is changed in place, and
            // the same instance is returned.
            if (rasterStore is RasterStoreFast fast)
            {
                fast.Grid = newGrid;
            }
            else
            {
                rasterStore.SetGrid(newGrid);
            }

            return rasterStore;
        }

        public static T ApplyGridSmoothByMedian<T>(T rasterStore, int pixel = 1) where T : RasterStore
        {
            // A pixel radius below 1 is treated as no smoothing, and the store is returned
            // unchanged.
            if (pixel < 1)
            {
                return rasterStore;
            }

            var newGrid = GridHelpers.GridSmoothingByMedian(((rasterStore as RasterStoreFast)?.Grid) ??
                                                            rasterStore.GetGrid(),
                rasterStore.NullValue, pixel);
            // Unlike ApplyGridSmooth, this writes back with SetGrid even for a RasterStoreFast.
            // The input store is still modified in place and returned for chaining.
            rasterStore.SetGrid(newGrid);
            return rasterStore;
        }

        public static T ApplyGridSmoothByAverage<T>(T rasterStore, int pixel = 1) where T : RasterStore
        {
            // A pixel radius below 1 returns the input untouched, mirroring the median variant.
            if (pixel < 1)
            {
                return rasterStore;
            }

            var newGrid = GridHelpers.GridSmoothingByAverage(((rasterStore as RasterStoreFast)?.Grid) ??
                                                             rasterStore.GetGrid(),
                rasterStore.NullValue, pixel);
            // The averaged grid replaces the store's grid in place, and the same instance is
            // returned.
            rasterStore.SetGrid(newGrid);
            return rasterStore;
        }

        /// <summary>
        ///     Gets the raster value at the specified position from a RasterStore in UTM space.
        /// </summary>
        /// <param name="raster">RasterStore</param>
        /// <param name="location">Location in UTM</param>
        /// <returns>double value at x,y location wrapped in a nullable struct.</returns>
        public static double? GetRasterValue<T>(this T raster, Point location) where T : RasterStore, new()
        {
            // Convenience overload that ignores any Z part of the location and looks up the
            // nearest cell at its X and Y.
            return GetRasterValue(raster, location.X, location.Y);
        }

        public static double? GetRasterValue<T>(T raster, Point3D location) where T : RasterStore, new()
        {
            // Point3D overload. Only X and Y select the cell, and the point's own Z is not
            // consulted.
            return GetRasterValue(raster, location.X, location.Y);
        }

        public static double? GetRasterValue<T>(T raster, XYZPoint location) where T : RasterStore, new()
        {
            // XYZPoint overload. It uses only the horizontal coordinates, like the other wrappers.
            return GetRasterValue(raster, location.X, location.Y);
        }

        /// <summary>
        /// Nearest-cell lookup with no interpolation. It returns null when the point is NaN or
        /// outside the envelope, and otherwise returns the value of the one cell that contains the
        /// point.
        /// </summary>
        public static double? GetRasterValue<T>(T raster, double x, double y) where T : RasterStore, new()
        {
            // A null raster throws immediately. A store whose grid resolves to null throws on the
            // second check below, before any index arithmetic can fail.
            ExceptionHelper.ThrowIfArgNull(raster, nameof(raster));

            var grid = ((raster as RasterStoreFast)?.Grid) ?? raster.GetGrid();

            ExceptionHelper.ThrowIfArgNull(grid, nameof(grid));
            var envelope = raster.Envelope;
            // The bounds test is inclusive on all four sides, so a point exactly on the east or
            // north edge is inside and gets clamped into the last column or first row below. NaN
            // is tested explicitly because every comparison with NaN is false, so a NaN coordinate
            // would otherwise pass the range checks.
            if (double.IsNaN(x)
                || double.IsNaN(y)
                || x < envelope.X
                || x > envelope.X + envelope.Width
                || y < envelope.Y
                || y > envelope.Y + envelope.Height)
            {
                return null;
            }

            // GetLength(0) is the column count and GetLength(1) the row count, matching the
            // [column, row] indexing used throughout the file.
            var maxColumns = grid.GetLength(0);
            var maxRows = grid.GetLength(1);
            // Example: envelope X = 100, Width = 50, 10 columns. Then x = 123 gives floor(10 · 23
            // / 50) = floor(4.6) = column 4. x = 150 gives 10, which the clamp below turns into
            // column 9.
            var column = (int)Math.Floor((maxColumns) * (x - envelope.X) / envelope.Width);
            if (column >= maxColumns)
            {
                column = maxColumns - 1;
            }

            // Rows are counted down from the north edge: row = rows − ceil(fraction of the height
            // above the south edge). With Y = 200, Height = 40 and 8 rows: y = 203 gives 0.6 → 1 →
            // row 7, the southernmost; y = 240 gives 8 → row 0; y = 200 gives 0 → row 8, clamped
            // to 7 below. Rounding to 6 decimals first keeps a value like 2.0000000001 from
            // ceiling to 3. A y exactly on a row boundary falls into the cell south of it.
            var row = maxRows - (int)Math.Ceiling(Math.Round(maxRows * (y - envelope.Y) / envelope.Height, 6));
            if (row >= maxRows)
            {
                row = maxRows - 1;
            }

            // The value is read through the store's GetGridCellValue at the computed column and
            // row, not by indexing the local grid. The local grid is used only for its dimensions.
            return raster.GetGridCellValue(column, row);
        }


        /// <summary>
        ///     Gets the raster value at the specified position from a RasterStore in UTM space.
        /// </summary>
        /// <param name="gridLayer">grid layer</param>
        /// <param name="at">Location in UTM</param>
        /// <returns>double value at x,y location wrapped in a nullable struct.</returns>
        public static double GetRasterValue(SerializableGridLayer gridLayer, Point at)
        {
            // Non-nullable variant for a serializable layer. It forwards the layer's grid,
            // envelope and null value to the array overload.
            return GetRasterValue(gridLayer.Grid, gridLayer.Envelope, gridLayer.NullValue, at.X, at.Y);
        }

        /// <summary>
        /// Same nearest-cell arithmetic as the generic overload, but on a bare array. A null grid
        /// yields NaN, and a NaN or out-of-envelope point yields the supplied nullValue, so callers
        /// test for both.
        /// </summary>
        public static double GetRasterValue(double[,] grid,
            Rect envelope,
            double nullValue,
            double x,
            double y)
        {
            if (grid == null)
            {
                return double.NaN;
            }

            if (double.IsNaN(x)
                || double.IsNaN(y)
                || x < envelope.X
                || x > envelope.X + envelope.Width
                || y < envelope.Y
                || y > envelope.Y + envelope.Height)
            {
                return nullValue;
            }

            var maxColumns = grid.GetLength(0);
            var maxRows = grid.GetLength(1);
            var column = (int)Math.Floor((maxColumns) * (x - envelope.X) / envelope.Width);
            if (column >= maxColumns)
            {
                column = maxColumns - 1;
            }

            var row = maxRows - (int)Math.Ceiling(Math.Round(maxRows * (y - envelope.Y) / envelope.Height, 6));
            if (row >= maxRows)
            {
                row = maxRows - 1;
            }

            // A cell holding the null sentinel is returned as is. To a caller, an empty cell looks
            // exactly like a point outside the envelope.
            return grid[column, row];
        }

        /// <summary>
        ///     Gets the raster value at the specified position from a RasterStore in UTM space averaging in a kernel of nearby
        ///     grid centers
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="envelope"></param>
        /// <param name="nullValue"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="kernelSize">The odd number of cells in width and height center plus n cells big. Min is 1.</param>
        /// <returns>double value at x,y location wrapped in a nullable struct.</returns>
        public static double GetRasterValueKernelAveraged(double[,] grid,
            Rect envelope,
            double nullValue,
            double x,
            double y,
            int kernelSize)
        {
            // Returns the mean of the non-null cells in a square window centred on the cell
            // containing the point. A null grid gives NaN.
            if (grid == null)
            {
                return double.NaN;
            }

            // Kernel sizes below 1 are raised to 1, which the early return further down turns into
            // a plain nearest-cell lookup.
            if (kernelSize < 1)
            {
                kernelSize = 1;
            }

            // Set to next odd number if even.
            if (kernelSize.IsEven())
            {
                // An even size is raised by one so the window has a centre cell. A request for 4
                // therefore averages a 5 by 5 window.
                ++kernelSize;
            }

            // Points that are NaN or outside the envelope return nullValue before any cell index
            // is computed. The bounds are inclusive, as in GetRasterValue.
            if (double.IsNaN(x)
                || double.IsNaN(y)
                || x < envelope.X
                || x > envelope.X + envelope.Width
                || y < envelope.Y
                || y > envelope.Y + envelope.Height)
            {
                return nullValue;
            }

            var maxColumns = grid.GetLength(0);
            var maxRows = grid.GetLength(1);
            // Column and row come from the same floor and ceiling mapping as GetRasterValue,
            // including the clamp for points on the east and north edges.
            var column = (int)Math.Floor((maxColumns) * (x - envelope.X) / envelope.Width);
            if (column >= maxColumns)
            {
                column = maxColumns - 1;
            }

            var row = maxRows - (int)Math.Ceiling(Math.Round(maxRows * (y - envelope.Y) / envelope.Height, 6));
            if (row >= maxRows)
            {
                row = maxRows - 1;
            }

            if (kernelSize == 1)
            {
                // With a 1 by 1 kernel the centre cell is returned as is, even when it holds the
                // null sentinel.
                return grid[column, row];
            }

            // Radius is (size − 1) / 2, so a 5 by 5 kernel reaches 2 cells each way.
            var kernelRadius = ((kernelSize - 1) / 2);
            // The window is clipped to the grid instead of padded. At cell (0, 0) with radius 2 it
            // spans columns 0–2 and rows 0–2: 9 cells instead of 25, and the mean is taken over
            // those alone.
            var minColumn = column - kernelRadius >= 0 ? column - kernelRadius : 0;
            var maxColumn = column + kernelRadius <= maxColumns - 1 ? column + kernelRadius : maxColumns - 1;
            var minRow = row - kernelRadius >= 0 ? row - kernelRadius : 0;
            var maxRow = row + kernelRadius <= maxRows - 1 ? row + kernelRadius : maxRows - 1;

            var count = 0;
            var cumulativeValue = 0.0;
            for (var c = minColumn; c <= maxColumn; c++)
            {
                for (var r = minRow; r <= maxRow; r++)
                {
                    var val = grid[c, r];
                    // Null cells are left out of both the sum and the count. A window holding 10,
                    // 12 and one null cell averages to 11, not to a value pulled toward the
                    // sentinel.
                    if (val != nullValue)
                    {
                        cumulativeValue += val;
                        count++;
                    }
                }
            }

            // If every cell in the window is null, the result is nullValue. This also keeps the
            // division below from being 0 / 0.
            if (count == 0)
            {
                return nullValue;
            }

            return cumulativeValue / count;
        }

        /// <summary>
        ///     Gets the raster value at the specified position from a RasterStore in UTM space. Utilizing the closest neighbor
        ///     interpolation
        /// </summary>
        /// <param name="rasterStore">RasterStore</param>
        /// <param name="utmX">X location in UTM</param>
        /// <param name="utmY">Y location in UTM</param>
        /// <returns>double value at x,y location wrapped in a nullable struct.</returns>
        /// <remarks>portions borrowed from:https://stackoverflow.com/questions/8307741/bathymetry-smoothing-algorithm </remarks>
        [Obsolete("Please transition this to GetRasterValueClosestQuad")]
        public static double GetRasterValueClosestTriangle<T>(T rasterStore,
            double utmX,
            double utmY,
            DictionaryQueue<Point<int>,
                    double?>
                overrideValues = null)
            where T : RasterStore, new()
        {
            // A null store throws. The grid is taken from the fast property when available and
            // otherwise from GetGrid.
            ExceptionHelper.ThrowIfArgNull(rasterStore, nameof(rasterStore));

            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? ((RasterStore)rasterStore)?.GetGrid();
            // CellWidth is passed as the single pixel size, so the interpolation assumes square
            // cells.
            return GetRasterValueClosestTriangle(grid,
                rasterStore.Envelope,
                rasterStore.CellWidth,
                rasterStore.NullValue,
                utmX,
                utmY,
                overrideValues);
        }

        /// <summary>
        ///     This is a wrapper around GetRasterValueClosestTriangle that find the closes edge to the raster and then
        ///     finds the raster value based on an extended orthogonal projection of that edge.
        ///     See MapLib.tests/EdgeInterpolationMath.bmp
        /// </summary>
        public static double GetRasterValueWithEdgeExtrapolation(this RasterStoreFast rasterStore, Point utmPoint,
            DictionaryQueue<Point<int>, double?> overrideValues = null)
        {
            // First tries triangle interpolation inside the data. When that yields the null value
            // (point outside the envelope, on a null cell, or grid missing), it falls back to the
            // value of the nearest node in the store's EdgesKdTree.
            var v = GetRasterValueClosestTriangle(rasterStore, utmPoint.X, utmPoint.Y, overrideValues);
            if (v == rasterStore.NullValue)
            {
                // The k-d tree is queried in grid space. The map point is therefore converted with
                // GetGridLocation against the store's envelope and grid before NearestNode is
                // called.
                var gridLoc = GridHelpers.GetGridLocation<double>(rasterStore.Envelope, rasterStore.Grid, utmPoint);
                var nn = rasterStore.EdgesKdTree.NearestNode(gridLoc.X, gridLoc.Y);
                // On fallback, the returned elevation is that node's value with no distance
                // adjustment. Compare getCurrentRasterValue, which adds 0.1 beyond a distance
                // limit.
                v = nn.Value;
            }

            return v;
        }

        /// <summary>
        /// Returns 0 for any point inside the envelope or on its edge, even above null cells. For a
        /// point outside, it returns the distance to the nearest edge node.
        /// </summary>
        public static double DistanceToSurface(this RasterStoreFast rasterStore, Point utmPoint)
        {
            var envelope = rasterStore.Envelope;
            if (double.IsNaN(utmPoint.X)
                || double.IsNaN(utmPoint.Y)
                || utmPoint.X < envelope.X
                || utmPoint.X > envelope.X + envelope.Width
                || utmPoint.Y < envelope.Y
                || utmPoint.Y > envelope.Y + envelope.Height)
            {
                // Outside the envelope, the nearest edge node is found in grid space. Its grid
                // coordinates are cast to int and turned into a map-space cell centre before the
                // distance is measured.
                var gridLoc = GridHelpers.GetGridLocation<double>(rasterStore.Envelope, rasterStore.Grid, utmPoint);
                var nn = rasterStore.EdgesKdTree.NearestNode(gridLoc.X, gridLoc.Y);
                return GeoCalcs.Distance(utmPoint, GridPoint2UTM(rasterStore, (int)nn.Point.X, (int)nn.Point.Y));
            }

            return 0;
        }


        /// <summary>
        /// Estimates the average grade between two map points. The surface is sampled along the
        /// straight segment, a least-squares line of elevation against distance is fitted, and the
        /// negated slope is returned, so a surface falling toward utm2 gives a positive value.
        /// </summary>
        public static double GetAverageGradeFraction(this RasterStoreFast raster, Point utm1, Point utm2)
        {
            var gr = 0.0;
            var vec = utm2 - utm1;
            var len = vec.Length;
            // Identical endpoints give a zero-length vector, and the grade stays 0 without
            // sampling.
            if (len > 0)
            {
                vec.Normalize();
                // The number of steps is the segment length in cell widths, rounded. For a 10 m
                // segment on 1 m cells, nstep is 10 and step is 1 m, giving 11 samples at
                // distances 0 through 10.
                var nstep = (int)Math.Round(len / raster.CellWidth); // ~cellWidth subsamples
                var step = len / nstep;
                // assume linear elevation function and do a linear regression
                var sumx = 0.0;
                var sumx2 = 0.0;
                var sumy = 0.0;
                var sumxy = 0.0;
                var n = 0;
                // The loop runs to nstep inclusive so both endpoints are sampled. Each sample uses
                // bilinear quad interpolation, and null results are skipped so gaps do not bend
                // the fit.
                for (int i = 0; i <= nstep; i++)
                {
                    var dist = i * step;
                    var z = GetRasterValueClosestQuad(raster, utm1 + dist * vec);
                    if (z != raster.NullValue)
                    {
                        n++;
                        sumx += dist;
                        sumx2 += dist * dist;
                        sumy += z;
                        sumxy += dist * z;
                    }
                }

                // The slope of z against distance is (nΣxz − ΣxΣz) / (nΣx² − (Σx)²). This guard
                // skips the division when the denominator is zero, which happens with zero or one
                // valid sample, and the grade stays 0.
                if (n * sumx2 != sumx * sumx)
                {
                    // Example: samples on z = 100 − 0.05·d give a fitted slope of −0.05, so the
                    // method returns 0.05. The sign flip makes a descending profile come out
                    // positive.
                    gr = -(n * sumxy - sumx * sumy) / ((n * sumx2 - sumx * sumx));
                }
            }

            return gr;
        }

        /// <summary>
        /// Samples elevations along a straight cut through the blade point. It returns Points whose
        /// X is the signed offset from the blade centre and whose Y is the elevation there.
        /// </summary>
        public static List<Point> SampleUnderBlade(this RasterStoreFast raster, Point3DAndHeading bladePoint,
            double implementWidth, double offMapDistanceMeters)
        {
            // Half the implement width in cells, rounded and clamped to 3..31, sets the number of
            // samples on each side. Example: a 4 m implement on 0.5 m cells gives 4, so 9 samples
            // are taken from −2 m to +2 m.
            var steps = Math.Max(3, Math.Min(31, (int)Math.Round(0.5 * implementWidth / raster.CellWidth)));
            // Heading is taken in degrees, and the offset direction is (cos h, −sin h). At heading
            // 0 that is +X (east), and at heading 90 it is −Y.
            var vec = new Vector(Math.Cos(Math.PI / 180 * bladePoint.Heading),
                -Math.Sin(Math.PI / 180 * bladePoint.Heading));
            // Sample spacing is half the width divided by the step count. The outermost samples
            // therefore land exactly at ±half the implement width.
            var dist = 0.5 * implementWidth / steps;
            vec *= dist;
            var pointsUnderBlade = new List<Point>();
            var nullValue = raster.NullValue;
            var pt0 = bladePoint.ToPoint();
            for (int i = -steps; i <= steps; i++)
            {
                // Each sample uses getCurrentRasterValue, which already falls back to the nearest
                // edge node. Only a result equal to the null value is dropped, so the list can
                // have fewer than 2·steps + 1 entries.
                var elev = getCurrentRasterValue(raster, pt0 + i * vec, offMapDistanceMeters);
                if (elev != nullValue)
                {
                    pointsUnderBlade.Add(new Point(i * dist, elev));
                }
            }

            return pointsUnderBlade;
        }

        /// <summary>
        /// Bilinear quad lookup with an off-surface fallback. When the point has no interpolated
        /// value, the nearest edge node's value is used instead.
        /// </summary>
        public static double getCurrentRasterValue(this RasterStoreFast raster, Point utmPoint,
            double offMapDistanceMeters)
        {
            var elev = GetRasterValueClosestQuad(raster, utmPoint.X, utmPoint.Y);
            if (elev == raster.NullValue)
            {
                var gridLoc = GridHelpers.GetGridLocation<double>(raster.Envelope, raster.Grid, utmPoint);
                var nn = raster.EdgesKdTree.NearestNode(gridLoc.X, gridLoc.Y);
                // The distance compares the query point with the map-space centre of the nearest
                // edge cell. Beyond offMapDistanceMeters the node value is raised by 0.1. Example:
                // a limit of 1 m and a node 3 m away holding 50 give 50.1, while a node 0.5 m away
                // gives 50.
                if (GeoCalcs.Distance(utmPoint, GridPoint2UTM(raster, (int)nn.Point.X, (int)nn.Point.Y)) >
                    offMapDistanceMeters)
                {
                    elev = nn.Value + 0.1;
                }
                else
                {
                    elev = nn.Value;
                }
            }

            return elev;
        }

        /// <summary>
        /// Looks up a cell, letting the override dictionary take precedence. When overrideValues is
        /// null or yields no value for (column, row), the grid cell itself is returned. No bounds
        /// check is made here, so callers pass only in-bounds indices.
        /// </summary>
        private static double getGridValueOrOverrideValue(double[,] grid, int column, int row,
            DictionaryQueue<Point<int>, double?>
                overrideValues)
        {
            if (overrideValues != null)
            {
                var key = new Point<int>(column, row);
                var val = overrideValues.ReturnValue(key);
                if (val.HasValue)
                {
                    return (double)val;
                }
            }

            return grid[column, row];
        }

        /// <summary>
        ///     Gets the raster value at the specified position from a RasterStore in UTM space. Utilizing the closest neighbor
        ///     interpolation
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="envelope"></param>
        /// <param name="pixelSize"></param>
        /// <param name="nullValue"></param>
        /// <param name="utmX">X location in UTM</param>
        /// <param name="utmY">Y location in UTM</param>
        /// <returns>double value at x,y location wrapped in a nullable struct.</returns>
        /// <remarks>portions borrowed from:https://stackoverflow.com/questions/8307741/bathymetry-smoothing-algorithm </remarks>
        [Obsolete("Please transition this to GetRasterValueClosestQuad")]
        public static double GetRasterValueClosestTriangle(double[,] grid,
            Rect envelope,
            double pixelSize,
            double nullValue,
            double utmX,
            double utmY,
            DictionaryQueue<Point<int>,
                    double?>
                overrideValues = null)
        {
            // Triangle-based interpolation. The cell containing the point, its diagonal neighbour
            // toward the point and one edge neighbour span a plane, and the point's value is read
            // off that plane. A null grid returns nullValue here, whereas GetRasterValue returns
            // NaN in that case.
            if (grid == null)
            {
                return nullValue;
            }

            // NaN or out-of-envelope points return nullValue. The bounds are inclusive, as in
            // GetRasterValue.
            if (double.IsNaN(utmX)
                || double.IsNaN(utmY)
                || utmX < envelope.X
                || utmX > envelope.X + envelope.Width
                || utmY < envelope.Y
                || utmY > envelope.Y + envelope.Height)
            {
                return nullValue;
            }

            // p0 is the integer cell containing the point, found by GridHelpers' obsolete locator.
            // Every neighbour below is chosen relative to it.
            var p0 = GridHelpers.GetGridLocation_Obsolete<double>(envelope, grid, new Point(utmX, utmY));
            var hitCell = getGridValueOrOverrideValue(grid, p0.X, p0.Y, overrideValues);
            // If the containing cell is null (after overrides), the result is null even when
            // neighbours hold data. Interpolation never starts from an empty cell.
            if (hitCell == nullValue)
            {
                return nullValue;
            }

            // Centre of p0 in map space: west edge plus (column + ½) pixels, and north edge minus
            // (row + ½) pixels. With X = 0, Y = 0, Height = 10, pixel 1 and p0 = (2, 3), the
            // centre is (2.5, 6.5).
            var p0Utm = new Point(envelope.X + p0.X * pixelSize + pixelSize / 2,
                envelope.Y + envelope.Height - p0.Y * pixelSize - pixelSize / 2);
            // dx and dy are the point's offset from that centre. Their signs select the quadrant,
            // and so the neighbours used.
            var dx = utmX - p0Utm.X;
            var dy = utmY - p0Utm.Y;
            if (dx == 0 && dy == 0)
            {
                // found an exact point
                return hitCell;
            }

            Point<int> p1, p2;
            // A point directly north or south of the centre only needs the vertical neighbour.
            // Since rows grow southward, a positive dy (north) means row p0.Y − 1.
            if (dx == 0)
            {
                //NOTE: we needn't check if p1 and p2 are also nulls
                // since neighbouring pixels cannot be both 
                var dir = Math.Sign(dy);
                p1 = new Point<int>(p0.X, p0.Y - dir);
                // If the neighbour is off the grid or null, the containing cell's value is
                // returned unchanged instead of extrapolating.
                if (!GridHelpers.IsInbounds(grid, p1) ||
                    getGridValueOrOverrideValue(grid, p1.X, p1.Y, overrideValues) ==
                    nullValue)
                {
                    return hitCell;
                }

                var p1Utm = new Point(envelope.X + p1.X * pixelSize + pixelSize / 2,
                    envelope.Y + envelope.Height - p1.Y * pixelSize - pixelSize / 2);
                // Linear interpolation along the centre-to-centre segment. With the hit cell at
                // 10, the neighbour at 14 and the point a quarter of the way across, the result is
                // 10 + 0.25 · 4 = 11.
                var relativePositionA = PolyLineUtils.ProportionOfDistanceAlongSegment(p0Utm,
                    p1Utm, new Point(utmX, utmY));
                return hitCell +
                       relativePositionA *
                       (getGridValueOrOverrideValue(grid, p1.X, p1.Y, overrideValues) -
                        hitCell);
            }

            // Horizontal counterpart: the neighbour is the adjacent column on the side of the
            // point, with the same fallback to the hit cell when that neighbour is missing.
            if (dy == 0)
            {
                //NOTE: we needn't check if p1 and p2 are also nulls
                // since neighbouring pixels cannot be both 
                var dir = Math.Sign(dx);
                p1 = new Point<int>(p0.X + dir, p0.Y);
                if (!GridHelpers.IsInbounds(grid, p1) ||
                    getGridValueOrOverrideValue(grid, p1.X, p1.Y, overrideValues) ==
                    nullValue)
                {
                    return hitCell;
                }

                var p1Utm = new Point(envelope.X + p1.X * pixelSize + pixelSize / 2,
                    envelope.Y + envelope.Height - p1.Y * pixelSize - pixelSize / 2);
                var relativePositionA = PolyLineUtils.ProportionOfDistanceAlongSegment(p0Utm,
                    p1Utm, new Point(utmX, utmY));
                return hitCell +
                       relativePositionA *
                       (getGridValueOrOverrideValue(grid, p1.X, p1.Y, overrideValues) -
                        hitCell);
            }

            // General case. p1 is the diagonal neighbour in the point's quadrant: the column moves
            // with the sign of dx and the row against the sign of dy.
            var dirX = Math.Sign(dx);
            var dirY = Math.Sign(dy);
            p1 = new Point<int>(
                p0.X + dirX,
                p0.Y - dirY);
            if (!GridHelpers.IsInbounds(grid, p1) ||
                getGridValueOrOverrideValue(grid, p1.X, p1.Y, overrideValues) == nullValue)
            {
                return hitCell;
            }

            var p1UtmNorm = new Point(envelope.X + p1.X * pixelSize + pixelSize / 2,
                envelope.Y + envelope.Height - p1.Y * pixelSize - pixelSize / 2);
            Point p2Utm;

            // p2 is the edge neighbour along the dominant offset axis: horizontal when |dx| >
            // |dy|, vertical otherwise, so ties go vertical. Together with p0 and the diagonal p1,
            // this picks the half of the quad that holds the point.
            if (Math.Abs(dx) > Math.Abs(dy))
            {
                p2 = new Point<int>(
                    p0.X + dirX,
                    p0.Y);
            }
            else
            {
                p2 = new Point<int>(
                    p0.X,
                    p0.Y - dirY);
            }

            p2Utm = new Point(envelope.X + p2.X * pixelSize + pixelSize / 2,
                envelope.Y + envelope.Height - p2.Y * pixelSize - pixelSize / 2);
            // If either neighbour of the triangle is missing, the method returns the hit cell's
            // value instead of falling back to a line or a different triangle.
            if (!GridHelpers.IsInbounds(grid, p2) ||
                getGridValueOrOverrideValue(grid, p2.X, p2.Y, overrideValues) == nullValue)
            {
                return hitCell;
            }

            // The value comes from the plane through the three cell centres and their values,
            // evaluated at the query point. Overrides apply to every vertex value.
            return PlaneHelpers.ValueOn3PointPlaneByNormal(new Point(utmX, utmY),
                p0Utm, p1UtmNorm, p2Utm,
                hitCell,
                getGridValueOrOverrideValue(grid, p1.X, p1.Y, overrideValues),
                getGridValueOrOverrideValue(grid, p2.X, p2.Y, overrideValues));
        }

        /// <summary>
        /// XYZPoint overload. The point's Z is ignored and the raster surface is interpolated at
        /// its X and Y.
        /// </summary>
        public static double GetRasterValueClosestQuad(this RasterStoreFast raster, XYZPoint pointUtm)
        {
            return GetRasterValueClosestQuad(raster, pointUtm.X, pointUtm.Y);
        }

        public static double GetRasterValueClosestQuad(this RasterStoreFast raster, Point3D pointUtm)
        {
            return GetRasterValueClosestQuad(raster, pointUtm.X, pointUtm.Y);
        }

        /// <summary>
        /// Point overload forwarding to the coordinate form with the extrapolation flag off.
        /// </summary>
        public static double GetRasterValueClosestQuad(this RasterStoreFast raster, Point pointUtm)
        {
            return GetRasterValueClosestQuad(raster, pointUtm.X, pointUtm.Y);
        }

        public static double GetRasterValueClosestQuad(this RasterStoreFast raster, double x_utm, double y_utm,
            bool extraQuarterPixelExtrapolation = false)
        {
            // Unpacks the fast store's grid, envelope and null value so the array-based
            // implementation does the work.
            return GetRasterValueClosestQuad(raster.Grid, raster.Envelope, raster.NullValue, x_utm, y_utm,
                extraQuarterPixelExtrapolation);
        }

        /// <summary>
        /// Bilinear interpolation between the four cell centres around the point. The containing
        /// cell is one corner and the other three lie toward the point's quadrant, so each corner's
        /// weight depends on the point's distance from the cell centres.
        /// </summary>
        public static double GetRasterValueClosestQuad(this double[,] grid, Rect envelope,
            double nullValue, double x_utm, double y_utm, bool extraQuarterPixelExtrapolation = false)
        {
            // GetZ folds both off-grid cells and null cells into a null result. That lets the
            // bilinear helper treat any unusable corner the same way.
            double? GetZ(Point<int> location)
            {
                if (GridHelpers.IsInbounds(grid, location))
                {
                    var z = grid[location.X, location.Y];
                    if (z != nullValue)
                    {
                        return z;
                    }
                }

                return null;
            }

            // A null grid throws with a message instead of returning a sentinel, unlike the older
            // lookups.
            ExceptionHelper.ThrowIfArgNull(grid, nameof(grid), "Cannot interpolate a null grid");
            // Pixel size comes from the envelope width and column count and is used for both axes,
            // so cells are taken to be square.
            var ps = envelope.Width / grid.GetLength(0);
            var hp = 0.5 * ps;
            // Points up to half a pixel beyond the envelope pass this test. Anything farther, or
            // NaN, returns nullValue.
            if (double.IsNaN(x_utm)
                || double.IsNaN(y_utm)
                || x_utm < envelope.X - hp
                || x_utm > envelope.X + envelope.Width + hp
                || y_utm < envelope.Y - hp
                || y_utm > envelope.Y + envelope.Height + hp)
            {
                return nullValue;
            }


            var p0 = GridHelpers.GetGridLocation_Obsolete<double>(envelope, grid, new Point(x_utm, y_utm));
            var p0Elev = GetZ(p0);
            // Centre of the containing cell, using the same west-edge-plus and north-edge-minus
            // arithmetic as GridPoint2UTM.
            var p0Utm_x = envelope.X + p0.X * ps + hp;
            var p0Utm_y = envelope.Y + envelope.Height - p0.Y * ps - hp;
            var dx = x_utm - p0Utm_x;
            var dy = y_utm - p0Utm_y;
            var dist = 0.25 * ps;
            // When the containing cell has no value, the result is nullValue unless
            // extraQuarterPixelExtrapolation is set and the point is at least a quarter pixel from
            // that centre on some axis. Example with 1 m pixels: dx = 0.3, dy = 0.1 continues to
            // interpolate from the neighbours, while dx = 0.1, dy = 0.1 still returns null.
            if (!p0Elev.HasValue)
            {
                if (!extraQuarterPixelExtrapolation || (Math.Abs(dx) < dist && Math.Abs(dy) < dist))
                {
                    return nullValue;
                }
            }

            // Math.Sign gives 0 when the point lies exactly on the centre's row or column line. In
            // that case p1 collapses onto p0 and p3 onto p2, and the zero fractional offset on
            // that axis removes their influence.
            var dirX = Math.Sign(dx);
            var dirY = Math.Sign(dy);
            var p1 = new Point<int>(p0.X + dirX, p0.Y);
            // The vertical neighbour subtracts the sign of dy because row indices increase
            // southward while map Y increases northward.
            var p2 = new Point<int>(p0.X, p0.Y - dirY);
            var p3 = new Point<int>(p0.X + dirX, p0.Y - dirY);
            var p1Elev = GetZ(p1);
            var p2Elev = GetZ(p2);
            var p3Elev = GetZ(p3);

            // Fractional offsets are measured in pixels from the containing cell's centre, so each
            // lies between 0 and about 0.5 inside the grid. Missing corners are passed as null,
            // and a null result from the helper becomes nullValue.
            return PlaneHelpers.ValueOnQuadByBilinearInterpolation(Math.Abs(dx) / ps, Math.Abs(dy) / ps, p0Elev,
                p1Elev, p2Elev, p3Elev) ?? nullValue;
        }


        /// <summary>
        /// Splats a single value onto the up to four cells surrounding a location, using bilinear
        /// weights renormalised over the cells that can receive it. The total weight handed out is
        /// 1, which lets RotateGridConserving preserve sums.
        /// </summary>
        private static void pushRasterValueThroughQuad(double value, Point location,
            double[,] grid, Rect envelope, double pixelSize, double nullValue, bool renormalise = true)
        {
            // A target is valid only if it is on the grid and already holds a non-null value.
            // Cells still at the null sentinel never receive anything, which is why the caller
            // must prepare a footprint first.
            bool ValidZ(Point<int> loc)
            {
                return GridHelpers.IsInbounds(grid, loc) && !(grid[loc.X, loc.Y] == nullValue);
            }

            // Adds the weighted share into a cell. The null branch would overwrite the sentinel
            // instead of adding to it.
            void weightAccum(bool valid, double wt, Point<int> pt)
            {
                if (valid)
                {
                    if (grid[pt.X, pt.Y] == nullValue)
                    {
                        grid[pt.X, pt.Y] = wt * value;
                    }
                    else
                    {
                        grid[pt.X, pt.Y] += wt * value;
                    }
                }
            }

            Trace.Assert(grid != null);
            var hp = 0.5 * pixelSize;
            // Null or NaN values and locations more than half a pixel outside the envelope are
            // dropped without touching the grid.
            if (value == nullValue
                || double.IsNaN(value)
                || double.IsNaN(location.X)
                || double.IsNaN(location.Y)
                || location.X < envelope.X - hp
                || location.X > envelope.X + envelope.Width + hp
                || location.Y < envelope.Y - hp
                || location.Y > envelope.Y + envelope.Height + hp)
            {
                return;
            }

            var p0 = GridHelpers.GetGridLocation_Obsolete<double>(envelope, grid, location);
            var p0Utm_x = envelope.X + p0.X * pixelSize + hp;
            var p0Utm_y = envelope.Y + envelope.Height - p0.Y * pixelSize - hp;
            var dx = location.X - p0Utm_x;
            var dy = location.Y - p0Utm_y;
            var dirX = Math.Sign(dx);
            var dirY = Math.Sign(dy);
            // Offsets from the containing cell's centre in pixel units. These become the bilinear
            // fractions for the four weights.
            var dxP = Math.Abs(dx) / pixelSize;
            var dyP = Math.Abs(dy) / pixelSize;
            var p1 = new Point<int>(p0.X + dirX, p0.Y);
            var p2 = new Point<int>(p0.X, p0.Y - dirY);
            var p3 = new Point<int>(p0.X + dirX, p0.Y - dirY);
            var isValidP0 = ValidZ(p0);
            // A neighbour counts only when the offset along its axis is non-zero. When the
            // location sits on the centre line, the neighbour would be p0 again and would receive
            // a second share.
            var isValidP1 = dirX != 0 && ValidZ(p1);
            var isValidP2 = dirY != 0 && ValidZ(p2);
            var isValidP3 = dirX != 0 && dirY != 0 && ValidZ(p3);
            // Standard bilinear weights. Example with dxP = 0.25, dyP = 0.5 and all four valid:
            // 0.375, 0.125, 0.375, 0.125, which sum to 1.
            var wt0 = isValidP0 ? (1 - dxP) * (1 - dyP) : 0.0;
            var wt1 = isValidP1 ? (dxP) * (1 - dyP) : 0.0;
            var wt2 = isValidP2 ? (1 - dxP) * (dyP) : 0.0;
            var wt3 = isValidP3 ? (dxP) * (dyP) : 0.0;
            // Weights of unusable cells are 0, so the sum falls below 1 and division rescales the
            // rest. If p3 is missing in the example above, the sum is 0.875 and p0 ends up with
            // 0.375 / 0.875 ≈ 0.4286.
            var wtAccum = wt0 + wt1 + wt2 + wt3;
            // No valid cell around the location means the value is discarded instead of being
            // placed elsewhere.
            if (wtAccum <= 0)
            {
                return;
            }

            wt0 /= wtAccum;
            wt1 /= wtAccum;
            wt2 /= wtAccum;
            wt3 /= wtAccum;
            weightAccum(isValidP0, wt0, p0);
            weightAccum(isValidP1, wt1, p1);
            weightAccum(isValidP2, wt2, p2);
            weightAccum(isValidP3, wt3, p3);
        }

        /// <summary>
        /// Rotates a grid about its envelope's (X, Y) corner and resamples it onto a new
        /// axis-aligned grid covering the rotated footprint. WPF's TopLeft is (X, Y), which in this
        /// file's layout is the south-west corner.
        /// </summary>
        public static double[,] RotateGrid(double[,] grid, Rect envelope, double angle,
            double nullValue, out Rect outputRect)
        {
            var xmax = grid.GetLength(0);

            var ymax = grid.GetLength(1);

            var ps = envelope.Width / xmax;
            var tl = envelope.TopLeft;
            // The other three corners are rotated about the pivot. Their bounding box becomes the
            // output envelope.
            var tr = GeoCalcs.RotatePointAroundPoint(new Point(envelope.Left + envelope.Width, envelope.Top), tl,
                angle);
            var bl = GeoCalcs.RotatePointAroundPoint(new Point(envelope.Left, envelope.Top + envelope.Height), tl,
                angle);
            var br = GeoCalcs.RotatePointAroundPoint(
                new Point(envelope.Left + envelope.Width, envelope.Top + envelope.Height), tl, angle);
            var left = Math.Min(tl.X, Math.Min(tr.X, Math.Min(bl.X, br.X)));
            var right = Math.Max(tl.X, Math.Max(tr.X, Math.Max(bl.X, br.X)));
            var bot = Math.Min(tl.Y, Math.Min(tr.Y, Math.Min(bl.Y, br.Y)));
            var top = Math.Max(tl.Y, Math.Max(tr.Y, Math.Max(bl.Y, br.Y)));
            // Output width and height are rounded to whole pixels of the source size. A 10 by 10
            // grid of 1 m cells rotated 45° gives a box about 14.14 m wide, which becomes 14
            // cells.
            outputRect = new Rect(left, bot, Math.Round((right - left) / ps, 0) * ps,
                Math.Round((top - bot) / ps, 0) * ps);
            // Every cell of the new array is written by the loop below, so no null initialisation
            // is needed here.
            var gridOut = new double[(int)Math.Round(outputRect.Width / ps), (int)Math.Round(outputRect.Height / ps)];
            for (var x = 0; x < gridOut.GetLength(0); x++)
            {
                for (var y = 0; y < gridOut.GetLength(1); y++)
                {
                    var pt = GridPoint2UTM(gridOut, outputRect, x, y);
                    // Inverse mapping: each output cell centre is rotated back by −angle into the
                    // source frame and sampled bilinearly. Output cells that fall outside the
                    // source data receive nullValue from the sampler.
                    var pt2 = GeoCalcs.RotatePointAroundPoint(pt, tl, -angle);
                    var err = GetRasterValueClosestQuad(grid, envelope, nullValue, pt2.X, pt2.Y);
                    gridOut[x, y] = err;
                }
            }

            return gridOut;
        }


        /// <summary>
        /// Rotation that conserves totals. Each source cell is rotated forward and its value
        /// distributed into the output with renormalised bilinear weights, so the sum of the values
        /// is kept instead of resampled.
        /// </summary>
        public static double[,] RotateGridConserving(double[,] grid, Rect envelope, double angle,
            double nullValue, out Rect outputRect)
        {
            var xmax = grid.GetLength(0);
            var ymax = grid.GetLength(1);

            var ps = envelope.Width / xmax;
            var tl = envelope.TopLeft;
            var tr = GeoCalcs.RotatePointAroundPoint(new Point(envelope.Left + envelope.Width, envelope.Top), tl,
                angle);
            var bl = GeoCalcs.RotatePointAroundPoint(new Point(envelope.Left, envelope.Top + envelope.Height), tl,
                angle);
            var br = GeoCalcs.RotatePointAroundPoint(
                new Point(envelope.Left + envelope.Width, envelope.Top + envelope.Height), tl, angle);
            var left = Math.Min(tl.X, Math.Min(tr.X, Math.Min(bl.X, br.X)));
            var right = Math.Max(tl.X, Math.Max(tr.X, Math.Max(bl.X, br.X)));
            var bot = Math.Min(tl.Y, Math.Min(tr.Y, Math.Min(bl.Y, br.Y)));
            var top = Math.Max(tl.Y, Math.Max(tr.Y, Math.Max(bl.Y, br.Y)));
            outputRect = new Rect(left, bot, Math.Round((right - left) / ps, 0) * ps,
                Math.Round((top - bot) / ps, 0) * ps);
            // Same bounding box and pixel rounding as RotateGrid, but the output starts filled
            // with the null value, so cells outside the rotated footprint stay null.
            var gridWidth = (int)Math.Round(outputRect.Width / ps);
            var gridHeight = (int)Math.Round(outputRect.Height / ps);
            var gridOut = GridHelpers.InitializeGridWithValue(gridWidth, gridHeight, nullValue);
            for (var x = 0; x < gridOut.GetLength(0); x++)
            {
                for (var y = 0; y < gridOut.GetLength(1); y++)
                {
                    var pt = GridPoint2UTM(gridOut, outputRect, x, y);
                    // First pass: an output cell whose back-rotated centre lands on a non-null
                    // source cell is set to 0. This marks the footprint that
                    // pushRasterValueThroughQuad may add into, since that helper adds only into
                    // cells that are no longer null.
                    var pt2 = GeoCalcs.RotatePointAroundPoint(pt, tl, -angle);
                    var loc = GridHelpers.GetGridLocation_Obsolete<double>(envelope, grid, pt2);
                    if (GridHelpers.IsInbounds(grid, loc) && grid[loc.X, loc.Y] != nullValue)
                    {
                        gridOut[x, y] = 0;
                    }
                }
            }

            // Second pass: every source cell centre is rotated forward and pushed into the zeroed
            // footprint. This pass must come after the first, or every target would still be null
            // and every value would be dropped.
            for (var x = 0; x < xmax; x++)
            {
                for (var y = 0; y < ymax; y++)
                {
                    var pt = GridPoint2UTM(grid, envelope, x, y);
                    var pt2 = GeoCalcs.RotatePointAroundPoint(pt, tl, angle);
                    pushRasterValueThroughQuad(grid[x, y], pt2, gridOut, outputRect, ps, nullValue);
                }
            }


            return gridOut;
        }

        /// <summary>
        /// Fills an existing destination grid in place by sampling a rotated source. Destination
        /// cells already at nullValue act as a mask and are never written.
        /// </summary>
        public static void RotateGridInto(double[,] source, Rect srcEnvelope, ref double[,] dest, Rect destEnvelope,
            double angle,
            double nullValue, bool interpolateMissing = true)
        {
            // A ref parameter cannot be captured by a local function in C#, so the array reference
            // is copied into destTemp for GetSourceValue to use.
            var destTemp = dest;

            // Maps a destination cell centre into the source frame by rotating it about the
            // destination envelope's (X, Y) corner by +angle, then samples the source bilinearly
            // there.
            double GetSourceValue(int x, int y)
            {
                var pt = GridPoint2UTM(destTemp, destEnvelope, x, y);
                var pt2 = GeoCalcs.RotatePointAroundPoint(pt, destEnvelope.TopLeft, angle);
                return GetRasterValueClosestQuad(source, srcEnvelope, nullValue, pt2.X, pt2.Y);
            }

            var xmax = dest.GetLength(0);

            for (int x = 0; x < dest.GetLength(0); x++)
            {
                for (int y = 0; y < dest.GetLength(1); y++)
                {
                    // Only cells that currently hold data are refilled. A source sample that comes
                    // back null leaves the cell as it was unless the neighbour averaging below
                    // finds a value.
                    if (dest[x, y] != nullValue)
                    {
                        var val = GetSourceValue(x, y);
                        if (val != nullValue)
                        {
                            dest[x, y] = val;
                        }
                        else if (interpolateMissing)
                        {
                            var mean = 0.0;
                            var n = 0;
                            if (x > 0)
                            {
                                val = GetSourceValue(x - 1, y);
                                if (val != nullValue)
                                {
                                    mean += val;
                                    n++;
                                }
                            }

                            if (x < xmax - 1)
                            {
                                val = GetSourceValue(x + 1, y);
                                if (val != nullValue)
                                {
                                    mean += val;
                                    n++;
                                }
                            }

                            if (y > 0)
                            {
                                val = GetSourceValue(x, y + 1);
                                if (val != nullValue)
                                {
                                    mean += val;
                                    n++;
                                }
                            }

                            if (y < dest.GetLength(1) - 1)
                            {
                                val = GetSourceValue(x, y - 1);
                                if (val != nullValue)
                                {
                                    mean += val;
                                    n++;
                                }
                            }

                            if (n > 0)
                            {
                                dest[x, y] = mean / n;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     bilinear interpolation with the 4 nearest grid cells weighted by relative distance of the sample
        ///     should only be used when both the location and grid data are velocity field data. otherwise use closest triangle
        /// </summary>
        /// <param name="rasterStore"></param>
        /// <param name="location"></param>
        /// <returns></returns>
        [Obsolete]
        public static double GetRasterValueBilinearDistanceWeighted<T>(T rasterStore,
            Point location)
            where T : RasterStore, new()
        {
            // Wrapper that returns NaN for a null store and forwards the grid, envelope, cell
            // width and null value to the array overload.
            if (rasterStore == null)
            {
                return double.NaN;
            }
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();

            return GetRasterValueBilinearDistanceWeighted(grid, rasterStore.Envelope,
                rasterStore.CellWidth, rasterStore.NullValue, location.X, location.Y);
        }

        /// <summary>
        ///     bilinear interpolation with the 4 nearest grid cells weighted by relative distance of the sample
        ///     should only be used when both the location and grid data are velocity field data. otherwise use
        ///     GetRasterValueClosestTriangle
        /// </summary>
        /// <param name="rasterStore"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        [Obsolete]
        public static double GetRasterValueBilinearDistanceWeighted<T>(T rasterStore,
            double x, double y)
            where T : RasterStore, new()
        {
            // Coordinate overload with the same NaN-for-null-store rule as the Point form.
            if (rasterStore == null)
            {
                return double.NaN;
            }
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();

            return GetRasterValueBilinearDistanceWeighted(grid, rasterStore.Envelope,
                rasterStore.CellWidth, rasterStore.NullValue, x, y);
        }

        [Obsolete]
        public static double GetRasterValueBilinearDistanceWeighted(double[,] grid,
            Rect envelope,
            double pixelSize,
            double nullValue,
            double x,
            double y)
        {
            // Inverse-distance weighting over the containing cell and its three neighbours toward
            // the point. A null grid gives NaN, and NaN or outside points give nullValue.
            if (grid == null)
            {
                return double.NaN;
            }

            if (double.IsNaN(x)
                || double.IsNaN(y)
                || x < envelope.X
                || x > envelope.X + envelope.Width
                || y < envelope.Y
                || y > envelope.Y + envelope.Height)
            {
                return nullValue;
            }

            var maxColumns = grid.GetLength(0);
            var maxRows = grid.GetLength(1);
            var column = (int)Math.Floor((maxColumns) * (x - envelope.X) / envelope.Width);
            if (column >= maxColumns)
            {
                column = maxColumns - 1;
            }

            var row = maxRows - (int)Math.Ceiling(Math.Round(maxRows * (y - envelope.Y) / envelope.Height, 6));
            if (row >= maxRows)
            {
                row = maxRows - 1;
            }

            var locations = new List<Point>(4);
            var values = new List<double>(4);
            // Centre of the containing cell in map space. The neighbour positions below are offset
            // from it by whole pixels.
            var initialPoint = new Point(envelope.X + column * pixelSize + pixelSize / 2,
                envelope.Y + envelope.Height - row * pixelSize - pixelSize / 2);
            var gridValue = grid[column, row];
            // Interpolation needs a value at the containing cell. If that cell is null, the
            // sentinel is returned even when neighbours hold data.
            if (gridValue == nullValue)
            {
                return gridValue; //raster won't proceed without a center sample
            }

            locations.Add(initialPoint);
            values.Add(gridValue);
            // The step goes toward the point's side of the centre. On a tie (x exactly at the
            // centre) it goes west, and likewise south for y.
            var xSign = x <= initialPoint.X ? -1 * pixelSize : pixelSize;
            var ySign = y <= initialPoint.Y ? -1 * pixelSize : pixelSize;
            double val;
            //neighbor 1
            val = GetRasterValue(grid, envelope, nullValue, initialPoint.X + xSign, initialPoint.Y);
            if (val != nullValue)
            {
                locations.Add(new Point(initialPoint.X + xSign, initialPoint.Y));
                values.Add(val);
            }

            //neighbor 2
            val = GetRasterValue(grid, envelope, nullValue, initialPoint.X, initialPoint.Y + ySign);
            if (val != nullValue)
            {
                locations.Add(new Point(initialPoint.X, initialPoint.Y + ySign));
                values.Add(val);
            }

            //neighbor 3
            val = GetRasterValue(grid, envelope, nullValue, initialPoint.X + xSign, initialPoint.Y + ySign);
            if (val != nullValue)
            {
                locations.Add(new Point(initialPoint.X + xSign, initialPoint.Y + ySign));
                values.Add(val);
            }

            if (locations.Count == 0)
            {
                return nullValue;
            }

            // With only the centre available, its value is returned without weighting.
            if (locations.Count == 1)
            {
                return values[0];
            }

            var sum = 0.0;
            var distances = new List<double>(4);
            for (var index = 0; index < locations.Count; index++)
            {
                // Weights are 1 / distance. A sample at distance 0 is returned directly, which
                // avoids dividing by zero.
                var distance = GeoCalcs.Distance(new Point(x, y), locations[index]);
                if (distance == 0)
                    return values[index];
                distances.Add(1d / distance);
                sum += 1d / distance;
            }

            // Weighted mean. Example: a centre of 10 at 0.2 m and a neighbour of 20 at 0.8 m have
            // weights 5 and 1.25, giving (50 + 25) / 6.25 = 12.
            var output = 0.0;
            for (var i = 0; i < locations.Count; i++)
            {
                output += values[i] * distances[i] / sum;
            }

            return output;
        }

        /// <summary>
        ///     Uses a bounded linear regression of grid cells head on to current heading
        /// </summary>
        /// <param name="here">current point projected in UTM</param>
        /// <param name="gridLayer"></param>
        /// <param name="headingInDegrees">heading to go find values on to bound regression</param>
        /// <param name="maxDistance">max distance to regress the found values.</param>
        /// <returns></returns>
        public static double GetRasterValueInlineRegressionWeighted(SerializableGridLayer gridLayer, Point here,
            double headingInDegrees,
            double maxDistance)
        {
            // Estimates the value at a point by fitting a line through cells sampled forward and
            // backward along a heading. The fitted line's intercept at the point is returned. A
            // missing layer or grid yields NaN.
            var grid = gridLayer?.Grid;
            if (grid == null)
            {
                return double.NaN;
            }

            var envelope = gridLayer.Envelope;
            var pixelSize = gridLayer.PixelSize;
            var nullValue = gridLayer.NullValue;
            if (double.IsNaN(here.X)
                || double.IsNaN(here.Y)
                || here.X < envelope.X
                || here.X > envelope.X + envelope.Width
                || here.Y < envelope.Y
                || here.Y > envelope.Y + envelope.Height)
            {
                //raster off extents or 3d point isn't which means there is no datum to rotate resulting cut out fill
                return nullValue;
            }

            var maxColumns = grid.GetLength(0);
            var maxRows = grid.GetLength(1);
            // Same column and row mapping as GetRasterValue, used only to check that the point's
            // own cell holds data.
            var currentSurfaceColumn = (int)Math.Floor(maxColumns * (here.X - envelope.X) / envelope.Width);
            if (currentSurfaceColumn >= maxColumns)
            {
                currentSurfaceColumn = maxColumns - 1;
            }

            var currentSurfaceRow = maxRows -
                                    (int)Math.Ceiling(Math.Round(maxRows * (here.Y - envelope.Y) / envelope.Height, 6));
            if (currentSurfaceRow >= maxRows)
            {
                currentSurfaceRow = maxRows - 1;
            }

            var currentSurfaceHeight = grid[currentSurfaceColumn, currentSurfaceRow];
            // If the point's own cell is null, the sentinel is returned and no regression is
            // attempted.
            if (currentSurfaceHeight == nullValue)
            {
                return currentSurfaceHeight; //raster won't proceed without a center sample
            }

            // Spacing along the heading so that each step reaches about one new cell: pixel / cos
            // of the angle to the nearest grid axis. For 1 m pixels: headings 0 and 90 give 1,
            // headings 30 and 60 give ≈ 1.155, and 45 gives ≈ 1.414.
            var inlinePixelSize = headingInDegrees % 90 == 0
                ? pixelSize
                : headingInDegrees % 90 > 45
                    ? pixelSize / Math.Cos(UnitConversions.Deg2Rad(90 - headingInDegrees % 90))
                    : pixelSize / Math.Cos(UnitConversions.Deg2Rad(headingInDegrees % 90));
            // The fit is seeded with the point's own value at signed distance 0. Samples ahead get
            // positive distances and samples behind get negative ones.
            var locationElevationPairs = new List<Point>() { new Point(0, currentSurfaceHeight) };
            var normalPath = GeoCalcs.HeadingVector(headingInDegrees, 1);

            //add outer pairs
            double gridVal;
            var horizon = 0.0;
            // Horizon runs from 0 up to maxDistance inclusive. At horizon 0 both lookups hit the
            // point itself, so its value enters the fit three times in total.
            while (horizon <= maxDistance)
            {
                gridVal = GetRasterValue(gridLayer, here + horizon * normalPath);
                // Samples are dropped when they are NaN or the sentinel, which is how
                // GetRasterValue reports off-grid positions and null cells.
                if (!(double.IsNaN(gridVal) || gridVal == nullValue))
                {
                    locationElevationPairs.Add(new Point(horizon, gridVal));
                }

                gridVal = GetRasterValue(gridLayer, here - horizon * normalPath);
                if (!(double.IsNaN(gridVal) || gridVal == nullValue))
                {
                    locationElevationPairs.Add(new Point(-horizon, gridVal));
                }

                horizon += inlinePixelSize;
            }

            // The intercept of elevation against signed distance is the fitted value at distance
            // 0, which is the query point.
            return new LinearBestFitParams(locationElevationPairs, 0).Intercept;
        }

        /// <summary>
        /// Null raster throws. Otherwise the grid cell containing the point is returned using the
        /// obsolete locator, which takes the grid itself for sizing.
        /// </summary>
        public static Point<int> UTM2GridPoint_Obsolete(this RasterStoreFast raster, Point utmPoint)
        {
            if (raster == null)
            {
                throw new ArgumentNullException(nameof(raster));
            }

            return GridHelpers.GetGridLocation_Obsolete<double>(raster.Envelope, raster.Grid, utmPoint);
        }

        /// <summary>
        /// Newer conversion that sizes cells from CellWidth alone instead of reading the grid. The
        /// two UTM2GridPoint forms may therefore differ on non-square rasters.
        /// </summary>
        public static PoInt UTM2GridPoint(RasterStoreFast raster, Point utmPoint)
        {
            ExceptionHelper.ThrowIfArgNull(raster, nameof(raster));
            return GridHelpers.GetGridLocation(raster.Envelope, raster.CellWidth, utmPoint);
        }

        /// <summary>
        /// XYZPoint form. Only the horizontal position is converted, and null raster input throws.
        /// </summary>
        public static PoInt UTM2GridPoint(RasterStoreFast raster, XYZPoint point)
        {
            if (raster == null)
            {
                throw new ArgumentNullException(nameof(raster));
            }

            return GridHelpers.GetGridLocation(raster.Envelope, raster.CellWidth, point.ToPoint());
        }

        /// <summary>
        /// Forwards a PoInt's column and row to the integer overload. The result is that cell's
        /// centre in map space.
        /// </summary>
        public static Point GridPoint2UTM<T>(this T rasterStore, PoInt point)
            where T : RasterStore, new()
        {
            return GridPoint2UTM(rasterStore, point.X, point.Y);
        }

        public static Point GridPoint2UTM<T>(this T rasterStore, Point<int> point)
            where T : RasterStore, new()
        {
            return GridPoint2UTM(rasterStore, point.X, point.Y);
        }

        /// <summary>
        /// Cell centre in map space. Example: envelope X = 1000, Y = 2000, Height = 50 with 10 by
        /// 10 cells; column 2, row 1 gives (1000 + 20 + 5, 2000 + 50 − 10 − 5) = (1025, 2035).
        /// </summary>
        public static Point GridPoint2UTM<T>(this T rasterStore, int x, int y)
            where T : RasterStore, new()
        {
            var deltaCellWidth = rasterStore.CellWidth;
            var deltaCellHeight = rasterStore.CellHeight;
            var coordx = rasterStore.Envelope.X + x * deltaCellWidth + deltaCellWidth / 2;
            var coordy = rasterStore.Envelope.Y + rasterStore.Envelope.Height - y * deltaCellHeight -
                         deltaCellHeight / 2;
            return new Point(coordx, coordy);
        }

        /// <summary>
        /// Cell width and height are derived from the envelope and the array dimensions, so
        /// non-square cells are handled here.
        /// </summary>
        public static Point GridPoint2UTM(double[,] grid, Rect envelope, int x, int y)
        {
            return GridPoint2UTM(envelope.Width / grid.GetLength(0), envelope.Height / grid.GetLength(1),
                envelope.X, envelope.Y, envelope.Width, envelope.Height, x, y);
        }

        /// <summary>
        /// Obsolete alias that forwards unchanged to GridPoint2UTM.
        /// </summary>
        [Obsolete("Renamed to GridPoint2UTM")]
        public static Point GetRasterLocation(double[,] grid, Rect envelope, int x, int y)
        {
            return GridPoint2UTM(grid, envelope, x, y);
        }

        [Obsolete("Renamed to GridPoint2UTM")]
        public static Point GetRasterLocation(double cellWidthInMeters, double cellHeightInMeters, Rect envelope, int x,
            int y)
        {
            return GridPoint2UTM(cellWidthInMeters, cellHeightInMeters, envelope, x, y);
        }

        /// <summary>
        /// Envelope-based overload that unpacks the Rect for the core calculation.
        /// </summary>
        public static Point GridPoint2UTM(double cellWidthInMeters, double cellHeightInMeters, Rect envelope, int x,
            int y)
        {
            return GridPoint2UTM(cellWidthInMeters, cellHeightInMeters,
                envelope.X, envelope.Y, envelope.Width, envelope.Height, x, y);
        }

        public static Point GridPoint2UTM(double cellWidthInMeters, double cellHeightInMeters, Rect envelope,
            Point<int> point)
        {
            return GridPoint2UTM(cellWidthInMeters, cellHeightInMeters,
                envelope.X, envelope.Y, envelope.Width, envelope.Height, point.X, point.Y);
        }

        /// <summary>
        ///     Convert a points row and column in grid space to its UTM coordinates
        /// </summary>
        /// <param name="cellWidthInMeters">The width of the cell in meters</param>
        /// <param name="cellHeightInMeters">The height of the cell in meters</param>
        /// <param name="envelopeMinimumX">The lowest Northing of the envelope</param>
        /// <param name="envelopeMinimumY">The lowest Easting of the envelope</param>
        /// <param name="envelopeWidth">The Easting length of the envelope</param>
        /// <param name="envelopeHeight">The Northing length of the envelope</param>
        /// <param name="x">The column of the point to convert to UTM</param>
        /// <param name="y">The row of the point to convert to UTM</param>
        /// <returns>Coordinates of point in UTM as a windows point</returns>
        public static Point GridPoint2UTM(double cellWidthInMeters, double cellHeightInMeters,
            double envelopeMinimumX, double envelopeMinimumY,
            double envelopeWidth, double envelopeHeight,
            int x, int y)
        {
            // envelopeMinimumX is the west edge that the column offset is added to.
            // envelopeMinimumY + envelopeHeight is the north edge that the row offset is
            // subtracted from, which is why row 0 is the northernmost.
            var coordx = envelopeMinimumX + x * cellWidthInMeters + cellWidthInMeters / 2;
            var coordy = envelopeMinimumY + envelopeHeight - y * cellHeightInMeters - cellHeightInMeters / 2;
            return new Point(coordx, coordy);
        }

        /// <summary>
        ///     Grid Location to 3d Problem if surface cell is null
        /// </summary>
        /// <param name="rasterStore"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static Point3D? GridPointTo3dUTM<T>(T rasterStore, int x, int y)
            where T : RasterStore, new()
        {
            // Looks up the cell centre's value through the nullable lookup. A null result comes
            // back as null instead of a 3-D point with a sentinel height.
            var utmPoint = GridPoint2UTM(rasterStore, x, y);
            var elev = GetRasterValue(rasterStore, utmPoint);

            if (!elev.HasValue)
            {
                return null;
            }

            return utmPoint.To3D(elev.Value);
        }

        /// <summary>
        /// An envelope is acceptable only if the cell size passes GridHelpers' check and X, Y,
        /// width and height are all exact multiples of the pixel size. Example with 0.5: a width of
        /// 100 passes, an X of 1000.25 fails.
        /// </summary>
        public static bool EnvelopeIsAcceptable(Rect envelope, double pixelSize)
        {
            if (GridHelpers.GridCellSizeIsAcceptable(pixelSize) == false)
            {
                return false;
            }


            // The remainder must be exactly zero. There is no tolerance, so any fractional
            // mismatch in a coordinate rejects the envelope.
            if (envelope.Width % pixelSize != 0)
            {
                return false;
            }


            if (envelope.Height % pixelSize != 0)
            {
                return false;
            }


            if (envelope.X % pixelSize != 0)
            {
                return false;
            }


            if (envelope.Y % pixelSize != 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        ///     Trims all the blank rows and columns off the top, bottom, left, and right of the file
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore"></param>
        /// <returns></returns>
        public static T TrimNullValues<T>(this T rasterStore) where T : RasterStore, new()
        {
            // Applies the four trims in the order top, bottom, left, right. Each step returns
            // either the same instance (nothing to trim) or a new store. A grid that is null
            // everywhere loses all its rows in the first step.
            return TrimNullValuesRight(TrimNullValuesLeft(TrimNullValuesBottom(TrimNullValuesTop(rasterStore))));
        }

        /// <summary>
        ///     Trims the blank rows off the top of the rasterStore
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore"></param>
        /// <returns></returns>
        public static T TrimNullValuesTop<T>(T
            rasterStore) where T : RasterStore, new()
        {
            //trim top
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var numCols = rasterStore.ColumnCount;
            var numRows = rasterStore.RowCount;
            var nullValue = rasterStore.NullValue;
            var numberOfEmptyRowsAtTheTop = 0;
            var foundData = false;
            // Rows are scanned from the north edge. The first row with any non-null cell stops the
            // count, so only the leading run of empty rows is removed.
            for (var row = 0; row < numRows; row++)
            {
                for (var column = 0; column < numCols; column++)
                {
                    if (grid[column, row] != nullValue)
                    {
                        foundData = true;
                        break;
                    }
                }

                if (foundData)
                {
                    break;
                }

                numberOfEmptyRowsAtTheTop++;
            }

            if (numberOfEmptyRowsAtTheTop > 0)
            {
                // The surviving rows are copied up by the trimmed count, so the old row k becomes
                // row k − trimmed.
                var updatedGrid = new double[numCols, numRows - numberOfEmptyRowsAtTheTop];
                for (var column = 0; column < numCols; column++)
                {
                    for (var row = 0; row < numRows - numberOfEmptyRowsAtTheTop; row++)
                    {
                        updatedGrid[column, row] = grid[column, row + numberOfEmptyRowsAtTheTop];
                    }
                }

                // Removing rows at the north keeps the south edge Y and shrinks only the height,
                // by trimmed rows times the cell height.
                var rect = new Rect(rasterStore.Envelope.X, rasterStore.Envelope.Y, rasterStore.Envelope.Width,
                    rasterStore.Envelope.Height - numberOfEmptyRowsAtTheTop * rasterStore.CellHeight);
                // A new T is built with an explicit property list. Properties not listed here,
                // such as Comments, Description and ZeroCutFillRange, keep T's defaults instead of
                // the source's values.
                T layer = new()
                {
                    RasterDataType = rasterStore.RasterDataType,
                    RasterName = rasterStore.RasterName,
                    Envelope = rect,
                    NullValue = rasterStore.NullValue,
                    UTMNS = rasterStore.UTMNS,
                    UTMZone = rasterStore.UTMZone,
                    ContinuousColorTable = rasterStore.ContinuousColorTable,
                    ColorTableList = rasterStore.ColorTableList,
                    DataIndex = rasterStore.DataIndex,
                    DataUnits = rasterStore.DataUnits,
                };
                layer.SetGrid(updatedGrid);
                return layer;
            }

            return rasterStore;
        }

        /// <summary>
        ///     Trims the blank rows off the bottom of the rasterStore
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore"></param>
        /// <returns></returns>
        public static T TrimNullValuesBottom<T>(T
            rasterStore) where T : RasterStore, new()
        {
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var numCols = rasterStore.ColumnCount;
            var numRows = rasterStore.RowCount;
            var nullValue = rasterStore.NullValue;
            var numberOfEmptyRowsAtTheBottom = 0;
            var foundData = false;
            // Scans upward from the southernmost row, counting the trailing run of empty rows.
            for (var row = numRows - 1; row >= 0; row--)
            {
                for (var column = 0; column < numCols; column++)
                {
                    if (grid[column, row] != nullValue)
                    {
                        foundData = true;
                        break;
                    }
                }

                if (foundData)
                {
                    break;
                }

                numberOfEmptyRowsAtTheBottom++;
            }

            if (numberOfEmptyRowsAtTheBottom > 0)
            {
                var updatedGrid = new double[numCols, numRows - numberOfEmptyRowsAtTheBottom];
                for (var column = 0; column < numCols; column++)
                {
                    for (var row = 0; row < numRows - numberOfEmptyRowsAtTheBottom; row++)
                    {
                        // Rows from the north are kept in place, so no index shift is needed.
                        updatedGrid[column, row] = grid[column, row];
                    }
                }

                // Removing rows at the south moves Y north by the trimmed rows times the cell
                // height, with the height reduced by the same amount.
                var rect = new Rect(rasterStore.Envelope.X,
                    rasterStore.Envelope.Y + numberOfEmptyRowsAtTheBottom * rasterStore.CellHeight,
                    rasterStore.Envelope.Width,
                    rasterStore.Envelope.Height - numberOfEmptyRowsAtTheBottom * rasterStore.CellHeight);
                T layer = new()
                {
                    RasterDataType = rasterStore.RasterDataType,
                    RasterName = rasterStore.RasterName,
                    Envelope = rect,
                    NullValue = rasterStore.NullValue,
                    UTMNS = rasterStore.UTMNS,
                    UTMZone = rasterStore.UTMZone,
                    ContinuousColorTable = rasterStore.ContinuousColorTable,
                    ColorTableList = rasterStore.ColorTableList,
                    DataIndex = rasterStore.DataIndex,
                    DataUnits = rasterStore.DataUnits,
                };
                layer.SetGrid(updatedGrid);
                return layer;
            }

            return rasterStore;
        }

        /// <summary>
        ///     Trims the blank rows off the Left of the rasterStore
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore"></param>
        /// <returns></returns>
        public static T TrimNullValuesLeft<T>(T
            rasterStore) where T : RasterStore, new()
        {
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var numCols = rasterStore.ColumnCount;
            var numRows = rasterStore.RowCount;
            var nullValue = rasterStore.NullValue;
            var numberOfEmptyRowsAtTheLeft = 0;
            var foundData = false;
            // Scans columns from the west. The counter counts empty columns despite its name.
            for (var column = 0; column < numCols; column++)
            {
                for (var row = 0; row < numRows; row++)
                {
                    if (grid[column, row] != nullValue)
                    {
                        foundData = true;
                        break;
                    }
                }

                if (foundData)
                {
                    break;
                }

                numberOfEmptyRowsAtTheLeft++;
            }

            if (numberOfEmptyRowsAtTheLeft > 0)
            {
                var updatedGrid = new double[numCols - numberOfEmptyRowsAtTheLeft, numRows];
                for (var column = 0; column < numCols - numberOfEmptyRowsAtTheLeft; column++)
                {
                    for (var row = 0; row < numRows; row++)
                    {
                        updatedGrid[column, row] = grid[column + numberOfEmptyRowsAtTheLeft, row];
                    }
                }

                // Dropping western columns moves X east by the trimmed columns times the cell
                // width and narrows the width to match.
                var rect = new Rect(rasterStore.Envelope.X + numberOfEmptyRowsAtTheLeft * rasterStore.CellWidth,
                    rasterStore.Envelope.Y, rasterStore.Envelope.Width - numberOfEmptyRowsAtTheLeft * rasterStore.CellWidth
                    , rasterStore.Envelope.Height);
                T layer = new()
                {
                    RasterDataType = rasterStore.RasterDataType,
                    RasterName = rasterStore.RasterName,
                    Envelope = rect,
                    NullValue = rasterStore.NullValue,
                    UTMNS = rasterStore.UTMNS,
                    UTMZone = rasterStore.UTMZone,
                    ContinuousColorTable = rasterStore.ContinuousColorTable,
                    ColorTableList = rasterStore.ColorTableList,
                    DataIndex = rasterStore.DataIndex,
                    DataUnits = rasterStore.DataUnits,
                };
                layer.SetGrid(updatedGrid);

                return layer;
            }

            return rasterStore;
        }

        /// <summary>
        ///     Trims the blank rows off the right of the rasterStore
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore"></param>
        /// <returns></returns>
        public static T TrimNullValuesRight<T>(T
            rasterStore) where T : RasterStore, new()
        {
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var numCols = rasterStore.ColumnCount;
            var numRows = rasterStore.RowCount;
            var nullValue = rasterStore.NullValue;
            var numberOfEmptyRowsAtTheRight = 0;
            var foundData = false;
            // Scans from the easternmost column inward. Trimming keeps X and only narrows the
            // width.
            for (var column = numCols - 1; column >= 0; column--)
            {
                for (var row = 0; row < numRows; row++)
                {
                    if (grid[column, row] != nullValue)
                    {
                        foundData = true;
                        break;
                    }
                }

                if (foundData)
                {
                    break;
                }

                numberOfEmptyRowsAtTheRight++;
            }

            if (numberOfEmptyRowsAtTheRight > 0)
            {
                var updatedGrid = new double[numCols - numberOfEmptyRowsAtTheRight, numRows];
                for (var column = 0; column < numCols - numberOfEmptyRowsAtTheRight; column++)
                {
                    for (var row = 0; row < numRows; row++)
                    {
                        updatedGrid[column, row] = grid[column, row];
                    }
                }

                var rect = new Rect(rasterStore.Envelope.X, rasterStore.Envelope.Y,
                    rasterStore.Envelope.Width - numberOfEmptyRowsAtTheRight * rasterStore.CellWidth,
                    rasterStore.Envelope.Height);
                T layer = new()
                {
                    RasterDataType = rasterStore.RasterDataType,
                    RasterName = rasterStore.RasterName,
                    Envelope = rect,
                    NullValue = rasterStore.NullValue,
                    UTMNS = rasterStore.UTMNS,
                    UTMZone = rasterStore.UTMZone,
                    ContinuousColorTable = rasterStore.ContinuousColorTable,
                    ColorTableList = rasterStore.ColorTableList,
                    DataIndex = rasterStore.DataIndex,
                    DataUnits = rasterStore.DataUnits,
                };
                layer.SetGrid(updatedGrid);

                return layer;
            }

            return rasterStore;
        }

        /// <summary>
        ///     Clones a new RasterStore without the grid
        /// </summary>
        /// <param name="rasterStore"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        [Obsolete("Use Clone instead")]
        public static T CloneRasterStore<T>(this T rasterStore) where T : RasterStore, new()
        {
            // Obsolete wrapper that forwards to the generic Clone without a replacement grid.
            return Clone<T>(rasterStore);
        }

        /// <summary>
        ///     Clones a new RasterStoreFast without the grid
        /// </summary>
        [Obsolete("Use RasterStoreFast.Clone instead")]
        public static RasterStoreFast Clone(this RasterStoreFast rasterStore)
        {
            // Binds to RasterStoreFast's own Clone, since C# picks an applicable instance method
            // before an extension method, so this wrapper does not call itself.
            return rasterStore.Clone();
        }

        /// <summary>
        /// Copies metadata into a new T. A null store returns null. The optional grid argument,
        /// when given, is used instead of the source's grid.
        /// </summary>
        public static T Clone<T>(this T rasterStore, double[,] grid = null) where T : RasterStore, new()
        {
            if (rasterStore == null)
            {
                return null;
            }

            T clone1 = new()
            {
                RasterDataType = rasterStore.RasterDataType,
                RasterName = rasterStore.RasterName,
                NullValue = rasterStore.NullValue,
                UTMNS = rasterStore.UTMNS,
                UTMZone = rasterStore.UTMZone,
                Comments = rasterStore.Comments,
                Description = rasterStore.Description,
                DataUnits = rasterStore.DataUnits,
                DataIndex = rasterStore.DataIndex,
                ColorTableList = rasterStore.ColorTableList,
                Envelope = new Rect(rasterStore.Envelope.X, rasterStore.Envelope.Y, rasterStore.Envelope.Width,
                    rasterStore.Envelope.Height),
                ContinuousColorTable = rasterStore.ContinuousColorTable,
                ZeroCutFillRange = rasterStore.ZeroCutFillRange
            };
            // Grid precedence: the explicit argument first, then the fast store's Grid property,
            // then GetGrid.
            clone1.SetGrid((grid ?? ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid()));
            return clone1;
        }

        /// <summary>
        ///     Pads a rasterstore surface out with nulls to make it at least as large as a new envelope
        /// </summary>
        /// <param name="raster"></param>
        /// <param name="newEnvelope"></param>
        /// <returns></returns>
        public static T GetPaddedSurface<T>(T raster, Rect newEnvelope) where T : RasterStore, new()
        {
            // Re-grids a raster onto a larger envelope, filling cells not covered by the old data
            // with nulls. A null raster or an envelope that does not contain the old one throws.
            if (raster == null)
            {
                throw new ArgumentNullException(nameof(raster));
            }

            if (!newEnvelope.Contains(raster.Envelope))
            {
                throw new ArgumentOutOfRangeException(nameof(newEnvelope), @"new envelope isn't larger than the old one");
            }

            var nullValue = raster.NullValue;
            var cellWidth = raster.CellWidth;
            var cellHeight = raster.CellHeight;
            // Dimensions are truncated, so the new envelope should be a whole number of cells wide
            // and high for the grid to cover it completely.
            var columns = (int)(newEnvelope.Width / cellWidth);
            var rows = (int)(newEnvelope.Height / cellHeight);

            var grid = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);

            var oldGrid = ((raster as RasterStoreFast)?.Grid) ?? raster.GetGrid();
            var oldEnvelope = raster.Envelope;

            for (var x = 0; x < raster.ColumnCount; x++)
            {
                for (var y = 0; y < raster.RowCount; y++)
                {
                    // Only non-null old cells are transferred. Every other cell of the new grid
                    // keeps the null fill.
                    if (oldGrid[x, y] != nullValue)
                    {
                        var curUtm = GridPoint2UTM(oldGrid, oldEnvelope, x, y);
                        // Each old cell centre is placed into the new cell that contains it, and
                        // the new cell's centre is then sampled from the old grid. When the
                        // envelopes align on whole cells the centres match, and the triangle
                        // lookup returns the exact old value. Example: old X = 100, new X = 90, 10
                        // m cells, so old column 0 becomes new column 1.
                        var fullGridLocation = GridHelpers.GetGridLocation(newEnvelope, cellWidth, curUtm);
                        var utm = GridPoint2UTM(grid, newEnvelope, fullGridLocation.X, fullGridLocation.Y);
                        
                        grid[fullGridLocation.X, fullGridLocation.Y] = GetRasterValueClosestTriangle(oldGrid,
                            oldEnvelope, cellWidth, nullValue, utm.X, utm.Y);
                    }
                }
            }

            // The result is a clone carrying the padded grid. The envelope is assigned after
            // cloning, because Clone copies the old envelope.
            var result = raster.Clone(grid);
            result.Envelope = newEnvelope;
            return result;
        }

        /// <summary>
        ///     Takes an existing RasterStore and mergecombines it with another RasterStore mapping one set of values to another
        /// </summary>
        public static T MapRasterStoreZValues<T>(T
                rasterStore,
            Dictionary<double, double> pairs) where T : RasterStore, new()
        {
            // The variables named for rows hold the column count and the first array index walks
            // columns, so the loops still match the [column, row] layout.
            var numberOfRows = rasterStore.ColumnCount;
            var numberOfCols = rasterStore.RowCount;
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var nullvalue = rasterStore.NullValue;
            for (var row = 0; row < numberOfRows; row++)
            {
                for (var column = 0; column < numberOfCols; column++)
                {
                    // Every non-null value is replaced through the dictionary. A value that is not
                    // a key makes the indexer throw KeyNotFoundException partway through, leaving
                    // the grid partly remapped.
                    if (grid[row, column].CompareTo(nullvalue) != 0)
                    {
                        grid[row, column] = pairs[grid[row, column]];
                    }
                }
            }

            // The grid was changed in place, and the same array is handed back through SetGrid on
            // the same store.
            rasterStore.SetGrid(grid);
            return rasterStore;
        }

        /// <summary>
        ///     Overlays two RasterStore Layers and creates a union layer
        /// </summary>
        /// <param name="rasterStore1">Target RasterStore</param>
        /// <param name="rasterStore2">RasterStore to overlay</param>
        /// <param name="combinedZoneValues"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T CreateUnionLayer<T>(T
            rasterStore1, T rasterStore2, ref SortedList<int, Point> combinedZoneValues)
            where T : RasterStore, new()
        {
            // combinedZoneValues is always replaced with a new list, so callers get an empty list
            // when either input is null or the layers do not overlap. In those cases the result is
            // default.
            T unionRasterStore = default;
            combinedZoneValues = new SortedList<int, Point>();
            if (rasterStore1 != null && rasterStore2 != null)
            {
                // Non-overlapping layers produce a non-blocking message box and a default result
                // instead of an exception.
                if (!rasterStore1.EnvelopesIntersect(rasterStore2))
                {
                    MessageBoxHelper.ShowNonblocking(
                        Translation._("You must choose layers with overlapping coordinates to allow layer combination to work properly."),
                        "", MessageBoxButton.OK);
                    return default;
                }

                unionRasterStore = new T()
                {
                    RasterDataType = RasterDataTypes.Double,
                    RasterName = "Joint zones",
                    NullValue = rasterStore1.NullValue,
                    UTMNS = rasterStore1.UTMNS,
                    UTMZone = rasterStore1.UTMZone,
                };

                var grid1 = rasterStore1.GetGrid();
                var grid2 = rasterStore2.GetGrid();
                //create combined zone values
                var uniqueGridValuesFromGrid1 = GridHelpers.GetListOfDistinctGridValuesParallel(grid1);
                uniqueGridValuesFromGrid1.Sort();
                var uniqueGridValuesFromGrid2 = GridHelpers.GetListOfDistinctGridValuesParallel(grid2);
                uniqueGridValuesFromGrid2.Sort();
                var index = 0;
                for (var g1 = 0; g1 < uniqueGridValuesFromGrid1.Count; g1++)
                {
                    for (var g2 = 0; g2 < uniqueGridValuesFromGrid2.Count; g2++)
                    {
                        combinedZoneValues.Add(index,
                            new Point(Convert.ToDouble(uniqueGridValuesFromGrid1[g1]),
                                Convert.ToDouble(uniqueGridValuesFromGrid2[g2])));
                        index++;
                    }
                }

                //create color table entries
                var combinedColorTableList = new List<DiscreteColorTableEntry>();
                // One grey entry per zone code c covers [c − 0.5, c + 0.5]. The first range is
                // open below and the last open above, so any value maps to some entry.
                for (var c = 0; c < combinedZoneValues.Count; c++)
                {
                    double min, max;
                    if (c == 0)
                    {
                        min = double.NegativeInfinity;
                        max = c + .5;
                    }
                    else
                    {
                        min = c - .5;
                        if (c == combinedZoneValues.Count - 1)
                        {
                            max = double.PositiveInfinity;
                        }
                        else
                        {
                            max = c + .5;
                        }
                    }

                    // Integer division spreads the greys from just above 50 up to 200. With 4
                    // zones: c = 0 gives 50 + 150 / 4 = 87, and c = 3 gives 200.
                    var greyValue = 50 + 150 * (c + 1) / combinedZoneValues.Count;
                    combinedColorTableList.Add(new DiscreteColorTableEntry(min, max,
                        greyValue, greyValue, greyValue, 255));
                }

                unionRasterStore.ColorTableList = combinedColorTableList;

                // When both rasters share envelope and cell size, cells correspond one to one and
                // are combined by index without resampling.
                if (rasterStore1.Envelope == rasterStore2.Envelope &&
                    rasterStore1.CellHeight == rasterStore2.CellHeight &&
                    rasterStore1.CellWidth == rasterStore2.CellWidth)
                {
                    unionRasterStore.Envelope = rasterStore1.Envelope;
                    //since there is a 1-1 match up between grid cells, there is no need to do interpolation using GetRasterValue function
                    var unionGrid = new double[rasterStore1.ColumnCount, rasterStore1.RowCount];
                    var nullValue1 = rasterStore1.NullValue;
                    var nullValue2 = rasterStore2.NullValue;
                    for (var column = 0; column < rasterStore1.ColumnCount; column++)
                    {
                        for (var row = 0; row < rasterStore1.RowCount; row++)
                        {
                            // A cell is null in the output if either input is null there.
                            // Otherwise it stores the list position of its (value1, value2) pair,
                            // which equals the zone key because the keys run 0, 1, 2… in order.
                            if (grid1[column, row].CompareTo(nullValue1) == 0 ||
                                grid2[column, row].CompareTo(nullValue2) == 0)
                            {
                                unionGrid[column, row] = nullValue1;
                            }
                            else if (grid1[column, row].CompareTo(nullValue1) != 0 &&
                                     grid2[column, row].CompareTo(nullValue2) != 0)
                            {
                                unionGrid[column, row] =
                                    combinedZoneValues.IndexOfValue(new Point(grid1[column, row],
                                        grid2[column, row]));
                            }
                            else
                            {
                                unionGrid[column, row] = nullValue1;
                            }
                        }
                    }

                    unionRasterStore.SetGrid(unionGrid);
                }
                else
                {
                    //get envelope of union
                    var tempRect = rasterStore1.Envelope;
                    tempRect.Union(rasterStore2.Envelope);
                    // The finer of the two cell widths sets the output resolution over the union
                    // envelope, and cell counts are rounded to whole cells.
                    var minCellSize = Math.Min(rasterStore1.CellWidth, rasterStore2.CellWidth);
                    var columnCount = (int)Math.Round(tempRect.Width / minCellSize, 0);
                    var rowCount = (int)Math.Round(tempRect.Height / minCellSize, 0);
                    unionRasterStore.Envelope = tempRect;
                    var unionGrid = new double[columnCount, rowCount];

                    var env1 = rasterStore1.Envelope;
                    var env2 = rasterStore2.Envelope;
                    var nullValue1 = rasterStore1.NullValue;
                    var nullValue2 = rasterStore2.NullValue;

                    for (var column = 0; column < columnCount; column++)
                    {
                        for (var row = 0; row < rowCount; row++)
                        {
                            var curUtm = new Point(
                                unionRasterStore.Envelope.X + minCellSize / 2 + minCellSize * column,
                                unionRasterStore.Envelope.Y + unionRasterStore.Envelope.Height - minCellSize / 2 -
                                minCellSize * row);
                            // Each output cell centre is sampled by nearest cell in both rasters.
                            // Positions outside a raster's envelope come back as that raster's
                            // null value.
                            var val1 = GetRasterValue(grid1, env1, nullValue1, curUtm.X,
                                curUtm.Y);
                            var val2 = GetRasterValue(grid2, env2, nullValue2, curUtm.X,
                                curUtm.Y);
                            // Only cells null in both rasters become null here. Every other cell
                            // stores the list position of its (value1, value2) pair.
                            if (nullValue1.CompareTo(val1) == 0 && nullValue2.CompareTo(val2) == 0)
                            {
                                unionGrid[column, row] = unionRasterStore.NullValue;
                            }
                            else
                            {
                                var index1 = combinedZoneValues.IndexOfValue(new Point(val1, val2));
                                unionGrid[column, row] = index1;
                            }
                        }
                    }

                    unionRasterStore.SetGrid(unionGrid);
                }
            }

            return unionRasterStore;
        }


        /// <summary>
        ///     Create a intersection RasterStore of 2 RasterStores
        /// </summary>
        /// <param name="rasterStore1"></param>
        /// <param name="rasterStore2"></param>
        /// <param name="combinedZoneValues"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T CreateIntersectionLayer<T>(T
            rasterStore1, T rasterStore2, ref SortedList<int, Point> combinedZoneValues)
            where T : RasterStore, new()
        {
            // Same zone-code scheme as CreateUnionLayer, but distinct values are gathered by a
            // linear scan. The output covers only the overlap of the two envelopes.
            T intersectionRasterStore = default;
            combinedZoneValues = new SortedList<int, Point>();
            if (rasterStore1 != null && rasterStore2 != null)
            {
                if (!rasterStore1.EnvelopesIntersect(rasterStore2))
                {
                    MessageBoxHelper.ShowNonblocking(
                        Translation._("You must choose layers with overlapping coordinates to allow layer combination to work properly."),
                        "", MessageBoxButton.OK);
                    return default;
                }

                intersectionRasterStore = new T()
                {
                    RasterDataType = RasterDataTypes.Double,
                    RasterName = "Joint zones",
                    NullValue = rasterStore1.NullValue,
                    UTMNS = rasterStore1.UTMNS,
                    UTMZone = rasterStore1.UTMZone,
                };

                var grid1 = rasterStore1.GetGrid();
                var listOfDistinctGrid1 = new List<double>();
                for (var column1 = 0; column1 < rasterStore1.ColumnCount; column1++)
                {
                    for (var row1 = 0; row1 < rasterStore1.RowCount; row1++)
                    {
                        // List.Contains makes this scan quadratic in the number of distinct
                        // values, and the null sentinel is collected like any other value.
                        if (!listOfDistinctGrid1.Contains(grid1[column1, row1]))
                        {
                            listOfDistinctGrid1.Add(grid1[column1, row1]);
                        }
                    }
                }

                listOfDistinctGrid1.Sort();

                var grid2 = rasterStore2.GetGrid();
                var listOfDistinctGrid2 = new List<double>();
                for (var column = 0; column < rasterStore2.ColumnCount; column++)
                {
                    for (var row = 0; row < rasterStore2.RowCount; row++)
                    {
                        if (!listOfDistinctGrid2.Contains(grid2[column, row]))
                        {
                            listOfDistinctGrid2.Add(grid2[column, row]);
                        }
                    }
                }

                listOfDistinctGrid2.Sort();

                var index = 0;
                for (var g1 = 0; g1 < listOfDistinctGrid1.Count; g1++)
                {
                    for (var g2 = 0; g2 < listOfDistinctGrid2.Count; g2++)
                    {
                        combinedZoneValues.Add(index,
                            new Point(Convert.ToDouble(listOfDistinctGrid1[g1]),
                                Convert.ToDouble(listOfDistinctGrid2[g2])));
                        index++;
                    }
                }

                //create color table entries
                var combinedColorTableList = new List<DiscreteColorTableEntry>();
                for (var c = 0; c < combinedZoneValues.Count; c++)
                {
                    // Each color entry covers exactly one zone code, with minimum and maximum both
                    // c, unlike the half-open bands used by the union layer.
                    combinedColorTableList.Add(new DiscreteColorTableEntry(c, c,
                        50 + 150 * (c + 1) / combinedZoneValues.Count,
                        50 + 150 * (c + 1) / combinedZoneValues.Count,
                        50 + 150 * (c + 1) / combinedZoneValues.Count,
                        255));
                }

                intersectionRasterStore.ColorTableList = combinedColorTableList;

                if (rasterStore1.Envelope == rasterStore2.Envelope &&
                    rasterStore1.CellHeight == rasterStore2.CellHeight &&
                    rasterStore1.CellWidth == rasterStore2.CellWidth)
                {
                    //since there is a 1-1 match up between grid cells, there is no need to do interpolation using GetRasterValue function
                    intersectionRasterStore.Envelope = rasterStore1.Envelope;
                    var intersectionGrid = new double[rasterStore1.ColumnCount, rasterStore1.RowCount];
                    var nullValue1 = rasterStore1.NullValue;
                    var nullValue2 = rasterStore2.NullValue;
                    for (var column = 0; column < rasterStore1.ColumnCount; column++)
                    {
                        for (var row = 0; row < rasterStore1.RowCount; row++)
                        {
                            if (grid1[column, row].CompareTo(nullValue1) == 0 ||
                                grid2[column, row].CompareTo(nullValue2) == 0)
                            {
                                intersectionGrid[column, row] = nullValue1;
                            }
                            else if (grid1[column, row].CompareTo(nullValue1) != 0 &&
                                     grid2[column, row].CompareTo(nullValue2) != 0)
                            {
                                intersectionGrid[column, row] =
                                    combinedZoneValues.IndexOfValue(new Point(grid1[column, row],
                                        grid2[column, row]));
                            }
                            else
                            {
                                intersectionGrid[column, row] = nullValue1;
                            }
                        }
                    }

                    intersectionRasterStore.SetGrid(intersectionGrid);
                }
                else
                {
                    //get intersection envelope
                    var tempRect = Rect.Intersect(rasterStore1.Envelope, rasterStore2.Envelope);
                    var minCellSize = Math.Min(rasterStore1.CellWidth, rasterStore2.CellWidth);
                    var columnCount = (int)Math.Round(tempRect.Width / minCellSize, 0);
                    var rowCount = (int)Math.Round(tempRect.Height / minCellSize, 0);
                    intersectionRasterStore.Envelope = tempRect;
                    var intersectionGrid = new double[columnCount, rowCount];
                    var env1 = rasterStore1.Envelope;
                    var env2 = rasterStore2.Envelope;
                    var nullValue1 = rasterStore1.NullValue;
                    var nullValue2 = rasterStore2.NullValue;

                    for (var column = 0; column < columnCount; column++)
                    {
                        for (var row = 0; row < rowCount; row++)
                        {
                            var curUtm = new Point(
                                intersectionRasterStore.Envelope.X + minCellSize / 2 + minCellSize * column,
                                intersectionRasterStore.Envelope.Y + intersectionRasterStore.Envelope.Height -
                                minCellSize / 2 - minCellSize * row);
                            var val1 = GetRasterValue(grid1, env1, nullValue1, curUtm.X,
                                curUtm.Y);
                            var val2 = GetRasterValue(grid2, env2, nullValue2, curUtm.X, curUtm.Y);
                            // A cell becomes null when either raster is null or absent there.
                            // Otherwise it stores the pair's zone code.
                            if (val1.CompareTo(nullValue1) == 0 || val2.CompareTo(nullValue2) == 0)
                            {
                                intersectionGrid[column, row] = nullValue1;
                            }
                            else if (val1.CompareTo(nullValue1) != 0 && val2.CompareTo(nullValue2) != 0)
                            {
                                var index1 = combinedZoneValues.IndexOfValue(new Point(val1, val2));
                                intersectionGrid[column, row] = index1;
                            }
                            else
                            {
                                intersectionGrid[column, row] = nullValue1;
                            }
                        }
                    }

                    intersectionRasterStore.SetGrid(intersectionGrid);
                }
            }

            return intersectionRasterStore;
        }

        /// <summary>
        /// Copies source values only where both source and mask hold data. The result covers the
        /// source envelope when the two are aligned, and their overlap otherwise. If either
        /// argument is null, the source is returned as is.
        /// </summary>
        public static RasterStoreFast MaskRaster(this RasterStoreFast sourceRaster, RasterStoreFast maskRaster,
            ProgressChangedEventHandler progressEvent = null)
        {
            RasterStoreFast intersectionRasterStore = sourceRaster;
            if (sourceRaster != null && maskRaster != null)
            {
                var sourceGrid = sourceRaster.Grid;
                var columns = sourceRaster.ColumnCount;
                var rows = sourceRaster.RowCount;
                var nullValue = sourceRaster.NullValue;
                var maskGrid = maskRaster.Grid;
                var maskNullValue = maskRaster.NullValue;
                // Rasters whose envelopes do not intersect throw, unlike the layer builders above,
                // which show a message.
                if (!sourceRaster.EnvelopesIntersect(maskRaster))
                {
                    throw new Exception("The surfaces do not overlap.");
                }

                var name = sourceRaster.RasterName;
                var masked = " masked";
                // The " masked" suffix is added once. A name that already ends with it, in any
                // letter case, is left alone.
                if (!name.EndsWith(masked, StringComparison.InvariantCultureIgnoreCase))
                {
                    name += masked;
                }

                intersectionRasterStore = new RasterStoreFast()
                {
                    RasterDataType = RasterDataTypes.Double,
                    RasterName = name,
                    NullValue = nullValue,
                    UTMNS = sourceRaster.UTMNS,
                    UTMZone = sourceRaster.UTMZone,
                };
                if (sourceRaster.Envelope == maskRaster.Envelope &&
                    sourceRaster.CellHeight == maskRaster.CellHeight &&
                    sourceRaster.CellWidth == maskRaster.CellWidth)
                {
                    // perfect alignment
                    intersectionRasterStore.Envelope = sourceRaster.Envelope;
                    var resultGrid = new double[columns, rows];
                    var formerPercentage = -1;
                    for (var column = 0; column < columns; column++)
                    {
                        for (var row = 0; row < rows; row++)
                        {
                            // Mask values are not used, only their presence. A cell survives only
                            // if both the source and the mask are non-null there.
                            if (sourceGrid[column, row] != nullValue && maskGrid[column, row] != maskNullValue)
                            {
                                resultGrid[column, row] = sourceGrid[column, row];
                            }
                            else
                            {
                                resultGrid[column, row] = nullValue;
                            }
                        }


                        // Progress is reported after each column, and only when the whole-number
                        // percentage rises. With 200 columns the event fires every second column,
                        // reporting 0 through 99.
                        var percentage = (int)((column * 100.0) / columns);
                        if (percentage > formerPercentage)
                        {
                            formerPercentage = percentage;
                            progressEvent?.Invoke(null, new ProgressChangedEventArgs(formerPercentage, "Masking surface"));
                        }
                    }

                    intersectionRasterStore.Grid = resultGrid;
                }
                else
                {
                    //get intersection envelope
                    var intersectedEnvelope = Rect.Intersect(sourceRaster.Envelope, maskRaster.Envelope);
                    var minCellSize = sourceRaster.CellWidth;
                    var resultColumns = (int)Math.Round(intersectedEnvelope.Width / minCellSize, 0);
                    var resultRows = (int)Math.Round(intersectedEnvelope.Height / minCellSize, 0);
                    var env1 = sourceRaster.Envelope;
                    var env2 = maskRaster.Envelope;
                    intersectionRasterStore.Envelope = intersectedEnvelope;
                    var resultGrid = new double[resultColumns, resultRows];

                    var refpoint = new Point(intersectionRasterStore.Envelope.X + minCellSize / 2,
                        intersectionRasterStore.Envelope.Y + intersectionRasterStore.Envelope.Height -
                        minCellSize / 2);
                    for (var column = 0; column < resultColumns; column++)
                    {
                        var formerPercentage = -1;
                        for (var row = 0; row < resultRows; row++)
                        {
                            var curUtm = new Point(refpoint.X + minCellSize * column,
                                refpoint.Y - minCellSize * row);
                            var val1 = GetRasterValue(sourceGrid, env1, nullValue, curUtm.X,
                                curUtm.Y);
                            var val2 = GetRasterValue(maskGrid, env2, maskNullValue, curUtm.X,
                                curUtm.Y);
                            if (val1 != nullValue && val2 != maskNullValue)
                            {
                                resultGrid[column, row] = val1;
                            }
                            else
                            {
                                resultGrid[column, row] = intersectionRasterStore.NullValue;
                            }
                        }

                        var percentage = (int)((column * 100.0) / resultColumns);
                        if (percentage > formerPercentage)
                        {
                            formerPercentage = percentage;
                            progressEvent?.Invoke(null, new ProgressChangedEventArgs(percentage, "Masking surface"));
                        }
                    }

                    intersectionRasterStore.Grid = resultGrid;
                }
            }

            return intersectionRasterStore;
        }

        /// <summary>
        /// Builds a presence mask of the overlap, with 1 where both rasters hold data and null
        /// elsewhere. The string in the returned tuple is empty on success and holds a message when
        /// the envelopes do not overlap, in which case the store is default.
        /// </summary>
        public static Tuple<string, T> CreateIntersectionLayer<T>(T
                rasterStore1,
            T rasterStore2,
            ProgressChangedEventHandler progressEvent = null) where T : RasterStore, new()
        {
            var intersectionRasterStorereport = string.Empty;
            T intersectionRasterStore = default;
            if (rasterStore1 != null && rasterStore2 != null)
            {
                var grid1 = rasterStore1.GetGrid();
                var columns1 = rasterStore1.ColumnCount;
                var rows1 = rasterStore1.RowCount;
                var nullValue1 = rasterStore1.NullValue;
                var grid2 = rasterStore2.GetGrid();
                var nullValue2 = rasterStore2.NullValue;
                if (!rasterStore1.EnvelopesIntersect(rasterStore2))
                {
                    intersectionRasterStorereport =
                        "You must choose layers with overlapping coordinates to allow layer combination to work properly.";
                }
                else
                {
                    intersectionRasterStore = new T
                    {
                        RasterDataType = RasterDataTypes.Int16,
                        RasterName = "Joint optimal zone",
                        NullValue = nullValue1,
                        UTMNS = rasterStore1.UTMNS,
                        UTMZone = rasterStore1.UTMZone,
                    };

                    if (rasterStore1.Envelope == rasterStore2.Envelope &&
                        rasterStore1.CellHeight == rasterStore2.CellHeight &&
                        rasterStore1.CellWidth == rasterStore2.CellWidth)
                    {
                        // no need for interpolating grid values
                        intersectionRasterStore.Envelope = rasterStore1.Envelope;
                        var intersectionGrid = new double[columns1, rows1];

                        var count = 0;
                        var formerPercentage = -1;
                        for (var column = 0; column < columns1; column++)
                        {
                            for (var row = 0; row < rows1; row++)
                            {
                                // In the aligned case, cells are compared index by index. Any null
                                // on either side gives rasterStore1's null value, and both present
                                // gives 1.
                                if (grid1[column, row] == nullValue1 || grid2[column, row] == nullValue2)
                                {
                                    intersectionGrid[column, row] = nullValue1;
                                }
                                else if (grid1[column, row] != nullValue1 && grid2[column, row] != nullValue2)
                                {
                                    intersectionGrid[column, row] = 1;
                                }
                                else
                                {
                                    intersectionGrid[column, row] = nullValue1;
                                }
                            }

                            count++;
                            // Progress fires only at multiples of 5 that exceed the last report.
                            // With 40 columns that happens every second column: 5, 10, … 100.
                            var percentage = Math.Round(100 * ((double)count / columns1), 0,
                                MidpointRounding.AwayFromZero);
                            if (percentage % 5 == 0 && percentage > formerPercentage)
                            {
                                formerPercentage = (int)percentage;
                                progressEvent?.Invoke(null,
                                    new ProgressChangedEventArgs(formerPercentage,
                                        "CreateIntersectionLayer Progress"));
                            }
                        }

                        intersectionRasterStore.SetGrid(intersectionGrid);
                    }
                    else
                    {
                        //get intersection envelope
                        var tempRect = Rect.Intersect(rasterStore1.Envelope, rasterStore2.Envelope);
                        // The misaligned case resamples both rasters by nearest cell onto the
                        // finer cell width over the intersection envelope.
                        var minCellSize = Math.Min(rasterStore1.CellWidth, rasterStore2.CellWidth);
                        var columnCount = (int)Math.Round(tempRect.Width / minCellSize, 0);
                        var rowCount = (int)Math.Round(tempRect.Height / minCellSize, 0);
                        intersectionRasterStore.Envelope = tempRect;
                        var intersectionGrid = new double[columnCount, rowCount];
                        var count = 0;
                        var formerPercentage = -1;
                        var envelope1 = rasterStore1.Envelope;
                        var envelope2 = rasterStore2.Envelope;

                        for (var column = 0; column < columnCount; column++)
                        {
                            for (var row = 0; row < rowCount; row++)
                            {
                                var curUtm = new Point(
                                    intersectionRasterStore.Envelope.X + minCellSize / 2 + minCellSize * column,
                                    intersectionRasterStore.Envelope.Y + intersectionRasterStore.Envelope.Height -
                                    minCellSize / 2 -
                                    minCellSize * row);
                                var val1 = GetRasterValue(grid1, envelope1, nullValue1, curUtm.X,
                                    curUtm.Y);
                                var val2 = GetRasterValue(grid2, envelope2, nullValue2, curUtm.X,
                                    curUtm.Y);
                                if (val1 == nullValue1 || val2 == nullValue2)
                                {
                                    intersectionGrid[column, row] = intersectionRasterStore.NullValue;
                                }
                                else if (val1 != nullValue1 && val2 != nullValue2)
                                {
                                    intersectionGrid[column, row] = 1;
                                }
                                else
                                {
                                    intersectionGrid[column, row] = intersectionRasterStore.NullValue;
                                }
                            }

                            count++;

                            // Here the percentage is ceiled instead of rounded, so the 5 % gates
                            // can fall on different columns than in the aligned branch.
                            var percentage = (int)Math.Ceiling(100.0 * count / columnCount);
                            if (percentage % 5 == 0 && percentage > formerPercentage)
                            {
                                formerPercentage = percentage;
                                progressEvent?.Invoke(null,
                                    new ProgressChangedEventArgs(percentage, "CreateIntersectionLayer Progress"));
                            }
                        }

                        intersectionRasterStore.SetGrid(intersectionGrid);
                    }
                }
            }

            return Tuple.Create(intersectionRasterStorereport, intersectionRasterStore);
        }

        public static T ResampleRasterStore<T>(T rasterStore, double cellSize)
            where T : RasterStore, new()
        {
            // A request for the current cell width returns the store untouched, without
            // resampling.
            if (rasterStore.CellWidth == cellSize)
            {
                return rasterStore; //no change
            }

            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            // ResampleGrid reports success through its return value. On failure the store keeps
            // its old grid and envelope.
            if (GridHelpers.ResampleGrid(grid, rasterStore.Envelope, rasterStore.NullValue, cellSize,
                out var newGrid, out var envelope))
            {
                rasterStore.Envelope = envelope;
                rasterStore.SetGrid(newGrid);
            }

            return rasterStore;
        }

        /// <summary>
        /// Pastes every raster's non-null cells into one grid covering the given envelope. Later
        /// rasters in the sequence overwrite earlier ones where they overlap. An empty or null
        /// sequence returns default.
        /// </summary>
        public static T MergeRasters<T>(Rect envelope, IEnumerable<T> rasters)
            where T : RasterStore, new()
        {
            if (rasters == null || !rasters.Any())
            {
                return default;
            }

            // The null value and cell size of the first raster apply to the whole merge, including
            // the null test on every other raster's cells.
            var nullValue = rasters.First().NullValue;
            var nsize = rasters.First().CellWidth;
            var grid = GridHelpers.InitializeGridWithValue((int)(envelope.Width / nsize),
                (int)(envelope.Height / nsize), nullValue);

            foreach (var raster in rasters)
            {
                var oldEnvelope = raster.Envelope;
                var oldGrid = raster.GetGrid();
                var columns = raster.ColumnCount;
                var rows = raster.RowCount;

                for (var x = 0; x < columns; x++)
                {
                    for (var y = 0; y < rows; y++)
                    {
                        var nv = oldGrid[x, y];
                        if (nv != nullValue)
                        {
                            // Each raster's cell centres are computed with the first raster's cell
                            // size, so all inputs are expected to share it.
                            var curUtm = GridPoint2UTM(nsize, nsize, oldEnvelope, x, y);
                            var nwLoc = GridHelpers.GetGridLocation(envelope, nsize, curUtm);
                            // Cells whose centre falls outside the target envelope are skipped
                            // instead of clamped.
                            if (nwLoc.X < 0 || nwLoc.Y < 0 || nwLoc.X >= grid.GetLength(0) ||
                                nwLoc.Y >= grid.GetLength(1))
                            {
                                continue;
                            }

                            grid[nwLoc.X, nwLoc.Y] = nv;
                        }
                    }
                }
            }

            // The result takes the first raster's metadata, then the target envelope and the
            // merged grid.
            var result = Clone(rasters.First());
            result.Envelope = envelope;

            result.SetGrid(grid);
            return result;
        }

        public static T NormalizeFootprint<T>(T rasterStore, double pixelSize) where T : RasterStore, new()
        {
            // Snaps the envelope through GridHelpers to one acceptable for the pixel size, then
            // resamples the raster onto it.
            var env = GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope(rasterStore.Envelope, pixelSize);
            return ResetFootprint(rasterStore, env, pixelSize);
        }

        public static T ResetFootprint<T>(T rasterStore, Rect envelope, double pixelSize) where T : RasterStore, new()
        {
            // Resamples the current grid from the old envelope onto the new envelope and pixel
            // size. The grid and then the envelope of the same store are replaced.
            var orG = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var newGrid = GridHelpers.ResampleGridToNewEnvelope(
                orG,
                rasterStore.Envelope,
                rasterStore.NullValue,
                envelope,
                pixelSize);
            rasterStore.SetGrid(newGrid);
            rasterStore.Envelope = envelope;
            return rasterStore;
        }

        /// <summary>
        /// Writes each non-null overlay cell into the base cell that contains the overlay cell's
        /// centre. The base grid is modified in place, and later overlay cells that land in the
        /// same base cell win.
        /// </summary>
        public static T OverlayRasterStoresByReplace<T>(T baseRasterStore, T overlayRasterStore)
            where T : RasterStore
        {
            var columns = overlayRasterStore.ColumnCount;
            var rows = overlayRasterStore.RowCount;
            var nullValue = overlayRasterStore.NullValue;
            var overlayGrid = ((overlayRasterStore as RasterStoreFast)?.Grid) ?? overlayRasterStore.GetGrid();
            var overlayEnvelope = overlayRasterStore.Envelope;

            var baseGrid = ((baseRasterStore as RasterStoreFast)?.Grid) ?? baseRasterStore.GetGrid();
            var baseEnvelope = baseRasterStore.Envelope;
            for (var x = 0; x < columns; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    if (overlayGrid[x, y] != nullValue)
                    {
                        var curUtm = GridPoint2UTM(overlayGrid, overlayEnvelope, x, y);
                        var basePoint = GridHelpers.GetGridLocation(baseEnvelope, baseGrid, curUtm);
                        baseGrid[basePoint.X, basePoint.Y] = overlayGrid[x, y];
                    }
                }
            }

            baseRasterStore.SetGrid(baseGrid);
            return baseRasterStore;
        }

        /// <summary>
        /// For each base cell, reads the overlay cell that contains the base cell's centre and
        /// replaces the base value with it. Overlay nulls become base nulls.
        /// </summary>
        public static T ReplaceRasterStores<T>(T baseRasterStore, T overlayRasterStore, bool usebaseRasterStoreMask)
            where T : RasterStore
        {
            var overlayNullValue = overlayRasterStore.NullValue;
            var overlayGrid = ((overlayRasterStore as RasterStoreFast)?.Grid) ?? overlayRasterStore.GetGrid();
            var overlayEnvelope = overlayRasterStore.Envelope;

            var columns = baseRasterStore.ColumnCount;
            var rows = baseRasterStore.RowCount;
            var baseGrid = ((baseRasterStore as RasterStoreFast)?.Grid) ?? baseRasterStore.GetGrid();
            var baseEnvelope = baseRasterStore.Envelope;
            var baseNullValue = baseRasterStore.NullValue;
            for (var x = 0; x < columns; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    // With the mask flag set, base cells that are already null are skipped, so the
                    // overlay cannot add data outside the base's footprint.
                    if (usebaseRasterStoreMask && baseGrid[x, y] == baseNullValue)
                    {
                        continue;
                    }

                    try
                    {
                        var curUtm = GridPoint2UTM(baseGrid, baseEnvelope, x, y);
                        var basePoint = GridHelpers.GetGridLocation(overlayEnvelope, overlayGrid, curUtm);
                        var g = overlayGrid[basePoint.X, basePoint.Y];
                        baseGrid[x, y] = g == overlayNullValue ? baseNullValue : g;
                    }
                    catch
                    {
                        baseGrid[x, y] = baseNullValue;
                    }
                }
            }

            baseRasterStore.SetGrid(baseGrid);
            return baseRasterStore;
        }

        /// <summary>
        /// Adds B to A or, by default, subtracts B from A, writing into rasterA's grid in place.
        /// Each A cell is matched to the B cell that contains A's cell centre.
        /// </summary>
        public static RasterStoreFast AddOrSubtractRasterStores
        (RasterStoreFast rasterA, RasterStoreFast rasterB, bool nullIfEitherNull, bool add = false)
        {
            var columns = rasterA.ColumnCount;
            var rows = rasterA.RowCount;
            var gridA = rasterA.Grid;
            var envelopeA = rasterA.Envelope;
            var nvA = rasterA.NullValue;
            var gridB = rasterB.Grid;
            var envelopeB = rasterB.Envelope;
            var nvB = rasterB.NullValue;

            for (var x = 0; x < columns; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    var val1 = gridA[x, y];
                    // Null cells in A are left null regardless of B.
                    if (val1 == nvA)
                    {
                        continue;
                    }

                    var curUtm = GridPoint2UTM(gridA, envelopeA, x, y);
                    var aPoint = GridHelpers.GetGridLocation(envelopeB, gridB, curUtm);

                    // A negative column from the locator marks the A cell as off B's grid, and the
                    // A value is kept.
                    if (aPoint.X < 0)
                    {
                        //not on grid
                        continue;
                    }

                    var val2 = gridB[aPoint.X, aPoint.Y];
                    // Where B is null, A either keeps its value or becomes null, depending on
                    // nullIfEitherNull.
                    if (val2 == nvB)
                    {
                        if (nullIfEitherNull)
                        {
                            gridA[x, y] = nvA;
                        }

                        continue;
                    }

                    // Example: A = 105, B = 100 gives 5 when subtracting and 205 when adding.
                    if (add)
                    {
                        gridA[x, y] = val1 + val2;
                    }
                    else
                    {
                        gridA[x, y] = val1 - val2;
                    }
                }
            }

            return rasterA;
        }


        /// <summary>
        /// Adds each non-null overlay cell into the base cell that contains its centre, in place.
        /// Several overlay cells landing in one base cell all add to it.
        /// </summary>
        public static T OverlayRasterStoresByAddition<T>(T
            baseRasterStore,
            T overlayRasterStore)
            where T : RasterStore, new()
        {
            var columns = overlayRasterStore.ColumnCount;
            var rows = overlayRasterStore.RowCount;
            var nullValue = overlayRasterStore.NullValue;
            var overlayGrid = ((overlayRasterStore as RasterStoreFast)?.Grid) ?? overlayRasterStore.GetGrid();
            var overlayEnvelope = overlayRasterStore.Envelope;

            var baseGrid = ((baseRasterStore as RasterStoreFast)?.Grid) ?? baseRasterStore.GetGrid();
            var baseEnvelope = baseRasterStore.Envelope;
            for (var x = 0; x < columns; x++)
            {
                for (var y = 0; y < rows; y++)
                {
                    if (overlayGrid[x, y] == nullValue)
                    {
                        continue;
                    }

                    var curUtm = GridPoint2UTM(overlayGrid, overlayEnvelope, x, y);
                    var basePoint = GridHelpers.GetGridLocation(baseEnvelope, baseGrid, curUtm);
                    baseGrid[basePoint.X, basePoint.Y] += overlayGrid[x, y];
                }
            }

            baseRasterStore.SetGrid(baseGrid);
            return baseRasterStore;
        }

        /// <summary>
        /// Returns false only when some table entry has the same RGB (alpha ignored) and its
        /// inclusive range covers the value. Example: with a red entry [0, 10], red at 5 gives
        /// false, red at 12 gives true, and green at 5 gives true.
        /// </summary>
        public static bool ColorValueCombinationConflicts(List<DiscreteColorTableEntry> colorTableEntries,
            double value,
            Color color)
        {
            var firstChance = colorTableEntries.Where(entry =>
                entry.Red == color.R && entry.Green == color.G && entry.Blue == color.B).ToList();
            if (firstChance.Count == 0)
            {
                return true;
            }

            var second = firstChance.FirstOrDefault(entry => entry.Minimum <= value && entry.Maximum >= value);
            if (second == null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Tests if zone value is also used in other zones using a different color
        /// </summary>
        /// <param name="rasterStore"></param>
        /// <param name="zoneValue"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static bool ColorTableEntryIsShared<T>(T rasterStore, double zoneValue)
            where T : RasterStore, new()
        {
            // Checks whether the color entry of any other value present in the grid also covers
            // zoneValue. Example: an entry [0, 10] and grid values 3 and 7 with zoneValue 7: the
            // entry found for 3 also covers 7, so the result is true.
            var gridValues = GridHelpers.GetDistinctNonNullGridValues(((rasterStore as RasterStoreFast)?.Grid) ??
                                                                      rasterStore.GetGrid(),
                rasterStore.NullValue);
            foreach (var newGrid in gridValues)
            {
                if (newGrid == zoneValue)
                {
                    continue;
                }

                var newEntry =
                    rasterStore.ColorTableList.FirstOrDefault(entry => entry.Minimum <= newGrid && entry.Maximum >= newGrid);
                // The entry is chosen with inclusive bounds, but zoneValue is tested against a
                // half-open range [Minimum, Maximum).
                if (newEntry != null && newEntry.Minimum <= zoneValue && newEntry.Maximum > zoneValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     The name of this method is a little deceiving. It does not by any means convert a generic T into a T or vice
        ///     versa. But the result is pretty much the same.... Need to see a change of strategies here
        /// </summary>
        /// <param name="val">Double value to convert to T</param>
        /// <typeparam name="T">I'm not sure what this is</typeparam>
        /// <returns></returns>
        public static T ConvertDoubleToT<T>(double val)
        {
            // Uses Convert.ChangeType. For integer targets this rounds to the nearest even number
            // on ties (2.5 becomes 2) and throws OverflowException when the value does not fit.
            return (T)Convert.ChangeType(val, typeof(T));
        }

        /// <summary>
        /// Gives each supported numeric type its MaxValue as the default null sentinel, and false
        /// for bool. Any other type, including long and decimal, throws.
        /// </summary>
        public static T DefaultNull<T>()
        {
            var tType = typeof(T);
            T nullVal;
            if (tType == typeof(double))
            {
                nullVal = (T)Convert.ChangeType(double.MaxValue, typeof(T));
            }
            else if (tType == typeof(short))
            {
                nullVal = (T)Convert.ChangeType(short.MaxValue, typeof(T));
            }
            else if (tType == typeof(ushort))
            {
                nullVal = (T)Convert.ChangeType(ushort.MaxValue, typeof(T));
            }
            else if (tType == typeof(int))
            {
                nullVal = (T)Convert.ChangeType(int.MaxValue, typeof(T));
            }
            else if (tType == typeof(uint))
            {
                nullVal = (T)Convert.ChangeType(uint.MaxValue, typeof(T));
            }
            else if (tType == typeof(float))
            {
                nullVal = (T)Convert.ChangeType(float.MaxValue, typeof(T));
            }
            else if (tType == typeof(byte))
            {
                nullVal = (T)Convert.ChangeType(byte.MaxValue, typeof(T));
            }
            else if (tType == typeof(sbyte))
            {
                nullVal = (T)Convert.ChangeType(sbyte.MaxValue, typeof(T));
            }
            else if (tType == typeof(bool))
            {
                nullVal = (T)Convert.ChangeType(false, typeof(T));
            }
            else
            {
                throw new Exception("NullValue datatype not found I think?");
            }

            return nullVal;
        }

        /// <summary>
        /// Same table as DefaultNull but checked in a different order. Every supported numeric type
        /// maps to its MaxValue and bool to false.
        /// </summary>
        public static T MaxValueOfT<T>()
        {
            T nullVal;
            var tType = typeof(T);
            if (tType == typeof(short))
            {
                nullVal = (T)Convert.ChangeType(short.MaxValue, typeof(T));
            }
            else if (tType == typeof(ushort))
            {
                nullVal = (T)Convert.ChangeType(ushort.MaxValue, typeof(T));
            }
            else if (tType == typeof(int))
            {
                nullVal = (T)Convert.ChangeType(int.MaxValue, typeof(T));
            }
            else if (tType == typeof(uint))
            {
                nullVal = (T)Convert.ChangeType(uint.MaxValue, typeof(T));
            }
            else if (tType == typeof(float))
            {
                nullVal = (T)Convert.ChangeType(float.MaxValue, typeof(T));
            }
            else if (tType == typeof(double))
            {
                nullVal = (T)Convert.ChangeType(double.MaxValue, typeof(T));
            }
            else if (tType == typeof(byte))
            {
                nullVal = (T)Convert.ChangeType(byte.MaxValue, typeof(T));
            }
            else if (tType == typeof(sbyte))
            {
                nullVal = (T)Convert.ChangeType(sbyte.MaxValue, typeof(T));
            }
            else if (tType == typeof(bool))
            {
                nullVal = (T)Convert.ChangeType(false, typeof(T));
            }
            else
            {
                throw new Exception("NullValue datatype not found I think? MaxValueOfT");
            }

            return nullVal;
        }

        public static RasterDataTypes GetRasterDataTypeFromT<T>()
        {
            // Maps by the type's full name. This covers more types than DefaultNull, including
            // 64-bit integers, char and decimal. Unlisted types throw.
            var val = typeof(T).ToString();
            var dataType = RasterDataTypes.Double;
            switch (val)
            {
                case "System.Int16":
                    dataType = RasterDataTypes.Int16;
                    break;
                case "System.UInt16":
                    dataType = RasterDataTypes.UInt16;
                    break;
                case "System.Int32":
                    dataType = RasterDataTypes.Int32;
                    break;
                case "System.UInt32":
                    dataType = RasterDataTypes.UInt32;
                    break;
                case "System.Int64":
                    dataType = RasterDataTypes.Int64;
                    break;
                case "System.UInt64":
                    dataType = RasterDataTypes.UInt64;
                    break;
                case "System.Boolean":
                    dataType = RasterDataTypes.Boolean;
                    break;
                case "System.Byte":
                    dataType = RasterDataTypes.Byte;
                    break;
                case "System.Char":
                    dataType = RasterDataTypes.Char;
                    break;
                case "System.Decimal":
                    dataType = RasterDataTypes.Decimal;
                    break;
                case "System.Double":
                    dataType = RasterDataTypes.Double;
                    break;
                case "System.SByte":
                    dataType = RasterDataTypes.SByte;
                    break;
                case "System.Single":
                    dataType = RasterDataTypes.Single;
                    break;
                default:
                    throw new Exception("Crap. can't figure out what the RasterDataTypes for " + val + " is");
            }

            return dataType;
        }

        /// <summary>
        /// Returns the cells whose centres fall inside the polygon. Only cells inside the polygon's
        /// bounding box are tested, and cancellation is checked for each cell.
        /// </summary>
        public static List<PoInt> GridPointsInPolygon(RasterStoreFast rasterStore,
            IEnumerable<Point> polygon, CancellationToken cancellationToken = default)
        {
            var locations = new List<PoInt>();
            var xs = polygon.Select(p => p.X);
            var ys = polygon.Select(p => p.Y);
            var statsX = new DataStatistics(xs);
            var statsY = new DataStatistics(ys);
            var grid = rasterStore.Grid;
            // The south-west corner of the bounding box maps to the larger row index, because rows
            // grow southward. min.Y is therefore the bottom row and max.Y the top row.
            var min = GridHelpers.GetGridLocation(rasterStore.Envelope, grid, new Point(statsX.Minimum, statsY.Minimum));
            var max = GridHelpers.GetGridLocation(rasterStore.Envelope, grid, new Point(statsX.Maximum, statsY.Maximum));
            // Each bound is clamped only on the side where it can leave the grid, so the scan
            // stays inside the grid.
            if (min.X < 0)
            {
                min.X = 0;
            }

            if (max.X > rasterStore.ColumnCount - 1)
            {
                max.X = rasterStore.ColumnCount - 1;
            }

            if (min.Y > rasterStore.RowCount - 1)
            {
                min.Y = rasterStore.RowCount - 1;
            }

            if (max.Y < 0)
            {
                max.Y = 0;
            }

            for (var x = min.X; x <= max.X; x++)
            {
                // Rows run from max.Y (north) down to min.Y (south), which is why the loop bounds
                // look inverted.
                for (var y = max.Y; y <= min.Y; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var utm = GridPoint2UTM(rasterStore, x, y);
                    // A cell is kept when its centre, not any part of its area, lies inside the
                    // polygon.
                    if (PolygonMath.PointInPolygon(polygon, utm))
                    {
                        locations.Add(new PoInt(x, y));
                    }
                }
            }

            return locations;
        }

        /// <summary>
        /// Same bounding-box scan as GridPointsInPolygon, returning Point&lt;int&gt; values and
        /// without cancellation support.
        /// </summary>
        public static List<Point<int>> GridPointsInPolygon_OldDataType<T>(T rasterStore,
            IEnumerable<Point> polygon) where T : RasterStore, new()
        {
            var locations = new List<Point<int>>();
            var xs = polygon.Select(p => p.X);
            var ys = polygon.Select(p => p.Y);
            var statsX = new DataStatistics(xs);
            var statsY = new DataStatistics(ys);
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var min = GridHelpers.GetGridLocation(rasterStore.Envelope, grid, new Point(statsX.Minimum, statsY.Minimum));
            var max = GridHelpers.GetGridLocation(rasterStore.Envelope, grid, new Point(statsX.Maximum, statsY.Maximum));
            if (min.X < 0)
            {
                min.X = 0;
            }

            if (max.X > rasterStore.ColumnCount - 1)
            {
                max.X = rasterStore.ColumnCount - 1;
            }

            if (min.Y > rasterStore.RowCount - 1)
            {
                min.Y = rasterStore.RowCount - 1;
            }

            if (max.Y < 0)
            {
                max.Y = 0;
            }

            for (var x = min.X; x <= max.X; x++)
            {
                for (var y = max.Y; y <= min.Y; y++)
                {
                    var utm = GridPoint2UTM(rasterStore, x, y);
                    if (PolygonMath.PointInPolygon(polygon, utm))
                    {
                        locations.Add(new Point<int>(x, y));
                    }
                }
            }

            return locations;
        }

        /// <summary>
        /// Iterator method: nothing, including the scan-line point generation, runs until the
        /// caller starts enumerating. Cancellation is checked between yielded items.
        /// </summary>
        public static IEnumerable<Point<int>> GridPointsInPolygonByScanLineOblique<T>(this T
            rasterStore,
            List<Point> boundaryPoints,
            CancellationToken cancellationToken = default) where T : RasterStore, new()
        {
            var utmPoints =
                PolygonMath.GetPointsWithinPolygonByScanLineOblique(boundaryPoints, rasterStore.CellWidth,
                    cancellationToken);
            var envelope = rasterStore.Envelope;
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            for (var i = 0; i < utmPoints.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Scan points outside the envelope are dropped. The rest are converted to their
                // containing cell with the obsolete locator.
                if (envelope.Contains(utmPoints[i]))
                {
                    yield return GridHelpers.GetGridLocation_Obsolete<double>(envelope, grid, utmPoints[i]);
                }
            }
        }

        public static List<double> GetValuesFromGridIndices<T>(T rasterStore,
            List<uint> gridIndices) where T : RasterStore, new()
        {
            return GetValuesFromGridIndices(((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid(),
                rasterStore.NullValue, gridIndices);
        }

        /// <summary>
        /// Decodes each index in row-major order into column and row. Null cells are dropped, so
        /// the output can be shorter than the index list and does not line up with it by position.
        /// </summary>
        public static List<double> GetValuesFromGridIndices(double[,] grid, double nullValue,
            List<uint> gridIndices)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var output = new List<double>();
            foreach (var index in gridIndices)
            {
                var point = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columns, rows, index);
                var checkValue = grid[point.X, point.Y];
                if (checkValue != nullValue)
                {
                    output.Add(checkValue);
                }
            }

            return output;
        }

        public static List<uint> GetGridIndicesWithinPolygonsByScanLine<T>(T rasterStore,
            List<List<Point>> listOfBoundaries) where T : RasterStore, new()
        {
            var envelope = rasterStore.Envelope;
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            return GetGridIndicesWithinPolygonsByScanLine(grid, envelope, listOfBoundaries);
        }

        /// <summary>
        /// Generates scan-line points spaced one cell width apart inside each polygon, turns them
        /// into row-major cell indices, and skips points off the grid. Overlapping polygons add the
        /// same index again, and nothing removes the duplicates.
        /// </summary>
        public static List<uint> GetGridIndicesWithinPolygonsByScanLine(double[,] grid, Rect envelope,
            List<List<Point>> listOfBoundaries)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var cellWidth = envelope.Width / columns;
            var utmBounds = GetPointsWithinPolygonsByScanLine(listOfBoundaries, cellWidth);
            var bitArray = new List<uint>(utmBounds.Count);
            foreach (var pt in utmBounds)
            {
                var gp = GridHelpers.GetGridLocation(envelope, grid, pt);
                if (gp.X < 0 || gp.Y < 0 || gp.X >= columns || gp.Y >= rows)
                {
                    continue;
                }

                bitArray.Add(
                    BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(
                        columns, gp.X, gp.Y));
            }

            return bitArray;
        }

        /// <summary>
        /// Concatenates the scan-line points of each polygon in turn, without merging overlaps.
        /// </summary>
        public static List<Point> GetPointsWithinPolygonsByScanLine(List<List<Point>> listOfBoundaries,
            double pixelSize)
        {
            var output = new List<Point>();
            foreach (var poly in listOfBoundaries)
            {
                output.AddRange(PolygonMath.GetPointsWithinPolygonByScanLine(poly, pixelSize));
            }

            return output;
        }

        public static BitArray GetPolygonBitArrayByScanline<T>(T
            rasterStore, List<Point> boundaryPoints) where T : RasterStore, new()
        {
            var envelope = rasterStore.Envelope;
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            return GetPolygonBitArrayByScanline(grid, envelope, boundaryPoints);
        }

        /// <summary>
        /// Same scan as the index list, but the result is a bit array the size of the grid, so
        /// repeated cells just set the same bit again.
        /// </summary>
        public static BitArray GetPolygonBitArrayByScanline(double[,] grid, Rect envelope,
            List<Point> boundaryPoints)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var cellWidth = envelope.Width / columns;
            var utmBounds = PolygonMath.GetPointsWithinPolygonByScanLine(boundaryPoints, cellWidth);
            var bitArray = new BitArray(grid.Length);
            foreach (var pt in utmBounds)
            {
                var gp = GridHelpers.GetGridLocation(envelope, grid, pt);
                if (gp.X < 0 || gp.Y < 0 || gp.X >= columns || gp.Y >= rows)
                {
                    continue;
                }

                bitArray[
                    (int)BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columns,
                        gp.X, gp.Y)] = true;
            }

            return bitArray;
        }

        /// <summary>
        /// Only ARGB rasters are handled, and any other data type returns null. Each distinct value
        /// is cast to int and split into bytes: alpha from bits 24–31, red 16–23, green 8–15, blue
        /// 0–7. For 0x7F102030 that gives A = 0x7F, R = 0x10, G = 0x20, B = 0x30.
        /// </summary>
        public static List<Color> GetUniqueColors<T>(T rasterStore) where T : RasterStore, new()
        {
            if (rasterStore.RasterDataType != RasterDataTypes.ARGBByte)
            {
                return null;
            }

            var uniqueIntColors = GridHelpers.GetDistinctNonNullGridValues(((rasterStore as RasterStoreFast)?.Grid) ??
                                                                           rasterStore.GetGrid(),
                rasterStore.NullValue);
            var count = uniqueIntColors.Count;
            var uniqueColors = new List<Color>(count);
            for (var flt = 0; flt < count; flt++)
            {
                uniqueColors.Add(Color.FromArgb((byte)((int)uniqueIntColors[flt] >> 24),
                    (byte)((int)uniqueIntColors[flt] >> 16),
                    (byte)((int)uniqueIntColors[flt] >> 8),
                    (byte)(int)uniqueIntColors[flt]));
            }

            // Colors are ordered by hue, then luminosity, then saturation. Neighbouring entries
            // are therefore similar, which the bucketing in ConvertARGBColorsToIndexedColors
            // relies on.
            uniqueColors = uniqueColors
                .OrderBy(c => c.GetHue())
                .ThenBy(c => c.GetLuminosity())
                .ThenBy(c => c.GetSaturation()).ToList();
            return uniqueColors;
        }

        private static int getInt32FromColor(Color color)
        {
            // Packs the bytes in blue, green, red, alpha order. On a little-endian machine this
            // gives the same int layout that GetUniqueColors unpacks, so the result can be used as
            // a key against the raw grid values.
            return BitConverter.ToInt32(new byte[] { color.B, color.G, color.R, color.A }, 0);
        }

        public static T ConvertARGBColorsToIndexedColors<T>(T rasterStore) where T : RasterStore, new()
        {
            // Converts an ARGB raster into a byte-indexed raster with a discrete color table. More
            // than 255 distinct colors are first merged into at most 255 averaged colors.
            T rasterStoreFast = new()
            {
                RasterDataType = RasterDataTypes.Byte,
                RasterName = rasterStore.RasterName,
                Comments = rasterStore.Comments,
                Description = rasterStore.Description,
                NullValue = rasterStore.NullValue,
                UTMNS = rasterStore.UTMNS,
                UTMZone = rasterStore.UTMZone,
                Envelope = new Rect(rasterStore.Envelope.X, rasterStore.Envelope.Y,
                    rasterStore.Envelope.Width,
                    rasterStore.Envelope.Height)
            };
            // 255 is kept as the null index, so colors use indices 0–254.
            rasterStoreFast.NullValue = 255L;
            var uniqueColors = GetUniqueColors(rasterStore);
            var colorIndex = new Dictionary<Color, int>();
            var colorToColor = new Dictionary<int, Color>();
            if (uniqueColors.Count > 255)
            {
                var buffer = new List<List<Color>>(255);
                for (var member = 0; member < 255; member++)
                {
                    buffer.Add(new List<Color>());
                }

                // The sorted colors are cut into 255 consecutive buckets of count / 255 each, and
                // the remainder goes to the last bucket. With 600 colors, buckets 0–253 take 2
                // each (508) and bucket 254 takes the last 92.
                var subdivisionSize = uniqueColors.Count / 255;
                var subDivisionCount = 0;
                var memberCount = 0;

                foreach (var originalColor in uniqueColors)
                {
                    buffer[subDivisionCount].Add(originalColor);
                    memberCount++;
                    if (memberCount >= subdivisionSize * subDivisionCount + subdivisionSize)
                    {
                        subDivisionCount++;
                    }

                    // The clamp keeps the overflow in bucket 254 once 255 full buckets have been
                    // counted.
                    if (subDivisionCount >= 255)
                    {
                        subDivisionCount = 254;
                    }
                }

                //Average out the colors of each subDivided color buffer into a single color to 
                //build up the newUniqueColors list with up to 255 distinctCom colors.
                //When done we will map color to color since the index is one of 255
                // and they need to be mapped back to the unique color list that the 
                // colortable refers to.
                var newUniqueColors = new List<Color>(255);
                for (var subColorListCount = 0; subColorListCount < 255; subColorListCount++)
                {
                    // Each bucket is replaced by the color at its average hue, saturation and
                    // luminosity. Every original packed color in the bucket is mapped to that
                    // representative.
                    var averageHue = buffer[subColorListCount].Average(color => color.GetHue());
                    var averageLum = buffer[subColorListCount].Average(color => color.GetLuminosity());
                    var averageSat = buffer[subColorListCount].Average(color => color.GetSaturation());
                    newUniqueColors.Add(ColorHelpers.HSL2RGB(averageHue, averageSat, averageLum)); //keep up to 255
                    foreach (var originalColor in buffer[subColorListCount])
                    {
                        var key = getInt32FromColor(originalColor);
                        if (!colorToColor.ContainsKey(key))
                        {
                            colorToColor.Add(key, newUniqueColors[subColorListCount]);
                        }
                    }
                }

                uniqueColors = newUniqueColors;
            }
            else //build map dictionary for original unique colors
            {
                // With 255 colors or fewer, each color maps to itself.
                for (var i = 0; i < uniqueColors.Count; i++)
                {
                    colorToColor.Add(getInt32FromColor(uniqueColors[i]), uniqueColors[i]);
                }
            }

            var count = uniqueColors.Count;
            var distinctColorTableList = new List<DiscreteColorTableEntry>(count);
            for (var colorCounter = 0; colorCounter < count; colorCounter++)
            {
                // Averaging can produce identical representative colors. colorIndex keeps only the
                // first position of each, so pixels of a repeated color all use the earliest
                // index.
                if (colorCounter == 0 || uniqueColors[colorCounter] != uniqueColors[colorCounter - 1])
                {
                    if (!colorIndex.ContainsKey(uniqueColors[colorCounter]))
                    {
                        colorIndex.Add(uniqueColors[colorCounter], colorCounter);
                    }
                }

                // One color-table entry per list position covers [c − 0.5, c + 0.5], so an integer
                // index c selects entry c.
                distinctColorTableList.Add(new DiscreteColorTableEntry(colorCounter - .5, colorCounter + .5,
                    uniqueColors[colorCounter].R, uniqueColors[colorCounter].G,
                    uniqueColors[colorCounter].B, uniqueColors[colorCounter].A));
            }

            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var row = rasterStore.RowCount;
            var column = rasterStore.ColumnCount;
            var gridNullValue = rasterStore.NullValue;
            var newGrid = new double[column, row];
            var newNullValue = rasterStoreFast.NullValue;
            for (var indexColumn = 0; indexColumn < column; indexColumn++)
            {
                for (var indexRow = 0; indexRow < row; indexRow++)
                {
                    // Null cells and cells holding 0 (all four bytes zero) both become the 255
                    // null index.
                    if (grid[indexColumn, indexRow] == gridNullValue || grid[indexColumn, indexRow] == 0)
                    {
                        newGrid[indexColumn, indexRow] = newNullValue;
                    }
                    else
                    {
                        // A pixel maps in two steps: its packed int goes to its (possibly
                        // averaged) color, and that color goes to its table index.
                        newGrid[indexColumn, indexRow] = colorIndex[
                            colorToColor[(int)grid[indexColumn, indexRow]]];
                    }
                }
            }

            rasterStoreFast.SetGrid(newGrid);
            rasterStoreFast.ColorTableList = distinctColorTableList;
            // The continuous table is built from the store's ZStatistics after SetGrid has
            // installed the index grid.
            rasterStoreFast.ContinuousColorTable = new ContinuousColorTables
                (rasterStoreFast.ZStatistics, distinctColorTableList, true);
            return rasterStoreFast;
        }

        public static BitArray GetBackgroundBitArray<T>(T rasterStore) where T : RasterStore, new()
        {
            var grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var nullValue = rasterStore.NullValue;
            return GetBackgroundBitArray(grid, nullValue);
        }

        /// <summary>
        /// Sets a bit, at the row-major index, for every null cell. Data cells leave their bit
        /// false.
        /// </summary>
        public static BitArray GetBackgroundBitArray(double[,] grid, double nullValue)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var output = new BitArray(columns * rows);
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (grid[c, r] == nullValue)
                    {
                        var i = (int)BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columns, c, r);
                        output[i] = true;
                    }
                }
            }

            return output;
        }

        public static List<Point> GetGridCoordinatesFromBitArray<T>(T rasterStore, BitArray bitArray,
            bool bitState)
            where T : RasterStore, new()
        {
            // The grid expression is evaluated and discarded. Only the envelope, dimensions and
            // null value are passed on.
            _ = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            var nullValue = rasterStore.NullValue;
            var envelope = rasterStore.Envelope;
            var columns = rasterStore.ColumnCount;
            var rows = rasterStore.RowCount;
            return GetGridCoordinatesFromBitArray(bitArray, envelope, columns, rows, nullValue, bitState);
        }

        /// <summary>
        /// Returns the map-space centre of every cell whose bit equals bitState. Used with
        /// GetBackgroundBitArray and true, it lists the centres of null cells.
        /// </summary>
        public static List<Point> GetGridCoordinatesFromBitArray(BitArray bitArray,
            Rect envelope, int columnCount, int rowCount, double nullValue, bool bitState)
        {
            var output = new List<Point>();
            for (var i = 0; i < bitArray.Length; i++)
            {
                if (bitArray.Get(i) != bitState)
                {
                    continue;
                }

                var colRow = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, (uint)i);
                var point = RasterMorphs.GridPoint2UTM(envelope.Width / columnCount,
                     envelope.Height / rowCount,
                     envelope.X,
                    envelope.Y,
                    envelope.Width, envelope.Height,
                    colRow.X, colRow.Y);
                output.Add(point);
            }

            return output;
        }

        /// <summary>
        /// Builds a cut/fill surface over the overlap of two rasters, where each cell is raster1 −
        /// raster2. Both rasters are null-checked and sanity-checked first, and non-overlapping
        /// envelopes throw.
        /// </summary>
        public static RasterStoreFast CreateDifferenceMap(RasterStoreFast rasterStore1,
            RasterStoreFast rasterStore2, double zeroCutFillRange, LorvaLioCutFillColorSchemesV2? cutFillColorScheme = null, string colorTableName = null)  
        {
            ExceptionHelper.ThrowIfArgNull(rasterStore1, nameof(rasterStore1));
            ExceptionHelper.ThrowIfArgNull(rasterStore2, nameof(rasterStore2));
            rasterStore1.SanityCheck();
            rasterStore2.SanityCheck();
            var rasterStoreDifference = rasterStore1.Clone();
            // The result's name is set from colorTableName, which may be null when the caller
            // omits it.
            rasterStoreDifference.RasterName = colorTableName;
            if (!rasterStoreDifference.Envelope.IntersectsWith(rasterStore2.Envelope))
            {
                throw new InvalidOperationException("Unable to calculate cut/fill due to an error with the RasterStores");
            }

            rasterStoreDifference.Envelope = Rect.Intersect(rasterStoreDifference.Envelope, rasterStore2.Envelope);
            // Both grids are cut to the same intersection envelope. The dimension checks below
            // throw if the subsets do not come out the same size.
            var grid1 = GridHelpers.GetGridSubset(rasterStore1, rasterStoreDifference.Envelope);
            var grid2 = GridHelpers.GetGridSubset(rasterStore2, rasterStoreDifference.Envelope);
            var max1 = grid1.GetLength(0);
            var max2 = grid1.GetLength(1);
            if (grid2.GetLength(0) != max1)
            {
                throw new InvalidOperationException("Column count is different then expected");
            }

            if (grid2.GetLength(1) != max2)
            {
                throw new InvalidOperationException("Row count is different then expected");
            }

            var nullValue1 = rasterStoreDifference.NullValue;
            var nullValue2 = rasterStore2.NullValue;

            for (var i = 0; i < max1; i++)
            {
                for (var j = 0; j < max2; j++)
                {
                    var es1 = grid1[i, j];
                    var es2 = grid2[i, j];
                    // Both present gives the difference: 102.5 over 100 gives 2.5, so positive
                    // means raster1 is higher. If exactly one is present the cell becomes 0. If
                    // both are null the cell keeps raster1's null value.
                    if (es1 != nullValue1 && es2 != nullValue2)
                    {
                        grid1[i, j] = es1 - es2;
                    }
                    else if (es1 != nullValue1 || es2 != nullValue2)
                    {
                        grid1[i, j] = 0;
                    }
                }
            }

            rasterStoreDifference.SetGrid(grid1);
            // A color table is built only when a scheme is supplied, but ZeroCutFillRange is
            // stored either way.
            if (cutFillColorScheme != null)
            {
                SetContinuousColorTable(rasterStoreDifference, cutFillColorScheme.Value,
                    zeroCutFillRange);
            }
            rasterStoreDifference.ZeroCutFillRange = zeroCutFillRange;

            return rasterStoreDifference;
        }
        
        /// <summary>
        /// Difference over raster1's envelope, with raster2 cut to that envelope. Unlike
        /// CreateDifferenceMap, a cell with either side null becomes null instead of 0, and a color
        /// table is always applied.
        /// </summary>
        public static T createDifferenceMap<T>(T rasterStore1, T rasterStore2, double zeroCutFillRange = 0,
            LorvaLioCutFillColorSchemesV2 cutFillColorScheme = LorvaLioCutFillColorSchemesV2.BiAspect)
            where T : RasterStore, new()
        {
            ExceptionHelper.ThrowIfArgNull(rasterStore1, nameof(rasterStore1));
            ExceptionHelper.ThrowIfArgNull(rasterStore2, nameof(rasterStore2));
            
            T rasterStoreDifference = Clone(rasterStore1);
            var grid1 = rasterStore1.GetGrid();
            var grid2 = GridHelpers.GetGridSubset(rasterStore2, rasterStore1.Envelope);
            var grid = new double[grid1.GetLength(0), grid2.GetLength(1)];
            var max1 = grid1.GetLength(0);
            var max2 = grid1.GetLength(1);
            var nullValue = rasterStoreDifference.NullValue;
            for (var i = 0; i < max1; i++)
            {
                for (var j = 0; j < max2; j++)
                {
                    var val1 = grid1[i, j];
                    if (val1 != nullValue && grid2[i, j] != rasterStore2.NullValue)
                    {
                        grid[i, j] = val1 - grid2[i, j];
                    }
                    else
                    {
                        grid[i, j] = nullValue;
                    }
                }
            }

            rasterStoreDifference.SetGrid(grid);
            SetContinuousColorTable(rasterStoreDifference, cutFillColorScheme, zeroCutFillRange);

            return rasterStoreDifference;
        }

        /// <summary>
        /// Stores the zero band, builds the discrete color list from the scheme, the band and the
        /// surface's Z statistics, then spans the continuous table from the statistics' minimum to
        /// maximum.
        /// </summary>
        public static void SetContinuousColorTable(RasterStore rasterStoreDifference,
            LorvaLioCutFillColorSchemesV2 cutFillColorScheme, double zeroCutFillRange)
        {
            rasterStoreDifference.ZeroCutFillRange = zeroCutFillRange;
            var stats =rasterStoreDifference.ZStatistics;
            rasterStoreDifference.ColorTableList =
                ColorTablesLib.ConvertColorSchemeToColorTableList(cutFillColorScheme,
                    zeroCutFillRange, stats);
            rasterStoreDifference.ContinuousColorTable = new ContinuousColorTables(stats.Minimum, stats.Maximum,rasterStoreDifference.ColorTableList, true);
        }

        /// <summary>
        /// Combines two rasters onto an extent aligned to raster1's cells. If either raster is
        /// null, the other is returned unchanged.
        /// </summary>
        public static RasterStoreFast UnionRasters(RasterStoreFast raster1, RasterStoreFast raster2,
            Func<double, double, double, double, double> combineElevation = null)
        {
            if (raster1 == null)
            {
                return raster2;
            }

            if (raster2 == null)
            {
                return raster1;
            }

            var extent = UnionExtents(raster1, raster2);
            // Cell counts are ceiled, so a partial cell at the edge of the extent still gets a
            // column or row.
            var columns = (int)Math.Ceiling(extent.Width / raster1.CellWidth);
            var rows = (int)Math.Ceiling(extent.Height / raster1.CellHeight);
            var grid1 = raster1.Grid;
            var grid2 = raster2.Grid;
            var envelope1 = raster1.Envelope;
            var envelope2 = raster2.Envelope;
            var grid = GridHelpers.InitializeGridWithValue(columns, rows, raster1.NullValue);
            var cellWidth = raster1.CellWidth;
            var cellHeight = raster1.CellHeight;

            // Rows run in parallel. Each iteration writes only its own row's cells, so no locking
            // is needed on the shared grid.
            Parallel.For(0, rows, row =>
            {
                for (var column = 0; column < columns; column++)
                {
                    var x = extent.X + column * cellWidth + cellWidth / 2;
                    var y = extent.Y + extent.Height - row * cellHeight - cellHeight / 2;
                    var v1 = GetRasterValue(grid1, envelope1, raster1.NullValue, x, y);
                    // Without a combiner, raster1 wins and raster2 fills gaps. A cell covered by
                    // neither ends up with raster2's null value, which is the NullValue the result
                    // declares.
                    if (combineElevation == null)
                    {
                        if (v1 == raster1.NullValue)
                        {
                            v1 = GetRasterValue(grid2, envelope2, raster2.NullValue, x, y);
                        }

                        grid[column, row] = v1;
                    }
                    else
                    {
                        var v2 = GetRasterValue(grid2, envelope2, raster2.NullValue, x, y);
                        // A combiner receives both values with their null sentinels and decides
                        // the cell itself.
                        grid[column, row] = combineElevation(v1, raster1.NullValue, v2, raster2.NullValue);
                    }
                }
            });

            return new RasterStoreFast
            {
                RasterDataType = RasterDataTypes.Double,
                Envelope = extent,
                UTMNS = raster1.UTMNS,
                UTMZone = raster1.UTMZone,
                RasterName = raster1.RasterName.Equals(raster2.RasterName) ? raster1.RasterName : "",
                DataUnits = raster1.DataUnits.Equals(raster2.DataUnits) ? raster1.DataUnits : "",
                ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                NullValue = raster2.NullValue,
                Grid = grid
            };
        }

        /// <summary>
        /// Returns an envelope that contains both rasters and stays aligned to raster1's grid. If
        /// one raster is null, the other's envelope (or Rect.Empty) is returned.
        /// </summary>
        public static Rect UnionExtents(RasterStoreFast raster1, RasterStoreFast raster2)
        {
            if (raster1 == null)
            {
                return raster2?.Envelope ?? Rect.Empty;
            }

            if (raster2 == null)
            {
                return raster1?.Envelope ?? Rect.Empty;
            }

            var extent1 = raster1.Envelope;
            var extent2 = raster2.Envelope;
            // If raster1 already contains raster2, raster1's envelope is returned without growing.
            if (extent1.Contains(extent2))
            {
                return extent1;
            }


            var newMinEasting = extent1.X;
            var newMaxEasting = extent1.X + extent1.Width;
            var newMinNorthing = extent1.Y;
            var newMaxNorthing = extent1.Y + extent1.Height;
            // Each side grows by whole cells of raster1 until it passes raster2's edge. Example:
            // extent1 X = 100 with 10 m cells and extent2 X = 73 gives a 27 m shortfall, 3 cells,
            // and a new west edge of 70.
            var distance = extent1.X - extent2.X;
            double count;
            if (distance > 0)
            {
                count = Math.Ceiling(distance / raster1.CellWidth);
                newMinEasting = newMinEasting - count * raster1.CellWidth;
            }

            distance = extent1.Y - extent2.Y;
            if (distance > 0)
            {
                count = Math.Ceiling(distance / raster1.CellHeight);
                newMinNorthing = newMinNorthing - count * raster1.CellHeight;
            }

            distance = extent2.X + extent2.Width - (extent1.X + extent1.Width);
            if (distance > 0)
            {
                count = Math.Ceiling(distance / raster1.CellWidth);
                newMaxEasting = newMaxEasting + count * raster1.CellWidth;
            }

            distance = extent2.Y + extent2.Height - (extent1.Y + extent1.Height);
            if (distance > 0)
            {
                count = Math.Ceiling(distance / raster1.CellHeight);
                newMaxNorthing = newMaxNorthing + count * raster1.CellHeight;
            }

            return new Rect(newMinEasting, newMinNorthing,
                newMaxEasting - newMinEasting, newMaxNorthing - newMinNorthing);
        }

        /// <summary>
        /// Splits a raster into two along the infinite line through pointA and pointB. Identical
        /// points, a split that leaves one side without data, or a failed sanity check all return
        /// null.
        /// </summary>
        public static RasterStoreFast[] SplitSurface(this RasterStoreFast rasterStore, Point pointA, Point pointB)
        {
            if (pointA == pointB)
            {
                return null;
            }

            var grid = rasterStore.Grid;
            var x = pointB.X - pointA.X;
            var y = pointB.Y - pointA.Y;
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var nullValue = rasterStore.NullValue;
            var envelope = rasterStore.Envelope;
            var grid1 = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);
            var grid2 = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);

            double value;
            var hasLeft = false;
            var hasRight = false;
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    var location = GridPoint2UTM(grid, envelope, column, row);
                    // The sign of the cross product tells which side a cell centre lies on. For A
                    // = (0, 0), B = (0, 10) and a centre at (−5, 5): 0·5 − 10·(−5) = 50 > 0, so
                    // cells west of a north-pointing line go to grid1.
                    var side = Math.Sign(x * (location.Y - pointA.Y) - y * (location.X - pointA.X));
                    value = grid[column, row];
                    if (side == 1)
                    {
                        grid1[column, row] = value; // send this value to one side of the dividing line
                        grid2[column, row] = nullValue; // the other gets nulls
                        if (value != nullValue)
                        {
                            hasLeft = true;
                        }

                        continue;
                    }
                    
                    {
                        grid2[column, row] = value; // send this value to one side of the dividing line
                        grid1[column, row] = nullValue; // the other gets nulls
                        if (value != nullValue)
                        {
                            hasRight = true;
                        }
                    }
                }
            }

            // Both halves must contain at least one data cell. Otherwise there is nothing to
            // split.
            if (!hasLeft || !hasRight)
            {
                return null;
            }

            var raster1 = rasterStore.Clone();
            raster1.Grid = grid1;
            // Each half is cropped to its data, then given color tables built from the original
            // surface. Both halves therefore keep the original color range instead of rescaling to
            // their own values.
            ClipNullMargins(raster1);
            raster1.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(rasterStore);
            raster1.ContinuousColorTable =
                new ContinuousColorTables(rasterStore.ZStatistics, raster1.ColorTableList, true);
            var raster2 = rasterStore.Clone();
            raster2.Grid = grid2;
            ClipNullMargins(raster2);
            raster2.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(rasterStore);
            raster2.ContinuousColorTable =
                new ContinuousColorTables(rasterStore.ZStatistics, raster2.ColorTableList, true);
            // A sanity-check failure is sent to telemetry and turned into a null result instead of
            // propagating.
            try
            {
                raster1.SanityCheck();
                raster2.SanityCheck();
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                return null;
            }

            return new[] { raster1, raster2 };
        }

        /// <summary>
        /// Like SplitSurface, but the side of each cell centre comes from
        /// PolyLineUtils.IsRightSideOfLine on a polyline. A line with fewer than two points returns
        /// null.
        /// </summary>
        public static RasterStoreFast[] SplitSurfaceWithLine(this RasterStoreFast rasterStore, List<Point> line)
        {
            if (line == null || line.Count < 2)
            {
                return null;
            }

            var grid = rasterStore.Grid;
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var nullValue = rasterStore.NullValue;
            var envelope = rasterStore.Envelope;
            var grid1 = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);
            var grid2 = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);

            double value;
            var hasLeft = false;
            var hasRight = false;
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    var location = GridPoint2UTM(grid, envelope, column, row);
                    // Cells not reported as right of the line go to grid1, which therefore
                    // includes whatever the helper reports as not-right.
                    var isLeftOfLine = !PolyLineUtils.IsRightSideOfLine(location, line);
                    value = grid[column, row];
                    if (isLeftOfLine)
                    {
                        grid1[column, row] = value; // send this value to one side of the dividing line
                        grid2[column, row] = nullValue; // the other gets nulls
                        if (value != nullValue)
                        {
                            hasLeft = true;
                        }

                        continue;
                    }

                    {
                        grid2[column, row] = value; // send this value to one side of the dividing line
                        grid1[column, row] = nullValue; // the other gets nulls
                        if (value != nullValue)
                        {
                            hasRight = true;
                        }
                    }
                }
            }

            if (!hasLeft || !hasRight)
            {
                return null;
            }

            var raster1 = rasterStore.Clone();
            raster1.Grid = grid1;
            ClipNullMargins(raster1);
            raster1.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(rasterStore);
            raster1.ContinuousColorTable =
                new ContinuousColorTables(rasterStore.ZStatistics, raster1.ColorTableList, true);
            var raster2 = rasterStore.Clone();
            raster2.Grid = grid2;
            ClipNullMargins(raster2);
            raster2.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(rasterStore);
            raster2.ContinuousColorTable =
                new ContinuousColorTables(rasterStore.ZStatistics, raster2.ColorTableList, true);
            try
            {
                raster1.SanityCheck();
                raster2.SanityCheck();
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                return null;
            }

            return new[] { raster1, raster2 };
        }

        /// <summary>
        /// Crops the raster in place to the smallest rectangle holding all non-null cells, updating
        /// both the grid and the envelope. Returns true once the crop is applied.
        /// </summary>
        public static bool ClipNullMargins(RasterStoreFast raster)
        {
            var grid = raster.Grid;
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var nullValue = raster.NullValue;
            var minRow = int.MaxValue;
            var maxRow = int.MinValue;
            var minColumn = int.MaxValue;
            var maxColumn = int.MinValue;
            // One pass over every cell tracks the extreme columns and rows of the non-null cells.
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    if (grid[column, row] != nullValue)
                    {
                        if (column < minColumn)
                        {
                            minColumn = column;
                        }

                        if (row < minRow)
                        {
                            minRow = row;
                        }

                        if (column > maxColumn)
                        {
                            maxColumn = column;
                        }

                        if (row > maxRow)
                        {
                            maxRow = row;
                        }
                    }
                }
            }

            var moreColumns = maxColumn - minColumn + 1;
            var moreRows = maxRow - minRow + 1;
            if (moreColumns <= 0 || moreRows <= 0)
            {
                return false;
            }

            var gridNew = new double[moreColumns, moreRows];
            for (var column = 0; column < moreColumns; column++)
            {
                for (var row = 0; row < moreRows; row++)
                {
                    // The kept block is copied so that cell (minColumn, minRow) becomes (0, 0).
                    gridNew[column, row] = grid[column + minColumn, row + minRow];
                }
            }

            var x = moreColumns * raster.CellWidth;
            var y = moreRows * raster.CellHeight;
            var extent = raster.Envelope;
            var minEasting = extent.X + minColumn * raster.CellWidth;
            // The new south edge is the old north edge, minus the rows dropped above, minus the
            // new height. Example: Y = 0, Height = 100, 1 m cells, minRow 10 and 20 kept rows give
            // Y = 70, covering 70–90.
            var minNorting = extent.Y + extent.Height - minRow * raster.CellHeight - y;
            var rect = new Rect(minEasting, minNorting, x, y);
            raster.Envelope = rect;
            raster.Grid = gridNew;
            
            return true;
        }

        /// <summary>
        /// Resamples a list of rasters onto the target raster's grid. Each cell takes the first
        /// raster in list order whose lookup returns a value, so earlier rasters have priority, the
        /// reverse of the generic MergeRasters.
        /// </summary>
        public static RasterStoreFast MergeRasters(RasterStoreFast targetExtentRaster, List<RasterStoreFast> rasters)
        {
            var grids = new List<double[,]>(rasters.Count);
            for (var i = 0; i < rasters.Count; i++)
            {
                grids.Add(rasters[i].Grid);
            }

            var extent = targetExtentRaster.Envelope;
            var columns = targetExtentRaster.ColumnCount;
            var rows = targetExtentRaster.RowCount;
            var nullValue = targetExtentRaster.NullValue;
            var grid = new double[columns, rows];

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < columns; j++)
                {
                    var location = GridPoint2UTM(targetExtentRaster, j, i);
                    double? value = null;
                    for (var n = 0; n < rasters.Count; n++)
                    {
                        var raster = rasters[n];
                        var g = grids[n];
                        // The lookup is the nullable nearest-cell GetRasterValue, which returns
                        // null outside a raster's envelope, so the loop moves on to the next
                        // raster there.
                        value = GetRasterValue(raster, location.X, location.Y);
                        if (value != null)
                        {
                            break;
                        }
                    }

                    // Cells no raster could supply get the target's null value.
                    grid[j, i] = value != null ? (double)value : nullValue;
                }
            }

            // The result is a clone of the target carrying the merged grid, with color tables
            // rebuilt from the target. SanityCheck may throw for the finished layer.
            var layer = targetExtentRaster.Clone();
            layer.DataUnits = targetExtentRaster.DataUnits;
            layer.Grid = grid;
            layer.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(targetExtentRaster);
            layer.ContinuousColorTable =
                new ContinuousColorTables(layer.ZStatistics, layer.ColorTableList, true);
            layer.SanityCheck();
            return layer;
        }

        /// <summary>
        /// A cell counts as boundary if it lies on the outer ring of the grid or, per GridHelpers,
        /// touches a null cell.
        /// </summary>
        public static bool IsOnBoundry(RasterStoreFast raster, Point<int> start)
        {
            return start.X == raster.ColumnCount - 1 ||
                    start.Y == raster.RowCount - 1 ||
                    start.X == 0 ||
                    start.Y == 0 ||
                    GridHelpers.GridTouchesANullValueCell(raster.Grid, raster.Grid.GetLength(0),
                        raster.Grid.GetLength(1), start.X, start.Y, raster.NullValue);
        }

        /// <summary>
        /// Rounds every non-null cell to the given number of decimals, in place and in parallel by
        /// column. 12.34567 at 3 decimals becomes round(12345.67) / 1000 = 12.346.
        /// </summary>
        public static RasterStoreFast RoundGrid(this RasterStoreFast raster, int numberOfDecimals = 3)
        {
            Parallel.For(0, raster.ColumnCount, x =>
            {
                for (var y = 0; y < raster.RowCount; y++)
                {
                    if (raster[x, y] != raster.NullValue)
                    {
                        // Math.Round's default midpoint rule rounds exact halves to the nearest
                        // even digit.
                        raster[x, y] = Math.Round(raster[x, y] * Math.Pow(10, numberOfDecimals)) /
                                       Math.Pow(10, numberOfDecimals);
                    }
                }
            });

            return raster;
        }

        /// <summary>
        /// Builds a lattice of points around a centre at spacing cellSize, rotated by −heading
        /// about the centre. Only points where the raster reports an elevation are kept.
        /// </summary>
        public static List<Point> GetGridOfPoints(RasterStoreFast raster, Point center, double cellSize,
            double heading = 0,
            double width = 0, double height = 0, uint maxCount = 100000000u)
        {
            cellSize = Math.Abs(cellSize);
            var horizontalDistance = 0.0;
            // A width of 0 uses the larger envelope side as the half-width, enough to cover the
            // whole raster from any centre inside it. A height of 0 reuses the half-width.
            var halfWidth = (width == 0) ? Math.Max(raster.Envelope.Width, raster.Envelope.Height) : width / 2;
            var halfHeight = (height == 0) ? halfWidth : height / 2;
            var allPoints = new List<Point>();
            // maxCount is checked only here, once per outer step, so the final list can hold up to
            // a column more points than maxCount.
            while (horizontalDistance < halfWidth && allPoints.Count < maxCount)
            {
                var verticalDistance = 0.0;
                while (verticalDistance < halfHeight)
                {
                    // Mirroring the offset into all four quadrants produces the same point several
                    // times along the axes. Distinct at the end removes those repeats. Example:
                    // spacing 1 and half sizes of 2 give 9 points.
                    var pointsAroundQuad = new[]
                    {
                        new Point(center.X + horizontalDistance, center.Y + verticalDistance),
                        new Point(center.X - horizontalDistance, center.Y + verticalDistance),
                        new Point(center.X + horizontalDistance, center.Y - verticalDistance),
                        new Point(center.X - horizontalDistance, center.Y - verticalDistance)
                    };
                    foreach (var pt in pointsAroundQuad)
                    {
                        var p = GeoCalcs.RotatePointAroundPoint(pt, center, -heading);
                        var gridToCalculate = raster.GetElevation(p);
                        if (gridToCalculate != null)
                        {
                            allPoints.Add(p);
                        }
                    }

                    verticalDistance += cellSize;
                }

                horizontalDistance += cellSize;
            }

            return allPoints.Distinct().ToList();
        }

        public static List<XYZPoint> GetElevationPointsFromGrid(this RasterStoreFast rasterStoreFast)
        {
            var surveyPoints = new List<XYZPoint>();
            var columns = rasterStoreFast.ColumnCount;
            var rows = rasterStoreFast.RowCount;
            // Sampling steps are chosen so that sampled points are at least 2 units apart. 0.5 m
            // cells give a step of 4, and cells of 2 m or more give a step of 1.
            var sureCellWidth = Math.Max(2, rasterStoreFast.CellHeight);
            var sureCellHeight = Math.Max(2, rasterStoreFast.CellWidth);
            var deltaRow = (int)(sureCellWidth / rasterStoreFast.CellHeight);
            var deltaColumn = (int)(sureCellHeight / rasterStoreFast.CellWidth);
            for (var column = 0; column < columns; column += deltaRow)
            {
                // The easting is the column's west edge, with no half-cell shift. Envelope.Bottom
                // is Y + Height, the north edge, so each point sits at its cell's north-west
                // corner instead of its centre.
                var y = rasterStoreFast.Envelope.X + rasterStoreFast.CellHeight * column;
                for (var row = 0; row < rows; row += deltaColumn)
                {
                    var x = rasterStoreFast.Envelope.Bottom - rasterStoreFast.CellWidth * row;
                    var val = rasterStoreFast.Grid[column, row];
                    if (val != rasterStoreFast.NullValue)
                    {
                        // The constructor receives the easting first and the northing second. Null
                        // cells produce no point.
                        surveyPoints.Add(new XYZPoint(y, x, val));
                    }
                }
            }

            return surveyPoints;
        }


        /// <summary>
        /// Get Elevation range from list of surfaces, optionally except as applied surfaces 
        /// In an agency workflow asbuilt and (opt)review really mean the same thing and we only want to watch the "existing" surface in the mix of 
        /// other layers
        /// </summary>
        /// <param name="rasters"></param>
        /// <param name="exceptAsApplied"></param>
        /// <returns></returns>
        public static (double Minimum, double Maximum) CalcNetZRange(this IEnumerable<RasterStoreFast>  rasters,  bool exceptAsApplied = false)
        {
            // An empty or null sequence returns (MaxValue, MinValue), an inverted range that
            // callers can detect as min > max. The same happens when no layer qualifies.
            var minZ = double.MaxValue;
            var maxZ = double.MinValue;
            if (rasters == null || !rasters.Any())
            {
                return (minZ, maxZ);
            }

            foreach (var r in rasters)
            {
                // With exceptAsApplied set, as-applied elevation layers are left out. Only layers
                // whose type counts as an elevation model contribute to the range.
                if (exceptAsApplied && r.LayerType == SurfaceLayerTypesV2.ElevationAsApplied)
                {
                    continue;
                }
                if (r != null && TCI.SurfaceLayerTypeIsElevationModel(r.LayerType))
                {
                    minZ = Math.Min(minZ, r.ZStatistics.Minimum);
                    maxZ = Math.Max(maxZ, r.ZStatistics.Maximum);
                }
            }

            return (minZ, maxZ);
        }

        public static double GetDefaultGridSize(RasterStoreFast raster)
        {
            // Uses the length unit from the current measurement settings for rounding.
            return GetDefaultGridSize(raster.Envelope.Width, raster.Envelope.Height,
                MeasurementSettings.Instance.LengthType);
        }

        public static double GetDefaultGridSize(double width, double height, LengthTypes looksNiceIn)
        {
            // Picks about a fifteenth of the larger side, rounded to a tidy length. A 300 by 150
            // extent gives 20 before that rounding.
            return Units.GetNicelyRoundedLengthUnits(Math.Max(width, height) / 15, looksNiceIn);
        }

        /// <summary>
        /// Creates a raster by calling the generator for every (column, row), where row 0 is the
        /// north row per GridPoint2UTM. A null from the generator stores nullValue.
        /// </summary>
        public static RasterStoreFast InitializeGridWithFormula(int nx, int ny, Func<int, int, double?> generator,
            double px,
            string name = "your raster", double nullValue = double.MaxValue, double westUtm = 0,
            double southUtm = 0)
        {
            var grid = new double[nx, ny];
            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    grid[i, j] = generator(i, j) ?? nullValue;
                }
            }


            // The envelope's south-west corner is (westUtm, southUtm), and its size is the pixel
            // size times the cell counts.
            var raster = new RasterStoreFast(RasterDataTypes.Double, name)
            {
                Grid = grid,
                Envelope = new Rect(westUtm, southUtm, px * nx, px * ny),
                NullValue = nullValue
            };
            return raster;
        }

        /// <summary>
        ///     Alias to handle deprecated name
        /// </summary>
        /// <param name="nx"></param>
        /// <param name="ny"></param>
        /// <param name="generator"></param>
        /// <param name="px"></param>
        /// <param name="name"></param>
        /// <param name="nullValue"></param>
        /// <param name="westUtm"></param>
        /// <param name="southUtm"></param>
        /// <returns></returns>
        public static RasterStoreFast MakeRasterFromFormula(int nx, int ny, Func<int, int, double?> generator,
            double px,
            string name = "your raster", double nullValue = double.MaxValue, double westUtm = 0,
            double southUtm = 0)
        {
            // Alias that forwards every argument unchanged.
            return InitializeGridWithFormula(nx, ny, generator, px, name, nullValue, westUtm, southUtm);
        }

        /// <summary>
        ///     Get the concave hull from a grid of points
        /// </summary>
        /// <param name="raster"></param>
        /// <param name="concavity"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static List<Point> GetGridHull(RasterStoreFast raster,
            double concavity = double.PositiveInfinity, CancellationToken cancellationToken = default)
        {
            // The hull is computed through the non-null cell centres, offset by half a cell with
            // mitred corners so it follows cell edges instead of centres, then thinned with a
            // tolerance of a third of a cell.
            var rawHull = GridHelpers.GetGridPointsHull(
                raster.Grid, raster.Envelope, raster.NullValue, concavity, cancellationToken);
            var offsetConvexHull = PolygonUtils.OffsetPolygon(rawHull, 0.5 * raster.CellWidth, JoinType.jtMiter);
            return LineSimplifier.DouglasPeuckerRingReduction(offsetConvexHull, 0.33 * raster.CellWidth);
        }

        /// <summary>
        /// Simplifies a survey polygon to use no more than maxTarget surface points. These are points that will be extracted from the
        /// by intersecting them with measurement points sources from instrument or machine.
        /// Points will be subsampled.
        /// </summary>
        /// <param name="surveyPointsToSimplify"></param>
        /// <param name="maxTarget"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static List<XYZPoint> SimplifySurvey(IEnumerable<XYZPoint> surveyPointsToSimplify,
            int maxTarget, CancellationToken cancellationToken = default)
        {
            // The input is materialised once. A null input returns null, and an empty one returns
            // a new empty list.
            var inputSurveyPoints = surveyPointsToSimplify?.ToList();
            if (inputSurveyPoints == null || !inputSurveyPoints.Any())
            {
                return inputSurveyPoints?.ToList();
            }

            // The cheaper inline thinning with a 2 m spacing is tried first. It returns null when
            // it predicts more than maxTarget points, and grid thinning then takes over.
            var simplified = SimplifySurveyInline(inputSurveyPoints, maxTarget, 2, cancellationToken);
            simplified ??= SimplifySurveyViaGrid(inputSurveyPoints, maxTarget, cancellationToken);

            return simplified;
        }

        
        /// <summary>
        /// Simplifies a nested list of survey points to use no more than maxTarget surface points. These are points that will be extracted from the
        /// by intersecting them with measurement points sources from instrument or machine.
        /// Points will be subsampled.
        /// </summary>
        /// <param name="surveyPointsListToSimplify"></param>
        /// <param name="maxTarget"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static IList<IList<XYZPoint>> SimplifySurvey(IEnumerable<IEnumerable<XYZPoint>> surveyPointsListToSimplify,
            int maxTarget, CancellationToken cancellationToken = default)
        {
            // Each inner list is simplified separately against the same maxTarget, keeping the
            // outer structure.
            var output = new List<IList<XYZPoint>>();
            foreach (var listPtsToSimplify in surveyPointsListToSimplify)
            {
                output.Add(SimplifySurvey(listPtsToSimplify, maxTarget, cancellationToken));
            }

            return output;
        }
        
        /// <summary>
        ///     Takes an input point cloud and thins it to a certain size by checking if the input point is within a certain
        ///     distance of the averaged in-line points.
        /// </summary>
        /// <param name="inputSurveyPoints"></param>
        /// <param name="maxTarget"></param>
        /// <param name="targetInlineDistanceM"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static List<XYZPoint> SimplifySurveyInline(IList<XYZPoint> inputSurveyPoints,  int maxTarget,
            double targetInlineDistanceM = 2, CancellationToken cancellationToken = default)
        {
            // Clusters consecutive points. A point joins the running cluster while it stays within
            // targetInlineDistanceM of the cluster's mean XY, and otherwise the cluster's mean is
            // emitted and a new cluster starts.
            using var tracker = Telemetry.TrackFunction("SimplifyInline", new (string, object)[]
            {
                ("point count", inputSurveyPoints?.Count()), ("maxTarget", maxTarget),
                ("targetInlineDistanceM", targetInlineDistanceM)
            });
            if (inputSurveyPoints == null || !inputSurveyPoints.Any())
            {
                return inputSurveyPoints?.ToList();
            }

            // Comparing squared distances avoids a square root per point.
            var targetInlineDistanceSquared = targetInlineDistanceM * targetInlineDistanceM;
            var output = new List<XYZPoint>();
            var firstPointPosition =
                inputSurveyPoints.Take(1).ToList(); //initialize with first point to average with first point
            Point pointToUseForCalculation;
            for (var index = 1; index < inputSurveyPoints.Count; index++)
            {
                // The cluster's mean position is recomputed for every new point. Example with a 2
                // m target: points at x = 0, 1 and 2.5 form one cluster, since 2.5 is exactly 2 m
                // from the mean 0.5 and the test is strictly greater than.
                pointToUseForCalculation = new Point(firstPointPosition.Average(p => p.X),
                    firstPointPosition.Average(p => p.Y));
                if (GeoCalcs.DistanceSquared(inputSurveyPoints[index], pointToUseForCalculation) > targetInlineDistanceSquared)
                {
                    // if the current input point is greater than targetInlineDistanceM then add the accumulated averaged point to the list
                    if (firstPointPosition.Any(c => c.HasZ))
                    {
                        output.Add(new XYZPoint(pointToUseForCalculation,
                            firstPointPosition.Where(p => p.HasZ).Average(p => p.Z)));
                    }
                    else
                    {
                        output.Add(new XYZPoint(pointToUseForCalculation));
                    }

                    // Empty the accumulated point version
                    firstPointPosition.Clear();
                }

                firstPointPosition.Add(inputSurveyPoints[index]);

                cancellationToken.ThrowIfCancellationRequested();
                // Whenever the output count is a multiple of 1024, the final count is projected as
                // output × total / index, and the method gives up if that exceeds maxTarget.
                // Example: 1024 outputs after 10 000 of 100 000 points projects 10 240, which
                // exceeds a target of 5 000. At count 0 the projection is 0, so the test cannot
                // fire before 1024 outputs.
                if (output.Count % 1024 == 0 && (output.Count * inputSurveyPoints.Count / index) > maxTarget)
                {
                    tracker.AddParameter("Stopped at", output.Count);
                    tracker.Success = false;
                    return null;
                }
            }
            
            // Average last points and save into new file.
            pointToUseForCalculation = new Point(firstPointPosition.Average(p => p.X), firstPointPosition.Average(p => p.Y));
            if (firstPointPosition.Any(c => c.HasZ))
            {
                output.Add(new XYZPoint(pointToUseForCalculation,
                    firstPointPosition.Where(p => p.HasZ).Average(p => p.Z)));
            }
            else
            {
                output.Add(new XYZPoint(pointToUseForCalculation));
            }

            tracker.AddParameter("output count",output.Count); 
            return output;
        }

        public static List<XYZPoint> SimplifySurveyViaGrid(IEnumerable<XYZPoint> inputSurveyPoints,double maxTarget, CancellationToken cancellationToken = default)
        {
            var extent = inputSurveyPoints.GetExtent2D();
            var totalArea = extent.Width * extent.Height;
            // Chooses a cell size that gives roughly maxTarget cells over the extent, clamped to
            // 0.25–32. Example: 1 000 by 1 000 m with a target of 10 000 gives √100 = 10 m. A
            // zero-area extent (collinear points) makes the overload below throw on its width or
            // height check.
            var pixelSize = Math.Min(32, Math.Max(0.25, Math.Sqrt(totalArea / maxTarget)));
            return SimplifySurveyViaGrid(inputSurveyPoints, extent, pixelSize, cancellationToken);
        }
        
        public static List<XYZPoint> SimplifySurveyViaGrid(IEnumerable<XYZPoint> inputSurveyPoints,
            Rect extentUTM, double pixelSize, CancellationToken cancellationToken = default)
        {
            using var tracker = Telemetry.TrackFunction("SimplifyByGrid", new (string, object)[]
            {
                ("point count", inputSurveyPoints?.Count()), ("pixel size", pixelSize), ("extent", extentUTM)
            });
            // Invalid pixel sizes and NaN, infinite or non-positive extents throw
            // ArgumentOutOfRangeException before any allocation.
            if (pixelSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pixelSize), pixelSize,
                    "Must be greater than 1. This is a programming error");
            }

            if (double.IsNaN(extentUTM.X) || double.IsNaN(extentUTM.Y) || double.IsNaN(extentUTM.Width) ||
                double.IsNaN(extentUTM.Height))
            {
                throw new ArgumentOutOfRangeException(nameof(extentUTM), extentUTM,
                    "The extent was invalid. This is a programming error");
            }

            if (double.IsInfinity(extentUTM.X) || double.IsInfinity(extentUTM.Y) || double.IsInfinity(extentUTM.Width) ||
                double.IsInfinity(extentUTM.Height))
            {
                throw new ArgumentOutOfRangeException(nameof(extentUTM), extentUTM,
                    "The extent was invalid. This is a programming error");
            }

            if (double.IsInfinity(extentUTM.X) || double.IsInfinity(extentUTM.Y) || double.IsInfinity(extentUTM.Width) ||
                double.IsInfinity(extentUTM.Height))
            {
                throw new ArgumentOutOfRangeException(nameof(extentUTM), extentUTM,
                    "The extent was invalid. This is a programming error");
            }

            if (extentUTM.Width <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(extentUTM), extentUTM,
                    "The extent was invalid. This is a programming error");
            }

            if (extentUTM.Height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(extentUTM), extentUTM,
                    "The extent was invalid. This is a programming error");
            }

            var success = true;
            // Inflating by one pixel on every side keeps points on the original max edge inside
            // the truncated column and row counts.
            extentUTM.Inflate(pixelSize, pixelSize);
            List<XYZPoint>[,] grid = null;
            int columns = 0;
            int rows = 0;
            // Bucket allocation is retried with a doubled cell size after each
            // OutOfMemoryException, up to a 10 000 size limit, beyond which an
            // InvalidOperationException is thrown. Cancellation is checked between retries.
            while (success)
            {
                try
                {
                    columns = (int)(extentUTM.Width/pixelSize);
                    rows = (int)(extentUTM.Height/pixelSize);
                    grid = new List<XYZPoint>[columns,rows];
                    Parallel.For(0, columns, x =>
                    {
                        for (var y = 0; y < rows; y++)
                        {
                            grid[x, y] = new List<XYZPoint>();
                        }
                    });
                    success = false;
                }
                catch (OutOfMemoryException)
                {
                    pixelSize *= 2;
                    tracker.AddParameter("incresed size: " + pixelSize, pixelSize);
                    if (pixelSize > 10000)
                    {
                        tracker.TrackException(new InvalidOperationException("Wasn't able to simplify the points. We weren't able to recover"));
                        throw new InvalidOperationException("Wasn't able to simplify the points. We weren't able to recover");
                    }
                    // lets try again with larger grid
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (Exception e)
                {
                    tracker.TrackException(e);
                    throw;
                }
            }

            if (grid == null)
            {
                throw new InvalidOperationException("How did you hit this code??");
            }

            // Points are binned in parallel. Each bucket list is locked on its own, so threads
            // contend only when they hit the same cell.
            Parallel.ForEach(inputSurveyPoints, inputPoint =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var gridLocation = GridHelpers.GetGridLocation(extentUTM, pixelSize, inputPoint.ToPoint());
                var location = grid[gridLocation.X, gridLocation.Y];
                lock (location)
                {
                    location.Add(inputPoint);
                }
            });

            var points = new List<XYZPoint>();
            // Each thread collects its own cell means, merged under a lock at the end. The order
            // of the output depends on thread scheduling and differs between runs.
            Parallel.For(0, columns, () => new List<XYZPoint>(), (x, loopState, localList) =>
                {
                    for (var y = 0; y < rows; y++)
                    {
                        var pts = grid[x, y];
                        if (pts.Any())
                        {
                            // A non-empty cell becomes one point at the mean X, Y and Z of the
                            // points in it.
                            localList.Add(new XYZPoint(pts.Average(c => c.X), pts.Average(c => c.Y),
                                    pts.Average(c => c.Z)));
                        }
                    }

                    return localList;
                },
                (List<XYZPoint> localList) =>
                {
                    lock (points)
                    {
                        points.AddRange(localList);
                    }
                });
            tracker.AddParameter("output count",points.Count);
            return points;
        }
    }
}
