/*
 * Validates what an export is about to write and formats values for output. IsValid stores the
 * message from InvalidMessage in the export's Error and reports success when that message is null.
 * IsValidSanityCheck compares the export's Supports flags with the supplied rasters, markers,
 * lines and survey points, and returns a translated message or null. ValidateXYZPointExtraData
 * checks that survey columns agree across points, RasterSanityCheck checks that grids agree with
 * each other, and ToStringInvariant renders numbers and dates independent of culture.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using CommonLib.Models;
using MapLib;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
  public static partial class IExportHelpers
  {
    /// <summary>
    /// Checks that the given linework/Rasters/markers are valid by the export (using IsValidSanityCheck)
    /// and that the filename and directory given is valid.
    /// </summary>
    /// <returns>`true` if there is no error; the error message is stored in the export's Error.</returns>
    internal static bool IsValid(
      this IExport export,
      IEnumerable<RasterStoreFast> rasterOrImages = null,
      IEnumerable<PointLabel> markers = null,
      IEnumerable<LineworkPath> lineworks = null,
      IEnumerable<LineworkPath> guidanceLines = null,
      IEnumerable<XYZPoint> surveyPoints = null,
      int utmZone = -1,
      string utmNS = null)
    {
      string error = export.InvalidMessage(rasterOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS);
      // Error is overwritten on every call, so a successful check clears an earlier message.
      export.Error = error;
      return error == null;
    }

    internal static string IsValidSanityCheck(this IExport export,
      IEnumerable<RasterStoreFast> rastersOrImages,
      IEnumerable<PointLabel> markers,
      IEnumerable<LineworkPath> linework,
      IEnumerable<LineworkPath> guidanceLines,
      IEnumerable<XYZPoint> surveyPoints,
      int utmZone)
    {
      // Each check rejects data of a kind the export cannot write, while null or empty collections
      // pass. Only ARGBByte rasters count as images here.
      if (!export.SupportsMarkers && markers != null && markers.Any())
        return _("This export doesn't support markers");
      if (!export.SupportsLinework && linework != null && linework.Any())
        return _("This export doesn't support linework");
      if (!export.SupportsGuideLines && guidanceLines != null && guidanceLines.Any())
        return _("This export doesn't support guidance lines");
      if (!export.SupportsImages && rastersOrImages != null && rastersOrImages.Any(r => r.RasterDataType == RasterDataTypes.ARGBByte))
        return _("This export doesn't support images");
      if (!export.SupportsSurvey && surveyPoints != null && surveyPoints.Any())
        return _("This export doesn't support survey data");

      // Surfaces are rejected only when the export supports neither rasters nor images, because an
      // image-capable export also takes the raster collection.
      if (!export.SupportsRasters && !export.SupportsImages && rastersOrImages != null && rastersOrImages.Any())
        return _("This export doesn't support surfaces");
      if (export.SupportsRasters && !export.SupportsImages)
      {
        //Allow exports that don't support this to export all raster types
        if (export.SupportedRasters != AllRasterTypes && rastersOrImages != null)
        {
          // Layers typed None are refused before the type check, but only when SupportedRasters is
          // not AllRasterTypes.
          if (rastersOrImages.Any(r => r.LayerType == SurfaceLayerTypesV2.None))
            return _("One or more elevation layers seem to be malformed (no type data). Contact support to resolve.");
        }

        // Every raster whose LayerType is outside SupportedRasters is collected. The message lists
        // their distinct type descriptions, so two rasters of one unsupported type yield that
        // description once.
        var unsupportedTypes = rastersOrImages?.Where(r => !export.SupportedRasters.Contains(r.LayerType));
        if (unsupportedTypes != null && unsupportedTypes.Any())
          return _("This export doesn't support surfaces with the types: {0}", string.Join(", ", unsupportedTypes.Select(r => r.LayerType.Description()).Distinct()));
      }

      if (export is IExportWithReprojection iExportWithReprojection)
      {
        // A null Projection throws instead of returning a message. A UTM projection also requires
        // utmZone to pass IsUtmZone.
        if (iExportWithReprojection.Projection == null)
          throw new System.InvalidOperationException("Somehow the Projection was null. This is a developer error");
        if (iExportWithReprojection.Projection.CoordinateSystemType == GenericCoordinateSystemTypes.UTM && !CoordsConvert.IsUtmZone(utmZone))
          return _("Somehow no UTM zone was set. This is likely a developer error.");
      }

      // This flag becomes true as soon as any supported kind has at least one item. An export
      // supporting only markers passes with one marker, and with no markers it returns the no-data
      // message.
      var nothingSelectedToExport = false;

      ////Only check the ones present and everything is not nothing to export
      if (export.SupportsRasters)
        nothingSelectedToExport |= rastersOrImages != null && rastersOrImages.Any();
      if (export.SupportsImages)
        nothingSelectedToExport |= rastersOrImages != null && rastersOrImages.Any();
      if (export.SupportsMarkers)
        nothingSelectedToExport |= markers != null && markers.Any();
      if (export.SupportsLinework)
        nothingSelectedToExport |= linework != null && linework.Any();
      if (export.SupportsGuideLines)
        nothingSelectedToExport |= guidanceLines != null && guidanceLines.Any();
      if (export.SupportsSurvey)
        nothingSelectedToExport |= surveyPoints != null && surveyPoints.Any();
      if (!nothingSelectedToExport)
        return _("No data is selected to export.");

      return null;
    }

    public static bool ValidateXYZPointExtraData(this IEnumerable<XYZPoint<double>> xyzPoint)
    {
      if (xyzPoint == null || !xyzPoint.Any())
        return true; //No points? Let them export

      // Each point's Tag is read as its list of extra columns, and a Tag that is not such a list
      // counts as no columns.
      var exportColLists = xyzPoint.Select(x => x.Tag as IEnumerable<ExportCol>).ToList();
      if (exportColLists.All(c => c == null))
        return true; //Nothing? OK then
      if (exportColLists.Any(c => c == null))
        return false; //Inconsistent points? Not OK

      // Column names must match the first point's names in the same order, so [Depth, Time]
      // against [Time, Depth] fails SequenceEqual.
      var names = exportColLists.First().Select(c => c.Name).ToArray();
      foreach (var exportCol in exportColLists.Skip(1))
        if (!exportCol.Select(d => d.Name).SequenceEqual(names))
          return false; //Inconsistent names

      return true; //Passed all checks
    }

    /// <summary>
    /// Converts common numeric and date values to a string using the invariant culture.
    /// </summary>
    public static string ToStringInvariant(this object obj)
    {
      // Only the listed numeric types and DateTime use the invariant culture. Any other value,
      // including strings and enums, falls back to its own ToString.
      switch (obj)
      {
        case short shortValue:
          return shortValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        case int intValue:
          return intValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        case float floatValue:
          return floatValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        case double doubleValue:
          return doubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        case long longValue:
          return longValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        case decimal decimalValue:
          return decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        case System.DateTime dateTimeValue:
          return dateTimeValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        default:
          return obj.ToString();
      }
    }

    internal static string RasterSanityCheck(IEnumerable<RasterStoreFast> rasters, bool isNoneValid = false)
    {
      // With no rasters the result depends on isNoneValid: a message when it is false, null when
      // it is true.
      if (rasters == null || !rasters.Any())
      {
        if (!isNoneValid)
          return _("No raster layers are present");
        return null;
      }

      // Every raster must have exactly the first raster's CellWidth, compared with !=, so 0.5 and
      // 0.5000001 count as different.
      var cellWidth = rasters.First().CellWidth;
      var envelope = rasters.First().Envelope;
      foreach (var r in rasters)
      {
        if (r.CellWidth != cellWidth)
          return _("There is an issue with the grids. We couldn't get the pixel size details");
        // Rect is a value type, so envelope is a local copy that Intersect narrows in place. Once
        // two envelopes fail to overlap it becomes Rect.Empty and stays empty.
        envelope.Intersect(r.Envelope);
      }

      if (envelope == Rect.Empty)
        return _("It appears that the selected surfaces do not overlap.");
      return null;
    }
  }
}
