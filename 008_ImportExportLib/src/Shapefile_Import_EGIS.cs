using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using EGIS.ShapeFileLib;
using ImportExportLib.Models;
using NGettext.Wpf;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ImportExportLib.ImportHelpers;
using static NGettext.Wpf.Translation;
using XYZPoint = CommonLib.HelperCode.XYZPoint;

namespace ImportExportLib
{

    public class Shapefile_Import_EGIS : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public UTMManager UtmManager { get; set; } = UTMManager.I;
        public static string DefaultFileDialogFilter => "Shapefiles (*.shp)|*.shp";
        public static string DefaultExtension => ".shp";
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public bool SupportsCancellation => true;
        public string Name => _("Shapefile (EGIS)");

        public string Description => _("Imports lines, polyons and markers from a shapefile file.");
        public Task<ImportResults> Import(string path, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            using var track = Telemetry.TrackFunction("Shapefile", "Import", cancellationToken);

            var res = ImportShapefileAsLL(path, progressChanged, cancellationToken);
            track.Success = String.IsNullOrEmpty(res.ErrorMessage);

            return Task.FromResult(ConvertAllLayersToUtm(res, UtmManager, cancellationToken));
        }

        public static ImportResults ImportShapefileAsLL(string path, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken = default)
        {
            using var sf = new ShapeFile(path);
            using var dbfReader = new DbfReader(Path.ChangeExtension(path, ".dbf"));

            switch (sf.ShapeType)
            {
                case ShapeType.Point:
                case ShapeType.MultiPoint:
                case ShapeType.PointZ:
                case ShapeType.MultiPointZ:
                case ShapeType.PointM:
                    {
                        return loadPoints(sf, dbfReader, progressChanged, cancellationToken);
                    }
                default:
                    {
                        throw new Exception("Shapefile has incorrect feature type: " + sf.ShapeType);
                    }
            }
        }

        public static ImportResults loadPoints(ShapeFile sf, DbfReader dbfReader, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken = default)
        {
            var headers = getHeaders(sf);
            var keptColumns = Enumerable.Range(0, headers.Count)
                .Where(k => headers[k].ToLower() != "longitude" && headers[k].ToLower() != "latitude")
                .ToArray();
            headers.RemoveAll(item => item.ToLower() == "longitude" || item.ToLower() == "latitude");

            int iTime = headers.FindIndex(x => x.Equals("Time", StringComparison.InvariantCultureIgnoreCase));
            int iElevation = headers.FindIndex(x => x.Equals("elevation", StringComparison.InvariantCultureIgnoreCase));
            cancellationToken.ThrowIfCancellationRequested();

            var enumerator = sf.GetShapeFileEnumerator();
            List<XYZPoint> points = new List<XYZPoint>();
            List<(XYZPoint p, PointTag rec)> pointsWithSameTime = new List<(XYZPoint p, PointTag rec)>();
            string[] prevRow = null;

            while (enumerator.MoveNext())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var allFields = dbfReader.GetFields(enumerator.CurrentShapeIndex);
                var row = keptColumns.Select(k => allFields[k]).ToArray();
                CsvUtil.TrimValues(row);

                var tag = new PointTag(headers, row);

                if (!((iTime != -1)
                    && (prevRow != null)
                    && (prevRow[iTime] == row[iTime])))
                {
                    if (pointsWithSameTime.Any())
                    {
                        points.AddRange(processPointsWithSameTime(pointsWithSameTime));
                        pointsWithSameTime.Clear();
                    }
                }

                double elevation = 0;
                bool hasElevation = false;
                if (iElevation != -1)
                {
                    hasElevation = DoubleExtensions.TryParseDoubleInvariant(row[iElevation], out elevation);
                }

                cancellationToken.ThrowIfCancellationRequested();

                foreach (var p in enumerator.Current.SelectMany(p => p)
                                   .Where(p => !p.IsEmpty))
                {
                    var point = new XYZPoint(p.X, p.Y) { Tag = tag };

                    if (hasElevation)
                    {
                        point.Z = elevation;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    pointsWithSameTime.Add((point, tag));
                }
                prevRow = row;
            }

            if (pointsWithSameTime.Any())
            {
                points.AddRange(processPointsWithSameTime(pointsWithSameTime));
            }

            return new ImportResults
            {
                PointLayers = new[]
                {
                    new ImportPointsLayer(ImportPointsType.ElevationSurvey, points)
                }
            };
        }

