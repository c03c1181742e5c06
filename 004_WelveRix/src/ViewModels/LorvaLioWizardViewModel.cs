/*
 * Backs the wizard's buttons in WPF. Each ICommand property builds its RelayCommand on first read
 * and returns that same instance afterwards. Most execute methods write a design type into
 * AppModel.ProjectVariables.Temp.CurrentDesignType and then ask Controller to open the mapper
 * window, either at the create-design step or on the elevation surfacing tab. Destructive actions
 * (deleting data, starting a new project) ask for confirmation in a message box first. QueryClose
 * decides whether the window may close, and it clears the autosave state on every path that
 * returns true.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using CommonWindows;
using WelveRix.Controller;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using WelveRix.Views.Windows;
using MapLib;
using MvvmLib;
using static CommonLib.Telemetry;
using static NGettext.Wpf.Translation;
using MessageBox = CommonLib.HelperCode.MessageBoxHelper;

namespace WelveRix.ViewModels
{
    public class LorvaLioWizardViewModel : LorvaLioWizardBaseViewModel
    {
        #region Fields
        /// <summary>
        /// Backing fields for the lazily created commands; once a getter fills one, bindings keep
        /// getting the same RelayCommand instance.
        /// </summary>
        private RelayCommand _saveProjectCommand;
        private RelayCommand _collectElevationPointsCommand;
        private RelayCommand _surfaceElevationPointsCommand;
        private RelayCommand _implementControlCommand;
        private RelayCommand _createStripsOfConstrainedSlopeCommand;
        private RelayCommand _resetDesignSurfaceCommand;
        private RelayCommand _designSurfaceCommand;
        private RelayCommand _toggleThemeCommand;
        private RelayCommand _toggleFullScreenCommand;
        private RelayCommand _newProjectCommand;
        private RelayCommand _deleteElevationPointsCommand;
        private RelayCommand _deleteDrainPathPointsCommand;
        private RelayCommand _deleteBoundaryPointsCommand;
        private RelayCommand _deleteMarkerPointsCommand;
        private RelayCommand _deleteSurfaceCommand;
        private RelayCommand _loadSurfaceCommand;
        private RelayCommand _createTerracesCommand;
        private RelayCommand _createLeveesCommand;

        private RelayCommand _createDrainsCommand;
        private RelayCommand _createAutoDrainsCommand;
        private RelayCommand _createPatternsDrainsCommand;
        private RelayCommand _createManualDrainsCommand;
        private RelayCommand _createElevationGridCommand;
        private RelayCommand _createFlowPathsCommand;
        private RelayCommand _createWatershedCommand;
        private RelayCommand _createOffsetSurfaceCommand;
        private RelayCommand _createsmoothedSurfaceCommand;
        private RelayCommand _createCircleGuideCommand;
        private RelayCommand _openPointLabelManagerCommand;
        #endregion

        #region constructor

        /// <summary>
        /// The handler is attached to a static event, so it runs for every static property change
        /// raised through NotifyPropertyChanged, not for one particular property.
        /// </summary>
        public LorvaLioWizardViewModel()
        {
            NotifyPropertyChanged.StaticPropertyChanged += (s, e) =>
            {
                // Without a loaded project there is no design type to read, and the switch below
                // would dereference null.
                if (AppModel.Instance.ProjectVariables == null) return;
                switch (AppModel.Instance.ProjectVariables.Temp.CurrentDesignType)
                {
                    // Only Levees reacts: any static property change re-runs
                    // createLeveesCommandExecute, which sets Levees again and redisplays the
                    // mapper window at the create-design step.
                    case LorvaLioDesignTypes.Levees:
                        createLeveesCommandExecute();
                        break;
                }
            };
            
        }

        #endregion

        #region Properties

        /// <summary>
        /// Assigned from outside this class; every window-opening command calls it without a null
        /// check, so it must be set before any of those commands execute.
        /// </summary>
        public WizardController_Vellezo Controller { get; set; }

        public string GlobalsApplicationName
        {
            // Display text comes from Description() on the application-name value, the same value
            // newProjectCommandExecute compares against SolroraSoftwareNames.Vellezo.
            get { return GlobalProperties.ApplicationName.Description(); }
        }

        #endregion

        /// <summary>
        /// Returns true to let the window close and false to keep it open. The checks run in this
        /// order: forced exit, pending report upload, then unsaved changes.
        /// </summary>
        public bool QueryClose()
        {
            // If exit has been allowed (abnormal operation), then okay to close
            if (AppModel?.AllowExit ?? false)
            {
                // On a forced exit no prompts are shown; GPS is stopped and autosave state cleared
                // straight away.
                AppModel?.StopGps();
                AppModel.AutosaveState.Clear();
                return true;
            }

            // Answering Yes keeps the window open. Answering No falls through to the
            // unsaved-changes check.
            if (ExceptionWindow.IsUploadingFiles)
            {
                if (MessageBox.Show(_("Report has not been sent yet. Would you like to wait?"), _("Alert"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            // Does this employee have permission to save (runtime only). A terminal needs explicit permission, while a manager has it by default.
            // Permissions.CanSave is only used as a permisssion check. Changes are discarded if the user does not have save permission or refuses to save.
            if (AppModel.Permissions.CanSave == Permission.Enabled)
            {
                // Comparing against true treats a null ProjectVariables the same as "no changes",
                // so no save prompt appears.
                if (AppModel?.ProjectVariables?.Temp.HasChanged == true)
                {
                    // ... check for unsaved changes
                    MessageBoxResult result = MessageBox.Show(
                        _(
                            "You have made unsaved changes to the current project. Would you like to save these before you exit?"), _("Save project?"), MessageBoxButton.YesNoCancel);
                    // Cancel keeps the window open, No discards the changes, and Yes opens the
                    // save dialog. After the dialog the method still goes on to clear autosave and
                    // return true.
                    if (result == MessageBoxResult.Cancel)
                    {
                        // Return false if the user wants to cancel the entire close operation
                        return false;
                    }
                    if (result == MessageBoxResult.Yes)
                    {
                        saveProject();
                    }
                }
            }

            // The normal close path clears autosave state the same way the forced-exit path does
            // before allowing the close.
            AppModel.AutosaveState.Clear();

            return true;
        }

        #region Commands
        /// <summary>
        /// CanExecute is canSaveProject, so the bound control's enabled state follows the CanSave
        /// permission.
        /// </summary>
        public ICommand SaveProjectCommand
        {
            get
            {
                return _saveProjectCommand ??
                       (_saveProjectCommand = new RelayCommand(saveProject, canSaveProject));
            }          
        }
        public ICommand CollectElevationPointsCommand
        {
            get
            {
                return _collectElevationPointsCommand ??
                       (_collectElevationPointsCommand = new RelayCommand(collectElevationPointsExecute));
            }
        }

        /// <summary>
        /// Enabled only while the project holds at least one elevation point; see
        /// surfaceElevationPointsCanExecute.
        /// </summary>
        public ICommand SurfaceElevationPointsCommand
        {
            get
            {
                return _surfaceElevationPointsCommand ??
                       (_surfaceElevationPointsCommand = new RelayCommand(surfaceElevationPointsExecute, surfaceElevationPointsCanExecute));
            }
        }
        public ICommand ImplementControlCommand
        {
            get
            {
                return _implementControlCommand ??
                       (_implementControlCommand = new RelayCommand(openImplementControl));
            }
        }
        public ICommand CreateStripsOfConstrainedSlopeCommand
        {
            get
            {
                return _createStripsOfConstrainedSlopeCommand ??
                       (_createStripsOfConstrainedSlopeCommand = new RelayCommand(createStripsOfConstrainedSlopeExecute));
            }

        }
        public ICommand ResetDesignSurfaceCommand
        {
            get
            {
                return _resetDesignSurfaceCommand ??
                       (_resetDesignSurfaceCommand = new RelayCommand(resetDesignSurface));
            }

        }
        public ICommand DesignSurfaceCommand
        {
            get
            {
                return _designSurfaceCommand ??
                       (_designSurfaceCommand = new RelayCommand(createBestFitCommandExecute));
            }
        }
        public ICommand ToggleThemeCommand
        {
            get { return _toggleThemeCommand ?? (_toggleThemeCommand = new RelayCommand(ToggleTheme)); }
        }
        public ICommand ToggleFullScreenCommand
        {
            get { return _toggleFullScreenCommand ?? (_toggleFullScreenCommand = new RelayCommand(ToggleFullScreen)); }
        }
        public ICommand NewProjectCommand
        {
            get
            {
                return _newProjectCommand ??
                       (_newProjectCommand = new RelayCommand(newProjectCommandExecute));
            }
        }

        public ICommand DeleteElevationPointsCommand
        {
            get
            {
                return _deleteElevationPointsCommand ??
                       (_deleteElevationPointsCommand = new RelayCommand(deleteElevationPointsCommandExecute));
            }
        }
        public ICommand DeleteDrainPathPointsCommand
        {
            get
            {
                return _deleteDrainPathPointsCommand ??
                       (_deleteDrainPathPointsCommand = new RelayCommand(deleteDrainPathPointsCommandExecute));
            }
        }
        public ICommand DeleteBoundaryPointsCommand
        {
            get
            {
                return _deleteBoundaryPointsCommand ??
                       (_deleteBoundaryPointsCommand = new RelayCommand(deleteBoundaryPointsCommandExecute));
            }
        }
        public ICommand DeleteMarkerPointsCommand
        {
            get
            {
                return _deleteMarkerPointsCommand ??
                       (_deleteMarkerPointsCommand = new RelayCommand(deleteMarkerPointsCommandExecute));
            }
        }
        public ICommand DeleteSurfaceCommand
        {
            get
            {
                return _deleteSurfaceCommand ??
                       (_deleteSurfaceCommand = new RelayCommand(deleteSurfaceCommandExecute));
            }
        }
        public ICommand LoadSurfaceCommand
        {
            get
            {
                return _loadSurfaceCommand ??
                       (_loadSurfaceCommand = new RelayCommand(() => { }));
            }
        }
        public ICommand CreateTerracesCommand
        {
            get
            {
                return _createTerracesCommand ??
                       (_createTerracesCommand = new RelayCommand(createTerracesCommandExecute));
            }
        }
        public ICommand CreateLeveesCommand
        {
            get
            {
                return _createLeveesCommand ??
                       (_createLeveesCommand = new RelayCommand(createLeveesCommandExecute));
            }
        }

        /// <summary>
        /// Routed to openDrainSurfacing, which validates the drain lines before opening the
        /// surfacing tab.
        /// </summary>
        public ICommand CreateDrainsCommand
        {
            get
            {
                return _createDrainsCommand ??
                       (_createDrainsCommand = new RelayCommand(openDrainSurfacing));
            }
        }
        public ICommand CreateAutoDrainsCommand
        {
            get
            {
                return _createAutoDrainsCommand ??
                       (_createAutoDrainsCommand = new RelayCommand(createAutoDrainsCommandExecute));
            }
        }
        public ICommand CreatePatternDrainCommand
        {
            get
            {
                return _createPatternsDrainsCommand ??
                       (_createPatternsDrainsCommand = new RelayCommand(createPatternDrainsCommandExecute));
            }
        }
        public ICommand CreateManualDrainCommand
        {
            get
            {
                return _createManualDrainsCommand ??
                       (_createManualDrainsCommand = new RelayCommand(createManualDrainsCommandExecute));
            }
        }
        public ICommand CreateElevationGridCommand
        {
            get
            {
                return _createElevationGridCommand ??
                       (_createElevationGridCommand = new RelayCommand(createElevationGridCommandExecute));
            }
        }
        public ICommand CreateFlowPathsCommand
        {
            get
            {
                return _createFlowPathsCommand ??
                       (_createFlowPathsCommand = new RelayCommand(createFlowPathsCommandExecute));
            }
        }
        public ICommand CreateWatershedCommand
        {
            get
            {
                return _createWatershedCommand ??
                       (_createWatershedCommand = new RelayCommand(createWatershedCommandExecute));
            }
        }
        public ICommand CreateOffsetSurfaceCommand
        {
            get
            {
                return _createOffsetSurfaceCommand ??
                       (_createOffsetSurfaceCommand = new RelayCommand(createOffsetSurfaceCommandExecute));
            }
        }
        public ICommand CreatesmoothedSurfaceCommand
        {
            get
            {
                return _createsmoothedSurfaceCommand ??
                       (_createsmoothedSurfaceCommand = new RelayCommand(createSmoothedSurfaceCommandExecute));
            }
        }
        public ICommand CreateCircleGuideCommand
        {
            get
            {
                return _createCircleGuideCommand ??
                       (_createCircleGuideCommand = new RelayCommand(createCircleGuideCommandExecute));
            }
        }

        /// <summary>
        /// Uses the same design-type route as the create commands, with PointLabelManager as the
        /// type.
        /// </summary>
        public ICommand OpenPointLabelManagerCommand
        {
            get
            {
                return _openPointLabelManagerCommand ??
                       (_openPointLabelManagerCommand = new RelayCommand(openPointLabelManagerCommand));

            }

        }
        #endregion
        #region Command Methods
        /// <summary>
        /// A sensor picker is forced first only when sensor logging is permitted and no mode is
        /// chosen yet. Example: permission Enabled, mode None, and the user closes the picker:
        /// result is not true, so the method returns and the mapper window never opens. If the
        /// permission is not Enabled, it goes straight to the mapper.
        /// </summary>
        private void collectElevationPointsExecute()
        {
            if (AppModel.Permissions.SupportsSensorLogging == Permission.Enabled 
                 && AppModel.ProjectVariables.SensorLoggingMode == SensorLoggingMode.None )
                {
                // The picker receives AppModel so that the chosen mode can be read back from
                // ProjectVariables.SensorLoggingMode by the check after the dialog.
                LoggerSensorPicker_Vellezo picker = new(){AppModel = AppModel};
                bool? result = picker.ShowDialog();
                // Even on OK, a mode still left at None aborts the action.
                if (result != true || AppModel.ProjectVariables.SensorLoggingMode == SensorLoggingMode.None)
                    return;
                }
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }

        private void surfaceElevationPointsExecute()
        {
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.OpenElevationSurfacingTab);
        }

        /// <summary>
        /// True only when ProjectVariables and ElevationList are both non-null and the list has at
        /// least one element. Every other case returns false.
        /// </summary>
        private bool surfaceElevationPointsCanExecute()
        {

            if (AppModel.ProjectVariables != null)
                if (AppModel?.ProjectVariables?.ElevationList != null)
                return AppModel.ProjectVariables.ElevationList.Any();
            return false;
        }

        /// <summary>
        /// Gates on equipment permissions, then on a once-per-instance disclaimer. It then opens
        /// the GPS port, shows the mapper, and for the as-built step refreshes the as-applied
        /// cut/fill.
        /// </summary>
        private void openImplementControl()
        {
            EquipmentType equipmentType = AppModel.ApplicationSettings.Implement.TypeOfEquipment;

            // Each equipment type needs its own permission. Example: a ripping bucket with
            // RippingEnabled not Enabled shows the message and returns before any port or window
            // is opened.
            if (equipmentType == EquipmentType.RippingBucket && AppModel.Permissions.RippingEnabled != Permission.Enabled)
            {
                MessageBox.Show(_("Sorry, You don't have ripping mode permission."), "",MessageBoxButton.OK);
                return;
            }

            if (equipmentType == EquipmentType.Grader && AppModel.Permissions.PullGraderEnabled != Permission.Enabled)
            {
                MessageBox.Show(_("Sorry, You don't have grader mode permission."), "", MessageBoxButton.OK);
                return;
            }

            // The disclaimer applies only when control-string output is permitted, and only until
            // it has been accepted once. Cancel aborts the whole action. OK sets the flag so later
            // calls on this instance skip it.
            if (AppModel.Permissions.CanOutputControlStrings == Permission.Enabled && !this.HasShownDisclaimerThisRun)
            {
                if (MessageBox.Show(
                        _("Caution! Implementation of an inappropriate design may require extensive and expensive remedial action.")
                        + Environment.NewLine
                        + Environment.NewLine
                        + _("By proceeding you agree that you have verified your design and you agree not to hold MIROLIX, or it's business partners, responsible for any damages caused by implementing this design.")
                        + Environment.NewLine
                        + Environment.NewLine
                        + "'" + _(
                            "In a few minutes a computer can make a mistake so great that it would have taken many men many months to equal it.") + "'",
                        _("Disclaimer"), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
                {
                    return;
                }
                else
                {
                    this.HasShownDisclaimerThisRun = true;
                }
            }
            
            // The GPS port is opened before the mapper window is shown.
            Controller.TryOpenGpsPort();
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

            // The wizard step is read after the mapper window is displayed. Only StartAsBuilt
            // triggers the cut/fill refresh, which uses the zero cut/fill range from the
            // application settings.
            if (AppModel.Instance.ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.StartAsBuilt)
            {
                CutFill.RefreshAsAppliedCutFillAsync(AppModel.Instance.ProjectVariables,
                    AppModel.Instance.ApplicationSettings.ZeroCutFillRange);
            }
        }

        /// <summary>
        /// Deletes the elevation surface only if the current surface history entry holds one. Any
        /// null along the chain counts as absent.
        /// </summary>
        private void deleteSurfaceCommandExecute()
        {

            if (AppModel?.ProjectVariables?.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.ElevationSurface) == null)
            {
                // Reaching this point means the command was invoked with no surface; it is
                // reported through the telemetry Error call, and the method returns without
                // prompting.
                Error("Button wasn't disabled when it should have been");
                return;
            }

            if (MessageBox.Show(_("Are you sure you want to delete the elevation surface?"), _("Caution"), MessageBoxButton.YesNo) ==
                MessageBoxResult.Yes)
            {
                // After Yes, surface removal is delegated to AppModel.UnattendedSurfacing with
                // true.
                AppModel.UnattendedSurfacing(true);
            }
        }

        /// <summary>
        /// Moves the wizard to the boundary-point step by writing CurrentWizardStep directly.
        /// </summary>
        private void gotoChooseBoundaryExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentWizardStep = LorvaLioWizardSteps.ChooseBoundaryPoints;
        }

        /// <summary>
        /// Replaces the whole project after an OK/Cancel confirmation. Cancel leaves every piece of
        /// state untouched.
        /// </summary>
        private void newProjectCommandExecute()
        {
            string message = _("This action will clear all data. Make sure you have saved the current project if needed. Proceed?");
            string caption = _("Careful...");
            if (MessageBox.Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
            {
                // reset application so force not open doesn't stay true after this
                WelveRix.Models.AppModel.Instance.NmeaPort.ForceNotOpen = false;

                // delete old autosave, so we don't have multiple autosave files
                AppModel.ProjectVariables.DeleteAutosave();
                // DeleteAutosave above runs on the old project object; after ProjectVariables is
                // reassigned below, the call would act on the new project instead. So clearing
                // subscribers and the project list must come after it.
                CommunicationsHub.ClearSubscribersForStartOfNewProject();
                AppModel.ProjectVariablesList.Clear();
                // Everything from here on configures the fresh instance built from the application
                // settings.
                AppModel.ProjectVariables = AppModel.CreateNewProjectVariablesFromSettings(AppModel.ApplicationSettings);
                DiagnosticsLogger.NewLogFileName("NewProject", false); // set log file flag to false so we won't start a new one on gps open
                AppModel.ProjectVariables.Temp.LorvaLioMode = LorvaLioModes.TerrainMode;
                AppModel.ProjectVariables.Temp.CurrentWizardStep = LorvaLioWizardSteps.NewSurface;
                // Clears the 3D map through the controller's view, so Controller and its mapper
                // window must already exist.
                this.Controller.View.mapperWindow.ClearMap3d();

                // Example: when the application name is Vellezo, collection mode becomes
                // CollectionFromIndependantSensor; any other name gets CollectionFromGps.
                AppModel.ProjectVariables.Temp.CollectionMode = GlobalProperties.ApplicationName == SolroraSoftwareNames.Vellezo
                    ? RawDataModes.CollectionFromIndependantSensor
                    : RawDataModes.CollectionFromGps;
            }
        }

        /// <summary>
        /// Setting ElevationList to null, not to an empty list, still makes
        /// surfaceElevationPointsCanExecute return false.
        /// </summary>
        private void deleteElevationPointsCommandExecute()
        {

            if (MessageBox.Show(_("Are you sure you want to delete the elevation data?"), _("Caution"), MessageBoxButton.YesNo) ==
                MessageBoxResult.Yes)
                AppModel.ProjectVariables.ElevationList = null;
        }

        /// <summary>
        /// Drains gets a new empty collection rather than null, so openDrainSurfacing can still
        /// enumerate it; with no drains its check finds nothing and lets the tab open.
        /// </summary>
        private void deleteDrainPathPointsCommandExecute()
        {

            if (MessageBox.Show(_("Are you sure you want to delete the drain paths?"), _("Caution"), MessageBoxButton.YesNo) ==
                MessageBoxResult.Yes)
                AppModel.ProjectVariables.Drains = new ObservableCollection<DrainLine>();
        }

        /// <summary>
        /// Boundaries is replaced with a new empty collection instead of cleared in place, so
        /// bindings see a new instance.
        /// </summary>
        private void deleteBoundaryPointsCommandExecute()
        {

            if (MessageBox.Show(_("Are you sure you want to delete the boundary data?"), _("Caution"), MessageBoxButton.YesNo) ==
                MessageBoxResult.Yes)
                AppModel.ProjectVariables.Boundaries = new ObservableCollection<BoundaryLine>();
        }

        /// <summary>
        /// Markers are the project's PointLabels, replaced with a new empty collection in the same
        /// way.
        /// </summary>
        private void deleteMarkerPointsCommandExecute()
        {

            if (MessageBox.Show(_("Are you sure you want to delete the markers?"), _("Caution"), MessageBoxButton.YesNo) ==
                MessageBoxResult.Yes)
                AppModel.ProjectVariables.PointLabels = new ObservableCollection<PointLabel>();
        }

        /// <summary>
        /// The create methods all set CurrentDesignType first, so the type is already in place when
        /// the mapper window opens at the create-design step.
        /// </summary>
        private void createBestFitCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.BestFit;

            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);
        }

        private void createStripsOfConstrainedSlopeExecute()
        {
            // Strips of constrained slope use the MultiFit design type.
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.MultiFit;

            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);
        }

        /// <summary>
        /// Delegates entirely to AppModel; no confirmation is asked.
        /// </summary>
        private void resetDesignSurface()
        {
            AppModel.ResetDesignSurface();
        }

        private void createTerracesCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.Terraces;

            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);
        }
        /// <summary>
        /// Also invoked from the constructor's static-property handler whenever the current design
        /// type is Levees.
        /// </summary>
        private void createLeveesCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.Levees;
            
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);
        }

        /// <summary>
        /// Blocks drain design if any drain line has fewer than two points. Example: drains with 3
        /// and 1 points fail on the second, the non-blocking message is shown, and nothing opens.
        /// </summary>
        private void openDrainSurfacing()
        {
            if (AppModel.ProjectVariables.Drains.Where(drainLine => drainLine.Points.Count <= 1).Any())
            {
                MessageBox.ShowNonblocking(_("There must be two or more points in order to create drain design!") + 
                                  Environment.NewLine +
                                  _("We recommend checking your collected drain data."),
                    "",MessageBoxButton.OK);
                return;
            }
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.SurfaceDrains;
            // Unlike the other design types, surface drains open the elevation surfacing tab
            // rather than the create-design step.
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.OpenElevationSurfacingTab);
        }
        private void createAutoDrainsCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.AutoDrains;

            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);
        }

        private void createPatternDrainsCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.PatternDrains;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        private void createManualDrainsCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.ManualDrains;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        private void createCircleGuideCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.CircleGuide;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        private void createElevationGridCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.ElevationGrid;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        private void createFlowPathsCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.FlowPaths;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        private void createWatershedCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.Watershed;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        private void createOffsetSurfaceCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.Offset;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        private void createSmoothedSurfaceCommandExecute()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.Smooth;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }
        public static double DRAINS_SURFACE_EXTENT_BORDER = 10;

        private void openPointLabelManagerCommand()
        {
            AppModel.ProjectVariables.Temp.CurrentDesignType = LorvaLioDesignTypes.PointLabelManager;
            Controller.DisplayMapperWindow(LorvaLioWindowOpenActions.GotoCreateDesignStep);

        }

        /// <summary>
        /// Per view-model instance; only openImplementControl sets it, after the user accepts the
        /// disclaimer.
        /// </summary>
        public bool HasShownDisclaimerThisRun;

        #endregion

        #region Functions

        /// <summary>
        /// Used by SaveProjectCommand and by QueryClose. With no project it shows a non-blocking
        /// notice; otherwise it only opens AppModel's save dialog.
        /// </summary>
        private void saveProject()
        {
            if (AppModel.ProjectVariables == null)
            {
                MessageBox.ShowNonblocking(_("No project is loaded!"), "", MessageBoxButton.OK);
                return;
            }
            AppModel.ShowSaveDialog();
        }

        /// <summary>
        /// Only Permission.Enabled allows saving; every other permission value disables the save
        /// command.
        /// </summary>
        private bool canSaveProject()
        {
            return AppModel.Permissions.CanSave == Permission.Enabled;
        }
        #endregion
    }
}
