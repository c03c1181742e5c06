/*
 * Reads LAS/LAZ point clouds through LASzip and turns the chosen points into one elevation-survey
 * point layer in the map's UTM projection. Scan comes before an import: it opens the file, guesses
 * a source projection from the GeoTIFF-style key records in the header or from whether the extent
 * fits latitude/longitude ranges, and fills Classes with one entry per classification found.
 * ImportInternal then keeps only points whose class is checked, reprojects the header extent to
 * WGS 84 to pick the UTM zone, and reprojects every kept point into that zone. Projection and
 * Classes raise PropertyChanged so a bound UI can show and edit these guesses.
 */
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using JohnDeere.EIC.Models.FileImport;
using JohnDeere.UnitSystem;
using LASzip.Net;
using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ImportExportLib.ReprojectionHelpers;
using static NGettext.Wpf.Translation;
using Window = System.Windows.Window;

namespace ImportExportLib;

public class LAS_Import : ImportBase, IImportSingleFile, INotifyPropertyChanged, IImportWithReprojection, ICanScan
{
    /// <summary>
    /// Scan writes its guess into this object through SetProjectionTo and HelperString instead of
    /// replacing it, so other holders of the object returned by
    /// ImportFactory.GetProjectionSingleton see the change.
    /// </summary>
    private SelectProjectionData _projection = ImportFactory.GetProjectionSingleton();
    /// <summary>
    /// Filled by Scan and read by ImportInternal; toggling IsChecked on entries chooses which
    /// classifications are imported.
    /// </summary>
    private List<LasClass> _classes;

    #region Constructors

    public LAS_Import() : base(() => _("LAS/LAZ"), "LAS", true, true, false, true)
    {
        
    }

    #endregion

    public string Extension => DefaultExtension;
    public static string DefaultExtension = ".las";
    public string FileDialogFilter => DefaultFileDialogFilter;
    public static string DefaultFileDialogFilter = "LASer file format (*.las/z)|*.las;*.laz";
    public override string Description => _("Brings in laser/lidar data. Supports resampling to avoid system slowdowns when working with massive datasets.");

    public SelectProjectionData Projection
    {
        get => _projection;
        set
        {
            // An equal value returns early so PropertyChanged is raised only on a real change.
            if (Equals(_projection, value))
                return;

            _projection = value;
            OnPropertyChanged(nameof(Projection));
        }
    }
    /// <summary>
    /// Passed as false to GetSelectedProjectionInfo in ImportInternal.
    /// </summary>
    public bool SupportsUnitsReprojection => false;


    public List<LasClass> Classes
    {
        get => _classes;
        set
        {
            if (Equals(Classes, value))
                return;

            _classes = value;
            OnPropertyChanged(nameof(Classes));
        }
    }

    public Task<string> Scan(string path, CancellationToken cancellationToken = default)
    {
        // The telemetry scope and the LASzip reader are disposed when Scan returns, whether it
        // finishes or throws on cancellation.
        using var telemetry = Telemetry.TrackFunction(TelemetryName, nameof(Scan), cancellationToken);
        using var lasData = openFile(path);
        var (probableProjection, helperString) = getProbableProjection(lasData);
        cancellationToken.ThrowIfCancellationRequested();
        Projection.SetProjectionTo(probableProjection);
        cancellationToken.ThrowIfCancellationRequested();
        // A missing citation becomes an empty string, and surrounding whitespace is trimmed.
        Projection.HelperString = (helperString ?? "").Trim();
        cancellationToken.ThrowIfCancellationRequested();
        // This pass reads every point in the file to count classes.
        Classes = readPointClassesFromLas(lasData);
        cancellationToken.ThrowIfCancellationRequested();
        // The returned string is always empty; results reach callers through Projection and
        // Classes.
        return Task.FromResult("");
    }

    /// <summary>
    /// Callers own the returned reader and dispose it, as Scan and ImportInternal do with using.
    /// </summary>
    private laszip openFile(string filename)
    {
        var laszip = LASzip.Net.laszip.Create();
        laszip.OpenReader(filename);
        return laszip;
    }

