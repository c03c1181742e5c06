/*
 * An exporter whose GetExportType takes the data to export and returns an IExport chosen for that
 * data.
 */
using CommonLib.HelperCode;
using MapLib;
using System.Collections.Generic;

namespace ImportExportLib
{
    public interface IExportSingleFileOrFolder : IExport
    {
        /// <summary>
        /// The parameters mirror Export's data inputs, without the path, progress handler or token.
        /// </summary>
        IExport GetExportType(IEnumerable<RasterStoreFast> rasterOrImages = null,
            IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> lineworks = null,
            IEnumerable<LineworkPath> guidanceLines = null,
            IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0,
            string utmNS = null);
    }
}
