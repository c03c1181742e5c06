/*
 * Adapts the RCD curve export for a John Deere Operations Center target. It keeps the inherited
 * validation unchanged, and the organization and API client must be set on the object before the
 * full Export runs. The four-argument Export overload sets both properties and then calls the full
 * Export with only the file name and rasters. ExportToTempFolder empties the shared curve upload
 * temp folder and writes the base RCD export into it.
 */
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using JohnDeereInterface;
using JohnDeereInterface.JdEnums;
using JohnDeereInterface.JdStructures;
using MapLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class UploadToJD_Curve_Export : RCD_Curve_Export, IExportJohnDeereOperationsCenter
    {
        public override string Name { get { return _("John Deere Operations Center: Curves (RCD)"); } }
        public override string Description { get { return _("Allows uploading of guidance lines to John Deere Operations Center as AB Curves. You will get prompted with where to upload after you click upload in the next step."); } }
        public JdApiCalls JDApi { get; set; }
        public JdOrganizationItem SelectedOrg { get; set; }
        public override string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> pointLabels = null,
            IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = -9999, string utmNS = null)
        {
            // Whatever the base check reports is passed through; null means the inputs are valid,
            // so this override adds no rule of its own.
            var r = base.InvalidMessage(rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone, utmNS);
            if (r != null) { return r; }
            return null;
        }

        public override bool Export(string fileName = null, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0, string utmNS = null, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken token = new CancellationToken())
        {
            // Invalid inputs only return false, while a missing organization or API client throws
            // InvalidDataException, so callers must handle both outcomes.
            if (!this.IsValid(rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS)) { return false; }
            if (SelectedOrg == null) { throw new InvalidDataException("SelectedOrg was unset."); }
            if (JDApi == null) { throw new InvalidDataException("JDApi was unset."); }
            throw new NotImplementedException("This code has been copied but not used");
        }

        public bool Export(string filename, IEnumerable<RasterStoreFast> rasters, JdOrganizationItem selectedOrg, JdApiCalls jdApi)
        {
            // Both values stay on the instance after this call, so later calls on the same object
            // reuse them unless they are set again.
            this.SelectedOrg = selectedOrg;
            this.JDApi = jdApi;
            return Export(filename, rasters);
        }

        public void ExportToTempFolder(IEnumerable<RasterStoreFast> rasters = null, IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> lineworks = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = -1, string utmNS = null)
        {
            // The recursive delete clears files left by an earlier run before the base export
            // writes into the same folder, which is passed to it as the file name.
            if (Directory.Exists(GlobalProperties.CurverUploadTempFolder)) { Directory.Delete(GlobalProperties.CurverUploadTempFolder, true); }
            base.Export(GlobalProperties.CurverUploadTempFolder, rasters, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS);
        }
    }
}