    internal override Task<ImportResults> ImportInternal(string filename, Tracker tracker, ProgressChangedEventHandler progressChanged = null,
        CancellationToken cancellationToken = default)
    {
        // Logs one line per class, such as "excl. 7 <class name> 320", so the tracker records
        // which classes were kept.
        tracker.AddParameters(
                              ("Classes", string.Join("\n", Classes.Select(c => 
                                                                            $"{(c.IsChecked ? "incl." : "excl.")} {(byte)c.ClassId} {c.ClassName} {c.Count}")))
                             );

        //build projection info
        var pi = Projection?.GetSelectedProjectionInfo(UtmManager.UTMZone, UtmManager.UTMNS, SupportsUnitsReprojection);

        // Without a source projection nothing can be reprojected, so the import stops with an
        // error before the file is opened.
        if (pi == null)
            return Task.FromResult(ImportResults.Error(_("Please select a projection"), this, filename));
        
        using var lasData = openFile(filename);


        // Depends on Scan having set Classes; checked entries become the byte values that points
        // are matched against.
        var allClassifications = Classes.Where(c => c.IsChecked).Select(c => (byte)c.ClassId)
            .ToList();
        var allPoints = lasData.ReadAllPoints();
        // Where only builds the filter; points are tested against allClassifications when the
        // sequence is enumerated further down.
        allPoints = allPoints.Where(
                                    //only observe usable class points
                                    p =>
                                        allClassifications.Contains(p.classification));

        //Project from their points to Lat Long
        var WGS84 = ProjectionInfo.FromEpsgCode(4326);
        cancellationToken.ThrowIfCancellationRequested();
        // With a header present the extent comes from its bounds, so no pass over the points is
        // needed here.
        var extent = determineExtentOfLasData(lasData);
        var extent_WGS84 = extent.Reproject(pi, WGS84);
        // The WGS 84 extent lets UtmManager choose a zone when needed; false means the data can't
        // be placed and the import ends with an error.
        if (!UtmManager.SetUTMZoneIfRequired(extent_WGS84))
        {
            return Task.FromResult(new ImportResults { ErrorMessage = _("Can't import the data, it's too far away") });
        }
        cancellationToken.ThrowIfCancellationRequested();
        //Project from Lat Long to Display
        var MapProjection = ProjectionHelpers.GetProjection(UtmManager.UTMZone, UtmManager.UTMNS);
        var extent_Display = extent.Reproject(pi, MapProjection);

        //project their points to display coordinates
        cancellationToken.ThrowIfCancellationRequested();
        // Kept points go from the source projection pi straight to the UTM map projection; ToList
        // makes reading, filtering and reprojection run here, while the reader is still open.
        var points = lasData.ReadAllCoordinates(allPoints)
                            .Select(p => new XYZPoint(p))
                            .Reproject(pi, MapProjection)
                            .ToList();

        return Task.FromResult(new ImportResults
        {
            PointLayers = new[]
            {
                new ImportPointsLayer
                {
                    // All kept points go into a single list inside one layer.
                    Name = "LiDAR Points",
                    Points = new List<IList<XYZPoint>> { points},
                    LineType = ImportPointsType.ElevationSurvey_Simplified
                }
            }
        });
    }

    /// <summary>
    /// Example: header min (1000, 2000) and max (1500, 2600) give a Rect at (1000, 2000) with width
    /// 500 and height 600.
    /// </summary>
    private static Rect determineExtentOfLasData(laszip laszipData)
    {
        if (laszipData.header != null)
            return new Rect(laszipData.header.min_x, laszipData.header.min_y,
                            laszipData.header.max_x - laszipData.header.min_x,
                            laszipData.header.max_y - laszipData.header.min_y);
        else
            return laszipData.ReadAllCoordinates().
                              Select(p => new XYZPoint(p)).GetExtent2D();
    }

