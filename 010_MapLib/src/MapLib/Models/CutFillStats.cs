using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static CommonLib.Telemetry;
using static NGettext.Wpf.Translation;

namespace MapLib.Models
{
	/// <summary>
	/// Used for giving cut and fill the same result, and also has results of volume subject to zero callibration
	/// </summary>
	public class CutFillStats : CommonLib.HelperCode.NotifyPropertyChanged, IEquatable<CutFillStats>
	{
		private double _area;
		private double _areaOfCut;
		private double _maxCut;
		private double _areaOfFill;
		private double _maxFill;
		private double _volumeOfCut;
		private double _volumeOfFill;
		private double _areaOfFillFudged;
		private double _volumeOfCutFudged;
		private double _areaOfCutFudged;
		private double _volumeOfFillFudged;

		/// <summary>
		/// Calculate cut/fill statistics for a given surface
		/// </summary>
		/// <param name="cutFillRaster">Raster of data points to perform cut/fill statsitics on</param>
		public static CutFillStats Calculate(RasterStoreFast cutFillRaster)
		{
			ExceptionHelper.ThrowIfArgNull(cutFillRaster, nameof(cutFillRaster), _("Cannot calculate cut/fill statistics for a null surface."));
			var zeroCalibration = cutFillRaster.ZeroCutFillRange;

			double volumeOfCut = 0;
			double areaOfCut = 0;
			double areaOfFill = 0;
			double volumeOfFill = 0;
			double volumeOfCutFudged = 0;
			double areaOfCutFudged = 0;
			double areaOfFillFudged = 0;
			double volumeOfFillFudged = 0;

			double maxArea = 0;

			double cellArea = cutFillRaster.CellArea;
			// Iterate through the topographic surface.
			var val = cutFillRaster.NullValue;

			double multiplier = 1.0;
			var maxFill = Math.Max(0.0, cutFillRaster.ZStatistics.Maximum * multiplier);
			var maxCut = Math.Min(cutFillRaster.ZStatistics.Minimum * multiplier, 0.0) * -1;

			var cutFillGrid = cutFillRaster.Grid;

			int nX = cutFillGrid.GetLength(0);
			int nY = cutFillGrid.GetLength(1);
			for (int ii = 0; ii < nX; ii++)
			{
				for (int j = 0; j < nY; j++)
				{
					if (cutFillGrid[ii, j] != val)
					{
						maxArea += cellArea;
						var z = cutFillGrid[ii, j];
						if (z < 0)
						{
							areaOfCut += cellArea; //increment the area of cut pixel
							volumeOfCut += cellArea * z * multiplier; // Join the area X depth to the existing area
							if (zeroCalibration is double calibrated)
							{
								if (z < -calibrated)
								{
									areaOfCutFudged += cellArea;
									volumeOfCutFudged += cellArea * z * multiplier;
								}
							}
						}
						else if (z > 0)
						{
							areaOfFill += cellArea; //increment the area of fill pixel
							volumeOfFill += cellArea * z * multiplier; // Join the area X depth to the existing area
							if (zeroCalibration is double calibrated)
							{
								if (z > calibrated)
								{
									areaOfFillFudged += cellArea;
									volumeOfFillFudged += cellArea * z * multiplier;
								}
							}
						}
					}
				}
			}
			return new CutFillStats
			{
				Area = maxArea,
				AreaOfCut = areaOfCut,
				AreaOfFill = areaOfFill,
				AreaOfCutFudged = zeroCalibration != null ? areaOfCutFudged : areaOfCut,
				AreaOfFillFudged = zeroCalibration != null ? areaOfFillFudged : areaOfFill,
				MaxCut = maxCut,
				MaxFill = maxFill,
				VolumeOfCut = volumeOfCut,
				VolumeOfFill = volumeOfFill,
				VolumeOfCutFudged = zeroCalibration != null ? volumeOfCutFudged : volumeOfCut,
				VolumeOfFillFudged = zeroCalibration != null ? volumeOfFillFudged : volumeOfFill
			};
		}

		public static CutFillStats CalcCutFillStats(List<RasterStoreFast> cutFillRasters)
		{
			var ret = new CutFillStats();

			foreach (var cutFillRaster in cutFillRasters)
			{
				if (cutFillRaster != null)
				{
					ret += CutFillStats.Calculate(cutFillRaster);
				}
				else
				{
					TrackException(new NullReferenceException("Want to calculate cut/fill stats for null raster in list of rasters."));
				}
			}

			return ret;
		}

		#region Properties
		/// <summary>
		/// Area of all cut/fill
		/// </summary>
		public double Area
		{
			get => _area;
			set => setValue(ref _area, value);
		}

		/// <summary>
		/// Area of cut
		/// </summary>
		public double AreaOfCut
		{
			get => _areaOfCut;
			set => setValue(ref _areaOfCut, value);
		}

		/// <summary>
		/// Area of cut (zero calibration adhered to)
		/// </summary>
		public double AreaOfCutFudged
		{
			get => _areaOfCutFudged;
			set => setValue(ref _areaOfCutFudged, value);

		}

		/// <summary>
		/// The nagative value of the deepest cut
		/// </summary>
		public double MaxCut
		{
			get => _maxCut;
			set => setValue(ref _maxCut, value);
		}

		/// <summary>
		/// Area of fill
		/// </summary>
		public double AreaOfFill
		{
			get => _areaOfFill;
			set => setValue(ref _areaOfFill, value);
		}

