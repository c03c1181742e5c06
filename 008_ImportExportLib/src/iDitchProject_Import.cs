/*
 * Imports a zipped project file. It loads the project, aligns the session's UTM zone, turns each
 * drain into a point layer and each point label into a marker, and reprojects both when the
 * project's zone differs from the current one. All work is synchronous, and the result is wrapped
 * in a completed task.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.HelperCode;
using ImportExportLib.DotSpatial;
using ImportExportLib.Models;
using MapLib;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class iDitchProject_Import : ImportBase, IImportSingleFile
    {
        public static string DefaultExtension = ".idz";
        public static string DefaultFileDialogFilter => "SOLRORA iDitch project files (*" + DefaultExtension + ")|*" + DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public string Extension => DefaultExtension;

        public override string Description => _("A control file used by SOLRORA iDitch.");

        public iDitchProject_Import() :
            base(() => _("SOLRORA iDitch Project File"), "iDitch Project", false, false, true, true)
        { }

        internal override Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            // A null project means the zip could not be read, so the import ends with an error.
            var project = iDitch.IditchProject.TryLoadZip(path, out var _);
            if (project == null)
                return Task.FromResult(ImportResults.Error(_("Can't read this file as an iDitch project.")));

            // A false result means the project's zone can't be reconciled with the data already
            // loaded.
            if (!UtmManager.SetUTMZoneIfRequired(project.UtmZone, project.UtmNS))
                return Task.FromResult(ImportResults.Error(_("Can't import this, it's too far away from current data")));

            ImportResults importTrianglesResults = new ImportResults();

            var pointLayers = new List<ImportPointsLayer>();
            importTrianglesResults.PointLayers = pointLayers;

            if (project.Drains.Any())
            {
                // Each drain becomes a layer holding a single path of its real points; Tag keeps
                // the drain object itself.
                pointLayers.AddAll(project.Drains.Select(d => new ImportPointsLayer()
                {
                    LineType = ImportPointsType.Drain,
                    Name = d.Name,
                    Points = new List<IList<XYZPoint>>
                    {
                        d.RealPoints.ToArray(),
                    },
                    Color = DrainLine.DefaultDrainColour,
                    Tag = d,
                }));
            }

            if (project.PointLabels.Any())
            {
                importTrianglesResults.Markers = project.PointLabels.Select(m => new ImportMarkerLayer()
                {
                    Name = m.Label,
                    Position = m.Position
                }).ToList();
            }

            // This comparison runs after SetUTMZoneIfRequired, so it sees whatever zone that call
            // left in place. Reprojection happens only when the project's zone or hemisphere still
            // differs from it.
            if (project.UtmZone != UtmManager.UTMZone || project.UtmNS != UtmManager.UTMNS)
            {
                var fromUTM = new UTMManager(project.UtmZone, project.UtmNS);
                var toUTM = UtmManager;

                foreach (var layer in importTrianglesResults.PointLayers.OrEmptyIfNull())
                {
                    for (int i = 0; i < layer.Points.Count; i++)
                    {
                        // The reprojected path is stored back in the same slot, so layer order and
                        // path count stay the same.
                        layer.Points[i] = DotSpatialHelpers.Reproject(layer.Points[i], fromUTM, toUTM);
                    }
                }
                foreach (var m in importTrianglesResults.Markers.OrEmptyIfNull())
                {
                    // Markers are reprojected with the same source and target zones as the drain
                    // paths, so both stay aligned.
                    m.Position = m.Position.Reproject(fromUTM, toUTM);
                }
            }

            return Task.FromResult(importTrianglesResults);
        }
    }
}
