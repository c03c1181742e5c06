/*
 * Writes selected linework as a polygon boundary shapefile, adds upload metadata, and zips it for
 * a John Deere Operations Center upload. InvalidMessage and Export validate the selection and the
 * Client, Farm and Profile settings, which are restored from and saved to the cache.
 * CreateBoundaryAsShape converts each UTM path to latitude and longitude and stores the rings as
 * one polygon or a multipolygon. Export writes into the shared shapefile temp folder and zips that
 * whole folder, and ExportToTempFolder clears that folder before calling Export with it as the
 * destination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using JdEicHelpers;

using DotSpatial.Data;
using DotSpatial.Topology;
using NGettext.Wpf;

using JohnDeereInterface;
using ImportExportLib.Models;
using ImportExportLib.DotSpatial;
using ImportExportLib.JDAdaptHelpers.jdCalls;

using System.Diagnostics.CodeAnalysis;

namespace ImportExportLib
{
public class UploadToJD_Boundary_Export : IExportJohnDeereOperationsCenter, ICacheable
{
	//IExportJohnDeereOperationsCenter
	public JdApiCalls JDApi { get; set; }
	public JdOrganizationItem SelectedOrg { get; set; }

	/// <summary>
	/// Linework is the only supported input; rasters, guide lines, markers, images and survey
	/// points are all declined.
	/// </summary>
	public bool SupportsRasters => false;
	public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => Enumerable.Empty<SurfaceLayerTypesV2>();
	public bool SupportsLinework => true;
	public bool SupportsGuideLines => false;
	public bool SupportsMarkers => false;
	public bool SupportsImages => false;
	public bool SupportsSurvey => false;

	public virtual string Name => "John Deere Operations Center: Boundaries".__();
	public virtual string Description => "Allows uploading of guidance lines to John Deere Operations Center as boundaries. You will get prompted with where to upload after you click upload in the next step.".__();
	public virtual string RequiredDescription => "Requires a guidance line.".__();
	public virtual string FolderDialogDescription => "Export shapefile boundaries".__();

	public string Warning { get; set; }
	public string Error { get; set; }

	/// <summary>
	/// Client and Farm carry default names when nothing was cached; Profile has no default and must
	/// be set before exporting.
	/// </summary>
	[Cache("Unnamed client", 2147483647)] public string Client { get; set; }
	[Cache("Unnamed farm", 2147483647)] public string Farm { get; set; }
	[Cache] public string Profile { get; set; }

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Returns the first failing check's message, or null when the selection can be exported.
	/// </summary>
	public virtual string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
	{
		var sanityCheck = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
		if (sanityCheck != null)
			return sanityCheck;
		// A null linework argument passes this check; only an empty, non-null sequence is
		// rejected.
		if (linework != null && !linework.Any())
			return "There aren't any lines selected to be uploaded".__();
		if (!CoordsConvert.IsUtmZone(utmZone))
			return "Somehow no UTM zone was set. This is likely a developer error.".__();

		if (string.IsNullOrWhiteSpace(Profile))
			return "A profile must be set.".__();

		return null;
	}

	/// <summary>
	/// Returns false and sets Error for a missing Client, Farm or Profile, checked in that order
	/// after the shared validation.
	/// </summary>
	public virtual bool Export(string folderName, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
	{
		if (!IExportHelpers.IsValid(this, rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS))
			return false;

		if (string.IsNullOrWhiteSpace(Client))
		{
			Error = "You must select a client.".__();
			return false;
		}

		if (string.IsNullOrWhiteSpace(Farm))
		{
			Error = "You must select a farm.".__();
			return false;
		}

		if (string.IsNullOrWhiteSpace(Profile))
		{
			Error = "You must select a profile.".__();
			return false;
		}

		using (Telemetry.TrackFunction("JD", "Upload_Shapefile", token,
			("Raster count", rastersOrImages?.Count()),
			("Linework count", linework?.Count()),
			("GuidanceLines count", guidanceLines?.Count()),
			("SurveyPoints count", surveyPoints?.Count())))
		{
			// Profile names both the shapefile and the zip, so exports under the same profile
			// overwrite each other.
			var tempShapeFile = Path.Combine(GlobalProperties.ShapefileUploadTempFolder, Profile + ".shp");
			CreateBoundaryAsShape(tempShapeFile, linework, utmZone, utmNS);
			RcdHelpers.CreateMetadataForJdocUpload(tempShapeFile, Client, Farm);

			var destinationFile = Path.Combine(folderName, Profile + ".zip");
			// The zip takes everything in the temp folder, including the metadata written by
			// CreateMetadataForJdocUpload.
			using (var zip = new Ionic.Zip.ZipFile())
			{
				zip.AddDirectory(GlobalProperties.ShapefileUploadTempFolder);
				zip.Save(destinationFile);
			}

			// Settings are cached only after the zip is saved, so a failed write keeps the
			// previous cached values.
			CacheUtil.CacheValues(this);
			return File.Exists(destinationFile);
		}
	}

	/// <summary>
	/// Each linework path becomes one polygon ring of converted points, and the output is declared
	/// as regular polygon features in a latitude/longitude projection with a Layer column.
	/// </summary>
	public void CreateBoundaryAsShape(string fileName, IEnumerable<LineworkPath> boundary, int utmZone, string utmNS)
	{
		var fs = new FeatureSet(FeatureType.Polygon);
		fs.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
		fs.Projection = ProjectionHelpers.GetLLProjection();
		fs.CoordinateType = global::DotSpatial.Data.CoordinateType.Regular;
		var polys = new List<Polygon>();
		foreach (var ring in boundary)
		{
			var ringCoords = new List<Coordinate>();
			foreach (var p in ring.Path.Select(p => new System.Windows.Point(p.X, p.Y)).ToList())
			{
				// The zone string joins number and hemisphere, for example 55 and "S" give "55S".
				var latLon = CoordsConvert.ConvertUtmToLl(p, utmZone + utmNS);
				ringCoords.Add(new Coordinate(latLon.X, latLon.Y));
			}
			polys.Add(new Polygon(ringCoords));
		}

		// A single ring is saved as one polygon; any other count, including none, goes into a
		// multipolygon.
		if (polys.Count == 1)
		{
			fs.AddFeature(polys[0]);
		}
		else
		{
			var multiPoly = new MultiPolygon(polys.ToArray());
			fs.AddFeature(multiPoly);
		}
		fs.SaveAs(fileName, true);
	}

	/// <summary>
	/// Deletes the temp folder and its contents first, so only files from this export are present
	/// when Export zips it.
	/// </summary>
	public void ExportToTempFolder(IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = -1, string utmNS = null)
	{
		if (Directory.Exists(GlobalProperties.ShapefileUploadTempFolder))
			Directory.Delete(GlobalProperties.ShapefileUploadTempFolder, true);

		Export(GlobalProperties.ShapefileUploadTempFolder, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS);
	}
}
}
