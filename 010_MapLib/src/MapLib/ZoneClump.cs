/*
 * Labels connected zones of equal value in a grid of doubles indexed [column, row], then answers
 * questions about those zones. FindZonesByScanMethod walks the grid row by row and splits each row
 * into runs of equal neighbouring cells. Each run joins any zone it touches in the row above, and
 * ChangeClumpId merges two zones when one run touches both. The scan yields a dictionary from zone
 * id to horizontal ClumpSegment runs, plus a parallel id grid. GetClumpValues, ClumpIsOnBorder,
 * GetSurroundingClumps and GetSetOfNullClumpIds read those two results, so they need the output of
 * a scan over the same grid dimensions.
 */
using CommonLib.HelperCode;
using System;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// Static helpers only, with no state kept between calls; callers pass the segment dictionary
    /// and id grid from one call to the next.
    /// </summary>
    public class ZoneClump
    {
        /// <summary>
        /// Cells connect only horizontally and vertically. Ids start at 1 in scan order, and
        /// merged-away ids vanish from the dictionary, so surviving ids can have gaps. Example with
        /// rows [5,5,7] and [5,7,7]: row 0 gives zone 1 = segment (0,2) and zone 2 = (2,1). In row
        /// 1, the run at index 3 lies under a 5 and joins zone 1. The run at 4..5 matches the cell
        /// above only at index 5, so it joins zone 2.
        /// </summary>
        public static Dictionary<uint, List<ClumpSegment>> FindZonesByScanMethod(double[,] grid, out uint[,] idArray)
        {
            Dictionary<uint, List<ClumpSegment>> clumpMembers = new Dictionary<uint, List<ClumpSegment>>();
            // The first dimension is the column (x) and the second the row (y); run members are
            // kept as row-major indices, and each row's first index is rowIndex * columnCount.
            int columnCount = grid.GetLength(0);
            int rowCount = grid.GetLength(1);
            idArray = new uint[columnCount, rowCount];
            // Maps a run number within the current row (0, 1, 2, ...) to the cell indices of that
            // run; rebuilt for every row.
            var lineMembers = new Dictionary<uint, List<uint>>();
            uint tempPointId = 0;
            // Id 0 is never issued, so 0 in idArray and in clumpIdOfMatchingPreviousRow means no
            // zone yet.
            uint clumpId = 1;

            // for each raster line, consider the first member of the grid 
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                // Run numbering restarts at 0 on every row.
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
                        // CompareTo is used instead of ==, so two NaN cells count as equal and
                        // fall into one zone.
                        if (grid[columnIndex, rowIndex].CompareTo(grid[columnIndex - 1, rowIndex]) == 0)
                        {
                            lineMembers[tempPointId].Add(BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, columnIndex, rowIndex));
                        }
                        else
                        {
                            // A change of value closes the current run and opens the next.
                            tempPointId++;
                            lineMembers.Add(tempPointId, new List<uint>() { BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, columnIndex, rowIndex) });
                        }
                    }
                }

                // The first row has nothing above it, so every run becomes its own zone.
                if (rowIndex == 0)
                {
                    foreach (var members in lineMembers.Values)
                    {
                        // Each run is stored as one segment: its first cell index and its cell
                        // count.
                        clumpMembers.Add(clumpId, new List<ClumpSegment>() { new ClumpSegment(members[0], (ushort)(members.Count)) });
                        foreach (var member in members)
                        {
                            var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, member);
                            idArray[p.X, p.Y] = clumpId;
                        }
                        clumpId++;
                    }
                }
                else
                {
                    uint clumpIdOfMatchingPreviousRow = 0;
                    foreach (var members in lineMembers.Values)
                    {
                        // Reset per run: 0 means this run has not yet touched any zone in the row
                        // above.
                        clumpIdOfMatchingPreviousRow = 0;
                        foreach (var rasterIndex in members)
                        {
                            var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, rasterIndex);
                            // Only the cell directly above is tested, so diagonal contact does not
                            // join zones.
                            if (grid[p.X, p.Y].CompareTo(grid[p.X, p.Y - 1]) == 0)
                            {
                                if (clumpIdOfMatchingPreviousRow == 0)
                                {
                                    // The first matching cell above fixes which zone this run will
                                    // join.
                                    clumpIdOfMatchingPreviousRow = idArray[p.X, p.Y - 1];
                                }
                                else
                                {
                                    // A second, different zone above the same run is connected to
                                    // the first through this run, so it is folded into the first.
                                    // After ChangeClumpId rewrites idArray, later cells above that
                                    // belonged to the folded zone read the surviving id and cause
                                    // no further merge. Example: rows [1,0,1] then [1,1,1] give
                                    // zones 1, 2 and 3. The second row's run touches zone 1 at
                                    // index 3 and zone 3 at index 5, so zone 3 merges into zone 1.
                                    if (clumpIdOfMatchingPreviousRow != idArray[p.X, p.Y - 1])
                                    {
                                        ChangeClumpId(idArray[p.X, p.Y - 1], clumpIdOfMatchingPreviousRow, clumpMembers, idArray);
                                    }
                                }
                            }
                        }

                        // Joined a zone above: the run is appended as another segment of that zone
                        // and its cells are stamped with its id.
                        if (clumpIdOfMatchingPreviousRow > 0)
                        {
                            clumpMembers[clumpIdOfMatchingPreviousRow].Add(new ClumpSegment(members[0], (ushort)(members.Count)));
                            foreach (var member in members)
                            {
                                var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, member);
                                idArray[p.X, p.Y] = clumpIdOfMatchingPreviousRow;
                            }
                        }
                        else
                        {
                            // Nothing matched above, so the run starts a fresh zone.
                            clumpMembers.Add(clumpId, new List<ClumpSegment>() { new ClumpSegment(members[0], (ushort)(members.Count)) });
                            foreach (var member in members)
                            {
                                var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, member);
                                idArray[p.X, p.Y] = clumpId;
                            }
                            clumpId++;
                        }
                    }
                }
            }

            return clumpMembers;
        }

        /// <summary>
        /// Folds zone oldId into newId: it removes oldId's entry, rewrites every cell of its
        /// segments in idArray, then appends the segments to newId's list. Both ids must be keys,
        /// or the lookups throw KeyNotFoundException; equal ids also throw, because the entry is
        /// removed before newId's list is read. Each segment is expanded as StartIndex, StartIndex
        /// + 1, ..., so it must cover consecutive cells of one row.
        /// </summary>
        public static void ChangeClumpId(uint oldId, uint newId, Dictionary<uint, List<ClumpSegment>> clumpMembers, uint[,] idArray)
        {
            var columnCount = idArray.GetLength(0);
            var rowCount = idArray.GetLength(1);
            var oldList = clumpMembers[oldId];
            clumpMembers.Remove(oldId);
            foreach (var clumpSegment in oldList)
            {
                for (uint i = 0u; i < clumpSegment.Length; i++)
                {
                    var member = clumpSegment.StartIndex + i;
                    var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, member);
                    idArray[p.X, p.Y] = newId;
                }                
            }
            clumpMembers[newId].AddRange(oldList);
        }

        /// <summary>
        /// Gives each zone the grid value of the first cell of its first segment. A zone with an
        /// empty segment list makes First() throw InvalidOperationException.
        /// </summary>
        public static Dictionary<uint, double> GetClumpValues(double[,] grid, Dictionary<uint, List<ClumpSegment>> clumpMembers)
        {
            // naively assumes members of the array have same value

            int columnCount = grid.GetLength(0);
            int rowCount = grid.GetLength(1);
            var values = new Dictionary<uint, double>(clumpMembers.Count);
            foreach (var item in clumpMembers)
            {
                var p = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, item.Value.First().StartIndex);
                values.Add(item.Key, grid[p.X, p.Y]);
            }

            return values;
        }

        /// <summary>
        /// Segments are single-row runs, so testing only the first and last cell of each finds any
        /// segment reaching the left or right edge, and its row shows the top or bottom edge.
        /// Returns true at the first hit; an empty list gives false. Example with 10 columns and 5
        /// rows: segment (23,4) covers x 3..6 on row 2 and is inside, while (26,4) ends at x 9 and
        /// is on the border.
        /// </summary>
        public static bool ClumpIsOnBorder(List<ClumpSegment> clumpSegments, int columnCount, int rowCount)
        {
            foreach (var clumpSegment in clumpSegments)
            {
                // left edge
                var firstIndex = clumpSegment.StartIndex;
                var firstPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, firstIndex);
                if (firstPoint.X == 0 || firstPoint.Y == 0 || firstPoint.X == columnCount - 1 || firstPoint.Y == rowCount - 1)
                {
                    return true;
                }
                // A zero-length segment has no last cell; StartIndex + Length - 1 would point one
                // cell before its start.
                if (clumpSegment.Length > 0)
                {
                    var lastIndex = clumpSegment.StartIndex + clumpSegment.Length - 1;
                    var lastPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, lastIndex);
                    if (lastPoint.X == 0 || lastPoint.Y == 0 || lastPoint.X == columnCount - 1 || lastPoint.Y == rowCount - 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Throws KeyNotFoundException when clumpId is not in clumpMembers.
        /// </summary>
        public static bool ClumpIsOnBorder(Dictionary<uint, List<ClumpSegment>> clumpMembers, uint clumpId, int columnCount, int rowCount)
        {
            return ClumpIsOnBorder(clumpMembers[clumpId], columnCount, rowCount);
        }

        #region GetSurroundingClumps

        /// <summary>
        /// Scores each zone that touches zone clumpId. For every member cell all eight neighbours
        /// are visited, adding 1 for an edge neighbour and 0.5 for a corner neighbour, summed per
        /// neighbouring zone id. Off-grid cells, the zone's own cells and zones in
        /// setOfNullClumpIds are skipped, so that set must not be null. A neighbour touching
        /// several member cells is counted each time: with member cells (2,1) and (2,2) and a
        /// zone-9 cell at (1,1), zone 9 scores 1 + 0.5 = 1.5.
        /// </summary>
        public static Dictionary<uint, double> GetSurroundingClumps(Dictionary<uint, List<ClumpSegment>> clumpMembers, uint clumpId, uint[,] clumpIdArray, HashSet<uint> setOfNullClumpIds)
        {
            int columnCount = clumpIdArray.GetLength(0);
            int rowCount = clumpIdArray.GetLength(1);
            var surroundingClumps = new Dictionary<uint, double>();

            // for each clump member pixel... get contacting pixels' values
            // NOTE weighting not exactly correct ... around corners, at line edges etc... 

            var segs = clumpMembers[clumpId];
            Point<int> clumpMemberPixel = new Point<int>();
            foreach (var seg in segs)
            {

                for (uint i = 0U; i < seg.Length; i++)
                {

                    var ix = seg.StartIndex + i;

                    clumpMemberPixel = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, ix);
                    // top left
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X - 1, clumpMemberPixel.Y - 1), 0.5, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                    // left
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X - 1, clumpMemberPixel.Y), 1, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                    // bottom left
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X - 1, clumpMemberPixel.Y + 1), 0.5, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                    // bottom
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X, clumpMemberPixel.Y + 1), 1, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                    // bottom right
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X + 1, clumpMemberPixel.Y + 1), 0.5, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                    // right
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X + 1, clumpMemberPixel.Y), 1, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                    // top right
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X + 1, clumpMemberPixel.Y - 1), 0.5, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                    // top
                    addNewSurroundingClumpIds(new Point<int>(clumpMemberPixel.X, clumpMemberPixel.Y - 1), 1, clumpId, clumpIdArray, setOfNullClumpIds, ref surroundingClumps);
                }
            }

            return surroundingClumps;
        }

        /// <summary>
        /// Adds value to the score of the zone at point. The bounds check lets callers pass
        /// neighbours lying off the grid: a coordinate of -1, or one past the last column or row.
        /// </summary>
        private static void addNewSurroundingClumpIds(Point<int> point, double value, uint currClumpId, uint[,] clumpIdArray, HashSet<uint> setOfNullClumpIds, ref Dictionary<uint, double> surroundingClumps)
        {
            int columnCount = clumpIdArray.GetLength(0);
            int rowCount = clumpIdArray.GetLength(1);
            if (point.X >= 0 && point.Y >= 0 && point.X < columnCount && point.Y < rowCount)
            {
                var id = clumpIdArray[point.X, point.Y];
                // ignore clumps contained within the set of null clump ids
                // ignore same clump
                if (!setOfNullClumpIds.Contains(id) && id != currClumpId)
                {
                    if (!surroundingClumps.ContainsKey(id))
                    {
                        surroundingClumps.Add(id, value);
                    }
                    else
                    {
                        surroundingClumps[id] = surroundingClumps[id] + value;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Collects the id of every zone holding at least one cell equal to nullValue, for use as
        /// the exclusion set of GetSurroundingClumps. grid and clumpIdArray must have the same
        /// dimensions, and the test is exact == on doubles.
        /// </summary>
        public static HashSet<uint> GetSetOfNullClumpIds(double[,] grid, double nullValue, uint[,] clumpIdArray)
        {
            var setOfNullClumpIds = new HashSet<uint>();
            int columnCount = grid.GetLength(0);
            int rowCount = grid.GetLength(1);

            for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
            {
                for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                {
                    if (grid[columnIndex, rowIndex] == nullValue && !setOfNullClumpIds.Contains(clumpIdArray[columnIndex, rowIndex]))
                    {
                        setOfNullClumpIds.Add(clumpIdArray[columnIndex, rowIndex]);
                    }

                }

            }
            return setOfNullClumpIds;
        }


    }


}
