/*
 * An exporter holding a settable JdApiCalls instance in JDApi that can also write its inputs to a
 * temporary folder rather than a given path.
 */
using CommonLib.HelperCode;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using MapLib;
using System.Collections.Generic;

namespace ImportExportLib
{
    public interface IExportJohnDeereOperationsCenter : IExport
    {
        JdApiCalls JDApi { get; set; }

        /// <summary>
        /// Unlike Export, utmZone defaults to -1 here rather than 0.
        /// </summary>
        void ExportToTempFolder(IEnumerable<RasterStoreFast> rasterOrImages = null,
            IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> lineworks = null,
            IEnumerable<LineworkPath> guidanceLines = null,
            IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = -1,
            string utmNS = null);
    }
}
