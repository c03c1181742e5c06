/*
 * Holds the session-only state of one open project: drawing toggles, the wizard step, manual-drain
 * and AB-profile slope inputs, cut/fill statistics, selections, split points and overlay image
 * collections. Almost every settable property goes through setValue from NotifyPropertyChanged so
 * bound views are notified. Paired values raise each other's names so both refresh together: slope
 * percentage and ratio, node elevations and their difference, file name and autosave name. Total
 * area and cut/fill statistics are computed lazily from the LorvaLioProjectVariablesV2 given to
 * the main constructor and kept in fields until reset. Changes inside the best-fit, smoothing and
 * slope parameter objects are relayed through Singleton.CommunicationsHub, and AppModel.Instance
 * permissions gate the wizard step and design chaining.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using WelveRix.Helpers;
using WelveRix.Views.Windows.MapperBlades;
using MapLib;
using MapLib.Models;
using MvvmLib;
using NGettext.Wpf;
using Shapes;
using TrackMap3D;

namespace WelveRix.Models
{
    /// <summary>
    /// Implements ICacheable. Most members are marked XmlIgnore and so are left out of XML
    /// serialization; public read/write members without it, such as OffSetValue, CutLimit or
    /// CurrentWizardStep, are not excluded.
    /// </summary>
    public class TempProjectVariables : NotifyPropertyChanged, ICacheable
    {
        /// <summary>
        /// Backing fields for the per-layer drawing toggles. Each is exposed through a notifying
        /// property below.
        /// </summary>
        private bool _skipDrawingWaterDepression;
        private bool _skipDrawingWatershed;
        private bool _skipDrawingDrainLines;
        private bool _skipDrawingPointLabels;
        private bool _skipDrawingElevationGrids;
        private bool _skipDrawingFlowPaths;
        private bool _skipDrawingCircleGuides;
        private bool _skipDrawingLinework;
        private bool _skipDrawingLevees;
        private bool _skipDrawingTerraces;
        private bool _hasAlertedWrongMouselocation;
        private bool _isAutoSaving;
        /// <summary>
        /// Starts as an empty collection rather than null, so PdfContent can be enumerated before
        /// anything assigns it.
        /// </summary>
        private ObservableCollection<Reportable> _pdfContent = new ObservableCollection<Reportable>();        
        private bool _applyingWatershed = false;
        private WatershedModel _lastWatershed;
        /// <summary>
        /// Keyed by surface layer. ClearRasterAnnotationRecord empties this same instance instead
        /// of replacing it.
        /// </summary>
        private Dictionary<SurfaceLayerTypesV2, WriteableBitmap> _previousWatershedBitmaps = new Dictionary<SurfaceLayerTypesV2, WriteableBitmap>();
        private List<CircleGuide> _previousCircleGuides;
        private List<CircleGuide> _appliedCircleGuides;
        private List<CircleGuide> _stampCircleGuides;
        private float _batteryPercentage;
        private double _totalArea;
        private double _regionSplitNodeHeading;
        private double _manualDrainNodeHeading = 0;
        private double _manualDrainNodeLength = 0;
        private bool _manualDrainNodeIsLast;
        private double _manualDrainNodeElevation;
        /// <summary>
        /// NaN marks "no slope entered yet". The ratio field below starts at 0, so the two disagree
        /// until one of the slope setters runs.
        /// </summary>
        private double _manualDrainNodeSlopePercentage = double.NaN;
        private double _manualDrainNodeSlopeRatio;
        private double _manualDrainNextNodeElevation;
        private double _manualDrainLength;
        private double _offSetValue;
        /// <summary>
        /// Only percentages are stored for the AB profile. The matching ratio properties are
        /// derived from them on every read.
        /// </summary>
        private double _abProfileBaseSlopePercentage = double.NaN;
        private double _abProfileDesignSlopePercentage = double.NaN;
        private double _zoomView;
        /// <summary>
        /// Assigned only by the constructor that takes project variables. It stays null when the
        /// parameterless constructor is used. TotalArea, the wizard-step checks and
        /// IsLoggingSensorData all read it.
        /// </summary>
        private readonly LorvaLioProjectVariablesV2 _projectVariables;

        /// <summary>
        /// These are public fields, not properties, so writing them raises no change notification.
        /// </summary>
        [XmlIgnore]
        public bool RegionsModifiedFlag;
        [XmlIgnore]
        public bool RedrawOverrideGrid = false;

        /// <summary>
        /// Public field, so assigning it raises no PropertyChanged.
        /// </summary>
        public Point3DAndHeading? _utmPointPreviousAsApplied;

        /// <summary>
        /// Restores cached members through CacheUtil. It neither sets _projectVariables nor
        /// subscribes to the parameter objects the way the other constructor does.
        /// </summary>
        public TempProjectVariables()
        {
            CacheUtil.RestoreFromCache(this);
        }
        /// <summary>
        /// This is the only member here marked Cache, which links it to the CacheUtil restore done
        /// in the parameterless constructor.
        /// </summary>
        [Cache, XmlIgnore]
        public bool SkipDrawingWaterDepression
        {
            get { return _skipDrawingWaterDepression; }
            set { setValue(ref _skipDrawingWaterDepression, value); }
        }
        [XmlIgnore]
        public bool SkipDrawingWatershed
        {
            get { return _skipDrawingWatershed; }
            set { setValue(ref _skipDrawingWatershed, value); }
        }

       
        [XmlIgnore]
        public bool SkipDrawingDrainLines
        {
            get { return _skipDrawingDrainLines; }
            set { setValue(ref _skipDrawingDrainLines, value); }
        }
       
        [XmlIgnore]
        public bool SkipDrawingPointLabels
        {
            get { return _skipDrawingPointLabels; }
            set { setValue(ref _skipDrawingPointLabels, value); }
        }
        [XmlIgnore]
        public bool SkipDrawingElevationGrids
        {
            get { return _skipDrawingElevationGrids; }
            set { setValue(ref _skipDrawingElevationGrids, value); }
        }
        [XmlIgnore]
        public bool SkipDrawingFlowPaths
        {
            get { return _skipDrawingFlowPaths; }
            set { setValue(ref _skipDrawingFlowPaths, value); }
        }
        
        [XmlIgnore]
        public bool SkipDrawingCircleGuides
        {
            get { return _skipDrawingCircleGuides; }
            set { setValue(ref _skipDrawingCircleGuides, value); }
        }

        /// <summary>
        /// Determines whether draw Linework Graph is paused
        /// </summary>
        [XmlIgnore]
        public bool SkipDrawingLinework
        {
            get { return _skipDrawingLinework; }
            set { setValue(ref _skipDrawingLinework, value); }
        }


        [XmlIgnore]
        public bool SkipDrawingLevees
        {
            get { return _skipDrawingLevees; }
            set { setValue(ref _skipDrawingLevees, value); }
        }

        [XmlIgnore]
        public bool SkipDrawingTerraces
        {
            get { return _skipDrawingTerraces; }
            set { setValue(ref _skipDrawingTerraces, value); }
        }

        [XmlIgnore]
        public bool HasAlertedWrongMouselocation
        {
            get { return _hasAlertedWrongMouselocation; }
            set { setValue(ref _hasAlertedWrongMouselocation, value); }
        }

        [XmlIgnore]
        public bool IsAutoSaving
        {
            get { return _isAutoSaving; }
            set { setValue(ref _isAutoSaving, value); }
        }

        [XmlIgnore]
        public ObservableCollection<Reportable> PdfContent
        {
            get { return _pdfContent; }
            set { setValue(ref _pdfContent, value); }
        }


        /// <summary>
        /// Will clear out the most recent watershed and overlays to ensure new details
        /// </summary>
        public void ClearRasterAnnotationRecord()
        {
            LastWatershed = null;
            // Clearing in place keeps the same dictionary instance for any holder of
            // LastWatershedBitmap. Because the property is not reassigned, no change notification
            // is raised for it.
            LastWatershedBitmap.Clear();

             // Only depression and watershed overlays are flagged with ForceRedraw; every other
             // overlay image is left alone.
             var watershedAndDepresionImages = Images.Where(i => i.AnnotationType == AnnotationTypes.Depression || i.AnnotationType == AnnotationTypes.Watershed);
            foreach (var image in watershedAndDepresionImages)
            {
                image.ForceRedraw = true;
            }

        }

        [XmlIgnore]
        public bool ApplyingWatershed
        {
            get { return _applyingWatershed; }
            set { setValue(ref _applyingWatershed, value); }
        }

        [XmlIgnore]
        public WatershedModel LastWatershed
        {
            get { return _lastWatershed; }
            set { setValue(ref _lastWatershed, value); }
        }

        [XmlIgnore]
        public Dictionary<SurfaceLayerTypesV2,WriteableBitmap> LastWatershedBitmap
        {
            get { return _previousWatershedBitmaps; }
            set { setValue(ref _previousWatershedBitmaps, value); }
        }

        [XmlIgnore]
        public List<CircleGuide> PreviousCircleGuides
        {
            get {return _previousCircleGuides; }
            set {setValue(ref _previousCircleGuides, value); }
        }

        [XmlIgnore]
        public List<CircleGuide> AppliedCircleGuides
        {
            get { return _appliedCircleGuides; }
            set { setValue(ref _appliedCircleGuides, value); }
        }

        [XmlIgnore]
        public List<CircleGuide> StampCircleGuides
        {
            get { return _stampCircleGuides; }
            set { setValue(ref _stampCircleGuides, value); }
        }


        [XmlIgnore]
        public float BatteryPercentage
        {
            get { return _batteryPercentage; }
            set { setValue(ref _batteryPercentage, value); }
        }

        [XmlIgnore]
        public double TotalArea
        {
            get
            {
                // With no current-surface raster the area is 0. The cached _totalArea is neither
                // used nor updated in that case.
                var rasterStore = _projectVariables.CurrentRaster(SurfaceLayerTypesV2.CurrentSurface);
                if (rasterStore == null)
                {
                    return 0;
                }

                // Zero means "not computed yet". The setter writes the field directly, without
                // notification, and assigning 0 forces a recomputation on the next read. Example:
                // 10,000 Z values with a cell area of 4 gives 40,000. If the product itself is 0,
                // it is recomputed on every read.
                if (_totalArea == 0)
                {
                    var numCells = rasterStore.ZStatistics.Count;
                    double cellArea = rasterStore.CellArea;                    
                    TotalArea = cellArea * numCells;
                }
                return _totalArea;
            }
            set
            {
                _totalArea = value;
            }
        }

        [XmlIgnore]
        public double RegionSplitNodeHeading
        {
            get { return _regionSplitNodeHeading; }
            set { setValue(ref _regionSplitNodeHeading, value); }
        }

        [XmlIgnore]
        public double ManualDrainNodeHeading
        {
            get { return _manualDrainNodeHeading; }
            set { setValue(ref _manualDrainNodeHeading, value); }
        }
        [XmlIgnore]
        public double ManualDrainNodeLength
        {
            get { return _manualDrainNodeLength; }
            set { setValue(ref _manualDrainNodeLength, value); }
        }
        [XmlIgnore]
        public bool ManualDrainNodeIsLast
        {
            get { return _manualDrainNodeIsLast; }
            set { setValue(ref _manualDrainNodeIsLast, value); }
        }
        [XmlIgnore]
        public double ManualDrainNodeElevation
        {
            get { return _manualDrainNodeElevation; }
            // Also raises ManualDrainNodeElevationDifference, because that value is computed from
            // this elevation.
            set { setValue(ref _manualDrainNodeElevation, value, nameof(ManualDrainNodeElevation), nameof(ManualDrainNodeElevationDifference)); }
        }
        
        [XmlIgnore]
        public double ManualDrainNodeSlopePercentage
        {
            get { return _manualDrainNodeSlopePercentage; }
            set
            {
                // Writing the percentage also recomputes the ratio field and raises
                // ManualDrainNodeSlopeRatio, so both stay in step.
                setValue(ref _manualDrainNodeSlopePercentage, value);
                setValue(ref _manualDrainNodeSlopeRatio, UnitConversions.Percent2Ratio(value, 4), nameof(ManualDrainNodeSlopeRatio));
            }
        }
        [XmlIgnore]
        public double ManualDrainNodeSlopeRatio
        {
            get { return _manualDrainNodeSlopeRatio; }
            set
            {
                setValue(ref _manualDrainNodeSlopeRatio, value);
                // This mirrors the percentage setter. There is no endless loop because each setter
                // writes the other's field directly rather than calling the other property.
                setValue(ref _manualDrainNodeSlopePercentage, UnitConversions.Ratio2Percent(value), nameof(ManualDrainNodeSlopePercentage));
            }
        }
        [XmlIgnore]
        public double ManualDrainNextNodeElevation
        {
            get { return _manualDrainNextNodeElevation; }
            set { setValue(ref _manualDrainNextNodeElevation, value, nameof(ManualDrainNextNodeElevation), nameof(ManualDrainNodeElevationDifference)); }
        }
        /// <summary>
        /// Returns NaN unless both elevations are numbers. For an inner node it is next minus
        /// current; for the last node the sign flips. Example: node at 100 and next at 98.5 gives
        /// -1.5, or 1.5 when ManualDrainNodeIsLast is true. The value is not stored, and the two
        /// elevation setters raise its name.
        /// </summary>
        public double ManualDrainNodeElevationDifference
        {
            get
            {
                double elevationDifference = double.NaN;
                if (!double.IsNaN(ManualDrainNodeElevation) && !double.IsNaN(ManualDrainNextNodeElevation))
                {
                    if (!ManualDrainNodeIsLast)
                    {
                        elevationDifference = ManualDrainNextNodeElevation - ManualDrainNodeElevation; //If the drain is coming down the hill towards the next node                        
                    }
                    else
                    {
                        elevationDifference = ManualDrainNodeElevation - ManualDrainNextNodeElevation;
                    }
                }
                return elevationDifference;
            }
        }
        [XmlIgnore]
        public double ManualDrainLength
        {
            get { return _manualDrainLength; }
            set { setValue(ref _manualDrainLength, value); }
        }

        public double OffSetValue
        {
            get { return _offSetValue; }
            set
            {
                // The limit is 10 m converted to the chosen length unit, rounded to a whole
                // multiple of 10 in that unit, then converted back to meters. Example: in meters,
                // 10 → 1 → 10, so the limit is 10 m. For a unit in which 10 m is 32.8 units, 3.28
                // rounds to 3, giving 30 units back in meters. Values beyond ±limit are clamped,
                // not rejected.
                var maxOffset = Units.ChosenLengthUnits2Meters((int)Math.Round(Units.Meters2ChosenLengthUnits(10) / 10) * 10);

                if (value > maxOffset)
                    value = maxOffset;

                else if (value < -maxOffset)
                    value = -maxOffset;
                
                setValue(ref _offSetValue, value);
            }
        }

        [XmlIgnore]
        public double AbProfileBaseSlopePercentage
        {
            get { return _abProfileBaseSlopePercentage; }
            set
            {
                // Raises AbProfileBaseSlopeRatio as well, since that property has no field of its
                // own and is computed from this percentage.
                setValue(ref _abProfileBaseSlopePercentage, value, nameof(AbProfileBaseSlopePercentage), nameof(AbProfileBaseSlopeRatio));
            }
        }

        [XmlIgnore]
        public double AbProfileBaseSlopeRatio
        {
            // The ratio is derived on every read and then trimmed by NotTooManyDecimals, so it can
            // differ slightly from a ratio the user just entered.
            get { return NotTooManyDecimals(UnitConversions.Percent2Ratio(AbProfileBaseSlopePercentage, 4)); }
            set
            {
                // Writing a ratio stores it as a percentage and raises both names. Reading it back
                // goes through Percent2Ratio and the rounding again.
                setValue(ref _abProfileBaseSlopePercentage, UnitConversions.Ratio2Percent(value), nameof(AbProfileBaseSlopeRatio), nameof(AbProfileBaseSlopePercentage));
            }
        }

        [XmlIgnore]
        public double AbProfileDesignSlopePercentage
        {
            get { return _abProfileDesignSlopePercentage; }
            set
            {
                setValue(ref _abProfileDesignSlopePercentage, value, nameof(AbProfileDesignSlopePercentage), nameof(AbProfileDesignSlopeRatio));
            }
        }

        [XmlIgnore]
        public double AbProfileDesignSlopeRatio
        {
            // Same derivation as the base ratio, but applied to the design slope percentage.
            get { return NotTooManyDecimals(UnitConversions.Percent2Ratio(AbProfileDesignSlopePercentage, 4)); }
            set
            {
                setValue(ref _abProfileDesignSlopePercentage, UnitConversions.Ratio2Percent(value), nameof(AbProfileDesignSlopeRatio), nameof(AbProfileDesignSlopePercentage));
            }
        }

        /// <summary>
        /// Rounds according to magnitude, and the bounds are exclusive. Example: 1234.567 → 1235;
        /// 123.456 → 123.5; 12.3456 → 12.35; 5.1234 is unchanged; exactly 1000 falls into the
        /// one-decimal tier.
        /// </summary>
        private double NotTooManyDecimals(double ratio)
        {
            if (ratio > 1000 || ratio < -1000)  //Avoid having too many decimals numbers
                ratio = Math.Round(ratio, 0);
            else if (ratio > 100 || ratio < -100)
                    ratio = Math.Round(ratio, 1);
            else if (ratio > 10 || ratio < -10)
                    ratio = Math.Round(ratio, 2);

         return ratio;
        }

        public double ZoomView
        {
            get { return _zoomView; }
            set
            {
                setValue(ref _zoomView, value);
            }
        }

        public TempProjectVariables(LorvaLioProjectVariablesV2 projectVariables)
        {
            _projectVariables = projectVariables;
            // Subscribes to the parameter objects created by the field initializers, so their
            // changes are relayed from the start. The property setters later move these handlers
            // when the objects are replaced.
            BestFitParameters.PropertyChanged += bestFitParameters_PropertyChanged;
            SmoothParameters.PropertyChanged += smoothingParams_PropertyChanged;
            // _slopeVariables has no initializer, so this guard matters. The handler is attached
            // once SlopeVariables is assigned.
            if (SlopeVariables != null)
                SlopeVariables.PropertyChanged += onMultiFitSlopeDirectionChanged;
        }
        /// <summary>
        /// Plain auto-properties; changing them raises no notification.
        /// </summary>
        public bool NumberingMarkers { get; set; }
        public bool WasPlaying { get; set; }

        public LorvaLioWizardSteps CurrentWizardStep
        {
            get { return _currentWizardStep; }
            set
            {
                // Each requested step is checked against permissions and project data. A step that
                // is not allowed is rewritten by recursively assigning a lower step, so a request
                // can cascade down: Implementation → Design → Analysis → Collection.
                var perms = AppModel.Instance.Permissions;
                switch (value)
                {
                    // Boundary is ignored entirely: the stored step stays as it was and nothing is
                    // raised or logged.
                    case LorvaLioWizardSteps.Boundary:
                            break;  
                    case LorvaLioWizardSteps.None:
                        // None is never stored; it is replaced by Start, which reaches the default
                        // branch.
                        CurrentWizardStep = LorvaLioWizardSteps.Start;
                        break;
                    case LorvaLioWizardSteps.Collection:
                        // Collection is stored only with full collection permission. Otherwise the
                        // request is dropped and the previous step remains, which also ends any
                        // cascade from higher steps.
                        if (perms.IsCollectionEnabled == Permission.Full)
                            goto default;
                        break;
                    case LorvaLioWizardSteps.Analysis:
                        // Analysis is allowed when any of these holds: elevation points exist, a
                        // driven drain exists, the surface history has a current surface, or
                        // machine-related UI is not fully shown. Otherwise it falls back to
                        // Collection.
                        if ((_projectVariables.ElevationList?.Any() ?? false) || _projectVariables.Drains?.Any(d => d.IsDrivenDrain) == true || _projectVariables.SurfaceRasterStoresHistory?.Current?.Keys?.Contains(SurfaceLayerTypesV2.CurrentSurface) == true || perms.IsMachineRelatedUiShown != Permission.Full)
                            goto default;
                        CurrentWizardStep = LorvaLioWizardSteps.Collection;
                        break;
                    case LorvaLioWizardSteps.Design:
                        // Design needs a current-surface raster plus the design-step permission.
                        // Otherwise it falls back to Analysis, which may in turn fall back
                        // further.
                        if (_projectVariables.CurrentRaster(SurfaceLayerTypesV2.CurrentSurface) != null && perms.IsDesignStepShown == Permission.Full)
                            goto default;
                        CurrentWizardStep = LorvaLioWizardSteps.Analysis;
                        break;
                    case LorvaLioWizardSteps.Implementation:
                        // Implementation needs a FinalApply raster plus the implementation
                        // permission. Otherwise it falls back to Design.
                        if (_projectVariables.CurrentRaster(SurfaceLayerTypesV2.FinalApply) != null && perms.IsImplementationShown == Permission.Full)
                            goto default;
                        CurrentWizardStep = LorvaLioWizardSteps.Design;
                        break;
                    default:
                        // Telemetry and the hub event fire only on an actual change. The event is
                        // queued on the UI thread asynchronously, so listeners may see it after
                        // setValue below has already stored the value. Logging runs even when the
                        // step is unchanged.
                        if (_currentWizardStep != value)
                        {
                            Telemetry.Info("Changed wizard step", ("Step", value));
                            DispatcherHelper.RunOnUIAsync(() =>
                            {
                                Singleton.CommunicationsHub.FireCurrentWizardStepChanged(this, value);
                            });
                        }

                        setValue(ref _currentWizardStep, value);
                        DiagnosticsLogger.Log("WizardStep " + value.ToString());
                        break;
                }
            }
        }

        public LorvaLioDesignTypes CurrentDesignType
        {
            get { return _currentDesignType; }
            set
            {
                setValue(ref _currentDesignType, value);
                // Every assignment is stored. Only types other than SingleSlope are written to the
                // diagnostics log.
                if (value != LorvaLioDesignTypes.SingleSlope)
                    DiagnosticsLogger.Log("DesignType " + value.ToString());
            }
        }

        private LorvaLioWizardSteps _currentWizardStep;
        private LorvaLioDesignTypes _currentDesignType;

        private bool _hasChanged;
        /// <summary>
        /// 3D support is assumed until something sets this to false.
        /// </summary>
        private bool _isSupport3D = true;
        /// <summary>
        /// Stays Rect.Empty until setBoundingBox receives at least one point.
        /// </summary>
        private System.Windows.Rect _boundingBox = System.Windows.Rect.Empty;

        public bool IsSupport3D
        {
            get { return _isSupport3D; }
            set { setValue(ref _isSupport3D, value); }
        }

        public Rect BoundingBox
        {
            get { return _boundingBox; }
            set { setValue(ref _boundingBox, value); }
        }

        /// <summary>
        /// The flags from here down are plain auto-properties with no change notification.
        /// </summary>
        public bool HasChangedSinceLastTempSave { get; set; }

        public bool HasAlertedPixelSizeTooSmall { get; set; }

        public bool HasAlertedSetBenchmark { get; set; }

        public bool HasAlertedSetNudgeNotInPlayMode { get; set; }

        public bool HasChanged
        {
            get { return _hasChanged; }
            set
            {
                setValue(ref _hasChanged, value);
                // Every write, true or false, is copied to HasChangedSinceLastTempSave. That flag
                // can also be reset on its own without touching HasChanged.
                HasChangedSinceLastTempSave = value;
            }
        }
        public bool hasShownUTMZoneErrorMessage { get; internal set; }

        private double _appliedOffSet;

        public double AppliedOffSet
        {
            get => _appliedOffSet; set => setValue(ref _appliedOffSet, value);
        }

        /// <summary>
        /// Min starts at double.MaxValue and Max at double.MinValue, so any real elevation lies
        /// inside the pair. Until they are assigned, Min is greater than Max.
        /// </summary>
        private double _elevationMin = double.MaxValue;

        public double ElevationMin
        {
            get => _elevationMin; set => setValue(ref _elevationMin, value);
        }

        private double _elevationMax = double.MinValue;

        public double ElevationMax
        {
            get => _elevationMax; set => setValue(ref _elevationMax, value);
        }


        public MapLib.PolyRegion SelectedRegion { get; set; }

        public ContinuousColorTables SelectedContinuousColorTable
        {
            get
            {
                // A new table object is built on every read, according to the current surface
                // colour scheme setting.
                var preferReversedColorTable = (AppModel.Instance.ApplicationSettings.SurfaceColorSchemeV2 == LorvaLioSurfaceColorSchemesV2.Reversed_Thermal);
                if (preferReversedColorTable)
                    return MapLib.ColorTablesLib.ReversedThermalContinuousColorTable();
                else
                    return MapLib.ColorTablesLib.DefaultThermalContinuousColorTable();
            }
        }

        /// <summary>
        /// Null or empty input resets the box to Rect.Empty without firing the hub event. Otherwise
        /// the box spans the minimum X/Y plus their ranges, and the change is broadcast. The
        /// sequence is enumerated three times, once by Any and once by each statistic.
        /// </summary>
        internal void setBoundingBox(IEnumerable<XYZPoint> points)
        {
            if (points != null && points.Any())
            {
                DataStatistics statsx = new DataStatistics(points.Select(p => p.X));
                DataStatistics statsy = new DataStatistics(points.Select(p => p.Y));

                BoundingBox = new Rect(statsx.Minimum, statsy.Minimum, statsx.Range, statsy.Range);
                Singleton.CommunicationsHub.FireOnMapperBoundingBoxChangedEvent(this,BoundingBox);
            }
            else
            {
                BoundingBox = Rect.Empty;
            }
        }

        private CutFillStats _cutFillStats;
        private CutFillStats _cutFillAsAppliedStats;

        public CutFillStats CutFillStats
        {
            get
            {
              // Computed on demand through DispatcherHelper.RunOnUI at Send priority, then the
              // field is returned. If no FinalApply raster exists, the field stays null, this read
              // returns null, and the next read tries again. Assigning null forces a fresh
              // computation.
              if (_cutFillStats == null)
                DispatcherHelper.RunOnUI(ComputeCutFillStats,DispatcherPriority.Send);
              return _cutFillStats;
            }
            set { setValue(ref _cutFillStats, value); }
        }

        public CutFillStats CutFillAsAppliedStats
        {
            get
            {
                // Same lazy pattern, based on the CurrentSurfaceOld raster.
                if (_cutFillAsAppliedStats == null)
                    DispatcherHelper.RunOnUI(ComputeCutFillAsAppliedStats, DispatcherPriority.Send);
              return _cutFillAsAppliedStats;
            }
            set { setValue(ref _cutFillAsAppliedStats, value); }
        }

        private void ComputeCutFillStats()
        {
            RasterStoreFast rasterStore = _projectVariables?.CurrentRaster(SurfaceLayerTypesV2.FinalApply);
            if (rasterStore != null)
            {
                // The zero cut/fill band from application settings is copied onto the raster
                // before calculating, so the statistics follow the current setting.
                rasterStore.ZeroCutFillRange = AppModel.Instance.ApplicationSettings.ZeroCutFillRange;
                setValue(ref _cutFillStats, CutFillStats.Calculate(rasterStore), nameof(CutFillStats));
            }
         
        }

        private void ComputeCutFillAsAppliedStats()
        {
            // Uses the CurrentSurfaceOld layer instead of FinalApply. Like the other compute
            // method, it leaves the field untouched when that raster is missing.
            RasterStoreFast rasterStore = _projectVariables?.CurrentRaster(SurfaceLayerTypesV2.CurrentSurfaceOld);
            if (rasterStore != null)
            {
                rasterStore.ZeroCutFillRange = AppModel.Instance.ApplicationSettings.ZeroCutFillRange;
                setValue(ref _cutFillAsAppliedStats, CutFillStats.Calculate(rasterStore), nameof(CutFillAsAppliedStats));
            }

        }

        private string _projectFilename;

        public string ProjectFilename
        {
            get { return _projectFilename; }
            set
            {
                // Only a real change updates Name and raises ProjectFilenameAutoSave, which is
                // computed from this path. Example: "C:\p\farm.tci" gives Name "farm". A null path
                // makes Name fall back to the untitled text.
                if (setValue(ref _projectFilename, value))
                {
                    Name = Path.GetFileNameWithoutExtension(value);
                    onPropertyChanged("ProjectFilenameAutoSave");
                }
            }
        }

        public string ProjectFilenameAutoSave
        {
            get
            {
                // A project saved at a real path gets its own "<path>.backup". A blank path, or
                // one that already equals the default autosave path, uses the default so that no
                // ".backup" suffix is added to it.
                if (!string.IsNullOrWhiteSpace(ProjectFilename) && ProjectFilename != LorvaLioSettings.DefaultAutosavePath)
                    return ProjectFilename + ".backup";

                return LorvaLioSettings.DefaultAutosavePath;
            }
        }

        private string _name;
        private MapLib.RasterStoreFast _depressionsRaster;
        private bool _useDesignSurface;
        private bool _useDrainsCutFillRatio;
        private bool _useDrainsImport;
        private double _verticalOffset;
        private ConstrainedSlopeVariables _slopeVariables;
        private System.Windows.Controls.SelectionMode? _selectionInProgress;
        private Limits _limitApplied;
        private LorvaLioModes _lorvaLioMode;
        public bool _hasNewDesign = false;
        private double _cutLimit = 100;
        private double _fillLimit = 100;

        public string Name
        {
            get { return _name; }
            set
            {
                // Blank or whitespace names are replaced with the translated "Unnamed Project"
                // text, so Name is never left empty through this setter.
                if (string.IsNullOrWhiteSpace(value))
                    value = Translation._("Unnamed Project");
                setValue(ref _name, value);
            }
        }

        public double CutLimit
        {
            get { return _cutLimit; }
            set { setValue(ref _cutLimit, value); }
        }

        public double FillLimit
        {
            get { return _fillLimit; }
            set { setValue(ref _fillLimit, value); }
        }

        public bool UseDesignSurface
        {
            get
            {
                // If chaining permission is lost after the flag was set, reading it resets it
                // through the setter. That raises a change during a get.
                if (_useDesignSurface && AppModel.Instance.Permissions.CanChainDesigns != Permission.Full)
                {
                    UseDesignSurface = false;
                }

                return _useDesignSurface;
            }
            set
            {
                // Without full CanChainDesigns permission every write is forced to false.
                if (AppModel.Instance.Permissions.CanChainDesigns != Permission.Full)
                {
                    value = false;
                }

                setValue(ref _useDesignSurface, value);
            }
        }

        private List<XYZPoint> _selectedElevationList = new List<XYZPoint>();
        private bool _machineControlIsActive;
        private LorvaLioProjects _projectFiles;
        private TerraceCollection _terraceCollection;
        private ContourCollection _contourCollection;
        private ContourCollection _rawContourCollection;
        private bool _regionsOpened;
        private bool _designInfoOpened;
        private ObservableCollection<Point> _surfaceSplitPoints;
        private ObservableCollection<Point> _manualDrainNodes;
        private Point _surfaceSplitPointA;
        private Point _surfaceSplitPointB;
        private ObservableCollection<OverlayImage> _images = new ObservableCollection<OverlayImage>();
        private ObservableCollection<OverlayImage> _overlayImages = new ObservableCollection<OverlayImage>();
        private Point _surfaceSplitPointALonLat;
        private Point _surfaceSplitPointBLonLat;
        private LineNodes _surfaceSplitSelectedNode;
        private bool _isMapperShowing;


        public List<XYZPoint> SelectedElevationList
        {
            get { return _selectedElevationList; }
            set
            {
                setValue(ref _selectedElevationList, value);
                // Fires the hub event on every assignment, even with the same list.
                // SelectionInProgress relies on this to broadcast a cleared selection.
                Singleton.CommunicationsHub.FireOnSelectedElevationsChanged(this, RawDataModes.Elevations);
            }
        }
        public PlaneOfBestFitParameters BestFitParameters
        {
            get { return _bestFitParameters; }
            set
            {
                // Detaching from the old object before attaching to the new one keeps a replaced
                // object from still triggering this class and prevents a double subscription.
                if(_bestFitParameters != null)
                   _bestFitParameters.PropertyChanged -= bestFitParameters_PropertyChanged;
                setValue(ref _bestFitParameters, value);
                 if(_bestFitParameters != null)
                    _bestFitParameters.PropertyChanged += bestFitParameters_PropertyChanged;
            }
        }      
        
        public SmoothingParameters SmoothParameters
        {
            get { return _smoothParameters; }
            set
            {
                // Same handler swap as for BestFitParameters, so only the current smoothing object
                // is watched.
                if(_smoothParameters != null)
                     _smoothParameters.PropertyChanged -= smoothingParams_PropertyChanged;
                
                setValue(ref _smoothParameters, value);
                
                if(_smoothParameters != null)
                     _smoothParameters.PropertyChanged += smoothingParams_PropertyChanged;
            }
        }
       
        public bool UseDrainsCutFillRatio
        {
            get { return _useDrainsCutFillRatio; }
            set { setValue(ref _useDrainsCutFillRatio, value); }
        }

        public bool UseDrainsImport
        {
            get { return _useDrainsImport; }
            set { setValue(ref _useDrainsImport, value); }
        }

        public double DrainsCutFillRatio
        {
            get { return _drainsCutFillRatio; }
            set { setValue(ref _drainsCutFillRatio, value); }
        }


        public double VerticalOffset
        {
            get { return _verticalOffset; }
            set { setValue(ref _verticalOffset, value); }
        }

        public ConstrainedSlopeVariables SlopeVariables
        {
            get { return _slopeVariables; }
            set
            {
                // Same handler swap, for the slope variables.
                if(_slopeVariables != null)
                   _slopeVariables.PropertyChanged -= onMultiFitSlopeDirectionChanged;
                setValue(ref _slopeVariables, value);
                if(_slopeVariables != null)
                    _slopeVariables.PropertyChanged += onMultiFitSlopeDirectionChanged;
            }
        }

        public System.Windows.Controls.SelectionMode? SelectionInProgress
        {
            get { return _selectionInProgress; }
            set
            {
                setValue(ref _selectionInProgress, value);
                // Any change of selection mode, including to null, starts a fresh empty selection.
                // That in turn fires the selected-elevations event.
                SelectedElevationList = new List<XYZPoint>();
            }
        }

        public Limits LimitApplied
        {
            get { return _limitApplied; }
            set { setValue(ref _limitApplied, value); }
        }

        public double LastPosition2Elevation
        {
            get { return _lastPosition2Elevation; }
            set { setValue(ref _lastPosition2Elevation, value); }
        }

        public double LastPositionElevationSurfaceDifference
        {
            get { return _lastPositionElevationSurfaceDifference; }
            set { setValue(ref _lastPositionElevationSurfaceDifference, value); }
        }




        public bool AllowUpdateSettings
        {
            get { return _allowUpdateSettings; }
            // Both are plain notifying flags; the note on the next line describes how false is
            // meant to be read elsewhere.
            set { setValue(ref _allowUpdateSettings, value); } //NOTE: When this is false, will prevent changes to view from updating viewmodel
        }

        public bool ConstrainedStripsSmooth
        {
            get { return _contrainedStripsSmooth; }
            set { setValue(ref _contrainedStripsSmooth, value); }
        }

        public LorvaLioModes LorvaLioMode
        {
            get { return _lorvaLioMode; }
            set { setValue(ref _lorvaLioMode, value); }
        }

        public bool HasChangedClonedRasterStore
        {
            get { return _hasNewDesign; }
            set
            {
                // Only a true-to-false transition wipes the stored watershed and forces
                // depression/watershed overlays to redraw. Setting false while already false, or
                // setting true, does not.
                if (_hasNewDesign && !value)
                {
                    ClearRasterAnnotationRecord();
                }
                setValue(ref _hasNewDesign, value);
            }
        }

        public bool AllowCollectionModeChange
        {
            get => _allowCollectionModeChange;
            set => setValue(ref _allowCollectionModeChange, value);
        }

        public string RxOutputFolder
        {
            get
            {
                // Path is root\grower\farm\"Rx Maps" when both are set, and root\grower\"Rx Maps"
                // without a farm. A farm without a grower is ignored and only the root is used.
                string rxOutputFolder = @"c:\SOLRORA_data";
                if (!string.IsNullOrEmpty(AppModel.Instance.ApplicationSettings.LastGrower))
                {
                    rxOutputFolder = Path.Combine(rxOutputFolder, AppModel.Instance.ApplicationSettings.LastGrower);
                    if (!string.IsNullOrEmpty(AppModel.Instance.ApplicationSettings.LastFarm))
                    {
                        rxOutputFolder = Path.Combine(rxOutputFolder, AppModel.Instance.ApplicationSettings.LastFarm);
                    }

                    rxOutputFolder = Path.Combine(rxOutputFolder, "Rx Maps");
                }

                // The folder is created on every read when missing, so reading this property can
                // touch the disk.
                if (!Directory.Exists(rxOutputFolder))
                    Directory.CreateDirectory(rxOutputFolder);

                return rxOutputFolder;
            }
        }

        /// <summary>
        /// IsLogging is true if any of the three logging flags is on. Sensor logging additionally
        /// needs the project to be using a sensor.
        /// </summary>
        public bool IsLoggingSensorData => IsLogging && _projectVariables.IsUsingSensor;
        public bool IsLogging => ElevationLoggingIsActive || DrainsLoggingIsActive || BoundaryLoggingIsActive;

        public bool ElevationLoggingIsActive { get; set; }

        public bool DrainsLoggingIsActive { get; set; }

        public bool BoundaryLoggingIsActive { get; set; }

        public bool MachineControlIsActive
        {
            get { return _machineControlIsActive; }
            set { setValue(ref _machineControlIsActive, value); }
        }

        public LorvaLioProjects ProjectFiles
        {
            get
            {
                // Built once on first read from the stored project file names, followed by a
                // single FindAllProjects scan. Later reads return the cached object until a new
                // one is assigned.
                if (_projectFiles == null)
                {
                    _projectFiles = new LorvaLioProjects
                    {
                        SavedFileNames = new ObservableCollection<string>(AppModel.Instance.ApplicationSettings.StoredTciProjectFilenames)
                    };

                    _projectFiles.FindAllProjects();
                }
                return _projectFiles;
            }
            set { setValue(ref _projectFiles, value); }
        }

        public TerraceCollection TerraceCollection
        {
            get {
                return _terraceCollection;
            }
            set
            {
                // TerracesModified is raised only when the collection really changes. Nothing here
                // clears it again.
                if(setValue(ref _terraceCollection, value))
                TerracesModified = true;
            }
        }

        public bool TerracesModified { get; set; }

        public ContourCollection ContourCollection
        {
            get => _contourCollection;
            set
            {
                // Unlike terraces, ContoursModified is set on every assignment, even with the same
                // collection.
                setValue(ref _contourCollection, value);
                ContoursModified = true;
            }
        }

        public ContourCollection RawContourCollection
        {
            get => _rawContourCollection;
            set
            {
                setValue(ref _rawContourCollection, value);
                ContoursModified = true;
            }
        }

        private void smoothingParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SmoothingParameters.UseDirectionalSmoothing):
                    break;
                case nameof(SmoothingParameters.UseMaxSlopeSmooth):
                    // Turning on max-slope smoothing requests a design surface. UseDesignSurface
                    // may still refuse this when chaining permission is missing.
                    if (SmoothParameters.UseMaxSlopeSmooth)
                        UseDesignSurface = true;        //Max slope smooth must run on a design surface
                    break;
            }
            // Every property change of the smoothing object is forwarded, whether or not a case
            // above matched.
            Singleton.CommunicationsHub.FireOnSmoothingParameterChangedEvent(sender, e);
        }
        private void bestFitParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(PlaneOfBestFitParameters.SlopeDirection):
                    break;
                case nameof(PlaneOfBestFitParameters.PrimaryBestFitMethod):
                case nameof(PlaneOfBestFitParameters.SecondaryBestFitMethod):
                    // While SetFitsToAutoFlag is true (its initial value) this block is skipped.
                    // Otherwise, picking the directional method for either fit makes the primary
                    // direction manual and removes the slope limit for each fit that uses it.
                    if(!SetFitsToAutoFlag)
                        if (BestFitParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.DirectionalBestFit || BestFitParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.DirectionalBestFit)
                        {
                            BestFitParameters.ManuallySetPrimaryDirection = true;
                            if (BestFitParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.DirectionalBestFit)
                                BestFitParameters.LimitPrimarySlope = false;
                            if (BestFitParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.DirectionalBestFit)
                                BestFitParameters.LimitSecondarySlope = false;
                        }
                    break;
            }
            // Forwarded for every property name, including changes made by the block above if they
            // raise PropertyChanged.
            Singleton.CommunicationsHub.FireOnBestFitParameterChangedEvent(sender, e);
        }
        private void onMultiFitSlopeDirectionChanged(object sender, EventArgs args)
        {
            // Whatever property actually changed, listeners are always told it was SlopeDirection.
            Singleton.CommunicationsHub.FireOnMultiFitParameterChangedEvent(sender, new PropertyChangedEventArgs(nameof(SlopeVariables.SlopeDirection)));
        }
        /// <summary>
        /// The starting collection mode depends on the application name: Elevations for the
        /// TerraMapper app, None otherwise.
        /// </summary>
        private RawDataModes _collectionMode = GlobalProperties.ApplicationName == SolroraSoftwareNames.TerraMapperApp ? RawDataModes.Elevations : RawDataModes.None;

        /// <summary>
        /// What the default view mode should be set to 
        /// </summary>
        public RawDataModes CollectionMode
        {
            get { return _collectionMode; }
            set
            {
                setValue(ref _collectionMode, value);
            }
        }
        public bool ContoursModified { get; set; }
        public bool RegionsOpened
        {
            get { return _regionsOpened; }
            set { setValue(ref _regionsOpened, value); }
        }

        public bool DesignInfoOpened
        {
            get { return _designInfoOpened; }
            set { setValue(ref _designInfoOpened, value); }
        }

        public ObservableCollection<Point> SurfaceSplitPoints
        {
            get { return _surfaceSplitPoints; }
            set { setValue(ref _surfaceSplitPoints, value); }
        }

        public ObservableCollection<Point> ManualDrainNodes
        {
            get { return _manualDrainNodes; }
            set { setValue(ref _manualDrainNodes, value); }
        }

        public Point SurfaceSplitPointA
        {
            get { return _surfaceSplitPointA; }
            set { setValue(ref _surfaceSplitPointA, value); }
        }

        public Point SurfaceSplitPointB
        {
            get { return _surfaceSplitPointB; }
            set { setValue(ref _surfaceSplitPointB, value); }
        }

        public Point SurfaceSplitPointALonLat
        {
            get { return _surfaceSplitPointALonLat; }
            set { setValue(ref _surfaceSplitPointALonLat, value); }
        }

        public Point SurfaceSplitPointBLonLat
        {
            get { return _surfaceSplitPointBLonLat; }
            set { setValue(ref _surfaceSplitPointBLonLat, value); }
        }

        public LineNodes SurfaceSplitSelectedNode
        {
            get { return _surfaceSplitSelectedNode; }
            set { setValue(ref _surfaceSplitSelectedNode, value); }
        }

        /// <summary>Flipped after each deletion on the map, so the delete button is redrawn.</summary>
        public bool RedrawDeleteButtonFlag
        {
            get { return _redrawDeleteButtonFlag; }
            set { setValue(ref _redrawDeleteButtonFlag, value); }
        }
        private bool _redrawDeleteButtonFlag;

        public ObservableCollection<OverlayImage> Images
        {
            get { return _images; }
            internal set { setValue(ref _images, value); }
        }

        public ObservableCollection<TrackMap3D.OverlayImage> OverlayImages
        {
                get { return _overlayImages; }
                set { setValue(ref _overlayImages, value); }
        }

        public RasterStoreFast DepressionsRaster
        {
            get
            {
                // Returns null unless a depression overlay with nonzero Transparency is present.
                // The stored raster is kept and returned again once such an overlay exists.
                var waterDepressionOverlayIsShowing = Images.Any(i => i.AnnotationType == AnnotationTypes.Depression && i.Transparency !=0);
                if (!waterDepressionOverlayIsShowing)
                {
                    //Better performance to wipe out annotation when not shown
                    return null; 
                }

                return _depressionsRaster;
            }
            set { setValue(ref _depressionsRaster, value); }
        }

        public bool IsMapperShowing
        {
            get { return _isMapperShowing; }
            internal set { setValue(ref _isMapperShowing, value); }
        }

        /// <summary>
        /// Public static and not readonly, so it is shared by all instances and can be changed at
        /// runtime.
        /// </summary>
        public static int MAX_REGIONS = 500;

        public ElevationGridModel ElevationGridModelPrevious { get; internal set; }
        /// <summary>
        /// Public field, so changes raise no notification.
        /// </summary>
        [XmlIgnore]
        public double MaxStaticCutFillLimitPercentage = 200;
        
        /// <summary>
        /// Initialized here so the project-variables constructor can subscribe to them without null
        /// checks.
        /// </summary>
        PlaneOfBestFitParameters _bestFitParameters = new PlaneOfBestFitParameters();
        SmoothingParameters _smoothParameters = new SmoothingParameters();
        private double _drainsCutFillRatio = 1;
        private double _lastPosition2Elevation = double.NaN;
        private double _lastPositionElevationSurfaceDifference = double.NaN;
        private bool _allowUpdateSettings = true;
        private bool _contrainedStripsSmooth = true;
        private bool _allowCollectionModeChange = true;
        /// <summary>
        /// Starts true, which keeps the directional-fit adjustments in
        /// bestFitParameters_PropertyChanged switched off until it is cleared.
        /// </summary>
        public bool SetFitsToAutoFlag = true;
    }
}
