/*
 * Samples surface rasters on a rotated regular grid of points and exports the samples as CSV text
 * or as KML placemarks. The grid comes from MapLib.RasterMorphs.GetGridOfPoints, centred on a
 * raster's envelope and built from the cached cell size and angle; the instance overloads forward
 * those settings to the static versions. ToCSV samples each eligible raster at points laid out
 * over the FinalDesign raster. GetKmlFeatures instead reads points already stored in
 * PointsNonSerialised and the current rasters from the shared AppModel project state, so those
 * points must be filled before a KML export. The two rough helpers trade cell size against point
 * count.
 */
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using NGettext.Wpf;
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using BColor = System.Windows.Media.Color;
using Placemark = SharpKml.Dom.Placemark;
using Point = System.Windows.Point;
using Vector = SharpKml.Base.Vector;
using Style = SharpKml.Dom.Style;
using KmlColor = SharpKml.Base.Color32;
using BColors = System.Windows.Media.Colors;
using TopoLib;
using static NGettext.Wpf.Translation;

namespace WelveRix.Models
{
	[Serializable]
	public class ElevationGridModel : IExportToKml
	{
		[Cache]
		public ushort DecimalPlaces { get; set; }

		[Cache(100, int.MaxValue)]
		public double CellSize { get; set; }

		[Cache]
		public double AngleDegrees { get; set; }

		[Cache]
		public ElevationsGridValueMode ElevationsValueMode { get; set; }

		/// <summary>
		/// Excluded from XML serialisation; GetKmlFeatures returns null with null styles while this
		/// is null or empty.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public List<Point> PointsNonSerialised { get; set; } = null;

		#region Elevation Grid

		public List<Point> GetElevationGridPoints(RasterStoreFast raster)
		{
			return GetElevationGridPoints(raster, CellSize, AngleDegrees);
		}

		public static List<Point> GetElevationGridPoints(RasterStoreFast raster, double cellSize, double angle, uint maxCount = 100000000u)
		{
			// The grid is anchored at the centre of the raster envelope and rotated by angle;
			// maxCount defaults to 100000000 and is passed straight through.
			return MapLib.RasterMorphs.GetGridOfPoints(raster, raster.Envelope.GetCenter(), cellSize, angle, 0, 0, maxCount);
		}

		public StringBuilder ToCSV(IDictionary<SurfaceLayerTypesV2, RasterStoreFast> rasters)
		{
			return ToCSV(rasters, ElevationsValueMode, DecimalPlaces, CellSize, AngleDegrees);
		}

		public static StringBuilder ToCSV(IDictionary<SurfaceLayerTypesV2, RasterStoreFast> rasters,
			ElevationsGridValueMode elevationsValueMode, ushort decimalPlaces, double cellSize, double angleDegrees)
		{
			if (rasters is null || !rasters.Any())
			{
				throw new ArgumentException("rasters was null or empty", "rasters");
			}
			// Zone and hemisphere come from the first raster before filtering, and serve both the
			// header and the conversion of every point to latitude/longitude.
			int zone = rasters.First().Value.UTMZone;
			string NS = rasters.First().Value.UTMNS;
			// GroundObject and ThematicMap layers are dropped, so they get no column.
			rasters = rasters.Where(r => r.Key != SurfaceLayerTypesV2.GroundObject && r.Key != SurfaceLayerTypesV2.ThematicMap)
			.ToDictionary(k => k.Key, v => v.Value);
			string utm = zone + NS;
			StringBuilder str = new StringBuilder();
			// Sorting by key fixes the column order; header and rows both enumerate this same
			// dictionary, so names and values line up.
			rasters = rasters.OrderBy(r => r.Key).ToDictionary(x => x.Key, x => x.Value);
			var rasterNames = rasters.Select(raster =>
			{
				string name = _(raster.Key.Description());
				// The ActualMachine column gets no unit suffix and no mean note, matching the
				// unconverted values written for it in the rows.
				if (raster.Key == SurfaceLayerTypesV2.ActualMachine)
				{
					return name;
				}
				else
				{
					name += " (" + Units.CurrentLengthUnitAbbreviation() + ")";
				}
				if (elevationsValueMode == ElevationsGridValueMode.DemMean)
				{
					// With decimalPlaces 2 and a mean of 12.3456, the header gains "(relative
					// to:12.35)".
					name = name + " (relative to:" + raster.Value.ZStatistics.Mean.ToString("F" + decimalPlaces) + ")";
				}
				return name;
			});
			str.AppendLine(_("Latitude") + "," + _("Longitude") + "," +
				_("UTM X") + " (" + _("Zone") + " " + utm + ")," +
				_("UTM Y") + " (" + _("Zone") + " " + utm + ")," +
				string.Join(",", rasterNames));
			// Points are laid out over the FinalDesign raster only; if that key is absent the
			// dictionary indexer throws KeyNotFoundException.
			foreach (Point point in GetElevationGridPoints(rasters[SurfaceLayerTypesV2.FinalDesign], cellSize, angleDegrees))
			{
				Point ll = CoordsConvert.ConvertUtmToLl(point.X, point.Y, zone, NS);
				// Columns are latitude (ll.Y), longitude (ll.X), then the raw UTM easting and
				// northing, followed by one value per raster.
				str.AppendLine($"{ll.Y},{ll.X},{point.X},{point.Y}," +
					string.Join(",", rasters.Select(raster =>
					{
						var value = raster.Value.GetElevation(point.X, point.Y);
						if (value == null)
						{
							// A missing elevation becomes an empty cell, so every row keeps the
							// header's column count.
							return "";
						}
						else if (raster.Key == SurfaceLayerTypesV2.ActualMachine)
						{
							return value.ToString();
						}
						else
						{
							if (elevationsValueMode == ElevationsGridValueMode.DemMean)
							{
								// In DemMean mode the mean is subtracted before unit conversion,
								// so 105 m with a 100 m mean becomes 5 m, then is converted to the
								// chosen unit.
								value = value - raster.Value.ZStatistics.Mean;
							}
							var converted = Units.Meters2ChosenLengthUnits(value.Value);
							return converted.ToString("F" + decimalPlaces);
						}
					}))
				);
			}
			return str;
		}

