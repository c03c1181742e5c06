using System.Collections;
using CommonLib.HelperCode;

namespace MapLib
{
    /// <summary>
    /// A mask over a raster's cells, stored in row-major order (index = row * columns + column).
    /// </summary>
    public class BitArray2D
    {
        readonly BitArray _bits;
        readonly bool _checkBounds;

        /// <param name="checkBounds">When true, reading outside the grid gives false and writing there is ignored.</param>
        public BitArray2D(int columns, int rows, bool checkBounds)
        {
            Columns = columns;
            Rows = rows;
            _checkBounds = checkBounds;
            _bits = new BitArray(columns * rows);
        }

        public int Columns { get; }

        public int Rows { get; }

        public bool this[int x, int y]
        {
            get
            {
                if (_checkBounds && !isInBounds(x, y))
                {
                    return false;
                }
                return _bits[(int)GetRowMajorOrderIndexWithoutBoundsChecks(Columns, x, y)];
            }
            set
            {
                if (_checkBounds && !isInBounds(x, y))
                {
                    return;
                }
                _bits[(int)GetRowMajorOrderIndexWithoutBoundsChecks(Columns, x, y)] = value;
            }
        }

        public bool this[Point<int> point]
        {
            get => this[point.X, point.Y];
            set => this[point.X, point.Y] = value;
        }

        public static uint GetRowMajorOrderIndexWithoutBoundsChecks(int columns, int x, int y)
        {
            return (uint)(y * columns + x);
        }

        bool isInBounds(int x, int y) => x >= 0 && y >= 0 && x < Columns && y < Rows;
    }
}
