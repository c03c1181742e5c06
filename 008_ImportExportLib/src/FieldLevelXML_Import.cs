/*
 * Reads a Field Level XML file and turns its survey points, boundary points, section lines and
 * markers into import layers. ImportInternal checks that the path exists, loads the file with the
 * helper loader, then asks the statically imported helpers for each kind of data, using an empty
 * list whenever one returns null. Each section line becomes a drain layer, which also takes
 * auto-slope design settings when a design refers to that line's id. All point and marker layers
 * are then converted to UTM in one call that uses the base class's UtmManager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.QuareNo.FieldLevelXml;
using MapLib;
using NGettext.Wpf;
using static ImportExportLib.QuareNo.FieldLevelXml.TrimbleFieldLevelXmlHelpers;

namespace ImportExportLib
{
    public class FieldLevelXML_Import : ImportBase, IImportSingleFile
    {
        /// <summary>
        /// The display name is passed as a lambda, so the translation is looked up each time it is
        /// asked for, not once at construction.
        /// </summary>
        public FieldLevelXML_Import() : base(() => Translation._("Field Level XML"), "FieldLevel XML", false,
            false, true, true)
        {
            
        }

        public static string DefaultFileDialogFilter => "FieldLevel.xml files (*.xml)|*.xml";

        public static string DefaultExtension => ".xml";

        public string Extension => DefaultExtension;

        public string FileDialogFilter => DefaultFileDialogFilter;

        public override string Description =>
            Translation._("Imports a Field Level II file. Supports bringing in survey data, boundary data, section lines, and markers.");

        internal override async Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var resultPointLayersLL = new List<ImportPointsLayer>();
            var resultMarkerLayersLL = new List<ImportMarkerLayer>();

            // Cancellation is checked before the file is touched, so a cancelled import does no
            // disk work.
            cancellationToken.ThrowIfCancellationRequested();

            if (!File.Exists(path))
            {
                return ImportResults.Error(Translation._("Unable to find the file"));
            }

            field_level xmlFile;
            try
            {
                xmlFile = await TrimbleFieldLevelXmlHelpers.LoadFileAsync(path);
            }
            catch (InvalidOperationException e)
            {
                // The message joins the exception's own text with its inner exception's text.
                return ImportResults.Error(Translation._("The file isn't valid.") + " " +
                              Translation._("Reason: {0}\nDetails: {1}", e.Message, e.InnerException.Message));
            }
            

            // A null result is reported as an invalid file in its own right, apart from loader
            // exceptions.
            if (xmlFile == null)
            {
                return ImportResults.Error(Translation._("It looks like the file isn't valid."));
            }

            // The null fallbacks let the Any checks and foreach loops below run without null
            // tests.
            var surveyPoints = LoadSurveyPoints(xmlFile, cancellationToken) ?? new List<CommonLib.HelperCode.XYZPoint>();
            var boundaryPoints = LoadBoundaryPoints(xmlFile, cancellationToken) ?? new List<CommonLib.HelperCode.XYZPoint>();
            var sectionLines = LoadSectionLines(xmlFile, cancellationToken) ?? new List<SectionLine>();
            var markers = LoadMarkers(xmlFile, cancellationToken) ?? new List<PointLabel>();

            // A layer is added only when there is data, so a file with no survey points yields no
            // empty survey layer.
            if (surveyPoints.Any())
            {
                resultPointLayersLL.Add(new ImportPointsLayer()
                {
                    Points = new List<IList<CommonLib.HelperCode.XYZPoint>>() { surveyPoints },
                    Name = "Survey Points",
                    LineType = ImportPointsType.ElevationSurvey
                });
            }
            if (boundaryPoints.Any())
            {
                resultPointLayersLL.Add(new ImportPointsLayer()
                {
                    Points = new List<IList<CommonLib.HelperCode.XYZPoint>>() {boundaryPoints},
                    Name="Boundary",
                    LineType = ImportPointsType.Boundary
                });
            }

            // Loaded once for all section lines; the result may be null, which the
            // null-conditional lookup below allows for.
            var allAutoSlopeDesigns = LoadAutoSlopeDesigns(xmlFile);
            foreach (var line in sectionLines)
            {
                var drain = new DrainLine() {Name = line.Name};
                foreach (var point in line.Line)
                {
                    drain.Points.Add(point);
                }

                // Reverses the points so the drain starts at its higher end: a line with Z 10 at
                // its first point and 12 at its last is reversed to run from 12 down to 10.
                if (drain.Points[0].Z < drain.Points[drain.Points.Count-1].Z)
                {
                    drain.Points = drain.Points.Reverse().ToObservable();
                }

                // Only the first design whose section_line equals the line's Id is used; any later
                // matches are ignored.
                var autoSlopeDesign = allAutoSlopeDesigns?.FirstOrDefault(d => d.section_line == line.Id);
                if (autoSlopeDesign != null)
                {
                    drain.CreateMethod = DrainCreateMethod.MultiFit;
                    drain.BestFitMaxCut = autoSlopeDesign.max_depth;
                    drain.BestFitMinCut = autoSlopeDesign.min_depth;
                    // Best-fit slopes are negative and multi-fit slopes positive: a min_slope of
                    // 0.2 gives -0.2 here and 0.2 for multi-fit, with fixed limits of -100 and
                    // 100.
                    drain.BestFitMinSlopeAsPercent = -1.0*autoSlopeDesign.min_slope;
                    drain.BestFitMaxSlopeAsPercent = -100.0;
                    drain.MultiFitMinSlopeAsPercent = 1.0*autoSlopeDesign.min_slope;
                    drain.MultiFitMaxSlopeAsPercent = 100.0;
                    drain.ForceBatters = false;
                    drain.BatterAngleUse = false;
                }

                // The drain object rides along as the Tag, so its create method and slope settings
                // travel with the layer.
                resultPointLayersLL.Add(new ImportPointsLayer()
                {
                    Points = new List<IList<CommonLib.HelperCode.XYZPoint>>() {drain.Points},
                    LineType = ImportPointsType.Drain,
                    Name = line.Name,
                    Tag = drain
                });
            }

            // Each marker becomes its own layer, keeping its position, label and tag.
            foreach (var marker in markers)
            {
                resultMarkerLayersLL.Add(new ImportMarkerLayer()
                {
                    Position = marker.Position,
                    Name = marker.Label,
                    Tag = marker.Tag
                });
            }

            return ImportHelpers.ConvertAllLayersToUtm(resultPointLayersLL, resultMarkerLayersLL, UtmManager, cancellationToken);
        }
    }
}
