/*
 * Represents a cross-section as an ordered chain of SweepNode points joined by shared curve
 * objects, with a left and a right SweepBatter continuing the section past its end nodes.
 * GetElevation is the core query: inside the node span it evaluates the curve under an offset, and
 * outside it defers to a batter; EstimateCutFillRatio and GetLinearRepresentation both sample it.
 * The water analysis turns the section into a polyline clipped at the prevailing slope line and
 * fills its low points one after another. It stores the resulting shapes and Manning-based
 * annotations in JSON-ignored properties. A recursive change handler marks that water solution
 * stale whenever nodes, batters or the prevailing slope change, and
 * RecalculateHydraulicsAnnotations clears the flag again. Curve back-links are rebuilt after JSON
 * deserialization, which Clone relies on because it copies through a JSON round trip.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using CommonLib.HelperCode;
using System.IO;
using System.Runtime.Serialization;
using MapLib.Design_Tools.SweepModels;
using System.Runtime.CompilerServices;
using static NGettext.Wpf.Translation;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// Node order matters throughout: Validate requires X to be non-decreasing from the first node
    /// to the last, and the first and last nodes are where BatterLeft and BatterRight start.
    /// </summary>
    public class SweepProfile : NotifyPropertyChangedRecursive
    {
        /// <summary>
        /// Every other constructor chains to this one, so each instance gets this handler.
        /// </summary>
        public SweepProfile()
        {
            PropertyChangedRecursive += (sender, propertyNames) =>
            {
                // The test is on the text of the changed property's path: ends-with for Nodes, the
                // handle deltas and PrevailingSlope, and contains for anything under a SweepNode
                // or SweepBatter. A renamed property that no longer matches would stop both the
                // cut/fill display refresh and the stale flag.
                if (propertyNames.EndsWith("Nodes")
                || propertyNames.Contains("SweepNode")
                || propertyNames.Contains("SweepBatter")
                || propertyNames.EndsWith("HandleDeltaLeft")
                || propertyNames.EndsWith("HandleDeltaRight")
                || propertyNames.EndsWith("PrevailingSlope"))
                {
                    onPropertyChanged(nameof(CutFillRatioDisplay));
                    // Marks the stored water and breach shapes as out of date; only
                    // RecalculateHydraulicsAnnotations sets it back to false.
                    staleWaterSolution = true;
                }
            };
        }

        /// <summary>
        /// Builds the node chain from the points in order; an empty sequence makes ReplaceNodesWith
        /// throw from First().
        /// </summary>
        public SweepProfile(IEnumerable<Point> points) : this() => ReplaceNodesWith(points);

        public SweepProfile(params Point[] points) : this(points.AsEnumerable()) { }

        /// <summary>
        /// Produces a flat bottom centred on the line at elevation 0. For example, a
        /// DrainBottomWidth of 2 gives nodes at (-1, 0) and (1, 0), joined by one straight curve.
        /// </summary>
        public SweepProfile(DrainLine drainLine) : this(new Point(-drainLine.DrainBottomWidth / 2, 0), new Point(drainLine.DrainBottomWidth / 2, 0))
        {
            // Both batters get the same BatterAnglePercentage for cut and for fill, so the section
            // starts out symmetric.
            BatterLeft.CutGradePercentage = drainLine.BatterAnglePercentage;
            BatterLeft.FillGradePercentage = drainLine.BatterAnglePercentage;
            BatterRight.CutGradePercentage = drainLine.BatterAnglePercentage;
            BatterRight.FillGradePercentage = drainLine.BatterAnglePercentage;
        }

        public static readonly string DEFAULT_PROFILE_NAME = "Section";
        /// <summary>
        /// The user-entered distance wins when it has a value, and Distance is used otherwise. For
        /// example, a Distance of 12.5 gives "Section@" followed by 12.5 formatted in the chosen
        /// length units.
        /// </summary>
        public string Name
        {
            get
            {
                if (UserEnteredContourDistance is null)
                {
                    return DEFAULT_PROFILE_NAME + "@" + CommonLib.HelperCode.Units.FormatAsChosenLengthUnits(Distance);
                }
                else
                {
                    return DEFAULT_PROFILE_NAME + "@" + CommonLib.HelperCode.Units.FormatAsChosenLengthUnits(UserEnteredContourDistance.Value);
                }
            }
        }

        private double _distance;
        public double Distance
        {
            get => _distance;
            set
            {
                // Name is derived from Distance and UserEnteredContourDistance, so both setters
                // also notify it.
                setValue(ref _distance, value, nameof(Distance), nameof(Name));
            }
        }

        private double? _userEnteredContourDistance;
        public double? UserEnteredContourDistance
        {
            get => _userEnteredContourDistance;
            set => setValue(ref _userEnteredContourDistance, value, nameof(UserEnteredContourDistance), nameof(Name));
        }

        /// <summary>
        /// Ordered left to right by X. Assigning a whole new collection raises Nodes, which the
        /// constructor's handler treats as a shape change.
        /// </summary>
        private ObservableCollection<SweepNode> _nodes = new();
        public ObservableCollection<SweepNode> Nodes
        {
            get => _nodes;
            set => setValue(ref _nodes, value, nameof(Nodes));
        }

        /// <summary>
        /// Offsets across the section; FlipHorizontal negates them so they stay with the mirrored
        /// shape.
        /// </summary>
        private ObservableCollection<double> _guidelines = new();
        public ObservableCollection<double> Guidelines
        {
            get => _guidelines;
            set => setValue(ref _guidelines, value, nameof(Guidelines));
        }

        /// <summary>
        /// BatterRight continues the section past the last node and BatterLeft past the first one;
        /// GetElevation, the cut/fill estimate and the batter crossing methods read them.
        /// </summary>
        private SweepBatter _batterRight = new();
        public SweepBatter BatterRight
        {
            get => _batterRight;
            set => setValue(ref _batterRight, value, nameof(BatterRight));
        }

        private SweepBatter _batterLeft = new();
        public SweepBatter BatterLeft
        {
            get => _batterLeft;
            set => setValue(ref _batterLeft, value, nameof(BatterLeft));
        }

        /// <summary>
        /// Don't serialize this one
        /// </summary>
        private object? _tag;
        /// <summary>
        /// Ignored by JSON, so Clone and Clone&lt;T&gt; return a profile with Tag null.
        /// </summary>
        [JsonIgnore]
        public object? Tag
        {
            get => _tag;
            set => setValue(ref _tag, value, nameof(Tag));
        }

        /// <summary>
        /// Don't serialize this one
        /// </summary>
        private bool _isZoomUpdate;
        /// <summary>
        /// Also JSON-ignored, so it comes back false from Clone.
        /// </summary>
        [JsonIgnore]
        public bool IsZoomUpdate
        {
            get => _isZoomUpdate;
            set => setValue(ref _isZoomUpdate, value, nameof(IsZoomUpdate));
        }

        // Flag for determining when to refetch the breach lines
        [JsonIgnore] public bool staleWaterSolution = true;

        /// <summary>
        /// Rebuilds the chain in place. Each point after the first becomes a new node, and a
        /// StraightCurve built from the previous node and that new node supplies, through
        /// ParentRight, the node that is added. That node is the left end of the next curve. One
        /// point gives a single node with no curves. An empty sequence throws from First() after
        /// Nodes has already been cleared.
        /// </summary>
        public void ReplaceNodesWith(IEnumerable<Point> points)
        {
            Nodes.Clear();
            Point first = points.First();
            SweepNode left = new SweepNode() { Location = first };
            Nodes.Add(left);
            foreach (var other in points.Skip(1))
            {
                var curve = new StraightCurve(left, new SweepNode() { Location = other });
                left = Nodes.AddR(curve.ParentRight);
            }
        }

        /// <summary>
        /// Removes one node while keeping at least two. An index past the end, or a list of only
        /// two nodes, does nothing, and a negative index reaches the indexer, which throws.
        /// </summary>
        public void RemoveNode(int nodeIndex)
        {
            if (Nodes.Count > 2 && Nodes.Count > nodeIndex)
            {
                Nodes.Remove(Nodes[nodeIndex]);
                // Only an interior removal needs re-joining. The neighbours now at nodeIndex-1 and
                // nodeIndex get a new StraightCurve, so any Bezier shape on the two old curves is
                // lost. For example, removing index 1 of four nodes joins the old nodes 0 and 2
                // with a straight line.
                if (nodeIndex > 0 && nodeIndex < Nodes.Count)
                {
                    SweepNode nl = Nodes[nodeIndex - 1];
                    SweepNode nr = Nodes[nodeIndex];
                    nl.CurveRight = new StraightCurve(nl, nr);
                }
            }
        }

        /// <summary>
        /// Returns true/false if result is valid. Throws an exception if result is invalid 
        /// and returnBool is false
        /// </summary>
        public bool Validate(bool returnBool = false)
        {
            // Null Nodes or fewer than two nodes fails as a ValidationException. Link problems
            // further down use InvalidDataException instead, so callers can tell geometric
            // failures from structural ones.
            if (Nodes?.CountIsGreaterOrEqualTo(2) != true)
            {
                return throwValidationException(returnBool, "There aren't enough points to create a profile");
            }
            // i is the index of prevNode and is used only in the messages.
            int i = 0;
            SweepNode prevNode = Nodes.FirstOrDefault();
            foreach (var node in Nodes.Skip(1))
            {
                // Equal X on neighbouring nodes is allowed, as in a vertical step; only a decrease
                // fails.
                if (prevNode.X > node.X)
                {
                    return throwValidationException(returnBool, "Some data crosses over and so is invalid");
                }

                prevNode.Validate();

                // The curve between two nodes must be one shared object, seen both as
                // prevNode.CurveRight and as node.CurveLeft. OnDeserializedMethod restores this
                // sharing after loading.
                if (prevNode.CurveRight != node.CurveLeft)
                {
                    return throwInvalidDataException(returnBool, $"Node {i}: A curve doesn't match on both ends");
                }
                if (prevNode.CurveRight is null)
                {
                    return throwInvalidDataException(returnBool, $"Node {i}: Right curve was null");
                }

                if (node.CurveLeft is null)
                {
                    return throwInvalidDataException(returnBool, $"Node {i + 1}: Left curve was null");
                }

                if (prevNode.CurveRight.ParentLeft is null)
                {
                    return throwInvalidDataException(returnBool, $"Node {i}: Right curve parent was null");
                }

                if (node.CurveLeft.ParentRight is null)
                {
                    return throwInvalidDataException(returnBool, $"Node {i + 1}: Left curve parent was null");
                }
                i++;
                prevNode = node;
            }

            // This second pass runs only after every link check has passed. It rejects infinite or
            // NaN positions on any node, the last one included.
            foreach (SweepNode node in Nodes)
            {
                if (double.IsInfinity(node.X))
                {
                    return throwValidationException(returnBool, "A data point goes off into infinity. Unable to proceed");
                }
                if (double.IsInfinity(node.EffectiveY))
                {
                    return throwValidationException(returnBool, "A data point goes off into infinity. Unable to proceed");
                }
                if (double.IsNaN(node.X))
                {
                    return throwValidationException(returnBool, "A data point failed to process. Unable to proceed");
                }
                if (double.IsNaN(node.EffectiveY))
                {
                    return throwValidationException(returnBool, "A data point failed to process. Unable to proceed");
                }
            }

            // Batters are checked last and may be null.
            BatterLeft?.Validate();
            BatterRight?.Validate();

            return true;
        }

        /// <summary>
        /// Returns false instead of throwing when returnBool is true, so Validate(true) works as a
        /// plain test, as EstimateCutFillRatio uses it.
        /// </summary>
        private bool throwInvalidDataException(bool returnBool, string message)
        {
            if (returnBool == false)
            {
                throw new InvalidDataException(message);
            }
            return false;
        }

        /// <summary>
        /// Same pattern as throwInvalidDataException, but raises ValidationException, which
        /// Validate uses for geometric rather than link problems.
        /// </summary>
        private bool throwValidationException(bool returnBool, string message)
        {
            if (returnBool == false)
            {
                throw new ValidationException(message);
            }
            return false;
        }

        /// <summary>
        /// Mirrors the section about X = 0. It builds a fresh node list, reconnects fresh curves,
        /// swaps the batters and negates the guidelines. Nodes is replaced, so node and curve
        /// objects held from before the flip are no longer part of this profile.
        /// </summary>
        public void FlipHorizontal()
        {
            List<SweepNode> newNodes = new List<SweepNode>();
            // Reversing the order and negating X keeps the new list ordered left to right; each
            // node keeps its Positioning rule and its Y.
            foreach ((NodeRule rule, Point pt) in Nodes.Reverse().Select(n => (n.Positioning, n.Location)).ToList())
            {
                SweepNode sn = new SweepNode(rule) { X = -pt.X, EffectiveY = pt.Y };
                newNodes.Add(sn);
            }
            // Old node i's CurveLeft spans old nodes i-1 and i, which land at new indices j and
            // j+1 with j = Count-1-i. For example, with three nodes, i = 2 gives j = 0, so the
            // rightmost old curve becomes the leftmost new one. i = 0 gives j = Count-1 and is
            // skipped, since the first node has no left curve. Only StraightCurve and
            // BezierCurveConstrained curves are recreated.
            for (int i = Nodes.Count - 1; i >= 0; i--)
            {
                int j = Nodes.Count - 1 - i;
                if (j < newNodes.Count - 1)
                {
                    if (Nodes[i].CurveLeft is StraightCurve)
                    {
                        StraightCurve newSc = new() { ParentLeft = newNodes[j], ParentRight = newNodes[j + 1] };
                        newNodes[j].CurveRight = newSc;
                        if (j + 1 != newNodes.Count)
                            newNodes[j + 1].CurveLeft = newSc;
                    }
                    else if (Nodes[i].CurveLeft is BezierCurveConstrained oldBezier)
                    {
                        BezierCurveConstrained newBc = new() { ParentLeft = newNodes[j], ParentRight = newNodes[j + 1] };
                        // Mirroring swaps which end a handle belongs to and negates its X. For
                        // example, an old HandleRight of (0.5, 0.2) becomes a new HandleLeft of
                        // (-0.5, 0.2).
                        newBc.HandleLeft = new Point(oldBezier.HandleRight.X * -1, oldBezier.HandleRight.Y);
                        newBc.HandleRight = new Point(oldBezier.HandleLeft.X * -1, oldBezier.HandleLeft.Y);
                        newNodes[j].CurveRight = newBc;
                        if (j + 1 != newNodes.Count)
                            newNodes[j + 1].CurveLeft = newBc;
                    }
                }
            }
            Nodes = newNodes.ToObservable();
            // New batter objects take the other side's Cut, Fill, MinLength and MaxLength. The
            // temporary keeps the old left values before BatterLeft is overwritten.
            var newBatterRight = new SweepBatter(BatterLeft.Cut, BatterLeft.Fill, BatterLeft.MinLength, BatterLeft.MaxLength);
            BatterLeft = new SweepBatter(BatterRight.Cut, BatterRight.Fill, BatterRight.MinLength, BatterRight.MaxLength);
            BatterRight = newBatterRight;

            FlipGuidelinesHorizontal();
        }

        /// <summary>
        /// Gives the opposite direction; any other value comes back unchanged.
        /// </summary>
        private static Direction reverseDirection(Direction dir) => dir switch
        {
            Direction.Left => Direction.Right,
            Direction.Up => Direction.Down,
            Direction.Right => Direction.Left,
            Direction.Down => Direction.Up,
            _ => dir,
        };

        /// <summary>
        /// Shifts every node by the same amount in place, keeping the same node objects. A negative
        /// distance becomes a positive one in the opposite direction, and then Left and Down turn
        /// negative. For example, (-2, Left) and (2, Right) both add 2 to X.
        /// </summary>
        public void moveNodesBy(double distance, Direction direction)
        {
            if (distance < 0)
            {
                distance = -distance;
                direction = reverseDirection(direction);
            }
            if (direction == Direction.Left || direction == Direction.Down)
            {
                distance *= -1;
            }

            List<SweepNode> newNodes = new List<SweepNode>();
            var horizontal = direction == Direction.Left || direction == Direction.Right;
            // Moving right updates nodes from the rightmost one back, and moving left goes from
            // the leftmost one forward. That way no moved node passes an unmoved neighbour at any
            // intermediate step, and X order stays intact throughout. Vertical moves keep the
            // normal order.
            var requiresReversal = distance > 0 & horizontal;
            foreach (SweepNode node in requiresReversal ? Nodes.Reverse().ToList() : Nodes.ToList())
            {
                if (horizontal)
                    node.X += distance;
                else
                    node.EffectiveY += distance;
                newNodes.Add(node);
            }
            // Restores left-to-right order before the list replaces Nodes.
            if (requiresReversal)
                newNodes.Reverse();
            Nodes = newNodes.ToObservable();
            // Throws if the moved profile is invalid, by which time the nodes have already been
            // moved.
            Validate(false);
        }

        /// <summary>
        /// Negates each guideline in place; a null list is skipped.
        /// </summary>
        public void FlipGuidelinesHorizontal()
        {
            if (Guidelines != null)
                for (int i = 0; i < Guidelines.Count; i++)
                {
                    Guidelines[i] = -Guidelines[i];
                }
        }

        /// <summary>
        /// Blends this profile with other, pairing nodes by position. weighted(a, b) = a·(1−p) +
        /// b·p, so p = 0 copies this profile and p = 1 copies other. For example, p = 0.25 with a =
        /// 2 and b = 6 gives 3. Both inputs are validated first, and the result is validated before
        /// it is returned.
        /// </summary>
        [Obsolete("This won't handle profiles with differing numbers of nodes")]
        public SweepProfile InterpolateWith(SweepProfile other, double percentWeighting)
		{
            ExceptionHelper.ThrowIfArgNull(other, nameof(other));
            Validate(false);
            other.Validate(false);
            if (!(percentWeighting >= 0 && percentWeighting <= 1))
                throw new ArgumentOutOfRangeException(nameof(percentWeighting), $"must be between 0 and 1 (was {percentWeighting})");
			// other is walked in step with this profile's nodes, so node i is paired with node i
			// of other.
			var otherEnumerator = other.Nodes.GetEnumerator();
            // A null batter on either side is blended as a default SweepBatter.
            SweepBatter leftBatter = BatterLeft ?? new();
			SweepBatter rightBatter = BatterRight ?? new();
			SweepBatter otherLeft = other.BatterLeft ?? new ();
			SweepBatter otherRight = other.BatterRight ?? new();
			double weighted(double currentValue, double otherValue) => currentValue * (1 - percentWeighting) + otherValue * percentWeighting;
			var newProfile = new SweepProfile()
            {
				BatterLeft = new(){
					Cut = weighted(leftBatter.Cut, otherLeft.Cut),
					Fill = weighted(leftBatter.Fill, otherLeft.Fill),
					MinLength = weighted(leftBatter.MinLength, otherLeft.MinLength),
					MaxLength = weighted(leftBatter.MaxLength, otherLeft.MaxLength)
				},
				BatterRight = new(){
					Cut = weighted(rightBatter.Cut, otherRight.Cut),
					MaxLength = weighted(rightBatter.MaxLength, otherRight.MaxLength),
					Fill = weighted(rightBatter.Fill, otherRight.Fill),
					MinLength = weighted(rightBatter.MinLength, otherRight.MinLength)
				}
			};
			newProfile.Nodes.Clear();
			SweepNode? newLeft = null;
			foreach (var node in Nodes)
			{
				otherEnumerator.MoveNext();
				var otherNode = otherEnumerator.Current;
				// Paired nodes must have the same curve types on both sides, because the Bezier
				// handles below are cast from both profiles.
				if (node.CurveRight?.GetType() != otherNode.CurveRight?.GetType()) throw new InvalidDataException("The interpolated segments had different curve types. What should we do?");
				if (node.CurveLeft?.GetType() != otherNode.CurveLeft?.GetType()) throw new InvalidDataException("The interpolated segments had different curve types. What should we do?");
				// Only X and LongSectionOffset are blended into the new node; nothing else is
				// copied from either source node.
				SweepNode newNode = new SweepNode { 
					X = weighted(node.X, otherNode.X),
					LongSectionOffset = weighted(node.LongSectionOffset, otherNode.LongSectionOffset)
					};
				// Each new node takes the right curve created for the previous new node as its
				// left curve and becomes that curve's ParentRight. Consecutive new nodes therefore
				// share one curve object, as Validate requires.
				newNode.CurveLeft = newLeft?.CurveRight;
				if (null != newNode.CurveLeft)
					newNode.CurveLeft.ParentRight = newNode;
				// The shared Bezier got its left handle when it was created on the previous node;
				// its right handle is blended here.
				if (newNode.CurveLeft is BezierCurveConstrained c)
					c.HandleRight = new Point(
						weighted((node.CurveLeft as BezierCurveConstrained).HandleRight.X, (otherNode.CurveLeft as BezierCurveConstrained).HandleRight.X),
						weighted((node.CurveLeft as BezierCurveConstrained).HandleRight.Y, (otherNode.CurveLeft as BezierCurveConstrained).HandleRight.Y)
					);
				// A null CurveRight, as on a last node, is neither StraightCurve nor Bezier, so
				// the last new node gets no right curve. Curve types other than these two are
				// skipped the same way.
				if (node.CurveRight is not StraightCurve)
				{
					if (node.CurveRight is BezierCurveConstrained)
					{
						var b = new BezierCurveConstrained(){ParentLeft = newNode};
						newNode.CurveRight = b;
						b.HandleLeft = new Point(
							weighted((node.CurveRight as BezierCurveConstrained).HandleLeft.X, (otherNode.CurveRight as BezierCurveConstrained).HandleLeft.X),
							weighted((node.CurveRight as BezierCurveConstrained).HandleLeft.Y, (otherNode.CurveRight as BezierCurveConstrained).HandleLeft.Y)
						);
					}
				}
				else
					newNode.CurveRight = new StraightCurve(){ParentLeft=newNode};
				newProfile.Nodes.Add(newNode);
				newLeft = newNode;
			}
			newProfile.Validate(false);
			return newProfile;
		}

        /// <summary>
        /// Returns the section elevation at an offset from the line centre in one of two forms.
        /// Inside the node span, the first item is the curve elevation plus anchorPose.Z and the
        /// other two are null. Outside it, the first item is null and the other two come from the
        /// left or right batter. forFloating is passed on to the curves and samples ground at the
        /// batter's end node.
        /// </summary>
        public (double? force, double? cut, double? fill) GetElevation(double distanceFromCenterOfLine, Pose anchorPose = default, RasterStoreFast? forFloating = null)
        {
            ExceptionHelper.ThrowIfArgNull(anchorPose, nameof(anchorPose));
            if (double.IsNaN(distanceFromCenterOfLine))
            {
                throw new ArgumentOutOfRangeException(nameof(distanceFromCenterOfLine), "can't be NaN");
            }
            if (double.IsInfinity(distanceFromCenterOfLine))
            {
                throw new ArgumentOutOfRangeException(nameof(distanceFromCenterOfLine), "can't be infinity");
            }
            SweepNode furthestRight = Nodes.Last();
            // An offset exactly on the first or last node's X counts as inside the span, so the
            // batters handle only offsets strictly outside.
            if (Nodes.First().X <= distanceFromCenterOfLine && distanceFromCenterOfLine <= furthestRight.X)
            {
                double? maxElev = null;
                var prevNode = Nodes.FirstOrDefault();
                foreach (var node in Nodes.Skip(1)) 
                {
                    // An offset that lands on a node's X is evaluated on every curve touching that
                    // node, and the highest result is kept. With nodes at X 0, 1 and 2 and offset
                    // 1, the pair (0,1) gives the 0–1 curve's elevation and the loop continues.
                    // The pair (1,2) then adds the 1–2 curve before returning the larger value.
                    // Several nodes at the same X, as in a vertical step, are all visited this
                    // way.
                    if (prevNode.X == distanceFromCenterOfLine || node.X == distanceFromCenterOfLine)
                    {
                        var match = prevNode.CurveRight ?? node.CurveLeft;
                        var curveElevation = match.GetElevation(distanceFromCenterOfLine, forFloating, anchorPose);
                        maxElev = Math.Max(curveElevation, (maxElev ?? double.MinValue));
                        if (node.X == distanceFromCenterOfLine && node != furthestRight)
                        {
                            prevNode = node;
                            continue;
                        }
                        return (maxElev + anchorPose.Z, null, null);
                    }
                    else if (prevNode.X < distanceFromCenterOfLine && node.X >= distanceFromCenterOfLine)
                    {
                        // The exact-match case is caught first, so here the offset lies strictly
                        // between the two nodes and prevNode's right curve is the only one needed.
                        return (prevNode.CurveRight.GetElevation(distanceFromCenterOfLine, forFloating, anchorPose) + anchorPose.Z, null, null);
                    }
                    prevNode = node;
                }
                // Reached when there is a single node and the offset equals its X, because the
                // loop then has no pairs.
                throw new InvalidOperationException("Shouldn't get here");
            }
            // An offset strictly past the last node picks the right batter, and one strictly
            // before the first node picks the left one.
            bool isRightBatter = distanceFromCenterOfLine >= furthestRight.X;
            SweepBatter batter = isRightBatter ? BatterRight : BatterLeft;
            SweepNode sideNode = isRightBatter ? furthestRight : Nodes.First();
            // With a raster, ground is sampled at the end node's offset along the anchor pose.
            // Subtracting anchorPose.Z makes it relative before the node resolves its location.
            // Without a raster effectiveY stays null, and GetLocation decides what that means.
            double? effectiveY = forFloating?.GetElevation(anchorPose.OffsetRight(sideNode.X));
            Point loc = sideNode.GetLocation(effectiveY - anchorPose.Z/*<= actual elev*/);
            // The batter's two results go out as the second and third items, in the order it
            // returns them.
            var (left, right) = batter.GetElevation(anchorPose.Z, distanceFromCenterOfLine, loc);
            return (null, left, right);
        }

        /// <summary>
        /// Check that nodes have been updated with a profile before trying to create one here.
        /// </summary>
        public double? EstimateCutFillRatio()
		{
            // Returns null, without throwing, for an invalid profile. Areas are measured against
            // the prevailing line y = −0.01·PrevailingSlope·x: parts of the section above it count
            // as fill and parts below as cut.
            if (!Validate(true)) return null;
            var cutSum = 0.0;
			var fillSum = 0.0;
			var prevailSlope = -0.01 * PrevailingSlope;
			void sumArea(double area)
			{
                area = Math.Round(area, 5); // avoid little rounding errors that add as if they were real values
				// Negative areas, which lie below the prevailing line, are added to cutSum as
				// positive values.
				if (area < 0)
				{
					cutSum -= area;
				}
				else
				{
					fillSum += area;
				}
			}
			double prevailElevation(double o) => prevailSlope * o;
			if (Nodes is not null && Nodes.CountIsGreaterOrEqualTo(1))
			{
                if (Nodes.CountIsGreaterOrEqualTo(2))
                {
                    SweepNode lower = Nodes.First();
                    foreach (SweepNode node in Nodes.Skip(1))
                    {
                        // Each span between neighbouring nodes is integrated in steps no wider
                        // than 1. For example, a span of 2.5 becomes N = 3 steps of about 0.833,
                        // and a zero-width vertical span adds nothing.
                        var strip = node.X - lower.X;
                        if (strip > 0)
                        {
                            var N = (int)Math.Ceiling(strip / 1);
                            var deltaX = strip / N;
                            var prevX = lower.X;
                            // GetElevation runs here with its default pose and no raster, so the
                            // elevations are those of the profile itself.
                            var (elev, _1, _2) = GetElevation(prevX);
                            var prevPrevail = prevailElevation(prevX);
                            for (int i = 1; i <= N; i++)
                            {
                                var currX = lower.X + i * deltaX;
                                var (elevCurr, left, right) = GetElevation(currX);
                                // If a sample returns only batter values, their average stands in
                                // for the elevation.
                                if (elevCurr is null && left is not null && right is not null)
                                {
                                    elevCurr = 0.5 * (left.Value + right.Value);
                                }

                                var currPrevail = prevailElevation(currX);
                                // When the section crosses the prevailing line within a step, the
                                // step is split at the crossing, so cut and fill on either side do
                                // not cancel each other.
                                if (elev is not null && elevCurr is not null &&
                                    (prevPrevail >= elev && currPrevail < elevCurr ||
                                        prevPrevail < elev && currPrevail >= elevCurr))
                                {
                                    //we cross the prevailing slope so split into 2 parts
                                    var tGround = (elevCurr.Value - elev.Value) / (currX - prevX);
                                    // d is the distance from prevX to the crossing point. Example:
                                    // prevX 0 and currX 1, the line at 0 at both ends, and the
                                    // section going from 1 to −1. Then tGround = −2, tPrev = 0 and
                                    // d = 0.5, which gives a fill triangle of 0.25 and a cut
                                    // triangle of −0.25.
                                    var tPrev = (currPrevail - prevPrevail) / (currX - prevX);
                                    var d = (prevPrevail - elev.Value) / (tGround - tPrev);
                                    sumArea(0.5 * (elev.Value - prevPrevail) * d);
                                    sumArea(0.5 * (elevCurr.Value - currPrevail) * (deltaX - d));
                                }
                                else if (elev is not null
                                    && elevCurr is not null)
                                {
                                    // Without a crossing, the step is one trapezoid using the
                                    // height above or below the line at both ends. A step with a
                                    // missing elevation adds nothing but still advances.
                                    sumArea(0.5 * (currX - prevX) * (elev.Value - prevPrevail + elevCurr.Value - currPrevail));
                                }
                                prevX = currX;
                                elev = elevCurr;
                                prevPrevail = currPrevail;
                            }
                        }
                        lower = node;
                    }
                }

                // The batter wedges come next. Each is the triangle between the end node, the
                // point on the prevailing line straight above or below it, and the point where a
                // batter line from the node meets that line. These use the node's
                // LongSectionOffset as its height.
                var leftNode = Nodes.First();
                var rightNode = Nodes.Last();
                if (BatterLeft is not null)
                {
                    var leftN = prevailElevation(leftNode.X);
                    // Left cut applies when the node is below the line. t is the batter's slope,
                    // and t < prevailSlope means the batter rises towards the line going left, so
                    // the two meet at a newX left of the node.
                    if (leftNode.LongSectionOffset < leftN && BatterLeft.Cut < 90)
                    {
                        var t = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Cut));
                        if (t < prevailSlope)
                        {
                            // newX solves LongSectionOffset + t·(x − X) = prevailSlope·x. Example:
                            // prevailSlope 0, t = −1, and a node at X −2 with offset −1. Then newX
                            // = (−1 − 2)/1 = −3, and the area 0.5·1·(−1) = −0.5 counts as 0.5 of
                            // cut.
                            var newX = (leftNode.LongSectionOffset - t * leftNode.X) / (prevailSlope - t); // eg = h1-h2 / (tan(t) - m)
                            sumArea(0.5 * (leftNode.X - newX) * (leftNode.LongSectionOffset - leftN));
                        }
                    }
                    else if (leftNode.LongSectionOffset > leftN && BatterLeft.Fill > -90)
                    {
                        // Left fill mirrors the cut case for a node above the line: the batter
                        // must fall towards the line going left, hence t > prevailSlope.
                        var t = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Fill));
                        if (t > prevailSlope)
                        {
                            var newX = (leftNode.LongSectionOffset - t * leftNode.X) / (prevailSlope - t); // eg = h1-h2 / (tan(t) - m)
                            sumArea(0.5 * (leftNode.X - newX) * (leftNode.LongSectionOffset - leftN));
                        }
                    }
                }

                if (BatterRight is not null)
                {
                    var rightN = prevailElevation(rightNode.X);
                    if (rightNode.LongSectionOffset < rightN && BatterRight.Cut < 90)
                    {
                        // On the right the slope is +tan, because the batter runs towards
                        // increasing X. Cut needs t > prevailSlope so the batter climbs to the
                        // line, and newX − X comes out positive.
                        var t = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Cut));
                        if (t > prevailSlope)
                        {
                            var newX = (rightNode.LongSectionOffset - t * rightNode.X) / (prevailSlope - t); // eg = h1-h2 / (tan(t) - m)
                            sumArea(0.5 * (newX - rightNode.X) * (rightNode.LongSectionOffset - rightN));
                        }
                    }
                    else if (rightNode.LongSectionOffset > rightN && BatterRight.Fill > -90)
                    {
                        // Right fill needs t < prevailSlope so the batter drops to the line going
                        // right.
                        var t = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Fill));
                        if (t < prevailSlope)
                        {
                            var newX = (rightNode.LongSectionOffset - t * rightNode.X) / (prevailSlope - t); // eg = h1-h2 / (tan(t) - m)
                            sumArea(0.5 * (newX - rightNode.X) * (rightNode.LongSectionOffset - rightN));
                        }
                    }
                }
			}

			// Double division yields the special values CutFillRatioDisplay reads. No area on
			// either side gives 0/0 = NaN, fill only gives 0, and cut only gives positive/0 =
			// +Infinity.
			return cutSum / fillSum;
		}

        /// <summary>
        /// Json.NET calls this after loading. Each node's CurveLeft is replaced by the previous
        /// node's CurveRight object, and both parent links are set again, so the shared-curve rule
        /// that Validate checks holds.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if (Nodes.Any())
            {
                SweepNode prevNode = Nodes.First();
                if (prevNode.CurveRight is not null)
                {
                    prevNode.CurveRight.ParentLeft = prevNode;
                }
                foreach (var node in Nodes.Skip(1))
                {
                    if (prevNode.CurveRight is null)
                    {
                        // A missing right curve on a node that has a successor is logged and
                        // replaced by a straight one, so loading can continue.
                        CommonLib.Telemetry.Error("Somehow the deserialized file was broken. Please report to Alex. We will patch it so the user can continue");
                        prevNode.CurveRight = new StraightCurve() { ParentLeft = prevNode };
                    }
                    node.CurveLeft = prevNode.CurveRight;
                    node.CurveLeft.ParentRight = node;
                    if (node.CurveRight is not null)
                    {
                        node.CurveRight.ParentLeft = node;
                    }
                    prevNode = node;
                }
            }
            // Throws if the loaded profile is still invalid, which makes the deserialization fail.
            Validate(false);
        }

        /// <summary>
        /// Deep copy through a JSON round trip. Every JsonIgnore member, including PrevailingSlope,
        /// Tag and all hydraulic results, comes back at its default, and OnDeserializedMethod
        /// rebuilds the curve links.
        /// </summary>
        public SweepProfile Clone() => JsonConvert.DeserializeObject<SweepProfile>(JsonConvert.SerializeObject(this));

        /// <summary>
        /// Same round trip, but read back as T; it works for any type whose JSON shape fits this
        /// one.
        /// </summary>
        public T Clone<T>() => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(this));

        private double _prevailingSlope;

        /// <summary>
        /// Positive fill means adding material to the ground (usually ground is meters below 0)
        /// Positive cut means removing material to the ground
        /// Prevailing Slope (eg 2.3 for 2.3% or 0.3m per 20m unit) predicts a contour
        ///     that contours to 0 at the center by default.
        /// </summary>
        [JsonIgnore] public double PrevailingSlope
        {
            get => _prevailingSlope;
            // For example, a value of 2 puts the prevailing line at y = −0.2 at x = 10 and at y =
            // 0.2 at x = −10. CutFillRatio and CutFillRatioDisplay are raised too because both are
            // computed from it.
            set => setValue(ref _prevailingSlope, value, nameof(PrevailingSlope), nameof(CutFillRatio), nameof(CutFillRatioDisplay));
        }
        /// <summary>
        /// Recomputed on every read by EstimateCutFillRatio, which validates and samples the whole
        /// profile each time.
        /// </summary>
        [JsonIgnore] public double? CutFillRatio => EstimateCutFillRatio();
        /// <summary>
        /// A null ratio (invalid profile) gives an empty string. Otherwise NaN reads as no change,
        /// +Infinity as cut only and a ratio at or below 1e-8 as fill only. Anything else shows as
        /// "~" plus two decimals, so 1.234 gives ~1.23. The fixed texts go through the _
        /// translation function.
        /// </summary>
        [JsonIgnore] public string CutFillRatioDisplay
        {
            get
            {
                var ratio = CutFillRatio;
                return ratio.HasValue ?
                    _("This section cut/fill") + ": " + (double.IsNaN(ratio.Value) ? _("No change") :
                    (double.IsInfinity(ratio.Value) ? _("Cut only") :
                    (ratio.Value <= 0.00000001 ? _("Fill only") :
                    "~" + ratio.Value.ToString("F2")))) :
                    string.Empty;
            }
        }

        /// <summary>
        /// Cache this
        /// </summary>
        private string _waterAnnotation = String.Empty;
        /// <summary>
        /// Short multi-line label set by RecalculateHydraulicsAnnotations or
        /// ClearHydraulicsAnnotations.
        /// </summary>
        [JsonIgnore]
        public string WaterAnnotation
        {
            get => _waterAnnotation;
            set => setValue(ref _waterAnnotation, value, nameof(WaterAnnotation));
        }
        /// <summary>
        /// Polygon of the pool that held the flow in the last hydraulic run; set to null by a
        /// too-flat run or a clear.
        /// </summary>
        private List<List<Point>> _waterShape;
        [JsonIgnore]
        public List<List<Point>>? WaterShapes
        {
            get => _waterShape;
            set => setValue(ref _waterShape, value, nameof(WaterShapes));
        }
        /// <summary>
        /// Polygons of pools that spilled over before any pool held the flow.
        /// </summary>
        private List<List<Point>> _breachShapes;
        [JsonIgnore]
        public List<List<Point>>? BreachShapes
        {
            get => _breachShapes;
            set => setValue(ref _breachShapes, value, nameof(BreachShapes));
        }
        /// <summary>
        /// True when the last run's flow velocity reached maxFlowVelocityMetersPerSecond.
        /// </summary>
        private bool _erodesSection;
        [JsonIgnore]
        public bool ErodesSection
        {
            get => _erodesSection;
            set => setValue(ref _erodesSection, value, nameof(ErodesSection));
        }
        /// <summary>
        /// Manning capacity in m³/h at the highest level the last run's geometry reached.
        /// </summary>
        private double _capacityM3PerHour;
        [JsonIgnore]
        public double CapacityM3PerHour
        {
            get => _capacityM3PerHour;
            set => setValue(ref _capacityM3PerHour, value, nameof(CapacityM3PerHour));
        }
        /// <summary>
        /// Capacity divided by rainfall: the catchment area in m² whose runoff would exactly match
        /// that capacity.
        /// </summary>
        private double _areaCapacityM2PerHour;
        [JsonIgnore]
        public double AreaCapacityM2PerHour
        {
            get => _areaCapacityM2PerHour;
            set => setValue(ref _areaCapacityM2PerHour, value, nameof(AreaCapacityM2PerHour));
        }
        private double _areaIncomingM2;
        [JsonIgnore]
        public double AreaIncomingM2
        {
            get => _areaIncomingM2;
            set => setValue(ref _areaIncomingM2, value, nameof(AreaIncomingM2));
        }
        private double _flowIncomingM3PerHour;
        [JsonIgnore]
        public double FlowIncomingM3PerHour
        {
            get => _flowIncomingM3PerHour;
            set => setValue(ref _flowIncomingM3PerHour, value, nameof(FlowIncomingM3PerHour));
        }
        private double _flowVelocityMetersPerSecond;
        [JsonIgnore]
        public double FlowVelocityMetersPerSecond
        {
            get => _flowVelocityMetersPerSecond;
            set => setValue(ref _flowVelocityMetersPerSecond, value, nameof(FlowVelocityMetersPerSecond));
        }

        /// <summary>
        /// ElevationMin, ElevationMid and ElevationMax are the last geometry's lowest level, the
        /// held water level (or the highest level when nothing held) and the highest level, each
        /// offset by ReferenceElevation.
        /// </summary>
        private double _elevationMin;
        [JsonIgnore]
        public double ElevationMin
        {
            get => _elevationMin;
            set => setValue(ref _elevationMin, value, nameof(ElevationMin));
        }

        private double _elevationMid;
        [JsonIgnore]
        public double ElevationMid
        {
            get => _elevationMid;
            set => setValue(ref _elevationMid, value, nameof(ElevationMid));
        }

        private double _elevationMax;
        [JsonIgnore]
        public double ElevationMax
        {
            get => _elevationMax;
            set => setValue(ref _elevationMax, value, nameof(ElevationMax));
        }

        /// <summary>
        /// Base added to the three elevation values; a null value counts as 0.
        /// </summary>
        private double? _referenceElevation = 0;
        [JsonIgnore]
        public double? ReferenceElevation
        {
            get => _referenceElevation;
            set => setValue(ref _referenceElevation, value, nameof(ReferenceElevation));
        }

        /// <summary>
        /// Longitudinal slope as a fraction for the Manning calculations. Its absolute value is
        /// used, and values under 1e-6 are reported as too flat.
        /// </summary>
        private double _effectiveWaterSlopeFraction;

        [JsonIgnore]
        public double EffectiveWaterSlopeFraction
        {
            get => _effectiveWaterSlopeFraction;
            set => setValue(ref _effectiveWaterSlopeFraction, value, nameof(EffectiveWaterSlopeFraction));
        }

        /// <summary>
        /// Channel sizing from Manning's v = R^(2/3)·√S / n. flowArea converts m³/h to m³/s and
        /// divides by the velocity, so 360 m³/h at 0.5 m/s gives 0.2 m². c³ works out to 1/R for
        /// the hydraulic radius R that gives that velocity, so designShape = A/R is the wetted
        /// perimeter required.
        /// </summary>
        public static (double flowArea, double designShape) SizeForFlowAndVelocity(
            double flowRate,// cubic meters per hour
            double velocity,// meters per second
            double slope,// slope of the bottom (eg 0,03 for 3% slope)
            double nMannings)// roughness in mannings units
        {
            double flowArea = flowRate / 3600.0 / velocity;
            var c = Math.Sqrt(Math.Sqrt(slope) / (nMannings * velocity));
            var d = c * c * c * flowArea;
            return (flowArea, d);
        }

        /// <summary>
        /// Finds bottom width b and depth y for a channel with area A and wetted perimeter P, where
        /// each side adds 1/m horizontally per unit depth. This gives A = b·y + g·y² and P = b +
        /// h·y. Substituting b yields (g − h)·y² + P·y − A = 0, which is solved below. On a
        /// negative discriminant both outputs stay NaN and the method returns false.
        /// </summary>
        public static bool SizeForHydraulics(double crossSectionArea, double wettedPerimeter, double leftSlope, double rightSlope, out double designWidth, out double designDepth)
        {
            // This was solved symbolically by wolfram alpha, but there are probably much better and faster ways
            designWidth = double.NaN;
            designDepth = double.NaN;
            var area = crossSectionArea;
            var perimeter = wettedPerimeter;
            var mA = leftSlope;
            var mB = rightSlope;
            var g = 0.5 * (1 / mA + 1 / mB);
            var h = Math.Sqrt(1 + 1 / (mA * mA)) + Math.Sqrt(1 + 1 / (mB * mB));
            bool success = perimeter * perimeter + 4 * (g - h) * area >= 0;
            if (success)
            {
                // For example, with both slopes 1 (g = 1, h ≈ 2.828), A = 1 and P = 4, the
                // discriminant is about 8.69. That gives a depth of about 0.288 and a width of
                // about 3.19, which together give back an area of about 1.
                designDepth = 0.5 * (-perimeter + Math.Sqrt(perimeter * perimeter + 4 * (g - h) * area)) / (g - h);
                designWidth = perimeter - h * designDepth;
            }
            return success;
        }

        /// <summary>
        /// Depth for a fixed bottom width from A = b·y + g·y², taking the positive root. For
        /// example, slopes 1 (g = 1), b = 2 and A = 3 give y = 0.5·(−2 + √16) = 1.
        /// </summary>
        public static double RecalculateDepth(double crossSectionArea, double leftSlope, double rightSlope, double designWidth)
        {
            var area = crossSectionArea;
            var mA = leftSlope;
            var mB = rightSlope;
            var g = 0.5*(1 / mA + 1 / mB);
            return 0.5 * (-designWidth + Math.Sqrt(designWidth * designWidth + 4 * g * area)) / g;
        }
        
        /// <summary>
        /// Recomputes depth for the given width, then the bottom slope at which the flow runs at
        /// maxVelocity. The local named velocity holds A / P, and Manning's equation solved for
        /// slope gives S = (n·v / (A/P)^(2/3))².
        /// </summary>
        public static (double designDepth, double slope) RecalculateDepthAndSlope(double crossSectionArea, double designWidth, double flowRate, double maxVelocity, double nMannings, double leftSlope, double rightSlope)
        {
            var designDepth = RecalculateDepth(crossSectionArea, leftSlope, rightSlope, designWidth);
            var mA = leftSlope;
            var mB = rightSlope;
            var h = Math.Sqrt(1 + 1 / (mA * mA)) + Math.Sqrt(1 + 1 / (mB * mB));
            var perimeter = designWidth + h * designDepth;
            var velocity = crossSectionArea / perimeter;
            // For example, b = 2, A = 3 and slopes 1 give y = 1, P ≈ 4.83 and A/P ≈ 0.62. With n =
            // 0.03 and a velocity of 1, the slope comes out near 0.0017.
            var d = nMannings * maxVelocity * Math.Pow(velocity, -2.0 / 3);
            d *= d;
            return (designDepth, d);
        }

        /// <summary>
        /// Expects accumulatedArea to be in m²
        /// </summary>
        public void RecalculateHydraulicsAnnotations(double rainfallMetersPerHour, double manningsRoughness, double maxFlowVelocityMetersPerSecond, double accumulatedArea, double maxStepMeters = 0.05)
		{
            // Runs the water analysis for this section and publishes its results. Incoming flow is
            // rainfall times area, so 0.01 m/h on 5000 m² gives 50 m³/h.
            AreaIncomingM2 = accumulatedArea;
			FlowIncomingM3PerHour = rainfallMetersPerHour * accumulatedArea;
			var flowIncomingM3PerSec = FlowIncomingM3PerHour / 3600.0;
			// consider this slope only; EffectiveWaterSlopeFraction;
			if (Math.Abs(EffectiveWaterSlopeFraction) < 0.000001)
			{
				// This early return leaves BreachShapes, the elevation and capacity values and
				// staleWaterSolution as they were.
				WaterAnnotation = "NO FLOW\nTOO FLAT";
				WaterShapes = null;
				return;
			}
            // flowConstantB ends up as (Q·n/√S)^(3/2). Manning's Q = A·(A/P)^(2/3)·√S/n rearranges
            // to A^(5/2)/P equal to that value, which is the target fillAndRecordShape compares
            // each water level against.
            var sqrtW = Math.Sqrt(Math.Abs(EffectiveWaterSlopeFraction));
            var flowConstantB = Math.Sqrt(flowIncomingM3PerSec * manningsRoughness / sqrtW);
            flowConstantB *= flowConstantB * flowConstantB; // This constant is the manning equation solved for the right side r.h.s.
            (var mg, var maxEffectiveDepth) =
                calculateWaterFlowSections(flowConstantB, out List<List<Point>> heldWaterShapes, out List<List<Point>> breachedWaterShapes, maxStepMeters);
            // A null geometry means the sampled section had no low point to fill, so the
            // annotation and the erosion flag are cleared.
            if (mg is not null)
            {
                (var areaOut, var perimOut) = mg.GetGeometryAt(mg.MaxH);
                // MaxH is the highest level the fill reached, where the pool spilled or the step
                // limit stopped it, so the capacity below describes the section full to that
                // level.
                var yc = ReferenceElevation.GetValueOrDefault();
                ElevationMin = yc + mg.MinH;
                ElevationMid = yc + (maxEffectiveDepth ?? mg.MaxH);
                ElevationMax = yc + mg.MaxH;
                // Manning capacity in m³/s at that level, converted to m³/h below;
                // AreaCapacityM2PerHour then divides it by the rainfall.
                var maxFlowRate = areaOut * Math.Pow(areaOut / perimOut, 2.0 / 3) * sqrtW / manningsRoughness;
                CapacityM3PerHour = maxFlowRate * 3600;
                AreaCapacityM2PerHour = CapacityM3PerHour / rainfallMetersPerHour;
                // Held case: maxEffectiveDepth is the level at which the flow fits. The percentage
                // shows where that level sits between the lowest and highest levels; MinH 0, MaxH
                // 0.4 and a depth of 0.1 give "Holds (25%)".
                if (maxEffectiveDepth is not null && heldWaterShapes.Count > 0 && mg != null)
                {
                    // velocity is based on linear flow inside the cross section
                    (var areaEff, var perimEff) = mg.GetGeometryAt(maxEffectiveDepth.Value);
                    var velocity = Math.Pow(areaEff / perimEff, 2.0 / 3) * sqrtW / manningsRoughness;
                    FlowVelocityMetersPerSecond = velocity;
                    WaterAnnotation = "Holds";
                    if (mg.MaxH > mg.MinH)
                    {
                        WaterAnnotation += $" ({100.0*(maxEffectiveDepth.Value - mg.MinH)/(mg.MaxH - mg.MinH):F0}%)";
                        if (velocity > maxFlowVelocityMetersPerSecond)
                        {
                            WaterAnnotation += "\n may erode";
                        }
                    }
                    else if (velocity > maxFlowVelocityMetersPerSecond)
                    {
                        // With no depth range to express as a percentage, only the erosion note is
                        // added.
                        WaterAnnotation += " may\n   erode";
                    }
                }
                else
                {
                    // velocity is based on linear flow over the shape
                    FlowVelocityMetersPerSecond = maxFlowRate / areaOut;
                    // The percentage compares incoming flow with capacity, so 120 m³/h into a 100
                    // m³/h capacity reads "Breach (120%)". It is left off when capacity is zero.
                    WaterAnnotation = "Breach";
                    if (maxFlowRate > 0)
                    {
                        WaterAnnotation += $" ({100.0 * FlowIncomingM3PerHour / (maxFlowRate * 3600):F0}%)";
                    }
                }
                // Equality counts as eroding here, while the annotation notes above need a
                // strictly greater velocity.
                ErodesSection = FlowVelocityMetersPerSecond >= maxFlowVelocityMetersPerSecond;
            }
            else
            {
				WaterAnnotation = string.Empty;
                ErodesSection = false;
			}
			// Shapes and the cleared stale flag are set on every path that passed the flatness
			// check.
			WaterShapes = heldWaterShapes;
            BreachShapes = breachedWaterShapes;
			staleWaterSolution = false;
        }

		/// <summary>
		/// This solves Manning's but only along the surface.
		/// It doesn't account for infiltration, so the usefulness is questionable.
		/// The center of the line is min, so it's subject to a lot of limits
		/// </summary>
		private (ManningGeometry? geometry, double? effectiveMaxHeight) calculateWaterFlowSections(double flowConstantB, out List<List<Point>> heldWaterShapes, out List<List<Point>> breachedWaterShapes, double maxStepMeters = 0.05)
		{
            // Fills low points of the sampled section one at a time along the prevailing-slope
            // direction. The first pool that holds the flow ends the search. Each pool that spills
            // hands its geometry to the next fill, so later pools include the earlier pool's area
            // and perimeter. Returns the last geometry (null when no low point exists) and the
            // held level (null when nothing held).
            double? effectiveMaxHeight = null;
			heldWaterShapes = new List<List<Point>>();
			breachedWaterShapes = new List<List<Point>>();
            List<Point> sampledProfile = GetLinearRepresentation(maxStepMeters);
			// A negative PrevailingSlope reverses the samples so the fill always moves towards the
			// end of the list. The slope fraction passed on is made positive, so −2 becomes 0.02.
			bool leftRightSwapped = PrevailingSlope < 0;
			if (leftRightSwapped)
				sampledProfile.Reverse();
			var perpPrevailSlope = 0.01 * (leftRightSwapped ? -PrevailingSlope : PrevailingSlope);
            var checkNIndex = 0;
            ManningGeometry? previousGeometry = null;
            ManningGeometry? newGeometry = null;
            // Scanning resumes from the breach index returned by the previous fill.
            while (hasLowPoint(sampledProfile, checkNIndex, out int iLow))
            {
                var iBreachIndex = fillAndRecordShape(sampledProfile, iLow, flowConstantB, leftRightSwapped, perpPrevailSlope, out var waterShape, out double maxAtB, out newGeometry, previousGeometry);
                if (!iBreachIndex.HasValue)
                {
                    effectiveMaxHeight = maxAtB;
                    heldWaterShapes.Add(waterShape);
                    break;
                }
                checkNIndex = iBreachIndex.Value;
                breachedWaterShapes.Add(waterShape);
                previousGeometry = newGeometry;
            }
            return (newGeometry, effectiveMaxHeight);
        }

        /// <summary>
        /// if <paramref name="leftRightSwapped"/> then you expect the points to run from +x to -x
        /// The return value of the method is the approximate "breach" point along x with -x being the left break.
        /// If it's null, it's a retained contained flow.
        /// ManningGeometry is a step function, so the actual depth might be slightly greater than that returned (max ~0.5% accurate to the solution)
        /// </summary>
        private static int? fillAndRecordShape(List<Point> sampledProfile, int at, double flowConstantB, bool leftRightSwapped, double prevailingSlopeFraction,
            out List<Point> shape, out double validFlowHeight, out ManningGeometry? newGeometry, ManningGeometry? previousGeometry = null)
        {
            // Linear X at a target Y between two points: (0, 0) and (2, 1) at Y 0.5 give X 1, and
            // a flat pair returns pt1's X.
            double interpolateXBasedOnY(double targetElevation, Point pt1, Point pt2)
            {
                double ratio = pt2.Y == pt1.Y ? 0 : ((targetElevation - pt1.Y) / (pt2.Y - pt1.Y));
                return (1 - ratio) * pt1.X + ratio * pt2.X;
            }
            // The fraction divides flowHeight below to place closing points on the prevailing
            // line.
            if (prevailingSlopeFraction < 0.0001)
            {
                prevailingSlopeFraction = 0.0001; // just make sure it doesn't divide by zero.
            }
            validFlowHeight = 0;
            List<Point> leftSide = new List<Point>();
            // The low point starts the right bank. leftSide collects points from the low point
            // outward and is reversed at the end.
            List<Point> rightSide = new List<Point>() { sampledProfile[at] };
            double flowHeight = sampledProfile[at].Y;
            double prevArea;
            double prevWetted;
            // When this pool starts above the floor of a pool that spilled into it, the earlier
            // geometry is continued from this height so its area and perimeter carry over.
            // Otherwise a new geometry starts with zero area at the low point.
            if (null != previousGeometry && flowHeight > previousGeometry.MinH)
            {
                (prevArea, prevWetted) = previousGeometry.GetGeometryAt(flowHeight);
                newGeometry = previousGeometry.StartCombinedFrom(flowHeight);
            }
            else
            {
                newGeometry = new();
                newGeometry.Add(flowHeight, 0, 0);
                prevArea = 0;
                prevWetted = 0;
            }
            double areaSum = 0, wettedSum = 0;
            int iLeft = at;
            int iRight = at;
            Point prevLeft = sampledProfile[at];
            Point latestLeft = prevLeft;
            Point prevRight = sampledProfile[at];
            Point latestRight = prevRight;
            int? iBreachIndex = null; double manningError = -1;
            // Raises the water to the next sample height on either bank and moves that bank's
            // edge, interpolating the other bank's edge at the new height. Returns iRight as the
            // breach when the right bank has no more samples or its next sample lies below the
            // current level, so the water spills on that side. Otherwise it returns null.
            int? moveToNextHighest()
            {
                int? answer = null;
                if (iRight >= sampledProfile.Count - 1 || sampledProfile[iRight + 1].Y < flowHeight)
                {
                    // Closes on the right side.
                    answer = iRight;
                }
                else
                {
                    Point prevRightPt = sampledProfile[iRight];
                    Point nextRightPt = sampledProfile[iRight + 1];
                    // Closes on the left side.
                    if (iLeft > 0 && sampledProfile[iLeft - 1].Y < flowHeight)
                    {
                        // If the left bank dips below the current level, the edge walks left
                        // across every lower sample; their lengths add to wettedSum only when no
                        // previous geometry is being combined. The water edge is then placed where
                        // the level meets the next left segment, or on the prevailing line when
                        // the samples run out.
                        while (iLeft > 0 && sampledProfile[iLeft - 1].Y < flowHeight)
                        {
                            if (previousGeometry is null || sampledProfile[iLeft - 1].Y == flowHeight)
                                wettedSum += (sampledProfile[iLeft - 1] - sampledProfile[iLeft]).Length;
                            iLeft--;
                        }
                        latestLeft = sampledProfile[iLeft];
                        if (iLeft == 0)
                        {
                            // theoretically last segment even if the prevailing line crosses it
                            leftSide.Add(new Point((leftRightSwapped ? flowHeight : -flowHeight) / prevailingSlopeFraction, flowHeight));
                        }
                        else
                        {
                            Point prevLeftPt = sampledProfile[iLeft - 1];
                            leftSide.Add(new Point(interpolateXBasedOnY(flowHeight, latestLeft, prevLeftPt), flowHeight));
                        }
                    }
                    // With the left edge at the list's start, the left side is bounded by the
                    // prevailing line, so only the right bank sets the next level. The left edge
                    // is pinned to the line's point at that height, X = ±flowHeight / slope
                    // fraction; a height of 0.1 with fraction 0.02 gives X = −5 when not swapped.
                    if (iLeft <= 0)
                    {
                        prevRight = latestRight;
                        iRight++;
                        latestRight = nextRightPt;
                        // Bank points are recorded only while the flow is not yet held; after that
                        // only the geometry keeps growing towards the spill level.
                        if (manningError < 0) rightSide.Add(nextRightPt);
                        flowHeight = latestRight.Y;

                        prevLeft = latestLeft;
                        // just to make sure it doesn't surpass, force it to remain at the closing point
                        latestLeft.X = (leftRightSwapped ? flowHeight : -flowHeight) / prevailingSlopeFraction;
                        latestLeft.Y = flowHeight;
                    }
                    else
                    {
                        Point prevLeftPt = sampledProfile[iLeft - 1];
                        Point nextLeftPt = sampledProfile[iLeft];
                        // Otherwise the lower of the next left and next right samples sets the new
                        // level, so the pool rises one sample height at a time; ties go to the
                        // right bank.
                        if (prevLeftPt.Y < nextRightPt.Y)
                        {
                            flowHeight = prevLeftPt.Y;
                            prevLeft = latestLeft;
                            iLeft--;
                            latestLeft = prevLeftPt;
                            if (manningError < 0) leftSide.Add(prevLeftPt);

                            prevRight = latestRight;
                            latestRight.X = interpolateXBasedOnY(flowHeight, prevRightPt, nextRightPt);
                            latestRight.Y = flowHeight;
                        }
                        else
                        {
                            flowHeight = nextRightPt.Y;
                            prevRight = latestRight;
                            iRight++;
                            latestRight = nextRightPt;
                            if (manningError < 0) rightSide.Add(nextRightPt);

                            prevLeft = latestLeft;
                            latestLeft.X = interpolateXBasedOnY(flowHeight, nextLeftPt, prevLeftPt);
                            latestLeft.Y = flowHeight;
                        }
                    }
                }
                return answer;
            }
            // Appends the current water edges to both sides unless a side already ends at exactly
            // that point.
            void closeWaterShape()
            {
                if (leftSide.Count == 0 || (leftSide[^1].X != latestLeft.X || leftSide[^1].Y != latestLeft.Y))
                    leftSide.Add(latestLeft);
                if (rightSide.Count == 0 || (rightSide[^1].X != latestRight.X || rightSide[^1].Y != latestRight.Y))
                    rightSide.Add(latestRight);
            }
            // Bisects between the last level that fell short (h1) and the first that met the
            // target (h2), treating area and perimeter as linear between them. It stops after 15
            // halvings or once the bracket is at most 0.005, so a 0.2 bracket takes 6 halvings. It
            // returns the upper bound h2.
            double seekForBestDepth(double h1, double a1, double p1, double h2, double a2, double p2)
            {
                for (int i = 0; i < 15 && h2 - h1 > 0.005; i++)
                {
                    double h = 0.5 * (h1 + h2);
                    double area = 0.5 * (a1 + a2);
                    double perimeter = 0.5 * (p1 + p2);
                    var error = area * area * Math.Sqrt(area) / perimeter - flowConstantB;
                    if (error < 0)
                    {
                        h1 = h;
                        a1 = area;
                        p1 = perimeter;
                    }
                    else // Be conservative with it knowing it could be wrong
                    {
                        h2 = h;
                        a2 = area;
                        p2 = perimeter;
                    }
                }
                return h2;
            }
            // i counts level steps for the loop cap and the telemetry warning after it; lastElev
            // is the level before the current step.
            int i = 0;
            double lastElev = sampledProfile[at].Y;
            while (iBreachIndex == null && i < 10000) // prevent infinite loop breach
            {
                iBreachIndex = moveToNextHighest();
                if (iBreachIndex.HasValue)
                {
                    if (manningError < 0) closeWaterShape();
                    break;
                }
                // When an earlier pool is being continued, its growth in area and perimeter
                // between the previous and the current level is added first.
                if (null != previousGeometry)
                {
                    (var incrementalArea, var incrementalWetted) = previousGeometry.GetGeometryAt(flowHeight);
                    areaSum += incrementalArea - prevArea;
                    wettedSum += incrementalWetted - prevWetted;
                    prevArea = incrementalArea;
                    prevWetted = incrementalWetted;
                }
                var areaPrevIt = areaSum;
                var wettedPrevIt = wettedSum;
                // Adds the slice between the last and the current level as a trapezoid: its height
                // times the mean water width at the two levels. Widths come out negative when the
                // list runs from +x to −x, hence the sign flip.
                areaSum += 0.5 * (flowHeight - lastElev) * (prevRight.X - prevLeft.X + latestRight.X - latestLeft.X) * (leftRightSwapped ? -1 : 1);
                // The wetted perimeter grows by the distance each bank edge moved.
                wettedSum += (prevLeft - latestLeft).Length + (prevRight - latestRight).Length;
                newGeometry.Add(flowHeight, wettedSum, areaSum);
                // manningError stays negative until the target is first met, and NaN (such as 0/0
                // while nothing is wetted yet) keeps the check running too. Once the target is met
                // the error stays non-negative, so this block completes at most once per call.
                if (manningError < 0 || double.IsNaN(manningError))
                {
                    // manning error = areaSum^2*sqrt(areaSum)/wettedSum - flowConstantB;
                    manningError = areaSum * areaSum * Math.Sqrt(areaSum) / wettedSum - flowConstantB;
                    if (manningError >= 0)
                    {
                        // The level is refined between the last step and this one. The last
                        // recorded point on each side, if it lies above that level, is moved down
                        // onto it before the shape is closed.
                        validFlowHeight = seekForBestDepth(lastElev, areaPrevIt, wettedPrevIt, flowHeight, areaSum, wettedSum);
                        var leftK = leftSide.Count - 1;
                        latestLeft.X = interpolateXBasedOnY(validFlowHeight, prevLeft, latestLeft);
                        latestLeft.Y = validFlowHeight;
                        if (leftSide.Count > 0)
                        {
                            if (leftSide[leftK].Y > validFlowHeight)
                            {
                                leftSide[leftK] = new Point(latestLeft.X, validFlowHeight);
                            }
                        }
                        var rightK = rightSide.Count - 1;
                        latestRight.X = interpolateXBasedOnY(validFlowHeight, prevRight, latestRight);
                        latestRight.Y = validFlowHeight;
                        if (rightSide.Count > 0)
                        {
                            if (rightSide[rightK].Y > validFlowHeight)
                            {
                                rightSide[rightK] = new Point(latestRight.X, validFlowHeight);
                            }
                        }
                        closeWaterShape();
                    }
                }
                i++;
                lastElev = flowHeight;
			}
            if (i == 10_000)
            {
                CommonLib.Telemetry.Warn("Manning equation solution reached maximum iterations",
                    new("Iterations", i),
                    new("BreachIndex", iBreachIndex?.ToString()??"NULL"),
                    new("ManningError", manningError),
                    new("SampleCount", sampledProfile?.Count??0));
            }
            // leftSide ran from the low point outward, so reversing it makes the outline start at
            // the left water edge. Leading left points at the same height as the next one, and
            // trailing right points at the same height as the one before, are dropped so one point
            // per bank remains at the surface.
            leftSide.Reverse();
            while (leftSide.Count >= 2 && leftSide[0].Y == leftSide[1].Y)
            {
                leftSide.RemoveAt(0);
            }
            int n = rightSide.Count - 1;
            while (rightSide.Count >= 2 && rightSide[n].Y == rightSide[n-1].Y)
            {
                --n;
            }
            // Left side then right side form one outline: left water edge, down to the low point,
            // up to the right water edge.
            for (int j = 0; j <= n; j++)
            {
                leftSide.Add(rightSide[j]);
            }
            shape = leftSide;
            // A met target means the flow is held even though the level was later raised to the
            // spill point, so null is returned and the caller stops searching.
            if (manningError >= 0)
            {
                iBreachIndex = null; // The shape is "held"
            }
            return iBreachIndex;
        }

        /// <summary>
        /// Finds the first place at or after fromOrAfter where the samples start to rise; lowIndex
        /// is the sample just before the rise. Heights 3, 2, 1, 1, 2 scanned from 0 give index 3.
        /// Returns false with lowIndex = Count when the heights never rise or fromOrAfter is out of
        /// range.
        /// </summary>
        private static bool hasLowPoint(List<Point> sampledProfile, int fromOrAfter, out int lowIndex)
        {
            bool any = false;
            lowIndex = sampledProfile.Count;
            if (fromOrAfter < sampledProfile.Count)
            {
                var fromElev = sampledProfile[fromOrAfter].Y;
                for (int i = fromOrAfter + 1; i < sampledProfile.Count; i++)
                {
                    var thisElev = sampledProfile[i].Y;
                    if (fromElev < thisElev)
                    {
                        any = true;
                        lowIndex = i - 1;
                        break;
                    }
                    fromElev = thisElev;
                }
            }
            return any;
        }


        /// <summary>
        /// Turns the section into a polyline. It starts where the left batter meets the prevailing
        /// line, passes through every node and ends where the right batter meets it. Segments
        /// between nodes that are longer than maxStepMeters in X or Y get intermediate points;
        /// keepItSimple skips this only for straight curves.
        /// </summary>
        public List<Point> GetLinearRepresentation(double maxStepMeters = 0.05, bool keepItSimple = false)
        {
            var subPoints = new List<Point>();

            void addAfterIntermediatePoints(Point firstPt, Point nextPt, bool splitCurve)
            {
                if (splitCurve)
                {
                    //Must break into more steps
                    if (Math.Abs(firstPt.Y - nextPt.Y) > maxStepMeters || Math.Abs(firstPt.X - nextPt.X) > maxStepMeters)
                    {
                        // A segment with almost no X extent is split evenly in Y, since X cannot
                        // be stepped.
                        if (Math.Abs(firstPt.X - nextPt.X) < 0.0000001)
                        {
                            //add vertical steps only
                            int N2 = (int)Math.Ceiling(Math.Abs(nextPt.Y - firstPt.Y) / maxStepMeters);
                            var deltaY = (nextPt.Y - firstPt.Y) / N2;
                            var deltaX23 = (nextPt.X - firstPt.X) / N2;
                            for (int i = 1; i < N2; i++)
                            {
                                addSubPointNoDuplicates(new Point(firstPt.X + i * deltaX23, firstPt.Y + i * deltaY));
                            }
                        }
                        else
                        {
                            // Otherwise points are spaced in X, with at least three steps, and
                            // their heights come from the curve elevation or, failing that, the
                            // batter's first value. Nodes at X 0 and 1 with a 0.25 step get points
                            // at 0.25, 0.5 and 0.75. A sample with neither value is skipped.
                            int N2 = Math.Max(3, (int)Math.Ceiling(Math.Abs(nextPt.X - firstPt.X) / maxStepMeters));
                            var deltaX22 = (nextPt.X - firstPt.X) / N2;
                            for (int i = 1; i < N2; i++)
                            {
                                var x = firstPt.X + i * deltaX22;
                                var (newPrev, _1, _2) = GetElevation(x);
                                if (newPrev is not null || _1 is not null)
                                {
                                    addSubPointNoDuplicates(new Point(x, (newPrev ?? _1).Value));
                                }
                            }
                        }
                    }
                }
                addSubPointNoDuplicates(nextPt);
            }

            // Skips a point identical to the last one, such as a batter crossing that equals the
            // first node's location.
            void addSubPointNoDuplicates(Point pt)
            {
                if (subPoints[^1].X != pt.X || subPoints[^1].Y != pt.Y)
                    subPoints.Add(pt);
            }

            // The polyline always starts at the left crossing, so subPoints is non-empty whenever
            // the [^1] lookups run. With no nodes, the right crossing lookup throws.
            Point leftCrosspoint = getWhereLeftBatterMeetsPrevailing();
            subPoints.Add(leftCrosspoint);

            if (Nodes.CountIsGreaterOrEqualTo(1))
            {
                var prevNode = Nodes[0];
                addAfterIntermediatePoints(leftCrosspoint, prevNode.Location, false);
                for (int i = 1; i < Nodes.Count; i++)
                {
                    var nextNode = Nodes[i];
                    // straight curves can always just be polylines, but other (eg Bezier) curves will need breaks
                    // Adjust this accuracy based on the screen resolution to a segment
                    var splitCurve = !(keepItSimple && prevNode.CurveRight is StraightCurve);
                    addAfterIntermediatePoints(prevNode.Location, nextNode.Location, splitCurve);
                    prevNode = nextNode;
                }
            }
            // The final segment runs from the last added point to the right crossing without
            // subdivision.
            addAfterIntermediatePoints(subPoints[^1], getWhereRightBatterMeetsPrevailing(), false);
            return subPoints;
        }

        /// <summary>
        /// Uses the same sampling and orientation as the water analysis and visits each low point
        /// in turn. Returns the lowest one's height, or null when the samples never rise.
        /// </summary>
        public double? GetLowestChannelOffset(double maxStepMeters = 0.05)
        {
            // find the middle height first
            List<Point> sampledProfile = GetLinearRepresentation(maxStepMeters);
            bool leftRightSwapped = PrevailingSlope < 0;
            if (leftRightSwapped)
                sampledProfile.Reverse();
            int checkNIndex = 0;
            int iLowest = -1;
            double lowestElevation = double.MaxValue;
            if (sampledProfile.Count > 0)
            {
                while (hasLowPoint(sampledProfile, checkNIndex, out int i))
                {
                    var elev = sampledProfile[i].Y;
                    if (elev < lowestElevation)
                    {
                        iLowest = i;
                        lowestElevation = elev;
                    }
                    // Resuming one past each low point lets the scan reach every later one.
                    checkNIndex = i + 1;
                }
            }
            if (iLowest < 0)
            {
                return null;
            }
            return sampledProfile[iLowest].Y;
        }

        /// <summary>
        /// Finds the point where a batter line from the first node meets the prevailing line y =
        /// m·x. It starts at the point on the line straight above or below the node and moves only
        /// when the batter reaches the line going left. Fill needs t &gt; m and cut needs t &lt; m,
        /// with t = −tan of the angle. A node exactly on the line takes the fill branch, and no
        /// nodes gives the default point.
        /// </summary>
        internal Point getWhereLeftBatterMeetsPrevailing()
        {
            Point leftCrosspoint;
            if (Nodes is not null && Nodes.Count > 0)
            {
                Point leftPoint = Nodes.First().Location;
                var m = -0.01 * PrevailingSlope;
                var prevY = m * leftPoint.X;
                leftCrosspoint = new Point(leftPoint.X, prevY);
                if (BatterLeft != null)
                {
                    if (leftPoint.Y >= prevY && BatterLeft.Fill > -90)
                    {
                        var t = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Fill));
                        if (t > m)
                        {
                            // Solves node.Y + t·(x − node.X) = m·x for x and places the crossing
                            // on the line there.
                            leftCrosspoint.X = (leftPoint.Y - t * leftPoint.X) / (m - t);
                            leftCrosspoint.Y = m * leftCrosspoint.X;
                        }
                    }
                    else if (leftPoint.Y <= prevY && BatterLeft.Cut < 90)
                    {
                        var t = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Cut));
                        if (t < m)
                        {
                            // For example, m 0, t −1 and a node at (−2, −1) give a crossing at x =
                            // −3, the same point EstimateCutFillRatio uses for its left cut wedge.
                            leftCrosspoint.X = (leftPoint.Y - t * leftPoint.X) / (m - t);
                            leftCrosspoint.Y = m * leftCrosspoint.X;
                        }
                    }
                }
            }
            else
            {
                leftCrosspoint = default(Point);
            }
            return leftCrosspoint;
        }

        /// <summary>
        /// Mirror of the left version for the last node, with t = +tan since the batter runs
        /// towards increasing X; fill needs t &lt; m and cut needs t &gt; m. Unlike the left
        /// version, an empty node list throws.
        /// </summary>
        internal Point getWhereRightBatterMeetsPrevailing()
        {
            Point rightCrosspoint;
            if (Nodes is not null && Nodes.Count > 0)
            {
                Point rightPoint = Nodes.Last().Location;
                var m = -0.01 * PrevailingSlope;
                var prevY = m * rightPoint.X;
                rightCrosspoint = new Point(rightPoint.X, prevY);
                if (BatterRight != null)
                {
                    if (rightPoint.Y >= prevY && BatterRight.Fill > -90)
                    {
                        var t = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Fill));
                        if (t < m)
                        {
                            rightCrosspoint.X = (rightPoint.Y - t * rightPoint.X) / (m - t);
                            rightCrosspoint.Y = m * rightCrosspoint.X;
                        }
                    }
                    else if (rightPoint.Y <= prevY && BatterRight.Cut < 90)
                    {
                        var t = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Cut));
                        if (t > m)
                        {
                            rightCrosspoint.X = (rightPoint.Y - t * rightPoint.X) / (m - t);
                            rightCrosspoint.Y = m * rightCrosspoint.X;
                        }
                    }
                }
            }
            else
            {
                throw new NullReferenceException("Cannot determine meeting location of batter without a node.");
            }
            return rightCrosspoint;
        }

        /// <summary>
        /// Clears the water shapes, the annotation and the erosion flag. With butWithOffPathNote
        /// and a positive overshoot, the annotation reports the overshoot in the chosen length
        /// units rounded up to hundredths, so 1.234 becomes 1.24. Capacity, velocity, elevation
        /// values and staleWaterSolution are left as they were.
        /// </summary>
        public void ClearHydraulicsAnnotations(bool butWithOffPathNote, double overshoot = 0)
        {
            WaterAnnotation = butWithOffPathNote && overshoot > 0 ? $"Past end\nby {Math.Ceiling(Units.Meters2ChosenLengthUnits(overshoot) * 100)/100:N2}{Units.CurrentLengthUnitAbbreviation()}"
                : string.Empty;
            WaterShapes = null;
            BreachShapes = null;
            ErodesSection = false;
        }
    }
}
