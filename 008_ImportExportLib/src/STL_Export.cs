/*
 * Writes a single surface as an STL mesh. Export takes the one raster and either copies
 * SimplifiedMesh, if one was set beforehand, or simplifies the raster at TriangulationQuality. It
 * then optionally closes the mesh into a solid and scales it by 0.001, and writes it with the g3
 * mesh writer. simplifyTheMesh can also be called ahead of export and stores its error estimate in
 * ErrorDirtPerAreaChosenUnits. Its mesh and offset can be kept in SimplifiedMesh and
 * SimplifiedMeshOffset for reuse.
 */
using CommonLib.HelperCode;
using MapLib;
using g3;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ImportExportLib
{
    /// <summary>
    /// DoNotNotify tells the PropertyChanged weaver to leave this class alone; the setters go
    /// through setValue instead.
    /// </summary>
    [PropertyChanged.DoNotNotify]
    public class STL_Export : NotifyPropertyChanged, IExportSingleFile
    {
        public static string DefaultFileDialogFilter => "Stereolithography files (*.stl)|*.stl";
        public static string DefaultExtension => ".stl";
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public bool SupportsRasters => true;
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;
        public bool SupportsLinework => false;
        public bool SupportsMarkers => false;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;
        public bool SupportsSurvey => false;
        public string Name => Translation._("STL (3D Model)");
        public string Description => Translation._("Exports a single surface as an STL, suitable for 3D printing!");
        public string RequiredDescription => Translation._("A single surface.");
        private string _warning;
        public string Warning { get => _warning; set => setValue(ref _warning, value); }
        private string _error;
        public string Error { get => _error; set => setValue(ref _error, value); }
        private double _errorDirtPerAreaChosenUnits;
        public double ErrorDirtPerAreaChosenUnits { get => _errorDirtPerAreaChosenUnits; set => setValue(ref _errorDirtPerAreaChosenUnits, value); }
        private double _triangulationQuality;
        public double TriangulationQuality { get => _triangulationQuality; set => setValue(ref _triangulationQuality, value); }
        private DMesh3 _simplifiedMesh;
        public DMesh3 SimplifiedMesh { get => _simplifiedMesh; set => setValue(ref _simplifiedMesh, value); }
        private Point _simplifiedMeshOffset;
        public Point SimplifiedMeshOffset { get => _simplifiedMeshOffset; set => setValue(ref _simplifiedMeshOffset, value); }
        private bool _millimeterScale;
        public bool MillimeterScale { get => _millimeterScale; set => setValue(ref _millimeterScale, value); }
        private bool _closeSolid;
        public bool CloseSolid { get => _closeSolid; set => setValue(ref _closeSolid, value); }

        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            string exportMsg = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (exportMsg != null)
            {
                return exportMsg;
            }
            // Any raster type is accepted, but there must be exactly one; zero rasters fail here,
            // and so do two.
            if (!rastersOrImages.CountIs(1))
            {
                return Translation._("Requires a single surface");
            }

            return null;

        }

        public bool Export(string filename, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> linework = null, IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, System.Threading.CancellationToken token = default)
        {
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, linework, guidanceLines, surveyPoints, utmZone, utmNS))
            {
                return false;
            }
            using (CommonLib.Telemetry.TrackFunction("STL", "Export", token,
                ("Raster count", rastersOrImages?.Count()),
                ("Linework count", linework?.Count()),
                ("GuidanceLines count", guidanceLines?.Count()),
                ("SurveyPoints count", surveyPoints?.Count())
                ))
            {
                RasterStoreFast raster = rastersOrImages.Single();
                // The cached mesh is copied so that closing and scaling below leave SimplifiedMesh
                // unchanged for later exports.
                DMesh3 resultMesh = SimplifiedMesh != null ? new DMesh3(SimplifiedMesh, false, true, true, true) : null;
                Point resultOffset = SimplifiedMeshOffset;
                // Without a cached mesh, the raster is simplified now, without the error estimate.
                if (resultMesh == null)
                {
                    (resultMesh, resultOffset) = simplifyTheMesh(raster, TriangulationQuality, false);
                }
                if (CloseSolid)
                {
                    // CloseSolid runs before scaling, so it works on the unscaled coordinates.
                    resultMesh.CloseSolid(10.0);
                }
                // Every vertex coordinate is multiplied by 0.001, so a vertex at (250, 40, 12)
                // becomes (0.25, 0.04, 0.012).
                if (MillimeterScale)
                {
                    foreach (var vert in resultMesh.VertexIndices())
                    {
                        var v = resultMesh.GetVertex(vert);
                        v.x = v.x * 0.001;
                        v.y = v.y * 0.001;
                        v.z = v.z * 0.001;
                        resultMesh.SetVertex(vert, v);
                    }
                }
                var writer = new StandardMeshWriter();
                writer.Write(filename, new List<WriteMesh>() { new WriteMesh(resultMesh) }, WriteOptions.Defaults);
            }
            return true;
        }

        /// <summary>
        /// Builds a mesh from the raster, reduces it to the quality percentage of triangles, and
        /// returns it with the offset ToMesh produced. As a side effect it sets
        /// ErrorDirtPerAreaChosenUnits: the average difference from the raster when that is
        /// requested and quality is below 100, otherwise 0. The canceller is passed to both the
        /// simplification and the error step.
        /// </summary>
        public (DMesh3 mesh, Point offset) simplifyTheMesh(RasterStoreFast sourceRaster, double quality, bool withErrorCalculation, System.Threading.CancellationToken canceller = default)
        {
            (DMesh3 tempMesh, Point meshOffset) = sourceRaster.ToMesh();
            DMesh3 resultMesh = tempMesh.SimplifyMeshByTrianglePercentage(quality, null, canceller);

            if (withErrorCalculation && quality < 100.0)
            {
                var avgDiff = resultMesh.AverageDiffFromGridLayer(meshOffset, sourceRaster, null, canceller);
                // Dividing the volume-unit conversion of avgDiff by the number of chosen area
                // units in one square meter turns a per-square-meter figure into a per-area-unit
                // one. For example, if one square meter is 0.0001 of the chosen area unit, the
                // volume figure is multiplied by 10,000.
                ErrorDirtPerAreaChosenUnits = Units.CubicMeters2ChosenVolumeUnits(avgDiff) / Units.SquareMeters2ChosenAreaUnits(1.0);  // = estimated avg error per chosen areaUnit.
            }
            else
            {
                ErrorDirtPerAreaChosenUnits = 0.0;
            }

            return (resultMesh, meshOffset);
        }
    }
}
