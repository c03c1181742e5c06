using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode;
using TwoDTree.Double;

namespace MapLib
{
    /// <summary>
    /// Operations on raster grids held as [column, row] arrays. Row 0 is the northern edge of the
    /// envelope, so a UTM point maps to column (x - envelope.X) / cellSize and row
    /// (envelope.Top - y) / cellSize. Cells equal to the null value hold no data. Bit masks and
    /// cell indices are in row-major order: index = row * columns + column.
    /// </summary>
    public static class GridHelpers
    {
        /// <summary>Cell sizes are whole multiples of this (see RasterStore.SanityCheck).</summary>
        const double CELL_SIZE_STEP = 0.25;

        #region creation

        public static T[,] InitializeGridWithValue<T>(int columns, int rows, T value)
        {
            var grid = new T[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    grid[x, y] = value;
                }
            }
            return grid;
        }

        /// <summary>
        /// A null grid covering the envelope; the envelope's width and height grow to whole cells.
        /// </summary>
        public static double[,] InitializeGridBasedonEnvelope(ref Rect envelope, double nullValue, double pixelSize)
        {
            var columns = (int)Math.Ceiling(Math.Round(envelope.Width / pixelSize, 6));
            var rows = (int)Math.Ceiling(Math.Round(envelope.Height / pixelSize, 6));
            envelope = new Rect(envelope.X, envelope.Y, columns * pixelSize, rows * pixelSize);
            return InitializeGridWithValue(columns, rows, nullValue);
        }

        public static double[,] InitializeGridBasedonEnvelope(Rect envelope, double nullValue, double pixelSize)
        {
            return InitializeGridBasedonEnvelope(ref envelope, nullValue, pixelSize);
        }

        public static double[,] InitializeGridBasedOnBoundary(List<Point> boundary, out Rect envelope, double nullValue, double cellSize)
        {
            var bounds = new Rect(new Point(boundary.Min(p => p.X), boundary.Min(p => p.Y)), new Point(boundary.Max(p => p.X), boundary.Max(p => p.Y)));
            envelope = GetAcceptableEnvelopeBasedOnEnvelope(bounds, cellSize);
            return InitializeGridBasedonEnvelope(ref envelope, nullValue, cellSize);
        }

        public static double[,] CloneGrid(this double[,] grid)
        {
            return (double[,])grid?.Clone();
        }

