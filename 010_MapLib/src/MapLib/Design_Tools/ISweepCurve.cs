/*
 * Base type for a curve segment linking a left and a right SweepNode, with subclasses supplying
 * the elevation lookup and splitting. JSON reading picks BezierCurveConstrained when a HandleLeft
 * property is present and StraightCurve otherwise, and the parent links are not serialized.
 * ReplaceWith swaps a new curve in between the same two nodes. Equality compares only the runtime
 * type plus both parents' positioning and location, so curves of the same type between matching
 * nodes count as equal.
 */
using CommonLib.HelperCode;
using JsonSubTypes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;

namespace MapLib.Design_Tools
{
	[JsonConverter(typeof(JsonSubtypes))]
	[JsonSubtypes.KnownSubTypeWithProperty(typeof(BezierCurveConstrained), "HandleLeft")]
	[JsonSubtypes.FallBackSubType(typeof(StraightCurve))]
	public abstract class ISweepCurve : NotifyPropertyChangedRecursive, IEquatable<ISweepCurve>
	{
		private SweepNode _parentRight;
		private SweepNode _parentLeft;

		#region properties
		/// <summary>
		/// Parent left 
		/// </summary>
		[JsonIgnore]
		public SweepNode ParentLeft
		{
			get { return _parentLeft; }
			set { setValue(ref _parentLeft, value); }
		}

		/// <summary>
		/// Parent right
		/// </summary>
		[JsonIgnore]
		public SweepNode ParentRight
		{
			get { return _parentRight; }
			set { setValue(ref _parentRight, value); }
		}
		#endregion properties

		public abstract double GetElevation(double x, RasterStoreFast elevations = null, Pose anchorPose = default);

		public abstract SweepNode Split(double x);

		public T ReplaceWith<T>(T curve) where T : ISweepCurve
		{
			curve.ParentLeft = ParentLeft;
			curve.ParentRight = ParentRight;
			// Both parents must be set. The left node's right side is deactivated and its change
			// notification suppressed while CurveRight is reassigned, then reactivated only after
			// the right node also points at the new curve.
			curve.ParentLeft.DeactivateRight();
			using (curve.ParentLeft.SuppressPropertyChangeEvents())
			{
				curve.ParentLeft.CurveRight = curve;
			}
			curve.ParentRight.CurveLeft = curve;
			curve.ParentLeft.ActivateRight();
			return curve;
		}

		#region helpers
		/// <summary>
		/// Inclusive at both ends, so each parent's own X is valid.
		/// </summary>
		protected bool IsValid(double x)
		{
			return ParentLeft.X <= x && ParentRight.X >= x;
		}

		/// <summary>
		/// Returns the <paramref name="x"/> in the space between <see cref="ParentLeft"/> and <see cref="ParentRight"/>
		/// </summary>
		/// <param name="x"></param>
		/// <returns></returns>
		protected double ToProportional(double x)
		{
			// Protect agains NaN when ParentLeft.X == ParentRight.X == X
			if (x == ParentLeft.X)
			{
				return 0;
			}
			// With parents at X 10 and 30, x = 15 gives 0.25; an x outside the span gives a value
			// outside 0..1.
			return ((x - ParentLeft.X) / (ParentRight.X - ParentLeft.X));
		}
		#endregion helpers

		#region equality
		public override bool Equals(object obj)
		{
			return Equals(obj as ISweepCurve);
		}

		public bool Equals(ISweepCurve other)
		{
			// Null-conditional access lets curves with missing parents compare, and they match
			// only when the other curve is missing the same parents.
			if (other != null
				&& this?.GetType() == other?.GetType()
				&& ParentLeft?.Positioning == other.ParentLeft?.Positioning
				&& ParentRight?.Positioning == other.ParentRight?.Positioning
				&& ParentLeft?.Location == other.ParentLeft?.Location
				&& ParentRight?.Location == other.ParentRight?.Location)
			{
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Combines the same fields that Equals compares, so equal curves hash alike.
			int hashCode = -1080728699;
			hashCode = hashCode * -1521134295 + EqualityComparer<Type>.Default.GetHashCode(GetType());
			hashCode = hashCode * -1521134295 + ParentLeft.Positioning.GetHashCode();
			hashCode = hashCode * -1521134295 + ParentRight.Positioning.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<Point>.Default.GetHashCode(ParentLeft.Location);
			hashCode = hashCode * -1521134295 + EqualityComparer<Point>.Default.GetHashCode(ParentRight.Location);
			return hashCode;
		}
		/// <summary>
		/// EqualityComparer's default routes to Equals(ISweepCurve), so == handles nulls and
		/// compares by value.
		/// </summary>
		public static bool operator ==(ISweepCurve left, ISweepCurve right) => EqualityComparer<ISweepCurve>.Default.Equals(left, right);

		public static bool operator !=(ISweepCurve left, ISweepCurve right) => !(left == right);
		#endregion equality

		protected ISweepCurve()
		{
		}
	}
}
