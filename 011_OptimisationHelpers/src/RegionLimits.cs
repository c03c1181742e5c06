using System;
using System.Collections.Generic;
using System.Linq;
using NGettext.Wpf;

namespace OptimisationHelpers
{
	public class RegionLimits
	{
		public Func<int, int, bool> Region;

		//These variables have 'Upper' in the name to indicate that they're to be interpreted as positive-valued upper limits of cut or fill.
		//The expected use is that where a backwards cut or fill is permissible, it won't imply a backwards elevation change.
		private double _cutUpperM, _fillUpperM;
		//See above; this one's for heights. 'Offset' isn't really accurate because it's not necessarily a constant distance
		//above the optimised pad
		public double HeightUpperDesignOffsetM;

		public bool DirSlopeUpperP { get; set; } = true;
		public double DirSlopeLowerM = -2, DirSlopeUpperM = 2, CrossSlopeLowerM = -2, CrossSlopeUpperM = 2;

		private readonly double _pixelSizeX = 1, _pixelSizeY = 1;

		public RegionLimits() { }

		/// <param name="px">X Pixel Size</param>
		/// <param name="py">Y Pixel Size</param>
		/// <param name="reg">'Region' restricts some constraints to only match {x,y} such that reg(x,y)==true</param>
		/// <param name="buster">'GilgaiBusterP' controls whether the pad should cross Gilgai depressions, or be aligned with existing slopes</param>
		/// <param name="dirSlopeLo">'DirSlopeLowerP' is a (negative) lower bound on grade parallel to the row-processing direction</param>
		/// <param name="dirSlopeHi">'DirSlopeUpperP' is an upper bound</param>
		/// <param name="crossSlopeLo">'CrossSlopeLowerP' is a similar lower bound on grade perpendicular to the row-processing direction</param>
		/// <param name="crossSlopeHi">'CrossSlopeUpperP' is an upper bound</param>
		public RegionLimits(double px, double py, bool buster, double? dirSlopeLo, double? dirSlopeHi, double? crossSlopeLo, double? crossSlopeHi, Func<int, int, bool> reg = null)
			: this(px, py, reg, buster, dirSlopeLo, dirSlopeHi, crossSlopeLo, crossSlopeHi, null, null, null, null, null, null) { }

		/// <param name="px">X Pixel Size</param>
		/// <param name="py">Y Pixel Size</param>
		/// <param name="reg">'Region' restricts some constraints to only match {x,y} such that reg(x,y)==true</param>
		/// <param name="buster">'GilgaiBusterP' controls whether the pad should cross Gilgai depressions, or be aligned with existing slopes</param>
		/// <param name="dirSlopeLo">'DirSlopeLowerP' is a (negative) lower bound on grade parallel to the row-processing direction</param>
		/// <param name="dirSlopeHi">'DirSlopeUpperP' is an upper bound</param>
		/// <param name="crossSlopeLo">'CrossSlopeLowerP' is a similar lower bound on grade perpendicular to the row-processing direction</param>
		/// <param name="crossSlopeHi">'CrossSlopeUpperP' is an upper bound</param>
		/// <param name="cutHi">An upper limit of the magnitude of cutting</param>
		/// <param name="fillHi">An upper limit of the magnitude of filling</param>
		/// <param name="hLo"><see cref="HeightLowerM"/></param>
		/// <param name="hHi"><see cref="HeightUpperM"/></param>
		public RegionLimits(double px, double py, bool buster, double? dirSlopeLo, double? dirSlopeHi, double? crossSlopeLo, double? crossSlopeHi, double? cutHi, double? fillHi, double? hLo = null, double? hHi = null, Func<int, int, bool> reg = null)
			: this(px, py, reg, buster, dirSlopeLo, dirSlopeHi, crossSlopeLo, crossSlopeHi, cutHi, fillHi, hLo, hHi, null, null, 0, 0) { }

