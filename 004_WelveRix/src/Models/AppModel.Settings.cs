/*
 * Keeps the application settings and the project's working state in step while a survey is being
 * set up and carried out. The reset methods clear design rasters inside history transactions, and
 * the setup methods swap in fresh project variables or best-fit defaults.
 * InitializeFromSettingsAsync must run once settings are loaded: it builds the serial ports and
 * GPS manager, hooks their events, offers to reopen an autosave and then starts the autosave
 * timer. GPS updates then pass through declutterGpsPoints or logElevationPoint. Both use the
 * per-implement queues _queuedPoints and _lastPointInPreviousBucket, which resetLogElevationPoint
 * clears between collections.
 */
using WelveRix.Helpers;
using WelveRix.Properties;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Products;
using CommonLib;
using CommonLib.Comms;
using GPSModels = CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using CommonLib.Models;
using MapLib;
using Microsoft.Win32;
using Newtonsoft.Json;
using NGettext.Wpf;
using Ookii.Dialogs.Wpf;
using Shapes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using JdEicHelpers;
using Point = System.Windows.Point;
using DataGrid = AgGateway.ADAPT.ApplicationDataModel.LoggedData.DataGrid;
using System.Web;
using System.Windows.Resources;
using TJson = Newtonsoft.Json.JsonConvert;
using static NGettext.Wpf.Translation;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Asks the user to confirm, then reverts the current raster store to its surveyed state:
        /// the elevations become the uncollected layer again and the removes, fills and cuts layers
        /// are dropped.
        /// </summary>
        public void ResetDesignSurface()
        {
            if (MessageBoxHelper.Show(_("All existing design will be cleared.") + Environment.NewLine +
                               _("Do you really want to reset design surface?"), _("Alert"), MessageBoxButton.YesNo) ==
                MessageBoxResult.Yes)
            {

                // The transaction groups the layer replacement and three removals into one change
                // on the current store instead of four separate ones.
                ProjectVariables.SurfaceRasterStoresHistory.Current.BeginTransaction();

                //Reset Surveyed Elevations to Uncollected and clear removes/works
                ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.UnCollected] =
                    ObjectHelper.DeepCopyBySerializing(ProjectVariables.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.Elevations));
                // Drops the derived layers so that no design output is left pointing at elevations
                // that are no longer in use.
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.ElevationsWithRemoves);
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.Fills);
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.Cuts);

                ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();
                MessageBoxHelper.Show(_("Existing design was cleared."), "");
            }
        }

        /// <summary>
        /// Throws away the working design. If a cloned raster store has been changed and history
        /// can step back, it returns to the previous entry; otherwise it empties the current store.
        /// Either way drain profiles are cleared, and the map is asked to redraw.
        /// </summary>
        public void ResetDesign(bool logActivity = true)
        {
            var surfaceRasterHistory = ProjectVariables?.SurfaceRasterStoresHistory;
            var stopwatch = Stopwatch.StartNew();

            // Both conditions are needed: undoing when nothing has changed would discard a real
            // history entry, and an empty history cannot be undone.
            if (surfaceRasterHistory?.CanUndo == true && ProjectVariables.Temp.HasChangedClonedRasterStore)
            {
                surfaceRasterHistory.BeginTransaction();
                // Undo steps back to the previous entry. CloneAddCurrent then pushes a copy of it
                // as the new current entry, so later edits change the copy and not the restored
                // history entry.
                surfaceRasterHistory.Undo();
                surfaceRasterHistory.CloneAddCurrent();
                // Done inside the same transaction so that the regions see the restored stores as
                // part of a single change.
                CopyRasterStoresToRegions();
                surfaceRasterHistory.EndTransaction();
                // Cleared so that a second reset takes the Clear branch instead of undoing another
                // history step.
                ProjectVariables.Temp.HasChangedClonedRasterStore = false;
            }
            else if (surfaceRasterHistory?.Current != null)
            {
                surfaceRasterHistory.Current.BeginTransaction();
                surfaceRasterHistory.Current.Clear();
                if (!surfaceRasterHistory.Current.EndTransaction())
                {
                    surfaceRasterHistory.Current.HasChanged(); //Make sure that we clear collected areas
                }
            }

            // Null lists are treated as empty, so drains that are saved and drains still being
            // collected both lose their computed profiles without a null check on each.
            foreach (var drainLine in (ProjectVariables.Drains ?? Enumerable.Empty<DrainLine>())
                                                        .Concat(ProjectVariables.DrainsBeingCollected ?? Enumerable.Empty<DrainLine>()))
            {
                drainLine.DrainProfile = null;
            }


            // Callers that reset as one step of a larger operation can pass false to keep the
            // activity log free of this entry.
            if (logActivity)
                ProjectVariables.ActivityLog.Add(new Helpers.LogActivity
                {
                    Title = _("Reset Design")
                });

            Telemetry.Obsolete_TrackRequest("Reset Design", stopwatch, true);
            Singleton.CommunicationsHub.RequestMapRedraw();
        }

        public bool AllowExit { get; set; }

        /// <summary>
        /// Lazily built on first read from the filenames stored in the application settings. The
        /// ObservableCollection constructor copies them, so later changes to the collection do not
        /// alter the settings list.
        /// </summary>
        public LorvaLioProjects ProjectFiles
        {
            get
            {
                if (_projectFiles == null)
                {
                    _projectFiles = new LorvaLioProjects
                    {
                        SavedFileNames = new ObservableCollection<string>(ApplicationSettings.StoredTciProjectFilenames)
                    };
                }
                return _projectFiles;
            }
            // A set replaces the lazily built instance, so the next get returns the assigned
            // object without rebuilding it.
            set { setValue(ref _projectFiles, value); }
        }

        /// <summary>
        /// The mode and the cleared filename are written to the Temp of the current
        /// ProjectVariables. A new object is then built from settings, and the wizard step is set
        /// after the swap so it lands on the new one.
        /// </summary>
        public void ImplementControlMode()
        {
            ProjectVariables.Temp.LorvaLioMode = LorvaLioModes.ImplementControl;
            ProjectVariables.Temp.ProjectFilename = string.Empty;
            ProjectVariables = CreateNewProjectVariablesFromSettings(ApplicationSettings);
            ProjectVariables.Temp.CurrentWizardStep = LorvaLioWizardSteps.ImplementMode;
        }

        /// <summary>
        /// Returns best fitting to automatic: manual direction is turned off, both directional fit
        /// methods become FindBest, and both slope limits are switched off.
        /// </summary>
        public void AutoSetPrimaryDirection()
        {
            // The flag is raised only while the two fit methods are being switched and is lowered
            // before the slope limits change.
            _setFitsToAutoFlag = true;
            ProjectVariables.Temp.BestFitParameters.ManuallySetPrimaryDirection = false;
            // Each property is assigned only when its value differs, so settings that are already
            // automatic are not rewritten.
            if (ProjectVariables.Temp.BestFitParameters.PrimaryBestFitMethod != DirectionalBestFitMethods.FindBest)
            {
                ProjectVariables.Temp.BestFitParameters.PrimaryBestFitMethod = DirectionalBestFitMethods.FindBest;
            }
            if (ProjectVariables.Temp.BestFitParameters.SecondaryBestFitMethod != DirectionalBestFitMethods.FindBest)
            {
                ProjectVariables.Temp.BestFitParameters.SecondaryBestFitMethod = DirectionalBestFitMethods.FindBest;
            }
            _setFitsToAutoFlag = false;

            if (ProjectVariables.Temp.BestFitParameters.LimitPrimarySlope)
            {
                ProjectVariables.Temp.BestFitParameters.LimitPrimarySlope = false;
            }
            if (ProjectVariables.Temp.BestFitParameters.LimitSecondarySlope)
            {
                ProjectVariables.Temp.BestFitParameters.LimitSecondarySlope = false;
            }
        }

        /// <summary>
        /// Writes the whole settings object to the settings file under SettingsPath; throws if
        /// settings have not been loaded.
        /// </summary>
        public void SaveSettings()
        {
            if (ApplicationSettings == null)
                throw new InvalidOperationException("Settings object must be populated.");
            ApplicationSettings.Save(Path.Combine(SettingsPath, SettingsFileV2));
        }

        /// <summary>
        /// Static form for callers that hold a settings object but no AppModel. It writes to the
        /// same file as the instance method.
        /// </summary>
        public static void SaveSettings(LorvaLioSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("Settings object must be populated.");
            settings.Save(Path.Combine(SettingsPath, SettingsFileV2));
        }

        /// <summary>
        /// Writes one named element to the settings file instead of the full object, optionally
        /// under a parent element; the other elements in the file are not re-saved here.
        /// </summary>
        public void SaveSingleElement(string name, string value, string parentName = null)
        {
            if (ApplicationSettings == null)
                throw new InvalidOperationException("Settings object must be populated.");
            ApplicationSettings.SaveSingleElement(Path.Combine(SettingsPath, SettingsFileV2), name, value, parentName);
        }

        /// <summary>
        /// Sets up GPS input from the loaded settings. A second serial port for sensor readings is
        /// created only when the sensor logging permission is enabled. It then asks whether to
        /// reopen an autosave and finally starts the autosave timer.
        /// </summary>
        public async Task InitializeFromSettingsAsync()
        {
            if (ApplicationSettings == null)
                throw new InvalidOperationException("Settings object must be populated.");
            var nmeaPort = new SerialPortReader();
            if (Permissions.SupportsSensorLogging == Permission.Enabled)
            {
                var sensorPort = new SerialPortReader();
                // The ports are configured before GPSManager is built so the manager starts with
                // ports that already hold their settings.
                initializeSerialPortFromSettings(nmeaPort, sensorPort, ApplicationSettings);
                GPSManager = new GPSManager(nmeaPort, sensorPort, null);
                sensorPort.Error += onSerialPortError;
                sensorPort.OnDataReceived += onSerialDataReceived;
                sensorPort.OnDataSent += onSerialDataSent;
            }
            else
            {
                initializeSerialPortFromSettings(nmeaPort, null, ApplicationSettings);
                GPSManager = new GPSManager(nmeaPort, null);
            }
            // Only the NMEA port reports open and close events. Both ports share the data
            // received, data sent and error handlers.
            nmeaPort.OnPortOpenedOrClosed += onSerialPortOpenedOrClosed;
            nmeaPort.OnDataReceived += onSerialDataReceived;
            nmeaPort.OnDataSent += onSerialDataSent;
            nmeaPort.Error += onSerialPortError;
            // Run after GPSManager exists so the project's GPS settings can be pushed into the new
            // manager.
            ProjectVariables.SyncGPSConfig();
            onPropertyChanged("NmeaPort");

            // Each message of type NmeaJdGLL2 concerns the second implement. If that implement has
            // no zero-altitude calibration (value exactly 0) and the setup is not Single, the
            // missing-calibration warning is raised.
            nmeaPort.OnMessageReceived += (sender, e2) =>
            {
                if (e2 is NmeaJdGLL2)
                {
                    if (GPSManager.Implement2.AltitudeZeroCalibrated == 0d &&
                        ApplicationSettings.Implement.ImplementConfiguration != ImplementConfiguration.Single)
                    {
                        setGPSWarningOrError(GPSErrorsAndWarnings.NoImplement2CalibrationValue, true);
                    }
                }
            };

            // A local captured by the handler below, so the receiver-setup advice appears at most
            // once for each call of this method.
            var _hasAlertedWarning = false;
            GPSManager.ImplementUpdated += gpsChanged;
            GPSManager.ImplementUpdated += (gpsm, gps) =>
            {
                // The advice is shown when the GPS type is GPS, the implement setup is Single and
                // the update comes from the first implement.
                if (!_hasAlertedWarning && GPSManager.Config.GPSType == GpsType.GPS &&
                    GPSManager.Config.ImplementConfiguration == ImplementConfiguration.Single && gps.Id == GPSModels.Implement.Implement1)
                {
                    _hasAlertedWarning = true;
                    MessageBoxHelper.ShowNonblocking(_("We recommend checking your Receiver setup settings. Should you be on Auto-Detect?"), "");
                }

                // && binds tighter than ||. The missing-calibration warning is therefore cleared
                // when implement 2 reports a non-zero calibration, or whenever the setup is
                // Single, whichever implement sent the update.
                if (gps.Id == GPSModels.Implement.Implement2 && gps.AltitudeZeroCalibrated != 0d ||
                    ApplicationSettings.Implement.ImplementConfiguration == ImplementConfiguration.Single)
                {
                    setGPSWarningOrError(GPSErrorsAndWarnings.NoImplement2CalibrationValue, false);
                }
            };

            // Autosave entries whose files are gone are dropped first, so the prompt is shown only
            // when at least one file exists and projects may be loaded.
            var autosaveProjectFilenames = AutosaveState.ProjectFilenames.Where(f => File.Exists(f)).ToList();
            if (autosaveProjectFilenames.Any() && Permissions.CanLoadProject == Permission.Enabled)
            {
                // The prompt shows the newest write time among the remaining files, in the general
                // short date and time format.
                var savedDate = autosaveProjectFilenames.Max(s => File.GetLastWriteTime(s)).ToString("g");
                if (MessageBoxHelper.Show(_("A temporary autosave project exists, would you like to open it?") + Environment.NewLine +
                                   _("Saved:") + " " + savedDate, _("Lookee here..."),
                                   MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Tries the files from last to first and stops at the first that opens; a
                    // failed open moves on to the one before it.
                    foreach (var autosaveProjectFilename in autosaveProjectFilenames.Reverse<string>())
                    {
                        if (await OpenProjectWithBusyIndicatorAsync(this.BusyIndicationStatus, autosaveProjectFilename, true))
                            break;
                    }
                }
                else
                {
                    // Declining discards the autosave state and starts from a fresh project built
                    // from settings.
                    this.AutosaveState.Clear();
                    ProjectVariables = CreateNewProjectVariablesFromSettings(ApplicationSettings);
                }
            }
            else
            {
                ProjectVariables = CreateNewProjectVariablesFromSettings(ApplicationSettings);
            }

            // The timer starts only after the project is chosen, so autosave never fires while the
            // startup prompt is open.
            _autoSaveTimer.Interval = TimeSpan.FromSeconds(60);
            _autoSaveTimer.IsEnabled = true;
            _autoSaveTimer.Start();
        }

        /// <summary>
        /// Empties every implement's queue of unbucketed points and moves each implement's last
        /// bucket point to the default Point (0,0). The next distance check is then measured from
        /// the origin and not from the previous session's position.
        /// </summary>
        private void resetLogElevationPoint()
        {
            foreach (var implement in _queuedPoints)
            {
                implement.Value.Clear();
            }
            foreach (var implement in _lastPointInPreviousBucket.Keys.ToList())
            {
                _lastPointInPreviousBucket[implement] = new Point();
            }
        }

        /// <summary>
        /// Thins a raw GPS stream. Positions are queued per implement. Once the implement has moved
        /// more than separationDistance from the last flushed position, the queue is averaged into
        /// one point, tagged true, and passed to the callback.
        /// </summary>
        internal virtual void declutterGpsPoints(GPSModels.GPSState implement, Action<XYZPoint> callback,
            double separationDistance = 0.4, double jitterMeters = 0.2, double jitterKph = 0.1)
        {
            if (implement == null)
                return;


            var currentPoint = implement.UtmPositionZeroCalibrated.ToPoint();
            var points3D = _queuedPoints[implement.Id];
            // Filters standing still. With the defaults, at 0.05 kph a fix 0.1 m from the last
            // queued point is ignored, while at 0.5 kph, or with an empty queue, it is always
            // queued.
            if (implement.Speed < jitterKph && points3D.Any())
            {
                if ((currentPoint - points3D.Last().ToPoint()).Length < jitterMeters)
                    return;
            }

            // The horizontal position is zero-calibrated, but Z is taken from the raw position.
            var point3D = currentPoint.To3D(implement.UtmPositionRaw.Z);
            points3D.Add(point3D);
            // Example with the defaults: the last flush was at (0,0) and the queue holds
            // (0.2,0,10) and (0.5,0,12). The move of 0.5 exceeds 0.4, so the callback gets
            // (0.35,0,11) and the queue is emptied.
            if ((_lastPointInPreviousBucket[implement.Id] - currentPoint).Length > separationDistance)
            {
                _lastPointInPreviousBucket[implement.Id] = currentPoint;

                var elevation = new XYZPoint();
                foreach (var p in points3D)
                {
                    elevation.X += p.X;
                    elevation.Y += p.Y;
                    elevation.Z += p.Z;
                }

                elevation.X /= points3D.Count;
                elevation.Y /= points3D.Count;
                elevation.Z /= points3D.Count;
                elevation.Tag = true;
                points3D.Clear();
                callback(elevation);
            }
        }

        /// <summary>
        /// Turns GPS fixes into logged survey points while logging is on. Fixes are queued per
        /// implement and averaged into one point each time the implement has moved more than 2 m
        /// from the last logged position. The point is then filed as an elevation, drain or
        /// boundary point, depending on the collection mode.
        /// </summary>
        internal virtual void logElevationPoint(GPSModels.GPSState implement)
        {
            if (ProjectVariables.Temp.IsLogging)
            {
                // All three target collections are checked whatever the collection mode is, so a
                // missing one stops logging in every mode.
                if (ProjectVariables.ElevationPointsBeingCollected == null ||
                    ProjectVariables.DrainsBeingCollected == null ||
                    ProjectVariables.BoundariesBeingCollected == null)
                {
                    Telemetry.Error("Tried to log a data point when there was no place to log it to.");
                    MessageBoxHelper.ShowNonblocking(
                        _(
                            "Unable to log points - something has gone wrong. Try closing the collection screen and opening it again."),
                        "");
                    return;
                }

                var minimumJitterMeters = 2;


                var point4 = implement.UtmPositionZeroCalibrated;
                var currentPoint = implement.UtmPositionZeroCalibrated.ToPoint();
                var points3D = _queuedPoints[implement.Id];
                // Near-stationary filter: below 1 kph, a fix within 0.5 m of the last queued point
                // is dropped before it can weigh on the average.
                if (implement.Speed < 1 && points3D.Any() &&
                    GeoCalcs.Distance(currentPoint, points3D.Last().ToPoint()) < .5)
                {
                    return;
                }


                // Any fix that is neither RTK fixed integer nor Terra Star C marks the whole
                // project as holding low-accuracy elevations. Nothing here sets the flag back to
                // false.
                if (implement.FixQuality != FixQuality.RTK_Fixed_Integer && implement.FixQuality != FixQuality.Terra_Star_C)
                    ProjectVariables.HasLowAccuracyElevations = true;

                points3D.Add(point4);
                // Example: if the last logged position is 1.5 m away, the fix only waits in the
                // queue; at 2.5 m the queued fixes are averaged into one point and this position
                // becomes the new reference.
                if (GeoCalcs.Distance(_lastPointInPreviousBucket[implement.Id], currentPoint) > minimumJitterMeters)
                {
                    _lastPointInPreviousBucket[implement.Id] = currentPoint;

                    var point = new XYZPoint(points3D.Average(p => p.X), points3D.Average(p => p.Y),
                        points3D.Average(p => p.Z));

                    // When sensor logging is on, Z becomes the sensor value and not the GPS
                    // height: a depth reading gives its depth in meters, and any other sensor
                    // reading gives its first value.
                    var sensorImplement = implement as GPSModels.GPSStateWithSensorData;
                    if (sensorImplement != null && ProjectVariables.IsUsingSensor)
                    {
                        var sensorData = sensorImplement.AggregateAndAverageLastSensorData(false);
                        var exports = sensorData?.ToColumns();
                        // The implement's own columns go ahead of the sensor columns in the export
                        // list.
                        exports?.InsertRange(0, sensorImplement.ToColumns());
                        point.Exports = exports;

                        if (sensorData is NmeaSDDPT depthReading)
                        {
                            point.Z = depthReading.DepthInMeters;
                        }
                        else if (sensorData is SensorReading sensorReading)
                        {
                            point.Z = sensorReading.Reading1;
                        }
                        else
                        {
                            // With no usable sensor reading the averaged fixes are thrown away and
                            // nothing is logged; the reference position has already moved, so the
                            // next point must again travel 2 m.
                            points3D.Clear();
                            return;
                        }
                    }

                    // A minimum of double.MaxValue means the range is not yet set, so it is
                    // computed from existing data before the new point is compared with it.
                    if (ProjectVariables.Temp.ElevationMin == double.MaxValue)
                        UpdateElevationRange();

                    var hasNewMinOrMax = false;
                    // Boundary points are left out so that their heights cannot widen the colour
                    // range of the elevation display.
                    if (ProjectVariables.Temp.CollectionMode != RawDataModes.Boundaries)
                    {
                        if (point.Z < ProjectVariables.Temp.ElevationMin)
                        {
                            ProjectVariables.Temp.ElevationMin = point.Z;
                            hasNewMinOrMax = true;
                        }
                        if (point.Z > ProjectVariables.Temp.ElevationMax)
                        {
                            ProjectVariables.Temp.ElevationMax = point.Z;
                            hasNewMinOrMax = true;
                        }
                    }

                    points3D.Clear();
                    // Points that would stretch the surface past its size limit are dropped after
                    // the queue is cleared, so they do not return in a later average.
                    if (!checkBoundingBox(point.ToPoint()))
                    {
                        //Don't throw telemetry here as it's a common edge case
                        if (!_hasWarnedAboutDistance)
                        {
                            // The flag is not reset in this method, so the warning appears once
                            // however many points are skipped afterwards.
                            _hasWarnedAboutDistance = true;

                            // The fix handler may not run on the UI thread, so the message box is
                            // posted to it.
                            DispatcherHelper.RunOnUIAsync(() =>
                            {
                                MessageBoxHelper.ShowNonblocking("Skipped logging data as the surface would be too large (> 10km x 10km). If you need to survey an area this large please contact support.", "");
                            });
                        }

                        return;
                    }

                    if (ApplicationSettings.BeepOnCollectionLog)
                        Beeper.Beep(4698, 200);

                    switch (ProjectVariables.Temp.CollectionMode)
                    {
                        case RawDataModes.Elevations:
                            var elevationPointsBeingCollected = ProjectVariables.ElevationPointsBeingCollected;
                            elevationPointsBeingCollected.Add(point);
                            // A new minimum or maximum changes the colour of every earlier point,
                            // so all points are recoloured and redrawn; otherwise only the new
                            // circle is drawn.
                            if (hasNewMinOrMax)
                            {
                                //New min or max detected, full redraw is in queue
                                GetElevationAsListOfCircles(elevationPointsBeingCollected, false);
                                Singleton.CommunicationsHub.RequestAllRawPointsRedraw(RawDataModes.Elevations, RawDataModes.Elevations);
                            }
                            else
                            {
                                // Names count saved points and points being collected. The new
                                // point is already in the list, so with 5 saved and 3 collected,
                                // including this one, the name is "p9".
                                var currentElevationPointsCount = ProjectVariables.CurrentElevationPoints?.Count ?? 0;
                                var shapeCircle = CreatePointShape(point,
                                    $"p{currentElevationPointsCount + elevationPointsBeingCollected.Count + 1}", STANDARDPOINTRADIUS,
                                    false);
                                Singleton.CommunicationsHub.FireOnLogElevationPoint(this, shapeCircle, RawDataModes.Elevations);
                            }
                            break;
                        case RawDataModes.DrainPaths:
                            // The first point of a collection creates a drain line named as
                            // currently being collected; later points go onto the last line in the
                            // list.
                            var drain = !ProjectVariables.DrainsBeingCollected.Any()
                                ? ProjectVariables.DrainsBeingCollected.AddR(new DrainLine()
                                {
                                    Name = _("Currently Being Collected")
                                })
                                : ProjectVariables.DrainsBeingCollected[ProjectVariables.DrainsBeingCollected.Count - 1];

                            drain.Points.Add(point);
                            if (hasNewMinOrMax)
                            {
                                //New min or max detected, full redraw is in queue
                                GetDrainPathsAsListOfCircles(ProjectVariables.DrainsBeingCollected);
                                Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.DrainPaths);
                            }
                            else
                            {
                                var shapeCircle = CreatePointShape(point,
                                    $"p{ProjectVariables.DrainsBeingCollected.Count + 1}_{drain.Points.Count + 1}",
                                    STANDARDPOINTRADIUS, false);
                                Singleton.CommunicationsHub.FireOnLogElevationPoint(this, shapeCircle, RawDataModes.DrainPaths);
                            }
                            break;
                        case RawDataModes.Boundaries:
                            // Boundaries work like drains: a new line is started only when none
                            // exist, and after that points are added to the last one.
                            var border = !ProjectVariables.BoundariesBeingCollected.Any()
                                ? ProjectVariables.BoundariesBeingCollected.AddR(new BoundaryLine()
                                {
                                    Name = _("Currently Being Collected")
                                })
                                : ProjectVariables.BoundariesBeingCollected[ProjectVariables.BoundariesBeingCollected.Count - 1];
                            border.Points.Add(point);
                            if (hasNewMinOrMax)
                            {
                                //New min or max detected, full redraw is in queue
                                GetBoundariesAsListOfCircles(ProjectVariables.BoundariesBeingCollected);
                                Singleton.CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.Boundaries);
                            }
                            else
                            {
                                // Boundary circles are passed isBoundary true, which gives them a
                                // fixed red brush instead of an elevation colour.
                                var shapeCircle = CreatePointShape(point,
                                    $"p{ProjectVariables.BoundariesBeingCollected.Count + 1}_{border.Points.Count + 1}",
                                    STANDARDPOINTRADIUS, true);
                                Singleton.CommunicationsHub.FireOnLogElevationPoint(this, shapeCircle, RawDataModes.Boundaries);
                            }
                            break;
                    }

                    // Flags the project so the next temporary save includes the point just logged.
                    ProjectVariables.Temp.HasChangedSinceLastTempSave = true;

                }
            }
        }

        /// <summary>
        /// Builds a map circle at the point's X and Y. Boundary points are red; other points take a
        /// colour from the selected continuous colour table, indexed by where Z lies between the
        /// current elevation minimum and maximum.
        /// </summary>
        public ShapeCircle CreatePointShape(XYZPoint utmPoint, string name, float radius, bool isBoundary = false)
        {

            Brush brush;
            if (isBoundary)
            {
                brush = new SolidColorBrush(Colors.Red);
            }
            else
            {
                double total = ProjectVariables.Temp.ElevationMax - ProjectVariables.Temp.ElevationMin;
                // The same index picks the red, green and blue entries, so all three channels come
                // from one table position.
                int val = BitmapHelpers.ScaledValue(utmPoint.Z, total, ProjectVariables.Temp.ElevationMin);
                brush = new SolidColorBrush(Color.FromArgb(255, (byte)ProjectVariables.Temp.SelectedContinuousColorTable.ColorTableRed[val],
                    (byte)ProjectVariables.Temp.SelectedContinuousColorTable.ColorTableGreen[val], (byte)ProjectVariables.Temp.SelectedContinuousColorTable.ColorTableBlue[val]));
            }
            // Freezing makes the brush read-only, so WPF can use it from other threads and does
            // not have to track changes to it.
            brush.Freeze();
            return new ShapeCircle(new Point(utmPoint.X, utmPoint.Y), radius, (SolidColorBrush)brush, name);
        }
    }
}
