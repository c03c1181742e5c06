using CommonLib;
using CommonLib.HelperCode;
using g3;
using ImportExportLib.DotSpatial;
using ImportExportLib.ReprojectionHelpers;
using MapLib;
using netDxf;
using netDxf.Entities;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

using Point = System.Windows.Point;

namespace ImportExportLib
{
    /// <summary>
    /// Exports a single surface to a DXF file as a mesh of 3D faces. Optionally can use an already simplified mesh
    /// </summary>
    public class DXF_3DFaces_Export : INotifyPropertyChanged, IExportWithReprojection, IExport, IExportSingleFile
    {
        /// <summary>
        /// <see cref="DefaultFileDialogFilter"/>
        /// </summary>
        public static string DefaultFileDialogFilter => "DXF 3D faces (*.dxf)|*.dxf";

        /// <summary>
        /// <see cref="DefaultExtension"/>
        /// </summary>
        public static string DefaultExtension => ".dxf";

        /// <summary>
        /// .dxf is the extension we save as
        /// </summary>
        public string Extension => DefaultExtension;

        /// <summary>
        /// <see cref="DefaultFileDialogFilter"/>
        /// </summary>
        public string FileDialogFilter => DefaultFileDialogFilter;

        /// <summary>
        /// We export the mesh of the surface
        /// </summary>
        public bool SupportsRasters => true;

        /// <summary>
        /// Linework is exported as DXF lines
        /// </summary>
        public bool SupportsLinework => true;

        /// <summary>
        /// Markers are exported as DXF entities
        /// </summary>
        public bool SupportsMarkers => true;

        /// <summary>
        /// Guidelines are not supported
        /// </summary>
        public bool SupportsGuideLines => false;

        /// <summary>
        /// Images are not supported
        /// </summary>
        public bool SupportsImages => false;

        /// <summary>
        /// Surveys are not supported
        /// </summary>
        public bool SupportsSurvey => false;

        /// <summary>
        /// False because we support only meters
        /// </summary>
        public bool SupportsUnitsReprojection => false;

        /// <summary>
        /// <see cref="NGettext.Wpf.Translation._"/>
        /// </summary>
        public string Name => Translation._("DXF 3D Faces (Mesh)");

        /// <summary>
        /// <see cref="NGettext.Wpf.Translation._"/>
        /// </summary>
        public string Description => Translation._("Exports a DXF file as a mesh (ie, a surface not a point-cloud like DXF Point export does)");

        /// <summary>
        /// <see cref="NGettext.Wpf.Translation._"/>
        /// </summary>
        public string RequiredDescription => Translation._("A single surface.");

        /// <summary>
        /// Filled in during a call to <see cref="Export"/>. <see cref="MapLib.MapLibHelpers.IsWarning"/>
        /// </summary>
        public string Warning { get; set; }

        /// <summary>
        /// Filled in during a call to <see cref="Export"/>. <see cref="MapLib.MapLibHelpers.IsError"/>
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// <see cref="IExportWithReprojection"/>
        /// </summary>
        public ImportExportLib.ReprojectionHelpers.SelectProjectionData Projection { get; set; } = ImportFactory.GetProjectionSingleton();

        /// <summary>
        /// What's the Dirt per Area overflow for the surface
        /// </summary>
        public double ErrorDirtPerAreaChosenUnits { get; set; }

        /// <summary>
        /// <see cref="CacheAttribute"/>
        /// </summary>
        [Cache]
        public double TriangulationQuality { get; set; } = 100;

        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;

        /// <summary>
        /// If initialized, this is the mesh we'll use to export. It is not converted to UTM.
        /// </summary>
        public DMesh3 SimplifiedMesh { get; set; }

        /// <summary>
        /// <see cref="SimplifiedMesh"/>
        /// </summary>
        public Point SimplifiedMeshOffset { get; set; }

        /// <summary>
        /// <see cref="IExportSingleFile"/>
        /// </summary>
        public DXF_3DFaces_Export()
        {
            Projection = ExportFactory.GetProjectionSingleton();
        }

        /// <summary>
        /// <see cref="IExport.InvalidMessage"/>
        /// </summary>
        /// <param name="rastersOrImages"></param>
        /// <param name="pointLabels"></param>
        /// <param name="linework"></param>
        /// <param name="guidanceLines"></param>
        /// <param name="surveyPoints"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNS"></param>
        /// <returns></returns>
        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            var common = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (common != null) return common;
            if (!rastersOrImages.CountIs(1))
                return Translation._("Requires a single surface");
            return null;
        }

