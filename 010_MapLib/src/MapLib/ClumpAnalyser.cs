/*
 * Holds clump data without any logic: ClumpList bundles a grid's column and row counts, a flat
 * array of clump ids and a map from clump id to an integer list, and ClumpSegment pairs a start
 * index with a length.
 */
using System.Collections.Generic;
using System.Windows;


namespace MapLib
{
    public class ClumpList
    {
        public ClumpList(int columnCount, int rowCount, int[] clumpIds, Dictionary<int, List<int>> clumpMembers)
        {
            ColumnCount = columnCount;
            RowCount = rowCount;
            ClumpIds = clumpIds;
            ClumpMembers = clumpMembers;
        }

        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
        public int[] ClumpIds { get; set; }
        public Dictionary<int, List<int>> ClumpMembers { get; set; }
    }

    public class ClumpSegment
    {
        public ClumpSegment(uint startIndex, ushort length)
        {
            StartIndex = startIndex;
            Length = length;
        }

        public uint StartIndex { get; set; }
        /// <summary>
        /// Length is a ushort, so it holds at most 65535.
        /// </summary>
        public ushort Length { get; set; }
    }
}
