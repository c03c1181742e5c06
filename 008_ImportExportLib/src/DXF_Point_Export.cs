/*
 * Exports a design surface's grid cells, survey points, markers and linework into one DXF
 * document, reprojected from the given UTM zone into the projection chosen through the shared
 * projection selector. InvalidMessage checks the inputs first and fills Warning with notes about
 * names that will be rewritten. Export repeats the shared validity check and turns every non-null
 * raster cell into a point with RasterToUTMPoints. It adds those cells and the survey points as
 * DXF point entities, then converts the markers and lines and saves the file. Warning, Error and
 * Projection raise PropertyChanged only when their value actually changes.
 */
using CommonLib.HelperCode;
using ImportExportLib.DotSpatial;
using ImportExportLib.ReprojectionHelpers;
using MapLib;
using NGettext.Wpf;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Point = netDxf.Entities.Point;
using g3;
using global::DotSpatial.Projections;
using System.Runtime.CompilerServices;
using Projection = ImportExportLib.ReprojectionHelpers.SelectProjectionData;

namespace ImportExportLib
{
    public class DXF_Point_Export : INotifyPropertyChanged, IExportSingleFile, IExportWithReprojection
    {
        /// <summary>
        /// The constructor assigns the export factory's projection singleton, so it replaces the
        /// import factory's singleton that the field initializer on _Projection set first.
        /// </summary>
        public DXF_Point_Export()
        {
            Projection = ExportFactory.GetProjectionSingleton();
        }

        public static string DefaultFileDialogFilter => "DXF files (*.dxf)|*.dxf";
        public static string DefaultExtension => ".dxf";

        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public bool SupportsRasters => true;
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => new SurfaceLayerTypesV2[] { SurfaceLayerTypesV2.DesignSurface };
        public bool SupportsLinework => true;
        public bool SupportsMarkers => true;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;
        public bool SupportsSurvey => true;
        public bool SupportsUnitsReprojection => false;
        public string Name => Translation._("DXF Points and linework");
        public string Description => Translation._("Exports a surface or your survey as a point cloud. Also supports linework and markers.");
        public string RequiredDescription => Translation._("Requires either a design surface, survey points, linework or markers (and any combination).");

        private string _warning;
        public string Warning
        {
            get => _warning;
            set
            {
                // Ordinal comparison means a value that differs only in letter case still counts
                // as a change and notifies.
                if (string.Equals(_warning, value, StringComparison.Ordinal))
                {
                    return;
                }
                _warning = value;
                OnPropertyChanged();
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
                OnPropertyChanged();
            }
        }
        private Projection _Projection = ImportFactory.GetProjectionSingleton();
        public Projection Projection
        {
            get => _Projection;
            set
            {
                // This is the static object.Equals, so notification is skipped when both values
                // are null or the instances compare equal.
                if (Equals(_Projection, value))
                {
                    return;
                }
                _Projection = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the first blocking problem as a translated message, or null when the export can
        /// go ahead; in the null case Warning holds the non-blocking name notes joined with a space
        /// and a newline. The checks run in this order: the shared sanity check, at least one of
        /// surface, survey, linework or markers present, a valid UTM zone, then the raster rules.
        /// </summary>
        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // Cleared first so that an early return leaves no warnings behind from an earlier
            // call.
            Warning = string.Empty;
            List<string> warnings = new List<string>();
            string exportMsg = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (exportMsg != null)
            {
                return exportMsg;
            }
            if ((surveyPoints == null || !surveyPoints.Any()) && (rastersOrImages == null || !rastersOrImages.Any()) && (linework == null || !linework.Any()) && (pointLabels == null || !pointLabels.Any()))
            {
                return Translation._("Requires either a design surface, survey points, linework or markers");
            }

            if (!CoordsConvert.IsUtmZone(utmZone))
            {
                return Translation._("Somehow no UTM zone was set. This is likely a developer error.");
            }

            if (rastersOrImages != null && rastersOrImages.Any())
            {
                // Both conditions must hold: exactly one raster, and that raster must be a design
                // surface. Two design surfaces fail here, and so does one surface of another type.
                if (!rastersOrImages.CountIs(1) || !rastersOrImages.Where(r => r.LayerType == SurfaceLayerTypesV2.DesignSurface).CountIs(1))
                {
                    return Translation._("Requires a single design surface");
                }
                // An empty ZStatistics collection is treated as a surface without data.
                if (rastersOrImages.Single().ZStatistics.Count <= 0)
                {
                    return Translation._("The selected design surface has no data");
                }
            }


            // Lines or markers whose labels fail the DXF table-name check only add warnings; each
            // message shows the label with every match of EntityObjectRegex replaced by a space.
            foreach (var line in linework ?? Enumerable.Empty<LineworkPath>())
            {
                if (!TableObject.IsValidName(line.Label))
                {
                    warnings.Add(Translation._("Line: '{0}' has an invalid name . It will be exported as '{1}'.", line.Label, DotSpatialHelpers.EntityObjectRegex.Replace(line.Label, " ")));
                }
            }
            foreach (var marker in pointLabels ?? Enumerable.Empty<PointLabel>())
            {
                if (!TableObject.IsValidName(marker.Label))
                {
                    warnings.Add(Translation._("Marker: '{0}' has an invalid name. It will be exported as '{1}'.", marker.Label, DotSpatialHelpers.EntityObjectRegex.Replace(marker.Label, " ")));
                }
            }
            Warning = string.Join(" \n", warnings);
            return null;
        }

        /// <summary>
        /// Returns false without writing when the shared validity check fails, and throws when no
        /// projection is available; otherwise writes the file and returns true. Progress runs from
        /// 0 to 80 across the points and jumps to 90 before saving.
        /// </summary>
        public bool Export(string filename, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> lineworks = null
            , IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null, int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, System.Threading.CancellationToken token = default)
        {
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS))
            {
                return false;
            }
            if (Projection == null)
            {
                throw new InvalidOperationException("Somehow the Projection  was null. This is a developer error");
            }