        /// <summary>
        /// <see cref="IExport.Export"/>
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="rastersOrImages"></param>
        /// <param name="markers"></param>
        /// <param name="lineworks"></param>
        /// <param name="guidanceLines"></param>
        /// <param name="surveyPoints"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNS"></param>
        /// <param name="progressChanged"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool Export(string filename, IEnumerable<RasterStoreFast> rastersOrImages = null, IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> lineworks = null,
            IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0, string utmNS = null, ProgressChangedEventHandler progressChanged = null, CancellationToken token = default)
        {
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS))
                return false;

            using var metric = Telemetry.TrackFunction("DXF 3D Faces", "Export", token, ("Raster count", rastersOrImages?.Count()), ("Linework count", lineworks?.Count()), ("GuidanceLines count", guidanceLines?.Count()), ("SurveyPoints count", surveyPoints?.Count()));
            var selectedProjection = Projection.GetSelectedProjectionInfo(utmZone, utmNS, SupportsUnitsReprojection);
            if (selectedProjection == null)
            {
                metric.Success = false;
                throw new InvalidOperationException("Somehow the selected projection info was null");
            }

            var raster = rastersOrImages.Single();

            // the mesh is kept in the local UTM zone until it is written
            var utmProjection = DotSpatialHelpers.GetUTMProjectionInfo(utmZone, utmNS);

            var mesh = SimplifiedMesh;
            var meshOffset = SimplifiedMeshOffset;
            if (mesh == null)
                (mesh, meshOffset) = simplifyTheMesh(raster, TriangulationQuality, false, token);

            var document = new DxfDocument();
            document.Comments.AddRange(new List<string>
            {
                Translation._("Created in {0}.", Telemetry.ApplicationName.Description()),
                "www.vendor.example",
                "Projection: " + selectedProjection.Name,
                "Elevation Units: " + selectedProjection.Unit.Name,
            });

            var vertices = new List<Vector3>(mesh.VertexCount);
            var progress = 0;
            var vertexNumber = 0;
            var vertexCount = mesh.VertexCount;
            var vertexIdToIndex = new int[mesh.MaxVertexID];
            foreach (var vertexId in mesh.VertexIndices())
            {
                vertexIdToIndex[vertexId] = vertexNumber;
                vertexNumber++;
                var v = mesh.GetVertex(vertexId);
                var reprojected = DotSpatialHelpers.Reproject(new XYZPoint(meshOffset.X + v.x, meshOffset.Y + v.y, v.z), utmProjection, selectedProjection);
                vertices.Add(new Vector3(reprojected.X, reprojected.Y, reprojected.Z));
                progressChanged.TryUpdateProgress((int)(vertexNumber * 20d / vertexCount), ref progress, this);
            }

            foreach (var marker in DotSpatialHelpers.ToDXFMarkers(markers))
                document.AddEntity(marker);
            foreach (var line in DotSpatialHelpers.ToDXFLines(lineworks))
                document.AddEntity(line);

            var triangleCount = mesh.TriangleCount;
            var triangleNumber = 0;
            foreach (var tri in mesh.Triangles())
            {
                var face = new Face3d(vertices[vertexIdToIndex[tri.a]], vertices[vertexIdToIndex[tri.b]], vertices[vertexIdToIndex[tri.c]]);
                document.AddEntity(face);
                progressChanged.TryUpdateProgress(30 + (int)(triangleNumber * 60d / triangleCount), ref progress, this);
                triangleNumber++;
            }

            progressChanged.Report(90, Translation._("Saving to disk"));
            document.Save(filename);
            CacheUtil.CacheValues(Projection);
            return true;
        }

        /// <summary>
        /// Converts the surface to a mesh and simplifies the mesh to input quality.
        /// </summary>
        /// <param name="sourceRaster"></param>
        /// <param name="quality"></param>
        /// <param name="withErrorCalculation"></param>
        /// <param name="canceller"></param>
        /// <returns></returns>
        public (DMesh3 final, Point offset) simplifyTheMesh(RasterStoreFast sourceRaster, double quality, bool withErrorCalculation, CancellationToken canceller = default)
        {
            var initialMeshItems = sourceRaster.ToMesh();
            var initialMesh = initialMeshItems.Item1;
            var meshOffset = initialMeshItems.Item2;

            var secondMesh = initialMesh.SimplifyMeshByTrianglePercentage(quality, null, canceller);
            if (withErrorCalculation && quality < 100)
            {
                var diff = secondMesh.AverageDiffFromGridLayer(meshOffset, sourceRaster, null, canceller);
                ErrorDirtPerAreaChosenUnits = Units.CubicMeters2ChosenVolumeUnits(diff) / Units.SquareMeters2ChosenAreaUnits(1); // m^3 => cubic chosen units / m^2 => chosen units squared
            }
            else
                ErrorDirtPerAreaChosenUnits = 0;
            return (secondMesh, meshOffset);
        }

        /// <summary>
        /// <see cref="INotifyPropertyChanged"/>
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
