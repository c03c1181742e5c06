/*
 * Models one span of a sweep profile between two nodes as a cubic Bezier whose two control handles
 * are stored as offsets from their own parent node, so moving a node carries its handle with it.
 * The absolute, relative and slope properties are three views of the same two offset fields.
 * GetElevation evaluates height at a lateral x, optionally re-reading surface-positioned nodes
 * from a raster. Split inserts a new node and rewires both parents to two replacement curves.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;

namespace MapLib.Design_Tools
{
    public class BezierCurveConstrained : ISweepCurve, IEquatable<BezierCurveConstrained>
    {
        public BezierCurveConstrained() : base() { }

        /// <summary>
        /// Parents are assigned before the handles because the handle setters convert absolute
        /// points to offsets using the parent location. Default handles sit at one third and two
        /// thirds of the chord between the parents, which keeps the curve a straight line.
        /// </summary>
        public BezierCurveConstrained(SweepNode parentLeft, SweepNode parentRight) : this()
        {
            ParentLeft = parentLeft;
            ParentRight = parentRight;

            if (ParentLeft != null && ParentRight != null)
            {
                this.HandleLeft = parentLeft.Location.Interpolate(parentRight.Location, 1.0 / 3.0);
                this.HandleRight = parentLeft.Location.Interpolate(parentRight.Location, 1.0 / 3.0 * 2);
            }
        }

        public BezierCurveConstrained(ISweepCurve replacing) : this(replacing?.ParentLeft, replacing?.ParentRight)
        {

        }

        private Vector _handleRight;
        private Vector _handleLeft;

        /// <summary>
        /// The left handle of the bezier curve in absolute world coordinates
        /// </summary>
        public Point HandleLeft
        {
            get => ParentLeft != null ? ParentLeft.Location + _handleLeft : _handleLeft.ToPoint();
            // Without a left parent the offset is taken from the origin, so the value is stored as
            // given.
            set => setValue(ref _handleLeft, ParentLeft != null ? value - ParentLeft.Location : value.ToVector(), nameof(HandleLeft), nameof(HandleLeftSlope), nameof(HandleDeltaLeft));
        }

        /// <summary>
        /// The right handle of the bezier curve in absolute world coordinates
        /// </summary>
        public Point HandleRight
        {
            get => ParentRight != null ? ParentRight.Location + _handleRight : _handleRight.ToPoint();
            set => setValue(ref _handleRight, ParentRight != null ? value - ParentRight.Location : value.ToVector(), nameof(HandleRight), nameof(HandleRightSlope), nameof(HandleDeltaRight));
        }

        /// <summary>
        /// The left bezier handle relative to the parent left node
        /// </summary>
        public Vector HandleDeltaLeft
        {
            get => _handleLeft;
            set => setValue(ref _handleLeft, value, nameof(HandleDeltaLeft), nameof(HandleLeft));
        }

        /// <summary>
        /// The right bezier handle relative to the parent right node
        /// </summary>
        public Vector HandleDeltaRight
        {
            get => _handleRight;
            set => setValue(ref _handleRight, value, nameof(HandleDeltaRight), nameof(HandleRight));
        }

        [JsonIgnore]
        public double HandleLeftSlope
        {
            // _leftVector is the negated stored offset, so the grade is read from handle toward
            // node and then negated.
            get => -(_leftVector).VectorToGrade();
            set
            {
                if (ParentLeft != null)
                    HandleLeft = ParentLeft.Location + value.GradeToVector(_leftVector.Length, true);
            }
        }

        /// <summary>
        /// Falls back to a unit horizontal vector when there is no parent, so the slope getter
        /// still has a direction to measure.
        /// </summary>
        private Vector _leftVector => ParentLeft != null ? ParentLeft.Location - this.HandleLeft : new Vector(1, 0);

        [JsonIgnore]
        public double HandleRightSlope
        {
            get => -(_rightVector).VectorToGrade();
            set
            {
                if (ParentRight != null)
                    HandleRight = ParentRight.Location + value.GradeToVector(_rightVector.Length, false);
            }
        }

        private Vector _rightVector => ParentRight != null ? ParentRight.Location - this.HandleRight : new Vector(-1, 0);

        public override double GetElevation(double x, RasterStoreFast elevations = null, Pose anchorPose = default(Pose))
        {
            if (!IsValid(x))
                throw new ArgumentException($"X must be between {ParentLeft.X} and {ParentRight.X}", nameof(x));

            var left = this.ParentLeft.Location;
            var right = this.ParentRight.Location;

            // A Surface node takes its height from the raster at the anchor pose offset by the
            // node's X, minus the anchor Z, so the result stays relative to the anchor.
            if (ParentLeft.Positioning == NodeRule.Surface && elevations != null)
                left = ParentLeft.GetLocation(elevations.GetElevation(anchorPose.OffsetRight(ParentLeft.X)) - anchorPose.Z);
            if (ParentRight.Positioning == NodeRule.Surface && elevations != null)
                right = ParentRight.GetLocation(elevations.GetElevation(anchorPose.OffsetRight(ParentRight.X)) - anchorPose.Z);

            // With coincident X values the span is vertical and no proportional position exists,
            // so the higher end is returned.
            if (left.X == right.X)
                return Math.Max(left.Y, right.Y);

            // Relative handle deltas are passed, so the handles follow endpoints that were moved
            // onto the surface above.
            return Bezier.FindOnConstrained
                (left,
                HandleDeltaLeft,
                HandleDeltaRight,
                right,
                ToProportional(x)
                ).Y;
        }

        public override SweepNode Split(double x)
        {
            if (!IsValid(x))
                throw new ArgumentException($"X must be between {ParentLeft.X} and {ParentRight.X}", nameof(x));

            // The last argument is one third of the chord length between the parents.
            var (newPos, newHandleLeft, newHandleRight) = Bezier.SplitBezierConstrainedHandles(ParentLeft.Location, HandleLeft, HandleRight, ParentRight.Location, x, 1.0 / 3 * (ParentLeft.Location - ParentRight.Location).Length);

            var newNode = new SweepNode()
            {
                Location = newPos
            };

            // ParentLeft is set before HandleLeft in each initializer because the handle setter
            // measures from the parent already assigned.
            newNode.CurveLeft = new BezierCurveConstrained
            {
                ParentLeft = this.ParentLeft,
                ParentRight = newNode,
                HandleLeft = this.HandleLeft,
                HandleRight = newHandleLeft
            };

            newNode.CurveRight = new BezierCurveConstrained
            {
                ParentLeft = newNode,
                ParentRight = this.ParentRight,
                HandleLeft = newHandleRight,
                HandleRight = this.HandleRight
            };

            // After rewiring, neither parent refers to this curve any more; only the returned node
            // links the two new halves.
            this.ParentLeft.CurveRight = newNode.CurveLeft;
            this.ParentRight.CurveLeft = newNode.CurveRight;
            return newNode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BezierCurveConstrained);
        }

        /// <summary>
        /// Equality compares only the absolute handle points, not which nodes the curve hangs on.
        /// </summary>
        public bool Equals(BezierCurveConstrained other)
        {
            return other != null &&
                   EqualityComparer<Point>.Default.Equals(HandleLeft, other.HandleLeft) &&
                   EqualityComparer<Point>.Default.Equals(HandleRight, other.HandleRight);
        }

        public override int GetHashCode()
        {
            int hashCode = -338585423;
            hashCode = hashCode * -1521134295 + HandleLeft.GetHashCode();
            hashCode = hashCode * -1521134295 + HandleRight.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(BezierCurveConstrained left, BezierCurveConstrained right)
        {
            // The default comparer handles null on either side before calling Equals.
            return EqualityComparer<BezierCurveConstrained>.Default.Equals(left, right);
        }

        public static bool operator !=(BezierCurveConstrained left, BezierCurveConstrained right)
        {
            return !(left == right);
        }
    }
}
