/*
 * The map page's host side: it owns the map control and the design blades, shows the blade that
 * the current wizard step and design type ask for, draws the project's surfaces, survey points,
 * linework, markers and overlays, and answers the communications hub's redraw and rename
 * requests. Map clicks go to the tool in use (markers cursor, manual drain nodes, the A-B profile
 * line, edit-mode selection), and drags of the map's arrow go to the blade that owns it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonLib.HelperCode;
using GeoImageLib.GeoImages;
using MapLib;
using OxyPlot;
using Shapes2DHelper;
using OxyPlot.Axes;
using OxyPlot.Series;
using TrackMap3D;
using TrackMap3D.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using WelveRix.ViewModels;
using WelveRix.Views.Windows.MapperBlades;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class MapperPage_Vellezo
    {
        public MapperPage_Vellezo()
        {
            InitializeComponent();

            Loaded += MapperPage_Vellezo_OnLoaded;
            controlMap3d.DeleteItem += controlMap3d_DeleteItem1;
            controlMap3d.MapClicked += controlMap3d_MapClicked;
            controlMap3d.MapMouseMoved += controlMap3d_MapMouseMoved;
            controlMap3d.ArrowMoved += controlMap3d_ArrowMoved;

            elevationGridDesign.UpdateAngleIndicatorCallback = updateAngleIndicator;
            patternDrainDesign.UpdateAngleIndicator = updateAngleIndicator;
            flowPathsDesign.UpdateAngleIndicatorCallback = updateAngleIndicator;
            circleGuideDesign.UpdateAngleIndicatorCallback = updateAngleIndicator;
            pointLabelManager.PointLabelNodeMovedCallback = p => controlMap3d.SetShapes("cursor", new MyShape[] { new MyCircle(p, 3 * controlMap3d.UnitsPerPixel + 1, Colors.Red) });
            manualDrainDesign.EditSelectedManualNodesExecuted += drain => setManualDrainNodes(drain.RealPoints.Select(p => p.ToPoint()));
            manualDrainDesign.ResetManualNodesExecuted += () => setManualDrainNodes(Enumerable.Empty<Point>());
            manualDrainDesign.DeactivateManualNodesExecuted += () => setManualDrainNodes(Enumerable.Empty<Point>());
            manualDrainDesign.UpdateManualNodeHeadingExecuted += moveLastManualDrainNode;
            waterSimulation.controlMap3d = controlMap3d;
            waterSimulation.SetCurrentTextureLayer = layer => selectLayer(layer);
            surfaceDrainsBlade.SelectedDrainChanged += drain => DrainToPlot = drain;
            offsetBlade.ShowOffsetCalculator = ShowOffsetCalculator;
            windowGuideLines.Closed += (s, e) => ProjectVariables.Temp.CurrentWizardStep = _stepBeforeGuideLines;

            subscribeToCommunicationsHub();
            AppModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Models.AppModel.ProjectVariables) && IsVisible)
                    RedrawAll();
                if (e.PropertyName == nameof(Models.AppModel.GPSManager))
                    hookGps();
            };
            hookGps();
        }

        #region Model shortcuts

        public AppModel AppModel => AppModel.Instance;

        public LorvaLioProjectVariablesV2 ProjectVariables => AppModel.ProjectVariables;

        public LorvaLioMapperViewModel ViewModel => DataContext as LorvaLioMapperViewModel;

        /// <summary>The raster stores being worked on (the current entry of the surface history).</summary>
        public ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> Rasters => ProjectVariables?.SurfaceRasterStoresHistory?.Current;

        /// <summary>The bottom width a drain gets when it has none: the implement's width, else the surface pixel size.</summary>
        public static double SetDefaultDrainBottomWidth(AppModel appModel)
        {
            var width = appModel.ApplicationSettings.Implement?.Implement1Width ?? 0;
            return width > 0 ? width : appModel.ApplicationSettings.SurfacePixelSize;
        }

        #endregion

        #region Layers and textures

        private SurfaceLayerTypesV2 _currentTextureLayer;
        public SurfaceLayerTypesV2 CurrentTextureLayer
        {
            get => _currentTextureLayer;
            set
            {
                _currentTextureLayer = value;
                onPropertyChanged();
                redrawTexture();
                RedrawWaterDepression();
            }
        }

        /// <summary>Texture slot of a layer: the water simulation draws above the surface.</summary>
        public static int GetTextureIndex(SurfaceLayerTypesV2 layerType) => layerType == SurfaceLayerTypesV2.WaterDepth ? 1 : 0;

        private CancellationTokenSource _waterDepressionToken;

        private void selectLayer(SurfaceLayerTypesV2 layer)
        {
            if (comboLayers.Items.Contains(layer))
                comboLayers.SelectedItem = layer;
            else
                CurrentTextureLayer = layer;
        }

        private void refreshLayerList()
        {
            var keys = Rasters?.Keys.ToList() ?? new List<SurfaceLayerTypesV2>();
            var previous = CurrentTextureLayer;
            comboLayers.ItemsSource = keys;
            if (keys.Contains(previous))
                comboLayers.SelectedItem = previous;
            else if (keys.Any())
            {
                var preferred = new[] { SurfaceLayerTypesV2.Design, SurfaceLayerTypesV2.ElevationSurface, SurfaceLayerTypesV2.Original };
                comboLayers.SelectedItem = preferred.FirstOrDefault(keys.Contains) is var p && keys.Contains(p) ? p : keys.First();
            }
            else
                controlMap3d.RemoveTexture(0);
        }

        private void comboLayers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboLayers.SelectedItem is SurfaceLayerTypesV2 layer)
                CurrentTextureLayer = layer;
        }

        private void redrawTexture()
        {
            var raster = Rasters?.GetValueIfExist(CurrentTextureLayer);
            if (raster == null)
            {
                controlMap3d.RemoveTexture(GetTextureIndex(CurrentTextureLayer));
                return;
            }
            controlMap3d.SetTexture(raster.Raster2Bitmap(), raster.Envelope, GetTextureIndex(CurrentTextureLayer));
            pointLabelManager.CurrentRaster = raster;
        }

        private void redrawOverlays()
        {
            controlMap3d.SetOverlays(ProjectVariables?.Temp.Images);
        }

        /// <summary>Removes the first overlay of a kind; returns where it was and how opaque (0 and 100 when none).</summary>
        private (int index, double transparency) getExistingOverlayInfoAndRemove(AnnotationTypes annotationType, bool remove)
        {
            var images = ProjectVariables.Temp.Images;
            var existing = images.FirstOrDefault(i => i.AnnotationType == annotationType);
            if (existing == null)
                return (0, 100);
            var index = images.IndexOf(existing);
            if (remove)
                images.Remove(existing);
            return (index, existing.Transparency);
        }

        private async void redrawWatershed(WatershedModel watershed)
        {
            getExistingOverlayInfoAndRemove(AnnotationTypes.Watershed, true);
            var source = Rasters?.GetValueIfExist(SurfaceLayerTypesV2.Design) ?? Rasters?.GetValueIfExist(CurrentTextureLayer);
            if (watershed == null || source == null || ProjectVariables.Temp.SkipDrawingWatershed)
            {
                SurfaceModelChooserWindow.refreshImageList();
                return;
            }
            var name = _(AnnotationTypes.Watershed.Description());
            System.Windows.Media.Imaging.WriteableBitmap bitmap = null;
            await Task.Run(() =>
            {
                var raster = watershed.CreateWatershedRaster(source, AppModel.BusyIndicationStatus.CancellationToken);
                bitmap = RasterBitmapHelpers.CreateBitmapUsingContinuousColors(raster, true);
            });
            ProjectVariables.Temp.Images.Add(new OverlayImage
            {
                Path = name,
                AnnotationType = AnnotationTypes.Watershed,
                Image = new GeoTiff { Name = name, UtmNS = ProjectVariables.UtmNS, UtmZone = ProjectVariables.UtmZone, Bitmap = bitmap, Extent = source.Envelope },
                Transparency = 60
            });
            SurfaceModelChooserWindow.refreshImageList();
        }

        #endregion

        #region Vector layers

        private object _lastDrainLabelsRedrawnWith;
        private object _lastBoundaryLabelsRedrawnWith;

        public void RedrawPointLabels(bool show)
        {
            var markers = show && !ProjectVariables.Temp.SkipDrawingPointLabels ? ProjectVariables.PointLabels : null;
            controlMap3d.SetShapes("markers", markers == null ? null : AnnotationShapes.createMarkers(markers).ToList());
        }

        public void RedrawDrainLabels(object drawTextLabels)
        {
            _lastDrainLabelsRedrawnWith = drawTextLabels;
            var temp = ProjectVariables.Temp;
            var drains = temp.SkipDrawingDrainLines ? null : ProjectVariables.CurrentDrains;
            controlMap3d.SetShapes("drains", drains == null ? null : AnnotationShapes.createDrainLineShapes(drains, DrainToPlot, temp.CurrentWizardStep,
                temp.CurrentDesignType, drawTextLabels as bool? ?? true).ToList());
            controlMap3d.SetShapes("drainPoints", AnnotationShapes.createElevationPoints(AppModel.GetDrainPathsAsListOfCircles(), RawDataModes.DrainPaths)?.ToList());
        }

        public void RedrawBoundaryLabels(object boundaries)
        {
            _lastBoundaryLabelsRedrawnWith = boundaries;
            controlMap3d.SetShapes("boundaries", AnnotationShapes.createBoundaryLineShapes(ProjectVariables.CurrentBoundaries).ToList());
            controlMap3d.SetShapes("boundaryPoints", AnnotationShapes.createElevationPoints(AppModel.GetBoundariesAsListOfCircles(), RawDataModes.Boundaries)?.ToList());
        }

        private void redrawRawPoints(RawDataModes mode)
        {
            if (mode == RawDataModes.Elevations || mode == RawDataModes.All || mode == RawDataModes.None)
            {
                controlMap3d.SetShapes("elevations", AnnotationShapes.createElevationPoints(AppModel.GetElevationAsListOfCircles(ProjectVariables.CurrentElevationPoints), RawDataModes.Elevations)?.ToList());
                controlMap3d.SetShapes("selected", ProjectVariables.Temp.SelectedElevationList?.Any() == true
                    ? AnnotationShapes.createElevationPoints(AppModel.GetSelectedElevationsAsListOfCircles(), RawDataModes.Elevations).ToList()
                    : null);
            }
            if (mode == RawDataModes.DrainPaths || mode == RawDataModes.All)
                RedrawDrainLabels(_lastDrainLabelsRedrawnWith);
            if (mode == RawDataModes.Boundaries || mode == RawDataModes.All)
                RedrawBoundaryLabels(_lastBoundaryLabelsRedrawnWith);
            if (mode == RawDataModes.All)
                controlMap3d.SetShapes("guides", AnnotationShapes.createGuideLineShapes(ProjectVariables.Guides).ToList());
        }

        private void redrawContoursAndTerraces()
        {
            var shapes = new AnnotationShapes();
            var temp = ProjectVariables.Temp;
            var contours = temp.CurrentDesignType == LorvaLioDesignTypes.Levees ? temp.ContourCollection ?? ProjectVariables.ContourCollection : ProjectVariables.ContourCollection;
            controlMap3d.SetShapes("levees", temp.SkipDrawingLevees ? null : shapes.CreateContourShapes(contours, temp.RawContourCollection));
            var terraces = temp.CurrentDesignType == LorvaLioDesignTypes.Terraces ? temp.TerraceCollection : ProjectVariables.TerraceCollection;
            controlMap3d.SetShapes("terraces", terraces == null || temp.SkipDrawingTerraces ? null : shapes.CreateTerraceShapes(terraces));
        }

        private void redrawRegions()
        {
            var shapes = new AnnotationShapes();
            shapes.redrawRegionShapes(ProjectVariables.PolyRegions ?? Enumerable.Empty<PolyRegion>());
            controlMap3d.SetShapes("regions", shapes.Regions);
            controlMap3d.SetShapes("referencePoints", ProjectVariables.ReferencePoints?.Select(r => (MyShape)new MyDiamond(new Point(r.Easting, r.Northing), 2, Colors.Orange)).ToList());
        }

        private void redrawElevationGrid(ElevationGridModel model)
        {
            var depth = ProjectVariables.CurrentRaster(SurfaceLayerTypesV2.Depth);
            var cutFill = ProjectVariables.CurrentRaster(SurfaceLayerTypesV2.CutFill) ?? depth;
            if (model?.PointsNonSerialised == null || depth == null || ProjectVariables.Temp.SkipDrawingElevationGrids)
            {
                controlMap3d.SetShapes("elevationGrid", null);
                return;
            }
            controlMap3d.SetShapes("elevationGrid", AnnotationShapes.createElevationGrid(depth, cutFill, model.ElevationsValueMode, model.PointsNonSerialised, model.DecimalPlaces).ToList());
        }

        private void redrawFlowPaths(FlowPathsModel model)
        {
            controlMap3d.SetShapes("flowPaths", model?.PointsNonSerialised == null || ProjectVariables.Temp.SkipDrawingFlowPaths ? null : AnnotationShapes.createFlowPaths(model).ToList());
        }

        private void redrawCircleGuides()
        {
            var temp = ProjectVariables.Temp;
            var guides = (temp.StampCircleGuides ?? ProjectVariables.CircleGuides ?? new List<CircleGuide>());
            controlMap3d.SetShapes("circleGuides", temp.SkipDrawingCircleGuides ? null
                : guides.SelectMany(g => g.ExportAsLinework()).Select(l => (MyShape)new MyPolyline(l.Path.Select(p => new Point(p.X, p.Y)), Colors.Black, 0.5)).ToList());
        }

        private void redrawLinework()
        {
            controlMap3d.SetShapes("linework", ProjectVariables.Temp.SkipDrawingLinework ? null : AnnotationShapes.CreateLinework(ProjectVariables.Linework));
        }

        private void redrawPatternDrainPreview()
        {
            var show = ProjectVariables.Temp.CurrentDesignType == LorvaLioDesignTypes.PatternDrains && ProjectVariables.PatternDrains != null;
            controlMap3d.SetShapes("patternPreview", show ? ProjectVariables.PatternDrains.GetLineShapesForPreview() : null);
        }

        public void RedrawAll()
        {
            if (ProjectVariables == null)
                return;
            refreshLayerList();
            redrawTexture();
            redrawOverlays();
            redrawRegions();
            redrawRawPoints(RawDataModes.All);
            redrawContoursAndTerraces();
            redrawElevationGrid(ProjectVariables.ElevationGridModel);
            redrawFlowPaths(ProjectVariables.FlowPathsModel);
            redrawCircleGuides();
            redrawLinework();
            redrawPatternDrainPreview();
            RedrawPointLabels(true);
            updateBlades();
        }

        public void ClearMap3d()
        {
            controlMap3d.Clear();
            comboLayers.ItemsSource = null;
        }

        #endregion

        #region Blades

        /// <summary>Shows the blade for the wizard step (and in the design step, the design type).</summary>
        private void updateBlades()
        {
            var temp = ProjectVariables.Temp;
            var step = temp.CurrentWizardStep;
            var design = temp.CurrentDesignType;
            var isDesign = step == LorvaLioWizardSteps.DesignSurface;
            void show(UIElement blade, bool visible) => blade.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            show(collectionBlade, step == LorvaLioWizardSteps.CollectRawMapData);
            show(surfacingBlade, step == LorvaLioWizardSteps.ImportRawMapData);
            show(bestFitBlade, isDesign && design == LorvaLioDesignTypes.BestFit);
            show(multiFitBlade, isDesign && design == LorvaLioDesignTypes.MultiFit);
            show(smoothBlade, isDesign && design == LorvaLioDesignTypes.Smooth);
            show(offsetBlade, isDesign && design == LorvaLioDesignTypes.Offset);
            show(terracesBlade, isDesign && design == LorvaLioDesignTypes.Terraces);
            show(leveeDesignBlade, isDesign && design == LorvaLioDesignTypes.Levees);
            show(autoDrainsBlade, isDesign && design == LorvaLioDesignTypes.AutoDrains);
            show(surfaceDrainsBlade, design == LorvaLioDesignTypes.SurfaceDrains && (isDesign || step == LorvaLioWizardSteps.ImportRawMapData));
            show(patternDrainDesign, isDesign && design == LorvaLioDesignTypes.PatternDrains);
            show(manualDrainDesign, isDesign && design == LorvaLioDesignTypes.ManualDrains);
            show(elevationGridDesign, isDesign && design == LorvaLioDesignTypes.ElevationGrid);
            show(flowPathsDesign, isDesign && design == LorvaLioDesignTypes.FlowPaths);
            show(circleGuideDesign, isDesign && design == LorvaLioDesignTypes.CircleGuide);
            show(watershedDesign, isDesign && design == LorvaLioDesignTypes.Watershed);
            show(pointLabelManager, design == LorvaLioDesignTypes.PointLabelManager && (isDesign || step == LorvaLioWizardSteps.CollectRawMapData));
            show(gradingBlade, step == LorvaLioWizardSteps.SaveAsTaskDocumentationPdf);
            show(waterSimulation, _showWaterSimulation);

            var usesArrow = isDesign && (design == LorvaLioDesignTypes.ElevationGrid || design == LorvaLioDesignTypes.FlowPaths
                                         || design == LorvaLioDesignTypes.CircleGuide || design == LorvaLioDesignTypes.PatternDrains);
            controlMap3d.ArrowMode = usesArrow;
            if (!usesArrow)
                controlMap3d.ClearArrow();
            if (design != LorvaLioDesignTypes.PointLabelManager)
                controlMap3d.SetShapes("cursor", null);
            oxyPlotLongitudinalSection.Visibility = DrainToPlot != null && design == LorvaLioDesignTypes.SurfaceDrains ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool _showWaterSimulation;

        private Point? _arrowOrigin;
        private double _arrowLength = 50;

        /// <summary>Shows the blades' direction arrow (or circle) on the map; a missing origin or length keeps the last one.</summary>
        private void updateAngleIndicator(double angle, bool isCircle, Point? origin, double? length)
        {
            _arrowOrigin = origin ?? _arrowOrigin ?? controlMap3d.GridCenter;
            if (length is double l && !double.IsNaN(l) && l > 0)
                _arrowLength = l;
            controlMap3d.ShowArrow(_arrowOrigin.Value, angle, _arrowLength, isCircle || ProjectVariables.Temp.CurrentDesignType == LorvaLioDesignTypes.CircleGuide);
        }

        private void controlMap3d_ArrowMoved(Point from, Point to)
        {
            switch (ProjectVariables.Temp.CurrentDesignType)
            {
                case LorvaLioDesignTypes.ElevationGrid:
                    _arrowOrigin = from;
                    elevationGridDesign.ArrowUpdated(from, to);
                    break;
                case LorvaLioDesignTypes.FlowPaths:
                    _arrowOrigin = from;
                    flowPathsDesign.ArrowUpdated(from, to);
                    break;
                case LorvaLioDesignTypes.CircleGuide:
                    _arrowOrigin = from;
                    circleGuideDesign.ArrowUpdated(from, to);
                    break;
                case LorvaLioDesignTypes.PatternDrains:
                    var v = to - from;
                    ProjectVariables.PatternDrains.UpdateUserLine(from, AngleCalcs.NormalizeAngle0To360(v.ToDegrees()), v.Length);
                    updateAngleIndicator(ProjectVariables.PatternDrains.Heading, false, from, v.Length);
                    redrawPatternDrainPreview();
                    break;
            }
        }

        private void setManualDrainNodes(IEnumerable<Point> nodes)
        {
            ProjectVariables.Temp.ManualDrainNodes = new System.Collections.ObjectModel.ObservableCollection<Point>(nodes);
            redrawManualDrainNodes();
        }

        /// <summary>Moves the last node to the given heading and length from the one before it.</summary>
        private void moveLastManualDrainNode(double heading, double length)
        {
            var nodes = ProjectVariables.Temp.ManualDrainNodes;
            if (nodes == null || nodes.Count < 2)
                return;
            nodes[nodes.Count - 1] = nodes[nodes.Count - 2].MovePoint(heading, length);
            redrawManualDrainNodes();
        }

        private void redrawManualDrainNodes()
        {
            var nodes = ProjectVariables.Temp.ManualDrainNodes?.ToList() ?? new List<Point>();
            var shapes = new List<MyShape>();
            if (nodes.Count > 1)
                shapes.Add(new MyPolyline(nodes, Colors.Magenta, 0.7));
            shapes.AddRange(nodes.Select(n => (MyShape)new MyCircle(n, 1.5, Colors.Magenta)));
            controlMap3d.SetShapes("manualNodes", shapes);
        }

        #endregion

        #region Map mouse

        /// <summary>The reference point or region picked in edit mode.</summary>
        public object SelectedItem { get; set; }

        private bool isEditMode => toggleEditMode.IsChecked == true;

        private void controlMap3d_MapMouseMoved(MouseCommandArguments args)
        {
            var raster = Rasters?.GetValueIfExist(CurrentTextureLayer);
            var value = raster == null ? null : AppModel.GetNearestRasterValue(raster, args.Position);
            textStatus.Text = $"E {args.Position.X:N2}  N {args.Position.Y:N2}" + (value is double v ? $"   {CurrentTextureLayer.Description()}: {v.FormatAsChosenLengthUnits()}" : "");
        }

        private void controlMap3d_MapClicked(MouseCommandArguments args)
        {
            var p = args.Position;
            var temp = ProjectVariables.Temp;

            if (_profile != null)
            {
                _profile.UTMPoints.Add(p);
                return;
            }

            if (isEditMode)
            {
                var tolerance = 8 * controlMap3d.UnitsPerPixel;
                var reference = ProjectVariables.ReferencePoints?.FirstOrDefault(r => (new Point(r.Easting, r.Northing) - p).Length < tolerance);
                SelectedItem = reference != null
                    ? new PointOfInterest(new Point(reference.Easting, reference.Northing))
                    : ProjectVariables.PolyRegions?.FirstOrDefault(r => !r.IsDeleted && r.ClumpsOutlineWithCenter.Any(c => PolygonMath.PointInPolygon(c.OutlinePoints, p)));
                controlMap3d.SetShapes("selection", SelectedItem switch
                {
                    PointOfInterest poi => new MyShape[] { new MyCircle(poi.Pt, tolerance, Colors.Yellow) },
                    PolyRegion region => region.ClumpsOutlineWithCenter.Select(c => (MyShape)new MyPolyline(c.OutlinePoints, Colors.Yellow, 4 * controlMap3d.UnitsPerPixel)).ToList(),
                    _ => null
                });
                return;
            }

            if (temp.CurrentWizardStep != LorvaLioWizardSteps.DesignSurface
                && !(temp.CurrentWizardStep == LorvaLioWizardSteps.CollectRawMapData && temp.CurrentDesignType == LorvaLioDesignTypes.PointLabelManager))
                return;
            switch (temp.CurrentDesignType)
            {
                case LorvaLioDesignTypes.PointLabelManager:
                    pointLabelManager.CurrentMarkerLocation = p;
                    break;
                case LorvaLioDesignTypes.ManualDrains:
                    temp.ManualDrainNodes ??= new System.Collections.ObjectModel.ObservableCollection<Point>();
                    temp.ManualDrainNodes.Add(p);
                    redrawManualDrainNodes();
                    break;
                case LorvaLioDesignTypes.Terraces:
                    terracesBlade.AddStartLinePoint(p);
                    controlMap3d.SetShapes("terraceStart", new MyShape[] { new MyPolyline(terracesBlade.StartLine, Colors.DarkBlue, 2 * controlMap3d.UnitsPerPixel) });
                    break;
                case LorvaLioDesignTypes.AutoDrains:
                    autoDrainsBlade.AddDrainFrom(p);
                    break;
                case LorvaLioDesignTypes.Levees when ProjectVariables.ContoursCreationModel?.IsSelectingStartElevation == true:
                    var design = Rasters?.GetValueIfExist(SurfaceLayerTypesV2.Design);
                    if (design != null && AppModel.GetNearestRasterValue(design, p) is double z)
                        ProjectVariables.ContoursCreationModel.StartElevation = z;
                    ProjectVariables.ContoursCreationModel.IsSelectingStartElevation = false;
                    break;
            }
        }

        #endregion

        #region A-B profile

        private MultiPointLineRedrawable _profile;
        private AbProfileWindow_Vellezo _profileWindow;

        private void showAbProfile()
        {
            if (_profileWindow == null)
            {
                _profileWindow = new AbProfileWindow_Vellezo { Owner = Window.GetWindow(this) };
                var panel = _profileWindow.Profile;
                panel.DeactivateExecuted += () =>
                {
                    _profile = null;
                    controlMap3d.SetShapes("profile", null);
                    _profileWindow.Hide();
                };
                panel.ResetExecuted += () => _profile?.UTMPoints.Clear();
                panel.ActivateExecuted += () => _profile ??= newProfile();
                panel.EditExecuted += () => panel.RefreshPlot(null, null);
            }
            _profile ??= newProfile();
            _profileWindow.Profile.ProfilePath = _profile;
            _profileWindow.Show();
            MessageBoxHelper.ShowNonblocking(_("Click the map to lay the profile line."));
        }

        private MultiPointLineRedrawable newProfile()
        {
            var profile = new MultiPointLineRedrawable();
            profile.Changed += (s, e) =>
            {
                controlMap3d.SetShapes("profile", new MyShape[] { new MyPolyline(profile.UTMPoints, Colors.OrangeRed, 3 * controlMap3d.UnitsPerPixel) });
                _profileWindow?.Profile.RefreshPlot(s, e);
            };
            return profile;
        }

        #endregion

        #region Longitudinal plot of a drain

        public bool TrackerMode { get; set; } = true;

        public static readonly DependencyProperty DrainToPlotProperty = DependencyProperty.Register(nameof(DrainToPlot), typeof(DrainLine), typeof(MapperPage_Vellezo),
            new PropertyMetadata(null, (d, e) =>
            {
                var me = (MapperPage_Vellezo)d;
                if (e.NewValue is DrainLine line && !me._watchedDrains.Contains(line))
                {
                    me._watchedDrains.Add(line);
                    WatchDrainLine(me, line, me);
                }
                me.CoerceValue(LongitudinalPlotProperty);
                me.updateBlades();
                me.RedrawDrainLabels(me._lastDrainLabelsRedrawnWith);
            }));

        private readonly HashSet<DrainLine> _watchedDrains = new HashSet<DrainLine>();

        /// <summary>The drain whose profile is plotted under the map.</summary>
        public DrainLine DrainToPlot
        {
            get => (DrainLine)GetValue(DrainToPlotProperty);
            set => SetValue(DrainToPlotProperty, value);
        }

        public static readonly DependencyProperty LongitudinalPlotProperty = DependencyProperty.Register("LongitudinalPlot", typeof(PlotModel), typeof(MapperPage_Vellezo),
            new PropertyMetadata(null, null, (d, baseValue) => ((MapperPage_Vellezo)d).createLongitudinalPlot()));

        public PlotModel LongitudinalPlot => (PlotModel)GetValue(LongitudinalPlotProperty);

        /// <summary>Existing ground along the drain (from the surface in use) and its design profile.</summary>
        private PlotModel createLongitudinalPlot()
        {
            var drain = DrainToPlot;
            if (drain == null)
                return null;
            var plot = new PlotModel { Title = drain.Name };
            plot.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = _("Distance") });
            plot.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = _("Elevation") });
            var layer = ProjectVariables.Temp.UseDesignSurface ? SurfaceLayerTypesV2.DesignElevation : SurfaceLayerTypesV2.ExistingElevation;
            var raster = Rasters?.GetValueIfExist(layer);
            var existing = new LineSeries { Title = _("Existing"), Color = OxyColors.SaddleBrown };
            if (raster != null)
                existing.Points.AddRange(drain.GetPointsAsChainage(raster).Select(p => new DataPoint(p.X, p.Y)));
            plot.Series.Add(existing);
            if (drain.DrainProfile != null)
            {
                var design = new LineSeries { Title = _("Design"), Color = OxyColors.Blue };
                design.Points.AddRange(drain.DrainProfile.Select(p => new DataPoint(p.X, p.Y)));
                plot.Series.Add(design);
            }
            plot.TrackerChanged += oxyPlotControl_TrackerChanged;
            plot.TouchStarted += oxyPlotLongitudinalSection_MouseDown;
            model = plot;
            return plot;
        }

        #endregion

        #region Communications hub

        private void subscribeToCommunicationsHub()
        {
            void ui(Action action) => Dispatcher.BeginInvoke(action);
            CommunicationsHub.RedrawAllRawPoints += (s, mode) => ui(() => redrawRawPoints(mode));
            CommunicationsHub.OnSelectedElevationsChanged += (s, mode) => ui(() => redrawRawPoints(RawDataModes.Elevations));
            CommunicationsHub.OnLogElevationPoint += (s, circle, mode) => ui(() => redrawRawPoints(mode));
            CommunicationsHub.DrainRedrawRequested += () => ui(() => RedrawDrainLabels(_lastDrainLabelsRedrawnWith));
            CommunicationsHub.RedrawDrainLabelsRequested += (s, drains) => ui(() => RedrawDrainLabels(_lastDrainLabelsRedrawnWith));
            CommunicationsHub.RedrawPatternDrainCopiesRequested += () => ui(redrawPatternDrainPreview);
            CommunicationsHub.RedrawManualDrainCopiesRequested += () => ui(redrawManualDrainNodes);
            CommunicationsHub.OnPointLabelsChangedEvent += (s, e) => ui(() => RedrawPointLabels(true));
            CommunicationsHub.OnContoursChangedEvent += (s, e) => ui(redrawContoursAndTerraces);
            CommunicationsHub.OnTerracesChangedEvent += (s, e) => ui(redrawContoursAndTerraces);
            CommunicationsHub.RegionsChangedEvent += (s, e) => ui(redrawRegions);
            CommunicationsHub.ElevationGridRedrawRequested += (s, e) => ui(() => redrawElevationGrid(e?.Data));
            CommunicationsHub.FlowPathsRedrawRequested += (s, e) => ui(() => redrawFlowPaths(e?.Data));
            CommunicationsHub.WatershedRedrawRequested += (s, e) => ui(() => redrawWatershed(e?.Data));
            CommunicationsHub.WaterDepressionRedrawRequested += () => ui(RedrawWaterDepression);
            CommunicationsHub.OnDrawCircleGuidesRequested += () => ui(redrawCircleGuides);
            CommunicationsHub.RedrawABLineRequested += () => ui(() => redrawRawPoints(RawDataModes.All));
            CommunicationsHub.MapRedrawRequested += () => ui(RedrawAll);
            CommunicationsHub.OnCutFillChangedEvent += () => ui(refreshLayerList);
            CommunicationsHub.OnAsAppliedUpdated += () => ui(redrawTexture);
            CommunicationsHub.OnPassCountUpdated += () => ui(redrawTexture);
            CommunicationsHub.CurrentWizardStepChanged += (s, step) => ui(updateBlades);
            CommunicationsHub.OnMapperBoundingBoxChangedEvent += (s, box) => ui(() => controlMap3d.ZoomTo(box));
            CommunicationsHub.MapZoomAllRequested += () => ui(controlMap3d.ZoomAll);
            CommunicationsHub.AbProfileShowRequested += () => ui(showAbProfile);
            CommunicationsHub.ShowNewPointLabelWindow += (s, point) => ui(() => pointLabelPage.Show(AppModel, new PointLabel(point)));
            CommunicationsHub.NewNameForPointLabel += (s, label) => ui(() => renamePointLabel(label));
            CommunicationsHub.NewNameForDrainLine += (drain, setDefaultName) => ui(() => renameDrainLine(drain, setDefaultName));
            CommunicationsHub.RefreshVerticalColorBar += () => ui(redrawTexture);
            CommunicationsHub.OnNightVisionChangedEvent += () => ui(RedrawAll);
            SurfaceModelChooserWindow.ImageListChanged += () => ui(redrawOverlays);
        }

        private void renamePointLabel(PointLabel label)
        {
            if (label == null)
                return;
            renamePage.Show(_("Marker name"), label.Label, MessageBoxButton.OKCancel,
                name => renamePage.Error = ProjectVariables.PointLabels.Any(p => p != label && p.Label == name) ? _("That marker name is already in use!") : null,
                (result, name) =>
                {
                    if (result == MessageBoxResult.OK && renamePage.Error == null)
                        AppModel.renamePointLabel(label, name);
                });
        }

        private void renameDrainLine(DrainLine drain, bool setDefaultName)
        {
            if (drain == null)
                return;
            renamePage.Show(_("Drain name"), setDefaultName ? AppModel.GetDefaultDrainName(drain) : drain.Name, MessageBoxButton.OKCancel,
                name => renamePage.Error = ProjectVariables.CurrentDrains.Any(d => d != drain && d.Name == name) ? _("That drain name is already in use!") : null,
                (result, name) =>
                {
                    if (result == MessageBoxResult.OK && renamePage.Error == null)
                        AppModel.renameDrainLine(drain, name);
                });
        }

        #endregion

        #region GPS position

        private void hookGps()
        {
            if (AppModel.GPSManager != null)
            {
                AppModel.GPSManager.ImplementUpdated -= gpsManager_ImplementUpdated;
                AppModel.GPSManager.ImplementUpdated += gpsManager_ImplementUpdated;
            }
        }

        private DateTime _lastGpsDraw = DateTime.MinValue;

        private void gpsManager_ImplementUpdated(CommonLib.Comms.GPSManager sender, CommonLib.Comms.GPSModels.GPSState gps)
        {
            if (gps != sender.Implement1 || DateTime.Now - _lastGpsDraw < TimeSpan.FromSeconds(0.25))
                return;
            _lastGpsDraw = DateTime.Now;
            var position = gps.UtmPositionZeroCalibrated.ToPoint();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible)
                    return;
                controlMap3d.SetShapes("gps", new MyShape[] { new MyTriangle(position, 3, 5, gps.Heading, Colors.Red) });
                pointLabelDeletePage.updateDistanceToMarkers();
            }));
        }

        #endregion

        #region Tool buttons

        private void buttonZoomAll_Click(object sender, RoutedEventArgs e) => controlMap3d.ZoomAll();

        private void buttonOverlays_Click(object sender, RoutedEventArgs e) => CommunicationsHub.RequestModelChooserShow();

        private void buttonProfile_Click(object sender, RoutedEventArgs e) => CommunicationsHub.RequestShowAbProfileShow();

        private void buttonGuideLines_Click(object sender, RoutedEventArgs e)
        {
            var extent = controlMap3d.GridExtent;
            if (!extent.IsEmpty)
            {
                GuideLineWindow.CenterOfmap = controlMap3d.GridCenter;
                GuideLineWindow.PointMin = new Point(extent.Left, extent.Top);
                GuideLineWindow.PointMax = new Point(extent.Right, extent.Bottom);
            }
            // the guide lines are a step of their own while their page is open; the map goes back to its step after
            _stepBeforeGuideLines = ProjectVariables.Temp.CurrentWizardStep;
            ProjectVariables.Temp.CurrentWizardStep = LorvaLioWizardSteps.GuidanceLines;
            GuideLineWindow.Show(AppModel);
            if (windowGuideLines.Visibility != Visibility.Visible)
                ProjectVariables.Temp.CurrentWizardStep = _stepBeforeGuideLines;
        }

        private LorvaLioWizardSteps _stepBeforeGuideLines;

        private void buttonCreateSurface_Click(object sender, RoutedEventArgs e) => createSurfacePage.Show(AppModel);

        private void buttonFilterPoints_Click(object sender, RoutedEventArgs e) => filterPointsPage.Show(AppModel);

        private void buttonModifyHeight_Click(object sender, RoutedEventArgs e) => modifyHeightPage.Show(AppModel, AppModel.GetPointsMode());

        private void buttonShiftPoints_Click(object sender, RoutedEventArgs e) => shiftPointsPage.Show(AppModel);

        private void buttonDeleteSelectedPoints_Click(object sender, RoutedEventArgs e) => AppModel.DeleteSelectedSurveyPoints();

        private void buttonDrainList_Click(object sender, RoutedEventArgs e) => drainDeletePage.Show(AppModel);

        private void buttonBoundaryList_Click(object sender, RoutedEventArgs e) => boundaryDeletePage.Show(AppModel);

        private void buttonMarkerList_Click(object sender, RoutedEventArgs e) => pointLabelDeletePage.Show(AppModel);

        /// <summary>Grows (or, with a negative distance, shrinks) the selected boundaries, or all of them when none is selected.</summary>
        private void buttonScaleBoundaries_Click(object sender, RoutedEventArgs e)
        {
            var boundaries = ProjectVariables.CurrentBoundaries;
            if (boundaries?.Any() != true)
                return;
            renamePage.Show(_("Distance to grow the boundaries by (negative shrinks them)"), "5", MessageBoxButton.OKCancel,
                text => renamePage.Error = double.TryParse(text, out var number) ? null : _("Please enter a number."),
                (result, text) =>
                {
                    if (result != MessageBoxResult.OK || !double.TryParse(text, out var distance))
                        return;
                    var chosen = boundaries.Where(b => b.IsSelected).ToList();
                    foreach (var boundary in (chosen.Any() ? chosen : boundaries.ToList()))
                    {
                        var scaled = new EditBoundary { BoundaryOriginal = boundary, ScaleDistance = distance }.ScaleBoundary();
                        if (scaled != null)
                            boundaries[boundaries.IndexOf(boundary)] = scaled;
                    }
                    ProjectVariables.ActivityLog.Add(new LogActivity { Title = _("Scaled boundaries"), Settings = text });
                    RedrawBoundaryLabels(_lastBoundaryLabelsRedrawnWith);
                });
        }

        /// <summary>Shows the surface in use in a 3D window.</summary>
        private void button3d_Click(object sender, RoutedEventArgs e)
        {
            var raster = Rasters?.GetValueIfExist(CurrentTextureLayer);
            if (raster == null)
                return;
            var viewer = new ThreeD.ThreeDViewer();
            var window = new Window { Title = _("3D view"), Content = viewer, Width = 900, Height = 700, Owner = Window.GetWindow(this) };
            window.Show();
            viewer.AddToScene(new ThreeD.Grid3d(raster.Grid, new Point(raster.Envelope.X, raster.Envelope.Y), raster.Envelope.Size, raster.NullValue, raster.Raster2Bitmap()));
            viewer.ResetCamera();
        }

        private void buttonGpsDetails_Click(object sender, RoutedEventArgs e) => gpsDetailsPage.Show();

        private void buttonWaterSimulation_Click(object sender, RoutedEventArgs e)
        {
            _showWaterSimulation = !_showWaterSimulation;
            updateBlades();
        }

        private void buttonCloseMap_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();

        /// <summary>Opens the offset calculator for a target text box (used by the offset blade).</summary>
        internal void ShowOffsetCalculator(TextBox target)
        {
            var stores = (ProjectVariables.PolyRegions?.Where(r => !r.IsDeleted).Select(r => new KeyValuePair<string, Tuple<RasterStoreFast, RasterStoreFast>>(r.Name, Tuple.Create(r.SourceRaster, r.OutputRaster)))
                          ?? Enumerable.Empty<KeyValuePair<string, Tuple<RasterStoreFast, RasterStoreFast>>>()).ToList();
            if (!stores.Any() && Rasters?.GetValueIfExist(SurfaceLayerTypesV2.Original) is RasterStoreFast original && Rasters.GetValueIfExist(SurfaceLayerTypesV2.Design) is RasterStoreFast design)
                stores.Add(new KeyValuePair<string, Tuple<RasterStoreFast, RasterStoreFast>>(_("Field"), Tuple.Create(original, design)));
            offsetCalculatorPage.Show(target, AppModel, stores);
        }

        #endregion
    }
}
