/*
 * Prepares the shared project state before the mapper screen opens, with separate handling for
 * each wizard step. For raw data collection it fills the working copies of boundaries, elevations
 * and drains from the saved lists only when those copies are empty, then picks a collection mode
 * and opens the serial ports. For import it always recopies the lists and pushes a raster store
 * snapshot. For design it requires a Design or Smoothed surface, snapshots the current store and
 * sets flags for the chosen design type. When a check fails it shows a non-blocking message, may
 * change the wizard step, and returns false. A pixel-size warning used by several steps is
 * suppressed once its flag is set on the project's temporary state.
 */
using Mapper.HelperCode;
using CommonLib.HelperCode;
using CommonWindows;
using WelveRix.Helpers;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {
        #region Static Stuff

        /// <summary>
        /// Single shared model created when the type initializes. Only this class can replace it.
        /// showWarningIfPixelSizeTooSmall reads its flag and activity log through this property
        /// rather than through this instance.
        /// </summary>
        public static AppModel Instance { get; private set; } = new AppModel();
        public static readonly string DefaultProjectExtension = ".tci";
        #endregion

        /// <summary>
        /// Returns true when the screen may be shown for the current wizard step. isHotSwap only
        /// changes which message appears when a surface-drain design has no drains.
        /// </summary>
        public bool SetupModelPriorToShowingMapperScreen(bool isHotSwap)
        {
            var pvs = ProjectVariables;
            pvs.SyncGPSConfig();
            switch (pvs.Temp.CurrentWizardStep)
            {
                case LorvaLioWizardSteps.CollectRawMapData:
                    showWarningIfPixelSizeTooSmall();
                    // The working list is seeded only when it is null or empty, so a copy still in
                    // progress survives re-entering this step. The copy is deep, so edits to it do
                    // not alter Boundaries itself.
                    if (pvs.BoundariesBeingCollected is null || !pvs.BoundariesBeingCollected.Any())
                    {
                        pvs.BoundariesBeingCollected = BoundaryLine.CloneList(pvs.Boundaries ?? new ObservableCollection<BoundaryLine>()); //deep clone
                    }

                    if (pvs.ElevationPointsBeingCollected is null || !pvs.ElevationPointsBeingCollected.Any())
                    {
                        // Each point is rebuilt from X, Y, Z, Tag and Exports. If ElevationList is
                        // null, the working list starts as an empty collection.
                        pvs.ElevationPointsBeingCollected = pvs.ElevationList?
                            .Select(e => new XYZPoint(e.X, e.Y, e.Z) { Tag = e.Tag, Exports = e.Exports }).ToObservable() ??
                            new ObservableCollection<XYZPoint>(); //deep copy
                    }

                    if (pvs.DrainsBeingCollected is null || !pvs.DrainsBeingCollected.Any())
                    {
                        pvs.DrainsBeingCollected = DrainLine.CloneList(pvs.Drains ?? new ObservableCollection<DrainLine>()); //deep clone
                    }

                    ProjectVariables.Temp.SkipDrawingDrainLines = false;
                    // Checked in priority order. If the application is WelveRix and there are
                    // either no elevations or any drains, the mode is DrainPaths. Otherwise a
                    // changed elevation list wins, then changed drains (only with permission),
                    // then changed boundaries. If nothing applies, the last saved mode is used, or
                    // the enum default if none was saved. For example, WelveRix with a null
                    // ElevationList gives DrainPaths even when the boundaries changed.
                    if (GlobalProperties.ApplicationName == SolroraSoftwareNames.WelveRix &&
                    (!(pvs.ElevationList?.Any() ?? false) || (pvs.Drains?.Any() ?? false)))
                    {
                        pvs.Temp.CollectionMode = RawDataModes.DrainPaths;
                    }
                    else if (ProjectVariables.ElevationPointsBeingCollectedHasChanged)
                    {
                        pvs.Temp.CollectionMode = RawDataModes.Elevations;
                    }
                    else if (ProjectVariables.DrainsBeingCollectedHasChanged && Permissions.DrainCollectionEnabled == Permission.Enabled)
                    {
                        pvs.Temp.CollectionMode = RawDataModes.DrainPaths;
                    }
                    else if (ProjectVariables.BoundariesBeingCollectedHasChanged)
                    {
                        pvs.Temp.CollectionMode = RawDataModes.Boundaries;
                    }
                    else
                    {
                        pvs.Temp.CollectionMode = ApplicationSettings.LastCollectionMode ?? default;
                    }

                    // Reset to NaN so no elevation from an earlier session is carried into the new
                    // collection.
                    pvs.Temp.LastPosition2Elevation = double.NaN;

                    GpsControlsVisible = true;
                    // Only the collection step opens the serial ports and shows the GPS controls.
                    OpenSerialPorts();
                    break;

                case LorvaLioWizardSteps.ImportRawMapData:
                    showWarningIfPixelSizeTooSmall();
                    pvs.Temp.CollectionMode = RawDataModes.Elevations;
                    GpsControlsVisible = false;
                    // Unlike the collection step, import always overwrites all three working
                    // copies, so any copies in progress are discarded.
                    pvs.ElevationPointsBeingCollected =
                        pvs.ElevationList?.Select(e => new XYZPoint(e.X, e.Y, e.Z) { Tag = e.Tag, Exports = e.Exports }) .ToObservable() ?? //deep copy
                        new ObservableCollection<XYZPoint>();

                    pvs.DrainsBeingCollected = DrainLine.CloneList(pvs.Drains ?? new ObservableCollection<DrainLine>()); //deep clone
                    pvs.BoundariesBeingCollected = BoundaryLine.CloneList(pvs.Boundaries ?? new ObservableCollection<BoundaryLine>()); //deep clone

                    // With existing history, a copy of the current store is added and the change
                    // flag is cleared. Otherwise an empty store is pushed so that Current exists
                    // for the later checks.
                    if (pvs.SurfaceRasterStoresHistory.Count > 0)
                    {
                        pvs.SurfaceRasterStoresHistory.CloneAddCurrent();
                        pvs.Temp.HasChangedClonedRasterStore = false;
                    }
                    else
                        pvs.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>());

                    // Not awaited, so the checks below run without waiting for the search radius
                    // to be set.
                    AutoSetSurfaceSearchRadiusAsync(false);

                    // Bails out only when there are no elevation points and no Design layer. With
                    // machine UI enabled, the wizard goes to DesignSurface if any layer exists,
                    // and to CollectRawMapData otherwise. Without it, the step is abandoned only
                    // when there are also no boundaries and no point labels, and the wizard
                    // returns to Start. Otherwise the screen still opens.
                    if (!(GetCombinedElevationPoints()?.Any() ?? false) &&
                        !(pvs.SurfaceRasterStoresHistory?.Current.Keys.Contains(SurfaceLayerTypesV2.Design) ?? false))
                    {
                        if (Permissions.IsMachineRelatedUiShown == Permission.Enabled)
                        {
                            MessageBoxHelper.ShowNonblocking(Translation._("Returning to the wizard as there aren't any elevation points to surface"));
                            pvs.Temp.CurrentWizardStep = pvs.SurfaceRasterStoresHistory?.Current?.Any() ?? false
                                ? LorvaLioWizardSteps.DesignSurface
                                : LorvaLioWizardSteps.CollectRawMapData;
                            return false;
                        }
                        else if (!pvs.BoundariesBeingCollected.Any() && !pvs.PointLabels.Any())
                        {
                            MessageBoxHelper.ShowNonblocking(Translation._("Returning to the wizard as there aren't any elevation points to surface"));
                            pvs.Temp.CurrentWizardStep = LorvaLioWizardSteps.Start;
                            return false;
                        }
                    }

                    break;

                case LorvaLioWizardSteps.DesignSurface:
                    // Designing needs a Design or Smoothed layer in the current store. Without
                    // one, the wizard goes back to ImportRawMapData if elevation points exist, or
                    // to CollectRawMapData if not.
                    if (!(pvs.SurfaceRasterStoresHistory?.Current?.Any() ?? false) ||
                        (!(pvs.SurfaceRasterStoresHistory.Current.ContainsKey(SurfaceLayerTypesV2.Design) ||
                           pvs.SurfaceRasterStoresHistory.Current.ContainsKey(SurfaceLayerTypesV2.Smoothed))))
                    {
                        MessageBoxHelper.ShowNonblocking(Translation._("Returning to the wizard as there aren't any surfaces to design on."));
                        pvs.Temp.CurrentWizardStep = GetCombinedElevationPoints()?.Any() ?? false
                            ? LorvaLioWizardSteps.ImportRawMapData
                            : LorvaLioWizardSteps.CollectRawMapData;
                        return false;
                    }

                    ResetAppliedOffSets();
                    GpsControlsVisible = false;
                    // Design edits then go into a new history entry, leaving the previous store as
                    // it was.
                    pvs.SurfaceRasterStoresHistory.CloneAddCurrent();
                    pvs.Temp.HasChangedClonedRasterStore = false;
                    // 3D is on by default. The MultiFit, PatternDrains, ManualDrains, CircleGuide
                    // and PointLabelManager cases turn it off again.
                    ProjectVariables.Temp.IsSupport3D = true;
                    switch (pvs.Temp.CurrentDesignType)
                    {
                        case LorvaLioDesignTypes.SurfaceDrains:
                            showWarningIfPixelSizeTooSmall();
                            // This checks the saved Drains, not the working copy.
                            if (!(pvs.Drains?.Any() ?? false))
                            {
                                MessageBoxHelper.ShowNonblocking(isHotSwap
                                    ? Translation._("Returning to the wizard as there aren't any drains to design.")
                                    : Translation._(
                                        "Hmmm. That's odd. There appears to be no drain paths present???"));
                                return false;
                            }
                            pvs.Temp.SkipDrawingDrainLines = false;
                            pvs.Temp.UseDesignSurface = true;
                            break;

                        case LorvaLioDesignTypes.Terraces:
                            if (Permissions.TerraceDesignEnabled != Permission.Enabled)
                            {
                                MessageBoxHelper.ShowNonblocking(Translation._("Sorry, you can't create terraces"));
                                return false;
                            }

                            ProjectVariables.Temp.SkipDrawingTerraces = false;
                            // The design works on a clone of the saved terraces. If there are no
                            // saved terraces, the temporary collection stays null.
                            pvs.Temp.TerraceCollection = (TerraceCollection?)pvs?.TerraceCollection?.Clone();
                            pvs.Temp.TerracesModified = false;
                            break;

                        case LorvaLioDesignTypes.Levees:
                            if (Permissions.LeveeDesignEnabled != Permission.Enabled)
                            {
                                MessageBoxHelper.ShowNonblocking(Translation._("Sorry, you can't create levees"));
                                return false;
                            }

                            pvs.Temp.ContourCollection = (ContourCollection?)pvs?.ContourCollection?.Clone();
                            pvs.Temp.RawContourCollection = null;
                            // A saved contour model is reused if present. Its start elevation and
                            // interval are then adjusted to fit the surface used for design.
                            var ccm = ProjectVariables.ContoursCreationModel ?? new ContoursCreationModel();
                            //Set the user's start at for contouring
                            var r = pvs.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Design] ??
                                    pvs.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Smoothed];
                            // The saved start elevation is kept only when it lies within the
                            // surface's Z range; otherwise the maximum is used. For example, with
                            // min 100, max 105 and start 98, the start becomes 105. An interval of
                            // NaN is replaced by a step size calculated from the Z range.
                            ccm.StartElevation = ccm.StartElevation >= r.ZStatistics.Minimum &&
                                                 ccm.StartElevation <= r.ZStatistics.Maximum
                                ? ccm.StartElevation
                                : r.ZStatistics.Maximum;
                            ccm.VerticalInterval = double.IsNaN(ccm.VerticalInterval)
                                ? StatsHelpers.CalculateStepSize(r.ZStatistics.Range)
                                : ccm.VerticalInterval;
                            ProjectVariables.ContoursCreationModel = ccm;

                            pvs.Temp.ContoursModified = false;
                            break;

                        case LorvaLioDesignTypes.BestFit:
                            // Created only when missing, with both slope limits at 0 percent, so
                            // earlier slope settings are kept.
                            pvs.Temp.SlopeVariables ??= new ConstrainedSlopeVariables
                            {
                                SlopeMinimumAsPercent = 0,
                                SlopeMaximumAsPercent = 0,
                            };
                            break;

                        case LorvaLioDesignTypes.MultiFit:
                            ProjectVariables.Temp.IsSupport3D = false;
                            pvs.Temp.SlopeVariables ??= new ConstrainedSlopeVariables
                            {
                                SlopeMinimumAsPercent = 0,
                                SlopeMaximumAsPercent = 0,
                            };
                            break;

                        case LorvaLioDesignTypes.AutoDrains:
                            pvs.Temp.SkipDrawingDrainLines = false;
                            break;

                        case LorvaLioDesignTypes.PatternDrains:
                            ProjectVariables.Temp.IsSupport3D = false;
                            pvs.Temp.SkipDrawingDrainLines = false;
                            break;

                        case LorvaLioDesignTypes.ManualDrains:
                            ProjectVariables.Temp.IsSupport3D = false;
                            pvs.Temp.SkipDrawingDrainLines = false;
                            break;
                        case LorvaLioDesignTypes.CircleGuide:
                            ProjectVariables.Temp.SkipDrawingCircleGuides = false;
                            ProjectVariables.Temp.IsSupport3D = false;
                            break;
                        case LorvaLioDesignTypes.PointLabelManager:
                            ProjectVariables.Temp.SkipDrawingPointLabels = false;
                            ProjectVariables.Temp.IsSupport3D = false;
                            break;
                    }

                    break;

                case LorvaLioWizardSteps.SaveAsTaskDocumentationPdf:
                    showWarningIfPixelSizeTooSmall();
                    // A PDF needs either a Design or a Smoothed layer; doh records whether a
                    // Design layer exists.
                    var doh = pvs?.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.Design) != null;
                    if (pvs?.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.Smoothed) == null &&
                        !doh)
                    {
                        MessageBoxHelper.ShowNonblocking(
                            Translation._(
                                "Returning to the wizard as there isn't either a design or a elevation surface to implement on"));
                        return false;
                    }

                    GpsControlsVisible = true;
                    // Grid layers are completed according to the as-applied and pass-count
                    // settings.
                    ProjectVariables.CompleteGridLayersIfPossible(
                        ApplicationSettings.EnableAsApplied,
                        ApplicationSettings.EnablePassCount); 
                    break;
            }

            return true;
        }

        /// <summary>
        /// Warns only when all of these hold: no earlier alert, a nonzero implement width,
        /// as-applied enabled in both settings and permissions, and a first layer in the current
        /// store whose CellWidth times 2.5 exceeds the implement width. For example, a 6 m
        /// implement with 3 m cells gives 7.5 &gt; 6, so the warning shows; 2 m cells give 5 and it
        /// does not. The cell width comes from whichever layer the dictionary yields first.
        /// </summary>
        internal void showWarningIfPixelSizeTooSmall()
        {
            if (!Instance.ProjectVariables.Temp.HasAlertedPixelSizeTooSmall &&
                ApplicationSettings.Implement.Implement1Width != 0 &&
                ApplicationSettings.EnableAsApplied &&
                Permissions.IsAsAppliedEnabled == Permission.Enabled &&
                (ProjectVariables?.SurfaceRasterStoresHistory?.Current?.FirstOrDefault())?.Value is { } r &&
                    r.CellWidth * 2.5 > ApplicationSettings.Implement.Implement1Width)
            {
                // The flag is set before the message is shown. A log entry records the two sizes
                // alongside the non-blocking message.
                Instance.ProjectVariables.Temp.HasAlertedPixelSizeTooSmall = true;
                Instance.ProjectVariables.ActivityLog.Add(new LogActivity
                {
                    Title = Translation._("Showed pixel size warning"),
                    Outcome =
                        Translation._(
                            "Your surface pixel size should be 3x your implement width. Surface pixel size: {0}. Implement width: {1}",
                            Units.FormatAsChosenLengthUnits(r.CellWidth), Units.FormatAsChosenLengthUnits(ApplicationSettings.Implement.Implement1Width))
                });

                MessageBoxHelper.ShowNonblocking(
                    Translation._(
                        "When the map pixel size is large relative to your implement width it can be hard for us to accurately calculate as-applied measurements. This is normally more of a problem with drains than full field surfaces.") +
                        Environment.NewLine +
                        Translation._("Your surface pixel size") + ": " + Units.FormatAsChosenLengthUnits(r.CellWidth) + Environment.NewLine +
                        Translation._("Your implement width") + ": " + Units.FormatAsChosenLengthUnits(ApplicationSettings.Implement.Implement1Width) +
                        Environment.NewLine +
                        Translation._(
                            "We recommend using a surface pixel size that at most is one third of your implement width (see Settings->Project)."));
            }
        }

        /// <summary>
        /// Delegates to ManualHelper and passes BusyIndicationStatus so the helper can report busy
        /// state while it opens the manual.
        /// </summary>
        public async Task OpenManual(string fileSize, string url, string[] knownFilenames, string fileType,
            string downloadWebSite) => await ManualHelper.OpenManual(fileSize, url, knownFilenames, fileType,
            downloadWebSite, BusyIndicationStatus);

        /// <summary>
        /// Timer tick handler; it takes no action of its own beyond calling
        /// OutputNMEAStringIfNotMovingOrControlling.
        /// </summary>
        private void OnNmeaOutputTick(object s, EventArgs e) => OutputNMEAStringIfNotMovingOrControlling();

        /// <summary>
        /// Wrapper that starts the countdown for stopping GPS.
        /// </summary>
        private void BeginStopGpsCountdown() => startCountdownToStopGPS();
    }
}
