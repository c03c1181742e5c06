using System;
using CommonLib.HelperCode;
using NGettext.Wpf;

namespace MapLib
{
    /// <summary>
    /// Settings of a plane-of-best-fit design: the primary direction and how the primary and
    /// secondary (cross) slopes are fitted, forced or limited, and the slope the fit found.
    /// </summary>
    [Serializable]
    public class PlaneOfBestFitParameters : NotifyPropertyChanged, ICacheable
    {
        public PlaneOfBestFitParameters()
        {
            CacheUtil.RestoreFromCache(this);
        }

        private double _slopeDirection;
        private DirectionalBestFitMethods _primaryBestFitMethod;
        private DirectionalBestFitMethods _secondaryBestFitMethod;
        private double _primaryForcedPercentSlope;
        private double _secondaryForcedPercentSlope;
        private bool _limitPrimarySlope;
        private double _primaryForcedPercentSlopeMin;
        private double _primaryForcedPercentSlopeMax;
        private bool _limitSecondarySlope;
        private double _secondaryForcedPercentSlopeMin;
        private double _secondaryForcedPercentSlopeMax;
        private bool _secondarySlopeCannotExceedPrimarySlope;
        private bool _manuallySetPrimaryDirection;
        private double _directionMaximumOfSlope;
        private double _maximumSlope;

        /// <summary>Primary slope direction, degrees 0..360.</summary>
        [Cache(0.0)]
        public double SlopeDirection
        {
            get => _slopeDirection;
            set => setValue(ref _slopeDirection, AngleCalcs.NormalizeAngle0To360(value));
        }

        [Cache(DirectionalBestFitMethods.FindBest)]
        public DirectionalBestFitMethods PrimaryBestFitMethod
        {
            get => _primaryBestFitMethod;
            set => setValue(ref _primaryBestFitMethod, value);
        }

        [Cache(DirectionalBestFitMethods.FindBest)]
        public DirectionalBestFitMethods SecondaryBestFitMethod
        {
            get => _secondaryBestFitMethod;
            set => setValue(ref _secondaryBestFitMethod, value);
        }

        [Cache(0.0)]
        public double PrimaryForcedPercentSlope
        {
            get => _primaryForcedPercentSlope;
            set => setValue(ref _primaryForcedPercentSlope, value);
        }

        [Cache(0.0)]
        public double SecondaryForcedPercentSlope
        {
            get => _secondaryForcedPercentSlope;
            set => setValue(ref _secondaryForcedPercentSlope, value);
        }

        [Cache(false)]
        public bool LimitPrimarySlope
        {
            get => _limitPrimarySlope;
            set => setValue(ref _limitPrimarySlope, value);
        }

        [Cache(-1.0)]
        public double PrimaryForcedPercentSlopeMin
        {
            get => _primaryForcedPercentSlopeMin;
            set => setValue(ref _primaryForcedPercentSlopeMin, value);
        }

        [Cache(1.0)]
        public double PrimaryForcedPercentSlopeMax
        {
            get => _primaryForcedPercentSlopeMax;
            set => setValue(ref _primaryForcedPercentSlopeMax, value);
        }

        [Cache(false)]
        public bool LimitSecondarySlope
        {
            get => _limitSecondarySlope;
            set => setValue(ref _limitSecondarySlope, value);
        }

        [Cache(-1.0)]
        public double SecondaryForcedPercentSlopeMin
        {
            get => _secondaryForcedPercentSlopeMin;
            set => setValue(ref _secondaryForcedPercentSlopeMin, value);
        }

        [Cache(1.0)]
        public double SecondaryForcedPercentSlopeMax
        {
            get => _secondaryForcedPercentSlopeMax;
            set => setValue(ref _secondaryForcedPercentSlopeMax, value);
        }

        [Cache(false)]
        public bool SecondarySlopeCannotExceedPrimarySlope
        {
            get => _secondarySlopeCannotExceedPrimarySlope;
            set => setValue(ref _secondarySlopeCannotExceedPrimarySlope, value);
        }

        [Cache(false)]
        public bool ManuallySetPrimaryDirection
        {
            get => _manuallySetPrimaryDirection;
            set => setValue(ref _manuallySetPrimaryDirection, value);
        }

        /// <summary>Direction of the steepest slope of the fitted plane, degrees.</summary>
        public double DirectionMaximumOfSlope
        {
            get => _directionMaximumOfSlope;
            set => setValue(ref _directionMaximumOfSlope, value);
        }

        /// <summary>Steepest slope of the fitted plane, percent.</summary>
        public double MaximumSlope
        {
            get => _maximumSlope;
            set => setValue(ref _maximumSlope, value);
        }

        public string ToStringForActivityLog(SlopeDisplayTypes slopeDisplay)
        {
            string slope(double percent) => slopeDisplay == SlopeDisplayTypes.Percent
                ? percent.ToString("F3") + "%"
                : percent == 0 ? "0" : "1/" + Math.Abs(Math.Round(100 / percent)).ToString();

            var text = Translation._("Primary Slope Direction:") + " " + Math.Round(SlopeDirection, 2).ToString() + Environment.NewLine +
                       Translation._("Primary fit:") + " " + PrimaryBestFitMethod.ToString() + Environment.NewLine +
                       Translation._("Secondary fit:") + " " + SecondaryBestFitMethod.ToString() + Environment.NewLine +
                       Translation._("Primary slope:") + " " + slope(PrimaryForcedPercentSlope) + Environment.NewLine +
                       Translation._("Secondary slope:") + " " + slope(SecondaryForcedPercentSlope) + Environment.NewLine;
            if (LimitPrimarySlope)
            {
                text += Translation._("Primary slope limits:") + " " + slope(PrimaryForcedPercentSlopeMin) + " – " + slope(PrimaryForcedPercentSlopeMax) + Environment.NewLine;
            }
            if (LimitSecondarySlope)
            {
                text += Translation._("Secondary slope limits:") + " " + slope(SecondaryForcedPercentSlopeMin) + " – " + slope(SecondaryForcedPercentSlopeMax) + Environment.NewLine;
            }
            return text;
        }
    }
}
