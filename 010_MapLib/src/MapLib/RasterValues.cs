/*
 * Stores a grid sparsely. A bit mask marks which cells are non-null, and a packed array of T holds
 * only those cells' values, row by row. SetGrid builds both. GetGrid expands them into a full
 * double grid prefilled with NullValue, and GetGridCellValue finds one cell by counting the set
 * bits up to it. Both readers decode a bit position as row * ColumnCount + column, so the mask
 * must use the same row-major order as the packing loop.
 */
using System;
using System.Windows.Threading;
using System.Collections;
using CommonLib.HelperCode;

namespace MapLib
{
    [Serializable]
    public class RasterValues<T> where T : IComparable<T>
    {
        public RasterDataTypes RasterDataType { get; set; } = RasterDataTypes.Double;

        private double _nullValue = double.NaN;

        public RasterValues(RasterDataTypes rasterDataType, double nullValue)
        {
            RasterDataType = rasterDataType;
            NullValue = nullValue;
        }

        public GridDimensions GridSize { get; set; }

        /// <summary>
        /// On first read of a NaN null value, it is replaced with the type's default null from
        /// RasterMorphs, converted to double. Later reads return that stored value.
        /// </summary>
        public double NullValue { get { if (double.IsNaN(_nullValue)) { _nullValue = Convert.ToDouble(RasterMorphs.DefaultNull<T>()); } return _nullValue; } set { _nullValue = value; } }

        /// <summary>
        /// Store the non-null cells in the grid
        /// </summary>
        private System.Collections.BitArray _nonNullCellsBitArray;

        /// <summary>
        /// The actual contents of the grid, comprised only of
        /// the non-null members from the original grid
        /// </summary>
        private T[] _grid;

        public void SetGrid(double[,] grid)
        {
            _nonNullCellsBitArray = GridHelpers.GetNonNullBitmaskFromGrid(grid, NullValue);

            T[] gridRef;

            GridSize = new GridDimensions() { ColumnCount = grid.GetLength(0), RowCount = grid.GetLength(1) };

            // The packed array has exactly one slot per set bit. An all-null grid gives an empty
            // array.
            int setValuesCount = _nonNullCellsBitArray.CountSetBits();

            gridRef = new T[setValuesCount];
            if (setValuesCount > 0)
            {

                var colCount = GridSize.ColumnCount;
                var rows = GridSize.RowCount;

                int setValuesCounter = 0;

                // Rows form the outer loop so values are packed in the same row-major order that
                // GetGrid and GetGridCellValue use to decode bit positions.
                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < colCount; column++)
                    {
                        // This null test must mark the same cells as the mask, or the packed
                        // values drift out of step with the bits.
                        if (grid[column, row] != NullValue)
                        {
                            gridRef[setValuesCounter] = RasterMorphs.ConvertDoubleToT<T>(grid[column, row]);
                            setValuesCounter++;
                        }
                    }
                }
            }
            _grid = gridRef;
        }

        public double[,] GetGrid()
        {
            var destinationGrid = GridHelpers.InitializeGridWithValue(GridSize.ColumnCount, GridSize.RowCount, this.NullValue);

            int countOfCellsInGrid = _nonNullCellsBitArray.Count;
            var columnCount = GridSize.ColumnCount;
            int column = 0;
            int row = 0;
            int setValueCounter = 0;
            for (int bitArrayCounter = 0; bitArrayCounter < countOfCellsInGrid; bitArrayCounter++)
            {
                if (_nonNullCellsBitArray[bitArrayCounter])
                {
                    // Example: with 10 columns, bit 23 decodes to row 2, column 3.
                    row = (int)Math.Floor(bitArrayCounter / (double)columnCount);
                    column = bitArrayCounter - (row * columnCount);
                    destinationGrid[column, row] = Convert.ToDouble(_grid[setValueCounter]);
                    setValueCounter++;
                }
            }

            return destinationGrid;
        }

        public double GetGridCellValue(int column, int row)
        {
            var totalColumns = GridSize.ColumnCount;

            int bitArrayPosition = row * totalColumns + column;

            if (_nonNullCellsBitArray[bitArrayPosition])
            {
                // The number of set bits up to and including this cell is its 1-based rank among
                // non-null cells. Example: bits set at positions 2, 5 and 9 give 9 a rank of 3, so
                // its value is at packed index 2.
                var countOfCellsSet = _nonNullCellsBitArray.CountSetBitsUpToAndIncluding(bitArrayPosition);
                int arrayIndex = countOfCellsSet - 1; //convert position to array index => 1024 cells set => 1023 is the index

                return Convert.ToDouble(_grid[arrayIndex]);
            }
            return this.NullValue;
        }
        /// <summary>
        /// Releases only the packed values. The mask and GridSize are kept.
        /// </summary>
        public void ClearGrid()
        {
            this._grid = null;
        }
    }

}
