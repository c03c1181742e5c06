/*
 * Builds a field-level XML document from exported markers and linework, then writes it to one
 * file. InvalidMessage checks the inputs, and sets Warning when no master bench marker is found.
 * Export calls ExportToString, which picks the master bench or makes one at the midrange of the
 * data. ExportToString then turns each marker into a benchmark and each linework path into a
 * section line with a default design, and serializes the result. Every point is written as
 * east/north offsets from the master bench, computed from geodesic distance and azimuth, with its
 * Z left unchanged.
 */
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.QuareNo.FieldLevelXml;
using NGettext.Wpf;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using MapLib;

namespace ImportExportLib
{
    public class FieldLevelXML_Export : INotifyPropertyChanged, IExportSingleFile
    {
        public static string DefaultFileDialogFilter => "Field level XML (*.xml)|*.xml";
        public static string DefaultExtension => @".xml";
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;

        public bool SupportsRasters => false;
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => Array.Empty<SurfaceLayerTypesV2>();
        public bool SupportsLinework => true;
        public bool SupportsMarkers => true;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; } = "Field Level II XML";

        public bool SupportsSurvey => true;

        /// <summary>
        /// When null, ExportToString skips the segment-length step; any value is passed to
        /// LimitSegmentLength for every section line.
        /// </summary>
        public double? InterpolateMeters { get; set; } = null;

        /// <summary>
        /// Only InvalidMessage sets or clears this, so it keeps its value between calls until
        /// InvalidMessage runs again.
        /// </summary>
        public string Warning { get; set; }
        public string Error { get; set; } = null;

        public string Description =>
            Translation._("Exports a Field Level II XML file. Used by Trimble, WM-Drain and WM-Form.");

        public string RequiredDescription => Translation._("A master bench, plus either linework and/or markers. ");

