/*
 * Contract for exporters that write rasters or images, markers, linework, guidance lines and
 * survey points to an output path. The Supports flags and SupportedRasters state which inputs an
 * exporter handles. Warning and Error are settable, and INotifyPropertyChanged lets a bound view
 * see their changes.
 */
using CommonLib.HelperCode;
using MapLib;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace ImportExportLib
{
    public interface IExport : INotifyPropertyChanged
    {
        bool SupportsRasters { get; }
        IEnumerable<SurfaceLayerTypesV2> SupportedRasters { get; }
        bool SupportsLinework { get; }
        bool SupportsGuideLines { get; }
        bool SupportsMarkers { get; }
        bool SupportsImages { get; }
        bool SupportsSurvey { get; }
        string Name { get; }
        string Warning { get; set; }
        string Error { get; set; }
        string Description { get; }
        string RequiredDescription { get; }

        /// <summary>
        /// Takes the same data inputs as Export, without the path, progress handler and token;
        /// collections default to null and utmZone to 0.
        /// </summary>
        string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages = null,
            IEnumerable<PointLabel> pointLabels = null,
            IEnumerable<LineworkPath> linework = null,
            IEnumerable<LineworkPath> guidanceLines = null,
            IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0,
            string utmNS = null);

        /// <summary>
        /// Reports its outcome as a bool; progressChanged defaults to null and token to
        /// CancellationToken.None, so callers may omit progress reporting and cancellation.
        /// </summary>
        bool Export(string outputPath,
            IEnumerable<RasterStoreFast> rastersOrImages = null,
            IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> lineworks = null,
            IEnumerable<LineworkPath> guidanceLines = null,
            IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0,
            string utmNS = null,
            ProgressChangedEventHandler progressChanged = null,
            CancellationToken token = default);
    }
}
