/*
 * Stores a raster grid in one of three typed backing arrays (bool, double or Int16), chosen by
 * RasterDataType, and converts values to and from double at the edges. Each type marks null cells
 * differently: Double keeps the raw value, Int16 stores Int16.MinValue as a sentinel, and Boolean
 * folds null into false. GetGrid translates these markers back to NullValue. SetGrid must run
 * first, because it sets GridSize and allocates the only backing array the cell accessors use.
 * GridDimensions carries the column and row counts.
 */
using System;
using System.Windows.Threading;
using CommonLib.HelperCode;

namespace MapLib
{
    [Serializable]
    public class RasterValues
    {
        public RasterDataTypes RasterDataType { get; set; } = RasterDataTypes.Double;

        /// <summary>
        /// Defaults to NaN. isNullValue handles that case, because NaN never equals itself.
        /// </summary>
        private double _nullValue = double.NaN;

        public double NullValue { get { return _nullValue; } set { _nullValue = value; } }

        public RasterValues()
        {
        }

        /// <summary>
        /// Leaves GridSize at zero columns and rows, with no backing array, until SetGrid is
        /// called.
        /// </summary>
        public RasterValues(RasterDataTypes rasterDataType, double nullValue)
        {
            RasterDataType = rasterDataType;
            NullValue = nullValue;
        }

        public RasterValues(RasterDataTypes rasterDataType, double nullValue, double[,] grid)
        {
            RasterDataType = rasterDataType;
            NullValue = nullValue;
            SetGrid(grid);
        }

        public GridDimensions GridSize { get; set; }

        /// <summary>
        /// Replaces any earlier contents. The first dimension of grid is read as columns and the
        /// second as rows.
        /// </summary>
        public void SetGrid(double[,] grid)
        {
            // Clearing all three arrays first ensures that only the array for the current
            // RasterDataType holds data.
            clearAllGrids();
            GridSize = new GridDimensions() { ColumnCount = grid.GetLength(0), RowCount = grid.GetLength(1) };
            var colCount = GridSize.ColumnCount;
            var rows = GridSize.RowCount;
            switch (RasterDataType)
            {
                case RasterDataTypes.Boolean:
                    _gridBoolean = new bool[colCount, rows];
                    for (int column = 0; column < colCount; column++)
                    {
                        for (int row = 0; row < rows; row++)
                        {
                            if (isNullValue(grid[column, row]))
                            {
                                _gridBoolean[column, row] = false;
                            }
                            else
                            {
                                // Any nonzero value becomes true. For example, 2.5 is stored as
                                // true and reads back from GetGrid as 1.
                                _gridBoolean[column, row] = Convert.ToBoolean(grid[column, row]);
                            }
                        }
                    }
                    break;
                case RasterDataTypes.Double:
                    _gridDouble = new double[colCount, rows];
                    for (int column = 0; column < colCount; column++)
                    {
                        for (int row = 0; row < rows; row++)
                        {
                            _gridDouble[column, row] = grid[column, row];
                        }
                    }
                    break;
                case RasterDataTypes.Int16:
                    _gridInt16 = new Int16[colCount, rows];
                    for (int column = 0; column < colCount; column++)
                    {
                        for (int row = 0; row < rows; row++)
                        {
                            if (isNullValue(grid[column, row]))
                            {
                                // Int16.MinValue is the null sentinel, so an input of exactly
                                // -32768 also reads back as NullValue.
                                _gridInt16[column, row] = Int16.MinValue;
                            }
                            else
                            {
                                // Convert.ToInt16 rounds to the nearest integer, with halves going
                                // to even (12.5 becomes 12), and throws OverflowException outside
                                // -32768 to 32767.
                                _gridInt16[column, row] = Convert.ToInt16(grid[column, row]);
                            }
                        }
                    }
                    break;
                // Any other data type leaves every backing array null.
                default:
                    break;
            }
        }

