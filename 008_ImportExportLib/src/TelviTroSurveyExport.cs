/*
 * Writes an .ags text file from either survey points or one surface raster, one point per line as
 * latitude, longitude, elevation and a point code. InvalidMessage decides whether the input is
 * acceptable. Export then sends survey points to ExportSurvey or the single raster to
 * ExportRaster. Both static writers convert UTM positions to latitude and longitude, format
 * numbers with invariant culture, and return the text they wrote to disk.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace ImportExportLib;

[AddINotifyPropertyChangedInterface]
public class TelviTroSurveyExport : IExportSingleFile
{
    public event PropertyChangedEventHandler PropertyChanged;

    public static string DefaultExtension = ".ags";
    public static string DefaultFileDialogFilter => $"AGPS Survey File (*{DefaultExtension})|*{DefaultExtension}";
    public string Extension => DefaultExtension;
    public string FileDialogFilter => DefaultFileDialogFilter;

    public bool SupportsRasters => true;
    public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;
    public bool SupportsLinework => false;
    public bool SupportsMarkers => false;
    public bool SupportsGuideLines => false;
    public bool SupportsImages => false;
    public bool SupportsSurvey => true;
    public string Name => _("aGPS Export");
    public string Description => _("Used by aGPS and AMW software products.");
    public string RequiredDescription => _("Either survey data or a single surface");

    public string Warning { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// A null return means valid. The checks run in order: no data at all; then both kinds together
    /// or two or more rasters (&amp;&amp; binds tighter than ||, so either case fails); then survey
    /// points without a valid UTM zone.
    /// </summary>
    public string? InvalidMessage(IEnumerable<RasterStoreFast>? rastersOrImages, IEnumerable<PointLabel>? pointLabels, IEnumerable<LineworkPath>? linework, IEnumerable<LineworkPath>? guidanceLines, IEnumerable<XYZPoint>? surveyPoints, int utmZone, string? utmNS)
    {
        var tmp = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
        if (tmp != null) return tmp;

        if ((surveyPoints is null || !surveyPoints.Any()) && (rastersOrImages is null || !rastersOrImages.Any()))
            return _("There was no valid data selected");
        else if (surveyPoints is not null && surveyPoints.Any() && rastersOrImages is not null && rastersOrImages.Any() || rastersOrImages is not null && rastersOrImages.CountIsGreaterOrEqualTo(2))
            return _("This only supports either elevation data or survey data, not both.");
        else if (surveyPoints is not null && surveyPoints.Any() && !CoordsConvert.IsUtmZone(utmZone))
            return _("Somehow no UTM zone was set. This is likely a developer error.");

        return null;
    }
    public bool Export(string outputPath, IEnumerable<RasterStoreFast>? rastersOrImages = null,
                       IEnumerable<PointLabel>? markers = null,
                       IEnumerable<LineworkPath>? lineworks = null,
                       IEnumerable<LineworkPath>? guidanceLines = null,
                       IEnumerable<XYZPoint>? surveyPoints = null,
                       int utmZone = 0, string? utmNS = null, ProgressChangedEventHandler? progressChanged = null, CancellationToken token = default)
    {
        // Validation runs before the telemetry scope opens, so rejected input is never tracked.
        if (!this.IsValid(rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS)) return false;
        using var _ = Telemetry.TrackFunction("AGPS", nameof(Export), token, ("Raster count", rastersOrImages?.Count()), ("Linework count", lineworks?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count()));

        // Survey points are checked first, but validation has already ruled out getting both kinds
        // together.
        if (surveyPoints is not null && surveyPoints.Any())
        {
            ExportSurvey(outputPath, surveyPoints, utmZone, utmNS);
            return true;
        }
        else if (rastersOrImages is not null && rastersOrImages.Any())
        {
            // Single cannot throw on count here, because validation rejects two or more rasters.
            ExportRaster(outputPath, rastersOrImages.Single());
            return true;
        }
        else
        {
            _.Success = false;
            return false;
        }
    }

    public static string ExportSurvey(string outputPath, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
    {
        var timer = Stopwatch.StartNew();
        StringBuilder builder = new();
        // The first written row gets the 0mb code and every later row gets 3GRD.
        bool _firstLine = true;
        foreach (var point in surveyPoints)
        {
            // X and Y are UTM values in the caller's zone and hemisphere; the result holds
            // longitude in X and latitude in Y, and latitude is written first.
            Point ll = CoordsConvert.ConvertUtmToLl(point.X, point.Y, utmZone, utmNS);
            string lat = ll.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string lng = ll.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Invariant culture keeps '.' as the decimal separator in every locale, so the comma
            // delimiters stay clear; elevation is rounded to three places, e.g. 12.34567 becomes
            // 12.346.
            string elev = Math.Round(point.Z, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
            builder.AppendLine($"{lat}, {lng}, {elev}, {(_firstLine ? "0mb" : "3GRD")}");
            _firstLine = false;
        }
        File.WriteAllText(outputPath, builder.ToString());
        Telemetry.Obsolete_TrackFeature("Export", "AGPS", "Survey", "Survey", timer.Elapsed);

        // Returns the same text it wrote, so an empty point list gives an empty file and an empty
        // string.
        return builder.ToString();
    }

    public static string ExportRaster(string outputPath, RasterStoreFast rasterStore)
    {
        var timer = Stopwatch.StartNew();
        StringBuilder builder = new();
        double[,] grid = rasterStore.Grid;
        int cnt_x = rasterStore.ColumnCount;
        int cnt_y = rasterStore.RowCount;
        double img_no_val = rasterStore.NullValue;
        bool _firstLine = true;
        // Columns form the outer loop and the grid is indexed [column, row], so all rows of one
        // column are written together.
        for (int i = 0; i < cnt_x; i++)
        {
            for (int y = 0; y < cnt_y; y++)
            {
                // Cells equal to NullValue are skipped; CompareTo treats NaN as equal to NaN, so a
                // NaN null value is filtered too.
                if (grid[i, y].CompareTo(img_no_val) != 0)
                {
                    // Positions come from the raster's own grid-to-UTM mapping, zone and
                    // hemisphere, not from the arguments Export received.
                    Point utm = rasterStore.GridPoint2UTM(i, y);
                    Point ll = CoordsConvert.ConvertUtmToLl(utm.X, utm.Y, rasterStore.UTMZone, rasterStore.UTMNS);
                    string lat = ll.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string lng = ll.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string elev = Math.Round(grid[i, y], 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // The 0mb code goes to the first point actually written, even if earlier cells
                    // were skipped.
                    builder.AppendLine($"{lat}, {lng}, {elev}, {(_firstLine ? "0mb" : "3GRD")}");
                    _firstLine = false;
                }
            }
        }
        File.WriteAllText(outputPath, builder.ToString());
        Telemetry.Obsolete_TrackFeature("Export", "AGPS", "Raster", "Raster", timer.Elapsed);

        return builder.ToString();
    }
}
