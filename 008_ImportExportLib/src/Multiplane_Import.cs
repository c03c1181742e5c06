/*
 * Imports a delimited Multiplane survey file. Its first line is a master benchmark with a WGS84
 * location, and every later line holds X/Y/Z offsets measured from a local origin. Scan runs
 * first: it validates that first line and copies the benchmark's location and offset into the
 * bindable input properties for the user to confirm or edit. ImportInternal then re-validates,
 * picks a comma or tab parser, and turns each offset into latitude/longitude with a Vincenty
 * destination from the benchmark. It then projects the results to UTM and groups them into marker
 * and point layers. LengthType, MasterBenchLocation and MasterBenchOffset are the state shared by
 * the scan, the parsers and the coordinate conversion.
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
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using CommonLib.Models;
using ImportExportLib.QuareNo.Multiplane;
using NGettext.Wpf;
using CommonLib;
using static NGettext.Wpf.Translation;
using PropertyChanged;
using static CommonLib.HelperCode.Units;
using static CommonLib.HelperCode.UnitConversions;
using static ImportExportLib.ImportExportHelper;
using Point = System.Windows.Point;

namespace ImportExportLib
{
    public class Multiplane_Import : ImportBase, IImportSingleFile, IImport, ICanScan, IImportNeedsUserInput, ICacheable, INotifyPropertyChanged
    {
        public static string DefaultExtension = ".txt";
        /// <summary>
        /// Follows the WPF file dialog "description|pattern" form, giving "Trimble Multiplane text
        /// files (*.txt)|*.txt".
        /// </summary>
        public static string DefaultFileDialogFilter => $"Trimble Multiplane text files (*{DefaultExtension})|*{DefaultExtension}";

        #region User Input

        /// <summary>
        /// The unit of measure used in the file.
        /// </summary>
        [Cache(defaultValue: LengthTypes.inch)]
        public LengthTypes LengthType
        {
            get { return _LengthType; }
            // Raises PropertyChanged only when the value really changes, so re-setting the same
            // unit does not trigger rebinding.
            set { if (_LengthType == value) return; _LengthType = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(LengthType))); }
        }
        LengthTypes _LengthType;
        /// <summary>
        /// The units offered for LengthType; AnyLengthUnits2Meters uses the chosen one to convert
        /// every offset distance and altitude.
        /// </summary>
        public static LengthTypes[] ValidLengthTypes { get; } = {
            LengthTypes.other,
            LengthTypes.feet,
            LengthTypes.inch,
            LengthTypes.meter,
        };

        /// <summary>
        /// The location of the Base Station in WGS84 coordinates (Lat,Lon)
        /// </summary>
        public Point3D MasterBenchLocation
        {
            get { return _MasterBenchLocation; }
            // X holds longitude, Y latitude and Z altitude, which is how Scan fills it and how the
            // loaders read it back. The all-zero default makes scanForErrors ask the user for the
            // location.
            set { if (Point3D.Equals(_MasterBenchLocation, value)) return; _MasterBenchLocation = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(MasterBenchLocation))); }
        }
        Point3D _MasterBenchLocation;

        /// <summary>
        /// The vertical offset of the Base station in LengthType (this Z offset is not in the file)
        /// </summary>
        public double MasterBenchOffset
        {
            get { return _MasterBenchOffset; }
            // The loaders store this as the master benchmark's ZOffset and add it to its altitude.
            // It is later subtracted from each point's ZOffset in convertToLatLon.
            set { if (_MasterBenchOffset == value) return; _MasterBenchOffset = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(MasterBenchOffset))); }
        }
        double _MasterBenchOffset;

        #endregion

        public Multiplane_Import() : base(() => _("Trimble Multiplane"), "Trimble Multiplane", false, false, true, true)
        {
            // Reloads cached user inputs such as LengthType, which defaults to inch through its
            // Cache attribute. ImportInternal saves them back with CacheValues after a successful
            // load.
            CacheUtil.RestoreFromCache(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileDialogFilter => DefaultFileDialogFilter;
        public string Extension => DefaultExtension;
        public override string Description => _("A fixed format ascii file produced from Trimble Field Level11 system.");

        public Task<string> Scan(string path, CancellationToken cancellationToken = default)
        {
            using var tt = CommonLib.Telemetry.TrackFunction(TelemetryName, nameof(Scan), cancellationToken);
            
            // scanForErrors rejects a default location, so a non-default value must be in place
            // for the first-line checks to run during the scan.
            MasterBenchLocation = new Point3D(1, 0, 0); //This is just a temporary value that allows binding to continue

            var scanResult = scanForErrors(path, cancellationToken);
            string errorString = scanResult.Item1;
            MultiplanePoint masterBench = scanResult.Item2;
            if (!string.IsNullOrWhiteSpace(errorString))
                return Task.FromResult(errorString);

            // If any coordinate read from the file is NaN, the location is reset to default. The
            // later import then stops with the "Please input the MB location" message until the
            // user supplies one.
            if (!double.IsNaN(masterBench.Latitude) && !double.IsNaN(masterBench.Longitude) && !double.IsNaN(masterBench.Altitude))
                MasterBenchLocation = new Point3D(masterBench.Longitude, masterBench.Latitude, masterBench.Altitude);
            else
                MasterBenchLocation = default;

            // The offset comes from the parsed master benchmark's own ZOffset field, the fourth
            // column of the first line.
            MasterBenchOffset = masterBench.ZOffset;

            return Task.FromResult<string>(null);
        }

        internal override async Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = default, CancellationToken cancellationToken = default)
        {
            // Records the user inputs in effect so the telemetry for this import shows which
            // settings produced the result.
            tracker.AddParameters(("LengthType", LengthType), ("MasterBenchLocation", MasterBenchLocation), ("MasterBenchOffset", MasterBenchOffset));

            // Runs the same first-line checks again, because the user may have cleared or changed
            // MasterBenchLocation after Scan.
            var checkResults = scanForErrors(path, cancellationToken).Item1;
            if (!string.IsNullOrWhiteSpace(checkResults))
                return ImportResults.Error(_("Unable to import. Error: {0}", checkResults));

            // The loaders are lazy iterators, so parsing, and any exception it throws, actually
            // happens here in ToList.
            var points = (await LoadMultiplanePointsAsync(path)).ToList();

            // Uses every point's latitude/longitude, the master benchmark included, to choose or
            // check the UTM zone before any LatLon2UTM call below.
            if (!UtmManager.SetUTMZoneIfRequired(points.Select(p => new Point(p.Longitude, p.Latitude))))
                return ImportResults.Error(_("Can't import this, it's too far away from current data"));

            // Both benchmark kinds become markers. Only the master benchmark's altitude is
            // converted with LengthType below, because convertToLatLon has already converted
            // ordinary benchmark altitudes to meters.
            var masterBench = points.Where(p => p.PointType == MultiplanePointType.MasterBenchmark || p.PointType == MultiplanePointType.Benchmark);
            var boundary = points.Where(p => p.PointType == MultiplanePointType.Boundary);
            var internals = points.Where(p => p.PointType == MultiplanePointType.Internal);
            var unknown = points.Where(p => p.PointType == MultiplanePointType.Unknown);

            // Inputs are cached only once the file has loaded and its UTM zone has been accepted;
            // earlier failures return before this line.
            CacheUtil.CacheValues(this);

            // Each point layer holds a single list of all its points in file order. The final
            // Where drops any layer whose type never occurs in the file.
            var layers = new ImportResults
            {
                Filename = path,
                SourceImport = this,
                Markers = masterBench.Select(m => new ImportMarkerLayer { Name = m.BenchmarkName, Position = new XYZPoint(UtmManager.LatLon2UTM(m.Latitude, m.Longitude), m.PointType == MultiplanePointType.MasterBenchmark ? AnyLengthUnits2Meters(LengthType, m.Altitude) : m.Altitude) }),
                PointLayers = new[]
                {
                    (
                        lineType: ImportPointsType.Boundary,
                        displayName: "Boundary",
                        points: boundary
                    ), (
                        lineType: ImportPointsType.ElevationSurvey,
                        displayName: "Elevation Points",
                        points: internals
                    ), (
                        lineType: ImportPointsType.Linework,
                        displayName: "Unknown",
                        points: unknown
                    ),
                }
                .Select(t => new ImportPointsLayer
                {
                    LineType = t.lineType,
                    Name = _(t.displayName),
                    Points = new List<IList<XYZPoint>> { t.points.Select(p => new XYZPoint(UtmManager.LatLon2UTM(p.Latitude, p.Longitude), p.Altitude)).ToList() }
                })
                .Where(p => p.Points.Any(pp => pp.Any()))
            };
            return layers;
        }

        /// <summary>
        /// Returns an error message or the parsed master benchmark. An empty file, a bad first
        /// line, a missing MB type or a default MasterBenchLocation each give a message and a null
        /// point, while a first line with neither a comma nor a tab throws.
        /// </summary>
        private ValueTuple<string, MultiplanePoint> scanForErrors(string path, CancellationToken cancellationToken)
        {
            string firstLine = File.ReadLines(path).FirstOrDefault();
            if (firstLine == null)
                return (_("No data is found in the given file"), null);

            // Check that the first line of the file specifies the delimiter
            MultiplanePoint masterBench;
            char delimiter; // the comma and tab are the valid delimiters for multiplane files

            // A comma is checked first, so a line containing both a comma and a tab is treated as
            // comma-delimited, matching LoadMultiplanePointsAsync.
            if (firstLine.Contains(","))
                delimiter = ',';
            else if (firstLine.Contains("\t"))
                delimiter = '\t';
            else
                throw new ExceptionTelemetryIgnored("Tab or comma delimiters are expected in the first line of a MultiPlane file. These are not present.");

            // Check if the first line has the correct elements to be the master benchmark.
            string errorString = validateLine(firstLine, delimiter);
            // validateLine only checks that the first four columns are present and numeric.
            // Whether the point type is MB is checked after parsing.
            if (!string.IsNullOrEmpty(errorString))
                return (_("The first line of this file does not contain a Master Benchmark. Error: {0}", errorString), null);

            masterBench = readPointFromString(firstLine, delimiter);

            if (masterBench == null || masterBench.PointType != MultiplanePointType.MasterBenchmark)
                return (_("The first line of this file does not contain a Master Benchmark."), null);

            // Scan sets a temporary non-default location beforehand, so this mainly stops
            // ImportInternal when the location is still unset.
            if (MasterBenchLocation == default)
                return (_("Please input the MB location for this file in WGS84 coordinates (latitude/longitude)."), null);

            return (null, masterBench);
        }

        public async Task<IEnumerable<MultiplanePoint>> LoadMultiplanePointsAsync(string filename)
        {
            // Splitting on all three line-ending styles with RemoveEmptyEntries skips blank lines.
            // It also means lines[0] is the first non-blank line of the file.
            var lines = (await FileHelpers.ReadAllTextAsync(filename)).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Support comma and tab delimiters. 
            if (lines.Length > 0 && lines[0].Contains(",")) // Topcon Supports Commas, and only Commas as Delimiters
                return loadPointsTopcon(lines);

            // Reached only when the first line has no comma, because the comma test above already
            // returns.
            if (lines.Length > 0 && lines[0].Contains("\t")) // Trimble Supports Tab, and only Tab as Delimiters
                return loadPointsTrimble(lines);

            throw new ExceptionTelemetryIgnored("Tab or comma delimiters are expected in the first line of a MultiPlane file. These are not present.");
        }
    
        /// <summary>
        /// The master benchmark is yielded first, with its position taken from the user inputs
        /// rather than the file. Every later valid line is converted relative to it.
        /// </summary>
        private IEnumerable<MultiplanePoint> loadPointsTrimble(IEnumerable<string> dataLines)
        {
            char delimiter = '\t'; // Trimble import files have tab as the delimiter
            string errorString = validateLine(dataLines.First(), delimiter);
            if (!string.IsNullOrEmpty(errorString))
                throw new InvalidDataException(_("Unable to read file. Error: {0}", errorString));

            var masterBench = readPointFromString(dataLines.First(), delimiter);
            // The user offset replaces the file's value, and it drives both the benchmark's
            // altitude and the zP offset of every later point.
            masterBench.ZOffset = MasterBenchOffset;

            masterBench.Longitude = MasterBenchLocation.X;
            masterBench.Latitude = MasterBenchLocation.Y;
            masterBench.Altitude = MasterBenchLocation.Z;
            // For example, a location Z of 100 with an offset of 5 gives a benchmark altitude of
            // 105 in LengthType units. It is converted to meters only when the marker is built.
            masterBench.Altitude += masterBench.ZOffset;
            yield return masterBench;

            // try to grab the rotationDegree from the first line in the file. It is an optional parameter.
            double rotationDegrees = 0;
            // The rotation is read as the seventh space-separated token of the whole first line.
            // If fewer tokens exist or it does not parse, the rotation stays 0.
            var aArray = dataLines.First().Split(' ');
            if (aArray.Length >= 7 && aArray[6].TryParseDoubleInvariant(out double tempRot))
                rotationDegrees = tempRot;

            // parse all points in file
            foreach (var line in dataLines.Skip(1)) // .Skip(1) skips the first line, which is always the master bench
            {
                // readPointFromString throws on any invalid line, so the null check never skips a
                // line that fails validation.
                var point = readPointFromString(line, delimiter);
                if (point != null)
                    yield return convertToLatLon(masterBench, point, rotationDegrees);
            }
        }

        /// <summary>
        /// Returns null when the first four fields are present and numeric, otherwise a message.
        /// The message carries the line's own first-field number, or -1 when that field is not
        /// numeric.
        /// </summary>
        public static string validateLine(string line, char delimiter)
        {
            string[] split = line.Split(delimiter);

            int lineNumber = -1;

            if (split.Length > 0 && split[0].Trim().Length > 0 && isNumeric(split[0], false))
                lineNumber = int.Parse(split[0]);

            // Fewer than four fields, or any of the first four blank after trimming, counts as an
            // empty entry, for example "12,3.5,,1".
            if (split.Length < 4 || split[0].Trim().Length == 0 || split[1].Trim().Length == 0 || split[2].Trim().Length == 0 || split[3].Trim().Length == 0)
                return _("Line {0}: Empty entry", lineNumber);

            if (!(isNumeric(split[0], true) && isNumeric(split[1], false) && isNumeric(split[2], false) && isNumeric(split[3], false)))
                return _("Line {0}: Invalid number", lineNumber);

            return null;
        }

        /// <summary>
        /// Bearings come from Atan2(x, y), so 0° points along +Y (north) and 90° along +X (east).
        /// For example, a relative offset of (3, 4) gives a bearing of 36.87° and a distance of 5
        /// units, converted to meters before the Vincenty step.
        /// </summary>
        private MultiplanePoint convertToLatLon(MultiplanePoint masterBench, MultiplanePoint point, double rotationDegrees = 0)
        {
            // Note about coordinate system rotation:
            // The coordinate system of the data collection is rotated according to the "rotationDegrees" value
            // The rotation value must be added to each X,Y coordinate in the actual data

            // Calculate the lat/long of the rotated coordinate system origin
            double xX = masterBench.XOffset;
            double yX = masterBench.YOffset;
            var origin = new Point(masterBench.Longitude, masterBench.Latitude);

            // With no rotation, the benchmark's own position is the start point, and offsets are
            // made relative to it further down.
            Point originRotated = origin;
            if (rotationDegrees != 0)
            {
                // With rotation, the start point becomes the local (0,0) origin. For a benchmark
                // at offset (30, 40), it lies 50 units from the benchmark along bearing Atan2(-30,
                // -40), which is -143.13°.
                double distanceToOrigin = AnyLengthUnits2Meters(LengthType, Math.Sqrt(xX * xX + yX * yX)); ;
                double distanceAngle = Rad2Deg(Math.Atan2(-xX, -yX));
                originRotated = SphericalCoordCalcs.VincentyDestination(origin, distanceAngle, distanceToOrigin);
            }

            // Only calculate where none are defined
            if (point.PointType != MultiplanePointType.MasterBenchmark || rotationDegrees != 0)
            {
                // A master benchmark line with no rotation keeps the location it was parsed with.
                // Every other point is repositioned here.
                double xP = point.XOffset;
                double yP = point.YOffset;
                // Heights are taken relative to the master benchmark's ZOffset. The loaders set
                // that to MasterBenchOffset, so they also added it to the benchmark altitude.
                double zP = point.ZOffset - masterBench.ZOffset;
                double angle;

                // precreate these so we can add the rotation before calcing the vincenty destination
                if (rotationDegrees != 0)
                {
                    // In the rotated case, offsets are measured from the local origin found above,
                    // and the grid rotation is added to the bearing.
                    angle = Rad2Deg(Math.Atan2(xP, yP)) + rotationDegrees;
                }
                else
                {
                    // Without rotation, the offsets are shifted so they are measured from the
                    // master benchmark itself.
                    xP -= xX;
                    yP -= yX;
                    angle = Rad2Deg(Math.Atan2(xP, yP));
                }

                double distance = AnyLengthUnits2Meters(LengthType, Math.Sqrt(xP * xP + yP * yP));
                Point destination = SphericalCoordCalcs.VincentyDestination(originRotated, angle, distance);

                point.Longitude = destination.X;
                point.Latitude = destination.Y;
                // Altitude is benchmark altitude plus the relative height, in LengthType units,
                // then converted to meters. For example, 105 + (2 − 5) = 102.
                point.Altitude = AnyLengthUnits2Meters(LengthType, masterBench.Altitude + zP);
            }

            return point;
        }

        /// <summary>
        /// Same flow as loadPointsTrimble, but comma-delimited, and no rotation token is read from
        /// the first line.
        /// </summary>
        private IEnumerable<MultiplanePoint> loadPointsTopcon(IEnumerable<string> dataLines)
        {
            char delimiter = ',';
            string errorString = validateLine(dataLines.First(), delimiter);
            if (!string.IsNullOrEmpty(errorString))
                throw new InvalidDataException(_("Unable to read file. Error: {0}", errorString));

            var masterBench = readPointFromString(dataLines.First(), delimiter);
            double rotationDegrees = 0; // Topcon GPS produces files without rotation

            masterBench.ZOffset = MasterBenchOffset;
            masterBench.Longitude = MasterBenchLocation.X;
            masterBench.Latitude = MasterBenchLocation.Y;
            masterBench.Altitude = MasterBenchLocation.Z;
            masterBench.Altitude += masterBench.ZOffset;
            yield return masterBench;

            // Parse all points in file
            foreach (string line in dataLines.Skip(1)) // skip(1) skips first line, which is a master bench
            {
                var point = readPointFromString(line, delimiter);
                if (point != null)
                    yield return convertToLatLon(masterBench, point, rotationDegrees);
            }
        }

        /// <summary>
        /// Parses one line into a point. Columns one to four are the number and the X/Y/Z offsets,
        /// and the optional fifth column holds the type. Latitude, longitude and altitude stay NaN
        /// and the name stays empty unless the line is a benchmark.
        /// </summary>
        public static MultiplanePoint readPointFromString(string line, char delimiter)
        {
            string[] split = line.Split(delimiter);

            int pointNum;
            double xOffset, yOffset, zOffset;
            MultiplanePointType pointType;

            string benchName = string.Empty;
            double latitude = double.NaN, longitude = double.NaN, altitude = double.NaN;

            // Validation failures throw InvalidDataException before the try block, so they are not
            // rewrapped by the catch below.
            string errorString = validateLine(line, delimiter);
            if (!string.IsNullOrEmpty(errorString))
                throw new InvalidDataException(_("Unable to read file. Error: {0}", errorString));

            try
            {
                // Read the name, xOffset, yOffset, zOffset and pointType
                pointNum = Convert.ToInt32(split[0].Trim());
                xOffset = Convert.ToDouble(split[1].Trim(), CultureInfo.InvariantCulture);
                yOffset = Convert.ToDouble(split[2].Trim(), CultureInfo.InvariantCulture);
                zOffset = Convert.ToDouble(split[3].Trim(), CultureInfo.InvariantCulture);
                // A line with only four columns becomes an Unknown point, which ImportInternal
                // puts in the Linework layer.
                pointType = split.Length > 4 ? getPointType(split[4].Trim()) : MultiplanePointType.Unknown;

                if (pointType == MultiplanePointType.MasterBenchmark)
                {
                    // With five columns the location string is the type column itself, such as "MB
                    // lat / lon offset". With more columns it is the second-to-last column.
                    benchName = "MB";
                    // For the master bench: Read the latitude, longitude, and offset
                    string storageString = split[Math.Max(4, split.Length - 2)].Trim();
                    double benchmarkOffset;
                    double[] location = getBenchmarkLocation(storageString, out benchmarkOffset);
                    latitude = location[0];
                    longitude = location[1];

                    // With six or more columns the altitude is the last column; otherwise it is
                    // the offset found inside the location string.
                    altitude = split.Length > 5 ? Convert.ToDouble(split[split.Length - 1].Trim(), CultureInfo.InvariantCulture) : benchmarkOffset;
                }
                else if (pointType == MultiplanePointType.Benchmark)
                {
                    benchName = getBenchmarkName(line, delimiter);
                }
            }
            catch (Exception ex)
            {
                // Any parse failure, including indexing a null location returned by
                // getBenchmarkLocation, is reported as a generic Exception. Its message includes
                // the full offending line.
                CommonLib.Telemetry.TrackException(ex);
                throw new Exception("Unable to parse the following line: " + Environment.NewLine + Environment.NewLine + line + Environment.NewLine + Environment.NewLine + ex.Message);
            }

            return new MultiplanePoint(pointNum, xOffset, yOffset, zOffset, pointType, latitude, longitude, altitude, benchName);
        }

        /// <summary>
        /// Only the first space-separated token counts, compared without case. For example, "mb
        /// 40:00:00 / …" gives MasterBenchmark and "b" gives Boundary.
        /// </summary>
        private static MultiplanePointType getPointType(string type)
        {
            if (string.IsNullOrEmpty(type))
                return MultiplanePointType.Unknown;

            string filteredType = type.Split(' ')[0];

            switch (filteredType.Trim().ToUpperInvariant())
            {
                case "MB":
                    return MultiplanePointType.MasterBenchmark;
                case "B":
                    return MultiplanePointType.Boundary;
                case "I":
                    return MultiplanePointType.Internal;
            }
            // Checked after the exact matches, so "BM7" is a Benchmark while a plain "B" stays
            // Boundary.
            if (filteredType.Trim().ToUpperInvariant().StartsWith("BM"))
                return MultiplanePointType.Benchmark;

            return MultiplanePointType.Unknown;
        }

        private static string getBenchmarkName(string line, char delimiter)
        {
            string[] split = line.Split(delimiter);
            // Only reached when the line has a fifth column, since readPointFromString calls this
            // for Benchmark types, which need that column.
            MultiplanePointType pointType = getPointType(split[4].Trim());

            if (pointType == MultiplanePointType.MasterBenchmark)
                return "MB";

            // If the point type is a benchmark, the string includes the Benchmark Name.
            return (pointType == MultiplanePointType.Benchmark) ? split[4].Trim() : string.Empty;
        }

        /// <summary>
        /// Returns {latitude, longitude}, a NaN pair when the string has one token, or null when
        /// the "lat / lon" pattern is not found. The offset comes out separately.
        /// </summary>
        internal static double[] getBenchmarkLocation(string benchmarkString, out double benchmarkOffset)
        {
            var split = benchmarkString.Split(' ');

            #region detect benchmarkOffset
            // Based on the file specification, there are two cases in the string where benchmark offset should be defined

            // CASE 1. The string begins with a 'MB' descriptor >>> The Offset must occur within positions 3 and 4. So length is > 4.
            // 'MB' 'lat' '/' 'long' 'offset'
            // Valid lengths for CASE 1: 5, 6

            // CASE 2. The string does NOT begin with 'MB' >>> The Offset must occur within positions 1 and 2. So length is > 2.
            // 'lat' '/' 'long' 'offset'
            // Valid lengths for CASE 2: 3, 4

            int splitLength = split.Length;

            // The offset is read only when there are more than four tokens and the last one
            // parses. Seven tokens force it to 0, and four or fewer tokens leave it NaN.
            if (splitLength > 4 && split[splitLength - 1].TryParseDoubleInvariant(out double result))
            {
                //workaround if +Offset is not defined.
                if (splitLength == 7)
                    benchmarkOffset = 0;
                else
                    benchmarkOffset = result;
            }
            else benchmarkOffset = double.NaN;
            #endregion

            #region detect latitude and longitude

            // For example, "MB 40:00:00 / -105:00:00 12.5" has five tokens, so startIndex is 1 and
            // the offset is 12.5.
            int startIndex = (splitLength > 3 && string.Equals(split[0], "MB", StringComparison.InvariantCulture)) ? 1 : 0;

            if (split.Length == 1)
                return new[] { double.NaN, double.NaN };

            // The standard string includes a '/' separating latitude from longitude. Confirm the correct character.
            if (!string.IsNullOrEmpty(split[startIndex]) && split[startIndex + 1] == "/" && !string.IsNullOrEmpty(split[startIndex + 2]))
            {
                // Each side is converted with ColonSeparatedDMS2DD, latitude first, which is the
                // order readPointFromString expects.
                return new[] { ColonSeparatedDMS2DD(split[startIndex]), ColonSeparatedDMS2DD(split[startIndex + 2]) };
            }

            //force null if the point doesn't meet the parameters above
            return null;
            #endregion
        }

        [SuppressPropertyChangedWarnings]
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // The property setters call this only after a real change. The attribute keeps the
            // PropertyChanged weaver from warning about this hand-written raiser.
            PropertyChanged?.Invoke(this, eventArgs);
        }

    }

}