        public virtual string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = -1, string utmNS = null)
        {
            // The shared sanity check runs first, so any general problem it reports comes back
            // before the UTM zone and data checks below.
            var sanityCheck = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, markers, linework, guidanceLines,
                surveyPoints, utmZone);
            if (sanityCheck != null) return sanityCheck;

            if (!CoordsConvert.IsUtmZone(utmZone))
                return Translation._("Somehow no UTM zone was set. This is likely a developer error.");

            var errMsg = Translation._("Unable to find a master bench (marker called 'MB'. We will create one using the exported data but this isn't recommended.");

            // Only the master bench warning is cleared here; a different message left in Warning
            // by other code stays in place.
            if (!PointLabelHelpers.MasterBenchExists(markers))
                Warning = errMsg;
            else if (Warning == errMsg)
                Warning = null;

            if (!(markers?.Any() ?? false) && (!(linework?.Any() ?? false) && !PointLabelHelpers.MasterBenchExists(markers)))
                return Translation._("There is no data selected for export");

            return null;
        }

        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> exportedMarkers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = new CancellationToken())
        {
            var exportStr = ExportToString(rastersOrImages, exportedMarkers, linework, guidanceLines, surveyPoints, utmZone, utmNS, progressChanged, token);
            // A null string means IsValid rejected the inputs, so no file is created or
            // overwritten.
            if (exportStr == null) return false;

            File.WriteAllText(outputPath, exportStr);

            return true;
        }

        internal string ExportToString(IEnumerable<RasterStoreFast> rasters = null, IEnumerable<PointLabel> exportedMarkers = null, IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = new CancellationToken())
        {
            using var trackEvent = Telemetry.TrackFunction("Field Level XML", "Export");

            // Rejecting here returns null, which Export turns into false.
            if (!IExportHelpers.IsValid(this, rasters, exportedMarkers, linework, guidanceLines, surveyPoints, utmZone, utmNS))
                return null;

            var masterBench = PointLabelHelpers.GetMasterBench(exportedMarkers);
            if (masterBench == null)
            {
                // Linework takes priority over markers for the made-up bench, because its bounds
                // usually span the surveyed area.
                if (linework?.Any() ?? false)
                {
                    var bench = getMidRangeFrom(linework);
                    masterBench = new PointLabel { Position = bench };
                }
                else if (exportedMarkers?.Any() ?? false)
                {
                    var bench = getMidRangeFrom(exportedMarkers);
                    masterBench = new PointLabel { Position = bench };
                }
                else
                    throw new ArgumentException("Had no data to export");
            }
            // The bench's lat/lon is the reference for every offset computed by newBenchmarkPt and
            // newSectionPt below.
            var masterBenchPt_Latlon = masterBench.ToLatLonXYZ(utmZone, utmNS);
            var masterLL = masterBenchPt_Latlon.ToPoint();

            var data = new field_level()
            {
                origin = new field_levelOrigin(masterBenchPt_Latlon)
                {
                    gps_offset = new field_level_xyzPoint() { x = 0, y = 0, z = 0 },
                    transform = new field_level_xyzPoint() { x = 0, y = 0, z = 0 },
                },
                survey = new field_levelSurvey(),
            };


            var listOfB = new List<field_levelSurveyBenchmarkPT>();
            // Every exported marker becomes a benchmark, including the master bench itself; a
            // bench made up above is not added to this list.
            foreach (var mbRaw in exportedMarkers ?? Enumerable.Empty<PointLabel>())
            {
                var benchmark = newBenchmarkPt(new XYZPoint<double>(mbRaw.Position.X, mbRaw.Position.Y, mbRaw.Position.Z),
                    masterLL, utmZone, utmNS);
                // Repeated labels get a counter until the id is unique, e.g. three markers
                // labelled "MB" become "MB", "MB1", "MB2".
                var i = 0;
                var suggestion = mbRaw.Label;
                while (listOfB.Any(M => M.id == suggestion))
                {
                    i++;
                    suggestion = $"{mbRaw.Label}{i}";
                }

                benchmark.id = suggestion;
                listOfB.Add(benchmark);
            }
            data.survey.benchmarks = listOfB.ToArray();

            // Starts at 1 and counts section lines, so the first id is "FW0000000001".
            var count = 1;
            var listOfSL = new List<field_levelSurveySection_line>();
            var listDesigns = new List<field_levelAutoslope_design>();
            foreach (var line in linework ?? Enumerable.Empty<LineworkPath>())
            {
                var sl = new field_levelSurveySection_line()
                {
                    name = line.Label,
                    id = $"FW{count:D10}",
                };

                var ptsOnLine = line.Path.Select(pt => new XYZPoint(pt.X, pt.Y, pt.Z)).ToList();

                // Simplification uses a tolerance of 1/1000 in the path's coordinate units,
                // dropping points that barely change the line before conversion.
                ptsOnLine = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction3D(ptsOnLine, 1.0 / 1000.0);

                // This runs after simplification, so any length limit applies to the reduced path.
                if (InterpolateMeters is double meters) 
                    ptsOnLine = ptsOnLine.LimitSegmentLength(meters).ToList();

                sl.pt = ptsOnLine.Select(ptUTM => newSectionPt(ptUTM, masterLL, utmZone, utmNS)).ToArray();

                // Each section line gets its own design with fixed defaults; section_line ties it
                // back to the line by the FW id.
                var design = new field_levelAutoslope_design
                {
                    section_line = sl.id,
                    min_slope = 0.0,
                    min_depth = -1.0,
                    optimal_depth = 0.0,
                    max_depth = 1.0,
                    filter_level = 0,
                    outlet_depth = 0.0,
                    optimal_to_outlet = 0.0,
                    last_pt_outlet = true,
                    pipe_type = null,
                };

                listOfSL.Add(sl);
                listDesigns.Add(design);
                count++;
            }
            data.survey.section_lines = listOfSL.ToArray();
            data.designs = listDesigns.ToArray();

            var returnVal = FileHelpers.SerializeToString(data);
            // When the serialized text begins with this declaration (matched case-insensitively),
            // it is removed. Otherwise the text is returned as it is and the telemetry event is
            // marked failed.
            var bomEncodedUTF16Preamble = "<?xml version=\"1.0\" encoding=\"utf-16\"?>" + "\r\n";
            if (returnVal.StartsWith(bomEncodedUTF16Preamble, true, System.Globalization.CultureInfo.InvariantCulture))
                returnVal = returnVal.Substring(bomEncodedUTF16Preamble.Length);
            else
            {
                //this is a problem, in that we didn't start with what we expected
                trackEvent.Success = false;
                trackEvent.AddParameter("Error", "Somehow got a bad field XML export.");
            }
            return returnVal;
        }

        private static field_levelSurveyBenchmarkPT newBenchmarkPt(XYZPoint<double> ptUTM, Point mbLL, int utmZone, string utmNs)
        {
            // The UTM point goes to lat/lon so the distance and azimuth can be measured
            // geodesically from the master bench.
            var ptLL = CoordsConvert.ConvertUtmToLl(ptUTM.X, ptUTM.Y, utmZone, utmNs);

            var distance = SphericalCoordCalcs.VincentyDistance(mbLL, ptLL, out var azi);

            var azRad = SphericalCoordCalcs.ToRadians(azi);
            // With azimuth taken clockwise from north, x is the east offset and y the north
            // offset; e.g. azimuth 90° and distance 10 give x=10, y≈0. Z is the point's own
            // elevation, not relative to the bench.
            var B = new field_levelSurveyBenchmarkPT
            {
                x = Math.Sin(azRad) * distance,
                y = Math.Cos(azRad) * distance,
                z = ptUTM.Z,
            };
            return B;
        }

        private static field_level_xyzPoint newSectionPt(XYZPoint<double> ptUTM, Point mbLL, int utmZone, string utmNs)
        {
            // Same conversion as newBenchmarkPt, but it produces the point type used in section
            // lines.
            var ptLL = CoordsConvert.ConvertUtmToLl(ptUTM.X, ptUTM.Y, utmZone, utmNs);

            var distance = SphericalCoordCalcs.VincentyDistance(mbLL, ptLL, out var azi);

            var azRad = SphericalCoordCalcs.ToRadians(azi);
            var B = new field_level_xyzPoint
            {
                x = Math.Sin(azRad) * distance,
                y = Math.Cos(azRad) * distance,
                z = ptUTM.Z,
            };
            return B;
        }

        /// <summary>
        /// All linework vertices are pooled, so the midrange covers the bounds of every path
        /// together.
        /// </summary>
        private static XYZPoint getMidRangeFrom(IEnumerable<LineworkPath> lineworks)
        {
            return getMidRangeFrom(lineworks.SelectMany(l => l.Path));
        }

        private static XYZPoint getMidRangeFrom(IEnumerable<PointLabel> markers)
        {
            return getMidRangeFrom(markers.Select(m => m.Position));
        }

        /// <summary>
        /// Returns the centre of the bounding box on each axis, e.g. X values 100 and 300 give 200.
        /// </summary>
        private static XYZPoint getMidRangeFrom(IEnumerable<XYZPoint<double>> points)
        {
            XYZPoint masterBench = null;
            // Starting at the opposite extremes lets the first point set both min and max.
            double eMin = double.MaxValue;
            double eMax = double.MinValue;
            double nMin = double.MaxValue;
            double nMax = double.MinValue;
            double zMin = double.MaxValue;
            double zMax = double.MinValue;

            foreach (var m in points)
            {
                if (m.X < eMin)
                    eMin = m.X;

                if (m.X > eMax)
                    eMax = m.X;

                if (m.Y < nMin)
                    nMin = m.Y;

                if (m.Y > nMax)
                    nMax = m.Y;

                if (m.Z < zMin)
                    zMin = m.Z;

                if (m.Z > zMax)
                    zMax = m.Z;
            }

            // An empty sequence leaves eMin untouched, so null is returned.
            if (eMin != double.MaxValue) //one is max, all are the same
                masterBench = new XYZPoint(0.5 * (eMin + eMax), 0.5 * (nMin + nMax), 0.5 * (zMin + zMax));
            return masterBench;
        }
    }
}
