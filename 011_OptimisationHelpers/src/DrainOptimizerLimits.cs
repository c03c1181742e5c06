using System.Collections.Generic;
using System.Linq;
using static NGettext.Wpf.Translation;

namespace OptimisationHelpers
{
    /// <summary>
    /// <para>Encapsulates the limits given to a <see cref="DrainOptimizer"/>.</para>
    /// <para>To check for conflicting constraints in the limits, run
    /// <see cref="Validate"/> and inspect the returned <see cref="ConstraintClashException"/>s.</para>
    /// </summary>
    public class DrainOptimizerLimits
    {
        /// <summary>
        /// <para>The lower slope bound as a fraction: <c>[change in height] / [change in chainpage]</c>.</para>
        /// <para>If equal to or above <see cref="MaxSlopeFraction"/>, the
        /// <see cref="MaxSlopeFraction"/> will be chosen in all cases.</para>
        /// </summary>
        public double? MinSlopeFraction { get; set; } = 0;
        /// <inheritdoc cref="MinSlopeFraction"/>
        public double? MaxSlopeFraction { get; set; } = 0.01;


        /// <summary>The optimizer will not go shallower than this.</summary>
        public double? MinDepthM { get; set; } = null;
        /// <summary>The optimizer will try to optimize the drain to this depth, but will
        /// deviate from it for other reasons if necessary.</summary>
        public double OptimumDepthM { get; set; }
        /// <summary>If not <see langword="null"/>, tries to end the drain up at this depth
        /// at the end. However, this does not always push other values out of range since
        /// total distance at minimum slope may not always equal total distance at maximum
        /// slope. In such cases, the drain must necessarily end at a different depth.</summary>
        public double? EndAtDepthM { get; set; }
        /// <summary>The distance the water should travel before reaching
        /// <see cref="EndAtDepthM"/>. Has no effect if <see cref="EndAtDepthM"/> is set to
        /// <see langword="null"/> or cannot be done within the given constraints.
        /// Automatically set if the drain can be uphill.</summary>
        public double DistanceToEndDepthM { get; set; }

        /// <summary>Limits how much the slope can change from one pair of points to the next.
        /// This comparision is <em>not</em> done percentually, but in absolute values. A value
        /// of <c>1</c> means that the slopes of two adjacent stretches may deviate by max <c>1</c>.
        /// Still possible to violate this limit exactly once, at the end of a section if that
        /// is the only way towards an acceptable end position for the drain.</summary>
        public double? MaxSlopeChangeRate { get; set; } = null;


        /// <summary>Whether at least one slope limit is set.</summary>
        public bool HasASlopeLimit => MinSlopeFraction.HasValue || MaxSlopeFraction.HasValue;
        /// <summary>Whether both upper and lower slope limits are set.</summary>
        public bool HasBothSlopeLimits => MinSlopeFraction.HasValue && MaxSlopeFraction.HasValue;

        /// <see cref="MinSlopeFraction"/>
        public double? MinSlopePerCent
        {
            get => MinSlopeFraction * 100;
            set => MinSlopeFraction = value * .01;
        }
        /// <see cref="MinSlopeFraction"/>
        public double? MaxSlopePerCent
        {
            get => MaxSlopeFraction * 100;
            set => MaxSlopeFraction = value * .01;
        }

        public double? MaxSlopeChangePercentPerMeter
        {
            get => MaxSlopeChangeRate * 100;
            set => MaxSlopeChangeRate = value * .01;
        }


        /// <summary>Checks for conflicting constraints, and returns a
        /// <see cref="ConstraintClashException"/> for each one found.</summary>
        public List<ConstraintClashException> Validate()
        {
            var ret = new List<ConstraintClashException>();

            if (MinDepthM is double minDepth && !(minDepth <= OptimumDepthM))
            {
                ret.Add(new ConstraintClashException(_(
                    "The optimum depth must not be above minimum depth."),
                    (ConstraintType.MinimumDepth | ConstraintType.OptimumDepth)));
            }

            if (HasBothSlopeLimits
                && !(MinSlopeFraction.GetValueOrDefault() <= MaxSlopeFraction.GetValueOrDefault()))
            {
                ret.Add(new ConstraintClashException(_(
                    "The minimum slope must not be above the maximum slope."),
                    (ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB)));
            }

            return ret;
        }
    }
}