        private static IEnumerable<XYZPoint> processPointsWithSameTime(IList<(XYZPoint p, PointTag rec)> pointsWithSameTime)
        {
            ExceptionHelper.ThrowIfArgNull(pointsWithSameTime, nameof(pointsWithSameTime));

            if (!pointsWithSameTime.Any())
            {
                throw new ArgumentException("Must have points to aggregate");
            }
            var refRow = pointsWithSameTime.First().rec.Row;
            var headers = pointsWithSameTime.First().rec.Headings;
            var result = pointsWithSameTime.First().p;
            IList<(XYZPoint p, PointTag rec)> pointsToContinueWith = null;
            var n = 0;
            for (int i = 1; i < pointsWithSameTime.Count; ++i)
            {
                n++;
                var thisRow = refRow;
                var rowBefore = (string[])refRow.Clone();
                var otherRow = pointsWithSameTime[i].rec.Row;
                var otherPoint = pointsWithSameTime[i].p;

                for (int j = 0; j < thisRow.Length; ++j)
                {
                    if (thisRow[j].Equals(otherRow[j], StringComparison.InvariantCultureIgnoreCase)
                        || headers[j].Equals("IsoTime", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    if (DoubleExtensions.TryParseDoubleInvariant(thisRow[j], out var thisNum) &&
                        DoubleExtensions.TryParseDoubleInvariant(otherRow[j], out var otherNum))
                    {
                        thisRow[j] = (((thisNum * n) + otherNum) / (n + 1)).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        pointsToContinueWith = pointsWithSameTime.Skip(i).ToArray();
                        break;
                    }
                }

                if (pointsToContinueWith != null)
                {
                    Array.Copy(rowBefore, refRow, refRow.Length);
                    break;
                }

                result.X = ((result.X * n) + otherPoint.X) / (n + 1);
                result.Y = ((result.Y * n) + otherPoint.Y) / (n + 1);
                if (result.HasZ)
                {
                    result.Z = (result.Z * n + otherPoint.Z) / (n + 1);
                }
            }

            result.Tag = new PointTag(headers, refRow);
            yield return result;
            if (pointsToContinueWith?.Any() == true)
            {
                foreach (var item in processPointsWithSameTime(pointsToContinueWith))
                {
                    yield return item;
                }
            }
        }

        public readonly struct PointTag
        {
            public PointTag(List<string> headings, string[] row)
            {
                Headings = headings;
                Row = row;
            }

            public string[] Row { get; }
            public List<string> Headings { get; }
        }
        private static List<string> getHeaders(ShapeFile sf)
        {
            List<string> headers = new List<string>();

            foreach (DbfFieldDesc desc in sf.RenderSettings.DbfReader.DbfRecordHeader.GetFieldDescriptions())
            {
                headers.Add(desc.FieldName);
            }

            return headers;
        }

        private static XYZPoint createPoint(double x, double y, double z, double m, IEnumerable<ShapefileAdditionalData> additionalData)
        {
            var result = new XYZPoint(x, y) { Tag = additionalData };

            var elevation = additionalData.FirstOrDefault(r => r.Name == "Elevation");
            if (elevation != null)
            {
                var v = ConverterHelpers.getDouble(elevation.Value, CultureInfo.InvariantCulture);
                if (v.HasValue)
                {
                    result.Z = v.Value;
                }
            }

            if (!result.HasZ)
            {
                if (!double.IsNaN(z) || !double.IsNaN(m))
                {
                    result.Z = !double.IsNaN(z) ? z : m;
                }
            }

            return result;
        }
        [System.CodeDom.Compiler.GeneratedCode("PropertyChanged.Fody", "3.4.1.0")]
        [System.Diagnostics.DebuggerNonUserCode]
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged is null) return;
            propertyChanged(this, eventArgs);
        }
    }
}
