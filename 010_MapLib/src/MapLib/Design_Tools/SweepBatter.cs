/*
 * Describes the side slopes of a sweep cross-section: a cut angle in degrees between 0 and 90 and
 * a fill angle between -90 and 0, each also exposed as a grade percentage. A minimum length and an
 * optional maximum length bound how far the slopes extend. Property setters clamp the lengths
 * against each other and raise change notifications for the values derived from them. Validate
 * normalizes the angles and rejects invalid values. The static GetElevation turns an angle and a
 * horizontal distance from the last node into a height on each slope.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace MapLib.Design_Tools
{
    public class SweepBatter : NotifyPropertyChangedRecursive
    {
        /// <summary>
        /// Keeps the field defaults of 45 and -45 degrees; a call with no arguments binds here
        /// rather than to the constructor with optional parameters.
        /// </summary>
        public SweepBatter()
        {

        }

        public SweepBatter(double cut = 0, double fill = 0, double minLength = 0, double maxLength = double.MaxValue)
        {
            Cut = cut;
            Fill = fill;
            // MinLength is set first, while MaxLength is still unbounded, so it is clamped only at
            // zero; MaxLength is then raised to at least MinLength.
            MinLength = minLength;
            MaxLength = maxLength;
            UseMaxLength = !(maxLength == double.MaxValue);
        }

        private double _maxCutPercentage = -1000;
        private double _maxFillPercentage = 1000;

        private double _cut = 45;
        private double _cutGradePercentage = 100;
        private double _fill = -45;
        private double _fillGradePercentage = 100;
        private double _minLength = 0;
        private double _maxLength = double.MaxValue;
        private bool _useMaxLength;

        [Range(0, 90)]
        public double Cut
        {
            get => _cut;
            set => setValue(ref _cut, value, nameof(Cut), nameof(CutGradePercentage), nameof(MinLengthCut));
        }

        [JsonIgnore]
        public double CutGradePercentage
        {
            // Cut grades are negative percentages, floored at -1000 so near-vertical cuts stay
            // finite.
            get => Math.Max((-Cut).Deg2Percent(), _maxCutPercentage);
            set
            {
                setValue(ref _cutGradePercentage, value, nameof(CutGradePercentage));
                // Negated so that a negative cut percentage yields a positive cut angle.
                Cut = -value.Percent2Deg();
            }
        }

        [Range(-90, 0)]
        public double Fill
        {
            get => _fill;
            set => setValue(ref _fill, value, nameof(Fill), nameof(FillGradePercentage), nameof(MinLengthFill));
        }

        [JsonIgnore]
        public double FillGradePercentage
        {
            // Fill grades are positive, capped at 1000.
            get => Math.Min((-Fill).Deg2Percent(), _maxFillPercentage);
            set
            {
                setValue(ref _fillGradePercentage, value, nameof(FillGradePercentage));
                Fill = -value.Percent2Deg();
            }
        }

        public double GetEstimatedReach()
        {
            if (UseMaxLength)
                return MaxLength;

            // Without a maximum, the reach is at least 40: a MinLength of 10 gives 40, and 30
            // gives 45.
            return Math.Max(40, 1.5 * MinLength);
        }

        [Range(0, double.MaxValue)]
        public double MinLength
        {
            get => _minLength;
            // Clamped to the range 0 to MaxLength: with MaxLength 20, setting 25 stores 20 and
            // setting -5 stores 0.
            set => setValue(ref _minLength, Math.Max(0, Math.Min(value, MaxLength)), nameof(MinLength), nameof(MinLengthCut), nameof(MinLengthFill));
        }

        [JsonIgnore]
        public double MinLengthCut => Cut >= 80 ? 0 : MinLength;

        [JsonIgnore]
        public double MinLengthFill => Fill <= -80 ? 0 : MinLength;

        [Range(0, double.MaxValue)]
        public double MaxLength
        {
            get => _maxLength;
            set => setValue(ref _maxLength, Math.Max(0, Math.Max(value, MinLength)), nameof(MaxLength));
        }

        public bool UseMaxLength
        {
            get => _useMaxLength; set
            {
                if (setValue(ref _useMaxLength, value, nameof(UseMaxLength)))
                {
                    // Only when the flag actually changes: turning it off makes the length
                    // unbounded again, and turning it on while unbounded starts the maximum at
                    // MinLength.
                    if (!value)
                        MaxLength = double.MaxValue;
                    else if (MaxLength == double.MaxValue)
                        MaxLength = MinLength;
                }
            }
        }

        [JsonIgnore]
        public ISweepCurve CurveLeft => null;

        [JsonIgnore]
        public ISweepCurve CurveRight => null;

        public void Validate()
        {
            // Non-finite values are rejected first because the angle normalization below cannot
            // repair them.
            if (double.IsNaN(Fill) || double.IsInfinity(Fill))
                throw new ValidationException($"The fill batter is an invalid value ({Fill})");

            if (double.IsNaN(Cut) || double.IsInfinity(Cut))
                throw new ValidationException($"The cut batter is an invalid value ({Cut})");

            if (double.IsNaN(MinLength) || double.IsInfinity(MinLength))
                throw new ValidationException($"The min cut length is an invalid value ({MinLength})");

            if (double.IsNaN(MaxLength) || double.IsInfinity(MaxLength))
                throw new ValidationException($"The max cut length batter is an invalid value ({MaxLength})");

            // Folding through the -180 to 180 range and the absolute value forces the signs: a Cut
            // of -30 or 330 becomes 30. These assignments raise change notifications.
            Fill = Math.Abs(AngleCalcs.NormalizeAngleMinus180To180(Fill)) * -1;
            Cut = Math.Abs(AngleCalcs.NormalizeAngleMinus180To180(Cut));

            if (Cut < 0 || Cut > 90)
                throw new ValidationException("The cut batter is an invalid value");

            if (Fill < -90 || Fill > 0)
                throw new ValidationException("The fill batter is an invalid value");

            if (MinLength < 0)
                throw new ValidationException("The min length can't be negative (was " + MinLength + ")");

            if (MaxLength < 0)
                throw new ValidationException("The max length can't be negative (was " + MaxLength + ")");

            if (MaxLength < MinLength)
                throw new ValidationException("The max length must be larger than the min length");
        }

        public (double? cut, double? fill) GetElevation(double anchorPointElevation, double distanceFromCenterOfLine, System.Windows.Point lastNodeLocation)
        {
            // When UseMaxLength is off, MaxLength is unbounded, so every distance is within reach.
            return GetElevation(Cut, Fill, MaxLength, anchorPointElevation, distanceFromCenterOfLine, lastNodeLocation);
        }

        /// <param name="anchorPointElevation">Z height of the anchor point relative to the node. Typically this is 0</param>
        public static (double? cut, double? fill) GetElevation(double cut, double fill, double maxLength, double anchorPointElevation, double distanceFromCenterOfLine, System.Windows.Point lastNodeLocation)
        {
            // Both slopes vertical leave no sloped surface on either side.
            if (cut == 90 && fill == -90)
                return (null, null);

            var delx = Math.Abs(distanceFromCenterOfLine - lastNodeLocation.X);

            var nodeElevation = lastNodeLocation.Y + anchorPointElevation;

            double? leftElev = null;
            double? rightElev = null;

            if (delx <= maxLength)
            {
                // The cut rises and the fill falls with distance: node Y 10, anchor 0, delx 2 give
                // 12.0 for a 45 cut and 8.0 for a -45 fill. A vertical side yields null, and both
                // are null past maxLength.
                leftElev = cut != 90 ? (nodeElevation + Math.Tan(GeoCalcs.Deg2Rad(cut)) * delx).RoundToNearest(.001) : null;
                rightElev = fill != -90 ? (nodeElevation + Math.Tan(GeoCalcs.Deg2Rad(fill)) * delx).RoundToNearest(.001) : null;
            }

            return (leftElev, rightElev);
        }
    }
}