        /// <summary>
        /// Requires a prior SetGrid with the same RasterDataType, and indexes within GridSize. Null
        /// handling matches SetGrid.
        /// </summary>
        public void SetGridCellValue(int column, int row, double val)
        {
            switch (RasterDataType)
            {
                case RasterDataTypes.Boolean:
                    _gridBoolean[column, row] = !isNullValue(val) && Convert.ToBoolean(val);
                    break;
                case RasterDataTypes.Double:
                    _gridDouble[column, row] = val;
                    break;
                case RasterDataTypes.Int16:
                    if (isNullValue(val))
                    {
                        _gridInt16[column, row] = Int16.MinValue;
                    }
                    else
                    {
                        _gridInt16[column, row] = Convert.ToInt16(val);
                    }
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Allocates a new double grid on each call and fills it from the active backing array.
        /// </summary>
        public double[,] GetGrid()
        {
            double[,] grid;
            var columnCount = GridSize.ColumnCount;
            var rowCount = GridSize.RowCount;
            grid = new double[columnCount, rowCount];
            var invalidValue = NullValue;
            switch (RasterDataType)
            {
                case RasterDataTypes.Boolean:                    
                    for (int column = 0; column < columnCount; column++)
                    {
                        for (int row = 0; row < rowCount; row++)
                        {
                            // A false cell reads back as NullValue, so a Boolean grid comes back
                            // as only 1 or NullValue. A stored zero becomes null.
                            if (_gridBoolean[column, row] == false)
                            {
                                grid[column, row] = invalidValue;
                            }
                            else
                            {
                                grid[column, row] = Convert.ToDouble(_gridBoolean[column, row]);
                            }
                        }
                    }
                    break;
                case RasterDataTypes.Double:                    
                    for (int column = 0; column < columnCount; column++)
                    {
                        for (int row = 0; row < rowCount; row++)
                        {
                            grid[column, row] = _gridDouble[column, row];
                        }
                    }
                    break;
                case RasterDataTypes.Int16:                    
                for (int column = 0; column < columnCount; column++)
                    {
                        for (int row = 0; row < rowCount; row++)
                        {
                            if(_gridInt16[column, row] == Int16.MinValue)
                            {
                                grid[column, row] = invalidValue;
                            }
                            else
                            {
                                grid[column, row] = Convert.ToDouble(_gridInt16[column, row]);
                            }
                        }
                    }
                    break;
                
                // For an unrecognised type, the grid stays all zeros.
                default:
                    break;
            }
            return grid;
        }

        /// <summary>
        /// Unlike GetGrid, a false Boolean cell reads as 0 here, not as NullValue. An unrecognised
        /// type returns NullValue.
        /// </summary>
        public double GetGridCellValue(int column, int row)
        {
            double val = NullValue;
            switch (RasterDataType)
            {
                case RasterDataTypes.Boolean:
                    val = Convert.ToDouble(_gridBoolean[column, row]);
                    break;
                case RasterDataTypes.Double:
                    val = _gridDouble[column, row];
                    break;
                case RasterDataTypes.Int16:
                    if (_gridInt16[column, row] == Int16.MinValue)
                    {
                        val = (double)NullValue;
                    }
                    else
                    {
                        val = Convert.ToDouble(_gridInt16[column, row]);
                    }
                    break;
                default:
                    break;
            }
            return val;
        }

        private bool isNullValue(double value)
        {
            return value == NullValue || (double.IsNaN(value) && double.IsNaN(NullValue));
        }

        private void clearAllGrids()
        {
            _gridBoolean = null;
            _gridDouble = null;
            _gridInt16 = null;
        }

        /// <summary>
        /// After SetGrid, at most one of these arrays is non-null.
        /// </summary>
        private bool[,] _gridBoolean;
        private double[,] _gridDouble;
        private Int16[,] _gridInt16;
    }

    [Serializable]
    public struct GridDimensions
    {
        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
    }
}
