using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;

namespace MapLib.Design_Tools
{
	public class StraightCurve : ISweepCurve
	{
		public StraightCurve() { }
		/// <summary>
		/// Create a straight curve between the two nodes and set their curves
		/// </summary>
		/// <param name="parentLeft"></param>
		/// <param name="parentRight"></param>
		public StraightCurve(SweepNode parentLeft, SweepNode parentRight) : this()
		{
			ParentLeft = parentLeft;
			ParentRight = parentRight;

			if (null != ParentLeft)
			{
				ParentLeft.CurveRight = this;
			}

			if (null != ParentRight)
			{
				ParentRight.CurveLeft = this;
			}
		}

		#region ignore
		[JsonIgnore]
		public double? HandleLeftSlope { get => null; set { } }
		[JsonIgnore]
		public double? HandleRightSlope { get => null; set { }  }
		#endregion ignore

		public override double GetElevation(double x, RasterStoreFast elevations = null, Pose anchorPose = default)
		{
			if (IsValid(x) == false)
			{
				throw new ArgumentException($"X ({x}) must be between {ParentLeft.X} and {ParentRight.X}", "x");
			}

			var lowerLeft = ParentLeft.Location;
			var upperRight = ParentRight.Location;

			// For the case where the elevation is defined by the surface, retrieve the elevation from the provided raster store
			if (ParentLeft.Positioning == NodeRule.Surface && elevations != null)
			{				
				lowerLeft = ParentLeft.GetLocation(elevations?.GetElevation(anchorPose.OffsetRight(ParentLeft.X)) - anchorPose.Z);
			}

			if (ParentRight.Positioning == NodeRule.Surface && elevations != null)
			{
				ExceptionHelper.ThrowIfArgNull(elevations, nameof(elevations)); // Can only calculate a surface elevation with the surface!
				upperRight = ParentRight.GetLocation(elevations?.GetElevation(anchorPose.OffsetRight(ParentRight.X)) - anchorPose.Z);
			}			

			if (lowerLeft.X == upperRight.X)
			{
				return Math.Max(lowerLeft.Y, upperRight.Y);
			}

			return PolyLineUtils.Interpolate(lowerLeft, upperRight, ToProportional(x)).Y;
		}

		public override SweepNode Split(double x)
		{
			if (IsValid(x) == false)
			{
				throw new ArgumentException($"X must be between {ParentLeft.X} and {ParentRight.X}", "x");
			}
			// We know the location

			var newNode = new SweepNode
			{
				Location = PolyLineUtils.Interpolate(ParentLeft.Location, ParentRight.Location, ToProportional(x)),
			};

			// Split off curves
			newNode.CurveLeft = new StraightCurve
			{
				ParentLeft = ParentLeft,
				ParentRight = newNode
			};

			newNode.CurveRight = new StraightCurve
			{
				ParentLeft = newNode,
				ParentRight = ParentRight,
			};

			// Update neighbouring nodes
			ParentLeft.CurveRight = newNode.CurveLeft;
			ParentRight.CurveLeft = newNode.CurveRight;

			return newNode;
		}
	}
}
