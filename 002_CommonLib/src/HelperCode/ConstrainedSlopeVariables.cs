/*
 * Holds the user's settings for fitting constrained sloped planes, exposed through property-change
 * notification and restored through CacheUtil when created. Each persisted property carries a
 * Cache attribute. The minimum and maximum slopes are each stored twice, as a ratio and as a
 * percent, and setting either form recomputes the other. ToStringForActivityLog turns a subset of
 * the settings into translated, line-separated text, choosing the slope format from the display
 * type passed in.
 */
using System;
using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    [Serializable]
    public class ConstrainedSlopeVariables : NotifyPropertyChanged, ICacheable
    {
        public ConstrainedSlopeVariables()
        {
            // Restoration runs inside the constructor, so any values the caller sets afterwards
            // replace the restored ones.
            CacheUtil.RestoreFromCache(this);
        }

        private double _slopeDirection;

        /// <summary>
        ///     the user's perceived primary slope direction
        ///     Normalized...always 0 to 360.
        /// </summary>
        [Cache(0.0, int.MaxValue)]
        public double SlopeDirection
        {
            get => _slopeDirection;
            // The value is normalised before storing, so the getter never returns the raw input.
            set => setValue(ref _slopeDirection, AngleCalcs.NormalizeAngle0To360(value));
        }

        private string _elevationUnits = String.Empty;

        /// <summary>
        ///     To support the returnhelper concept, we save the units and datasource and timestamp.
        ///     This field is no longer being saved [30oct2019]
        /// </summary>
        [Obsolete("Legacy")]
        public string ElevationUnits
        {
            get => _elevationUnits;
            set => setValue(ref _elevationUnits, value);
        }


        private double _planeStripWidth;

        [Cache(2, int.MaxValue)]
        public double PlaneStripWidth
        {
            get => _planeStripWidth;
            set => setValue(ref _planeStripWidth, value);
        }


        private DirectionalBestFitMethods _directionalBestFitMethod;

        [Cache(DirectionalBestFitMethods.ManualSlopeRange, int.MaxValue)]
        public DirectionalBestFitMethods DirectionalBestFitMethod
        {
            get => _directionalBestFitMethod;
            set => setValue(ref _directionalBestFitMethod, value);
        }

        private double _slopeMinimumAsRatio;

        /// <summary>
        ///     the user's perceived minimum slope
        ///     It is a positive ratio.  ie 0.05% => 2000
        /// </summary>
        [Cache(2000, int.MaxValue)]
        public double SlopeMinimumAsRatio
        {
            get => _slopeMinimumAsRatio;
            set
            {
                // The twin is written through its backing field rather than its setter, so the
                // percent setter does not run and the two properties cannot call each other in a
                // loop.
                if (setValue(ref _slopeMinimumAsRatio, value))
                {
                    // ReSharper disable once ExplicitCallerInfoArgument
                    setValue(ref _slopeMinimumAsPercent, UnitConversions.Ratio2Percent(value), nameof(SlopeMinimumAsPercent));
                }
            }
        }

        private double _slopeMinimumAsPercent;

        /// <summary>
        ///     the user's perceived minimum slope
        /// </summary>
        [Cache(0.05, int.MaxValue)]
        public double SlopeMinimumAsPercent
        {
            get => _slopeMinimumAsPercent;
            set
            {
                // Same pairing in the other direction: Percent2Ratio recomputes the ratio field
                // directly.
                if (setValue(ref _slopeMinimumAsPercent, value))
                {
                    // ReSharper disable once ExplicitCallerInfoArgument
                    setValue(ref _slopeMinimumAsRatio, UnitConversions.Percent2Ratio(value), nameof(SlopeMinimumAsRatio));
                }
            }
        }

        double _slopeMaximumAsRatio;

        /// <summary>
        /// The Maximum slope as a number greater than 1
        /// </summary>
        [Cache(500, int.MaxValue)]
        public double SlopeMaximumAsRatio
        {
            get => _slopeMaximumAsRatio;
            set
            {
                // The maximum pairs with its percent form in the same way as the minimum.
                if (setValue(ref _slopeMaximumAsRatio, value))
                {

                    // ReSharper disable once ExplicitCallerInfoArgument
                    setValue(ref _slopeMaximumAsPercent, UnitConversions.Ratio2Percent(value),
                        nameof(SlopeMaximumAsPercent));
                }
            }
        }

        private double _slopeMaximumAsPercent;

        [Cache()]
        public double SlopeMaximumAsPercent
        {
            get => _slopeMaximumAsPercent;
            set
            {
                if (setValue(ref _slopeMaximumAsPercent, value))
                {
                    // ReSharper disable once ExplicitCallerInfoArgument
                    setValue(ref _slopeMaximumAsRatio, UnitConversions.Percent2Ratio(value), nameof(SlopeMaximumAsRatio));
                }
            }
        }

        private double _sectionLength;

        [Cache(20, int.MaxValue)]
        public double SectionLength
        {
            get => _sectionLength;
            set => setValue(ref _sectionLength, value);
        }

        bool _calculateOnlyCutsForMinMaxSlope;

        /// <summary>
        /// If true, Results will only contain Plane Profiles that have 0 fill
        /// </summary>
        [Cache(false)]
        public bool CalculateOnlyCutsForMinMaxSlope
        {
            get => _calculateOnlyCutsForMinMaxSlope;
            set => setValue(ref _calculateOnlyCutsForMinMaxSlope, value);
        }

        bool _calculateStripCrossSlopeFits;

        /// <summary>
        /// If true, Results will include cross fits for each Strip
        /// </summary>
        [Cache(false)]
        public bool CalculateStripCrossSlopeFits
        {
            get => _calculateStripCrossSlopeFits;
            set => setValue(ref _calculateStripCrossSlopeFits, value);
        }


        private double _targetCutFillRatio;

        [Cache(1, int.MaxValue)]
        public double TargetCutFillRatio
        {
            get => _targetCutFillRatio;
            set => setValue(ref _targetCutFillRatio, value);
        }

        private double _cutFillRatio;

        /// <summary>
        /// Kept independent of TargetCutFillRatio; nothing in this class links the two values.
        /// </summary>
        [Cache(1, int.MaxValue)]
        public double CutFillRatio
        {
            get => _cutFillRatio;
            set => setValue(ref _cutFillRatio, value);
        }

        private double _verticalOffset;

        [Cache(0, int.MaxValue)]
        public double VerticalOffset
        {
            get => _verticalOffset;
            set => setValue(ref _verticalOffset, value);
        }

        private bool _showStripSectionParameters;

        [Cache(false)]
        public bool ShowStripSectionParameters
        {
            get => _showStripSectionParameters;
            set => setValue(ref _showStripSectionParameters, value);
        }

        private bool _performPreliminarySideslopeAdjustment;

        [Cache(false)]
        public bool PerformPreliminarySideslopeAdjustment
        {
            get => _performPreliminarySideslopeAdjustment;
            set => setValue(ref _performPreliminarySideslopeAdjustment, value);
        }

        private bool _showStripSectionOutlines;

        [Cache(false)]
        public bool ShowStripSectionOutlines
        {
            get => _showStripSectionOutlines;
            set => setValue(ref _showStripSectionOutlines, value);
        }

        /// <summary>
        /// Creates a string to be used for logging the user input.
        /// </summary>
        /// <param name="SlopeDisplay"></param>
        /// <returns></returns>
        public string ToStringForActivityLog(SlopeDisplayTypes SlopeDisplay)
        {
            // Labels pass through Translation._ for the current language, and the numbers use the
            // current culture's ToString. Strip width is formatted by
            // Units.FormatAsChosenLengthUnits with "F2".
            string conVarString =
                    Translation._("Primary Slope Direction:") + " " + Math.Round(SlopeDirection, 2).ToString() + Environment.NewLine +
                    Translation._("Strip Width:") + " " + Units.FormatAsChosenLengthUnits(PlaneStripWidth, "F2") + Environment.NewLine;
            // Percent mode prints three decimals with a % sign. Any other display type prints 1/N
            // using the absolute ratio, so a ratio of −2000 logs as "1/2000".
            if (SlopeDisplay == SlopeDisplayTypes.Percent)
            {
                conVarString += Translation._("Minimum slope:") + " " + SlopeMinimumAsPercent.ToString("F3") + "%" + Environment.NewLine +
                    Translation._("Maximum slope:") + " " + SlopeMaximumAsPercent.ToString("F3") + "%" + Environment.NewLine;
            }
            else
            {
                conVarString += Translation._("Minimum slope:") + " 1/" + Math.Abs(SlopeMinimumAsRatio).ToString() + Environment.NewLine +
                    Translation._("Maximum slope:") + "  1/" + Math.Abs(SlopeMaximumAsRatio).ToString() + Environment.NewLine;
            }
            // Section length is passed through Units.Meters2ChosenLengthUnits and formatted with
            // two decimals. The cut/fill ratios, vertical offset, fit method and display flags are
            // not included in the log text.
            conVarString += Translation._("Preliminary side slope adjustment:") + " " + PerformPreliminarySideslopeAdjustment.ToString() + Environment.NewLine +
                    Translation._("Section Length:") + " " + Units.Meters2ChosenLengthUnits(SectionLength).ToString("F2") + Environment.NewLine +
                    Translation._("Calculate Strip Cross Slope Fits:") + " " + CalculateStripCrossSlopeFits.ToString() + Environment.NewLine;

            return conVarString;
        }
    }
}
