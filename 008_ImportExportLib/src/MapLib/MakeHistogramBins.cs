/*
 * Builds histogram bins for legends and charts, either from raster cell values or from point
 * lists. MakeBins<T> picks the strategy. Indexed rasters get one bin per index entry. Rasters with
 * usable discrete colour tables get one bin per table entry, or 100 equal-width bins when the
 * table is large. All other rasters get 45 equal-width bins. The raster paths collect the non-null
 * cell values, add one cell's area to the bin each value falls in, and then turn the areas into
 * percents of the total. The point overloads bin by X instead and accumulate Y statistics in
 * MeanValueHistogramBin objects.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;

namespace MapLib
{
    public class MakeHistogramBins
    {
        public static ObservableCollection<HistogramBin> MakeBins<T>(T rasterStore) where T : RasterStore, new()
        {
            ObservableCollection<HistogramBin> bins;
            // Index data takes priority over colour tables, so any non-empty DataIndex makes the
            // bins follow its entries.
            if (rasterStore.DataIndex != null && rasterStore.DataIndex.Count > 0)
            {
                bins = MakeIndexedBins(rasterStore);
            }
            else
            {
                if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
                {
                    // Large discrete tables are replaced by 100 equal-width bins. Because
                    // binCountCanVary is false, the count stays at 100 even when there are fewer
                    // distinct values.
                    if (rasterStore.ColorTableList.Count > 100)
                    {
                        bins = MakeBins(rasterStore, 100, false);
                    }
                    else
                    {
                        bins = MakeBins(rasterStore, rasterStore.ColorTableList);
                    }
                }
                else
                {
                    // Without a valid discrete table, 45 equal-width bins are used and their count
                    // is fixed.
                    bins = MakeBins(rasterStore, 45, false);
                }
            }

            return bins;
        }

        /// <summary>Bins of the raster's non-null values, coloured by its colour tables.</summary>
        public static ObservableCollection<HistogramBin> MakeBins(RasterStore rasterStore, int numBins, bool binCountCanVary = true)
        {
            return MakeBins(nonNullValues(rasterStore), rasterStore.ZStatistics, rasterStore.ContinuousColorTable,
                rasterStore.ColorTableList, rasterStore.CellArea, numBins, binCountCanVary);
        }

        /// <summary>One bin per entry of the discrete colour table.</summary>
        public static ObservableCollection<HistogramBin> MakeBins(RasterStore rasterStore, List<DiscreteColorTableEntry> colorTableList)
        {
            return MakeBins(nonNullValues(rasterStore), rasterStore.ZStatistics, rasterStore.ContinuousColorTable,
                colorTableList, rasterStore.CellArea, colorTableList.Count, false);
        }

        /// <summary>
        /// Flattens the grid into a list and drops every cell that exactly equals the raster's
        /// NullValue.
        /// </summary>
        private static List<double> nonNullValues(RasterStore rasterStore)
        {
            var values = new List<double>();
            foreach (double value in rasterStore.GetGrid())
            {
                if (value != rasterStore.NullValue)
                {
                    values.Add(value);
                }
            }

            return values;
        }

        /// <summary>
        /// Builds bins from a list of values. The bounds and range come from stats rather than from
        /// values, so a value outside those bounds is clamped into the first or last bin. The bins
        /// are either one per distinct value or equal-width slices of the stats range. Each value
        /// adds pixelArea to its bin.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeBins(List<double> values,
            DataStatistics stats, ContinuousColorTables continuousColorTables,
            List<DiscreteColorTableEntry> colortableList, double pixelArea, int numBins,
            bool binCountCanVary)
        {
            double sum = stats.Sum;
            double sumSquare = stats.SumOfSquares;
            double valMin = stats.Minimum;
            double valMax = stats.Maximum;
            double valRange = stats.Range;
            Hashtable valCounts = new Hashtable();
            List<double> uniqueVals = new List<double>();

            // Counts how often each distinct value occurs. The Hashtable keys are boxed doubles,
            // so only values that are exactly equal share a count.
            for (int i = 0; i < values.Count; i++)
            {
                if (valCounts.ContainsKey(values[i]))
                {
                    int valcount = (int)valCounts[values[i]];
                    valCounts[values[i]] = valcount + 1;
                }
                else
                {
                    valCounts[values[i]] = 1;
                }
            }

            bool setFromVals = false;

            // When the distinct values fit within numBins and the caller allows it, the bin count
            // shrinks to the number of distinct values, with one bin per value sorted ascending.
            // For example, the values 2, 5, 5, 9 with numBins 45 give 3 bins.
            if (valCounts.Count <= numBins && binCountCanVary)
            {
                numBins = valCounts.Count;
                setFromVals = true;
                IDictionaryEnumerator enume = valCounts.GetEnumerator();
                while (enume.MoveNext())
                {
                    uniqueVals.Add(Convert.ToDouble(enume.Key));
                }

                uniqueVals.Sort();
            }

            List<HistogramBin> bins = new List<HistogramBin>();
            for (int i = 0; i < numBins; i++)
            {
                bins.Add(new HistogramBin());
                if (setFromVals)
                {
                    bins[i].BinValueActual = uniqueVals[i];
                    bins[i].BinValue = roundBinValue(uniqueVals[i], valRange);
                }
                else
                {
                    // For equal-width bins, bin i starts at valMin + i * width. With min 0, max 90
                    // and 45 bins, the width is 2, so bin 3 starts at 6.
                    bins[i].BinValueActual = valMin + i * (valMax - valMin) / (numBins);
                    bins[i].BinValue = roundBinValue(valMin + i * (valMax - valMin) / (numBins), valRange);
                }
                // A missing or empty discrete table falls back to the continuous colour table,
                // which is looked up with the bin start scaled against the value range.
                if (colortableList == null || colortableList.Count == 0)
                {
                    int inte = BitmapHelpers.ScaledValue(bins[i].BinValueActual, valRange, valMin);
                    Color color = continuousColorTables.MatchColor(inte);
                    bins[i].BinColor = new SolidColorBrush(color);
                }
                else
                {
                    bins[i].BinColor = RasterBitmapHelpers.MatchBrushToDiscreteColorTable(colortableList,
                       bins[i].BinValueActual);
                }
            }

            for (int i = 0; i < values.Count; i++)
            {
                double val = values[i];
                int binIndex;

                if (setFromVals)
                {
                    binIndex = uniqueVals.IndexOf(val);
                }
                else
                {
                    // Scales the value into the range 0 to numBins and floors it. The Min clamp
                    // puts the maximum value into the last bin. With min 0, max 90 and 45 bins,
                    // the value 7 goes to bin 3, and the value 90 gives 45, which is clamped to
                    // 44.
                    binIndex = (int)Math.Min(Math.Floor(numBins * (val - valMin) / (valMax - valMin)), bins.Count - 1);
                }

                // Guards against values below valMin, whose scaled position would give a negative
                // index.
                if (binIndex < 0)
                {
                    binIndex = 0;
                }

                bins[binIndex].BinArea += pixelArea;
            }

            for (int i = 0; i < numBins; i++)
            {
                // The percent is the bin's area over the area of all values, so 10 of 200 values
                // gives 5. Bins under 0.1, including empty ones, are raised to 0.1, so the
                // percents can add up to slightly more than 100.
                bins[i].BinAreaPercent = 100 * bins[i].BinArea / (values.Count * pixelArea);
                if (bins[i].BinAreaPercent < 0.1)
                {
                    bins[i].BinAreaPercent = 0.1;
                }
            }

            return new ObservableCollection<HistogramBin>(bins);
        }

        /// <summary>
        /// Bins the points by X into numBins equal-width slices of the X range, then adds each
        /// point's Y to its slice. Each bin therefore reports the mean and spread of Y over its X
        /// interval.
        /// </summary>
        public static ObservableCollection<MeanValueHistogramBin> MakeBins(List<Point> points, int numBins)
        {
            List<double> values = new List<double>();
            foreach (Point p in points)
            {
                values.Add(p.X);
            }

            var stats = new DataStatistics(values);
            double sum = stats.Sum;
            double sumSquare = stats.SumOfSquares;
            double valMin = stats.Minimum;
            double valMax = stats.Maximum;

            List<MeanValueHistogramBin> bins = new List<MeanValueHistogramBin>();
            for (int i = 0; i < numBins; i++)
            {
                bins.Add(new MeanValueHistogramBin());
                bins[i].BinValueActual = valMin + i * (valMax - valMin) / (numBins);
                bins[i].BinValue = roundBinValue(valMin + i * (valMax - valMin) / (numBins), stats.Range);
            }

            foreach (Point p in points)
            {
                // Uses the same placement as the value histogram: the floor of the scaled X,
                // clamped to the last bin and to 0.
                int binIndex = (int)Math.Min(Math.Floor(numBins * (p.X - valMin) / (valMax - valMin)), bins.Count - 1);
                if (binIndex < 0)
                {
                    binIndex = 0;
                }

                bins[binIndex].AddValue(p.Y);
            }

            return new ObservableCollection<MeanValueHistogramBin>(bins);
        }

        /// <summary>
        /// Builds one bin per DataIndex entry, in the entry order. Each cell whose value lies
        /// within the statistics bounds is cast to int and counted under that index value. The
        /// count times the cell area gives the bin area.
        /// </summary>
        public static ObservableCollection<HistogramBin> MakeIndexedBins<T>(T rasterStore) where T : RasterStore, new()
        {
            double[,] store = rasterStore.GetGrid();
            double cellHeight = rasterStore.CellHeight;
            double cellWidth = rasterStore.CellWidth;
            double area = cellHeight * cellWidth;

            DataStatistics stats = rasterStore.ZStatistics;
            int cnt = stats.Count;
            double sum = stats.Sum;
            double sumSquare = stats.SumOfSquares;
            double valMin = stats.Minimum;
            double valMax = stats.Maximum;
            double valRange = stats.Range;
            int numBins = rasterStore.DataIndex.Count();
            int nCols = store.GetLength(0);
            int nRows = store.GetLength(1);
            double nullVal = rasterStore.NullValue;

            Dictionary<int, int> counts = new Dictionary<int, int>();
            List<int> indexes = new List<int>();
            foreach (var kvp in rasterStore.DataIndex)
            {
                // Add throws on a duplicate key, so the DataIndex values must be distinct.
                counts.Add((int)kvp.Value, 0);
                indexes.Add((int)kvp.Value);
            }

            for (int col = 0; col < nCols; col++)
            {
                for (int row = 0; row < nRows; row++)
                {
                    if (store[col, row] >= valMin && store[col, row] <= valMax)
                    {
                        // Every in-range cell value must match a DataIndex value, because this
                        // lookup needs an existing key.
                        counts[(int)store[col, row]]++;
                    }
                }
            }

            List<HistogramBin> bins = new List<HistogramBin>();
            for (int i = 0; i < numBins; i++)
            {
                bins.Add(new HistogramBin());
                bins[i].BinValueActual = indexes[i];
                bins[i].BinValue = indexes[i];

                bins[i].BinArea = counts[indexes[i]] * area;
                // The title is the DataIndex key whose value matches this bin's index.
                bins[i].BinTitle = rasterStore.DataIndex
                    .Where(di => di.Value == indexes[i]).FirstOrDefault().Key;

                Color color;
                if (rasterStore.ColorTableList == null || rasterStore.ColorTableList.Count == 0)
                {
                    int inte = BitmapHelpers.ScaledValue(bins[i].BinValueActual, valRange, valMin);
                    color = rasterStore.ContinuousColorTable.MatchColor(inte);
                }
                else
                {
                    color = RasterBitmapHelpers.MatchByteColorToDiscreteColorTable(rasterStore.ColorTableList,
                        bins[i].BinValue);
                }

                bins[i].BinColor = new SolidColorBrush(color);
            }

            for (int i = 0; i < numBins; i++)
            {
                // The percent uses the statistics count as the total number of cells. Bins below
                // 0.1 are raised to 0.1.
                bins[i].BinAreaPercent = 100 * bins[i].BinArea / (cnt * area);
                if (bins[i].BinAreaPercent < 0.1)
                {
                    bins[i].BinAreaPercent = 0.1;
                }
            }

            return new ObservableCollection<HistogramBin>(bins);
        }

        private static int indexOfColorTableEntry(List<DiscreteColorTableEntry> colorTableList, double val)
        {
            int index = 0;
            int i = 0;
            foreach (DiscreteColorTableEntry entry in colorTableList)
            {
                if (val >= entry.Minimum && val <= entry.Maximum)
                {
                    return i;
                }
                else if (val < entry.Minimum)
                {
                    index = 0;
                }
                else if (val >= entry.Maximum)
                {
                    index = i;
                }

                i++;
            }

            return index;
        }

        /// <summary>
        /// Creates one bin per distinct X, sorted ascending. BinValue is the bin's 1-based rank
        /// rather than the X value. Each point's Y goes into the bin of its exact X.
        /// </summary>
        public static ObservableCollection<MeanValueHistogramBin> MakeBins(List<Point> points)
        {
            List<double> values = new List<double>();
            List<double> uniqueVals = new List<double>();

            foreach (Point p in points)
            {
                values.Add(p.X);
                if (!uniqueVals.Contains(p.X))
                {
                    uniqueVals.Add(p.X);
                }
            }

            uniqueVals.Sort();
            var stats = new DataStatistics(values);
            double sum = stats.Sum;
            double sumSquare = stats.SumOfSquares;
            double valMin = stats.Minimum;
            double valMax = stats.Maximum;

            List<MeanValueHistogramBin> bins = new List<MeanValueHistogramBin>();
            for (int i = 0; i < uniqueVals.Count; i++)
            {
                bins.Add(new MeanValueHistogramBin());
                bins[i].BinValueActual = uniqueVals[i];
                bins[i].BinValue = i + 1;
            }

            foreach (Point p in points)
            {
                int binIndex = uniqueVals.IndexOf(p.X);
                bins[binIndex].AddValue(p.Y);
            }

            return new ObservableCollection<MeanValueHistogramBin>(bins);
        }

        /// <summary>
        /// Rounds a bin label to fewer decimals the wider the range is: over 100 gives 0 places,
        /// over 10 gives 1, over 1 gives 2, and anything else gives 3. With a range of 50, the
        /// value 12.345 becomes 12.3.
        /// </summary>
        private static double roundBinValue(double val, double range)
        {
            if (range > 100)
            {
                val = Math.Round(val, 0);
            }
            else if (range > 10.0)
            {
                val = Math.Round(val, 1);
            }
            else if (range > 1.0)
            {
                val = Math.Round(val, 2);
            }
            else
            {
                val = Math.Round(val, 3);
            }

            return val;
        }

        /// <summary>
        /// Copies the given bins with zero area, keeping their value, colour, title and actual
        /// value. It then adds pixelArea to the bin whose BinValue is nearest each value, and ties
        /// go to the earliest bin. Percents are taken over the whole list with no 0.1 floor, so
        /// empty bins stay at 0.
        /// </summary>
        public static ObservableCollection<HistogramBin> CopyAndFillExistingDataLegendBins(ObservableCollection<HistogramBin> bins,
            List<double> listOfValues, double pixelArea)
        {
            List<HistogramBin> newBins = new List<HistogramBin>();
            foreach (var bin in bins)
            {
                newBins.Add(
                    new HistogramBin(bin.BinValue, bin.BinColor, 0) {
                        BinTitle = bin.BinTitle, BinValueActual = bin.BinValueActual
                    });
            }

            foreach (var val in listOfValues)
            {
                var minDistance = newBins.Min(x => Math.Abs(x.BinValue - val));
                var bin = newBins.First(x => Math.Abs(x.BinValue - val) == minDistance);
                bin.BinArea += pixelArea;
            }

            foreach (var bin in newBins)
            {
                bin.BinAreaPercent = 100 * bin.BinArea / (listOfValues.Count * pixelArea);
            }

            return new ObservableCollection<HistogramBin>(newBins);
        }

        /// <summary>
        /// Gets a string that describes mode value if it is a number, or mode index if the data is index data
        /// </summary>
        /// <param name="bins">histogram bins</param>
        /// <param name="rasterStore">raster store info</param>
        public static string GetModeFromHistogramBins<T>(ObservableCollection<HistogramBin> bins, T rasterStore)
            where T : RasterStore, new()
        {
            // The bin with the largest percent is the mode. Among equal percents, the first bin in
            // order wins.
            var bin = bins.OrderByDescending(x => x.BinAreaPercent).First();
            
            if (rasterStore.DataIndex != null && rasterStore.DataIndex.Count > 0)
            {
                var index = rasterStore.DataIndex.Where(di => di.Value == bin.BinValueActual).FirstOrDefault().Key;
                return index;
            }
            else
            {
                // Numeric data shows the bin start rounded to two places followed by the current
                // length unit. For example, 12.3456 becomes 12.35 followed by the unit
                // abbreviation.
                return System.Math.Round(bin.BinValueActual, 2) + Units.CurrentLengthUnitAbbreviation();
            }
        }
    }
}