		/// <param name="px">X Pixel Size</param>
		/// <param name="py">Y Pixel Size</param>
		/// <param name="reg">'Region' restricts some constraints to only match {x,y} such that reg(x,y)==true</param>
		/// <param name="buster">'GilgaiBusterP' controls whether the pad should cross Gilgai depressions, or be aligned with existing slopes</param>
		/// <param name="dirSlopeLo">'DirSlopeLowerP' is a (negative) lower bound on grade parallel to the row-processing direction</param>
		/// <param name="dirSlopeHi">'DirSlopeUpperP' is an upper bound</param>
		/// <param name="crossSlopeLo">'CrossSlopeLowerP' is a similar lower bound on grade perpendicular to the row-processing direction</param>
		/// <param name="crossSlopeHi">'CrossSlopeUpperP' is an upper bound</param>
		/// <param name="cutHi">An upper limit of the magnitude of cutting</param>
		/// <param name="fillHi">An upper limit of the magnitude of filling</param>
		/// <param name="fieldLo"><see cref="HeightLowerField"/></param>
		/// <param name="fieldHi"><see cref="HeightUpperField"/></param>
		/// <param name="loOffset"><see cref="HeightLowerDesignOffsetM"/></param>
		/// <param name="hiOffset"><see cref="HeightUpperDesignOffsetM"/></param>
		public RegionLimits(double px, double py, bool buster, double? dirSlopeLo, double? dirSlopeHi, double? crossSlopeLo, double? crossSlopeHi, double? cutHi, double? fillHi, Field fieldLo, Field fieldHi, double loOffset = 0, double hiOffset = 0, Func<int, int, bool> reg = null)
			:this(px, py, reg, buster, dirSlopeLo, dirSlopeHi, crossSlopeLo, crossSlopeHi, cutHi, fillHi, null, null, fieldLo, fieldHi, loOffset, hiOffset) { }

		public RegionLimits(double px, double py, Func<int, int, bool> reg, bool buster, double? dirSlopeLo,
			double? dirSlopeHi,
			double? crossSlopeLo, double? crossSlopeHi, double? cutHi, double? fillHi, double? hLo, double? hHi, Field fieldLo, Field fieldHi,
			double loOffset = 0, double hiOffset = 0)
		{
			_pixelSizeX = px;
			_pixelSizeY = py;
			Region = reg;
			GilgaiBusterP = buster;
			DirSlopeLowerPerCent = dirSlopeLo ?? 0;
			DirSlopeLowerP = dirSlopeLo != null;
			DirSlopeUpperPerCent = dirSlopeHi ?? 0;
			DirSlopeUpperP = dirSlopeHi != null;
			CrossSlopeLowerPerCent = crossSlopeLo ?? 0;
			CrossSlopeLowerP = crossSlopeLo != null;
			CrossSlopeUpperPerCent = crossSlopeHi ?? 0;
			CrossSlopeUpperP = crossSlopeHi != null;
			CutUpperM = cutHi ?? 0;
			CutP = cutHi != null;
			FillUpperM = fillHi ?? 0;
			FillP = fillHi != null;
			HeightLowerM = hLo ?? 0;
			HeightLowerP = hLo != null;
			HeightUpperM = hHi ?? 0;
			HeightUpperP = hHi != null;
			HeightLowerDesignOffsetM = loOffset;
			HeightLowerField = fieldLo;
			HeightLowerDesignP = fieldLo != null;
			HeightUpperDesignOffsetM = hiOffset;
			HeightUpperField = fieldHi;
			HeightUpperDesignP = fieldHi != null;
		}

		public bool Matches(Field field) =>
			OptimisationHub.NearlyEqual(_pixelSizeX, field.PixelSizeX, 1e-08)	&& OptimisationHub.NearlyEqual(_pixelSizeY, field.PixelSizeY, 1e-08);

		public bool CutP { get; set; }
		public double CutUpperM { get => _cutUpperM; set { CutP = true; _cutUpperM = value; } }

		public bool FillP { get; set; }
		public double FillUpperM { get => _fillUpperM; set { FillP = true; _fillUpperM = value; } }

		public bool GilgaiBusterP { get; set; }

		public bool DirSlopeLowerP { get; set; }
		public double DirSlopeLowerPerCent { get => 100 * DirSlopeLowerM / _pixelSizeY; set { DirSlopeLowerP = true; DirSlopeLowerM = 0.01 * value * _pixelSizeY; } }
		public double DirSlopeUpperPerCent { get => 100 * DirSlopeUpperM / _pixelSizeY; set { DirSlopeUpperP = true; DirSlopeUpperM = 0.01 * value * _pixelSizeY; } }

		public bool CrossSlopeLowerP { get; set; }
		public double CrossSlopeLowerPerCent { get => 100 * CrossSlopeLowerM / _pixelSizeX; set { CrossSlopeLowerP = true; CrossSlopeLowerM = 0.01 * value * _pixelSizeX; } }
		public bool CrossSlopeUpperP { get; set; }
		public double CrossSlopeUpperPerCent { get => 100 * CrossSlopeUpperM / _pixelSizeX; set { CrossSlopeUpperP = true; CrossSlopeUpperM = 0.01 * value * _pixelSizeX; } }

		//Only need to declare elevations relative to initial dem, since this is used to impose caps on them
		public bool HeightLowerP { get; set; }