		/// <summary>
		/// Maximum fill
		/// </summary>
		public double MaxFill
		{
			get => _maxFill;
			set => setValue(ref _maxFill, value);
		}

		/// <summary>
		/// Area of fill (zero calibration adhered to)
		/// </summary>
		public double AreaOfFillFudged
		{
			get => _areaOfFillFudged;
			set => setValue(ref _areaOfFillFudged, value);
		}

		/// <summary>
		/// Volume of cut
		/// </summary>
		public double VolumeOfCut
		{
			get => _volumeOfCut;
			set => setValue(ref _volumeOfCut, value);
		}

		/// <summary>
		/// Volume of cut (zero calibration adhered to)
		/// </summary>
		public double VolumeOfCutFudged
		{
			get => _volumeOfCutFudged;
			set => setValue(ref _volumeOfCutFudged, value);
		}

		/// <summary>
		/// Volume of fill
		/// </summary>
		public double VolumeOfFill
		{
			get => _volumeOfFill;
			set => setValue(ref _volumeOfFill, value);
		}

		/// <summary>
		/// Volume of fill (zero calibration adhered to)
		/// </summary>
		public double VolumeOfFillFudged
		{
			get => _volumeOfFillFudged;
			set => setValue(ref _volumeOfFillFudged, value);
		}

		/// <summary>
		/// Convenience property for displaying VolumeOfCut + VolumeOfFill in a GUI text box
		/// </summary>
		public double ImportVolume { get { return VolumeOfCut + VolumeOfFill; } }

		#endregion

		#region operators
		public static CutFillStats operator +(CutFillStats c1, CutFillStats c2)
		{
			return new CutFillStats
			{
				Area = c1.Area + c2.Area,
				AreaOfCut = c1.AreaOfCut + c2.AreaOfCut,
				AreaOfCutFudged = c1.AreaOfCutFudged + c2.AreaOfCutFudged,
				MaxCut = Math.Max(c1.MaxCut, c2.MaxCut),
				AreaOfFill = c1.AreaOfFill + c2.AreaOfFill,
				AreaOfFillFudged = c1.AreaOfFillFudged + c2.AreaOfFillFudged,
				MaxFill = Math.Max(c1.MaxFill, c2.MaxFill),
				VolumeOfCut = c1.VolumeOfCut + c2.VolumeOfCut,
				VolumeOfCutFudged = c1.VolumeOfCutFudged + c2.VolumeOfCutFudged,
				VolumeOfFill = c1.VolumeOfFill + c2.VolumeOfFill,
				VolumeOfFillFudged = c1.VolumeOfFillFudged + c2.VolumeOfFillFudged
			};
		}

		public static CutFillStats operator -(CutFillStats c1, CutFillStats c2)
		{
			return new CutFillStats
			{
				Area = c1.Area - c2.Area,
				AreaOfCut = c1.AreaOfCut - c2.AreaOfCut,
				MaxCut = c1.MaxCut - c2.MaxCut,
				AreaOfFill = c1.AreaOfFill - c2.AreaOfFill,
				MaxFill = c1.MaxFill - c2.MaxFill,
				VolumeOfCut = c1.VolumeOfCut - c2.VolumeOfCut,
				VolumeOfFill = c1.VolumeOfFill - c2.VolumeOfFill
			};
		}

		public static bool operator ==(CutFillStats left, CutFillStats right)
		{
			return EqualityComparer<CutFillStats>.Default.Equals(left, right);
		}

		public static bool operator !=(CutFillStats left, CutFillStats right)
		{
			return !(left == right);
		}
		#endregion


		public override bool Equals(object obj)
		{
			return Equals(obj as CutFillStats);
		}

		public bool Equals(CutFillStats other)
		{
			return other != null &&
				   Area == other.Area &&
				   AreaOfCut == other.AreaOfCut &&
				   AreaOfCutFudged == other.AreaOfCutFudged &&
				   MaxCut == other.MaxCut &&
				   AreaOfFill == other.AreaOfFill &&
				   MaxFill == other.MaxFill &&
				   AreaOfFillFudged == other.AreaOfFillFudged &&
				   VolumeOfCut == other.VolumeOfCut &&
				   VolumeOfCutFudged == other.VolumeOfCutFudged &&
				   VolumeOfFill == other.VolumeOfFill &&
				   VolumeOfFillFudged == other.VolumeOfFillFudged;
		}

		public override int GetHashCode()
		{
			int hashCode = -175272913;
			hashCode = hashCode * -1521134295 + Area.GetHashCode();
			hashCode = hashCode * -1521134295 + AreaOfCut.GetHashCode();
			hashCode = hashCode * -1521134295 + AreaOfCutFudged.GetHashCode();
			hashCode = hashCode * -1521134295 + MaxCut.GetHashCode();
			hashCode = hashCode * -1521134295 + AreaOfFill.GetHashCode();
			hashCode = hashCode * -1521134295 + MaxFill.GetHashCode();
			hashCode = hashCode * -1521134295 + AreaOfFillFudged.GetHashCode();
			hashCode = hashCode * -1521134295 + VolumeOfCut.GetHashCode();
			hashCode = hashCode * -1521134295 + VolumeOfCutFudged.GetHashCode();
			hashCode = hashCode * -1521134295 + VolumeOfFill.GetHashCode();
			hashCode = hashCode * -1521134295 + VolumeOfFillFudged.GetHashCode();
			return hashCode;
		}
	}
}
