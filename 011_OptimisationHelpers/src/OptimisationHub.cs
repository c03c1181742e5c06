/*
 * Defines the shared vocabulary of the optimiser: a flags enum naming each kind of constraint for
 * clash reports, the optimiser contract, the engine choice, the LP variable kinds, and static
 * helpers for tolerant comparison and column-name letters.
 */
using System;
using System.ComponentModel;

namespace OptimisationHelpers
{
	/// <summary>
	/// Each named constraint owns a single bit, so clashes can be reported as ORed pairs; the
	/// Description text is the display label, and DirRateUB and CrossRateUB share the same one.
	/// </summary>
	[Flags]
	public enum ConstraintType
	{
		None = 0,
		[Description("Max Cut")]
		MaxCut = 0b00000000000000001,
		[Description("Max Fill")]
		MaxFill = 0b00000000000000010,
		[Description("Total Cut")]
		CutTotalUB = 0b00000000000000100,
		[Description("Total Fill")]
		FillTotalUB = 0b00000000000001000,
		[Description("Max Primary Slope")]
		DirSlopeUB = 0b00000000000010000,
		[Description("Min Primary Slope")]
		DirSlopeLB = 0b00000000000100000,
		[Description("Min Secondary Slope")]
		CrossSlopeLB = 0b00000000001000000,
		[Description("Max Secondary Slope")]
		CrossSlopeUB = 0b00000000010000000,
		[Description("Min Elevation")]
		HeightLB = 0b00000000100000000,
		[Description("Max Elevation")]
		HeightUB = 0b00000001000000000,
		[Description("Min by Design")]
		DesignLB = 0b00000010000000000,
		[Description("Max by Design")]
		DesignUB = 0b00000100000000000,
		[Description("Slope Change Limit")]
		DirRateUB = 0b00001000000000000,
		[Description("Slope Change Limit")]
		CrossRateUB = 0b00010000000000000,
		[Description("Cut/Fill Ratio")]
		CutFillRatio = 0b00100000000000000,
		[Description("Gilgai Busting")]
		GilgaiBusting = 0b01000000000000000,
		[Description("Drain Start Bounds")]
		DrainStartB = 0b10000000000000000,
		[Description("Drain End Bounds")]
		DrainEndB = 0b100000000000000000,
		[Description("Minimum Drain Depth")]
		MinimumDepth = 0b1000000000000000000,
		[Description("Optimum Drain Depth")]
		OptimumDepth = 0b10000000000000000000,
		/// <summary>
		/// These aliases reuse existing bits, so an alias and its original compare equal and cannot
		/// be told apart in a stored value.
		/// </summary>
		CutFreeInRegion = MaxCut,
		FillFreeInRegion = MaxFill,
		RegionCutFree = HeightLB,
		RegionFillFree = HeightUB,
		RegionCutFreeDesign = DesignLB,
		RegionFillFreeDesign = DesignUB
	}

	public interface IOptimiser
	{
		/// <summary>
		/// limits is passed by ref, so an implementation can reassign the caller's instance;
		/// whether the result is optimal comes back through the out flag.
		/// </summary>
		double[,] Optimise(Field field, ref DesignLimits limits, out bool optimal, double[,] drainageHints,
			Func<int, string, bool> progressUpdater);

		void Cancel();
	}

	public enum OptimisationEngine
	{
		LpSolve,
		Clp
	}

	public enum OmniVarType
	{
		Cut, Fill, Left, Top, Right, Bottom,
		/// <summary>
		/// The aliases share values with Left to Bottom, so VarInitial maps Max to 'L', DirChangeUp
		/// to 'T', DirChangeDown to 'R' and Fixed to 'B'.
		/// </summary>
		Max = Left, DirChangeUp = Top, DirChangeDown = Right, Fixed = Bottom
	}

	public static class OptimisationHub
	{
		/// <summary>
		/// The exact-equality test comes first so equal infinities match; their difference is NaN,
		/// which fails the epsilon check.
		/// </summary>
		public static bool NearlyEqual(double a, double b, double epsilon) => a == b || Math.Abs(a - b) <= epsilon;

		/// <summary>The letter that starts an LP column name for a variable of this type.</summary>
		public static char VarInitial(OmniVarType type) => "CFLTRB"[(int) type];
	}
}