            var selectedProj = Projection.GetSelectedProjectionInfo(utmZone, utmNS, SupportsUnitsReprojection);
            if (selectedProj == null)
            {
                throw new InvalidOperationException("Somehow the selected projection info was null");
            }
            using (CommonLib.Telemetry.TrackFunction("DXF Point", "Export", token,
                ("Raster count", rastersOrImages?.Count()),
                ("Linework count", lineworks?.Count()),
                ("GuidanceLines count", guidanceLines?.Count()),
                ("SurveyPoints count", surveyPoints?.Count())
                ))
            {
                // Survey points default to an empty sequence so the Concat below never receives
                // null.
                surveyPoints = surveyPoints ?? Enumerable.Empty<XYZPoint>();
                ProjectionInfo utmProj = DotSpatialHelpers.GetUTMProjectionInfo(utmZone, utmNS);
                // Only the first design surface is used; a null raster yields no points, so survey
                // points alone still export. The sequence is lazy, so Count() walks the raster
                // grid once and the foreach below walks it again.
                IEnumerable<XYZPoint> points = RasterToUTMPoints(rastersOrImages?.FirstOrDefault(r => r.LayerType == SurfaceLayerTypesV2.DesignSurface)).Concat(surveyPoints);
                int count = points.Count();


                DxfDocument document = new DxfDocument();
                // Header comments include the application name, the target projection's name and
                // its unit name.
                document.Comments.AddRange(new List<string>
                {
                    Translation._("Created in {0}.", CommonLib.Telemetry.ApplicationName.Description()),
                    "www.mapvendor.example",
                    $"Projection: {selectedProj.Name}",
                    $"Elevation Units: {selectedProj.Unit.Name}"
                });

                int localPercentProgress = 0;
                int pointIndex = 0;
                foreach (XYZPoint point in points)
                {
                    // Each point is converted from the UTM zone's projection to the selected one
                    // before it becomes a DXF point entity.
                    Point3D location = DotSpatialHelpers.Reproject(point.ToMedia3D(), utmProj, selectedProj);
                    netDxf.Entities.Point txtPoint = new Point(location.X, location.Y, location.Z);
                    document.AddEntity(txtPoint);

                    // The index is scaled to the range 0–80: with 1,000 points, index 500 gives
                    // 500 × 80 / 1000 = 40. An empty sequence never enters the loop, so a count of
                    // zero is never divided by.
                    progressChanged.TryUpdateProgress((int)(pointIndex * 80d / count), ref localPercentProgress, this);
                    pointIndex++;
                }
                // Markers and lines are rebuilt as new reprojected objects rather than changed in
                // place. ToList fixes each result once, and linework keeps its label and
                // LineColor. Null inputs stay null through the ?. operator.
                markers = markers?.Select(m => new PointLabel(m.Label, m.Position.Reproject(utmProj, selectedProj))).ToList();
                lineworks = lineworks?.Select(l => new LineworkPath(l.Path.Select(p => new XYZPoint(p.X, p.Y, p.Z).Reproject(utmProj, selectedProj)), l.Label) { LineColor = l.LineColor }).ToList();
                foreach (EntityObject entity in DotSpatialHelpers.ToDXFMarkers(markers))
                {
                    document.AddEntity(entity);
                }

                foreach (EntityObject entity in DotSpatialHelpers.ToDXFLines(lineworks))
                {
                    document.AddEntity(entity);
                }



                // Progress 90 marks the save step, following the 0–80 range used for the points.
                progressChanged.Report(this, 90, Translation._("Saving to disk"));
                document.Save(filename);
                return true;
            }
        }

        /// <summary>
        /// Yields one point per grid cell whose height differs from the raster's NullValue, placed
        /// at the cell's UTM position from GridPoint2UTM. The grid's first index is the column and
        /// the second is the row, and output goes row by row. For example, a grid with 3 columns
        /// and 2 rows yields (0,0), (1,0), (2,0), (0,1) and so on, with null cells skipped. A null
        /// raster yields nothing.
        /// </summary>
        public static IEnumerable<XYZPoint> RasterToUTMPoints(RasterStoreFast raster)
        {
            if (raster == null)
            {
                yield break;
            }
            double[,] grid = raster.Grid;
            int columns = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    double height = grid[col, row];
                    if (height != raster.NullValue)
                    {
                        System.Windows.Point location = RasterMorphs.GridPoint2UTM(raster, col, row);
                        yield return new XYZPoint(location, height);
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
