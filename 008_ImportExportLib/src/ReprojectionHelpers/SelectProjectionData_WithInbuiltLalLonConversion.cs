/*
 * Extends SelectProjectionData so the local benchmark's latitude and longitude can be entered as
 * separate degrees, minutes and seconds and read back as single numbers. Each of the six parts has
 * its own field. Every change raises a notice for that part and also for the combined
 * LocalBenchmarkLatitude or LocalBenchmarkLongitude, so bound views refresh the computed value.
 * The combined values are never stored; they are rebuilt through UnitConversions.DMS2DD on every
 * read.
 */
using CommonLib.HelperCode;
using CommonLib;
using CommonLib.Models;
using SurfaceLib;
using System.Windows;

namespace ImportExportLib.ReprojectionHelpers
{
    /// <summary>
    /// Allows for in built conversion from WGS to SPCS
    /// </summary>
    public class SelectProjectionData_WithInbuiltLalLonConversion : SelectProjectionData
    {
        private void onPropertyChanged(string propertyName) => OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        [Cache(0, int.MaxValue)]
        public int LatitudeDegrees
        {
            get => bdc;
            set
            {
                // Returning early on an unchanged value stops a binding that writes back the same
                // number from raising notices; the same guard sits in each of the six setters.
                if (bdc == value)
                    return;
                bdc = value;
                // LocalBenchmarkLatitude has no setter or field of its own, so this notice is the
                // only way a bound view learns that the combined value changed.
                onPropertyChanged(nameof(LocalBenchmarkLatitude));
                onPropertyChanged(nameof(LatitudeDegrees));
            }
        }
        private int bdc;

        [Cache(0, int.MaxValue)]
        public int LatitudeMinutes
        {
            get => bdd;
            set
            {
                if (bdd == value)
                    return;
                bdd = value;
                onPropertyChanged(nameof(LocalBenchmarkLatitude));
                onPropertyChanged(nameof(LatitudeMinutes));
            }
        }
        private int bdd;

        [Cache(0, int.MaxValue)]
        public double LatitudeSeconds
        {
            get => bde;
            set
            {
                // Seconds are doubles compared exactly, so a change as small as 12.5 to 12.500001
                // counts as new and raises both notices.
                if (bde == value)
                    return;
                bde = value;
                onPropertyChanged(nameof(LocalBenchmarkLatitude));
                onPropertyChanged(nameof(LatitudeSeconds));
            }
        }
        private double bde;

        [Cache(0, int.MaxValue)]
        public int LongitudeDegrees
        {
            get => bdf;
            set
            {
                if (bdf == value)
                    return;
                bdf = value;
                onPropertyChanged(nameof(LocalBenchmarkLongitude));
                onPropertyChanged(nameof(LongitudeDegrees));
            }
        }
        private int bdf;

        [Cache(0, int.MaxValue)]
        public int LongitudeMinutes
        {
            get => bdg;
            set
            {
                if (bdg == value)
                    return;
                bdg = value;
                onPropertyChanged(nameof(LocalBenchmarkLongitude));
                onPropertyChanged(nameof(LongitudeMinutes));
            }
        }
        private int bdg;

        [Cache(0, int.MaxValue)]
        public double LongitudeSeconds
        {
            get => bdh;
            set
            {
                if (bdh == value)
                    return;
                bdh = value;
                onPropertyChanged(nameof(LocalBenchmarkLongitude));
                onPropertyChanged(nameof(LongitudeSeconds));
            }
        }
        private double bdh;

        /// <summary>
        /// Computed afresh on every read from the three latitude parts, so it always matches them,
        /// at the cost of one conversion per read.
        /// </summary>
        public override double LocalBenchmarkLatitude => UnitConversions.DMS2DD(new DegreesMinutesSeconds() { Degrees = LatitudeDegrees, Minutes = LatitudeMinutes, Seconds = LatitudeSeconds });
        public override double LocalBenchmarkLongitude => UnitConversions.DMS2DD(new DegreesMinutesSeconds() { Degrees = LongitudeDegrees, Minutes = LongitudeMinutes, Seconds = LongitudeSeconds });

    }

}
