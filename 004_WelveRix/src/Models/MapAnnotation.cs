using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using TrackMap3D;
using static NGettext.Wpf.Translation;

namespace WelveRix.Models
{
    public enum MapAnnotationTypes
    {
        Boundaries,
        Drains,
        Markers,
        Levees,
        FlowPaths,
        Watershed
    }

    /// <summary>The shapes a map annotation draws over a report's raster.</summary>
    public class MapAnnotationShapes
    {
        public List<MyShape> AllShapes { get; } = new List<MyShape>();
    }

    /// <summary>
    /// Something drawn over a raster in the PDF report: the project's boundaries, drains, markers, levees or flow
    /// paths as shapes, or its watersheds as a raster that covers the map.
    /// </summary>
    public class MapAnnotation : NotifyPropertyChanged
    {
        private bool _isOn = true;
        private bool _isSet;
        private double _unzoomedBy = 1;

        public MapAnnotation(MapAnnotationTypes annotationType)
        {
            AnnotationType = annotationType;
        }

        public MapAnnotationTypes AnnotationType { get; }

        public string Name => _(AnnotationType.Description());

        /// <summary>Whether the user wants it in the report.</summary>
        public bool IsOn { get => _isOn; set => setValue(ref _isOn, value); }

        /// <summary>Whether the project has anything to show for it.</summary>
        public bool IsSet { get => _isSet; private set => setValue(ref _isSet, value); }

        /// <summary>How much the report enlarged the raster image the shapes are drawn on.</summary>
        public double UnzoomedBy { get => _unzoomedBy; set => setValue(ref _unzoomedBy, value); }

        public MapAnnotationShapes Shapes { get; private set; } = new MapAnnotationShapes();

        public RasterStoreFast RasterAnnotation { get; private set; }

        public static IEnumerable<MapAnnotation> PossibleAnnotations(SurfaceLayerTypesV2 rasterType)
        {
            return Enum.GetValues(typeof(MapAnnotationTypes)).Cast<MapAnnotationTypes>()
                .Where(t => t != MapAnnotationTypes.Watershed || TCI.SurfaceLayerTypeIsElevationModel(rasterType))
                .Select(t => new MapAnnotation(t));
        }

        public void UpdateContent(LorvaLioProjectVariablesV2 project, SurfaceLayerTypesV2 rasterType)
        {
            var shapes = new MapAnnotationShapes();
            RasterStoreFast raster = null;
            switch (AnnotationType)
            {
                case MapAnnotationTypes.Boundaries:
                    shapes.AllShapes.AddRange(AnnotationShapes.createBoundaryLineShapes(project?.Boundaries ?? Enumerable.Empty<BoundaryLine>()));
                    break;
                case MapAnnotationTypes.Drains:
                    shapes.AllShapes.AddRange(AnnotationShapes.createDrainLineShapesForPdf(project?.Drains ?? Enumerable.Empty<DrainLine>(), null,
                        project?.Temp.CurrentWizardStep ?? default, project?.Temp.CurrentDesignType ?? default));
                    break;
                case MapAnnotationTypes.Markers:
                    shapes.AllShapes.AddRange(AnnotationShapes.createMarkers(project?.PointLabels ?? Enumerable.Empty<PointLabel>()));
                    break;
                case MapAnnotationTypes.Levees:
                    var contours = project?.ContourCollection?.Contours ?? new List<ContourData>();
                    shapes.AllShapes.AddRange(AnnotationShapes.CreateLinework(contours.Where(c => c.Line?.Any() == true && c.Label != null).SelectMany(c => c.ExportAsLinework())));
                    break;
                case MapAnnotationTypes.FlowPaths:
                    if (project?.FlowPathsModel != null)
                    {
                        shapes.AllShapes.AddRange(AnnotationShapes.createFlowPaths(project.FlowPathsModel));
                    }

                    break;
                case MapAnnotationTypes.Watershed:
                    var source = project?.CurrentRaster(rasterType);
                    if (IsOn && source != null && project.Watershed != null)
                    {
                        raster = project.Watershed.CreateWatershedRaster(source);
                    }

                    break;
            }

            Shapes = shapes;
            RasterAnnotation = raster;
            IsSet = shapes.AllShapes.Any() || raster != null;
        }
    }

    /// <summary>
    /// A line of text in the PDF report that goes with a map annotation (drain lengths, boundary areas, levee count).
    /// </summary>
    public class TextAnnotation2 : NotifyPropertyChanged
    {
        private bool _isOn = true;
        private bool _isSet;
        private string _text;

        public TextAnnotation2(MapAnnotationTypes annotationType)
        {
            AnnotationType = annotationType;
        }

        public MapAnnotationTypes AnnotationType { get; }

        public string Name => _(AnnotationType.Description());

        public bool IsOn { get => _isOn; set => setValue(ref _isOn, value); }

        public bool IsSet { get => _isSet; private set => setValue(ref _isSet, value); }

        public string Text { get => _text; private set => setValue(ref _text, value); }

        public static IEnumerable<TextAnnotation2> PossibleAnnotations(IEnumerable<MapAnnotation> annotations)
        {
            var withText = new[] { MapAnnotationTypes.Boundaries, MapAnnotationTypes.Drains, MapAnnotationTypes.Levees };
            return annotations.Select(a => a.AnnotationType).Where(withText.Contains).Distinct().Select(t => new TextAnnotation2(t));
        }

        public void UpdateContent(LorvaLioProjectVariablesV2 project, SurfaceLayerTypesV2 rasterType)
        {
            string text = null;
            switch (AnnotationType)
            {
                case MapAnnotationTypes.Boundaries when project?.Boundaries?.Any() == true:
                    text = string.Join(Environment.NewLine, project.Boundaries.Select(b => $"{b.Name}: {Math.Abs(PolygonUtils.SignedPolygonArea(b.Points.Select(p => (Point)p).ToList())).SquareMeters2ChosenAreaUnits():N2} {Units.CurrentAreaUnitAbbreviation()}"));
                    break;
                case MapAnnotationTypes.Drains when project?.Drains?.Any() == true:
                    text = string.Join(Environment.NewLine, project.Drains.Select(d => $"{d.Name}: {d.DrainLength.FormatAsChosenLengthUnits()}"));
                    break;
                case MapAnnotationTypes.Levees when project?.ContourCollection?.Contours?.Any() == true:
                    var levees = project.ContourCollection.Contours;
                    text = _("{0} levees, {1} long in total", levees.Count, levees.Sum(c => c.Line?.LengthOfPolyline() ?? 0).FormatAsChosenLengthUnits());
                    break;
            }

            Text = text;
            IsSet = !string.IsNullOrWhiteSpace(text);
        }
    }
}