		internal ElevationGridRedrawArgs ToElevationGridRedrawArgs()
		{
			return new ElevationGridRedrawArgs() { Data = this };
		}

		public Folder GetKmlFeatures(int startId, out List<Style> styles)
		{
			int zone = AppModel.Instance.ProjectVariables.UtmZone;
			string NS = AppModel.Instance.ProjectVariables.UtmNS;
			// Rasters of the current history entry; each is paired with a subfolder by index
			// below.
			List<RasterStoreFast> rasters = AppModel.Instance.ProjectVariables.SurfaceRasterStoresHistory.Current
				.Select(r => r.Value).ToList();

			if (PointsNonSerialised is null || !PointsNonSerialised.Any())
			{
				styles = null;
				return null;
			}

			int iconSize = 8;
			styles = new List<Style>();
			Style pointStyle = new Style()
			{
				Id = @"pointBlackStyle,",
				Label = new LabelStyle() { Color = new KmlColor(255, 255, 255, 255), Scale = iconSize / 8d * 0.6 },
				Icon = new IconStyle()
				{
					Color = new KmlColor(BColors.Black.A, BColors.Black.B, BColors.Black.G, BColors.Black.R),
					Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/pal2/icon26.png", UriKind.Absolute)),
					Scale = 0.2
				},
				Balloon = new BalloonStyle()
			};
			styles.Add(pointStyle);
			// Placemarks point at the shared style through a relative "#id" URL; the style object
			// itself reaches the caller through styles.
			Uri pointStyleUri = new Uri("#" + pointStyle.Id, UriKind.Relative);

			Folder folder = new Folder() { Name = _("Elevation Grids") };

			List<Folder> rastersFolders = rasters?.Select(raster =>
				new Folder() { Name = _(raster.RasterName + " Elevation Grid") }).ToList();
			foreach (var point in PointsNonSerialised)
			{
				Point ll = CoordsConvert.ConvertUtmToLl(point, zone, NS);
				// With rasters, each raster holding a value at the point gets a placemark named
				// with that elevation in N format; otherwise unnamed points go straight into the
				// top folder.
				if (rasters != null)
				{
					for (int i = 0; i < rasters.Count; i++)
					{
						RasterStoreFast raster = rasters[i];
						Folder rasterFolder = rastersFolders[i];
						double? elevation = raster.GetElevation(point);
						if (elevation != null)
						{
							rasterFolder.AddFeature(new Placemark() {
								Name = elevation.Value.ToString("N" + DecimalPlaces),
								Geometry = new SharpKml.Dom.Point() { Coordinate = new Vector(ll.Y, ll.X) },
								StyleUrl = pointStyleUri
							});
						}
					}
				}
				else
				{
					folder.AddFeature(new Placemark()
					{
						Geometry = new SharpKml.Dom.Point() { Coordinate = new Vector(ll.Y, ll.X) },
						StyleUrl = pointStyleUri
					});
				}
			}

			//Add non-empty folders to the folder.
			foreach (Folder rasterFolder in rastersFolders)
			{
				// Only subfolders that received at least one placemark are nested.
				if (rasterFolder.Features.Any())
				{
					folder.AddFeature(rasterFolder);
				}
			}
			return folder;
		}

		internal static ulong RoughlyEstimatePointCount(RasterStoreFast raster, double cellSize)
		{
			// Counted cells × cell area ÷ grid cell area; 10000 cells of 1 m² at cellSize 2 gives
			// 2500.
			return (ulong)(raster.ZStatistics.Count * raster.CellArea / (cellSize * cellSize));
		}

		/// <summary>
		/// Gets the cell size at which the raster holds no more than maxRoughCount points.
		/// Max Count * (Cell Size^2) = Count * Cell Area, therefore:
		/// Cell Size = root(Count * Cell Area / Max Count)
		/// </summary>
		internal static double GetMinRoughCellSize(RasterStoreFast raster, uint maxRoughCount)
		{
			// For 10000 cells of 1 m² and maxRoughCount 100 this gives sqrt(100) = 10, then
			// AtLeast applies a floor of the rounded 0.25 length value.
			return Math.Sqrt(raster.ZStatistics.Count * raster.CellArea / maxRoughCount)
				.AtLeast(CommonLib.HelperCode.Units.GetNicelyRoundedLengthUnits(0.25));
		}

		#endregion
	}

	public class ElevationGridRedrawArgs : EventArgs
	{
		public ElevationGridModel Data { get; set; }
	}
}
