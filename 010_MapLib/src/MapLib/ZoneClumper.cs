/*
 * Labels 4-connected zones of equal value in a grid of doubles indexed [column, row], recording
 * each zone as a flat list of row-major cell indices and returning the id grid. Two overloads feed
 * the core double[,] method: one takes the grid from a RasterStore, the other expands a row-major
 * BitArray into a grid of 0.0 and 1.0. The core scan splits each row into runs of equal cells and
 * links each run to zones in the row above. changeClumpId merges zones mid-scan, and both it and
 * the scan mutate the same id grid and dictionary.
 */
using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;

namespace MapLib 
{
    public class ZoneClumper
    {
        #region FindOriginalZonesByScanMethod

        /// <summary>
        /// T must derive from RasterStore and have a parameterless constructor; only its GetGrid()
        /// result is used.
        /// </summary>
        public static uint[,] FindOriginalZonesByScanMethod<T>(T rasterStore, out Dictionary<uint, List<uint>> clumpMembers) 
            where T : RasterStore, new()
        {
            return FindOriginalZonesByScanMethod(rasterStore.GetGrid(), out clumpMembers);            
        }

        /// <summary>
        /// bitArray is read at the row-major index of each (column, row), so it must hold at least
        /// columnCount * rowCount bits; true becomes 1.0 and false 0.0, giving two-valued zones.
        /// </summary>
        public static uint[,] FindOriginalZonesByScanMethod(int columnCount, int rowCount, BitArray bitArray, out Dictionary<uint, List<uint>> clumpMembers)
        {
            double[,] grid = new double[columnCount, rowCount];
            for (int i = 0; i < columnCount; i++)
            {
                for (int j = 0; j < rowCount; j++)
                {
                    grid[i, j] = Convert.ToDouble(bitArray.Get((int)BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, i, j)));
                }
            }
            return FindOriginalZonesByScanMethod(grid, out clumpMembers);
        }


        /// <summary>
        /// Returns an id grid of the same dimensions as grid, and clumpMembers maps each surviving
        /// id, starting at 1, to its cell indices in the order they were added. A cell joins only
        /// the run to its left and the cell directly above. A run touching two different zones
        /// above merges the later one into the first found.
        /// </summary>
        public static uint[,] FindOriginalZonesByScanMethod(double[,] grid, out Dictionary<uint, List<uint>> clumpMembers)
        {
            clumpMembers = new Dictionary<uint, List<uint>>();
            int columnCount = grid.GetLength(0);
            int rowCount = grid.GetLength(1);
            uint[,] clumpIdArray = new uint[columnCount, rowCount];
            var lineMembers = new Dictionary<uint, List<uint>>();
            uint tempPointId = 0;
            uint clumpId = 1;

            // for each raster line, consider the first member of the grid 
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                // Clear drops only the dictionary entries; lists already stored in clumpMembers
                // keep their contents, which is why every run gets a newly allocated list.
                lineMembers.Clear();
                tempPointId = 0;

                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                {
                    if (columnIndex == 0)
                    {
                        lineMembers.Add(0, new List<uint>() { Convert.ToUInt32(rowIndex * columnCount)  });
                    }
                    else
                    {
                        if (grid[columnIndex, rowIndex].CompareTo(grid[columnIndex - 1, rowIndex]) == 0)
                        {
                            lineMembers[tempPointId].Add(BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, columnIndex, rowIndex));
                        }
                        else
                        {
                            tempPointId++;
                            lineMembers.Add(tempPointId, new List<uint>() { BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, columnIndex, rowIndex) });
                        }
                    }
                }

                if (rowIndex == 0)
                {
                    foreach (var members in lineMembers.Values)
                    {
                        // The run list itself becomes the zone's member list, so cells added to
                        // the zone later are appended to it.
                        clumpMembers.Add(clumpId, members);
                        foreach (var member in members)
                        {
                            var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, member);
                            clumpIdArray[p.X, p.Y] = clumpId;
                        }
                        clumpId++;
                    }
                }
                else
                {
                    uint clumpIdOfMatchingPreviousRow = 0;
                    foreach (var members in lineMembers.Values)
                    {
                        clumpIdOfMatchingPreviousRow = 0;
                        foreach (var rasterIndex in members)
                        {
                            var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, rasterIndex);
                            if (grid[p.X, p.Y].CompareTo(grid[p.X, p.Y - 1]) == 0)
                            {
                                if (clumpIdOfMatchingPreviousRow == 0)
                                {
                                    clumpIdOfMatchingPreviousRow = clumpIdArray[p.X, p.Y - 1];
                                }
                                else
                                {
                                    if (clumpIdOfMatchingPreviousRow != clumpIdArray[p.X, p.Y - 1])
                                    {
                                        // Merges the zone above into the first zone found. After
                                        // the rewrite, the remaining cells above this run read the
                                        // surviving id, so the same pair is not merged twice.
                                        // Example: rows [1,0,1] and [1,1,1] give zones 1, 2 and 3.
                                        // The second row's single run touches zone 1 at index 3
                                        // and zone 3 at index 5, so zone 3 folds into 1.
                                        clumpIdArray = changeClumpId(clumpIdArray, ref clumpMembers, clumpIdArray[p.X, p.Y - 1], clumpIdOfMatchingPreviousRow);
                                    }
                                }
                            }

                        }

                        // The zone already owns a list, so the run's cells are appended one by
                        // one.
                        if (clumpIdOfMatchingPreviousRow > 0)
                        {
                            foreach (var member in members)
                            {
                                var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, member);
                                clumpMembers[clumpIdOfMatchingPreviousRow].Add(member);
                                clumpIdArray[p.X, p.Y] = clumpIdOfMatchingPreviousRow;
                            }
                        }
                        else
                        {
                            // Unmatched run: its list becomes a new zone, kept alive after
                            // lineMembers is cleared.
                            clumpMembers.Add(clumpId, members);
                            foreach (var member in members)
                            {
                                var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, member);
                                clumpIdArray[p.X, p.Y] = clumpId;
                            }
                            clumpId++;
                        }
                    }
                }
            }

            return clumpIdArray;
        }

        /// <summary>
        /// Folds oldId into newId: drops oldId's entry, relabels its cells and appends them to
        /// newId's list. Both ids must be keys, and equal ids throw because the entry is removed
        /// first. The array is changed in place and the same reference is returned.
        /// </summary>
        private static uint[,] changeClumpId(uint[,] clumpIdArray, ref Dictionary<uint, List<uint>> clumpMembers, uint oldId, uint newId)
        {
            var oldList = clumpMembers[oldId];
            clumpMembers.Remove(oldId);
            foreach (var member in oldList)
            {
                var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(clumpIdArray.GetLength(0), clumpIdArray.GetLength(1), member);
                clumpIdArray[p.X, p.Y] = newId;
            }
            clumpMembers[newId].AddRange(oldList);
            return clumpIdArray;
        }

        #endregion
    }
}
