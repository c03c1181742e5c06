using CommonLib.HelperCode;
using MapLib;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
  /// <summary>
  /// The rest of the example exporter: it supports no kind of data, so it has nothing to write.
  /// </summary>
  internal partial class ExampleExport
  {
    public static string DefaultExtension => ".txt";

    public static string DefaultFileDialogFilter => $"Files (*{DefaultExtension})|*{DefaultExtension}";

    public string Name => _("Example");

    public string Description => _("An example of an export.");

    public string RequiredDescription => _("Nothing");

    public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> pointLabels = null,
      IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
      int utmZone = 0, string utmNS = null) => _("There is nothing this export can write.");

    public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null,
      IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
      int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
    {
      Error = InvalidMessage();
      return false;
    }
  }
}
