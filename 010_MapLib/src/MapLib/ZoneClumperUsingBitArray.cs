/*
 * Labels connected zones of equal bits in a row-major BitArray, using flat indices rowIndex *
 * columnCount + columnIndex for both the input and the returned int[] id array. Each row is split
 * into runs of equal neighbouring bits. Each run checks the row above through
 * clumpMatchesPreviousLine, joins the first zone it touches and merges any other touched zone into
 * it via changeClumpId. With continuityByDiagonal set, the upper-left and upper-right cells also
 * count as contact; otherwise only the cell directly above does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib
{
    public class ZoneClumperUsingBitArray
    {
        #region FindOriginalZonesByScanMethod
        /// <summary>
        /// bitArray must hold at least columnCount * rowCount bits. Zone ids start at 1, and merged
        /// ids are removed from clumpMembers, so surviving ids can have gaps. Example with
        /// continuityByDiagonal, 2 columns, rows [1,0] and [0,1]: row 0 gives zones 1 and 2. Index
        /// 2 matches index 1 diagonally and joins zone 2, and index 3 matches index 0 and joins
        /// zone 1. Without diagonals, row 1 forms zones 3 and 4.
        /// </summary>
        public static int[] FindOriginalZonesByScanMethod(int columnCount, int rowCount, BitArray bitArray, out Dictionary<int, List<int>> clumpMembers, bool continuityByDiagonal = false)
        {
            clumpMembers = new Dictionary<int, List<int>>();
            
            // clump id array is of the same size of the original array
            int[] clumpIdArray = new int[columnCount * rowCount];
            
            // will keep track of the members of the current line of the bitArray
            var lineMembers = new Dictionary<int, List<int>>();
            int tempPointId = 0;
            
            // set the first clump id to 1
            int clumpId = 1;
            // Bit of the previous cell in the current row; reloaded from column 0 at each row
            // start.
            bool prevValue = false;

            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                int rowStartIndex = rowIndex * columnCount;
                // Clear removes dictionary entries only; run lists already handed to clumpMembers
                // are untouched.
                lineMembers.Clear();
                tempPointId = 0;

                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                {
                    if (columnIndex == 0)
                    {
                        lineMembers.Add(0, new List<int>() { rowStartIndex });
                        prevValue = bitArray[rowStartIndex];
                    }
                    else
                    {
                        bool val = bitArray[rowStartIndex + columnIndex];
                        if (val == prevValue)
                        {
                            lineMembers[tempPointId].Add(rowStartIndex + columnIndex);
                        }
                        else
                        {
                            tempPointId++;
                            lineMembers.Add(tempPointId, new List<int>() { rowStartIndex + columnIndex });
                        }
                        prevValue = val;
                    }
                }

                if (rowIndex == 0)
                {
                    foreach (var members in lineMembers.Values)
                    {
                        clumpMembers.Add(clumpId, members);
                        foreach (var member in members)
                        {
                            clumpIdArray[member] = clumpId;
                        }                        
                        clumpId++;
                    }
                }
                else
                {
                    int clumpIdOfMatchingPreviousRow = 0;
                    foreach (var members in lineMembers.Values)
                    {
                        clumpIdOfMatchingPreviousRow = 0;
                        foreach (var rasterIndex in members)
                        {
                            // Called only for rows after the first, so rasterIndex - columnCount
                            // is always a valid index.
                            var clumpMatchTuple = clumpMatchesPreviousLine(columnCount, rowCount, bitArray, rasterIndex, continuityByDiagonal);

                            if (clumpMatchTuple.Item1)
                            {
                                foreach (var direction in clumpMatchTuple.Item2)
                                {
                                    // Turns the direction into a column offset: TopLeft -1, Top 0,
                                    // TopRight +1. Example: with 4 columns and rasterIndex 5, the
                                    // cells checked are 0, 1 and 2.
                                    int offsetIndex = direction == ContinuityDirection.Top ? 0 : direction == ContinuityDirection.TopLeft ? -1 : 1;
                                    if (clumpIdOfMatchingPreviousRow == 0)
                                    {
                                        clumpIdOfMatchingPreviousRow = clumpIdArray[rasterIndex - columnCount + offsetIndex];
                                    }
                                    else
                                    {
                                        if (clumpIdOfMatchingPreviousRow != clumpIdArray[rasterIndex - columnCount + offsetIndex])
                                        {
                                            // A second zone touched by the same run is folded into
                                            // the first; its cells above are relabelled, so later
                                            // matches against them agree and trigger no further
                                            // merge.
                                            changeClumpId(clumpIdArray, ref clumpMembers, clumpIdArray[rasterIndex - columnCount + offsetIndex], clumpIdOfMatchingPreviousRow);
                                        }
                                    }                                    
                                }
                            }
                        }
                        
                        if (clumpIdOfMatchingPreviousRow > 0)
                        {
                            foreach (var member in members)
                            {
                                // Cells are appended one by one because the zone already has its
                                // own list.
                                clumpMembers[clumpIdOfMatchingPreviousRow].Add(member);
                                clumpIdArray[member] = clumpIdOfMatchingPreviousRow;
                            }
                        }
                        else
                        {
                            // A new zone takes over the run list.
                            clumpMembers.Add(clumpId, members);
                            foreach (var member in members)
                            {
                                clumpIdArray[member] = clumpId;
                            }
                            clumpId++;
                        }
                    }
                }
            }

            return clumpIdArray;
        }

        /// <summary>
        /// Which cell of the row above matched, as reported by clumpMatchesPreviousLine.
        /// </summary>
        public enum ContinuityDirection { TopLeft, Top, TopRight };

        /// <summary>
        /// Compares the bit at pointIndex with the cell above and, when continuityByDiagonal is
        /// set, with the upper-left and upper-right cells. The pointIndex % columnCount tests stop
        /// the diagonals from wrapping to the other end of the neighbouring row. pointIndex must
        /// not be in the first row, and Item1 is true exactly when Item2 is non-empty.
        /// </summary>
        private static Tuple<bool, List<ContinuityDirection>> clumpMatchesPreviousLine(int columnCount, int rowCount, BitArray bitArray, int pointIndex, bool continuityByDiagonal = false)
        {
            var matchingPoints = new List<ContinuityDirection>(3);

            if (bitArray[pointIndex] == bitArray[pointIndex - columnCount])
            {
                matchingPoints.Add(ContinuityDirection.Top);
            }
            if (continuityByDiagonal)
            {
                if ((pointIndex % columnCount) > 0 && bitArray[pointIndex] == bitArray[pointIndex - columnCount - 1])
                {
                    matchingPoints.Add(ContinuityDirection.TopLeft);
                }
                if ((pointIndex % columnCount) < columnCount - 1 && bitArray[pointIndex] == bitArray[pointIndex - columnCount + 1])
                {
                    matchingPoints.Add(ContinuityDirection.TopRight);
                }
            }
            var tuple = new Tuple<bool, List<ContinuityDirection>>(matchingPoints.Count > 0, matchingPoints);
            return tuple;           
        }

        /// <summary>
        /// Folds oldId into newId: removes oldId's entry, relabels its cells and appends them to
        /// newId's list. Both ids must be keys; equal ids throw because the entry is removed before
        /// newId's list is read.
        /// </summary>
        private static void changeClumpId(int[] clumpIdArray, ref Dictionary<int, List<int>> clumpMembers, int oldId, int newId)
        {
            var oldList = clumpMembers[oldId];
            clumpMembers.Remove(oldId);
            foreach (var member in oldList)
            {
                clumpIdArray[member] = newId;
            }
            clumpMembers[newId].AddRange(oldList);            
        }

        #endregion
       
    }
}
