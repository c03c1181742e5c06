/*
 * Holds a grid header as stored on the card; the raw Int16 heights follow it and are kept
 * separately. ColumnCount and RowCount work out the grid dimensions from origin, far corner and
 * precision. getSize gives the bytes taken by the header plus num_points heights.
 */
using System;
using System.Text;
using System.Windows;

namespace ImportExportLib.QuareNo.Trimble
{
    public class TrimbleGrid
    {
        /// <summary>
        /// Header byte length: six UInt32 offsets (24), two 2D points (8), precision, compressed
        /// and smallest (6), num_points (4), unused_1 (2) and unused_2 (4), for a total of 48.
        /// </summary>
        static readonly UInt32 GRID_STRUCTURE_SIZE =	48; 

        public UInt32 next_block { get; set; }
        public UInt32 next_grid { get; set; }
        public UInt32 next_portion_left { get; set; }
        public UInt32 next_portion_right { get; set; }

        public UInt32 next_portion_up { get; set; }
        public UInt32 next_portion_down { get; set; }
        public Real_2D_Point origin { get; set; }     
        public Real_2D_Point size { get; set; }

        public UInt16 precision { get; set; }
        public UInt16 compressed { get; set; }
        public Real_1D_Point smallest { get; set; }
        public UInt32 num_points { get; set; }
        public UInt16 unused_1 { get; set; }
        public UInt32 unused_2 { get; set; }

        public UInt32 getSize()
        {
             // Each height takes two bytes, so 100 points give 48 + 200 = 248.
             return GRID_STRUCTURE_SIZE + num_points * 2;
        }

        public Int32 ColumnCount
        {
            get
            {
                // The Int16 coordinates are subtracted as int and divided with integer division:
                // origin.x 0, size.x 105 and precision 10 give 10 + 1 = 11 columns; a precision of
                // 0 throws DivideByZeroException.
                Int32 diff = size.x - origin.x;
                return (diff / precision) + 1;
            }
        }

        public Int32 RowCount
        {
            get
            {
                // Same rule as ColumnCount, applied to the y coordinates.
                Int32 diff = size.y - origin.y;
                return (diff / precision) + 1;
            }
        }

        public override String ToString()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine(">> TrimbleGrid");
            strBuilder.AppendLine("next_block: " + next_block.ToString());
            strBuilder.AppendLine("next_grid: " + next_grid.ToString());
            strBuilder.AppendLine("next_portion_left: " + next_portion_left.ToString());
            strBuilder.AppendLine("next_portion_right: " + next_portion_right.ToString());
            strBuilder.AppendLine("next_portion_up: " + next_portion_up.ToString());
            strBuilder.AppendLine("next_portion_down: " + next_portion_down.ToString());
            strBuilder.AppendLine("origin: " + origin.ToString());
            strBuilder.AppendLine("size: " + size.ToString());
            strBuilder.AppendLine("precision: " + precision.ToString());
            strBuilder.AppendLine("compressed: " + compressed.ToString());
            strBuilder.AppendLine("smallest: " + smallest.ToString());
            strBuilder.AppendLine("num_points: " + num_points.ToString());
            strBuilder.AppendLine("unused_1: " + unused_1.ToString());
            strBuilder.AppendLine("unused_2: " + unused_2.ToString());
            return strBuilder.ToString();
        }
    }
}
