/*
 * Labels connected zones of equal bits in a row-major BitArray, assigning ids cell by cell instead
 * of collecting run lists first. The first row of the bounds is cut into runs across the full row
 * width, each becoming a zone. Every later row is walked from startX to endX, comparing each cell
 * with the cell above and the cell to its left. Cells matching neither are held as a pending run
 * until it ends, then become a new zone or join the zone above. changeClumpId merges zones that
 * meet through a row, and the CancellationToken is checked inside the loops so a long scan can
 * stop with OperationCanceledException.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib
{
    public class ZoneClumperUsingBitArrayAndArrays
    {
        #region FindOriginalZonesByScanMethod
        /// <summary>
        /// The id array spans the whole columnCount * rowCount grid, with 0 meaning unlabelled.
        /// Cells outside the scanned rows, and outside startX..endX in rows after startY, stay 0.
        /// Only the cell above and the cell to the left are compared, so contact is horizontal and
        /// vertical. Zone ids start at 1, and merged ids are removed from clumpMembers.
        /// </summary>
        public static int[] FindOriginalZonesByScanMethod(int columnCount, int rowCount, BitArray bitArray, Rect bitArrayBounds, out Dictionary<int, List<int>> clumpMembers, CancellationToken cancellationToken = new CancellationToken())
        {
            int startX = (int)bitArrayBounds.X;
            // Bounds are truncated to int, and both loops use <=, so endX = X + Width and endY = Y
            // + Height are themselves visited; bitArray must cover every index these reach.
            int endX = (int)bitArrayBounds.X + (int)bitArrayBounds.Width;
            int startY = (int)bitArrayBounds.Y;
            int endY = (int)bitArrayBounds.Y + (int)bitArrayBounds.Height;

            clumpMembers = new Dictionary<int, List<int>>();
            int[] clumpIdArray = new int[columnCount * rowCount];
            // The default token never cancels, so these checks pass unless a real token is
            // supplied.
            cancellationToken.ThrowIfCancellationRequested();

            int clumpId = 1;
            for (int rowIndex = startY; rowIndex <= endY; rowIndex++)
            {
                int rowStartIndex = rowIndex * columnCount;
                cancellationToken.ThrowIfCancellationRequested();

                // The first scanned row has no row above to compare with; it is cut into runs
                // across all columnCount columns, whatever startX and endX are.
                if (rowIndex == startY)
                {
                    // setup binary temp array without using bitarray ops (bitarray methods too slow)
                    int[] rowArray = new int[columnCount];
                    for (int i = 0; i < columnCount; i++)
                    {
                        if (bitArray[rowStartIndex + i])
                        {
                            rowArray[i] = 1;
                        }
                    }

                    // startRowPointIndex is the column where the open run began. When the value
                    // changes at i, the run covering columns startRowPointIndex to i - 1 is
                    // written out. Example with bits [1,1,0,0,1]: {0,1} is written at i = 2 and
                    // {2,3} at i = 4, then the last-column branch adds {4}.
                    int startRowPointIndex = 0;
                    for (int i = 1; i < columnCount; i++)
                    {
                        if (rowArray[i] != rowArray[i - 1])
                        {
                            int[] newArray = new int[i - startRowPointIndex];
                            for (int j = 0; j < (i - startRowPointIndex); j++)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                newArray[j] = rowStartIndex + startRowPointIndex + j;
                                clumpIdArray[rowStartIndex + startRowPointIndex + j] = clumpId;
                            }
                            clumpMembers.Add(clumpId, new List<int>(newArray));
                            startRowPointIndex = i;
                            clumpId++;
                        }
                        // include end run
                        if (i == columnCount - 1)
                        {
                            // If the value just changed at the last column, the open run started
                            // at i and is the single cell i; otherwise it runs from
                            // startRowPointIndex through i. Example with [1,0,0]: {0} is written
                            // at i = 1, then {1,2} at i = 2.
                            if (rowArray[i] != rowArray[i - 1])
                            {
                                int[] newArray = new int[i + 1 - startRowPointIndex];
                                for (int j = 0; j <= (i - startRowPointIndex); j++)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    newArray[j] = rowStartIndex + startRowPointIndex + j;
                                    clumpIdArray[rowStartIndex + startRowPointIndex + j] = clumpId;
                                }
                                clumpMembers.Add(clumpId, new List<int>(newArray));
                                startRowPointIndex = i;
                                clumpId++;
                            }
                            else // must add 1 extra member in the last column
                            {
                                int[] newArray = new int[i + 1 - startRowPointIndex];
                                for (int j = 0; j <= (i - startRowPointIndex); j++)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    newArray[j] = rowStartIndex + startRowPointIndex + j;
                                    clumpIdArray[rowStartIndex + startRowPointIndex + j] = clumpId;
                                }
                                clumpMembers.Add(clumpId, new List<int>(newArray));
                                clumpId++;
                            }
                        }
                    }

                }
                else
                {
                    // startNewLine marks a pending run: cells from startColumnIndex onward that
                    // differ from the cell above and have no id yet.
                    bool startNewLine = false;
                    int startColumnIndex = -1;

                    for (int columnIndex = startX; columnIndex <= endX; columnIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // reset clump Id to invalid value, -1
                        int clumpIdOfPreviousRow = -1;

                        // The cell matches the one above, so it joins a zone of the previous row,
                        // either directly or through the cell to its left.
                        if (bitArray[rowStartIndex + columnIndex] == bitArray[rowStartIndex - columnCount + columnIndex])
                        {
                            // if start of row, merge with the point above in the previous row
                            if (columnIndex == startX)
                            {
                                clumpIdOfPreviousRow = clumpIdArray[rowStartIndex + columnIndex - columnCount];
                                clumpMembers[clumpIdOfPreviousRow].Add(rowStartIndex + columnIndex);
                                clumpIdArray[rowStartIndex + columnIndex] = clumpIdOfPreviousRow;
                            }
                            else
                            {
                                // if current number = previous number then merge with matching clump id of previous row
                                if (bitArray[rowStartIndex + columnIndex] == bitArray[rowStartIndex + columnIndex - 1])
                                {
                                    // A pending left cell still holds 0, which never equals a real
                                    // id above, so this branch runs only when the left cell is
                                    // already labelled.
                                    if (clumpIdArray[rowStartIndex + columnIndex - columnCount] == clumpIdArray[rowStartIndex + columnIndex - 1])
                                    {
                                        // match has been found, assign the clump id from the previous point to the current point
                                        // add the point to the clump...
                                        clumpIdOfPreviousRow = clumpIdArray[rowStartIndex + columnIndex - 1];
                                        clumpMembers[clumpIdOfPreviousRow].Add(rowStartIndex + columnIndex);
                                        clumpIdArray[rowStartIndex + columnIndex] = clumpIdOfPreviousRow;
                                    }
                                    else
                                    {
                                        // value is the same as the previous point in the raster... but will merge with the previous row's clump

                                        if (startNewLine)
                                        {
                                            // The pending cells share this cell's bit, so the
                                            // whole pending run from startColumnIndex through this
                                            // cell joins the zone above. Example: above [1,1,0]
                                            // with zones 1, 1 and 2, current row [0,0,0]. Columns
                                            // 0 and 1 are pending, and column 2 matches the 0
                                            // above, so all three cells join zone 2.
                                            clumpIdOfPreviousRow = clumpIdArray[rowStartIndex + columnIndex - columnCount];
                                            // add all the rows since the start of this line to the previous clump
                                            int[] arr = new int[columnIndex + 1 - startColumnIndex];
                                            for (int i = startColumnIndex; i <= columnIndex; i++)
                                            {
                                                cancellationToken.ThrowIfCancellationRequested();
                                                clumpIdArray[rowStartIndex + i] = clumpIdOfPreviousRow;
                                                arr[i - startColumnIndex] = rowStartIndex + i;
                                            }
                                            clumpMembers[clumpIdOfPreviousRow].AddRange(new List<int>(arr));
                                        }
                                        else
                                        {
                                            // This cell connects the left cell's zone with the
                                            // zone above, so it joins the left zone and the zone
                                            // above is merged into it.
                                            clumpIdOfPreviousRow = clumpIdArray[rowStartIndex + columnIndex - 1];
                                            clumpMembers[clumpIdOfPreviousRow].Add(rowStartIndex + columnIndex);
                                            clumpIdArray[rowStartIndex + columnIndex] = clumpIdOfPreviousRow;

                                            // need to add all members of the previous row which match the value of the current row
                                            changeClumpId(ref clumpIdArray, ref clumpMembers, clumpIdArray[rowStartIndex - columnCount + columnIndex], clumpIdOfPreviousRow, cancellationToken);
                                        }
                                    }
                                }
                                else
                                {
                                    // merge value with previous row true 

                                    // all intermediate line values are added as a new clump
                                    if (startNewLine)
                                    {
                                        // The pending run holds the other bit value and cannot
                                        // join this cell, so it becomes a zone of its own before
                                        // this cell joins the zone above.
                                        int[] arr = new int[columnIndex - startColumnIndex];
                                        for (int i = startColumnIndex; i < columnIndex; i++)
                                        {
                                            cancellationToken.ThrowIfCancellationRequested();
                                            clumpIdArray[rowStartIndex + i] = clumpId;
                                            arr[i - startColumnIndex] = rowStartIndex + i;
                                        }
                                        clumpMembers.Add(clumpId, new List<int>(arr));
                                        clumpId++;
                                    }

                                    clumpIdOfPreviousRow = clumpIdArray[rowStartIndex + columnIndex - columnCount];
                                    clumpMembers[clumpIdOfPreviousRow].Add(rowStartIndex + columnIndex);
                                    clumpIdArray[rowStartIndex + columnIndex] = clumpIdOfPreviousRow;
                                }
                            }
                            // Any pending run has now been written out or absorbed.
                            startNewLine = false;
                        }
                        else if (columnIndex == startX)
                        {
                            // The first column differs from the cell above, so a pending run
                            // starts here; with a one-column range it is written out at once.
                            startNewLine = true;
                            startColumnIndex = columnIndex;
                            if (columnIndex == endX)
                            {
                                clumpMembers.Add(clumpId, new List<int>() { rowStartIndex + columnIndex });
                                clumpIdArray[rowStartIndex + columnIndex] = clumpId;
                                clumpId++;
                                startNewLine = false;
                            }
                        }
                        else if (bitArray[rowStartIndex + columnIndex] == bitArray[rowStartIndex + columnIndex - 1])
                        {
                            // A pending run that reaches endX still matching its left cell is
                            // written out with this cell included, since no later column can close
                            // it; before endX it just grows.
                            if (startNewLine)
                            {
                                if (columnIndex == endX)
                                {
                                    int[] newArray = new int[columnIndex + 1 - startColumnIndex];
                                    for (int i = startColumnIndex; i <= columnIndex; i++)
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        clumpIdArray[rowStartIndex + i] = clumpId;
                                        newArray[i - startColumnIndex] = rowStartIndex + i;
                                    }
                                    clumpMembers.Add(clumpId, new List<int>(newArray));
                                    clumpId++;

                                }
                            }
                            else
                            {
                                // With no pending run the left cell is labelled, and this cell
                                // joins its zone.
                                clumpIdOfPreviousRow = clumpIdArray[rowStartIndex + columnIndex - 1];
                                clumpMembers[clumpIdOfPreviousRow].Add(rowStartIndex + columnIndex);
                                clumpIdArray[rowStartIndex + columnIndex] = clumpIdOfPreviousRow;
                            }
                        }
                        else
                        {
                            // The cell differs from both the cell above and its left cell. Any
                            // pending run ends at the previous column and becomes a new zone, and
                            // a new pending run starts at this cell.
                            if (startNewLine)
                            {
                                // add members not added...
                                int[] newArray = new int[columnIndex - startColumnIndex];
                                for (int i = startColumnIndex; i < columnIndex; i++)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    clumpIdArray[rowStartIndex + i] = clumpId;
                                    newArray[i - startColumnIndex] = rowStartIndex + i;
                                }
                                clumpMembers.Add(clumpId, new List<int>(newArray));
                                clumpId++;
                            }
                            else
                            {
                                startNewLine = true;
                            }
                            startColumnIndex = columnIndex;

                            // At endX the new pending run is only this cell, so it is written out
                            // as a one-cell zone.
                            if (columnIndex == endX)
                            {
                                clumpMembers.Add(clumpId, new List<int>() { rowStartIndex + columnIndex });
                                clumpIdArray[rowStartIndex + columnIndex] = clumpId;
                                clumpId++;
                            }
                        }
                    }
                }

            }

            // Indexed by row-major cell; the matching member lists are in clumpMembers.
            return clumpIdArray;
        }
        /// <summary>
        /// Changes the clump id of the specified old clump to the specified new clump id
        /// </summary>
        /// <param name="clumpIdArray">The clump Id array.</param>
        /// <param name="clumpMembers">The clump members.</param>
        /// <param name="oldId">The old id.</param>
        /// <param name="newId">The new id.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        private static void changeClumpId(ref int[] clumpIdArray, ref Dictionary<int, List<int>> clumpMembers, int oldId, int newId, CancellationToken cancellationToken = new CancellationToken())
        {
            // Both ids must be keys; equal ids throw KeyNotFoundException because oldId's entry is
            // removed before newId's list is read.
            var oldList = clumpMembers[oldId];
            clumpMembers.Remove(oldId);
            foreach (var member in oldList)
            {
                cancellationToken.ThrowIfCancellationRequested();
                clumpIdArray[member] = newId;
            }
            clumpMembers[newId].AddRange(oldList);
        }

        #endregion
    }
}
