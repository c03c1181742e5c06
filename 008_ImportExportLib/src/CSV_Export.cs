/*
 * Writes the selected surfaces, markers, linework and survey points as delimited text, with UTM
 * positions converted to longitude/latitude. Export picks the separator from the file extension,
 * records telemetry, and then decides through GetExportType whether to write one file or a folder
 * of files. exportFolder calls exportSingle once per data set. Each exportSingle writes a heading
 * row from getHeadingLine and then one row per point from getLine, which must get that same
 * heading list so the fields line up. After a successful export the settings are cached, and the
 * nested CSV_ExportSingle and CSV_ExportFolder classes mark which export interface applies.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using T = NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>supports converting the following to CSV. Raster, Pointlables, Linework, Survey</summary>
    public class CSV_Export : System.ComponentModel.INotifyPropertyChanged, IExportSingleFileOrFolder, ICacheable
    {
        /// <summary>
        /// Heading and row writers both join fields with Separator. Export sets it to a tab for a
        /// .tsv path and to a comma for a .csv path; any other extension keeps the current value.
        /// </summary>
        public string Separator = ",";

        /// <summary>
        /// Restores cached property values such as LengthType, which Export saves through
        /// CacheValues only after a successful export.
        /// </summary>
        public CSV_Export() => this.RestoreFromCache();

        public bool SupportsRasters => true;
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;
        public bool SupportsLinework => true;
        public bool SupportsMarkers => true;
        /// <summary>
        /// Because this is false, InvalidMessage skips the guideline check, although GetExportType
        /// still counts guidance lines.
        /// </summary>
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;
        public bool SupportsSurvey => true;

        public string Name => T._("CSV");
        public string Description => T._("Exports a CSV of the selected data in latitude/longitude. Change the separator by changing extension when saving.");
        public string RequiredDescription => T._("Surfaces, lines, markers, or surveys.");

        string warning;
        /// <summary>
        /// Warning and Error raise PropertyChanged only when the new value differs from the stored
        /// one.
        /// </summary>
        public string Warning { get => warning; set { if (warning == value) return; warning = value; onPropertyChanged(nameof(Warning)); } }

        string error;
        public string Error { get => error; set { if (error == value) return; error = value; onPropertyChanged(nameof(Error)); } }

        LengthTypes lengthType;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// LengthType picks the elevation unit: FEET gives an "Elevation(ft)" column with converted
        /// values, and any other value gives "Elevation(m)".
        /// </summary>
        [CacheAttribute(LengthTypes.LONGITUDE_DECIMAL_DEG, int.MaxValue)]
        public LengthTypes LengthType { get => lengthType; set { if (lengthType == value) return; lengthType = value; onPropertyChanged(nameof(LengthType)); } }
        public static LengthTypes[] ValidLengthTypes { get; } = [LengthTypes.LONGITUDE_DECIMAL_DEG, LengthTypes.FEET];

        /// <summary>
        /// Returns null when the data can be exported, otherwise the first failing message. It runs
        /// the shared sanity check first, then requires a valid UTM zone whenever survey points or
        /// markers are present, because getLine converts every point from UTM. Last, it checks the
        /// extra export data of each supported point set.
        /// </summary>
        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            var err = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (err is not null)
                return err;
            if ((surveyPoints is not null && surveyPoints.Any()) || (pointLabels is not null && pointLabels.Any()))
            {
                if (!CoordsConvert.IsUtmZone(utmZone))
                    return T._("Somehow no UTM zone was set. This is likely a developer error.");
            }
            if (SupportsSurvey && !IExportHelpers.ValidateXYZPointExtraData(surveyPoints))
                return T._("The survey data is malformed. Please report this to support");
            // SupportsGuideLines is false in this class, so this block never runs here.
            if (SupportsGuideLines && guidanceLines is not null)
            {
                if (!IExportHelpers.ValidateXYZPointExtraData(guidanceLines.SelectMany(g => g.Path)))
                    return T._("The guideline data is malformed. Please report this to support");
            }
            if (SupportsLinework && linework is not null)
            {
                if (!IExportHelpers.ValidateXYZPointExtraData(linework.SelectMany(g => g.Path)))
                    return T._("The linework data is malformed. Please report this to support");
            }
            return null;
        }

        /// <summary>exports to CSV</summary>
        /// <param name="outputPath">if a file, will output a single CSV. Otherwise, will output all 
        /// linework found in folder and subfolders</param>
        /// <param name="surveyPoints">columns must match restrictions provided, IE columns can't be "(in English units) Latitude, Longitude, Elevation, AltitudeUnits"</param>
        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken token = new CancellationToken())
        {
            // The extension compare ignores case, so "out.TSV" selects a tab separator just as
            // "out.tsv" does.
            if (System.IO.Path.GetExtension(outputPath).Equals(".TSV", StringComparison.InvariantCultureIgnoreCase))
                Separator = "\t";
            else if (System.IO.Path.GetExtension(outputPath).Equals(".CSV", StringComparison.InvariantCultureIgnoreCase))
                Separator = ",";
            // Tracking is disposed when the method returns. Each Count call enumerates its
            // sequence once, and null inputs are logged as null counts.
            using var track = Telemetry.TrackFunction("CSV", "Export",
                token,
                ("Raster count", rastersOrImages?.Count()),
                ("Linework count", lineworks?.Count()),
                ("GuidanceLines count", guidanceLines?.Count()),
                ("SurveyPoints count", surveyPoints?.Count()),
                (nameof(LengthType), LengthType),
                (nameof(Separator), Separator));
            try
            {
                // A plain CSV_Export implements neither export interface, so GetExportType
                // replaces it with a Single or Folder instance. CSV_ExportSingle and
                // CSV_ExportFolder instances keep themselves.
                IExport export = this;
                if (!((export as IExportSingleFile) is not null || (export as IExportFolder) is not null))
                    export = this.GetExportType(rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS);
                // A single-file type is written with exportSingle. Any other type goes to
                // exportSingle while the path's extension is non-null and the type is not a folder
                // type; otherwise a folder type goes to exportFolder.
                var success = (export as IExportSingleFile is not null || (System.IO.Path.GetExtension(outputPath) != null && export as IExportFolder is null)
                    ? exportSingle(outputPath, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS)
                    : export as IExportFolder is not null
                    ? exportFolder(outputPath, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS)
                    : System.IO.Path.GetExtension(outputPath) is null
                    ? exportFolder(outputPath, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS)
                    : exportSingle(outputPath, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS));
                // Settings are cached only when the export succeeds, so a failed run does not
                // change what the constructor restores next time.
                if (success)
                    this.CacheValues();
                track.Success = success;
                return success;
            }
            catch (Exception e)
            {
                // The exception is recorded on the tracker and then rethrown unchanged.
                track.TrackException(e);
                throw;
            }
        }

        /// <summary>
        /// Rounds both coordinates to the nearest 1e-9 degree, e.g. 12.3456789012 becomes
        /// 12.345678901.
        /// </summary>
        private Point setPointDecimal(Point point)
        {
            var dec = 1e-9;
            return new Point(point.X.RoundToNearest(dec), point.Y.RoundToNearest(dec));
        }

        /// <summary>exports to CSV</summary>
        /// <param name="outputPath">if a file, will output a single CSV. Otherwise, will output all 
        /// linework found in folder and subfolders</param>
        /// <param name="surveyPoints">columns must match restrictions provided, IE columns can't be "(in English units) Latitude, Longitude, Elevation, AltitudeUnits"</param>
        bool exportSingle(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            // If validation fails, this returns false before any file is created.
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS))
                return false;
            // CreateText overwrites an existing file, and the writer is disposed on every return
            // path.
            using var file = System.IO.File.CreateText(outputPath);
            // Only one data set may reach this point. Several sets set Error and return false.
            if (GetExportType(rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS) is not IExportSingleFile)
            {
                Error = T._("Unable to export a single file as there's multiple sets of data to export. Please report to support as this is likely a bug.");
                return false; // people can loop themselves if necessary
            }
            // The order of checks is survey, markers, linework, raster, and only the first
            // non-empty set is written.
            if (surveyPoints is not null && surveyPoints.Any())
            {
                var heading = getHeadingLine(surveyPoints);
                file.WriteLine(string.Join(Separator, heading));
                foreach (XYZPoint p in surveyPoints)
                    file.WriteLine(getLine(heading, p, utmZone, utmNS));
                return true;
            }
            if (markers is not null && markers.Any())
            {
                // When at least one marker has a label, each marker without a "name" export column
                // (any case) gets a "Name" column holding its label, even a blank label. This
                // changes the marker's Position in place.
                if (markers.Any(m => !string.IsNullOrWhiteSpace(m.Label)))
                {
                    foreach (var marker in markers)
                    {
                        var ecs = marker.Position.Exports;
                        if (ecs is null || !ecs.Any(x => x.Name.EqualsIgnoringCase("name")))
                        {
                            marker.Position.Exports = marker.Position.Exports ?? [];
                            marker.Position.Exports.Add(new ExportCol("Name", marker.Label));
                        }
                    }
                }
                // The array lets the heading and the rows read the same position objects,
                // including the Name columns just added.
                var points = markers.Select(m => m.Position).ToArray();
                var heading = getHeadingLine(points);
                file.WriteLine(string.Join(Separator, heading));
                foreach (XYZPoint p in points)
                    file.WriteLine(getLine(heading, p, utmZone, utmNS));
                return true;
            }
            if (lineworks is not null && lineworks.Any())
            {
                // Single throws if more than one linework is passed. GetExportType sends multiple
                // lineworks to the folder path instead.
                var pnts = lineworks.Single().Path.Cast<XYZPoint>();
                var heading = getHeadingLine(pnts);
                file.WriteLine(string.Join(Separator, heading));
                foreach (var p in pnts)
                    file.WriteLine(getLine(heading, p, utmZone, utmNS));
                return true;
            }
            if (rastersOrImages is not null && rastersOrImages.Any())
            {
                var store = rastersOrImages.Single();
                // The dummy point has a Z and no exports, so the heading is Longitude, Latitude
                // and the elevation column, which suits raster cells.
                var heading = getHeadingLine([new XYZPoint(1, 2, 3)]); // to show the heading column titles of lat,lon,elev
                file.WriteLine(string.Join(Separator, heading));
                // The grid is indexed [column, row], and cells equal to NullValue are skipped.
                // Each other cell becomes a UTM point through GridPoint2UTM, with the cell value
                // as Z.
                for (int r = 0; r < store.RowCount; ++r)
                {
                    for (int c = 0; c < store.ColumnCount; ++c)
                    {
                        var value = store.Grid[c, r];
                        if (value != store.NullValue)
                            file.WriteLine(getLine(heading, new XYZPoint(store.GridPoint2UTM(c, r), value), utmZone, utmNS));
                    }
                }
                return true;
            }
            return true; // nothing to export, but not an error
        }

        /// <summary>
        /// Builds Longitude, Latitude, the elevation column only if some point has Z, and then
        /// every distinct export column name. Altitude, Elevation and AltitudeUnits are left out
        /// because they feed the elevation field. For example, a point with Z and exports "Name"
        /// and "Altitude" gives Longitude, Latitude, Elevation(m), Name. Names here are compared
        /// case-sensitively, while getLine matches them ignoring case.
        /// </summary>
        protected virtual IList<string> getHeadingLine(IEnumerable<XYZPoint> points)
        {
            ExceptionHelper.ThrowIfArgNull(points, nameof(points));
            var head = (points.Any(p => p.HasZ) ? new[] { "Longitude", "Latitude", elevColumnName() }
            : new[] { "Longitude", "Latitude" }).ToList();
            var cols = points.Where(p => p.Exports is not null)
                .SelectMany(p => p.Exports.Select(kv => kv.Name))?.Where(e => e is not null)?.Distinct() ?? [];
            head.AddRange(cols.Where(c => c != "Altitude" && c != "Elevation" && c != "AltitudeUnits"));
            // Distinct also drops an export column that repeats a fixed heading, such as one named
            // "Longitude".
            return head.Distinct().ToArray();
        }

        /// <summary>
        /// getLine finds the elevation column by this name, so LengthType must not change between
        /// writing the heading and writing the rows.
        /// </summary>
        string elevColumnName()
        {
            return "Elevation" + (LengthType == LengthTypes.FEET ? "(ft)" : "(m)");
        }

        /// <summary>
        /// Fields follow the heading order: longitude (X) and latitude (Y) after conversion and
        /// rounding, then elevation, then export columns. Export values are matched by name
        /// ignoring case. A missing value gives an empty field, since string.Join writes null as
        /// empty. Values are written without quoting.
        /// </summary>
        protected virtual string getLine(IEnumerable<string> columnHeadings, XYZPoint point3d, int utmZone, string utmNS)
        {
            //Convert UTM to Make up Lat-Long coordinates use a extend method
            var dlatLong = setPointDecimal(CoordsConvert.ConvertUtmToLl(point3d, utmZone, utmNS));
            var result = new List<string>()
                {
                    dlatLong.X.ToStringInvariant(),
                    dlatLong.Y.ToStringInvariant(),
                };
            if (columnHeadings.Contains(elevColumnName()))
            {
                // An Altitude export is used only when its value is a double, and it takes
                // priority over Z. Either value passes through Units.Meters2 with LengthType and
                // is rounded to 0.0001, e.g. 1.234567 becomes 1.2346. With neither value the field
                // is empty.
                if (point3d.Exports?.FirstOrDefault(d => d.Name == "Altitude")?.Value is double alt)
                    result.Add(Units.Meters2(LengthType, alt).RoundToNearest(0.0001).ToStringInvariant());
                else
                    result.Add(point3d.HasZ ? Units.Meters2(LengthType, point3d.Z).RoundToNearest(0.0001).ToStringInvariant() : "");
            }
            // Longitude, latitude and elevation were already added above, so they are excluded
            // here to avoid duplicate fields.
            foreach (var heading in columnHeadings.Where(c => !c.EqualsIgnoringCase("Longitude") && !c.EqualsIgnoringCase("Latitude") && !c.EqualsIgnoringCase(elevColumnName())))
                result.Add(point3d.Exports?.FirstOrDefault(d => d.Name.EqualsIgnoringCase(heading))?.Value?.ToStringInvariant());
            return string.Join(Separator, result);
        }

        /// <summary>
        /// Creates the folder (this succeeds if it already exists) and writes the survey file, then
        /// the markers file, then one file per raster and one per linework. It stops at the first
        /// failed exportSingle, leaving files already written in place.
        /// </summary>
        private bool exportFolder(string outputfolder, IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> markers, IEnumerable<LineworkPath> lineworks, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // GetNextUniqueFilename keeps equal labels from overwriting each other. The extension
            // is .tsv for a tab separator, otherwise DefaultExtension.
            string getSaveFilename(string name) => CommonLib.HelperCode.FileHelpers.GetNextUniqueFilename(
                System.IO.Path.Combine(outputfolder, name + (Separator == "\t" ? ".tsv" : CSV_Export.CSV_ExportSingle.DefaultExtension)));
            System.IO.Directory.CreateDirectory(outputfolder);
            if (surveyPoints is not null && surveyPoints.Any())
            {
                var filename = getSaveFilename(T._("survey"));
                if (!exportSingle(filename, surveyPoints: surveyPoints, utmZone: utmZone, utmNS: utmNS))
                    return false;
            }
            if (markers is not null && markers.Any())
            {
                var filename = getSaveFilename(T._("Markers"));
                if (!exportSingle(filename, markers: markers, utmZone: utmZone, utmNS: utmNS))
                    return false;
            }
            foreach (var ras in rastersOrImages ?? [])
            {
                // A blank raster or line name falls back to a translated default, and
                // MakeValidFileName is applied before the name becomes a file name.
                var rname = string.IsNullOrWhiteSpace(ras.RasterName) ? T._("Surface") : ras.RasterName;
                var filename = getSaveFilename(rname.MakeValidFileName());
                if (!exportSingle(filename, rastersOrImages: [ras], utmZone: utmZone, utmNS: utmNS))
                    return false;
            }
            foreach (var lw in lineworks ?? [])
            {
                var name = string.IsNullOrWhiteSpace(lw.Label) ? T._("Line") : lw.Label;
                var filename = getSaveFilename(name.MakeValidFileName());
                if (!exportSingle(filename, lineworks: [lw], utmZone: utmZone, utmNS: utmNS))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The region count is the number of rasters plus lineworks plus guidance lines. A folder
        /// export is chosen when that count exceeds one, when it is non-zero alongside markers or
        /// survey points, or when markers and survey points are both present. Examples: one raster
        /// alone gives single, two lineworks give folder, and markers with survey points give
        /// folder. The new instance copies LengthType, Warning and Error, while its Separator
        /// starts at the field default.
        /// </summary>
        public IExport GetExportType(IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null)
        {
            var region = (rastersOrImages?.Count() ?? 0) + (linework?.Count() ?? 0) + (guidanceLines?.Count() ?? 0);
            if (region > 1 || (region != 0 && markers is not null && markers.Any()) || (region != 0 && surveyPoints is not null && surveyPoints.Any()) ||
                (markers is not null && markers.Any() && surveyPoints is not null && surveyPoints.Any()))
                return new CSV_ExportFolder() { LengthType = LengthType, Warning = this.Warning, Error = this.Error };
            else
                return new CSV_ExportSingle() { LengthType = LengthType, Warning = this.Warning, Error = this.Error };
        }

        /// <summary>Checks that the commas, newlines, and backetties are not contained in columnContent</summary>
        public static bool columnContentSanityCheck(string columnContent)
        {
            // Returns false if the text contains a double quote, comma or newline; an empty string
            // returns true. A null argument throws when ToLower is called on it.
            var stringChecks = columnContent.ToLower();
            if (stringChecks.Contains("\"") || stringChecks.Contains(",") || stringChecks.Contains("\n"))
                return false;
            return true;
        }

        /// <summary>
        /// Invoking through ?. means nothing happens when no handler is subscribed.
        /// </summary>
        protected void onPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// The extension and dialog filter follow Separator: a tab gives ".tsv" and lists the TSV
        /// filter first, and any other separator gives DefaultExtension with the CSV filter first.
        /// </summary>
        public class CSV_ExportSingle : CSV_Export, IExportSingleFile
        {
            /// <summary>
            /// DefaultExtension is also used by exportFolder to name comma-separated output files.
            /// </summary>
            public static string DefaultExtension = ".csv";
            public static string DefaultFileDialogFilterCSV => "Comma separated file (" + DefaultExtension + ")|*" + DefaultExtension;
            public static string DefaultFileDialogFilterTSV => "Tab separated file (.tsv)|*.tsv";
            public static string DefaultFileDialogFilter => DefaultFileDialogFilterCSV + "|" + DefaultFileDialogFilterTSV;
            public string Extension => Separator == "\t" ? ".tsv" : DefaultExtension;
            public string FileDialogFilter => Separator == "\t" ? DefaultFileDialogFilterTSV + "|" + DefaultFileDialogFilterCSV : DefaultFileDialogFilter;
        }

        /// <summary>
        /// The folder variant only adds the description shown in the folder picker.
        /// </summary>
        public class CSV_ExportFolder : CSV_Export, IExportFolder
        {
            public string FolderDialogDescription => T._("This folder will have all the selected items saved in it");
        }
    }
}
