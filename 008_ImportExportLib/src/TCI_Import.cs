/*
 * Converts a saved project control file into an ImportResults bundle of rasters, point layers and
 * markers so it can be merged with the data already loaded. ImportInternal loads the serialised
 * project variables, agrees a UTM zone with the shared UtmManager inherited from ImportBase, and
 * then maps each kind of stored feature to its matching layer type. If the file's zone still
 * differs from the active one afterwards, every produced raster, point list and marker is
 * reprojected into the active zone before the result is returned.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.Models;
using ImportExportLib.TCISaveFormat;
using MapLib;

using NGettext;
using NGettext.Wpf;

namespace ImportExportLib
{
public class TCI_Import : ImportBase, IImportSingleFile
{
	public TCI_Import() : base(() => "SOLRORA Control File".__(), "TCI", false, true, true, true) { }
	public static string DefaultFileDialogFilter => "TCI files (*" + DefaultExtension + ")|*" + DefaultExtension;
	public string FileDialogFilter => DefaultFileDialogFilter;
	public string Extension => DefaultExtension;
	public static string DefaultExtension = ".tci";
	public override string Description
	{
		get
		{
			var ret = "A control file used by SOLRORA Vellezo, SOLRORA Ditch, SOLRORA Survey, SOLRORA Levee, etc.".__();
			if (CommonLib.HelperCode.SolroraSoftwareNamesHelpers.IsVellezoVariant(GlobalProperties.ApplicationName))
			{
				ret += " " + "Use to merge different projects together. If you wish to load a project you're in the wrong place.".__();
			}

			return ret;
		}
	}

	/// <summary>
	/// Runs synchronously and wraps its result in a completed task; a failed zone agreement ends
	/// the import before any layers are built.
	/// </summary>
	internal override Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
	{
		var data = LorvaLioProjectVariablesV2_JustWhatsSerialised.Load<LorvaLioProjectVariablesV2_JustWhatsSerialised>(path);
		// When the manager cannot adopt or accept the file's zone, the data is treated as too far
		// from what is already loaded and nothing is imported.
		if (!UtmManager.SetUTMZoneIfRequired(data.UtmZone, data.UtmNS))
		{
			return Task.FromResult(ImportResults.Error("Can't import this, it's too far away from current data".__()));
		}

		var ret = new ImportResults();
		// Rasters are set only when the current history entry has keys; otherwise ret.Rasters is
		// left as it was and the later reprojection falls back to an empty sequence.
		if (data.SurfaceRasterStoresHistory.Current?.Keys.Any() == true)
		{
			ret.Rasters = data.SurfaceRasterStoresHistory.Current.Select(r => new ImportRasterLayer { Name = r.Key.Description(), Raster = r.Value, RasterType = r.Key }).ToList();
		}

		// The list is attached to the result first, so the AddAll and Add calls below fill
		// ret.PointLayers directly.
		var layers = new List<ImportPointsLayer>();
		ret.PointLayers = layers;
		//boundaries
		if (data.Boundaries.Any())
		{
			layers.AddAll(data.Boundaries.Select(b => new ImportPointsLayer() { LineType = ImportPointsType.Boundary, Name = b.Name, Points = new List<IList<XYZPoint>>() { b.Points } }));
		}

		//linework
		if (data.Linework.Any())
		{
			layers.AddAll(data.Linework.Select(l => new ImportPointsLayer() { LineType = ImportPointsType.Linework, Name = l.Label, Points = new List<IList<XYZPoint>>() { l.Path.ToXYZPoints().ToArray() }, Color = l.LineColor }));
		}

		//contours
		if (data.ContourCollection?.Contours?.Any() == true)
		{
			// Each contour becomes one linework layer whose points all take the contour's single
			// elevation as Z, with the contour object kept in Tag.
			layers.AddAll(data.ContourCollection?.Contours.Select(c => new ImportPointsLayer
			{
				LineType = ImportPointsType.Linework,
				Name =  "Contour {0}".__(c.Label?.LabelText!),
				Points = new List<IList<XYZPoint>> { c.Line.Select(p => new XYZPoint(p.X, p.Y, c.Elevation)).ToList() },
				Color = ImportHelpers.TCI_CONTOUR_LINE_COLOR,
				Tag = c,
			}));
		}

		//Drains
		if (data.Drains.Any())
		{
			layers.AddAll(data.Drains.Select(d => new ImportPointsLayer { LineType = ImportPointsType.Drain, Name = d.GetNameWithDrainType(), Points = new List<IList<XYZPoint>>() { d.RealPoints.ToArray() }, Color = DrainLine.DefaultDrainColour, Tag = d }));
		}

		//Regions
		if (data.PolyRegions != null && data.PolyRegions.Any())
		{
			// A region yields one layer per outline in ClumpsOutlineWithCenter, so a region split
			// into three clumps gives three layers sharing the same name and Tag.
			foreach (var region in data.PolyRegions)
			{
				foreach (var outlines in region.ClumpsOutlineWithCenter)
				{
					var outline = outlines.Item2;
					layers.Add(new ImportPointsLayer
					{
						LineType = ImportPointsType.Region,
						Name = region.Name,
						Points = new List<IList<XYZPoint>>() { outline.Select(p => new XYZPoint(p)).ToList() },
						Color = PolyRegion.RegionColour,
						Tag = region
					});
				}
			}
		}

		//Elevation Survey
		if (data.ElevationList?.Any() == true)
		{
			// All elevation points go into one layer as a single point list.
			layers.Add(
				new ImportPointsLayer { LineType = ImportPointsType.ElevationSurvey, Name = "Survey", Points = new List<IList<XYZPoint>> { data.ElevationList } });
		}

		//Markers
		if (data.PointLabels.Any())
		{
			ret.Markers = data.PointLabels.Select(m => new ImportMarkerLayer() { Name = m.Label, Position = m.Position }).ToList();
		}

		//Handle reprojection in the case where it didn't quite work
		if (data.UtmZone != UtmManager.UTMZone || data.UtmNS != UtmManager.UTMNS)
		{
			//Reproject if it didnt match
			foreach (var rasterLayer in ret.Rasters ?? Enumerable.Empty<ImportRasterLayer>())
				DotSpatial.DotSpatialHelpers.Reproject(rasterLayer.Raster, UtmManager);

			// Rasters were reprojected in place against the active manager just above; points and
			// markers need an explicit source manager built from the file's own zone and
			// hemisphere.
			var from = new UTMManager(data.UtmZone, data.UtmNS);
			var to = UtmManager;
			// Each point list is replaced by index with its reprojected result, so layers holding
			// several lists are converted list by list.
			foreach (var pointLayer in ret.PointLayers ?? Enumerable.Empty<ImportPointsLayer>())
				for (var i = 0; i < pointLayer.Points.Count; i++)
					pointLayer.Points[i] = DotSpatial.DotSpatialHelpers.Reproject(pointLayer.Points[i], from, to);

			foreach (var markerLayer in ret.Markers ?? Enumerable.Empty<ImportMarkerLayer>())
				markerLayer.Position = DotSpatial.DotSpatialHelpers.Reproject(markerLayer.Position, from, to);
		}

		// Also returned unchanged when no reprojection was needed.
		return Task.FromResult(ret);
	}
}
}
