/*
 * Reads a text file whose '#' headers open sections of comma, tab or space separated rows, and
 * turns them into layers: field boundaries and linework become point layers, Code and Description
 * rows become markers, and a Points table plus a Surface triangle list become elevation and design
 * rasters. ImportInternal walks the headers and hands the shared reader to one section parser per
 * header. Each parser consumes rows until the next line that starts with '#' or the end of the
 * file, advancing the shared line counter by reference. Bad rows are counted per section and
 * reported as warning text rather than failures. Points must come before Surface, because the
 * triangles look up the point tables that the Points section fills.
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
using MapLib;
using Shapes2DHelper;

using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class Ezigrade_Import : ImportBase, IImportSingleFile, IImportWithReprojection, IImportNeedsUserInput, IImportWithPixelSize
    {
        /// <summary>
        /// Used with RemoveEmptyEntries, so runs of mixed separators such as ", \t" collapse and
        /// "1,  2" splits into two values.
        /// </summary>
        private static readonly char[] SPLITTING_CHARS = { ',', '\t', ' ' };
        /// <summary>
        /// Caps how many bad rows per section are recorded in detail; rows beyond this are only
        /// counted.
        /// </summary>
        private const long MAX_REPORTED_ANOMALIES = 3L;

        /// <summary>
        /// Supplies the projection that the vector layers are converted from at the end of
        /// ImportInternal.
        /// </summary>
        public ReprojectionHelpers.SelectProjectionData Projection { get; set; } = ImportFactory.GetProjectionSingleton();

        //Propety for the pixel size.
        public double PixelSize { get; set; } = double.NaN;

        /// <summary>
        /// The display name is passed as a delegate, so the translation lookup runs each time the
        /// name is read.
        /// </summary>
        public Ezigrade_Import() : base(() => _("Ezigrade"), "Ezigrade", false, true, true, true) { }

        public static string DefaultFileDialogFilter
        {
            get { return "Ezigrade files (*" + DefaultExtension + ")|*" + DefaultExtension; }
        }

        public static string DefaultExtension => ".ezigrade";
        public string Extension { get { return DefaultExtension; } }

        public override string Description
        {
            get { return _("Imports an Ezigrade file."); }
        }

        public string FileDialogFilter { get { return DefaultFileDialogFilter; } }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool SupportsUnitsReprojection { get { return true; } }

        //Summarises anomalies
        private static void summariseAnomalies(string sectionName, List<string> anomalies, long anomalyCount, List<long> anomalyLines, List<string> anomalyReasons,
            List<string> badLines)
        {
            if (anomalyCount <= 0)
            {
                //No issues
                return;
            }
            // Above the cap the lists are shorter than the count, so only index 0 is used. Below
            // or at the cap the loop indexes up to anomalyCount, which then matches the list
            // lengths.
            if (anomalyCount > MAX_REPORTED_ANOMALIES)
            {
                anomalies.Add(_("While reading '{0}', {1} issues detected, on lines {2}, e.g. {3}: '{4}'.",
                    sectionName, anomalyCount, string.Join(", ", anomalyLines),
                    anomalyReasons[0], badLines[0]));
            }
            else
            {
                for (int candidateNo = 0; candidateNo < anomalyCount; candidateNo++)
                {
                    anomalies.Add(_("In '{0}' at line {1}, {2}: '{3}'",
                        sectionName, anomalyLines[candidateNo], anomalyReasons[candidateNo], badLines[candidateNo]));
                }
            }
        }

        /// <summary>
        /// Reads the whole file synchronously and returns an already completed task. The
        /// cancellation token is checked once per header line, not inside the section parsers.
        /// </summary>
        internal override Task<ImportResults> ImportInternal(string filename, Tracker tracker, ProgressChangedEventHandler progressChanged = null,
            CancellationToken cancellationToken = new CancellationToken())
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(fs, true))
            {
                // These stay null until a Points section is read. readTrianglesToRasters produces
                // no grids while either one is null.
                Dictionary<int, surfaceInfo> elevationPts = null;
                Dictionary<int, surfaceInfo> designPts = null;
                List<ImportPointsLayer> points = new List<ImportPointsLayer>();
                List<ImportMarkerLayer> markers = new List<ImportMarkerLayer>();
                List<ImportRasterLayer> rasters = new List<ImportRasterLayer>();
                var anomalies = new List<string>();
                // Counts from 1 and is passed by reference to every parser, so anomaly messages
                // carry file line numbers.
                long lineNumber = 1;
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only truly empty lines are skipped here; a line holding only spaces fails
                    // the '#' check below and throws.
                    if (line.Length == 0)
                    {
                        lineNumber++;
                        continue;
                    }
                    // Section parsers stop in front of the next '#' line, so every line seen here
                    // should be a header. A data row after an ignored header such as #Version,
                    // which consumes nothing, ends the import with this exception.
                    if (line[0] != '#')
                    {
                        throw new Exception(_("Problem in reading Ezigrade file: Unsupported content/section"));
                    }
                    // Keeps the header's own line number, because the parsers advance lineNumber
                    // past the section body before the empty-field message is built.
                    long firstLineNo = lineNumber;
                    if (line.StartsWith("#Version", StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith("#File", StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith("#Date", StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith("#Time", StringComparison.OrdinalIgnoreCase))
                    {
                        //Ignored
                    }
                    else if (line.StartsWith("#Grid", StringComparison.OrdinalIgnoreCase))
                    {
                        //This is a grid header
                        while (reader.Peek() != '#' && reader.Peek() != -1)
                        {
                            // Grid header bodies are read and discarded; only the line count
                            // advances.
                            line = reader.ReadLine().Trim();
                            ++lineNumber;
                        }
                    }
                    else if (line.StartsWith("#Field", StringComparison.OrdinalIgnoreCase))
                    {
                        // Passing true lets readInFeature drop a leading six-column header row
                        // from the boundary body.
                        List<Point> points2 = readInFeature(reader, ref lineNumber, line, ref anomalies, true); //Inside boundary
                        //Reduce the number of points
                        points2 = LineSimplifier.DouglasPeuckerReduction(points2, .005);
                        //Unclose and ensure that field is correctly orientated
                        PolygonUtils.UnclosePolygon(points2);
                        // Orientation is tested only after unclosing, so a repeated closing point
                        // does not affect the check. Reversing makes every stored field boundary
                        // clockwise.
                        if (!PolygonUtils.IsClockwise(points2))//The field should be clockwise
                        {
                            points2.Reverse();
                        }
                        // A field needs at least three distinct vertices after simplification.
                        // Otherwise it is reported with the header line number and not added.
                        if (points2.Count <= 2)
                        {
                            anomalies.Add(_("Empty field on line {0},", firstLineNo));
                        }
                        else
                        {
                            points.Add(new ImportPointsLayer {Name = line, Points = new List<IList<XYZPoint>> {points2.Select(p => new XYZPoint(p)).ToList()}, LineType = ImportPointsType.Region});
                        }
                    }
                    else if (line.StartsWith("#Feature", StringComparison.OrdinalIgnoreCase))
                    {
                        List<Point> points2 = readInFeature(reader, ref lineNumber, line, ref anomalies);
                        //Reduce the number of points
                        points2 = LineSimplifier.DouglasPeuckerReduction(points2, .005);
                        // Two or more points make a line. A single point is dropped without a
                        // warning, and zero points are reported as an empty feature.
                        if (points2.Count > 1)
                        {
                            points.Add(new ImportPointsLayer
                                {Name = line, Points = new List<IList<XYZPoint>> {points2.Select(p => new XYZPoint(p)).ToList()}, Color = ImportHelpers.EZGRADE_LINE_COLOR, LineType = ImportPointsType.Linework});
                        }
                        else if (points2.Count != 1)
                        {
                            anomalies.Add(_("Empty feature on line {0}", firstLineNo));
                        }
                    }
                    else if (line.StartsWith("#Code", StringComparison.OrdinalIgnoreCase))
                    {
                        List<ImportMarkerLayer> markers2 = readInPoints("Code", reader, ref lineNumber, line, ref anomalies);
                        markers.AddRange(markers2);
                    }
                    else if (line.StartsWith("#Description", StringComparison.OrdinalIgnoreCase))
                    {
                        List<ImportMarkerLayer> markers2 = readInPoints("Description", reader, ref lineNumber, line, ref anomalies);
                        markers.AddRange(markers2);
                    }
                    else if (line.StartsWith("#Points", StringComparison.OrdinalIgnoreCase))
                    {
                        // Replaces any tables from an earlier Points section. The label markers it
                        // returns are not added to the results here.
                        readInPointsWithTwoHeights(reader, ref lineNumber, line, out elevationPts, out designPts, out var minorLabels, ref anomalies);
                    }
                    else if (line.StartsWith("#Surface", StringComparison.OrdinalIgnoreCase))
                    {
                        // Receives the current point tables, so a Surface that comes before any
                        // Points section yields no rasters.
                        List<ImportRasterLayer> rasters2 = readTrianglesToRasters(reader, PixelSize, ref lineNumber, line, ref anomalies, elevationPts, designPts);
                        rasters.AddRange(rasters2);
                        // When a pixel size is set, exactly two rasters (elevation and design) are
                        // required, so a missing Points section aborts the import.
                        if (!double.IsNaN(PixelSize) && !rasters2.CountIs(2))
                        {
                            throw new Exception(_("Problem reading Ezigrade file: No elevation/design surface"));
                        }
                    }
                    // Accounts for the header line itself; the parsers counted only the body lines
                    // they consumed.
                    lineNumber++;
                }
                // Only the point layers and markers go through the UTM conversion. The rasters are
                // attached to its result afterwards and are never passed through it.
                var pi=ImportHelpers.ConvertAllLayersToUtm(
                    new ImportResults {PointLayers = points, Markers = markers, WarningMessage = string.Join("\n", anomalies)},
                    Projection.GetSelectedProjectionInfo(UtmManager.UTMZone, UtmManager.UTMNS, true), UtmManager, cancellationToken);
                pi.Rasters = rasters;
                return Task.FromResult(pi);
            }
        }

        /// <summary>
        /// One row of the Points table: its XY position and one height, either the surface height
        /// or the design height depending on which table holds it.
        /// </summary>
        internal struct surfaceInfo
        {
            public Point Location;
            public double Height;

            public surfaceInfo(double x, double y, double height)
            {
                Location = new Point(x, y);
                Height = height;
            }
        }

        #region Importing Keywords

        #region Shape Parsers
        /// <summary>
        /// Reads a Surface body of triangles given as three integer point ids. It then rasterises
        /// them twice, once against the design table and once against the elevation table, into two
        /// grids at the requested pixel size. The first pass only measures extents so that each
        /// grid can be sized before any cell is written.
        /// </summary>
        private static List<ImportRasterLayer> readTrianglesToRasters(StreamReader reader, double pixelSize, ref long lineNumber, string firstLine,
            ref List<string> anomalies, Dictionary<int, surfaceInfo>
                elevationPts,
            Dictionary<int, surfaceInfo> designPts)
        {
            // Marks grid cells that no triangle covers; the same value is stored as each raster's
            // NullValue.
            const double nullValue = double.MaxValue;
            bool resampleInputData = !double.IsNaN(pixelSize);

            var triangleIndexes = new List<ValueTuple<int, int, int>>();
            long badLineCount = 0;
            var badLineNumbers = new List<long>();
            var badLineReasons = new List<string>();
            var badLines = new List<string>();

            // Defaults to the header line. The first // comment in the body replaces it, and later
            // comments are ignored.
            string surfaceName = firstLine;
            bool hasName = false;
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = (reader.ReadLine() ?? "").Trim();
                lineNumber++;
                if (line.StartsWith("//")) //This is a comment
                {
                    if (!hasName)
                    {
                        surfaceName = line.Substring(2).Trim();
                        hasName = true;
                    }
                    continue;
                }
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                //something,something
                var valArray = line.Split(SPLITTING_CHARS, StringSplitOptions.RemoveEmptyEntries);
                // Values after the third are ignored, so "4 7 9 extra" is still a valid triangle.
                bool hasEnoughVals = valArray.Length >= 3;
                bool valOOK = false, nextOOK = false, afterOOK = false;
                if (hasEnoughVals)
                {
                    valOOK = int.TryParse(valArray[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int val);
                    nextOOK = int.TryParse(valArray[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int next);
                    afterOOK = int.TryParse(valArray[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int after);
                    if (valOOK && nextOOK && afterOOK)
                    {
                        triangleIndexes.Add((val, next, after));
                    }
                }
                if (!hasEnoughVals || !valOOK || !nextOOK || !afterOOK)
                {
                    badLineCount++;
                    if (badLineCount <= MAX_REPORTED_ANOMALIES)
                    {
                        badLineNumbers.Add(lineNumber);
                        badLines.Add(line);
                        badLineReasons.Add(("Surface entry must have three valid point indexes"));
                    }
                }
            }
            var rasterLayers = new List<ImportRasterLayer>();

            // With no pixel size or no point tables, the parsed triangles are discarded and an
            // empty list is returned. Bad rows are still reported below.
            if (resampleInputData && elevationPts != null && designPts != null)
            {
                reach elevReach = new reach();
                reach designReach = new reach();
                // A triangle counts toward a table's extent only when all three ids exist in that
                // table, so one triangle may widen the design extent but not the elevation one.
                foreach (var t in triangleIndexes)
                {
                    var p1 = t.Item1;
                    var p2 = t.Item2;
                    var p3 = t.Item3;
                    if (designPts.TryGetValue(p1, out var d1) && designPts.TryGetValue(p2, out var d2) && designPts.TryGetValue(p3, out var d3))
                    {
                        designReach.encompass(d1.Location.X, d1.Location.Y);
                        designReach.encompass(d2.Location.X, d2.Location.Y);
                        designReach.encompass(d3.Location.X, d3.Location.Y);
                    }
                    if (elevationPts.TryGetValue(p1, out var e1) && elevationPts.TryGetValue(p2, out var e2) && elevationPts.TryGetValue(p3, out var e3))
                    {
                        elevReach.encompass(e1.Location.X, e1.Location.Y);
                        elevReach.encompass(e2.Location.X, e2.Location.Y);
                        elevReach.encompass(e3.Location.X, e3.Location.Y);
                    }
                }
                // Each grid falls back to the other's extent when its own table matched no
                // triangle. If neither matched, ToEnvelope works on the unset bounds.
                var envelope = elevReach.IsEmpty ? designReach.ToEnvelope(pixelSize) : elevReach.ToEnvelope(pixelSize);
                var designEnvelope = designReach.IsEmpty ? envelope : designReach.ToEnvelope(pixelSize);
                double[,] elevGrid = GridHelpers.InitializeGridBasedonEnvelope(envelope, nullValue, pixelSize);
                double[,] designGrid = GridHelpers.InitializeGridBasedonEnvelope(designEnvelope, nullValue, pixelSize);
                // Second pass: every grid point inside a triangle gets the height of the plane
                // through its three corners. Cells shared by adjacent triangles keep the value
                // written last.
                foreach (var t in triangleIndexes)
                {
                    var p1 = t.Item1;
                    var p2 = t.Item2;
                    var p3 = t.Item3;
                    if (designPts.TryGetValue(p1, out var d1) && designPts.TryGetValue(p2, out var d2) && designPts.TryGetValue(p3, out var d3))
                    {
                        var region = new List<Point>();
                        region.Add(d1.Location);
                        region.Add(d2.Location);
                        region.Add(d3.Location);
                        foreach (var gridPoint in PolygonMath.GetPointsWithinPolygonByScanLineOblique(region, pixelSize))
                        {
                            var val = PlaneHelpers.ValueOn3PointPlaneByNormal(gridPoint, d1.Location, d2.Location, d3.Location, d1.Height, d2.Height, d3.Height);
                            // Cell indexes are computed against the same envelope that sized the
                            // grid, which must enclose every corner from the first pass.
                            var gridLoc = GridHelpers.GetGridLocation(designEnvelope, designGrid, gridPoint);
                            designGrid[gridLoc.X, gridLoc.Y] = val;
                        }
                    }
                    if (elevationPts.TryGetValue(p1, out var e1) && elevationPts.TryGetValue(p2, out var e2) && elevationPts.TryGetValue(p3, out var e3))
                    {
                        var region = new List<Point>();
                        region.Add(e1.Location);
                        region.Add(e2.Location);
                        region.Add(e3.Location);
                        foreach (var gridPoint in PolygonMath.GetPointsWithinPolygonByScanLineOblique(region, pixelSize))
                        {
                            var val = PlaneHelpers.ValueOn3PointPlaneByNormal(gridPoint, e1.Location, e2.Location, e3.Location, e1.Height, e2.Height, e3.Height);
                            var gridLoc = GridHelpers.GetGridLocation(envelope, elevGrid, gridPoint);
                            elevGrid[gridLoc.X, gridLoc.Y] = val;
                        }
                    }
                }
                rasterLayers.Add(new ImportRasterLayer
                {
                    Name = _("Elevations") + " " + surfaceName,
                    RasterType = SurfaceLayerTypesV2.Elevation,
                    Raster = new RasterStoreFast(RasterDataTypes.Double, _("Elevations") + " " + surfaceName)
                    {
                        Envelope = envelope, Grid = elevGrid, NullValue = nullValue, LayerType = SurfaceLayerTypesV2.Elevation
                    }
                });
                rasterLayers.Add(new ImportRasterLayer
                {
                    Name = _("Design") + " " + surfaceName,
                    RasterType = SurfaceLayerTypesV2.Plan,
                    Raster = new RasterStoreFast(RasterDataTypes.Double, _("Design") + " " + surfaceName)
                    {
                        Envelope = designEnvelope, Grid = designGrid, LayerType = SurfaceLayerTypesV2.Plan, NullValue = nullValue
                    }
                });
            }
            // Surface problems are reported under the header line text, not under the name taken
            // from a comment.
            summariseAnomalies(firstLine, anomalies, badLineCount, badLineNumbers, badLineReasons, badLines);
            return rasterLayers;
        }

        /// <summary>
        /// Accumulates an axis-aligned bounding box from points and snaps it outward to a pixel
        /// grid.
        /// </summary>
        private class reach
        {
            /// <summary>
            /// Min starts above max on both axes, so IsEmpty holds until the first encompass call.
            /// </summary>
            private double _minX = double.MaxValue;
            private double _maxX = double.MinValue;
            private double _minY = double.MaxValue;
            private double _maxY = double.MinValue;

            public bool IsEmpty => _minX > _maxX;

            public void encompass(double x, double y)
            {
                if (x < _minX)
                {
                    _minX = x;
                }
                if (x > _maxX)
                {
                    _maxX = x;
                }
                if (y < _minY)
                {
                    _minY = y;
                }
                if (y > _maxY)
                {
                    _maxY = y;
                }
            }

            /// <summary>
            /// Rounds the minimum down and the maximum up to multiples of pixelSize, so the box
            /// aligns with grid lines. Example with pixelSize 2, x from 3.5 to 9.1: X =
            /// floor(1.75)*2 = 2, right edge = ceil(4.55)*2 = 10, Width = 8.
            /// </summary>
            public Rect ToEnvelope(double pixelSize)
            {
                if (double.IsNaN(pixelSize))
                {
                    // A NaN size falls back to 2 units, so the method always returns finite
                    // bounds.
                    pixelSize = 2;
                }
                Rect bounds = new Rect
                {
                    X = Math.Floor(_minX / pixelSize) * pixelSize,
                    Y = Math.Floor(_minY / pixelSize) * pixelSize
                };
                bounds.Width = Math.Ceiling(_maxX / pixelSize) * pixelSize - bounds.X;
                bounds.Height = Math.Ceiling(_maxY / pixelSize) * pixelSize - bounds.Y;
                return bounds;
            }
        }

        /// <summary>
        /// Reads X and Y from the first two columns of each row into a point list for a field or a
        /// feature. Extra columns are ignored.
        /// </summary>
        private static List<Point> readInFeature(TextReader reader, ref long lineNumber, string firstLine, ref List<string> anomalies, bool isField = false)
        {
            // For fields, only the first data row can be skipped, and only when it has exactly six
            // values. hasSkipped is cleared after the first data row whatever happens.
            var hasSkipped = isField;//Skip a header
            long badLineCount = 0;
            var badLineNumbers = new List<long>();
            var badLineReasons = new List<string>();
            var badLines = new List<string>();
            var points = new List<Point>();
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = (reader.ReadLine() ?? "").Trim();
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                {
                    continue;
                }
                var valArray = line.Split(SPLITTING_CHARS, StringSplitOptions.RemoveEmptyEntries);
                if (hasSkipped && valArray.Length == 6)
                {
                    hasSkipped = false;
                    continue;
                }
                bool hasEnoughVals = valArray.Length >= 2;
                bool OOK = false, OOK2 = false;
                if (hasEnoughVals)
                {
                    OOK = double.TryParse(valArray[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double val);
                    OOK2 = double.TryParse(valArray[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double val2);
                    // The non-short-circuit & is harmless here because both parses have already
                    // run.
                    if (OOK & OOK2)
                    {
                        points.Add(new Point(val, val2));
                    }
                }
                // A row with too few values and a row with an unparsable coordinate get different
                // reasons, and neither adds a point.
                if (!hasEnoughVals || !OOK || !OOK2)
                {
                    badLineCount++;
                    if (badLineCount <= MAX_REPORTED_ANOMALIES)
                    {
                        var featType = isField ? "Field" : "Feature";
                        badLineNumbers.Add(lineNumber);
                        badLines.Add(line);
                        badLineReasons.Add(hasEnoughVals ? _("{0} entry must have valid X and Y", featType) : _("{0} entry must have X and Y", featType));
                    }
                }
                hasSkipped = false;
            }
            summariseAnomalies(firstLine, anomalies, badLineCount, badLineNumbers, badLineReasons, badLines);
            return points;
        }

        /// <summary>
        /// Fills two id-keyed tables from one Points body. The columns are: 0 id, 2 X, 3 Y, 4
        /// surface height, 5 design height, 6 optional label. Column 1 is never read. A height
        /// written as "null" leaves that point out of that table but does not make the row bad.
        /// </summary>
        private static void
            readInPointsWithTwoHeights(StreamReader reader, ref long lineNumber, string firstLine, out Dictionary<int, surfaceInfo> elevationPts,
                out Dictionary<int, surfaceInfo> designPts, out List<ImportMarkerLayer> minorLabels, ref List<string> anomalies)
        {
            long badLineCount = 0;
            elevationPts = new Dictionary<int, surfaceInfo>();
            designPts = new Dictionary<int, surfaceInfo>();
            minorLabels = new List<ImportMarkerLayer>();
            var badLineNumbers = new List<long>();
            var badLineReasons = new List<string>();
            var badLines = new List<string>();
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = (reader.ReadLine() ?? "").Trim();
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                {
                    continue;
                }
                var valArray = line.Split(SPLITTING_CHARS, StringSplitOptions.RemoveEmptyEntries);
                // Six columns are enough to store heights; the seventh column only adds a label
                // marker.
                bool hasEnoughValsMarker = valArray.Length >= 6;
                bool hasEnoughVals = valArray.Length >= 7;
                bool isValId = false, hasValX = false, hasValY = false, hasValSurface = false, hasValDesign = false;
                if (hasEnoughValsMarker)
                {
                    isValId = int.TryParse(valArray[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id);
                    hasValX = double.TryParse(valArray[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
                    hasValY = double.TryParse(valArray[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double y);
                    bool parsedSurface = double.TryParse(valArray[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double height);
                    // Only the exact lowercase "null" is accepted in place of a number.
                    hasValSurface = parsedSurface || valArray[4]=="null";
                    bool parsedDesign = double.TryParse(valArray[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double dHeight);
                    hasValDesign = parsedDesign || valArray[5]=="null";
                    // Tables are filled whenever X, Y and the id parse, even when the row is later
                    // counted as bad for an unparsable height in the other column.
                    if (hasValX && hasValY)
                    {
                        //Line could still be bad, for example design height exist but isn't a number
                        if (isValId)
                        {
                            if (parsedDesign)
                            {
                                // Dictionary.Add throws on a repeated id, so a duplicate point id
                                // in either height column ends the whole import.
                                designPts.Add(id, new surfaceInfo(x, y, dHeight));
                            }
                            if (parsedSurface)
                            {
                                elevationPts.Add(id, new surfaceInfo(x, y, height));
                            }
                        }
                        if (hasEnoughVals)
                        {
                            // The label's Z is the parsed surface height, or 0 when that column
                            // was "null" or unparsable.
                            minorLabels.Add(new ImportMarkerLayer() {Position = new XYZPoint(x, y, height), Name = valArray[6]});
                        }
                    }
                }
                // A row is reported as bad when any column check fails, even if some of its values
                // were already stored above.
                if (!hasEnoughValsMarker || !hasValX || !hasValY || !hasValDesign || !hasValSurface || !isValId)
                {
                    badLineCount++;
                    if (badLineCount <= MAX_REPORTED_ANOMALIES)
                    {
                        badLineNumbers.Add(lineNumber);
                        badLines.Add(line);
                        badLineReasons.Add(_("Points entry was malformed"));
                    }
                }
            }
            summariseAnomalies(firstLine, anomalies, badLineCount, badLineNumbers, badLineReasons, badLines);
        }

        /// <summary>
        /// Shared by Code and Description sections, which use the same seven-column layout. X and Y
        /// come from columns 2 and 3, Z from column 4, and the marker name from column 6.
        /// </summary>
        private static List<ImportMarkerLayer> readInPoints(string sectionName, StreamReader reader, ref long lineNumber, string firstLine, ref List<string> anomalies)
        {
            long badLineCount = 0;
            var badLineNumbers = new List<long>();
            var badLineReasons = new List<string>();
            var badLines = new List<string>();
            List<ImportMarkerLayer> markers = new List<ImportMarkerLayer>();
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = (reader.ReadLine() ?? "").Trim();
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                {
                    continue;
                }
                var valArray = line.Split(SPLITTING_CHARS, StringSplitOptions.RemoveEmptyEntries);
                bool hasEnoughVals = valArray.Length >= 7;
                bool OOKX = false, OOKY = false;
                if (hasEnoughVals)
                {
                    OOKX = double.TryParse(valArray[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
                    OOKY = double.TryParse(valArray[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double y);
                    // The Z parse result is ignored: an unparsable height gives Z = 0 and does not
                    // make the row bad.
                    double.TryParse(valArray[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double z);
                    if (hasEnoughVals & OOKX & OOKY)
                    {
                        ImportMarkerLayer marker = new ImportMarkerLayer {Position = new XYZPoint(x, y, z), Name = valArray[6]};
                        markers.Add(marker);
                    }
                }
                if (!hasEnoughVals || !OOKX || !OOKY)
                {
                    badLineCount++;
                    if (badLineCount <= MAX_REPORTED_ANOMALIES)
                    {
                        badLineNumbers.Add(lineNumber);
                        badLines.Add(line);
                        // The reason depends on the failure: too few columns gets the column
                        // message, and a bad X or Y gets the coordinate message.
                        badLineReasons.Add(_("{0} entry must have {1}", sectionName, hasEnoughVals ? "valid coordinates" : "7 columns for X, Y and 'code'"));
                    }
                }
            }
            summariseAnomalies(firstLine, anomalies, badLineCount, badLineNumbers, badLineReasons, badLines);
            return markers;
        }

        #endregion
        #endregion
    }
}
