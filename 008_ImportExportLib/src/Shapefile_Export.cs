/*
 * Writes linework paths to a shapefile and reports whether a set of paths can be exported that
 * way. InvalidMessage runs the shared sanity check and the UTM zone check, then sets Warning when
 * closed and open paths are mixed. Export repeats the shared validation and converts each path's
 * UTM points to latitude/longitude. It then picks one polygon or line feature type for the whole
 * set, merges every path into a single feature tagged with the output file's name, and saves it.
 * ShapefileAdditionalData turns the attribute row of a feature read from a shapefile into
 * name/value pairs.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using AgGateway.ADAPT.PluginManager;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Topology;
using DotSpatial.Topology.Utilities;
using EGIS.ShapeFileLib;
using ImportExportLib.DotSpatial;
using MapLib;
using NGettext.Wpf;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ImportExportLib
{
    /// <summary>
    /// Defines the <see cref="ShapefileAdditionalData" />
    /// </summary>
    public class ShapefileAdditionalData
    {
        /// <summary>
        /// Gets or sets the Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Value
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Get the attributes of a .shp feature
        /// </summary>
        /// <param name="currentFeature">The <see cref="IFeature"/></param>
        /// <returns>The <see cref="IEnumerable{ShapefileAdditionalData}"/></returns>
        public static IEnumerable<ShapefileAdditionalData> GetFeatureAttributes(IFeature currentFeature)
        {
            // Iterator: yields one pair per column of the table that owns the feature's row, in
            // column order and only as the caller enumerates. A table with no columns yields
            // nothing.
            int columnCount = currentFeature.DataRow.Table.Columns.Count;
            for (int i = 0; i < columnCount; i++)
            {
                DataColumn column;

                column = currentFeature.DataRow.Table.Columns[i];
                string name = column.ColumnName;
                ShapefileAdditionalData shapefileExtraParameter = new ShapefileAdditionalData
                {
                    Name = name,
                    Value = currentFeature.DataRow[column],
                };
                yield return shapefileExtraParameter;
            }
        }
    }

    /// <summary>
    /// The PropertyChanged attribute weaves change notification into the settable properties, so
    /// assigning Warning or Error raises PropertyChanged.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class Shapefile_Export : IExportSingleFile, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Static so the filter and extension can be read without an instance; the instance
        /// properties Extension and FileDialogFilter return these.
        /// </summary>
        public static string DefaultFileDialogFilter => "Shapefiles (*.shp)|*.shp";
        public static string DefaultExtension => ".shp";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Extension => DefaultExtension;

        public string FileDialogFilter => DefaultFileDialogFilter;

        public bool SupportsRasters => false;

        /// <summary>
        /// Empty, in line with SupportsRasters being false.
        /// </summary>
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => new SurfaceLayerTypesV2[] { };

        public bool SupportsLinework => true;

        public bool SupportsMarkers => false;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;
        public bool SupportsSurvey => false;

        public virtual string Name => Translation._("Shapefile");

        public virtual string Description => Translation._("A common interchange format for linework, originally developed by ESRI.");

        public string RequiredDescription => Translation._("Linework");

        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<CommonLib.HelperCode.XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // A non-blank message from the shared check is returned as is, so the UTM and mix
            // checks run only after it passes.
            var sanity = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (!String.IsNullOrWhiteSpace(sanity))
            { return sanity; }
            if (!CommonLib.HelperCode.CoordsConvert.IsUtmZone(utmZone))
            {
                return Translation._("Somehow no UTM zone was set. This is likely a developer error.");
            }
            // A path counts as closed when its first and last points are equal. With empty
            // linework both All calls are true, so no warning is set. One closed and one open path
            // make both false and set the warning.
            var hasPolygons = linework.All(L => L.Path.FirstOrDefault() == L.Path.LastOrDefault());
            var hasLines = linework.All(L => L.Path.FirstOrDefault() != L.Path.LastOrDefault());
            if (!hasPolygons && !hasLines)
            {
                // The warning is stored on the instance, not returned; the null return still lets
                // the export go ahead.
                Warning = Translation._("Shapefiles do not support a mix of polygons and lines. Will export all items as lines.");
            }
            else
            {
                Warning = null;
            }

            return null;
        }

        /// <summary>
        /// Gets or sets the Warning
        /// </summary>
        public string Warning { get; set; }

        /// <summary>
        /// Gets or sets the Error
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsTrimble
        /// </summary>
        internal bool IsTrimble { get; set; }

        /// <summary>
        /// The Export
        /// </summary>
        /// <param name="outputPath">The <see cref="string"/></param>
        /// <param name="rastersOrImages">The <see cref="IEnumerable{RasterStoreFast}"/></param>
        /// <param name="markers">The <see cref="IEnumerable{PointLabel}"/></param>
        /// <param name="linework">The <see cref="IEnumerable{LineworkPath}"/></param>
        /// <param name="guidanceLines">The <see cref="IEnumerable{LineworkPath}"/></param>
        /// <param name="surveyPoints">The <see cref="IEnumerable{XYZPoint}"/></param>
        /// <param name="utmZone">The <see cref="int"/></param>
        /// <param name="progressChanged">The <see cref="ProgressChangedEventHandler"/></param>
        /// <param name="token">The <see cref="CancellationToken"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<CommonLib.HelperCode.XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            // Invalid input ends the export with false before anything is written.
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS))
            {
                return false;
            }
            using (var tracker = CommonLib.Telemetry.TrackFunction("Shapefile", "Export", token, ("Raster count", rastersOrImages?.Count()), ("Linework count", linework?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count())))
            {
                // Polygons are used only if every path has more than one point and ends where it
                // starts. Any open or single-point path switches the whole set to lines, which is
                // how the mixed case warned about in InvalidMessage is exported. Empty linework
                // gives a polygon set with no features.
                FeatureSet fs = (linework.All(L => L.Path.Count > 1 && L.Path.FirstOrDefault() == L.Path.LastOrDefault()))
                        ? new FeatureSet(FeatureType.Polygon)
                        : new FeatureSet(FeatureType.Line);

                // Added before any feature exists, so it is column 0, which DataRow[0] fills
                // below.
                fs.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                // Points are converted to latitude/longitude below, so the file is tagged with
                // that projection and not with the UTM zone.
                fs.Projection = ImportExportLib.DotSpatial.ProjectionHelpers.GetLLProjection();
                fs.CoordinateType = global::DotSpatial.Data.CoordinateType.Regular;
                List<Coordinate> coordinates;
                var polygonsForMulti = new List<Polygon>();
                var linesForMulti = new List<LineString>();
                foreach (LineworkPath path in linework)
                {
                    coordinates = new List<Coordinate>();
                    // Each point is converted with the zone and hemisphere passed to Export, and
                    // the corrected X and Y go into the coordinate in that order.
                    foreach (System.Windows.Point point in path.Path.To2dPoints())
                    {
                        var corrected = CommonLib.HelperCode.CoordsConvert.ConvertUtmToLl(point, utmZone, utmNS);
                        coordinates.Add(new Coordinate(corrected.X, corrected.Y));
                    }
                    if (fs.FeatureType == FeatureType.Polygon)
                    {
                        // The path's last point repeats its first, so the coordinate list already
                        // forms a closed ring.
                        polygonsForMulti.Add(new Polygon(coordinates));
                    }
                    else
                    {
                        linesForMulti.Add(new LineString(coordinates));
                    }
                }
                IFeature newFeature;
                // Only one of the two lists can be filled, because every path followed the single
                // feature type of fs, so at most one feature is written. Three open paths exported
                // to fields.shp give one MultiLineString whose Layer value is "fields"; one open
                // path gives a plain LineString.
                if (linesForMulti.Count > 0)
                {
                if (linesForMulti.Count == 1)
                {
                    newFeature = fs.AddFeature(linesForMulti[0]);
                }
                else
                {
                    newFeature = fs.AddFeature(new MultiLineString(linesForMulti.ToArray()));
                }
                newFeature.DataRow.BeginEdit();
                // The Layer value is the output file name without directory or extension.
                newFeature.DataRow[0] = System.IO.Path.GetFileNameWithoutExtension(outputPath);
                newFeature.DataRow.EndEdit();
                }
                if (polygonsForMulti.Count > 0)
                {
                if (polygonsForMulti.Count == 1)
                {
                    newFeature = fs.AddFeature(polygonsForMulti[0]);
                }
                else
                {
                    newFeature = fs.AddFeature(new MultiPolygon(polygonsForMulti.ToArray()));
                }
                newFeature.DataRow.BeginEdit();
                newFeature.DataRow[0] = System.IO.Path.GetFileNameWithoutExtension(outputPath);
                newFeature.DataRow.EndEdit();
                }
                // Trimble columns are added after the features exist, and fs is replaced by the
                // returned set, which is the one saved.
                if (IsTrimble)
                {
                    fs = ShapeTrimbleHelper.AddTrimbleColumns(fs);
                }

                // The second argument lets SaveAs overwrite an existing file at outputPath.
                fs.SaveAs(outputPath, true);
            }
            return true;
        }
    }
}
