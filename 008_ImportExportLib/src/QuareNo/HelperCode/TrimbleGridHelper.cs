/*
 * Turns a raw grid read from a card image into usable heights. The constructor keeps the grid
 * header, its 16-bit values widened to int, and the field whose metric flag sets the scale. Mask
 * and GridArray are built on first access and then cached, and DoubleGrid walks both in the same
 * row-major order.
 */
using System.Collections;
using CommonLib.HelperCode;
using ImportExportLib.QuareNo.Trimble;

namespace ImportExportLib.QuareNo.HelperCode
{
    public class TrimbleGridHelper
    {
        /// <summary>
        /// Raw value that marks a cell with no height; it is the smallest Int16, so values widened
        /// from Int16 keep it exactly.
        /// </summary>
        private const short NONE = -32768;

        private BitArray _mask;
        private float[] _gridArray;

        public TrimbleGridHelper(TrimbleGrid grid, int[] gridData, Field field)
        {
            Grid = grid;
            GridData = gridData;
            Field = field;
            ColumnCount = grid.ColumnCount;
            RowCount = grid.RowCount;
        }

        public int RowCount { get; set; }
        public int ColumnCount { get; set; }

        public BitArray Mask
        {
            get
            {
                if (_mask == null)
                {
                    // The bit array has num_points entries, but the loops index RowCount times
                    // ColumnCount cells, so num_points must be at least that product.
                    _mask = new BitArray((int) Grid.num_points);
                    for (int j = 0; j < RowCount; j++)
                        for (int i = 0; i < ColumnCount; i++)
                        {
                            _mask[j * ColumnCount + i] = GridData[j * ColumnCount + i] != NONE;
                        }
                }
                return _mask;
            }
                
        }

        public Field Field { get; }
        public TrimbleGrid Grid { get; }
        public int[] GridData { get; }

        public float[] GridArray
        {
            get
            {
                if (_gridArray == null)
                {
                    bool isMetric = Field.IsMetric;
                    int j = 0;
                    // Sized by Mask.CountSetBits(), which has to equal the number of true bits
                    // because j advances once per set cell; a raw 400 becomes 1.0 when metric and
                    // 4.0 otherwise.
                    _gridArray = new float[Mask.CountSetBits()];
                    for (int i = 0; i < Mask.Count; i++)
                    {
                        if (Mask[i])
                        {
                            _gridArray[j] = isMetric ? (GridData[i] * 0.0025f) : (GridData[i] * 0.01f);
                            j++;
                        }
                    }
                }
                return _gridArray;
            }
        }

        public double[,] DoubleGrid(double masterAlt, double scale, double nullValue = double.MaxValue)
        {
            double[,] grid = new double[ColumnCount,RowCount];
            int k = 0;
            for (int j = 0; j < RowCount; j++)
            {
                for (int i = 0; i < ColumnCount; i++)
                {
                    if (Mask[j * ColumnCount + i])
                    {
                        // Rows are flipped: with RowCount 3, source row 0 lands at index 2, while
                        // k walks the compacted GridArray in the order it was filled.
                        grid[i, RowCount - j - 1] = (masterAlt + GridArray[k]) * scale;
                        k++;
                    }
                    else
                    {
                        grid[i, RowCount - j - 1] = nullValue;
                    }
                }
            }
            return grid;
        }
    }
}
