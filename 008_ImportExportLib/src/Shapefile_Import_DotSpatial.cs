/*
 * Imports a shapefile's point, line and polygon features as point layers, and can also turn
 * polygons into cut/fill and elevation rasters. Scan opens the file first, collects the attribute
 * columns and picks ElevationColumn. ImportInternal then opens it again and hands the feature set
 * to ImportShapefile. ImportShapefile reprojects to lat/long, reads the features in parallel into
 * shared lists guarded by locks, converts the layers to UTM, and calls PolygonsToRaster when every
 * polygon carries the elevation attribute. The settings PixelSize, ElevationColumn and
 * ElevationUnits are restored from the cache on construction and cached again after each import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Topology;
using ImportExportLib.DotSpatial;
using MapLib;
using NGettext.Wpf;
using JohnDeere.UnitSystem;

namespace ImportExportLib
{
    public class Shapefile_Import_DotSpatial : ImportBase, ICanScan, IImport, IImportNeedsUserInput, ICacheable, INotifyPropertyChanged, IImportSingleFile, IImportWithPixelSize
    {
        /// <summary>
        /// File dialog filter in "label|pattern" form, exposed per instance through
        /// FileDialogFilter.
        /// </summary>
        public static string DefaultFileDialogFilter => "Shapefiles (*.shp)|*.shp";

        public Shapefile_Import_DotSpatial()
            : base(() => Translation._("Shapefile"), "Shapefile", true, false, false, true)
        {
            // Loads previously cached setting values into this instance, such as ElevationUnits,
            // which carries the Cache attribute, so the user's last choices reappear.
            CacheUtil.RestoreFromCache(this);
        }
        public static string DefaultExtension => ".shp";

        public string Extension => DefaultExtension;

        public string FileDialogFilter => DefaultFileDialogFilter;
        public override string Description => Translation._("Imports lines, polygons, and markers. Will even convert polygons to surfaces if elevation data is available.");

        /// <summary>
        /// Raster cell size passed to PolygonsToRaster. ImportShapefile rejects values at or below
        /// 0.125, NaN or infinity, but only when it is going to build rasters.
        /// </summary>
        public double PixelSize
        {
            get => _pixelSize;
            set
            {
                // An unchanged value returns early, so no PropertyChanged event is raised.
                if ( _pixelSize == value )
                 return;
                _pixelSize = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(PixelSize)));
            }
        }

        private double _pixelSize;

        /// <summary>
        /// Column name to every value seen in that column, filled by Scan with at most 20 entries,
        /// for the user to choose an elevation column from.
        /// </summary>
        public Dictionary<string, IList<object>> AdditionalDataColumns
        {
            get => _fieldForElevation;
            set
            {
                // Uses reference equality, so assigning a new dictionary with identical contents
                // still raises PropertyChanged.
                if (Equals(AdditionalDataColumns, value))
                    return;
                _fieldForElevation = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(AdditionalDataColumns)));
            }
        }
        private Dictionary<string, IList<object>> _fieldForElevation = new Dictionary<string, IList<object>>();

        /// <summary>
        /// Attribute name whose value becomes each point's Z and each polygon's raster value. Scan
        /// may overwrite it, and a blank value makes ImportShapefile return an error.
        /// </summary>
        public string ElevationColumn
        {
            get => _fieldForMessage;
            set
            {
                // Ordinal comparison, so a change of letter case alone counts as a new value and
                // raises the event.
                if (string.Equals(_fieldForMessage, value, StringComparison.Ordinal))
                    return;
                _fieldForMessage = value;

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ElevationColumn)));
            }
        }
        private string _fieldForMessage = "Elevation";

        /// <summary>
        /// Units of the values in ElevationColumn; createPointWithAddition and PolygonsToRaster
        /// convert them to meters with Units.AnyLengthUnits2Meters.
        /// </summary>
        [Cache(UscLibConstants.LengthInteropUnits, int.MaxValue)]
        public InteropLengthUnits ElevationUnits
        {
            get => _elevationUnits;
            set
            {
                if (_elevationUnits == value)
                    return;
                _elevationUnits = value;

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ElevationUnits)));
            }
        }
        private InteropLengthUnits _elevationUnits;

        /// <summary>
        /// Opens the file, reports progress, runs ImportShapefile, and then records the result on
        /// the tracker and caches the current settings.
        /// </summary>
        internal override Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            tracker.AddParameter("ElevationColumn", ElevationColumn);

            // DotSpatial's own loading progress is routed through DotSpatialProgressHandler, which
            // rewrites its messages before reporting them.
            var progressHandler = new DotSpatialProgressHandler(progressChanged.GetRescaled(0, 0));

            // The open is wrapped in RunWith.RetryIfRunsOutOfMemory, so an out-of-memory failure
            // during loading leads to another attempt.
            var shapefile = RunWith.RetryIfRunsOutOfMemory(() => Shapefile.OpenFile(path, progressHandler));

            progressChanged?.Report(0, Translation._("Reading data from {0}", shapefile.Name));

            var fileSize = new FileInfo(path).Length;

            // The threshold is 1024 * 1024 * 50 = 52,428,800 bytes; only files above that get the
            // longer message that mentions their size.
            if ( fileSize > 1024 * 1024 * 50 && progressChanged != null)
            {
                progressChanged.Report(0, Translation._("Reading data from {0}.\nIt might take a while as the file is large ({1})", shapefile.Name, fileSize.HumanReadable()));
            }

            var import = ImportShapefile(shapefile, progressChanged, cancellationToken);
            import.Filename = path;
            // Success means the result carries no error message; a thrown exception never reaches
            // this line.
            tracker.Success = string.IsNullOrEmpty(import.ErrorMessage);
            // Caching happens only after ImportShapefile has returned, so the settings used for
            // this import are remembered for the next instance.
            CacheUtil.CacheValues(this);
            return Task.FromResult(import);
        }

        /// <summary>
        /// Converts an already opened feature set into point layers and optional rasters. Errors
        /// come back as ImportResults.Error, while cancellation throws.
        /// </summary>
        public ImportResults ImportShapefile(IFeatureSet shapefile, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            if ( shapefile == null )
            {
                throw new ArgumentNullException(nameof(shapefile));
            }
            if ( string.IsNullOrWhiteSpace(ElevationColumn) )
            {
                return ImportResults.Error(Translation._("Somehow the elevation column is missing. Please select it and retry"));
            }

            // A reprojectable set is converted to the lat/long projection. Otherwise the import
            // fails only when the projection already equals lat/long and some extent bound lies
            // outside ±180 in X or ±90 in Y.
            if (shapefile.CanReproject)
            {
                RunWith.ThreadAbortingCancellation(() => shapefile.Reproject(DotSpatial.ProjectionHelpers.GetLLProjection()), cancellationToken);
            }
            else if (!(Math.Abs(shapefile.Extent.MaxX) <= 180d &&
                         Math.Abs(shapefile.Extent.MinX) <= 180d &&
                         Math.Abs(shapefile.Extent.MaxY) <= 90d &&
                         Math.Abs(shapefile.Extent.MinY) <= 90d) &&
                       shapefile.Projection == DotSpatial.ProjectionHelpers.GetLLProjection())
             return ImportResults.Error(Translation._("Unknown coordinate system"));

            cancellationToken.ThrowIfCancellationRequested();

            var resultPointsLayerLL = new List<ImportPointsLayer>();

            var polygons = new List<(ImportPointsLayer layer, IEnumerable<ShapefileAdditionalData> attributes)>();

            // Only point, line and polygon feature types continue; any other type returns an error
            // before the features are read.
            switch (shapefile.FeatureType)
            {
                case FeatureType.Point:
                case FeatureType.Line:
                case FeatureType.Polygon:
                    break;
                default:
                    return ImportResults.Error(Translation._("We have not yet implemented the feature type {0}", shapefile.FeatureType));
            }

            progressChanged?.Report(this, 0, Translation._("Loading file (this can take a while for files with 50,000+ features)"));

            // DefaultIfEmpty(null) yields one null feature for an empty set, and FeatureCount
            // turns that into 0. For example, three plain features plus one collection of four
            // geometries give 3 + 4 = 7.
            var count = RunWith.CancellationToken(() => shapefile.Features.DefaultIfEmpty(null).Sum(FeatureCount), cancellationToken);

            progressChanged?.Report(this, 0, Translation._("Reading {0:N0} features", count));

            var doneCount = 0;

            // One slot per counted geometry. Only Point geometries fill it, at the feature's
            // index, and empty slots are filtered out after the loop.
            var alldsPoints = new XYZPoint[count];

            var lineString = shapefile.Name + " " + Translation._("Line");
            var polygonString = shapefile.Name + " " + Translation._("Polygons");
            // Features are processed in parallel, so layers land in resultPointsLayerLL in no
            // fixed order. Every shared list is written only inside a lock on that list.
            Parallel.ForEach(shapefile.Features, new ParallelOptions { CancellationToken = cancellationToken }, (feature, body, index) =>
            {
                var additionalData = ShapefileAdditionalData.GetFeatureAttributes(feature);

                cancellationToken.ThrowIfCancellationRequested();
                var basicGeometries = new List<IBasicGeometry>();
                // A geometry collection is flattened, so each member is handled as its own point,
                // line or polygon with the same feature attributes.
                if (feature.BasicGeometry is GeometryCollection geoCollection)
                {
                    basicGeometries.AddRange(geoCollection.Geometries);
                }
                else
                {
                    basicGeometries.Add(feature.BasicGeometry);
                }

                foreach (var basicGeometry in basicGeometries)
                {
                    switch (basicGeometry)
                    {
                        case Point pt:
                        {
                            // Writes to the shared array are locked, like the list writes below.
                            lock(alldsPoints)
                                alldsPoints[index] = createPointWithAddition(pt.X, pt.Y, pt.Z, pt.M, additionalData, ElevationColumn, ElevationUnits);
                            break;
                        }
                        case LineString line:
                        {
                            var points = new List<XYZPoint>();
                            foreach (var coordinate in line.Coordinates)
                            {
                                // Each vertex gets the same feature attributes, so its Z comes
                                // from the elevation column when present, and otherwise from the
                                // coordinate's Z or M.
                                points.Add(createPointWithAddition(coordinate, additionalData));
                            }

                            lock (resultPointsLayerLL)
                                resultPointsLayerLL.Add(new ImportPointsLayer
                                {
                                    Points = new List<IList<XYZPoint>>() {points},
                                    Name = lineString,
                                    LineType = ImportPointsType.Linework
                                });

                            break;
                        }
                        case Polygon poly:
                        {
                            // Polygons with no non-null coordinates are skipped entirely and
                            // produce neither a linework layer nor a raster entry.
                            if (poly.Coordinates.Any(x => x != null))
                            {
                                var points = new List<XYZPoint>();

                                points.AddAll(poly.ExteriorRing.Coordinates.Select(x => createPointWithAddition(x, additionalData)));

                                for (var i = 0; i < poly.NumHoles; i++)
                                {

                                    // Holes with null or empty coordinates are skipped. For the
                                    // others, the first hole coordinate is inserted at the front
                                    // of the list and all of the hole's coordinates are appended
                                    // after the exterior ring.
                                    if (poly.Holes[i].Coordinates?.Any() != true)
                                        continue;
                                    points.Insert(0, createPointWithAddition(poly.Holes[i].Coordinates[0], additionalData));

                                    points.AddAll(poly.Holes[i].Coordinates.Select(x => createPointWithAddition(x, additionalData)));
                                }

                                ImportPointsLayer layer;
                                // The layer keeps the attributes in Tag; PolygonsToRaster later
                                // reads its raster value from there.
                                lock (resultPointsLayerLL)
                                    layer = resultPointsLayerLL.AddR(
                                        new ImportPointsLayer
                                        {
                                            Points = new List<IList<XYZPoint>>() { points.ToArray() },
                                            Name = polygonString,
                                            LineType = ImportPointsType.Linework,
                                            Tag = additionalData
                                        });

                                // Each polygon layer is paired with its attributes so the raster
                                // step can check that every polygon has the elevation column.
                                lock( polygons )
                                    polygons.Add((layer, additionalData));
                            }
                            break;
                        }
                    }

                    // Counts processed geometries rather than features, which matches how count
                    // was computed; Interlocked keeps the counter correct across threads.
                    progressChanged?.ReportWithDebouncing(this, Interlocked.Increment(ref doneCount), count, () => Translation._("Reading Feature {0:N0}/{1:N0}", doneCount, count));
                }
            });

            // All point features are merged into a single ElevationSurvey layer, with nulls from
            // unfilled slots dropped.
            if (alldsPoints.Any(x => x != null))
            {
                resultPointsLayerLL.Add(new ImportPointsLayer
                {
                    Points = new List<IList<XYZPoint>>
                    {
                        alldsPoints.Where(x => x != null).ToArray()
                    },
                    Name = shapefile.Name + " " + Translation._("Line"),
                    LineType = ImportPointsType.ElevationSurvey
                });
            }


            progressChanged?.Report(this, 100, Translation._("Finalising import"));


            resultPointsLayerLL = resultPointsLayerLL.Where(p => p != null).ToList();
            // An import in which no layer has any point sets yields an error rather than an empty
            // result.
            if (!resultPointsLayerLL.Any(r => r.Points.Any()))
            {
                return ImportResults.Error(Translation._("Couldn't find any data to import"));
            }

            cancellationToken.ThrowIfCancellationRequested();

            // All point layers, polygons included, are converted to UTM using UtmManager; the
            // rasters below take their zone from the same manager.
            var result = ImportHelpers.ConvertAllLayersToUtm(new ImportResults() { PointLayers = resultPointsLayerLL }, UtmManager, cancellationToken);

            var resultantRasters = new List<ImportRasterLayer>();
            // Rasters are built only when there are polygons and every one of them has an
            // attribute named like ElevationColumn, compared without regard to case. A single
            // polygon without it means no rasters at all.
            if (polygons.Any() && polygons.All(p => p.attributes.Any(x => ElevationColumn.Equals(x.Name, StringComparison.InvariantCultureIgnoreCase))))
            {
                if (PixelSize <= 0.125 || double.IsNaN(PixelSize) || double.IsInfinity(PixelSize))
                {
                    return ImportResults.Error(Translation._("Pixel size is invalid"), this, shapefile.Name);
                }

                    // positiveIsDeeper is true, so attribute values are negated: with feet as
                    // units, a value of 2 becomes -2 and then about -0.61 m in this cut/fill
                    // raster.
                    var resultantDepthRaster = PolygonsToRaster(polygons.Select(p => p.Item1).ToList(), ElevationColumn, PixelSize, ElevationUnits, true, null, cancellationToken);
                    resultantDepthRaster.LayerType = SurfaceLayerTypesV2.ElevationCutFill;
                    resultantDepthRaster.UTMZone = UtmManager.UTMZone;
                    resultantDepthRaster.UTMNS = UtmManager.UTMNS;

                    resultantRasters.Add(new ImportRasterLayer
                    {
                        Name = Translation._("Shapes as cut/fill"),
                        Raster = resultantDepthRaster,
                        RasterType = resultantDepthRaster.LayerType,
                    });


                    // The elevation raster is the depth grid multiplied by -1, so the -0.61 m cell
                    // above becomes 0.61 m. NullValue is passed along with the grid.
                    var resultantElevationRaster = resultantDepthRaster.Clone(GridHelpers.MultiplyGridByValueToNewGrid(resultantDepthRaster.Grid, resultantDepthRaster.NullValue, -1));
                    resultantElevationRaster.LayerType = SurfaceLayerTypesV2.NRCSRegularElevation;

                    resultantRasters.Add(new ImportRasterLayer
                    {
                        Name = Translation._("Shapes as elevation"),
                        Raster = resultantElevationRaster,
                        RasterType = resultantElevationRaster.LayerType,
                    });
            }

            // Set even when empty, so the result never carries rasters from anywhere else.
            result.Rasters = resultantRasters;

            return result;
        }

        private class DotSpatialProgressHandler : IProgressHandler
        {
            public ProgressChangedEventHandler ProgressChanged { get; }
            public DotSpatialProgressHandler( ProgressChangedEventHandler progressChanged )
            {
                ProgressChanged = progressChanged;
            }

            public void Progress(string key, int percent, string message)
            {
                // Replaces DotSpatial's "Reading from" wording with the translated "Opening file"
                // before forwarding the percent and message.
                message = message.Replace("Reading from", Translation._("Opening file"));

                ProgressChanged?.Report(percent, message);
            }
        }

        /// <summary>
        /// Number of geometries a feature contributes to the progress total and the point array
        /// size: 0 for null, the member count for a collection, and 1 otherwise.
        /// </summary>
        internal static int FeatureCount(IFeature feature)
        {
            if (feature is null)
                return 0;
            if (feature.BasicGeometry is GeometryCollection gc)
                return gc.Count;
            return 1;
        }

        /// <summary>
        /// The attribute value, matched by exact name and parsed with the invariant culture, wins
        /// and is converted to meters. Only when HasZ still reports no Z is the geometry's Z used,
        /// or M if Z is NaN. For example, Z = NaN and M = 12.5 give Z = 12.5, left unconverted.
        /// </summary>
        private static XYZPoint createPointWithAddition(double x, double y, double z, double m, IEnumerable<ShapefileAdditionalData> additionalData, string elevationColumnm, InteropLengthUnits elevationUnits)
        {
            var pt = new XYZPoint(x, y) { Tag = additionalData };
            var additionalAttributeData = additionalData.FirstOrDefault(r => r.Name == elevationColumnm);
            if ( additionalAttributeData != null )
            {
                var newVal = additionalAttributeData.Value.getDouble(System.Globalization.CultureInfo.InvariantCulture);
                if ( newVal.HasValue )
                {
                    pt.Z = Units.AnyLengthUnits2Meters(elevationUnits, newVal.Value);
                }
            }
            if (!pt.HasZ)
            {
                if (!double.IsNaN(z) || !double.IsNaN(m))
                {
                    pt.Z = !double.IsNaN(z) ? z : m;
                }
            }

            return pt;
        }

        /// <summary>
        /// Makes a raster from polygons: 1) Get the extent of all the polygons
        /// 2) Create a raster of the same extent with the given pixel size
        /// 3) Set the cells within each polygon to the polygon's attribute value in meters (negated when positive is deeper)
        /// </summary>
        /// <param name="pointsLayersInUtm"></param>
        /// <param name="attribute"></param>
        /// <param name="elevationUnits"></param>
        /// <param name="pixelSize"></param>
        /// <param name="positiveIsDeeper"></param>
        /// <param name="progressChanged"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static RasterStoreFast PolygonsToRaster(IEnumerable<ImportPointsLayer> pointsLayersInUtm, string attribute, double pixelSize, InteropLengthUnits elevationUnits, bool positiveIsDeeper, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            // The same sequence is enumerated several times (count, extent, fill), so callers
            // should pass a materialised collection.
            var layers = pointsLayersInUtm;
            int countPartsDone = 0;
            // Counts the layers that carry the attribute, to serve as the progress denominator.
            int countOfParts = pointsLayersInUtm.Count(layer => (layer.Tag is IEnumerable<ShapefileAdditionalData> data
             && data.Any(d => string.Equals(d.Name, attribute, StringComparison.InvariantCultureIgnoreCase))));

            // The grid covers the 2D extent of every point in every layer, including layers that
            // carry no attribute.
            var extent = layers.SelectMany(p => p.Points.SelectMany(pp => pp)).GetExtent2D();

            // The extent is passed by ref, so the helper may adjust it to fit the grid, and the
            // adjusted envelope is what the raster stores.
            var grid = GridHelpers.InitializeGridBasedonEnvelope(ref extent, new RasterStoreFast().NullValue, pixelSize);
            var resultantDepthRaster = new RasterStoreFast
            {
                Grid = grid,
                Envelope = extent,
            };
            foreach (var layer in layers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (layer.Tag is IEnumerable<ShapefileAdditionalData> additionalData)
                {
                    // Layers whose attribute is missing or does not parse to a double are skipped
                    // and leave their cells at the null value.
                    if (additionalData.Where(d => string.Equals(d.Name, attribute, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault()?.Value.getDouble() is double elevation)
                    {
                        if (positiveIsDeeper)
                        {
                            elevation = -elevation;
                        }
                        elevation = Units.AnyLengthUnits2Meters(elevationUnits, elevation);
                        // Each polygon's points are flattened to 2D and closed before the cell
                        // test. Later layers overwrite cells that earlier overlapping polygons
                        // already set.
                        foreach (var gridPoint in RasterMorphs.GridPointsInPolygon(resultantDepthRaster, layer.Points.SelectMany(pp => pp).To2dPoints().ToList().ClosePolygon(), cancellationToken))
                        {
                            resultantDepthRaster[gridPoint] = elevation;
                        }
                        countPartsDone++;
                        // Integer percentage: with 3 parts, the steps are 33, 66 and then 100.
                        progressChanged?.Report(countPartsDone * 100 / countOfParts, Translation._("Constructing depth raster: {0:N0}%", countPartsDone * 100 / countOfParts));
                    }
                }
            }
            return resultantDepthRaster;
        }

        /// <summary>
        /// Instance shortcut that supplies the current ElevationColumn and ElevationUnits to the
        /// static overload.
        /// </summary>
        XYZPoint createPointWithAddition(Coordinate pt, IEnumerable<ShapefileAdditionalData> additionalData)
        {
            return createPointWithAddition(pt.X, pt.Y, pt.Z, pt.M, additionalData, ElevationColumn, ElevationUnits);
        }

        /// <summary>
        /// Reads the file's attribute columns and chooses an elevation column. It returns null on
        /// success or a message for an unsupported feature type.
        /// </summary>
        public Task<string> Scan(string path, CancellationToken cancellationToken = default)
        {
            // Seeds a "No Elevation" entry with no values, giving the user an option that matches
            // no real column.
            var columns = new Dictionary<string, IList<object>>() { { Translation._("No Elevation"), new List<object>() } };

            var shapefile = RunWith.RetryIfRunsOutOfMemory(()=>Shapefile.OpenFile(path));

            switch (shapefile.FeatureType)
            {
                case FeatureType.Point:
                case FeatureType.Line:
                case FeatureType.Polygon:
                    break;
                default:
                    return Task.FromResult(Translation._("Unsupported shapefile. We have not yet implemented the feature type {0}", shapefile.FeatureType));
            }
            foreach (var feature in shapefile.Features)
            {
                foreach (var data in ShapefileAdditionalData.GetFeatureAttributes(feature))
                {
                    if (!columns.ContainsKey(data.Name))
                    {
                        columns.Add(data.Name, new List<object>());
                    }
                    columns[data.Name].Add(data.Value);
                }
            }
            var oldOne = ElevationColumn;
            // Defaults to the first column with at least one value, which can never be the empty
            // "No Elevation" seed, falling back to "No Elevation" when none has any value.
            ElevationColumn = columns.FirstOrDefault(f => f.Value.CountIsGreaterOrEqualTo(1)).Key ?? Translation._("No Elevation");
            // The previous choice goes first, so a column the user picked before is kept whenever
            // the file has it; otherwise the first known name present wins.
            foreach (var item in new[] { oldOne, "Elevation", "Shank", "Ripper", "StarterZ", "DTC_CM", "MAP" }.Where(x => x != null))
            {
                if (columns.ContainsKey(item))
                {
                    ElevationColumn = item;
                    break;
                }
            }
            // Only the first 20 columns in the dictionary's enumeration order are exposed, each
            // with its full list of values.
            AdditionalDataColumns = columns.Take(20).ToDictionary(x => x.Key, x => x.Value);

            return Task.FromResult<string>(null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by each property setter whenever a value actually changes.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
