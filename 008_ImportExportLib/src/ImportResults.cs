using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ImportExportLib
{
  /// <summary>
  /// For providing information about what was in a loaded field file
  /// </summary>
  public class ImportResults
  {
    /// <summary>
    /// The import that produced these results.
    /// </summary>
    public IImport SourceImport { get; set; }
    public string Filename { get; set; }
    public string FilenameWithoutExtension => Path.GetFileNameWithoutExtension(Filename);

    public IEnumerable<ImportPointsLayer> PointLayers { get; set; } = new List<ImportPointsLayer>();

    public static ImportResults Error(string error, object a = null, object b = null) => new ImportResults() { ErrorMessage = error  };
    public string ErrorMessage { get; set; }
    public string WarningMessage { get; set; }

    public IEnumerable<ImportMarkerLayer> Markers { get; set; }
    public IEnumerable<ImportRasterLayer> Rasters { get; set; }
    public IEnumerable<ImportLayer> AllLayers =>
      Rasters.OrEmptyIfNull()
      .Concat<ImportLayer>(Markers.OrEmptyIfNull())
      .Concat(PointLayers.OrEmptyIfNull());

    ///<summary>Did the import have anything in it</summary>
    public bool Any() => Markers?.Any() == true || Rasters?.Any() == true || PointLayers?.SelectMany(p => p.Points).Any() == true;
  }
}
