/*
 * Writes guidance lines and markers into a zipped IditchProject. InvalidMessage rejects guidance
 * lines without elevations and any invalid UTM zone. Export builds the project with the zone,
 * converts each guidance line into a drain according to what its Tag holds, appends the markers
 * and saves the archive to the output path. Apart from the Warning and Error texts, nothing is
 * kept between calls.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using static ImportExportLib.ImportExportHelper;

namespace ImportExportLib
{
    public class iDitchProject_Export : INotifyPropertyChanged, IExportSingleFile
    {
        public static string DefaultExtension = ".idz";

        public bool SupportsRasters => false;

        /// <summary>
        /// No raster types are offered, which matches SupportsRasters being false.
        /// </summary>
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => Enumerable.Empty<SurfaceLayerTypesV2>();

        public bool SupportsLinework => false;
        public bool SupportsMarkers => true;
        public bool SupportsGuideLines => true;
        public bool SupportsSurvey => false;
        public bool SupportsImages => false;
        public string Name => Translation._("SOLRORA iDitch Control File");
        public static string DefaultFileDialogFilter => $"iDitch files (*{DefaultExtension})|*{DefaultExtension}";
        public string FileDialogFilter => DefaultFileDialogFilter;
        public string Extension => DefaultExtension;

        public string Description => Translation._("A control file used by SOLRORA iDitch.");
        public string RequiredDescription => Translation._("Any number of drain-lines or other linework.");
        string _warning;
        public string Warning {
            get => _warning;
            set
            {
                // Unchanged values return early, so no PropertyChanged event fires; Error below
                // follows the same rule.
                if (string.Equals(_warning, value)) return;
                _warning = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Warning)));
            }
        }
        string _error;
        public string Error {
            get => _error;set
            {
                if (string.Equals(_error, value)) return;
                _error = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Error)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        public string InvalidMessage(
            IEnumerable<RasterStoreFast> rastersOrImages,
            IEnumerable<PointLabel> pointLabels,
            IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> guidanceLines,
            IEnumerable<XYZPoint> surveyPoints,
            int utmZone,
            string utmNS)
        {
            // The shared checks come first, and their message takes precedence over the checks
            // below.
            var generic = IExportHelpers.IsValidSanityCheck(
                this,
                rastersOrImages,
                pointLabels,
                linework,
                guidanceLines,
                surveyPoints,
                utmZone
                );

            if (generic != null)
                return generic;

            // Every point of every guidance line needs a Z value. The first line with any point
            // lacking one is named in the message and ends the checks, and a null collection
            // counts as no lines.
            foreach (var guidance in guidanceLines ?? Enumerable.Empty<LineworkPath>())
            {
                if (guidance.Path.Any(p => !p.HasZ))
                    return Translation._("The line '{0}' doesn't have elevations set internally, and so isn't suitable. Please remove.", guidance.Label);
            }

            
            // This runs after the guidance-line check, so an elevation problem is reported before
            // a bad zone.
            if (!CoordsConvert.IsUtmZone(utmZone))
                return Translation._("Somehow no UTM zone was set. This is likely a developer error.");


            return null;
        }

        public bool Export(
            string outputPath,
            IEnumerable<RasterStoreFast> rastersOrImages = null,
            IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> linework = null,
            IEnumerable<LineworkPath> guidanceLines = null,
            IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0,
            string utmNS = null,
            ProgressChangedEventHandler progressChanged = null,
            CancellationToken token = default)
        {
            if (!this.IsValid(
                rastersOrImages,
                markers,
                linework,
                guidanceLines,
                surveyPoints,
                utmZone,
                utmNS
                ))
                return false;

            // The counts feed telemetry only, and the using block disposes the tracker when it
            // ends, including on exceptions.
            Tracker t = CommonLib.Telemetry.TrackFunction("iDitch Project", "Export", token,
                ("Raster count", rastersOrImages?.Count()),
                ("Linework count", linework?.Count()),
                ("GuidanceLines count", guidanceLines?.Count()),
                ("SurveyPoints count", surveyPoints?.Count()));

            using (t)
            {
                // The project records the validated zone and hemisphere, the running application's
                // name, and Genuine set to true.
                iDitch.IditchProject project = new iDitch.IditchProject()
                {
                    UtmZone = utmZone,
                    UtmNS = utmNS,
                    SavedInProgram = CommonLib.Telemetry.ApplicationName,
                    Genuine = true
                };
                foreach (var guidance in guidanceLines ?? Enumerable.Empty<LineworkPath>())
                {
                    // Pattern cases are tested in order, so a Tag that already is an iDitchDrain
                    // is added as that same object, without copying.
                    switch (guidance.Tag)
                    {
                        case iDitch.iDitchDrain drain:
                            project.Drains.Add(drain);
                            break;
                        case DrainLine drain:
                            // A DrainLine is converted by serializing it to JSON and deserializing
                            // the result as an iDitchDrain. Only properties whose JSON names match
                            // carry over.
                            project.Drains.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<iDitch.iDitchDrain>(Newtonsoft.Json.JsonConvert.SerializeObject(drain)));
                            break;
                        default:
                            // Any other tag, including null, yields a new drain named after the
                            // line's label, with its path converted to XYZ points.
                            project.Drains.Add(new iDitch.iDitchDrain(guidance.Label)
                            {
                                Points = guidance.Path.ToXYZPoints().ToObservable()
                            });
                            break;
                    }
                }
                // A null markers collection adds nothing.
                project.PointLabels.AddRange(markers ?? Enumerable.Empty<PointLabel>());
                // The archive is written to outputPath, and true is returned once saving has
                // returned.
                project.SaveAsZip(outputPath);
                return true;
            }
        }
    }
}
