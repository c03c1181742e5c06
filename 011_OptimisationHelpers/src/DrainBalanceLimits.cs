using System.Collections.Generic;
using static NGettext.Wpf.Translation;

namespace OptimisationHelpers
{
    /// <summary>
    /// <para>The limits for balancing cut and fill along a drain of evenly spaced points.</para>
    /// <para>To check for conflicting constraints, run <see cref="Validate"/>.</para>
    /// </summary>
    public class DrainBalanceLimits
    {
        public enum LengthTypes { metres }

        public LengthTypes LengthType { get; set; }

        public int PointsCount { get; set; }
        public double DrainLengthM { get; set; }
        public double PointSpacingM => DrainLengthM / (PointsCount - 1);

        /// <summary>How much cut it takes to make one unit of fill.</summary>
        public double CutFillRatio { get; set; } = 1;

        /// <summary>The lower slope bound as a fraction: <c>[fall in height] / [change in chainage]</c>.</summary>
        public double? MinSlopeFraction { get; set; }
        /// <inheritdoc cref="MinSlopeFraction"/>
        public double? MaxSlopeFraction { get; set; }

        public double? MinSlopePerCent
        {
            get => MinSlopeFraction * 100;
            set => MinSlopeFraction = value * .01;
        }
        public double? MaxSlopePerCent
        {
            get => MaxSlopeFraction * 100;
            set => MaxSlopeFraction = value * .01;
        }

        public double? MinStartElevationM { get; set; }
        public double? MaxStartElevationM { get; set; }
        public double? MinEndElevationM { get; set; }
        public double? MaxEndElevationM { get; set; }

        public bool HasASlopeLimit => MinSlopeFraction.HasValue || MaxSlopeFraction.HasValue;
        public bool HasAStartLimit => MinStartElevationM.HasValue || MaxStartElevationM.HasValue;
        public bool HasBothStartLimits => MinStartElevationM.HasValue && MaxStartElevationM.HasValue;
        public bool HasAnEndLimit => MinEndElevationM.HasValue || MaxEndElevationM.HasValue;
        public bool HasBothEndLimits => MinEndElevationM.HasValue && MaxEndElevationM.HasValue;

        /// <summary>Checks for conflicting constraints, and returns a
        /// <see cref="ConstraintClashException"/> for each one found.</summary>
        public List<ConstraintClashException> Validate()
        {
            var ret = new List<ConstraintClashException>();

            if (HasBothStartLimits && !(MinStartElevationM.Value <= MaxStartElevationM.Value))
                ret.Add(new ConstraintClashException(_("The minimum start elevation must not be above the maximum."), ConstraintType.DrainStartB));

            if (HasBothEndLimits && !(MinEndElevationM.Value <= MaxEndElevationM.Value))
                ret.Add(new ConstraintClashException(_("The minimum end elevation must not be above the maximum."), ConstraintType.DrainEndB));

            if (MinSlopeFraction.HasValue && MaxSlopeFraction.HasValue && !(MinSlopeFraction.Value <= MaxSlopeFraction.Value))
                ret.Add(new ConstraintClashException(_("The minimum slope must not be above the maximum slope."), ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB));

            return ret;
        }
    }
}
