/*
 * Holds the whole-field limits for an earthworks optimisation, plus a list of per-region limits,
 * and checks them for obvious clashes before solving. Quantities are stored per pixel (suffix M)
 * and exposed scaled by pixel area or pixel size (suffixes V and PerCent), so the pixel sizes
 * fixed at construction govern every conversion. Each optional total or rate limit pairs a value
 * with a P flag, and writing the value through its V or PerCent property turns the flag on.
 * Validate throws on negative import or export, and gathers every other clash from itself and its
 * regions into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NGettext.Wpf;

namespace OptimisationHelpers
{
	public class DesignLimits
	{
		/// <summary>
		/// Per-pixel volumes; ImportFillV and ExportCutV read and write them scaled by pixel area.
		/// </summary>
		public double ImportFillM;
		public double ExportCutM;
		public double CutFillRatio { get; set; } = 1.2;

		public List<RegionLimits> RegionLims = new List<RegionLimits>();
		public double FillTotalUpperM;
		public double CutTotalUpperM;
		/// <summary>
		/// Stored in per-pixel form: DirRateUpperPerCent converts with pixelSizeY squared and
		/// CrossRateUpperPerCent with pixelSizeX squared.
		/// </summary>
		public double DirRateUpperM = 1;
		public double CrossRateUpperM = 1;

		public int DepthLimit { get; set; } = -10;

		public int LPSolveBranchBoundRule { get; set; } = 17445;
		public int LPSolveBranchChoice { get; set; } = 2;
		public int LPSolvePivot { get; set; } = 2081;
		public int LPSolveSimplex { get; set; } = 6;
		public int LPSolveAntiDegen { get; set; } = 37;
		public int LPSolveScaling { get; set; } = 196;

		/// <summary>
		/// Readonly and set only by the parameterised constructor; the parameterless one leaves
		/// them at 1, so V and M values coincide.
		/// </summary>
		private readonly double _pixelSizeX = 1, _pixelSizeY = 1, _pixelArea = 1;

		public double LPMIPGap { get; set; } = 1e-11;

		public DesignLimits() {}

		/// <summary>
		/// Pixel sizes are assigned first because the V and PerCent setters below scale by them.
		/// Each P flag is assigned after its setter, since the setter forces it true; a null
		/// argument thus stores 0 with the flag false. Example: px=2, py=3 and fillMax=12 give
		/// FillTotalUpperM=2 with FillTotalP true.
		/// </summary>
		public DesignLimits(double px, double py, double ratio, double? fillMax, double? cutMax, double? rowRateMax, double? crossRateMax, Field fixedPts = null, double import = 0, double export = 0)
		{
			_pixelSizeX = px;
			_pixelSizeY = py;
			_pixelArea = px * py;
			CutFillRatio = ratio;
			ImportFillV = import;
			ExportCutV = export;
			FillTotalUpperV = fillMax ?? 0;
			FillTotalP = fillMax != null;
			CutTotalUpperV = cutMax ?? 0;
			CutTotalP = cutMax != null;
			DirRateUpperPerCent = rowRateMax ?? 0;
			DirRateUpperP = rowRateMax != null;
			CrossRateUpperPerCent = crossRateMax ?? 0;
			CrossRateUpperP = crossRateMax != null;
			FixedPixels = fixedPts;
		}

		/// <summary>
		/// Pixel sizes must agree within 1e-08 with the field, with every region's own check, and
		/// with FixedPixels when it is set; an empty region list passes.
		/// </summary>
		public bool Matches(Field field) =>
			OptimisationHub.NearlyEqual(_pixelSizeX, field.PixelSizeX, 1e-08)
			&& OptimisationHub.NearlyEqual(_pixelSizeY, field.PixelSizeY, 1e-08)
			&& RegionLims.All(RL => RL.Matches(field))
			&& (FixedPixels == null
			    || (OptimisationHub.NearlyEqual(_pixelSizeX, FixedPixels.PixelSizeX, 1e-08)
			        && OptimisationHub.NearlyEqual(_pixelSizeY, FixedPixels.PixelSizeY, 1e-08)));

		public bool AnyBusting => RegionLims.Any(RL => RL.GilgaiBusterP);

		/// <summary>
		/// A region's lower slope bound counts only when it is not gilgai busting, while an upper
		/// bound always counts.
		/// </summary>
		public bool AnyDirSlopeLims => RegionLims.Any(RL => (RL.DirSlopeLowerP && !RL.GilgaiBusterP) || RL.DirSlopeUpperP);

		public bool AnyCrossSlopeLims =>	RegionLims.Any(RL => (RL.CrossSlopeLowerP && !RL.GilgaiBusterP) || RL.CrossSlopeUpperP);
		public double ImportFillV
		{
			get => ImportFillM * _pixelArea;
			set => ImportFillM = value / _pixelArea;
		}

		public double ExportCutV
		{
			get => ExportCutM * _pixelArea;
			set => ExportCutM = value / _pixelArea;
		}

		public bool FillTotalP { get; set; }
		public double FillTotalUpperV
		{
			get => FillTotalUpperM * _pixelArea;
			set { FillTotalP = true; FillTotalUpperM = value / _pixelArea; }
		}

		public bool CutTotalP { get; set; }
		public double CutTotalUpperV
		{
			get => CutTotalUpperM * _pixelArea;
			set { CutTotalP = true; CutTotalUpperM = value / _pixelArea; }
		}

		public bool ShouldForceDrainage => RegionLims.Any(RL => RL.ShouldForceDrainage);

		public bool DirRateUpperP { get; set; }
		/// <summary>
		/// Example: pixelSizeY=2 and 5 per cent store DirRateUpperM = 0.01*5*4 = 0.2; the getter
		/// gives 0.2*100/4 = 5 back.
		/// </summary>
		public double DirRateUpperPerCent
		{
			get => DirRateUpperM * 100 / (_pixelSizeY * _pixelSizeY);
			set { DirRateUpperP = true; DirRateUpperM = 0.01 * value * _pixelSizeY * _pixelSizeY; }
		}

		public bool CrossRateUpperP { get; set; }
		public double CrossRateUpperPerCent
		{
			get => CrossRateUpperM * 100 / (_pixelSizeX * _pixelSizeX);
			set { CrossRateUpperP = true; CrossRateUpperM = 0.01 * value * _pixelSizeX * _pixelSizeX; }
		}

		public Field FixedPixels { get; set; }

		public List<ConstraintClashException> Validate()
		{
			//Report anything obviously wrong before attempting optimisation
			var errors = new List<ConstraintClashException>();
			// A negative import or export is thrown at once instead of being added to the returned
			// list.
			var importPositive = ImportFillM >= 0;
			var exportPositive = ExportCutM >= 0;
			if (!exportPositive || !importPositive)
				throw new InvalidModelException(Translation._("Model setup was invalid.") + Environment.NewLine + Translation._("Please send save and details to support."));

			// The negated comparisons also reject NaN, which fails every ordered comparison.
			if (!(CutFillRatio > 0))
				errors.Add(new ConstraintClashException(Translation._("Cut/Fill Ratio must be more than zero"), ConstraintType.CutFillRatio));
			if ((FillTotalP && !(FillTotalUpperM >= 0)))
				errors.Add(new ConstraintClashException(Translation._("Fill Total Limit cannot be negative"), ConstraintType.FillTotalUB));
			if ((CutTotalP && !(CutTotalUpperM >= 0)))
				errors.Add(new ConstraintClashException(Translation._("Cut Total Limit cannot be negative"), ConstraintType.CutTotalUB));
			var dirRatePositive = !DirRateUpperP || DirRateUpperM >= 0;
			var crossRatePositive = !CrossRateUpperP || CrossRateUpperM >= 0;
			// A negative rate in either direction yields one error tagged DirRateUB.
			if (!(dirRatePositive && crossRatePositive))
				errors.Add(new ConstraintClashException(Translation._("Slope Change Rate Limit cannot be negative"), ConstraintType.DirRateUB));

			// Regions append to the same list through ref; the bool result of All is discarded.
			RegionLims?.All(RL => RL.Validate(ref errors));

			return errors;
		}
	}

	/// <summary>
	/// Carries the ConstraintType flags involved, which may be ORed together, such as DirSlopeLB |
	/// GilgaiBusting from RegionLimits.Validate.
	/// </summary>
	public class ConstraintClashException : Exception
	{
		public ConstraintType ConstraintTypes;

		public ConstraintClashException() {}
		public ConstraintClashException(string message, ConstraintType types) : base(message) { ConstraintTypes = types; }
	}

	public class InvalidModelException : Exception
	{
		public InvalidModelException() { }
		public InvalidModelException(string message) : base(message) { }
	}
}
