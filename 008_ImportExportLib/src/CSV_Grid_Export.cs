/*
 * Exports surface rasters as comma-separated grids of elevation values, either to one file or to a
 * folder with one file per raster. Export turns a base instance into a single-file or folder
 * subtype through GetExportType, based on how many rasters there are, and then runs exportSingle
 * or exportFolder. exportFolder calls exportSingle once per raster with a one-item list. Settings
 * marked for caching, such as LengthType, are restored in the constructor and saved again only
 * after a successful export.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using PropertyChanged;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using static NGettext.Wpf.Translation;

namespace ImportExportLib;

using System.Threading;

[AddINotifyPropertyChangedInterface]
public class CSV_Grid_Export : IExportSingleFileOrFolder, ICacheable
{
    public event PropertyChangedEventHandler PropertyChanged;

    public CSV_Grid_Export()
    {
        // Restores cached settings; the subtypes created in GetExportType also run this before
        // their initializer overwrites them.
        CacheUtil.RestoreFromCache(this);
    }

    public bool SupportsRasters => true;

    public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;

    public bool SupportsLinework => false;

    public bool SupportsMarkers => false;

    public bool SupportsGuideLines => false;

    public bool SupportsImages => false;

    public bool SupportsSurvey => false;

    public string Name => _("CSV Grid");

    public string Description => _("Exports surfaces as a grid of points.");

    public string RequiredDescription => _("Surfaces");

    public const string COLUMN_TITLES = "Longitude,Latitude,Elevation";
    public string Warning { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// Defaults to Meters2 when nothing is cached; the factor for this unit scales the elevations
    /// in exportSingle.
    /// </summary>
    [Cache(LengthTypes.Meters2, int.MaxValue)]
    public LengthTypes LengthType { get; set; }
    public static LengthTypes[] ValidLengthTypes { get; } = [
        LengthTypes.Meters2,
        LengthTypes.Feet
    ];

    /// <summary>
    /// There are no format-specific checks, so a null result from the shared sanity check means the
    /// input is valid.
    /// </summary>
    public string? InvalidMessage(IEnumerable<RasterStoreFast>? rastersOrImages, IEnumerable<PointLabel>? pointLabels, IEnumerable<LineworkPath>? linework, IEnumerable<LineworkPath>? guidanceLines, IEnumerable<XYZPoint>? surveyPoints, int utmZone, string? utmNS)
    {
        var tmp = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
        if (tmp != null) return tmp;
        return null;
    }
    private string getExportLengthType()
    {
        if (LengthType != LengthTypes.Feet) return "";
        return "(ft)";
    }

    public bool Export(string outputPath, IEnumerable<RasterStoreFast>? rastersOrImages = null,
                       IEnumerable<PointLabel>? markers = null,
                       IEnumerable<LineworkPath>? lineworks = null,
                       IEnumerable<LineworkPath>? guidanceLines = null,
                       IEnumerable<XYZPoint>? surveyPoints = null,
                       int utmZone = 0, string? utmNS = null, ProgressChangedEventHandler? progressChanged = null, CancellationToken token = default)
    {
        using var _ = Telemetry.TrackFunction("CSV Grid", nameof(Export), token, ("Raster count", rastersOrImages?.Count()), ("Linework count", lineworks?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count()));

        // Subtype instances dispatch on their own type, while a base instance picks a subtype by
        // raster count.
        var export = this is IExportSingleFile || this is IExportFolder
            ? this
            : GetExportType(rastersOrImages, null, null, null, null, utmZone, utmNS);
        var val = export switch
        {
            IExportSingleFile _ => exportSingle(outputPath, rastersOrImages, utmZone, utmNS),
            IExportFolder _ => exportFolder(outputPath, rastersOrImages, utmZone, utmNS),
            _ => Path.GetExtension(outputPath) != null ? exportSingle(outputPath, rastersOrImages, utmZone, utmNS) : exportFolder(outputPath, rastersOrImages, utmZone, utmNS)
        };
        // Settings are persisted only on success, so a failed export leaves the previous cached
        // values in place.
        if (val) CacheUtil.CacheValues(this);
        _.Success = val;
        return val;
    }

    private bool exportSingle(string outputPath, IEnumerable<RasterStoreFast>? rastersOrImages = null, int utmZone = 0, string? utmNS = null, ProgressChangedEventHandler? progressChanged = null, CancellationToken token = default)
    {
        // Validation happens here, so in folder mode each raster is checked on its own as a
        // one-item list.
        if (!this.IsValid(rastersOrImages, null, null, null, null, utmZone, utmNS)) return false;
        // Refuses more than one raster, because the Single call below needs exactly one.
        if (GetExportType(rastersOrImages, null, null, null, null, utmZone, utmNS) is not IExportSingleFile) { Error = _("Unable to export a single file as there's multiple sets of data to export. Please report to support as this is likely a bug."); return false; }
        // With no rasters nothing is written and true is still returned.
        if (rastersOrImages != null && rastersOrImages.Any())
        {
            var single = rastersOrImages.Single();
            var envelope = single.Envelope;
            // Cells are multiplied by the factor Units.Meters2 gives for LengthType and one, then
            // rendered with comma delimiters; NullValue is passed to both calls to mark empty
            // cells.
            var csv = single.Grid.MultiplyGridByValueToNewGrid(single.NullValue, Units.Meters2(LengthType, 1)).ToCsv(single.NullValue, ',');
            File.WriteAllText(outputPath, csv);
            return true;
        }
        return true;
    }

    private bool exportFolder(string outputfolder, IEnumerable<RasterStoreFast>? rastersOrImages, int utmZone, string utmNS)
    {
        // An existing folder is accepted, and a null raster list leaves the folder empty and
        // returns true.
        Directory.CreateDirectory(outputfolder);
        foreach (var item in rastersOrImages ?? [])
        {
            // File names come from the translated raster name, made file-safe, so two rasters with
            // the same name write to one file and the later one replaces the earlier.
            var outputPath = Path.Combine(outputfolder, $"{_(item.RasterName).MakeValidFileName()}.csv");
            // The first failing raster stops the loop, and the rasters after it are not written.
            if (exportSingle(outputPath, [item], utmZone, utmNS) == false) return false;
        }
        return true;
    }

    public class CSV_Grid_ExportSingle : CSV_Grid_Export, IExportSingleFile
    {
        /// <summary>
        /// Reuses the plain CSV exporter's filter and extension so both offer the same save dialog.
        /// </summary>
        public new static string DefaultFileDialogFilter => CSV_Export.CSV_ExportSingle.DefaultFileDialogFilter;
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public static new string DefaultExtension = CSV_Export.CSV_ExportSingle.DefaultExtension;
    }
    public class CSV_Grid_ExportFolder : CSV_Grid_Export, IExportFolder
    {
        public string FolderDialogDescription => _("This folder will have all the selected items saved in it");
    }

    public IExport GetExportType(IEnumerable<RasterStoreFast>? rastersOrImages = null,
                                 IEnumerable<PointLabel>? markers = null,
                                 IEnumerable<LineworkPath>? linework = null,
                                 IEnumerable<LineworkPath>? guidanceLines = null,
                                 IEnumerable<XYZPoint>? surveyPoints = null,
                                 int utmZone = 0, string? utmNS = null)
    {
        // Carries the current settings into the new instance; for example three rasters give a
        // folder exporter, while one, none or a null list give a single-file exporter.
        if (rastersOrImages?.Count() > 1) return new CSV_Grid_ExportFolder() { LengthType = LengthType, Warning = Warning, Error = Error };
        return new CSV_Grid_ExportSingle() { LengthType = LengthType, Warning = Warning, Error = Error };
    }
}