		public double HeightLowerM { get; set; }
		public bool HeightLowerDesignP { get; set; }
		public double HeightLowerDesignOffsetM { get; set; }
		public Field HeightLowerField { get; set; }
		public bool HeightUpperP { get; set; }
		public double HeightUpperM { get; set; }
		public bool HeightUpperDesignP { get; set; }
		public Field HeightUpperField { get; set; }

		public bool ShouldForceDrainage => (DirSlopeLowerP && DirSlopeLowerM >= 0)
		                                   || (DirSlopeUpperP && DirSlopeUpperM <= 0)
		                                   || (CrossSlopeLowerP && CrossSlopeLowerM >= 0)
		                                   || (CrossSlopeUpperP && CrossSlopeUpperM <= 0);

		public bool Validate(ref List<ConstraintClashException> errors)
		{
			//Report anything obviously wrong before attempting optimisation for efficiency
			var cutPositive = !CutP || CutUpperM >= 0;
			if (!cutPositive && !errors.Any(ex => ex.ConstraintTypes == ConstraintType.MaxCut))
				errors.Add(new ConstraintClashException(Translation._("Cut Upper Limit cannot be negative"), ConstraintType.MaxCut));

			var fillPositive = !FillP || FillUpperM >= 0;
			if (!fillPositive && !errors.Any(ex => ex.ConstraintTypes == ConstraintType.MaxFill))
				errors.Add(new ConstraintClashException(Translation._("Fill Upper Limit cannot be negative"), ConstraintType.MaxFill));

			var dirSlopeLopositive = true;
			var crossSlopeLopositive = true;
			if (GilgaiBusterP)
			{
				dirSlopeLopositive = !DirSlopeLowerP || DirSlopeLowerM > 0;
				if (!dirSlopeLopositive && !errors.Any(ex => ex.ConstraintTypes == (ConstraintType.DirSlopeLB | ConstraintType.GilgaiBusting)))
					errors.Add(new ConstraintClashException(Translation._("Primary slope lower limit must be positive to ensure drainage"), ConstraintType.DirSlopeLB | ConstraintType.GilgaiBusting));
				crossSlopeLopositive = !CrossSlopeLowerP || CrossSlopeLowerM > 0;
				if (!crossSlopeLopositive && !errors.Any(ex => ex.ConstraintTypes == (ConstraintType.CrossSlopeLB | ConstraintType.GilgaiBusting)))
					errors.Add(new ConstraintClashException(Translation._("Secondary slope lower limit must be positive to ensure drainage"), ConstraintType.CrossSlopeLB | ConstraintType.GilgaiBusting));
			}

			var dirBelowUb = !DirSlopeLowerP || !DirSlopeUpperP || DirSlopeLowerM <= DirSlopeUpperM;
			if (!dirBelowUb && !errors.Any(ex => ex.ConstraintTypes == (ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB)))
				errors.Add(new ConstraintClashException(Translation._("Primary slope lower limit must be below upper limit"), ConstraintType.DirSlopeUB | ConstraintType.DirSlopeLB));

			var crossBelowUb = !CrossSlopeLowerP || !CrossSlopeUpperP || CrossSlopeLowerM <= CrossSlopeUpperM;
			if (!crossBelowUb && !errors.Any(ex => ex.ConstraintTypes == (ConstraintType.CrossSlopeLB | ConstraintType.CrossSlopeUB)))
				errors.Add(new ConstraintClashException(Translation._("Secondary slope lower limit must be below upper limit"), ConstraintType.CrossSlopeLB | ConstraintType.CrossSlopeUB));

			var hBelowUb = !HeightLowerP || !HeightUpperP || HeightLowerM <= HeightUpperM;
			if(!hBelowUb)
				if (!errors.Any(ex => ex.ConstraintTypes == (ConstraintType.HeightLB | ConstraintType.HeightUB)))
					errors.Add(new ConstraintClashException(Translation._("Lower elevation limit must be below upper limit"), ConstraintType.HeightLB | ConstraintType.HeightUB));

			var dhBelowDUb = HeightLowerField == null || HeightUpperField == null || HeightLowerField.IsBelowInRegion(HeightUpperField, Region);
			if (!dhBelowDUb)
				if (!errors.Any(ex => ex.ConstraintTypes == (ConstraintType.DesignLB | ConstraintType.DesignUB)))
					errors.Add(new ConstraintClashException(Translation._("Lower design limit must be below upper design limit"), ConstraintType.DesignLB | ConstraintType.DesignUB));

			return cutPositive & fillPositive & dirSlopeLopositive & crossSlopeLopositive & dirBelowUb & crossBelowUb & hBelowUb & dhBelowDUb;
		}
	}
}
