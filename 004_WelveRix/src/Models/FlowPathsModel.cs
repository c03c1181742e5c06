/*
 * Computes slope and heading at grid points across surface rasters and exports them as KML track
 * placemarks. GetFlowpathsPointsAndHeading lays a rotated grid over the raster envelope centre and
 * samples the points in parallel with a square kernel sized from the cell size and slope-area
 * percentage. It keeps only points where a slope and heading could be computed. GetKmlFeatures
 * recomputes these points for every raster in the shared project's current history rather than
 * reading PointsNonSerialised, and nests one folder per raster.
 */
using CommonLib.HelperCode;
using ImportExportLib;
using MapLib;
using NGettext.Wpf;
using SharpKml.Dom;
using SharpKml.Dom.GX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BColor = System.Windows.Media.Color;
using Placemark = SharpKml.Dom.Placemark;
using Point = System.Windows.Point;
using Vector = SharpKml.Base.Vector;
using Style = SharpKml.Dom.Style;
using KmlColor = SharpKml.Base.Color32;
using BColors = System.Windows.Media.Colors;
using SharpKml.Base;
using System.Threading;
using TopoLib;
using static TopoLib.GridCalcs;
using static NGettext.Wpf.Translation;

namespace WelveRix.Models
{
	[Serializable]
	public class FlowPathsModel : IExportToKml
	{
		[Cache(90, int.MaxValue)]
		public double AngleDegress { get; set; }

		[Cache(50, int.MaxValue)]
		public double SlopeAreaPercent { get; set; }

		[Cache(100, int.MaxValue)]
		public double CellSize { get; set; }

		/// <summary>
		/// Excluded from XML serialisation; the KML export in this class computes its points afresh
		/// instead of reading this.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public List<FlowPathPoint> PointsNonSerialised { get; set; } = null;

		/// <summary>
		/// Gets all the flowpaths in raster after accounting for nans
		/// </summary>
		public static List<FlowPathPoint> GetFlowpathsPointsAndHeading(RasterStoreFast raster, double cellSize, double angleDegrees, double slopeAreaPercent, CancellationToken cancellationToken = default)
		{
			// Kernel width in raster cells is cellSize × percent / 100 divided by the raster cell
			// width, at least 3 and forced odd: cellSize 100 at 50% gives 50 m, so 2 m cells give
			// 25 (kept) and 5 m cells give 10, raised to 11.
			double area = cellSize * slopeAreaPercent / 100d;
			int kernelWidth = Math.Max(3, (int)(area / raster.CellWidth));
			// An odd width gives the kernel a centre cell on the sample point.
			if ((kernelWidth & 1) == 0) kernelWidth++;
			List<FlowPathPoint> data = new List<FlowPathPoint>();
			Point center = raster.Envelope.GetCenter();
			// Points are processed in parallel, so the result order does not follow the grid order
			// and can differ between runs.
			Parallel.ForEach(MapLib.RasterMorphs.GetGridOfPoints(raster,
				center, cellSize, angleDegrees, 0, 0), (point) =>
				{
					// Cancellation is checked per point; an exception thrown here leaves
					// Parallel.ForEach wrapped in an AggregateException.
					cancellationToken.ThrowIfCancellationRequested();

					SlopeAndHeading? s = raster.GetSlopeAndHeadingAtPoint(point, kernelWidth);

					if (s != null)
					{
						// List<T> is not thread-safe, so concurrent adds are serialised by locking
						// the list.
						lock (data)
						{
							data.Add(new FlowPathPoint(point.X, point.Y, s.Value.Heading, s.Value.Slope));
						}
					}
				});

			// A cancellation requested after the last point still throws rather than returning the
			// list.
			cancellationToken.ThrowIfCancellationRequested();

			return data;
		}

		/// <summary>
		/// Gets all the flowpaths in raster after accounting for nans
		/// </summary>
		public List<FlowPathPoint> GetFlowpathsPointsAndHeading(RasterStoreFast raster)
		{
			return GetFlowpathsPointsAndHeading(raster, CellSize, AngleDegress, SlopeAreaPercent);
		}

		public Folder GetKmlFeatures(int startId, out List<Style> styles)
		{
			int zone = AppModel.Instance.ProjectVariables.UtmZone;
			string NS = AppModel.Instance.ProjectVariables.UtmNS;
			List<RasterStoreFast> rasters = AppModel.Instance.ProjectVariables.SurfaceRasterStoresHistory.Current.Select(r => r.Value).ToList();

			int iconSize = 8;
			styles = new List<Style>();
			Style pointStyle = new Style()
			{
				Id = "flowPathsStyle",
				Label = new LabelStyle() { Color = new KmlColor(255, 255, 255, 255), Scale = iconSize / 8d * 0.6 },
				Icon = new IconStyle() { Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/shapes/track.png", UriKind.Absolute)) },
				Balloon = new BalloonStyle()
			};
			Uri pointStyleUri = new Uri("#" + pointStyle.Id, UriKind.Relative);

			Folder folder = new Folder() { Name = _("Flow Paths") };

			List<Folder> rastersFolders = rasters?.Select(raster =>
				new Folder() { Name = _(raster.RasterName + " flow paths") }).ToList();
			// Folders are matched to rasters by index, so both lists rely on the same order.
			for (int i = 0; i < rasters.Count; i++)
			{
				RasterStoreFast raster = rasters[i];
				Folder rasterFolder = rastersFolders[i];
				foreach (var point in GetFlowpathsPointsAndHeading(raster))
				{
					// The conversion uses each raster's own zone and hemisphere.
					Point ll = CoordsConvert.ConvertUtmToLl(point.X, point.Y, raster.UTMZone, raster.UTMNS);
					Track t = new Track();
					t.AddCoordinate(new Vector(ll.Y, ll.X));
					// The heading is passed as the middle component of the angle, with the other
					// two set to zero.
					t.AddAngle(new SharpKml.Base.Angle(0, point.Heading, 0));
					rasterFolder.AddFeature(new Placemark()
					{
						Name = $"Lat: {ll.Y} Lon: {ll.X}, Slope: {point.SlopePercent}% Heading: {point.Heading}°",
						Geometry = t,
						StyleUrl = pointStyleUri
					});
				}
			}


			//Add non-empty folders to the folder.
			foreach (Folder rasterFolder in rastersFolders)
			{
				if (rasterFolder.Features.Any())
				{
					folder.AddFeature(rasterFolder);
				}
			}
			// The style goes to the caller through styles; placemarks refer to it by its
			// "#flowPathsStyle" URL.
			styles.Add(pointStyle);
			return folder;
		}

		internal FlowPathsRedrawArgs ToFlowPathsRedrawArgs()
		{
			return new FlowPathsRedrawArgs() { Data = this };
		}

	}

	/// <summary>
	/// One flow-path sample holding a UTM position plus heading and slope percent, which the
	/// constructor narrows from double to float.
	/// </summary>
	public struct FlowPathPoint
	{
		public readonly double X, Y;
		public readonly float Heading;
		public readonly float SlopePercent;

		public FlowPathPoint(double x, double y, double heading, double slope)
		{
			X = x;
			Y = y;
			Heading = (float)heading;
			SlopePercent = (float)slope;
		}
	}

	public class FlowPathsRedrawArgs : EventArgs
	{
		public FlowPathsModel Data { get; set; }
	}
}
