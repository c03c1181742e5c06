/*
 * Writes up to three working-data rasters (elevation, plane of best fit and cut/fill) into one XML
 * file by filling a BrirorenEarthworksGrid and serializing it. InvalidMessage is the gate: it runs
 * the shared sanity check, then asks for at least two rasters of the supported types with no type
 * repeated. Export calls IsValid first and returns false without touching the file when that
 * fails. Warning and Error raise PropertyChanged only when their text really changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;
using CommonLib;
using JetBrains.Annotations;
using CommonLib.HelperCode;
using MapLib;
using static NGettext.Wpf.Translation;

namespace ImportExportLib{
    internal partial class BrirorenEarthworks_Export : INotifyPropertyChanged, IExportSingleFile
    {
        public static string DefaultFileDialogFilter => "BRIROREN Earthworks grid (*.BrirorenEarthworksGrid)|*.BrirorenEarthworksGrid";
        public static string DefaultExtension => ".BrirorenEarthworksGrid";
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public bool SupportsRasters { get; } = true;
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => new[] { SurfaceLayerTypesV2.WorkingDataElevation, SurfaceLayerTypesV2.WorkingDataPlaneOfBestFit, SurfaceLayerTypesV2.WorkingDataCutFill };
        public bool SupportsLinework { get ; }
        public bool SupportsMarkers { get; }
        public bool SupportsGuideLines { get ; }
        public bool SupportsImages { get; }
        public bool SupportsSurvey { get => false; }
        public string Name => _("BRIROREN Earthworks Grid");
        public string Description => _("Generates a .BrirorenEarthworksGrid file");
        public string RequiredDescription => _("Requires any two surfaces (elevation, design, and cut/fill)");
        private string _warning;
        public string Warning
        {
            get => _warning;
            set
            {
                // The comparison is ordinal, so setting the same text again, or null over null,
                // returns early and raises no event.
                if (string.Equals(_warning, value, StringComparison.Ordinal))
                {
                    return;
                }
                _warning = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Warning)));
            }
        }

        private string _error;
        public string Error
        {
            get => _error;
            set
            {
                if (string.Equals(_error, value, StringComparison.Ordinal))
                {
                    return;
                }
                _error = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Error)));
            }
        }

        /// <summary>
        /// Returns null when the inputs can be exported; otherwise it returns the first user-facing
        /// message that applies.
        /// </summary>
        public string InvalidMessage([CanBeNull] IEnumerable<RasterStoreFast> rastersOrImages = null, [CanBeNull] IEnumerable<PointLabel> pointLabels = null, [CanBeNull] IEnumerable<LineworkPath> linework = null, [CanBeNull] IEnumerable<LineworkPath> guidanceLines = null, [CanBeNull] IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null) {
            string? invalidMessage = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if(invalidMessage != null) {
                return invalidMessage;
            }
            IEnumerable<SurfaceLayerTypesV2> validRastersTypes = SupportedRasters;
            // Only the three supported layer types count. Other layers are ignored, so elevation
            // plus cut/fill plus an image still gives two valid rasters.
            IEnumerable<RasterStoreFast> validRasters = rastersOrImages.Where(r => validRastersTypes.Contains(r.LayerType));
            // Any two of the three types are enough. A single layer, even a supported one, is
            // rejected here.
            if (validRasters.CountIsLesserThan(2))
            {
                return _("There are insufficient layers available to create a BRIROREN Earthworks Grid file. Requires any two from elevation, design, and cut/fill");
            }
            // Each supported type may appear at most once. Two elevation layers return a message
            // naming that type, which also keeps the SingleOrDefault calls in Export from seeing
            // duplicates.
            foreach (SurfaceLayerTypesV2 validType in validRastersTypes)
            {
                if (validRasters.Count(r => r.LayerType == validType) > 1)
                {
                    return _("There's more than one layer of type: {0}", validType.Description());
                }
            }
            return null;

        }
        public bool Export([JetBrains.Annotations.NotNull] string filename, [CanBeNull] IEnumerable<RasterStoreFast> rastersOrImages = null, [CanBeNull] IEnumerable<PointLabel> markers = null, [CanBeNull] IEnumerable<LineworkPath> linework = null, [CanBeNull] IEnumerable<LineworkPath> guidanceLines = null, [CanBeNull] IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default) {
            if(!this.IsValid(rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS)) {
                return false;
            }
            using Tracker tracker = Telemetry.TrackFunction("BRIROREN Earthworks Grid", "Export", token, ("Raster count", rastersOrImages?.Count()), ("Linework count", linework?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count()));
            // A type that is not present yields null, and its grid property in the report is then
            // left unset.
            RasterStoreFast? raster1 = rastersOrImages.SingleOrDefault(r => r.LayerType == SurfaceLayerTypesV2.WorkingDataElevation);
            RasterStoreFast? raster2 = rastersOrImages.SingleOrDefault(r => r.LayerType == SurfaceLayerTypesV2.WorkingDataPlaneOfBestFit);
            RasterStoreFast? raster3 = rastersOrImages.SingleOrDefault(r => r.LayerType == SurfaceLayerTypesV2.WorkingDataCutFill);

            // Removes any earlier file at the path before the new one is written.
            if (File.Exists(filename)) File.Delete(filename);
            BrirorenEarthworksGrid report = new BrirorenEarthworksGrid();
            // Each layer is cloned, passed through RoundGrid(3) and converted to its serializable
            // form. The importer reads these three properties back by the same names.
            if (raster1 != null) report.ElevationGrid = raster1.Clone().RoundGrid(3).ToSerializableGridLayer();
            if (raster2 != null) report.PlaneOfBestFitGrid = raster2.Clone().RoundGrid(3).ToSerializableGridLayer();
            if (raster3 != null) report.CutFillGrid = raster3.Clone().RoundGrid(3).ToSerializableGridLayer();

            // The using block closes the writer before the permissions call below works on the
            // finished file.
            XmlSerializer ser = new XmlSerializer(typeof(BrirorenEarthworksGrid));
            using (TextWriter writer = new StreamWriter(filename)) {
                ser.Serialize(writer, report);
            }

            // Grants authenticated users access to the written file.
            FileHelpers.Permissions.GrantAccess(filename, WellKnownSidType.AuthenticatedUserSid);
            return true;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the null-conditional operator, so nothing happens when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs) {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
