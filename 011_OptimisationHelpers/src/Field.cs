using System;
using System.Collections.Generic;

namespace OptimisationHelpers
{
	/// <summary>
	/// A grid of elevations for the optimisers: <see cref="Elevations"/>[row, col], with
	/// <see cref="NullValue"/> where a pixel has no data.
	/// </summary>
	public class Field
	{
		public double[,] Elevations { get; private set; }
		public int Rows => Elevations.GetLength(0);
		public int Cols => Elevations.GetLength(1);
		public double PixelSizeX { get; private set; }
		public double PixelSizeY { get; private set; }
		public double NullValue { get; private set; }

		public double? this[int r, int c]
		{
			get => Elevations[r, c] == NullValue || double.IsNaN(Elevations[r, c]) ? null : Elevations[r, c];
			set => Elevations[r, c] = value ?? NullValue;
		}

		public static Field MakeFlatField(int rows, int cols, double? elevation, double pixelSizeX, double pixelSizeY, double nullValue)
		{
			var field = new Field { Elevations = new double[rows, cols], PixelSizeX = pixelSizeX, PixelSizeY = pixelSizeY, NullValue = nullValue };
			for (int r = 0; r < rows; r++)
				for (int c = 0; c < cols; c++)
					field[r, c] = elevation;
			return field;
		}

		/// <summary>True when no pixel of the region lies above the same pixel of <paramref name="upper"/>.</summary>
		public bool IsBelowInRegion(Field upper, Func<int, int, bool> region)
		{
			for (int r = 0; r < Rows; r++)
				for (int c = 0; c < Cols; c++)
					if ((region == null || region(r, c)) && this[r, c] > upper[r, c])
						return false;
			return true;
		}

		/// <summary>
		/// The cut (negative) or fill (positive) of each pixel from the solver's variables, numbered as in
		/// <paramref name="vars"/>; fixed pixels the change to their fixed elevation, pixels without data <see cref="NullValue"/>.
		/// </summary>
		public static double[,] ConstructCutFill(double[] allVars, List<(OmniVarType, int, int)> vars, Field fixedPixels, Field field)
		{
			var cutFill = new double[field.Rows, field.Cols];
			for (int r = 0; r < field.Rows; r++)
				for (int c = 0; c < field.Cols; c++)
					cutFill[r, c] = field[r, c] == null ? field.NullValue : (fixedPixels?[r, c] - field[r, c]) ?? 0;

			for (int i = 0; i < vars.Count; i++)
			{
				(OmniVarType type, int r, int c) = vars[i];
				if (type == OmniVarType.Cut)
					cutFill[r, c] -= allVars[i];
				else if (type == OmniVarType.Fill)
					cutFill[r, c] += allVars[i];
			}

			return cutFill;
		}

		/// <summary>The cut (negative) or fill (positive) at each drain point from its fill and cut variables.</summary>
		public static double[] ConstructDrainCutFill(double[] allVars)
		{
			var cutFill = new double[allVars.Length / 2];
			for (int i = 0; i < cutFill.Length; i++)
				cutFill[i] = allVars[2 * i] - allVars[2 * i + 1];
			return cutFill;
		}

		/// <summary>The change from ground to drain floor at each point: the optimum depth, deepened by the
		/// point's down variable and raised by its up variable.</summary>
		public static double[] ConstructDrainUpLow(double[] allVars, double optimumDepthM)
		{
			var change = new double[allVars.Length / 2];
			for (int i = 0; i < change.Length; i++)
				change[i] = allVars[2 * i + 1] - allVars[2 * i] - optimumDepthM;
			return change;
		}
	}
}
