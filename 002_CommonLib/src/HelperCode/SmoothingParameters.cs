/*
 * Stores the user's smoothing choices, notifies listeners of each change, and gets its starting
 * values from CacheUtil in the constructor, using the Cache attributes on its properties. Several
 * setters clamp or normalize input before storing it, so those values stay inside fixed ranges.
 * ToStringForActivityLog turns the settings into translated, line-separated text and picks which
 * lines to include by smoothing mode; ToString returns the same text.
 */
using System;
using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    public class SmoothingParameters : NotifyPropertyChanged, ICacheable
    {
        public SmoothingParameters()
        {
            // Restoring happens during construction, before any caller can set a property on the
            // new instance.
            CacheUtil.RestoreFromCache(this);
        }

        private double _directionRotationDegrees;

        [Cache(30.0)]
        public double DirectionRotationDegrees
        {
            get { return _directionRotationDegrees; }
            set
            {
                // The angle is normalized by AngleCalcs.NormalizeAngle0To360 before it is compared
                // and stored, so listeners only see the normalized form.
                this.setValue(ref _directionRotationDegrees, AngleCalcs.NormalizeAngle0To360(value));
            }
        }

        private bool _useDirectionalSmoothing;

        [Cache(false)]
        public bool UseDirectionalSmoothing
        {
            get { return _useDirectionalSmoothing; }
            set
            {
                this.setValue(ref _useDirectionalSmoothing, value);
            }
        }

        private bool _useMaxSlopeSmooth;

        [Cache(false)]
        public bool UseMaxSlopeSmooth
        {
            get { return _useMaxSlopeSmooth; }
            set { this.setValue(ref _useMaxSlopeSmooth, value); }
        }

        private double _maxSlope;

        [Cache(3)]
        public double MaxSlope
        {
            get { return _maxSlope; }
            // MaxSlope and both smoothing strengths are stored as given, with no clamping.
            set { this.setValue(ref _maxSlope, value); }
        }

        private double _slopeKillerAggression;

        [Cache(1)]
        public double SlopeKillerAggression
        {
            get { return _slopeKillerAggression; }
            set
            {
                // Clamped into 0 to 1, so 1.5 is stored as 1 and -0.2 as 0.
                if (value < 0) value = 0;
                if (value > 1) value = 1;
                this.setValue(ref _slopeKillerAggression, value);
            }
        }

        private double _regionSmoothingDistance;

        [Cache(10)]
        public double RegionSmoothingDistance
        {
            get { return _regionSmoothingDistance; }
            set
            {
                // Clamped into 2 to 100, so a requested 1 becomes 2 and 250 becomes 100.
                if (value < 2)
                {
                    value = 2;
                }

                if (value > 100)
                {
                    value = 100;
                }
                this.setValue(ref _regionSmoothingDistance, value);
            }
        }

        private double _slopeKillerKernelSize;

        /// <summary>
        /// Diameter of kernal in output pixels.
        /// </summary>
        [Cache(10)]
        public double SlopeKillerKernelSize
        {
            get { return _slopeKillerKernelSize; }
            set
            {
                // Clamped into 4 to 100, so a kernel diameter of 3 is stored as 4.
                if (value < 4) value = 4;

                if (value > 100)
                {
                    value = 100;
                }
                this.setValue(ref _slopeKillerKernelSize, value);
            }
        }

        private double _primarySmoothingStrength;

        [Cache(10)]
        public double PrimarySmoothingStrength
        {
            get { return _primarySmoothingStrength; }
            set { this.setValue(ref _primarySmoothingStrength, value); }
        }

        private double _secondarySmoothingStrength;

        [Cache(10)]
        public double SecondarySmoothingStrength
        {
            get { return _secondarySmoothingStrength; }
            set { this.setValue(ref _secondarySmoothingStrength, value); }
        }

        public override string ToString() => ToStringForActivityLog();

        public string ToStringForActivityLog()
        {
            var output = string.Empty;

            // Max slope mode lists only its own two settings. The directional flag and the
            // strengths are left out even if they are set.
            if (UseMaxSlopeSmooth)
            {
                // Each value is passed into its translated format string, and every line ends with
                // Environment.NewLine, so the text always ends with a newline.
                output = $"{Translation._("Max Slope: {0}", MaxSlope)}{Environment.NewLine}" +
                         $"{Translation._("Kernel Size: {0}", SlopeKillerKernelSize)}{Environment.NewLine}";
            }
            else
            {
                output =
                 $"{Translation._("Directional Smoothing Enabled: {0}", UseDirectionalSmoothing)}{Environment.NewLine}";

                // With directional smoothing on, the direction and both strengths are listed.
                // Otherwise only PrimarySmoothingStrength is shown, labeled as the single
                // smoothing strength.
                if (UseDirectionalSmoothing)
                {
                    output +=
                         $"{Translation._("Directional Smoothing direction: {0}", DirectionRotationDegrees)}{Environment.NewLine}" +
                         $"{Translation._("Primary Direction smoothing strength: {0}", PrimarySmoothingStrength)}{Environment.NewLine}" +
                         $"{Translation._("Secondary Direction smoothing strength: {0}", SecondarySmoothingStrength)}{Environment.NewLine}";
                }
                else
                {
                    output += $"{Translation._("Smoothing strength: {0}", PrimarySmoothingStrength)}{Environment.NewLine}";
                }
            }
            return output;
        }
    }
}