    /// <summary>
    /// Returns a projection plus the citation text found in the key records; the projection is null
    /// when neither the keys nor the extent point to one.
    /// </summary>
    private static (ProjectionInfo projection, string helperString) getProbableProjection(laszip laszipData)
    {
        string? textKeys = null;
        LasGeoKeys? lasGeoKeys = null;
        //Look into GeoTiffs GetTiffInfo for guidelines; they use Epsg codes but dotSpatial wants Esri codes
        //https://www.loc.gov/preservation/digital/formats/fdd/fdd000279.shtml
        //and http://geotiff.maptools.org/spec/geotiff2.4.html
        //DotSpatial assumes that the vlr has the VLRProjTag structure, but that's incorrect

        //Look for the geo info in the header
        foreach (var lasVariableLengthRecord in laszipData.header.vlrs)
        {
            ushort tagID = lasVariableLengthRecord.record_id;
            var dataString = Encoding.ASCII.GetString(lasVariableLengthRecord.data);
            switch (tagID)
            {
                case 34735:
                    // The record starts with four 16-bit values read with BitConverter in the
                    // machine's byte order; the key entries follow in 8-byte groups.
                    lasGeoKeys = new LasGeoKeys
                    {
                        key_id = BitConverter.ToUInt16(lasVariableLengthRecord.data, 0),
                        tiff_tag_location = BitConverter.ToUInt16(lasVariableLengthRecord.data, 2),
                        count = BitConverter.ToUInt16(lasVariableLengthRecord.data, 4),
                        value_offset = BitConverter.ToUInt16(lasVariableLengthRecord.data, 6)
                    };
                    // Key i is read from byte 8 + i*8 onward, e.g. the third key (i = 2) spans
                    // bytes 24 to 31; the loop count comes from the fourth header value.
                    for (int i = 0; i < lasGeoKeys.value_offset; i++)
                    {
                        var keyRecord = new LasGeoKey
                        {
                            wKeyID = (KeyCode)BitConverter.ToUInt16(lasVariableLengthRecord.data, 8 + (i * 8) + 0),
                            wTIFFTagLocation = (GeoTiff_Import.EXIFTags)BitConverter.ToUInt16(lasVariableLengthRecord.data, 8 + (i * 8) + 2),
                            wCount = BitConverter.ToUInt16(lasVariableLengthRecord.data, 8 + (i * 8) + 4),
                            wValue_Offset = BitConverter.ToUInt16(lasVariableLengthRecord.data, 8 + (i * 8) + 6)
                        };
                        lasGeoKeys.Keys.Add(keyRecord);
                    }
                    break;
                // This record and the next are stored only when the key directory record came
                // earlier; otherwise a warning is logged and the data is dropped.
                case 34736:
                    if (lasGeoKeys == null) Telemetry.Warn("Got lasGeoKeys data out of order");
                    else
                    {
                        var geoDoubleData = lasVariableLengthRecord.data;
                        // Each 8 bytes become one double, e.g. 24 bytes give three values; integer
                        // division drops any trailing bytes short of 8.
                        var temp = new double[geoDoubleData.Length / 8];
                        for (int k = 0; k < temp.Length; k++)
                        {
                            temp[k] = BitConverter.ToDouble(geoDoubleData, k * 8);
                        }

                        lasGeoKeys.GeoDoubleParamsTag = temp;
                    }
                    break;

                case 34737:
                    if (lasGeoKeys == null) Telemetry.Warn("Got lasGeoKeys data out of order");
                    else
                    {
                        lasGeoKeys.GeoAsciiParamsTag = Encoding.ASCII.GetString(lasVariableLengthRecord.data);
                    }
                    break;
            }
        }
        // ReSharper disable once InvertIf
        if (lasGeoKeys != null)
        {
            // These start as Undefined or 0, so a file lacking a key falls through to the extent
            // check below.
            GeoTiff_Import.ModelTypeCodes modelType = GeoTiff_Import.ModelTypeCodes.Undefined;
            var projectedCsCode = (SRIDCode)0;
            var geographicCsCode = (GeoTiff_Import.GeographicCSTypeCodes)0;

            // Keys whose ID isn't a KeyCode member are logged and skipped.
            foreach (var key in lasGeoKeys.Keys)
            {
                if (!Enum.IsDefined(typeof(KeyCode), key.wKeyID))
                {
                    Telemetry.Warn("Undefined GeoKey", ("GeoKey", key));
                    continue;
                }
                switch (key.wTIFFTagLocation)
                {
                    case GeoTiff_Import.EXIFTags.DoubleParams:
                        // wValue_Offset indexes the double array; the value is only logged.
                        var doubleValue = lasGeoKeys.GeoDoubleParamsTag[key.wValue_Offset];
                        Telemetry.Info("Las Import got unused value", ("value", doubleValue), ("wTIFFTagLocation", key.wTIFFTagLocation));
                        break;
                    case GeoTiff_Import.EXIFTags.AsciiParams:
                        // Example: with offset 0 and count 12 the 11 characters before the
                        // delimiter are taken.
                        var stringValue = lasGeoKeys.GeoAsciiParamsTag.Substring(key.wValue_Offset, key.wCount - 1);//count includes the pipe for delimiting strings, so ignore that
                        switch (key.wKeyID)
                        {
                            case KeyCode.GeogCitationGeoKey:
                            case KeyCode.PCSCitationGeoKey:
                                // When both citation keys appear, the later one in the list wins.
                                textKeys = stringValue;
                                break;
                            default:
                                Telemetry.Info("Las Import got unused value", ("value", stringValue), ("wTIFFTagLocation", key.wTIFFTagLocation));
                                break;
                        }
                        break;
                    // Location 0 means the value sits directly in wValue_Offset rather than in one
                    // of the parameter records.
                    case 0://Normal way
                        var value = key.wValue_Offset;
                        switch (key.wKeyID)
                        {
                            case KeyCode.GTModelTypeGeoKey:
                                modelType = (GeoTiff_Import.ModelTypeCodes)value;
                                break;
                            case KeyCode.ProjectedCSTypeGeoKey:
                                projectedCsCode = (SRIDCode)value;
                                break;
                            case KeyCode.GeographicTypeGeoKey:
                                geographicCsCode = (GeoTiff_Import.GeographicCSTypeCodes)value;
                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        break;
                }
            }

            //WGS 84 UTM zone 11N -> UTM_ZONE_11N (32611)
            if (modelType == GeoTiff_Import.ModelTypeCodes.Projected && Enum.IsDefined(typeof(SRIDCode), projectedCsCode))
                return (ProjectionInfo.FromEpsgCode((int)projectedCsCode), textKeys);
            //base geographic uses WGS 84 or epsg 4326
            if (modelType == GeoTiff_Import.ModelTypeCodes.Geographic && geographicCsCode == GeoTiff_Import.GeographicCSTypeCodes.GCS_WGS_84)
                return (ProjectionInfo.FromEpsgCode((int)geographicCsCode), textKeys);
        }

        // Reached when no key records exist or they named neither a defined projected system nor
        // WGS 84 geographic.
        var extent = determineExtentOfLasData(laszipData);
        // True only when the whole box lies within longitude -180..180 and latitude -90..90; e.g.
        // X -97.5 with width 0.1 and Y 40.1 with height 0.1 passes, while projected values such as
        // X 500000 fail.
        var isWGS84ExtremeCoords = extent.X >= -180 && extent.X <= 180 &&
                                   extent.X + extent.Width >= -180 &&
                                   extent.X + extent.Width <= 180 && extent.Y >= -90 &&
                                   extent.Y <= 90 && extent.Y + extent.Height >= -90 &&
                                   extent.Y + extent.Height <= 90;

        if (isWGS84ExtremeCoords)
            return (ProjectionInfo.FromEpsgCode(4326), textKeys);
        // No guess: the projection is null while the citation text is still returned.
        return (null, textKeys);
    }

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        // The null-conditional call makes raising with no subscribers do nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    /// <summary>
    /// Groups every point by classification byte, giving one LasClass per value actually present
    /// with its point count and default checked state; entries follow the order in which each class
    /// first appears.
    /// </summary>
    private static List<LasClass> readPointClassesFromLas(laszip laszipData)
    {
        return new List<LasClass>(
                                                  laszipData.ReadAllPoints().GroupBy(g => g.classification).Select(g => new LasClass()
                                                  {
                                                      ClassId = (LasPointClasification)g.Key,
                                                      ClassName = GetLasClassName((LasPointClasification)g.Key),
                                                      IsChecked = GetLasDefaultIncluded((LasPointClasification)g.Key),
                                                      Count = g.LongCount()
                                                  })
                                                 );
    }

    /// <summary>
    /// Types 0, 1, ,2, 5, 15, 16 and 17 (those objects not representing ground or water)
    /// are available for data collection. Types 1, 2 are important because almost all
    /// software chosen for an analysis will use and produce results from these classes
    /// and are added in the absence of class data for the purposes of ASPRS submission.
    /// </summary>
    /// <param name="clasification"></param>
    /// <returns></returns>
    public static bool GetLasDefaultIncluded(LasPointClasification clasification)
    {
        switch (clasification)
        {
            case LasPointClasification.CreatedNeverClassified:
            case LasPointClasification.Unclassified:
            case LasPointClasification.Ground:
            case LasPointClasification.Rail:
            case LasPointClasification.Road:
            case LasPointClasification.BridgeDeck:
            case LasPointClasification.IgnoredGround:
                // These classes start checked in the list Scan builds; every other class starts
                // unchecked.
                return true;
            default:
                return false;
        }
    }

    public static string GetLasClassName(LasPointClasification clasification)
    {
        // Defined members use their Description text; other values are named by range, e.g. 30
        // gives "Reserved (30)" and 100 gives "User Definable (100)".
        if (Enum.IsDefined(typeof(LasPointClasification), clasification))
            return clasification.Description();

        var asByte = (byte)clasification;
        if (asByte >= 23 && asByte < 64)
            return _("Reserved ({0})", clasification);
        if (asByte >= 64 && asByte <= 255)
            return _("User Definable ({0})", clasification);

        // Undefined values below 23 end here.
        return _("Unknown");
    }
}

/// <summary>
/// One row of the class list: IsChecked decides inclusion in ImportInternal, and ClassId is matched
/// against each point's classification byte.
/// </summary>
public class LasClass
{
    public bool IsChecked { get; set; }
    public LasPointClasification ClassId { get; set; }
    public string ClassName { get; set; }
    public long Count { get; set; }
}

/// <summary>
/// Holds the parsed key directory: its four header values, its key entries, and the double and text
/// parameter records those entries refer to.
/// </summary>
public class LasGeoKeys
{
    public ushort key_id;
    public ushort tiff_tag_location;
    public ushort count;
    public ushort value_offset;
    public string GeoAsciiParamsTag;
    public Double[] GeoDoubleParamsTag;

    public List<LasGeoKey> Keys = new List<LasGeoKey>();

    /// <summary>
    /// Returns the KeyCode member name, or "Key not found" when keyId isn't a defined member.
    /// </summary>
    public static string GetKeyName(ushort keyId)
    {
        string name = "Key not found";
        try
        {
            var code = (KeyCode)keyId;
            if (Enum.IsDefined(typeof(KeyCode), code))
                name = code.ToString();
        }
        catch (Exception)
        {
            // ignored
        }
        return name;
    }
}

/// <summary>
/// One 8-byte key entry; wTIFFTagLocation says where the value lives and wValue_Offset holds either
/// the value itself or an index into that record.
/// </summary>
public class LasGeoKey
{
    public KeyCode wKeyID;
    public GeoTiff_Import.EXIFTags wTIFFTagLocation;
    public ushort wCount;
    public ushort wValue_Offset;

    public override string ToString()
    {
        return "KeyID " + wKeyID + Environment.NewLine + "TIFFTagLocation " + wTIFFTagLocation + Environment.NewLine +
               "Count " + wCount + Environment.NewLine + "Value_Offset " + wValue_Offset;
    }
}
