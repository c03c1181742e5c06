/*
 * Holds cut and fill volumes and builds a node type for a sweep profile whose neighbours are
 * reached through its curves: CurveLeft.ParentLeft is the previous node and CurveRight.ParentRight
 * the next. CutFill.Interpolate sums per-interval volumes over a fractional index range.
 * SweepNode's constructor wires handlers that keep a Smooth link symmetric by converting both
 * adjoining curves to BezierCurveConstrained and mirroring their handle slopes, and that move the
 * slope listener from an old curve to a new one. Slope, distance and Location setters all funnel
 * into the X setter, which refuses moves past a neighbour.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// Value pair of volumes for one sweep interval; Interpolate accumulates these by mutating a
    /// local copy's Cut and Fill.
    /// </summary>
    public struct CutFill
    {
        /// <summary>
        /// Cut volume in m^3.
        /// </summary>
        public float Cut { get; set; }
        /// <summary>
        /// Fill volume in m^3.
        /// </summary>
        public float Fill { get; set; }
        /// <summary>
        /// Signed total volume in m^3, being fill - cut.
        /// </summary>
        public double Total => Fill - Cut;
        /// <summary>
        /// Signed total volume in m^3, being fill - cut divided by the compaction ratio (1 when none is given).
        /// </summary>
        public double TotalWithCompaction(double? compactionRatio) => Fill - (Cut / (compactionRatio ?? 1));

        /// <summary>
        /// Linear interpolation of a <see cref="CutFill"/> of fractional indices, useful when calculating the aggregate <see cref="CutFill"/> of a range of sweep intervals.
        /// </summary>
        /// <param name="cutFills">The cut fills to aggregate.</param>
        /// <param name="startIndex">The start, inclusive index. May be fractional.</param>
        /// <param name="endIndex">The end, exclusive index. May be fractional.</param>
        public static CutFill Interpolate(IList<CutFill> cutFills, double startIndex, double endIndex)
        {
            // A negative end is already ruled out by the start check combined with the ordering
            // check below.
            if (startIndex < 0) throw new ArgumentOutOfRangeException(nameof(startIndex));
            if (endIndex < startIndex) throw new ArgumentOutOfRangeException(nameof(endIndex), "end must be larger than start");
            // A start beyond the list has nothing to sum; a start exactly at Count also ends up
            // empty, because the loop below runs zero times and the zero check returns.
            if (startIndex == endIndex || startIndex > cutFills.Count)
            {
                return new CutFill();
            }

            CutFill total = new CutFill();

            // Whole intervals touched by the range are summed first, from floor(start) up to
            // ceil(end) clamped to Count, and the partial ends are cut back afterwards. Example
            // with three items a, b, c and range 0.5 to 2.25: a+b+c is summed, 0.5a is removed at
            // the start and 0.75c at the end, giving 0.5a + b + 0.25c.
            var accumulateIterations = Math.Min((int)Math.Ceiling(endIndex), cutFills.Count);
            var intIndex = (int)Math.Floor(startIndex);
            for (int i = intIndex; i < accumulateIterations; i++)
            {
                var val = cutFills[i];
                total.Cut += val.Cut;
                total.Fill += val.Fill;
            }
            // An all-zero sum has nothing to trim, and returning here also skips the boundary
            // lookups.
            if (total.Cut == 0 && total.Fill == 0) return total;

            // The fraction of the first interval lying before the start is removed, e.g. 0.25 of
            // cutFills[0] for a start of 0.25.
            var startFractionalIndex = startIndex % 1;
            if (startFractionalIndex != 0)
            {
                var boundaryCutFill = cutFills[intIndex];

                total.Cut -= (float)(boundaryCutFill.Cut * startFractionalIndex);
                total.Fill -= (float)(boundaryCutFill.Fill * startFractionalIndex);
            }

            var endFractionalIndex = endIndex % 1;
            // When the end reaches or passes Count no trailing part was over-counted, so only an
            // end inside the list is trimmed.
            if (endFractionalIndex != 0
                && endIndex < cutFills.Count)
            {
                // Here accumulateIterations - 1 equals floor(endIndex), the interval the end falls
                // inside; a range of 0.25 to 0.75 trims a quarter from each side of the same item,
                // leaving half of it.
                var boundaryCutFill = cutFills[accumulateIterations - 1];
                total.Cut -= (float)(boundaryCutFill.Cut * (1 - endFractionalIndex));
                total.Fill -= (float)(boundaryCutFill.Fill * (1 - endFractionalIndex));
            }

            return total;
        }
    }

    public class SweepNode : CommonLib.HelperCode.NotifyPropertyChangedRecursive, IEquatable<SweepNode>
    {
        private ISweepCurve _curveRight;
        private ISweepCurve _curveLeft;

        public SweepNode()
        {
            // Handlers fire in subscription order, so this one runs before the resync handler
            // further down; a curve that becomes straight therefore switches the link to Corner
            // before its slopes are replayed.
            PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(CurveLink):
                        if (CurveLink == CurveLink.Smooth)
                        {
                            // Turning on Smooth wraps any non-Bezier side in a
                            // BezierCurveConstrained; an existing curve is swapped through
                            // ReplaceWith and the result assigned back.
                            var bLeft = CurveLeft as BezierCurveConstrained;
                            var bRight = CurveRight as BezierCurveConstrained;
                            if (bLeft == null)
                            {
                                bLeft = new BezierCurveConstrained(CurveLeft);
                                CurveLeft = CurveLeft != null ? CurveLeft.ReplaceWith(bLeft) : bLeft;
                            }
                            if (bRight == null)
                            {
                                bRight = new BezierCurveConstrained(CurveRight);
                                CurveRight = CurveRight != null ? CurveRight.ReplaceWith(bRight) : bRight;
                            }
                            // The two handles are averaged so they end as exact negatives: the
                            // right handle takes half of (its delta minus the left delta) and the
                            // left handle takes the negation.
                            var slope = 0.5 * (bRight.HandleDeltaLeft - bLeft.HandleDeltaRight);
                            bRight.HandleDeltaLeft = slope;
                            bLeft.HandleDeltaRight = -slope;
                        }
                        break;
                    case nameof(CurveLeft):
                        // A straight curve on either side cannot be smooth, so the link falls back
                        // to Corner; the break runs whether or not the condition holds.
                        if (CurveLeft is StraightCurve) CurveLink = CurveLink.Corner; break;
                    case nameof(CurveRight):
                        if (CurveRight is StraightCurve) CurveLink = CurveLink.Corner; break;
                };
            };
            // Keeps curvePropertyChanged attached only to the curves the node currently holds,
            // detaching from the outgoing value and attaching to the incoming one.
            PropertyChanging += (string propName, object oldVal, object newVal) =>
            {
                if (propName == nameof(CurveLeft) || propName == nameof(CurveRight))
                {
                    if (oldVal is CommonLib.HelperCode.NotifyPropertyChangedRecursive newOld)
                        newOld.PropertyChanged -= curvePropertyChanged;
                    if (newVal is CommonLib.HelperCode.NotifyPropertyChangedRecursive newVi)
                        newVi.PropertyChanged += curvePropertyChanged;
                };
            };
            // After a curve is replaced, both slope changes are replayed against the new curve so
            // a Smooth link is re-enforced at once.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(CurveLeft) || e.PropertyName == nameof(CurveRight))
                {
                    var newVi = e.PropertyName == nameof(CurveLeft) ? CurveLeft : CurveRight;
                    curvePropertyChanged(newVi, new System.ComponentModel.PropertyChangedEventArgs(nameof(BezierCurveConstrained.HandleLeftSlope)));
                    curvePropertyChanged(newVi, new System.ComponentModel.PropertyChangedEventArgs(nameof(BezierCurveConstrained.HandleRightSlope)));
                }
            };
        }

        public SweepNode(NodeRule positioning) : this()
        {
            Positioning = positioning;
        }

        /// <summary>
        /// Mirrors a handle slope change across the node while the link is Smooth: a change on the
        /// right curve sets the left curve's right slope to its negation, and the reverse for the
        /// left curve. Non-Bezier senders are ignored, but a Smooth node whose two curves are not
        /// both Bezier throws.
        /// </summary>
        private void curvePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (CurveLink == CurveLink.Smooth)
            {
                if (e.PropertyName == nameof(BezierCurveConstrained.HandleLeftSlope) || e.PropertyName == nameof(BezierCurveConstrained.HandleRightSlope))
                {
                    if (sender is BezierCurveConstrained bObj)
                    {
                        var bLeft = CurveLeft as BezierCurveConstrained;
                        var bRight = CurveRight as BezierCurveConstrained;
                        if (bLeft == null || bRight == null) throw new InvalidOperationException("Curves must both be Bezier curves to use the symmetric curve type");
                        bool isRight = bObj == CurveRight;
                        // Both curves are flagged as suppressed only around the mirrored write,
                        // which keeps that write from feeding back through this handler.
                        bLeft.IsPropertyChangesSuppressed = bRight.IsPropertyChangesSuppressed = true;
                        if (isRight) bLeft.HandleRightSlope = -bRight.HandleLeftSlope;
                        else bRight.HandleLeftSlope = -bLeft.HandleRightSlope;
                        bLeft.IsPropertyChangesSuppressed = bRight.IsPropertyChangesSuppressed = false;
                    }
                }
            }
        }

        /// <summary>
        /// These four methods attach or detach the slope listener by hand; they dereference the
        /// curve, so a null side throws, and calling Activate twice subscribes twice.
        /// </summary>
        public void DeactivateLeft()
        {
            CurveLeft.PropertyChanged -= curvePropertyChanged;
        }
        public void ActivateLeft()
        {
            CurveLeft.PropertyChanged += curvePropertyChanged;
        }
        public void DeactivateRight()
        {
            CurveRight.PropertyChanged -= curvePropertyChanged;
        }
        public void ActivateRight()
        {
            CurveRight.PropertyChanged += curvePropertyChanged;
        }

        private double _x;
        /// <remarks>
        /// Disallow the nodes from having swapped over horizontally
        /// </remarks>
        public double X
        {
            get => _x;
            set
            {
                // Neighbours are found through the attached curves; a missing curve means no bound
                // on that side.
                var prev = CurveLeft?.ParentLeft;
                var next = CurveRight?.ParentRight;
                // A value past either neighbour is dropped silently, with no change notification,
                // so nodes can never swap order horizontally.
                if ((prev != null && value < prev.X) || (next != null && next.X < value)) return;
                //prevent overlap after setting
                if ((prev != null && prev.X == value
                        && prev?.Positioning == Positioning
                        && prev?.EffectiveY == EffectiveY)
                    || (next != null && next.X == value
                        && next?.Positioning == Positioning
                        && next?.EffectiveY == EffectiveY)) return;
                // Location, both slopes and both distances depend on X, so their notifications are
                // raised with it.
                setValue(ref _x, value, nameof(X), nameof(Location), nameof(SlopeRight),
                    nameof(DistanceRight), nameof(SlopeLeft), nameof(DistanceLeft));
            }
        }
        private double _longSectionOffset;
        [Newtonsoft.Json.JsonIgnore]
        public double EffectiveY
        {
            //Don't create set/gets for EffectiveY that forwards X to another backing variable, as this can throw off
            //the underlying json/property normalization.
            //e.g., A full regen of cutFills would be needed for each jump between Surface/LongSection positioning.
            get
            {
                // Positioning selects which of the two offsets is live; the other keeps its value,
                // so switching back restores it.
                switch (Positioning)
                {
                    case NodeRule.LongSection:
                        return LongSectionOffset;
                    case NodeRule.Surface:
                        return SurfaceOffset;
                    default:
                        throw new NotImplementedException("This node positioning is not recognized. Please report this to the developers.");
                }
            }
            set
            {
                switch (Positioning)
                {
                    case NodeRule.LongSection:
                        LongSectionOffset = value;
                        break;
                    case NodeRule.Surface:
                        SurfaceOffset = value;
                        break;
                    default:
                        throw new NotImplementedException("This node positioning is not recognized. Please report this to the developers.");
                }
            }
        }

        /// <summary>
        /// Serialized under the name "Y".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Y")]
        public double LongSectionOffset
        {
            get => _longSectionOffset;
            set => setValue(ref _longSectionOffset, value, nameof(LongSectionOffset), nameof(Location), nameof(SlopeRight),
                    nameof(DistanceRight), nameof(SlopeLeft), nameof(DistanceLeft));//this will trigger curve updates
        }

        private NodeRule _positioning = NodeRule.LongSection;
        /// <summary>
        /// Changing Positioning also announces EffectiveY, since the value it returns comes from a
        /// different offset.
        /// </summary>
        public NodeRule Positioning { get => _positioning; set => setValue(ref _positioning, value, nameof(Positioning), nameof(EffectiveY)); }

        private double _surfaceOffset;
        public double SurfaceOffset
        {
            get => _surfaceOffset;
            set => setValue(ref _surfaceOffset, value);//this will trigger curve updates
        }

        [Newtonsoft.Json.JsonIgnore]
        public ISweepCurve CurveLeft { get => _curveLeft; set => setValue(ref _curveLeft, value, nameof(CurveLeft), nameof(CurveLinkEnabled)); }
        public ISweepCurve CurveRight { get => _curveRight; set => setValue(ref _curveRight, value, nameof(CurveRight), nameof(CurveLinkEnabled)); }
        private CurveLink _curveLink = CurveLink.Corner;
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public CurveLink CurveLink { get => _curveLink; set => setValue(ref _curveLink, value); }
        /// <summary>
        /// Linking is offered only when both sides have curves and at least one of them is a
        /// Bezier.
        /// </summary>
        public bool CurveLinkEnabled => CurveLeft != null && CurveRight != null && (CurveLeft is BezierCurveConstrained || CurveRight is BezierCurveConstrained);

        [Newtonsoft.Json.JsonIgnore]
        public Point Location
        {
            get => new Point(X, EffectiveY);
            set
            {
                // X is set first and EffectiveY second; if the X setter rejects the move, the Y
                // part is still applied.
                X = value.X;
                EffectiveY = value.Y;
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public double SlopeRight
        {
            get
            {
                // Grade in percent from this node to the next, e.g. next node 10 right and 2 up
                // gives 20; no next node or a vertical segment gives 0.
                if (CurveRight?.ParentRight == null) return 0;
                var diff = CurveRight.ParentRight.Location - Location;
                if (diff.X == 0) return 0;
                else return (diff.Y / diff.X) * 100;
            }
            set
            {
                if (CurveRight?.ParentRight == null) return;

                // The setter keeps the current distance to the next node and places this node
                // along the requested grade behind it. Example: distance 10 and 100 percent makes
                // the direction (1, 1) scaled to about (7.07, 7.07), subtracted from the next
                // node's location.
                var distToNext = DistanceRight;
                var anchorPoint = CurveRight.ParentRight.Location;

                if (value == 0)
                {
                    Location = anchorPoint - new Vector(distToNext, 0);
                }
                else
                {
                    var dir = new Vector(1, value / 100d);
                    dir *= distToNext / dir.Length;
                    Location = anchorPoint - dir;
                }
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public double SlopeLeft
        {
            get
            {
                // Measured from this node to the previous one, then sign-flipped when X is zero or
                // negative; for X above zero it returns the grade the setter below produced.
                if (CurveLeft?.ParentLeft == null) return 0;
                var diff = CurveLeft.ParentLeft.Location - Location;
                if (diff.X == 0) return 0;
                else return ((X > 0 ? 1 : -1) * diff.Y / diff.X) * 100;
            }
            set
            {
                if (CurveLeft?.ParentLeft == null) return;

                // Mirrors SlopeRight: the distance to the previous node is kept and the direction
                // is added to that node's location, so this node sits to its right.
                var distToNext = DistanceLeft;
                var anchorPoint = CurveLeft.ParentLeft.Location;
                if (value == 0)
                {
                    Location = anchorPoint + new Vector(distToNext, 0);
                }
                else
                {
                    var dir = new Vector(1, value / 100d);
                    dir *= distToNext / dir.Length;
                    Location = anchorPoint + dir;
                }
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public double DistanceRight
        {
            get
            {
                // Straight-line distance to the next node, not the length along the curve; 0
                // without a neighbour.
                if (CurveRight?.ParentRight == null) return 0;
                return (Location - CurveRight.ParentRight.Location).Length;
            }
            set
            {
                if (CurveRight?.ParentRight == null) return;
                //Negative and zero lengths are not allowed.
                if (value <= 0) return;

                // The offset from the next node to this one is scaled by the ratio of new to old
                // length, keeping direction: a length of 5 becoming 10 doubles the offset.
                var diff = Location - CurveRight.ParentRight.Location;
                var t = value / diff.Length;

                Location = CurveRight.ParentRight.Location + new Vector(diff.X * t, diff.Y * t);
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public double DistanceLeft
        {
            get
            {
                // Straight-line distance to the previous node; 0 without a neighbour.
                if (CurveLeft?.ParentLeft == null) return 0;
                return (CurveLeft.ParentLeft.Location - Location).Length;
            }
            set
            {
                if (CurveLeft?.ParentLeft == null) return;
                //Negative and zero lengths are not allowed.
                if (value <= 0) return;

                // Same scaling as DistanceRight, taken from the previous node toward this one.
                var diff = (CurveLeft.ParentLeft.Location - Location);
                var t = value / diff.Length;

                Location = CurveLeft.ParentLeft.Location - new Vector(diff.X * t, diff.Y * t);
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SweepNode);
        }

        public bool Equals(SweepNode other)
        {
            // Only the live offset is compared through EffectiveY, so nodes differing only in
            // their inactive offset are equal; curves are compared by their own Equals.
            return other != null &&
                   X == other.X &&
                   Positioning == other.Positioning &&
                   EffectiveY == other.EffectiveY &&
                   EqualityComparer<ISweepCurve>.Default.Equals(CurveLeft, other.CurveLeft) &&
                   EqualityComparer<ISweepCurve>.Default.Equals(CurveRight, other.CurveRight) &&
                   CurveLink == other.CurveLink;
        }

        public override int GetHashCode()
        {
            // Combines the same fields Equals uses, keeping equal nodes on equal hash codes.
            var hashCode = 2119278850;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Positioning.GetHashCode();
            hashCode = hashCode * -1521134295 + EffectiveY.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<ISweepCurve>.Default.GetHashCode(CurveLeft);
            hashCode = hashCode * -1521134295 + EqualityComparer<ISweepCurve>.Default.GetHashCode(CurveRight);
            hashCode = hashCode * -1521134295 + CurveLink.GetHashCode();
            return hashCode;
        }

        public override string ToString()
        {
            // Any non-Bezier curve, including a missing one, is shown as "Straight".
            return $"X/Y: {X:0.##}/{EffectiveY:0.##} ({Positioning}) | Curve L/R: {(this.CurveLeft is BezierCurveConstrained ? "Bezier" : "Straight") }/{(this.CurveRight is BezierCurveConstrained ? "Bezier" : "Straight")}";

        }

        /// <summary>
        /// A node with only one curve attached passes; only a node with neither throws.
        /// </summary>
        internal void Validate()
        {
            //Assure curves both directions are valid
            if (this.CurveLeft == null && this.CurveRight == null) throw new System.IO.InvalidDataException("No curves attached to this node.");
        }

        /// <summary>
        /// For Surface, Y is the supplied elevation plus SurfaceOffset, e.g. 3 + 0.5 = 3.5; a null
        /// elevation makes the lifted sum null, so LongSectionOffset is used instead.
        /// </summary>
        internal Point GetLocation(double? elevationMinusAnchor = null)
        {
            switch (Positioning)
            {
                case NodeRule.LongSection:
                    return new Point(X, LongSectionOffset);
                case NodeRule.Surface:
                    return new Point(X, elevationMinusAnchor + SurfaceOffset ?? LongSectionOffset);
                default:
                    throw new NotImplementedException("This node positioning is not recognized. Please report this to the developers.");
            }
        }

        public static bool operator ==(SweepNode left, SweepNode right)
        {
            // The default comparer returns true for two nulls and false for one null before
            // calling Equals(SweepNode).
            return EqualityComparer<SweepNode>.Default.Equals(left, right);
        }

        public static bool operator !=(SweepNode left, SweepNode right)
        {
            return !(left == right);
        }
    }
}
