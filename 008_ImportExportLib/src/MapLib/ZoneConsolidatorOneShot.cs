/*
 * Merges small zones of a raster into neighbouring zones. The constructor finds the connected
 * zones (clumps) in the grid, records each clump's cell segments, its value and the id map, and
 * then drops null clumps that touch the border. ConsolidateImmediate repeatedly takes the smallest
 * clump under the pixel cutoff and merges it into the neighbour with the highest score from
 * ZoneClump.GetSurroundingClumps, updating the dictionaries and id map in place.
 * ZValueArrayClumped writes each remaining clump's value over its cells, and
 * ConsolidatedRasterStore wraps that grid in a clone of the original raster. The dictionaries are
 * shared mutable state, so the zone statistics reflect whatever merging has already happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonLib.HelperCode;
using NGettext.Wpf;

namespace MapLib
{
    public class ZoneConsolidatorOneShot
    {
        private ZoneConsolidationCuttofMethods _consolidationCutoffMethod;
        private int _originalClumpMembersCount;

        public ZoneConsolidatorOneShot(RasterStoreFast rasterStore,
            ZoneConsolidationCuttofMethods consolidationCutoffMethod, double minimumZoneSize)
        {
            OriginalRaster = rasterStore;
            OriginalRasterStoreGrid = OriginalRaster.GetGrid();

            ConsolidationCutoffMethod = consolidationCutoffMethod;

            // The same number fills both thresholds. ConsolidationCutoffMethod decides which one
            // CutoffAreaPixelCount reads.
            _minimumArea = minimumZoneSize;
            _minimumPercent = minimumZoneSize;

            uint[,] originalClumpIds;
            OriginalClumpMembers = ZoneClump.FindZonesByScanMethod(OriginalRasterStoreGrid, out originalClumpIds);
            OriginalClumpIdArray = originalClumpIds;
            OriginalClumpValues = ZoneClump.GetClumpValues(OriginalRasterStoreGrid, OriginalClumpMembers);

            // remove null and border clumpIds to reduce the number of segments a clump has
            List<uint> clumpIds = new List<uint>();
            // The ids of null-valued clumps are collected first, because removing entries from a
            // Dictionary while enumerating it throws.
            var clumpValueEnumerator = (System.Collections.IDictionaryEnumerator) OriginalClumpValues.GetEnumerator();
            while (clumpValueEnumerator.MoveNext())
            {
                if (IsNull((double)clumpValueEnumerator.Value))
                {
                    clumpIds.Add((uint)clumpValueEnumerator.Key);
                }
            }

            // remove null and border clumps from original zone clumps
            for (int i = 0; i < clumpIds.Count; i++)
            {
                uint clumpId = clumpIds[i];
                // Only null clumps that touch the raster edge are removed. Interior null clumps
                // stay and are counted as zones.
                if (ZoneClump.ClumpIsOnBorder(OriginalClumpMembers[clumpId], OriginalRaster.ColumnCount, OriginalRaster.RowCount))
                {
                    OriginalClumpValues.Remove(clumpIds[i]);
                    OriginalClumpMembers.Remove(clumpIds[i]);
                }
            }
        }

        public RasterStoreFast OriginalRaster { get; set; }

        public double[,] OriginalRasterStoreGrid { get; set; }

        /// <summary>
        /// Each read clones the original raster and fills the clone with the clumped grid, so the
        /// result follows the current clump state.
        /// </summary>
        public RasterStoreFast ConsolidatedRasterStore
        {
            get
            {
                RasterStoreFast newRasterStore = OriginalRaster.Clone();
                newRasterStore.SetGrid(ZValueArrayClumped);
                return newRasterStore;
            }
        }

        private bool IsNull(double value)
        {
            // Double.CompareTo treats NaN as equal to NaN, so a NaN null value still matches here,
            // unlike with ==.
            return value.CompareTo(OriginalRaster.NullValue) == 0 ;
        }

        public double[,] ZValueArrayClumped
        {
            get
            {
                double nullValue = OriginalRaster.NullValue;
                int nColumns = OriginalRaster.ColumnCount;
                int nRows = OriginalRaster.RowCount;
                // This is the same array as OriginalRasterStoreGrid, not a copy. Reading this
                // property therefore overwrites the stored grid with clump values.
                double[,] zGridClumped = OriginalRasterStoreGrid;
                
                var ie = (System.Collections.IDictionaryEnumerator) OriginalClumpMembers.GetEnumerator();
                int bobCount = 0;

                while (ie.MoveNext())
                {
                    List<ClumpSegment> listMembers = (List<ClumpSegment>)ie.Value;

                    double val = OriginalClumpValues[(uint)ie.Key];
                    foreach (ClumpSegment cs in listMembers)
                    {
                        for (uint i = 0; i < cs.Length; i++)
                        {
                            uint listIndex = cs.StartIndex + i;
                            bobCount++;
                            // The segment start indexes are row-major positions, and the helper
                            // turns each one into the two grid coordinates used below.
                            Point<int> rowCol =
                                GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(nColumns, nRows, listIndex);
                            zGridClumped[rowCol.X, rowCol.Y] = val;
                        }
                    }
                }

                return zGridClumped;
            }
        }

        /// <summary>
        /// Clump ID's and segments, ordered by clump ID
        /// </summary>
        public Dictionary<uint, List<ClumpSegment>> OriginalClumpMembers { get; set; }

        public Dictionary<uint, double> OriginalClumpValues { get; set; }

        public uint[,] OriginalClumpIdArray { get; set; }

        public ZoneConsolidationCuttofMethods ConsolidationCutoffMethod
        {
            get { return _consolidationCutoffMethod; }
            set
            {
                if (_consolidationCutoffMethod != value)
                {
                    _consolidationCutoffMethod = value;
                }
            }
        }

        private double _minimumArea = 10000;
        public double MinimumArea
        {
            get { return _minimumArea; }
            set
            {
                if (_minimumArea != value)
                {
                    _minimumArea = value;
                    // A negative area is stored as 0.
                    if (_minimumArea < 0)
                    {
                        _minimumArea = 0;
                    }

                    int pixelCount = CutoffAreaPixelCount;
                }
            }
        }

        private double _minimumPercent = 1;
        public double MinimumPercent
        {
            get { return _minimumPercent; }
            set
            {
                if (_minimumPercent != value)
                {
                    _minimumPercent = value;
                    // A negative percent is stored as 0.
                    if (_minimumPercent < 0)
                    {
                        _minimumPercent = 0;
                    }

                    int pixelCount = CutoffAreaPixelCount;
                }
            }
        }

        private double _totalArea = double.NaN;
        public double TotalArea
        {
            get
            {
                // NaN marks that the total has not been computed yet. The first read counts the
                // non-null cells once and caches their area, rounded to two decimals.
                if (double.IsNaN(_totalArea))
                {
                    _totalArea = 0;
                    for (int col = 0; col < OriginalRaster.ColumnCount; col++)
                    {
                        for (int row = 0; row < OriginalRaster.RowCount; row++)
                        {
                            if (!IsNull(OriginalRasterStoreGrid[col,row]))
                            {
                                _totalArea++;
                            }
                        }
                    }

                    _totalArea = Math.Round(_totalArea * OriginalRaster.CellArea, 2);
                }

                return _totalArea;
            }
        }

        /// <summary>
        /// Return all clumps but null clumps on the border
        /// </summary>
        public double NumberOfZones
        {
            get { return OriginalClumpValues.Count; }
        }

        public double MinZoneArea
        {
            get
            {
                // Starts at the largest int so that any clump is smaller. The loop stops early at
                // a size of 1, since no clump can have fewer cells.
                int size = Int32.MaxValue;
                foreach (List<ClumpSegment> members in OriginalClumpMembers.Values)
                {
                    int tempZoneSize = 0;
                    foreach (ClumpSegment m in members)
                    {
                        tempZoneSize += m.Length;
                    }

                    if (tempZoneSize < size)
                    {
                        size = tempZoneSize;
                    }

                    if (size == 1)
                    {
                        break;
                    }
                }

                return Math.Round(size * OriginalRaster.CellArea, 2);
            }
        }

        public double MaxZoneArea
        {
            get
            {
                // The area of the largest clump is its cell count times the cell area, rounded to
                // two decimals.
                int size = Int32.MinValue;
                foreach (List<ClumpSegment> members in OriginalClumpMembers.Values)
                {
                    int tempZoneSize = 0;
                    foreach (ClumpSegment m in members)
                    {
                        tempZoneSize += m.Length;
                    }

                    if (tempZoneSize > size)
                    {
                        size = tempZoneSize;
                    }
                }

                return Math.Round(size * OriginalRaster.CellArea, 2);
            }
        }

        /// <summary>
        /// Turns the active threshold into a number of cells. MinimumArea 10000 with CellArea 25
        /// gives 400 cells. MinimumPercent 1 of a TotalArea of 50000 with CellArea 25 gives 20
        /// cells. With None, the cutoff is 0.
        /// </summary>
        public int CutoffAreaPixelCount
        {
            get
            {
                int pixels = 0;
                switch (ConsolidationCutoffMethod)
                {
                    case ZoneConsolidationCuttofMethods.MinimumArea:
                        pixels = Convert.ToInt32(Math.Round(MinimumArea / OriginalRaster.CellArea));
                        break;
                    case ZoneConsolidationCuttofMethods.MinimumPercent:
                        pixels = Convert.ToInt32(Math.Round(TotalArea * (MinimumPercent / 100) / OriginalRaster.CellArea));
                        break;
                    case ZoneConsolidationCuttofMethods.None:
                        break;
                }

                return pixels;
            }
        }

        /// <summary>
        /// Removes Holes in the zones
        /// <para>Reports progress as it works.</para>
        /// </summary>
        public RasterStoreFast ConsolidateImmediate(ProgressChangedEventHandler progressChanged = null)
        {
            // Stores the starting clump count so that progress can be computed as the share of
            // clumps merged away.
            _originalClumpMembersCount = OriginalClumpMembers.Count;
            return consolidateImmediateEx(progressChanged);
        }

        private RasterStoreFast consolidateImmediateEx(ProgressChangedEventHandler progressChanged)
        {
            int progressBar = 0;
            if (ConsolidationCutoffMethod != ZoneConsolidationCuttofMethods.None)
            {
                // Pairs of clump id and cell count, ordered smallest first, so a pass can stop at
                // the first clump above the cutoff.
                uint[][] sorted = getSortedArrayOfKeysAndCounts();
                uint clumpId;
                // this set should be used with all zones that clump to the med bobs
                var setOfClumpsNearNull = ZoneClump.GetSetOfNullClumpIds(OriginalRasterStoreGrid, OriginalRaster.NullValue, OriginalClumpIdArray);
                int notProccessed = 0;

                bool repeat = true;
                while (repeat)
                {
                    notProccessed = 0;
                    repeat = false;

                    for (int j = 0; j < sorted.Length; j++)
                    {
                        clumpId = sorted[j][0];

                        // Sizes are read live, and the array is ascending by size as of the last
                        // sort, so the first clump found above the cutoff ends this pass.
                        if (OriginalClumpMembers[clumpId].Sum(x => x.Length) > CutoffAreaPixelCount)
                        {
                            break;
                        }

                        // Get surrounding Zone IDs with total number of longitudes
                        Dictionary<uint,double> surroundingClumps = ZoneClump.GetSurroundingClumps(
                            OriginalClumpMembers, clumpId, OriginalClumpIdArray, setOfClumpsNearNull );

                        // A clump with no qualifying neighbours cannot be merged. It is counted so
                        // that the check at the end of the pass can look past it.
                        if (surroundingClumps.Count == 0)
                        {
                            notProccessed++;
                            continue;
                        }

                        double[][] array = new double[surroundingClumps.Count][];
                        int i1 = 0;
                        foreach (KeyValuePair<uint,double> kvp in surroundingClumps)
                        {
                            array[i1] = new double[] { kvp.Key, kvp.Value};
                            i1++;
                        }

                        // The array is sorted ascending by neighbour score, so its last entry is
                        // the neighbour with the highest score. Array.Sort is unstable, so among
                        // equal scores the choice is not fixed.
                        Array.Sort(array, (x, y) => x[1].CompareTo(y[1]));
                        uint longestZoneId = (uint)array[array.Length - 1][0];
                        int oldSize = OriginalClumpMembers[longestZoneId].Sum(x =>x.Length);
                        // The small clump's segments are appended to the neighbour. The
                        // neighbour's size before and after the merge decides below whether the
                        // sorted order can still be used.
                        OriginalClumpMembers[longestZoneId].AddRange(OriginalClumpMembers[clumpId]);
                        int newSize = OriginalClumpMembers[longestZoneId].Sum(x => x.Length);

                        // change trash zone identifier for each member of this id.
                        ZoneClump.ChangeClumpId(clumpId, longestZoneId, OriginalClumpMembers, OriginalClumpIdArray);

                        // Remove the clump ID and Members from the dictionaries. This will avert us needing to copy the originals for each process.
                        OriginalClumpValues.Remove(clumpId);
                        OriginalClumpMembers.Remove(clumpId);

                        // Report back to the progress bar
                        double percentChange = 100 - (OriginalClumpMembers.Count * 100.0 / _originalClumpMembersCount);
                        
                        // Progress is the share of the starting clumps that are gone, so 1000
                        // clumps reduced to 750 gives 25. The bar only moves upward, in whole
                        // percents.
                        if (percentChange > progressBar)
                        {
                            progressBar = (int)Math.Ceiling(percentChange);
                            progressChanged.Report(progressBar, Translation._("Removing small zones"));
                        }

                        // When a merge lifts the neighbour from at or below the cutoff to at or
                        // above it, the size order no longer holds. The whole pass then restarts
                        // from a fresh sort through recursion, and its result is returned
                        // directly.
                        if (oldSize <= CutoffAreaPixelCount &&
                            newSize >= CutoffAreaPixelCount)
                        {
                            setOfClumpsNearNull = null;
                            sorted = null;
                            // After changes are made to the original array we need to start from 0 index
                            return consolidateImmediateEx(progressChanged);
                        }

                        // A neighbour that is still below the cutoff will need another pass.
                        if (newSize < CutoffAreaPixelCount)
                        {
                            repeat = true;
                        }
                        else
                        {
                            repeat = false;
                        }
                    }

                    // Re-sorts after the pass and looks past the clumps that had no neighbours. If
                    // the next clump is still under the cutoff, another pass runs.
                    sorted = getSortedArrayOfKeysAndCounts();

                    if (notProccessed < sorted.Length && sorted[notProccessed][1] < CutoffAreaPixelCount)
                    {
                        repeat = true;
                    }
                }
            }

            return ConsolidatedRasterStore;
        }

        /// <summary>
        /// Builds [clump id, cell count] pairs from the live dictionary and sorts them ascending by
        /// count.
        /// </summary>
        private uint[][] getSortedArrayOfKeysAndCounts()
        {
            uint[][] array = new uint[OriginalClumpMembers.Count][];
            int i = 0;
            foreach (KeyValuePair<uint,List<ClumpSegment>> kvp in OriginalClumpMembers)
            {
                array[i] = new uint[] {kvp.Key, (uint)kvp.Value.Sum(x => x.Length)};
                i++;
            }

            Array.Sort(array, ( x, y) => x[1].CompareTo(y[1]));

            return array;
        }
    }
}
