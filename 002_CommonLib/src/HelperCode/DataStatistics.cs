using System;
using System.Collections.Generic;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Summary statistics of a set of values (a raster grid or a list). NaN cells and cells equal to the
    /// grid's null value are counted in NullCount and left out of everything else. Mean and the standard
    /// deviation (population) follow from Count, Sum and SumOfSquares, so a caller may also accumulate those.
    /// </summary>
    public class DataStatistics : IDataStatistics
    {
        private double _standardDeviation = double.NaN;

        public DataStatistics()
        {
        }

        public DataStatistics(IEnumerable<double> values)
        {
            foreach (var value in values)
                add(value, double.NaN);
        }

        public DataStatistics(double[,] grid, double nullValue)
            : this(grid, nullValue, grid.GetLength(0), grid.GetLength(1))
        {
        }

        public DataStatistics(double[,] grid, double nullValue, int columnCount, int rowCount)
        {
            for (int column = 0; column < columnCount; column++)
                for (int row = 0; row < rowCount; row++)
                    add(grid[column, row], nullValue);
        }

        private void add(double value, double nullValue)
        {
            if (double.IsNaN(value) || value == nullValue)
            {
                NullCount++;
                return;
            }

            if (Count == 0 || value < Minimum)
                Minimum = value;
            if (Count == 0 || value > Maximum)
                Maximum = value;
            Count++;
            Sum += value;
            SumOfSquares += value * value;
        }

        /// <summary>
        /// Updates the statistics for one grid cell changing from oldValue to newValue (either may be the null value).
        /// The extremes only widen: a removed extreme value stays the extreme until the statistics are made anew.
        /// </summary>
        public void UpdateSingleValue(int column, int row, double nullValue, double oldValue, double newValue)
        {
            if (double.IsNaN(oldValue) || oldValue == nullValue)
                NullCount--;
            else
            {
                Count--;
                Sum -= oldValue;
                SumOfSquares -= oldValue * oldValue;
            }
            _standardDeviation = double.NaN;
            add(newValue, nullValue);
        }

        public int Count { get; set; }
        public int NullCount { get; set; }
        public double Maximum { get; set; } = double.NaN;
        public double Minimum { get; set; } = double.NaN;
        public double Sum { get; set; }
        public double SumOfSquares { get; set; }

        public double Mean => Count == 0 ? double.NaN : Sum / Count;
        public double Range => Maximum - Minimum;

        public double StandardDeviation
        {
            get
            {
                if (!double.IsNaN(_standardDeviation))
                    return _standardDeviation;
                if (Count == 0)
                    return double.NaN;
                double mean = Mean;
                return Math.Sqrt(Math.Max(0, SumOfSquares / Count - mean * mean));
            }
            set => _standardDeviation = value;
        }

        public double CoefficientOfVariance => StandardDeviation / Mean;
        public double PercentVariance => CoefficientOfVariance * 100;

        /// <summary>
        /// The statistics a cut/fill colour scale uses: the range always reaches zero (no cut, no fill), so a
        /// map that is all fill or all cut still starts its scale at zero. The extremes stay the true ones, also
        /// inside the neutral band of ±zeroCutFillRange, so callers can compare that band with the actual range.
        /// </summary>
        public static DataStatistics ZStatsForCutFill(DataStatistics stats, double zeroCutFillRange)
        {
            return new DataStatistics
            {
                Count = stats.Count,
                NullCount = stats.NullCount,
                Sum = stats.Sum,
                SumOfSquares = stats.SumOfSquares,
                Minimum = stats.Count == 0 ? stats.Minimum : Math.Min(stats.Minimum, 0),
                Maximum = stats.Count == 0 ? stats.Maximum : Math.Max(stats.Maximum, 0),
            };
        }
    }
}
