/*
 * Imports survey points from a delimited text file (.csv/.tsv): one point a line, with x, y and
 * an optional elevation in the projection the user selects. A header line names the columns
 * (Longitude/Easting/X, Latitude/Northing/Y, Elevation/Altitude/Height/Z, as CSV_Export writes
 * them); without one, the first three columns are x, y and z.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using ImportExportLib.Helpers;
using ImportExportLib.ReprojectionHelpers;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class CSV_Import : ImportBase, IImportSingleFile, IImportWithReprojection, INotifyPropertyChanged
    {
        public static string DefaultExtension = ".csv";
        public static string DefaultFileDialogFilter = "Comma separated file (*.csv)|*.csv|Tab separated file (*.tsv)|*.tsv";

        private SelectProjectionData projection = ImportFactory.GetProjectionSingleton();

        public CSV_Import() : base(() => _("CSV survey points"), "CSV", true, false, false, true)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public override string Description => _("Imports survey points from a CSV file with columns of x (longitude/easting), y (latitude/northing) and elevation.");

        public SelectProjectionData Projection
        {
            get => projection;
            set
            {
                if (Equals(projection, value))
                {
                    return;
                }

                projection = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Projection)));
            }
        }

        public bool SupportsUnitsReprojection => true;

        internal override async Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            var lines = (await FileHelpers.ReadAllTextAsync(path)).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return ImportResults.Error(EmptyFileMessage);
            }

            char separator = lines[0].Contains('\t') ? '\t' : lines[0].Contains(';') && !lines[0].Contains(',') ? ';' : ',';
            var first = lines[0].Split(separator).Select(c => c.Trim().Trim('"').ToLowerInvariant()).ToArray();
            int xCol = 0, yCol = 1, zCol = 2;
            bool hasHeader = !double.TryParse(first[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double _);
            if (hasHeader)
            {
                xCol = Array.FindIndex(first, c => c.StartsWith("lon") || c.StartsWith("east") || c == "x");
                yCol = Array.FindIndex(first, c => c.StartsWith("lat") || c.StartsWith("north") || c == "y");
                zCol = Array.FindIndex(first, c => c.StartsWith("elev") || c.StartsWith("alt") || c.StartsWith("height") || c == "z");
                if (xCol < 0 || yCol < 0)
                {
                    return ImportResults.Error(_("The file needs columns named longitude/easting/x and latitude/northing/y."));
                }
            }

            var points = new List<XYZPoint>();
            for (int i = hasHeader ? 1 : 0; i < lines.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var cells = lines[i].Split(separator);
                if (cells.Length <= Math.Max(xCol, yCol)
                    || !double.TryParse(cells[xCol].Trim('"', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !double.TryParse(cells[yCol].Trim('"', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    return ImportResults.Error(_("Line {0} isn't a valid point: {1}", i + 1, lines[i]));
                }

                points.Add(zCol >= 0 && zCol < cells.Length && double.TryParse(cells[zCol].Trim('"', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                    ? new XYZPoint(x, y, z)
                    : new XYZPoint(x, y));
            }

            if (!points.Any())
            {
                return ImportResults.Error(EmptyFileMessage);
            }

            var projInfo = Projection?.GetSelectedProjectionInfo(UtmManager.UTMZone, UtmManager.UTMNS, SupportsUnitsReprojection);
            if (projInfo == null)
            {
                return ImportResults.Error(_("Please specify the source projection."));
            }

            bool inZone = projInfo.IsUtm() && projInfo.Zone != null
                ? UtmManager.SetUTMZoneIfRequired(projInfo.Zone.Value, projInfo.IsSouth ? "S" : "N")
                : UtmManager.SetUTMZoneIfRequired(DotSpatialHelpers.Reproject(new Point(points.Average(p => p.X), points.Average(p => p.Y)), projInfo, ProjectionHelpers.GetLLProjection()));
            if (!inZone)
            {
                return ImportResults.Error(_("Can't import the file, it's too far away from current data."));
            }

            var utmPoints = UtmManager.Convert2Utm(points, projInfo);
            var scale = Units.LengthScaleMeters(Projection.ElevationUnits);
            foreach (var p in utmPoints.Where(p => p.HasZ))
            {
                p.Z *= scale;
            }

            return new ImportResults
            {
                PointLayers = new[] { new ImportPointsLayer(ImportPointsType.ElevationSurvey, utmPoints, Path.GetFileNameWithoutExtension(path)) }
            };
        }
    }
}
