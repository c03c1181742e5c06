/*
 * Groups settings for slope and aspect computation: a 15 by 15 symmetric kernel by default,
 * elevation units, and a minimum significant height difference derived lazily from the elevation
 * statistics. NaN in the backing field marks that value as not yet computed. Replacing
 * ElevationStats resets it, so the next read recomputes it.
 */
using System;

namespace CommonLib.HelperCode
{
    public class SlopeAndAspectSettings
    {
        private DataStatistics _elevationStats;

        public string ElevationUnits { get; set; } = "Meters";

        //fields
        private double _minimumSignificantHeightDifference = double.NaN;

        //methods

        public SlopeAndAspectSettings(DataStatistics elevationStats)
        {
            KernelSize = 15;
            KernelWidth = 15;
            KernelHeight = 15;
            KernelIsSymmetric = true;

            ElevationStats = elevationStats;

        }


        public DataStatistics ElevationStats
        {
            get { return _elevationStats; }
            set
            {
                _elevationStats = value;
                // Resetting to NaN discards a value derived from the old statistics, including one
                // assigned through the setter.
                MinimumSignificantHeightDifference = double.NaN;
            }
        }

        public int KernelSize { get; set; }
        public int KernelWidth { get; set; }
        public int KernelHeight { get; set; }
        public bool KernelIsSymmetric { get; set; }

        public double MinimumSignificantHeightDifference
        {
            get
            {
                if (double.IsNaN(_minimumSignificantHeightDifference))
                {
                    // Four standard deviations divided by 50, rounded to three decimals. For
                    // example, a standard deviation of 3 gives 12 / 50 = 0.24.
                    _minimumSignificantHeightDifference = Math.Round(ElevationStats.StandardDeviation * 4 / 50, 3);
                }
                return _minimumSignificantHeightDifference;
            }
            set
            {
                // Assigning NaN here brings back the computed value on the next read.
                _minimumSignificantHeightDifference = value;
            }
        }
    }
}