        public static TOut[,] ConvertGridType<TIn, TOut>(TIn[,] grid)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var output = new TOut[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    output[x, y] = (TOut)Convert.ChangeType(grid[x, y], typeof(TOut), CultureInfo.InvariantCulture);
                }
            }
            return output;
        }

        #endregion

        #region size and location

        public static void GetSize<T>(T[,] grid, out int columns, out int rows)
        {
            columns = grid.GetLength(0);
            rows = grid.GetLength(1);
        }

        public static bool AreGridsSameSize(double[,] grid1, double[,] grid2)
        {
            return grid1 != null && grid2 != null && grid1.GetLength(0) == grid2.GetLength(0) && grid1.GetLength(1) == grid2.GetLength(1);
        }

        public static void VerifyGridSizes(this double[,] grid1, double[,] grid2)
        {
            if (!AreGridsSameSize(grid1, grid2))
            {
                throw new GridSizeException($"The grids differ in size ({grid1?.GetLength(0)}×{grid1?.GetLength(1)} and {grid2?.GetLength(0)}×{grid2?.GetLength(1)}).");
            }
        }

        public static void VerifyGridSizes(Rect envelope1, Rect envelope2)
        {
            if (Math.Abs(envelope1.X - envelope2.X) > 1e-6 || Math.Abs(envelope1.Y - envelope2.Y) > 1e-6
                || Math.Abs(envelope1.Width - envelope2.Width) > 1e-6 || Math.Abs(envelope1.Height - envelope2.Height) > 1e-6)
            {
                throw new GridSizeException($"The grids cover different areas ({envelope1} and {envelope2}).");
            }
        }

        public static bool IsInbounds<T>(T[,] grid, Point<int> point)
        {
            return point != null && point.X >= 0 && point.Y >= 0 && point.X < grid.GetLength(0) && point.Y < grid.GetLength(1);
        }

        public static bool IsInbounds<T>(T[,] grid, PoInt point)
        {
            return point.X >= 0 && point.Y >= 0 && point.X < grid.GetLength(0) && point.Y < grid.GetLength(1);
        }

        /// <summary>
        /// The cell holding a UTM point. Points outside the envelope give cells outside the grid;
        /// a point on the east or south edge belongs to the last column or row.
        /// </summary>
        public static PoInt GetGridLocation<T>(Rect envelope, T[,] grid, Point point)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var column = (int)Math.Floor(Math.Round(columns * (point.X - envelope.X) / envelope.Width, 6));
            var row = rows - (int)Math.Ceiling(Math.Round(rows * (point.Y - envelope.Y) / envelope.Height, 6));
            if (column == columns && point.X <= envelope.X + envelope.Width)
            {
                column--;
            }
            if (row == rows && point.Y >= envelope.Y)
            {
                row--;
            }
            return new PoInt(column, row);
        }

        public static PoInt GetGridLocation(this Rect envelope, double cellSize, Point point)
        {
            var columns = (int)Math.Round(envelope.Width / cellSize);
            var rows = (int)Math.Round(envelope.Height / cellSize);
            var column = (int)Math.Floor(Math.Round((point.X - envelope.X) / cellSize, 6));
            var row = (int)Math.Floor(Math.Round((envelope.Y + envelope.Height - point.Y) / cellSize, 6));
            if (column == columns && point.X <= envelope.X + envelope.Width)
            {
                column--;
            }
            if (row == rows && point.Y >= envelope.Y)
            {
                row--;
            }
            return new PoInt(column, row);
        }

        public static Point<int> GetGridLocation_Obsolete<T>(Rect envelope, T[,] grid, Point point)
        {
            var location = GetGridLocation(envelope, grid, point);
            return new Point<int>(location.X, location.Y);
        }

        public static Point<int> GetGridLocation_Obsolete(Rect envelope, double cellSize, Point point)
        {
            var location = GetGridLocation(envelope, cellSize, point);
            return new Point<int>(location.X, location.Y);
        }

        public static double GetGridValue(Rect envelope, double[,] grid, Point point, double nullValue)
        {
            var location = GetGridLocation(envelope, grid, point);
            return IsInbounds(grid, location) ? grid[location.X, location.Y] : nullValue;
        }

        public static Point<int> GetRowMajorOrderPointWithoutBoundsChecks(int columns, int rows, long index)
        {
            return new Point<int>((int)(index % columns), (int)(index / columns));
        }

        public static Point<T> GetRowMajorOrderPointWithoutBoundsChecks<T>(int columns, int rows, long index) where T : struct, IComparable
        {
            return new Point<T>((T)Convert.ChangeType(index % columns, typeof(T)), (T)Convert.ChangeType(index / columns, typeof(T)));
        }

        /// <summary>The in-bounds, non-null cells among the eight around a cell.</summary>
        public static IEnumerable<Point<int>> GetAllNeighbors(int x, int y, double[,] grid, double nullValue, int columns, int rows)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    var nx = x + dx;
                    var ny = y + dy;
                    if ((dx != 0 || dy != 0) && nx >= 0 && ny >= 0 && nx < columns && ny < rows && grid[nx, ny] != nullValue)
                    {
                        yield return new Point<int>(nx, ny);
                    }
                }
            }
        }

        public static bool GridTouchesANullValueCell(double[,] grid, int columns, int rows, int x, int y, double nullValue)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    var nx = x + dx;
                    var ny = y + dy;
                    if (nx >= 0 && ny >= 0 && nx < columns && ny < rows && grid[nx, ny] == nullValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks the cells from <paramref name="from"/> towards <paramref name="to"/> and returns the
        /// first one that holds data.
        /// </summary>
        public static Point<int> FindNonNullPointOnLine(double[,] grid, double nullValue, Point<int> from, Point<int> to)
        {
            var steps = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
            for (int i = 0; i <= steps; i++)
            {
                var t = steps == 0 ? 0 : (double)i / steps;
                var point = new Point<int>((int)Math.Round(from.X + t * (to.X - from.X)), (int)Math.Round(from.Y + t * (to.Y - from.Y)));
                if (IsInbounds(grid, point) && grid[point.X, point.Y] != nullValue)
                {
                    return point;
                }
            }
            throw new InvalidOperationException("No cell with data lies on the line.");
        }

        #endregion

        #region cell size and envelopes

        public static bool GridCellSizeIsAcceptable(double pixelSize)
        {
            return pixelSize > 0 && pixelSize % CELL_SIZE_STEP == 0;
        }

        public static double GetNearestAcceptableGridCellSize(double cellSize, bool roundUp)
        {
            var steps = roundUp ? Math.Ceiling(Math.Round(cellSize / CELL_SIZE_STEP, 6)) : Math.Round(cellSize / CELL_SIZE_STEP);
            return Math.Max(1, steps) * CELL_SIZE_STEP;
        }

        /// <summary>The smallest envelope on whole multiples of the pixel size that holds this one.</summary>
        public static Rect GetAcceptableEnvelopeBasedOnEnvelope(Rect envelope, double pixelSize)
        {
            var left = Math.Floor(Math.Round(envelope.X / pixelSize, 6)) * pixelSize;
            var bottom = Math.Floor(Math.Round(envelope.Y / pixelSize, 6)) * pixelSize;
            var right = Math.Ceiling(Math.Round((envelope.X + envelope.Width) / pixelSize, 6)) * pixelSize;
            var top = Math.Ceiling(Math.Round((envelope.Y + envelope.Height) / pixelSize, 6)) * pixelSize;
            return new Rect(left, bottom, Math.Max(pixelSize, right - left), Math.Max(pixelSize, top - bottom));
        }

        /// <summary>
        /// Resamples a grid to another cell size over the acceptable envelope of that size. Returns
        /// false (and no grid) when the cell size is not acceptable.
        /// </summary>
        public static bool ResampleGrid(double[,] grid, Rect envelope, double nullValue, double cellSize, out double[,] newGrid, out Rect newEnvelope)
        {
            if (grid == null || !GridCellSizeIsAcceptable(cellSize))
            {
                newGrid = null;
                newEnvelope = envelope;
                return false;
            }
            newEnvelope = GetAcceptableEnvelopeBasedOnEnvelope(envelope, cellSize);
            newGrid = ResampleGridToNewEnvelope(grid, envelope, nullValue, newEnvelope, cellSize);
            return true;
        }

        /// <summary>
        /// A grid over the new envelope whose cells take the value of the old grid at their centres
        /// (interpolated when the cell sizes differ).
        /// </summary>
        public static double[,] ResampleGridToNewEnvelope(double[,] grid, Rect envelope, double nullValue, Rect newEnvelope, double pixelSize)
        {
            var newGrid = InitializeGridBasedonEnvelope(ref newEnvelope, nullValue, pixelSize);
            var sameSize = Math.Abs(envelope.Width / grid.GetLength(0) - pixelSize) < 1e-9;
            for (int x = 0; x < newGrid.GetLength(0); x++)
            {
                for (int y = 0; y < newGrid.GetLength(1); y++)
                {
                    var utm = RasterMorphs.GridPoint2UTM(pixelSize, pixelSize, newEnvelope.X, newEnvelope.Y, newEnvelope.Width, newEnvelope.Height, x, y);
                    newGrid[x, y] = sameSize
                        ? GetGridValue(envelope, grid, utm, nullValue)
                        : RasterMorphs.GetRasterValueClosestQuad(grid, envelope, nullValue, utm.X, utm.Y);
                }
            }
            return newGrid;
        }

        /// <summary>
        /// The grid's cells over another envelope of the same cell size; cells off the raster are null.
        /// </summary>
        public static double[,] GetGridSubset(this RasterStore rasterStore, Rect envelope)
        {
            var cellSize = rasterStore.CellWidth;
            var subset = InitializeGridWithValue((int)Math.Round(envelope.Width / cellSize), (int)Math.Round(envelope.Height / cellSize), rasterStore.NullValue);
            var grid = (rasterStore as RasterStoreFast)?.Grid ?? rasterStore.GetGrid();
            for (int x = 0; x < subset.GetLength(0); x++)
            {
                for (int y = 0; y < subset.GetLength(1); y++)
                {
                    var utm = RasterMorphs.GridPoint2UTM(cellSize, cellSize, envelope.X, envelope.Y, envelope.Width, envelope.Height, x, y);
                    subset[x, y] = GetGridValue(rasterStore.Envelope, grid, utm, rasterStore.NullValue);
                }
            }
            return subset;
        }

        #endregion

        #region arithmetic

        public static int CalcNonNullCount(this double[,] grid, double nullValue)
        {
            var count = 0;
            foreach (var value in grid)
            {
                if (value != nullValue)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Sets every cell with data to <paramref name="map"/> of its value; null cells stay null.</summary>
        static double[,] mapNonNullCellsInPlace(double[,] grid, double nullValue, Func<double, double> map)
        {
            for (int x = 0; x < grid.GetLength(0); x++)
            {
                for (int y = 0; y < grid.GetLength(1); y++)
                {
                    if (grid[x, y] != nullValue)
                    {
                        grid[x, y] = map(grid[x, y]);
                    }
                }
            }
            return grid;
        }

        public static double[,] AddValueToGridInPlace(this double[,] grid, double nullValue, double value)
        {
            return mapNonNullCellsInPlace(grid, nullValue, v => v + value);
        }

        public static double[,] MultiplyGridByValueToNewGrid(this double[,] grid, double nullValue, double value)
        {
            return mapNonNullCellsInPlace(CloneGrid(grid), nullValue, v => v * value);
        }

        /// <summary>Cell by cell grid1 − grid2; null where either is null.</summary>
        public static double[,] SubtractGridsToNewGrid(double[,] grid1, double[,] grid2, double nullValue)
        {
            VerifyGridSizes(grid1, grid2);
            var output = new double[grid1.GetLength(0), grid1.GetLength(1)];
            for (int x = 0; x < output.GetLength(0); x++)
            {
                for (int y = 0; y < output.GetLength(1); y++)
                {
                    output[x, y] = grid1[x, y] == nullValue || grid2[x, y] == nullValue ? nullValue : grid1[x, y] - grid2[x, y];
                }
            }
            return output;
        }

        /// <summary>Replaces every cell equal to <paramref name="value"/> (NaN matches NaN).</summary>
        public static double[,] ReplaceValueInPlace(this double[,] grid, double value, double replacement)
        {
            var isNaN = double.IsNaN(value);
            for (int x = 0; x < grid.GetLength(0); x++)
            {
                for (int y = 0; y < grid.GetLength(1); y++)
                {
                    if (grid[x, y] == value || (isNaN && double.IsNaN(grid[x, y])))
                    {
                        grid[x, y] = replacement;
                    }
                }
            }
            return grid;
        }

        public static double[,] RoundGridValues(double[,] grid, int decimals, double nullValue)
        {
            return mapNonNullCellsInPlace(CloneGrid(grid), nullValue, v => Math.Round(v, decimals));
        }

        /// <summary>Every cell with data becomes 1, so the whole footprint is one zone.</summary>
        public static double[,] MakeGridBinary(double[,] grid, double nullValue)
        {
            return mapNonNullCellsInPlace(CloneGrid(grid), nullValue, v => 1);
        }

        /// <summary>
        /// Gives each cell the mean of the cells of its class, the classes holding values in
        /// (Min, Max]; a cell in no class (or null) becomes null.
        /// </summary>
        public static double[,] QuantizeGrid(double[,] grid, double nullValue, IEnumerable<Range> classes)
        {
            var ranges = classes.ToList();
            int classOf(double value)
            {
                var index = ranges.FindIndex(r => r.Min < value && value <= r.Max);
                return index >= 0 ? index : ranges.FindIndex(r => r.Min <= value && value <= r.Max);
            }

            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var classIndex = new int[columns, rows];
            var sums = new double[ranges.Count];
            var counts = new int[ranges.Count];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    var index = grid[x, y] == nullValue ? -1 : classOf(grid[x, y]);
                    classIndex[x, y] = index;
                    if (index >= 0)
                    {
                        sums[index] += grid[x, y];
                        counts[index]++;
                    }
                }
            }

            var output = new double[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    var index = classIndex[x, y];
                    output[x, y] = index < 0 ? nullValue : sums[index] / counts[index];
                }
            }
            return output;
        }

        #endregion

        /// <summary>A class of values for QuantizeGrid: (Min, Max].</summary>
        public class Range
        {
            public Range(double min, double max)
            {
                Min = min;
                Max = max;
            }

            public double Min { get; }

            public double Max { get; }
        }

        #region cut and fill

        /// <summary>Sum of (raw − target) over the cells where raw is above target (cut, in cell units).</summary>
        public static double UnitVolumeOfGridGreaterThan(double[,] rawGrid, double[,] targetGrid, double nullValue)
        {
            return sumOverCells(rawGrid, targetGrid, nullValue, d => d > 0 ? d : 0);
        }

        /// <summary>Sum of (target − raw) over the cells where raw is below target (fill, in cell units).</summary>
        public static double UnitVolumeOfGridLessThan(double[,] rawGrid, double[,] targetGrid, double nullValue)
        {
            return sumOverCells(rawGrid, targetGrid, nullValue, d => d < 0 ? -d : 0);
        }

        public static double UnitAreaOfGridGreaterThan(double[,] rawGrid, double[,] targetGrid, double nullValue)
        {
            return sumOverCells(rawGrid, targetGrid, nullValue, d => d > 0 ? 1 : 0);
        }

        public static double UnitAreaOfGridLessThan(double[,] rawGrid, double[,] targetGrid, double nullValue)
        {
            return sumOverCells(rawGrid, targetGrid, nullValue, d => d < 0 ? 1 : 0);
        }

        /// <summary>Cut volume over fill volume between the raw and the target grids.</summary>
        public static double CalculateCutFillRatio(double[,] rawGrid, double[,] targetGrid, double nullValue)
        {
            return UnitVolumeOfGridGreaterThan(rawGrid, targetGrid, nullValue) / UnitVolumeOfGridLessThan(rawGrid, targetGrid, nullValue);
        }

        /// <summary>
        /// Shifts the target grid in place so that fill − cut equals the import volume (negative:
        /// export), and returns the shift.
        /// </summary>
        public static double SetImportExport(double importVolume, double[,] targetGrid, double[,] rawGrid, double nullValue, double cellSize)
        {
            var netUnitVolume = sumOverCells(rawGrid, targetGrid, nullValue, d => -d);
            var cellCount = sumOverCells(rawGrid, targetGrid, nullValue, d => 1);
            if (cellCount == 0)
            {
                return 0;
            }
            var bias = (importVolume / (cellSize * cellSize) - netUnitVolume) / cellCount;
            AddValueToGridInPlace(targetGrid, nullValue, bias);
            return bias;
        }

        static double sumOverCells(double[,] rawGrid, double[,] targetGrid, double nullValue, Func<double, double> rawMinusTarget)
        {
            var sum = 0.0;
            for (int x = 0; x < targetGrid.GetLength(0); x++)
            {
                for (int y = 0; y < targetGrid.GetLength(1); y++)
                {
                    var target = targetGrid[x, y];
                    var raw = rawGrid[x, y];
                    if (target != nullValue && raw != nullValue)
                    {
                        sum += rawMinusTarget(raw - target);
                    }
                }
            }
            return sum;
        }

        #endregion

        #region distinct values and masks

        public static List<double> GetDistinctNonNullGridValues(double[,] grid, double nullValue)
        {
            return GetDistinctNonNullGridValuesHashSet(grid, nullValue).ToList();
        }

        public static HashSet<double> GetDistinctNonNullGridValuesHashSet(double[,] grid, double nullValue)
        {
            return GetDistinctNonNullGridValuesHashSetCountLimited(grid, nullValue, int.MaxValue);
        }

        /// <summary>Stops collecting once <paramref name="limit"/> values are found.</summary>
        public static HashSet<double> GetDistinctNonNullGridValuesHashSetCountLimited(double[,] grid, double nullValue, int limit)
        {
            var values = new HashSet<double>();
            foreach (var value in grid)
            {
                if (value != nullValue && values.Add(value) && values.Count >= limit)
                {
                    break;
                }
            }
            return values;
        }

        public static List<double> GetListOfDistinctGridValuesParallel(double[,] grid)
        {
            var values = new ConcurrentDictionary<double, byte>();
            Parallel.For(0, grid.GetLength(0), x =>
            {
                for (int y = 0; y < grid.GetLength(1); y++)
                {
                    values.TryAdd(grid[x, y], 0);
                }
            });
            return values.Keys.ToList();
        }

        public static BitArray GetNonNullBitmaskFromGrid(this double[,] grid, double nullValue)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var bitArray = new BitArray(columns * rows);
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    bitArray[y * columns + x] = grid[x, y] != nullValue;
                }
            }
            return bitArray;
        }

        /// <summary>A mask of the cells whose value lies in [minimum, maximum].</summary>
        public static BitArray CreateSingleZone(this double[,] grid, double minimum, double maximum, CancellationToken cancellationToken = default)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var bitArray = new BitArray(columns * rows);
            for (int y = 0; y < rows; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int x = 0; x < columns; x++)
                {
                    var value = grid[x, y];
                    bitArray[y * columns + x] = value >= minimum && value <= maximum;
                }
            }
            return bitArray;
        }

        #endregion

        #region hulls and edges

        /// <summary>A 2-D tree (in grid units) of the data cells that border no data or the grid's edge.</summary>
        public static TwoDTree<double> GetKdTreeFromGridEdges(double[,] grid, int columns, int rows, double nullValue)
        {
            var tree = new TwoDTree<double>();
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (grid[x, y] != nullValue
                        && (x == 0 || y == 0 || x == columns - 1 || y == rows - 1 || GridTouchesANullValueCell(grid, columns, rows, x, y, nullValue)))
                    {
                        tree.Insert(x, y, grid[x, y]);
                    }
                }
            }
            return tree;
        }

        static List<Point> nonNullCellCentres(double[,] grid, Rect envelope, double nullValue)
        {
            var points = new List<Point>();
            for (int x = 0; x < grid.GetLength(0); x++)
            {
                for (int y = 0; y < grid.GetLength(1); y++)
                {
                    if (grid[x, y] != nullValue)
                    {
                        points.Add(RasterMorphs.GridPoint2UTM(grid, envelope, x, y));
                    }
                }
            }
            return points;
        }

        /// <summary>The convex hull (not closed) of the centres of the cells with data, in UTM.</summary>
        public static List<Point> GetGridNonNullConvexHull(double[,] grid, Rect envelope, double nullValue)
        {
            return PolygonUtils.GetConvexHull(nonNullCellCentres(grid, envelope, nullValue), false, true, CancellationToken.None);
        }

        /// <summary>
        /// The hull of the centres of the cells with data; convex when the concavity is infinite,
        /// otherwise concave.
        /// </summary>
        public static List<Point> GetGridPointsHull(double[,] grid, Rect envelope, double nullValue, double concavity, CancellationToken cancellationToken)
        {
            var points = nonNullCellCentres(grid, envelope, nullValue);
            return double.IsPositiveInfinity(concavity)
                ? PolygonUtils.GetConvexHull(points, false, true, cancellationToken)
                : MapLib.ConcaveHull.ConcaveHull.GenerateHull(points, concavity, true, cancellationToken);
        }

        #endregion

        #region smoothing and resizing

        static double[,] kernelFilter(double[,] grid, double nullValue, int radius, Func<List<double>, double> combine,
            ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var output = new double[columns, rows];
            var done = 0;
            Parallel.For(0, columns, new ParallelOptions { CancellationToken = cancellationToken }, x =>
            {
                var window = new List<double>();
                for (int y = 0; y < rows; y++)
                {
                    if (grid[x, y] == nullValue)
                    {
                        output[x, y] = nullValue;
                        continue;
                    }
                    window.Clear();
                    for (int kx = Math.Max(0, x - radius); kx <= Math.Min(columns - 1, x + radius); kx++)
                    {
                        for (int ky = Math.Max(0, y - radius); ky <= Math.Min(rows - 1, y + radius); ky++)
                        {
                            if (grid[kx, ky] != nullValue)
                            {
                                window.Add(grid[kx, ky]);
                            }
                        }
                    }
                    output[x, y] = combine(window);
                }
                var count = Interlocked.Increment(ref done);
                progressEvent?.Invoke(null, new ProgressChangedEventArgs(100 * count / columns, null));
            });
            return output;
        }

        /// <summary>Mean over a square kernel of the given (odd) width; null cells stay null.</summary>
        public static double[,] SmoothGrid(double[,] grid, double nullValue, int kernelWidth, ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            return kernelFilter(grid, nullValue, kernelWidth / 2, w => w.Average(), progressEvent, cancellationToken);
        }

        public static double[,] GridSmoothingByAverage(double[,] grid, double nullValue, int pixel)
        {
            return kernelFilter(grid, nullValue, pixel, w => w.Average());
        }

        public static double[,] GridSmoothingByMedian(double[,] grid, double nullValue, int pixel)
        {
            return kernelFilter(grid, nullValue, pixel, w =>
            {
                w.Sort();
                return w.Count % 2 == 1 ? w[w.Count / 2] : (w[w.Count / 2 - 1] + w[w.Count / 2]) / 2;
            });
        }

        /// <summary>Each block of factor × factor cells becomes the mean of its cells with data.</summary>
        public static double[,] DownsampleGrid(double[,] grid, int factor, double nullValue, CancellationToken cancellationToken = default)
        {
            if (factor <= 1)
            {
                return grid;
            }
            var columns = Math.Max(1, grid.GetLength(0) / factor);
            var rows = Math.Max(1, grid.GetLength(1) / factor);
            var output = new double[columns, rows];
            for (int x = 0; x < columns; x++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int y = 0; y < rows; y++)
                {
                    double sum = 0;
                    int count = 0;
                    for (int bx = x * factor; bx < Math.Min(grid.GetLength(0), (x + 1) * factor); bx++)
                    {
                        for (int by = y * factor; by < Math.Min(grid.GetLength(1), (y + 1) * factor); by++)
                        {
                            if (grid[bx, by] != nullValue)
                            {
                                sum += grid[bx, by];
                                count++;
                            }
                        }
                    }
                    output[x, y] = count == 0 ? nullValue : sum / count;
                }
            }
            return output;
        }

        /// <summary>Each block of factor × factor cells becomes the value of its first cell.</summary>
        public static double[,] DownsampleGridOld(double[,] grid, int factor, double nullValue)
        {
            if (factor <= 1)
            {
                return grid;
            }
            var output = new double[Math.Max(1, grid.GetLength(0) / factor), Math.Max(1, grid.GetLength(1) / factor)];
            for (int x = 0; x < output.GetLength(0); x++)
            {
                for (int y = 0; y < output.GetLength(1); y++)
                {
                    output[x, y] = grid[x * factor, y * factor];
                }
            }
            return output;
        }

        /// <summary>Grows the data by one cell: each null cell beside data (at least <paramref name="minimumNeighbours"/> of its eight) takes the mean of its neighbours with data.</summary>
        public static void CreepGridInPlaceBySinglePixel(double[,] grid, double nullValue, int minimumNeighbours = 1)
        {
            var columns = grid.GetLength(0);
            var rows = grid.GetLength(1);
            var source = CloneGrid(grid);
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (source[x, y] != nullValue)
                    {
                        continue;
                    }
                    var neighbours = GetAllNeighbors(x, y, source, nullValue, columns, rows).ToList();
                    if (neighbours.Count >= minimumNeighbours)
                    {
                        grid[x, y] = neighbours.Average(p => source[p.X, p.Y]);
                    }
                }
            }
        }

        #endregion

        #region text form

        /// <summary>One line per row, north first; a null cell is an empty field.</summary>
        public static string SerializeGridToString(double[,] grid, string columnSeparator, string rowSeparator, double nullValue)
        {
            var builder = new StringBuilder();
            for (int y = 0; y < grid.GetLength(1); y++)
            {
                if (y > 0)
                {
                    builder.Append(rowSeparator);
                }
                for (int x = 0; x < grid.GetLength(0); x++)
                {
                    if (x > 0)
                    {
                        builder.Append(columnSeparator);
                    }
                    if (grid[x, y] != nullValue)
                    {
                        builder.Append(grid[x, y].ToString("R", CultureInfo.InvariantCulture));
                    }
                }
            }
            return builder.ToString();
        }

        public static double[,] DeserializeGridFromString(string text, string columnSeparator, string rowSeparator, double nullValue)
        {
            var lines = text.Split(new[] { rowSeparator }, StringSplitOptions.None);
            var cells = lines.Select(l => l.Split(new[] { columnSeparator }, StringSplitOptions.None)).ToList();
            var grid = new double[cells.Count == 0 ? 0 : cells[0].Length, cells.Count];
            for (int y = 0; y < cells.Count; y++)
            {
                for (int x = 0; x < grid.GetLength(0); x++)
                {
                    var field = x < cells[y].Length ? cells[y][x] : string.Empty;
                    grid[x, y] = field.Length == 0 ? nullValue : double.Parse(field, CultureInfo.InvariantCulture);
                }
            }
            return grid;
        }

        #endregion
    }

    /// <summary>Thrown when two grids that must match differ in size or footprint.</summary>
    public class GridSizeException : Exception
    {
        public GridSizeException(string message) : base(message)
        {
        }
    }

}
