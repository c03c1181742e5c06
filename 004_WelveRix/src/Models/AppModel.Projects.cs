/*
 * Loads a project file, installs it as the shared ProjectVariables, and checks the result against
 * the surface rasters and ApplicationSettings. It also grows the mapper bounding box as positions
 * arrive and samples rasters near a point. OpenProjectWithBusyIndicatorAsync runs OpenProject on a
 * worker thread. OpenProject calls the static LoadProject, which can ask about an autosave through
 * DispatcherHelper.RunOnUI; it then filters far-away markers, resets or resumes survey collection,
 * and warns about the zero cut/fill range. ProjectVariables, its Temp section and
 * ApplicationSettings are the state these methods read and write. ShowSaveDialog keeps the
 * dispatcher pumping through DoEvents until a save finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Views.Windows;
using ImportExportLib;
using MapLib;
using NGettext.Wpf;
using GridHelpers = MapLib.GridHelpers;
using LengthConverter = CommonLib.HelperCode.LengthConverter;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {
        #region Methods

        /// <summary>
        /// Grows Temp.BoundingBox so it holds utmPosition plus a 25-unit margin, and fires the
        /// changed event whenever the box is set. An empty box becomes a 50x50 square centred on
        /// the point. Otherwise X and Y are widened separately. For example, box (0,0,100,100) and
        /// point (150,50) give (0,0,175,100), because 150 - 0 + 25 = 175 and Y needs no change. It
        /// returns false, leaving the box as it was, when a dimension that changed would exceed
        /// 10000.
        /// </summary>
        bool checkBoundingBox(Point utmPosition)
        {
            if (ProjectVariables.Temp.BoundingBox.IsEmpty)
            {
                ProjectVariables.Temp.BoundingBox = new Rect(utmPosition.X - 25, utmPosition.Y - 25, 50, 50);
                Singleton.CommunicationsHub.FireOnMapperBoundingBoxChangedEvent(this, ProjectVariables.Temp.BoundingBox);
            }
            else
            {
                // A default Rect (0,0,0,0) is the "no growth" marker, not Rect.Empty; later steps
                // compare against new Rect() to see whether any side moved.
                var newBox = new Rect();
                if (utmPosition.X < ProjectVariables.Temp.BoundingBox.X)
                {
                    newBox = new Rect(
                        utmPosition.X - 25,
                        ProjectVariables.Temp.BoundingBox.Y,
                        ProjectVariables.Temp.BoundingBox.X - utmPosition.X + ProjectVariables.Temp.BoundingBox.Width + 25,
                        ProjectVariables.Temp.BoundingBox.Height);
                }

                if (utmPosition.X > ProjectVariables.Temp.BoundingBox.X + ProjectVariables.Temp.BoundingBox.Width)
                {
                    newBox = new Rect(
                        ProjectVariables.Temp.BoundingBox.X,
                        ProjectVariables.Temp.BoundingBox.Y,
                        utmPosition.X - ProjectVariables.Temp.BoundingBox.X + 25,
                        ProjectVariables.Temp.BoundingBox.Height);
                }


                // The Y cases build on xBox so a widening in X is not lost, but they measure the
                // vertical extent from the old box.
                var xBox = newBox != new Rect() ? newBox : ProjectVariables.Temp.BoundingBox;
                if (utmPosition.Y < ProjectVariables.Temp.BoundingBox.Y)
                {
                    newBox = new Rect(
                        xBox.X,
                        utmPosition.Y - 25,
                        xBox.Width,
                        ProjectVariables.Temp.BoundingBox.Y - utmPosition.Y + ProjectVariables.Temp.BoundingBox.Height + 25);
                }

                if (utmPosition.Y > ProjectVariables.Temp.BoundingBox.Y + ProjectVariables.Temp.BoundingBox.Height)
                {
                    newBox = new Rect(
                        xBox.X,
                        ProjectVariables.Temp.BoundingBox.Y,
                        xBox.Width,
                        utmPosition.Y - ProjectVariables.Temp.BoundingBox.Y + 25);
                }

                if (newBox != new Rect())
                {
                    // && binds tighter than ||, so a dimension over 10000 is only rejected when
                    // this call actually changed it; a box that is already large can still grow
                    // along its other axis.
                    if (newBox.Height > 10000 && newBox.Height != ProjectVariables.Temp.BoundingBox.Height ||
                        newBox.Width > 10000 && newBox.Width != ProjectVariables.Temp.BoundingBox.Width)
                    {
                        return false;
                    }
                    else
                    {
                        ProjectVariables.Temp.BoundingBox = newBox;
                        Singleton.CommunicationsHub.FireOnMapperBoundingBoxChangedEvent(this, ProjectVariables.Temp.BoundingBox);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null for a null raster or when the sample equals raster.NullValue. The bool
        /// result of NearestRasterValue is ignored, so an edge value found through the kd-tree
        /// fallback is still returned.
        /// </summary>
        public double? GetNearestRasterValue(RasterStoreFast raster, Point utmPoint)
        {
            if (raster == null)
                return null;

            // The null-conditional passes a null Temp when ProjectVariables is null, which skips
            // the crop-soil fallback and keeps only the plain quad sample.
            NearestRasterValue(ProjectVariables?.Temp, raster, utmPoint, out double value);

            if (value != raster.NullValue)
                return value;

            return null;
        }

        /// <summary>The height of the survey point the map draws nearest to <paramref name="utmPoint"/> (0 with none), for where there is no surface.</summary>
        public double GetNearestElevationPointZ(Point utmPoint) => ProjectVariables?.CurrentElevationPoints?.OrderBy(p => (p.ToPoint() - utmPoint).LengthSquared).FirstOrDefault()?.Z ?? 0;

        /// <summary>
        /// Samples the raster near utmPoint with GetRasterValueClosestQuad. Unlike the instance
        /// wrapper, it throws on a null raster. It returns true when the plain sample is final:
        /// outside the CropSoilMapping step, or when the sample is not the null value. It returns
        /// false whenever the edge fallback ran, whether or not that replaced the value.
        /// </summary>
        public static bool NearestRasterValue(TempProjectVariables temp, RasterStoreFast raster, Point utmPoint, out double value)
        {
            if (raster == null)
                throw new ArgumentNullException(nameof(raster));

            value = RasterMorphs.GetRasterValueClosestQuad(raster, utmPoint);

            if (temp is { CurrentWizardStep: LorvaLioWizardSteps.CropSoilMapping } && value == raster.NullValue)
            {
                // EdgesKdTree is searched in grid coordinates, so the UTM point is converted to a
                // grid cell first.
                var g = GridHelpers.GetGridLocation(raster.Envelope, raster.Grid, utmPoint);
                if (raster.EdgesKdTree == null)
                    throw new NullReferenceException("EdgesKdTree");

                // An empty tree leaves value at NullValue, but the method still returns false.
                if (raster.EdgesKdTree.NumberOfNodes != 0)
                {
                    var node = raster.EdgesKdTree.NearestNode(g.X, g.Y);
                    if (node?.Point != null)
                    {
                        var p2 = RasterMorphs.GridPoint2UTM(raster, (int)node.Point.X, (int)node.Point.Y);
                        // Only an edge cell within 10 UTM units of the query point supplies the
                        // value. A point farther off the surface keeps the null value.
                        if ((utmPoint - p2).Length < 10)
                        {
                            value = node.Value;
                        }
                    }
                    else
                    {
                        Telemetry.Error("Either Node was null or node.point was null", ("node", node?.ToString() ?? "null"), ("node.Point", node?.Point.ToString() ?? "null"));
                    }
                }

                return false;
            }

            return true;
        }

        private void slopeDirectionUpdated(double slopeDirection)
        {
        }

        /// <summary>
        /// When the user picks BestFitLinePitch for either direction, the primary direction is
        /// marked as manually set and the slope limit is turned off for each slot using that
        /// method.
        /// </summary>
        private void bestFitMethodChanged()
        {
            if (!_setFitsToAutoFlag) //This check ensures if user update it from auto slope, we don't alter it
                if (ProjectVariables.Temp.BestFitParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.BestFitLinePitch || ProjectVariables.Temp.BestFitParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.BestFitLinePitch)
                {
                    ProjectVariables.Temp.BestFitParameters.ManuallySetPrimaryDirection = true;

                    if (ProjectVariables.Temp.BestFitParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.BestFitLinePitch)
                        ProjectVariables.Temp.BestFitParameters.LimitPrimarySlope = false;
                    if (ProjectVariables.Temp.BestFitParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.BestFitLinePitch)
                        ProjectVariables.Temp.BestFitParameters.LimitSecondarySlope = false;
                }
        }

        /// <summary>
        /// With null or no points, zMin stays double.MaxValue and zMax stays double.MinValue, so a
        /// caller can detect that case by zMin &gt; zMax. The two checks are independent, so a
        /// single point sets both outputs.
        /// </summary>
        public static void GetMinMaxZ(IEnumerable<XYZPoint> points, out double zMin, out double zMax)
        {
            zMin = double.MaxValue;
            zMax = double.MinValue;

            foreach (var point in points ?? [])
            {
                if (point.Z > zMax)
                    zMax = point.Z;
                if (point.Z < zMin)
                    zMin = point.Z;
            }
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes. If the save is still running at that point,
        /// the loop keeps pumping UI messages through DoEvents until StillSaving clears, so callers
        /// only continue after saving.
        /// </summary>
        public void ShowSaveDialog()
        {
            var dialog = new SaveProject_Vellezo(this) { Owner = Window.GetWindow(System.Windows.Application.Current.MainWindow) };
            dialog.ShowDialog();
            while (dialog.StillSaving)
            {
                DoEvents();
            }
        }

        /// <summary>
        /// Queues ExitFrame at Background priority and then runs a nested message loop with
        /// PushFrame. Work with higher priority already waiting is processed first, and the loop
        /// ends once ExitFrame runs.
        /// </summary>
        public void DoEvents()
        {
            var frame = new DispatcherFrame();

            Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);

            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Matches the DispatcherOperationCallback signature. Setting Continue to false ends the
        /// frame pushed by DoEvents, and the return value is not used.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }

        public async Task<bool> OpenProjectWithBusyIndicatorAsync(BusyStatus busyIndicator,
            string filename, bool implicitlyLoadAutosaves = false, bool isSwapped = false)
        {
            // The busy indicator stays active until the awaited load completes, because the using
            // block only disposes after the await.
            using (busyIndicator.Start(Translation._("Loading Project")))
            {
                // OpenProject runs off the UI thread, so its dialogs go through
                // DispatcherHelper.RunOnUI rather than being shown directly.
                return await Task.Run(() => OpenProject(filename, implicitlyLoadAutosaves, isSwapped));
            }
        }

        /// <summary>
        /// Removes labels that PointLabelHelpers.IsFarAway reports as outside extent and lists each
        /// removed one by label and longitude/latitude in one alert. An empty extent, no removals
        /// or any exception returns the list passed in, and an exception is also sent to telemetry.
        /// </summary>
        public List<PointLabel> checkMarkersLocation(Rect extent, List<PointLabel> pointLabels) 
        {
            try
            {
                if (extent.IsEmpty)
                {
                    return pointLabels;
                }

                List<PointLabel> removedMarkers = new List<PointLabel>();

                removedMarkers = pointLabels.Where(p => PointLabelHelpers.IsFarAway(extent, p)).ToList();

                if (removedMarkers.Any())
                {
                    List<string> removedMarkersList = new List<string>();

                    foreach (var item in removedMarkers)
                    {
                        // Positions are stored in UTM, so they are converted using the project's
                        // zone and hemisphere for the user-facing coordinates.
                        var locationInLL = CoordsConvert.ConvertUtmToLl(item.Position, ProjectVariables.UtmZone, ProjectVariables.UtmNS);

                        removedMarkersList.Add(Translation._("{0}(Longitude:{1:N3},Latitude:{2:N3})", item.Label, locationInLL.X, locationInLL.Y));
                    }

                    MessageBoxHelper.Show(Translation._("We had to remove markers({0}) as they were too far from the surface.", removedMarkersList.Count) + Environment.NewLine + string.Join(Environment.NewLine, removedMarkersList), Translation._("Alert"));

                    return pointLabels.Except(removedMarkers).ToList();
                }
                else
                {
                    return pointLabels;
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                return pointLabels;
            }
        }

        /// <summary>
        /// Returns false only when LoadProject yields null, which leaves the current
        /// ProjectVariables untouched. On success the loaded project becomes ProjectVariables, and
        /// labels, mode, collection state and log file are then set up against it.
        /// </summary>
        public bool OpenProject(string filename, bool implicitlyLoadAutosaves = false, bool isSwapped = false)
        {
            var returnFlag = false;
            var proj = LoadProject(filename, implicitlyLoadAutosaves);

            if (proj != null)
            {
                ProjectVariables = proj;

                // The extent for the marker check is the envelope of the first current surface
                // raster. Without one, the saved Temp.BoundingBox from collection is used.
                var existingRaster = ProjectVariables.SurfaceRasterStoresHistory?.Current?
                    .FirstOrDefault().Value;

                var extent = existingRaster?.Envelope ?? ProjectVariables.Temp.BoundingBox;

                if (!extent.IsEmpty && ProjectVariables.PointLabels.Any())
                {
                    proj.PointLabels = checkMarkersLocation(extent, proj.PointLabels.ToList()).ToObservable();
                }

                ProjectVariables.Temp.ProjectFilename = filename;

                // We will always load it in normal maper so change it to that mode
                ProjectVariables.Temp.LorvaLioMode = LorvaLioModes.NormalMapperMode;

                // Survey collection is resumed only if some collected list holds data with its
                // changed flag set, collection is permitted, and the project is not already at
                // CollectEquipmentSetup.
                if (((ProjectVariables.DrainsBeingCollected?.Any() ?? false) && ProjectVariables.DrainsBeingCollectedHasChanged == true ||
                     (ProjectVariables.ElevationPointsBeingCollected?.Any() ?? false) && ProjectVariables.ElevationPointsBeingCollectedHasChanged == true ||
                    (ProjectVariables.BoundariesBeingCollected?.Any() ?? false) && ProjectVariables.BoundariesBeingCollectedHasChanged == true) &&
                    Permissions.IsCollectionEnabled == Permission.Enabled &&
                    (Instance.ProjectVariables.Temp.CurrentWizardStep != LorvaLioWizardSteps.CollectEquipmentSetup))
                {
                    Action action = () =>
                    {
                        MessageBoxHelper.Show(Translation._("It looks like you were working with survey data. We will take you to the collection step so you can resume."), Translation._("Restore Data"));

                        Singleton.CommunicationsHub.RequestMapperWindowShow(LorvaLioWizardSteps.CollectEquipmentSetup);
                    };

                    // The prompt and window request are sent to the UI thread at Send priority
                    // because this method may run on a worker thread.
                    DispatcherHelper.RunOnUI(action, DispatcherPriority.Send);
                }
                else
                {
                    // Unsaved collected lists are cleared unless the project was swapped in while
                    // already at a collection step, in which case they are kept.
                    if (!(isSwapped && (Instance.ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.CollectEquipmentSetup || Instance.ProjectVariables.Temp.CurrentWizardStep == LorvaLioWizardSteps.CollectCropMap)))
                    {
                        ProjectVariables.ElevationPointsBeingCollected = null;
                        ProjectVariables.DrainsBeingCollected = null;
                        ProjectVariables.BoundariesBeingCollected = null;
                    }
                }

                zeroCutFillRangeSanityCheck();

                // The diagnostics log is renamed after the project file, without its extension.
                CommonLib.HelperCode.IO.DiagnosticsLogger.NewLogFileName(Path.GetFileNameWithoutExtension(filename), isSwapped);
                // Cleared after the checks above so that changes made while loading do not mark
                // the project as unsaved.
                ProjectVariables.Temp.HasChanged = false;

                returnFlag = true;

                // Copies the project's ZeroCutFillRange into ApplicationSettings and saves
                // settings, but only when the project's value is not 0.02 and the current setting
                // is not the default.
                if (proj.ZeroCutFillRange != 0.02 &&
                    ApplicationSettings.ZeroCutFillRange != LorvaLioSettings.DefaultZeroCutFillRange)
                {
                    ApplicationSettings.ZeroCutFillRange = ProjectVariables.ZeroCutFillRange;
                    SaveSettings();
                }
            }

            return returnFlag;
        }

        /// <summary>
        /// Warns when the configured zero cut/fill range is large compared with the cut/fill map's
        /// actual values. For example, min -0.05 and max 0.03 give a largest magnitude of 0.05, and
        /// 0.8 * 0.05 = 0.04, so a setting of 0.06 or more triggers the alert. A map whose values
        /// are all zero is skipped.
        /// </summary>
        private void zeroCutFillRangeSanityCheck()
        {
            var raster = ProjectVariables.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.CutFillMap);
            if (raster != null)
            {
                double actualMin = raster.ZStatistics.Minimum;
                double actualMax = raster.ZStatistics.Maximum;
                double actualMaxRange = Math.Max(Math.Abs(actualMin), Math.Abs(actualMax));

                if (actualMaxRange != 0 && actualMaxRange * 0.8 <= ApplicationSettings.ZeroCutFillRange - 0.02)
                {
                    DispatcherHelper.RunOnUI(() =>
                    {
                        // The setting is shown doubled, as the full width of the band.
                        var configuredRange = LengthConverter.MetersTo((ApplicationSettings.ZeroCutFillRange) * 2, decimalPlaces: 3, showUnits: true);
                        var actualRange = Translation._("{0} to {1}", LengthConverter.MetersTo(actualMin, decimalPlaces: 3, showUnits: true),
                                LengthConverter.MetersTo(actualMax, decimalPlaces: 3, showUnits: true));
                        MessageBoxHelper.Show(Translation._("Your Zero cut/fill range is quite big compared to your cut/fill range, which prevents the cut/fill map from being shown correctly.")
                            + Environment.NewLine + Translation._("We recommend you reduce the value in settings.")
                            + Environment.NewLine + Translation._("Zero cut/fill range in settings: ")
                            + configuredRange
                            + Environment.NewLine + Translation._("Actual cut/fill range: ") + actualRange
                            , Translation._("Alert"));
                    }, DispatcherPriority.Send);
                }
            }
        }

        /// <summary>
        /// Static, so it leaves AppModel state alone. It returns null, after telling the user or
        /// tracking the failure, for the unsupported extension, a missing file, a cancelled prompt
        /// or any load exception.
        /// </summary>
        public static LorvaLioProjectVariablesV2 LoadProject(string filename, bool implicitlyLoadAutosaves = false)
        {
            if (filename.EndsWith(".LorvaLioProject", StringComparison.InvariantCultureIgnoreCase))
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Sorry, this format is no longer supported. Contact support for conversion advice."));
                Telemetry.Info("Tried to load .LorvaLioProject");
                return null;
            }
            using (var tracker = Telemetry.TrackFunction("Opening Project", ("filename", filename)))
            {
                LorvaLioProjectVariablesV2 loadedProject = null;
                try
                {
                    if (!File.Exists(filename))
                    {
                        tracker.Success = false;
                        tracker.AddParameter("Error", "File not found");
                    }
                    else
                    {
                        // This gives the user an option to load the autosave(but only if there is any)

                        if (File.Exists(filename + ".backup"))
                        {
                            string autoSaveText = Translation._("An autosave of this project has been found ")
                                + "(" + Translation._("saved at ") + File.GetLastWriteTime(filename + ".backup").ToString("g") + ")."
                                + Environment.NewLine
                                + Translation._("Would you like to load it?");

                            if (File.GetLastWriteTime(filename + ".backup") < File.GetLastWriteTime(filename))
                            {
                                autoSaveText += Environment.NewLine + Translation._("WARNING: The autosave is older than the save file.");
                            }
                            else
                            {
                                autoSaveText += Environment.NewLine + Translation._("The autosave is newer than the save file.");
                            }

                            // With implicitlyLoadAutosaves the backup is loaded without asking.
                            // Otherwise the user's answer picks the backup on Yes and the main
                            // file on any other answer except Cancel.
                            if (implicitlyLoadAutosaves)
                            {
                                filename += ".backup";
                            }
                            else
                            {
                                // The prompt is marshalled to the UI thread because this method
                                // runs on the worker thread started by
                                // OpenProjectWithBusyIndicatorAsync.
                                var messageBoxResult = DispatcherHelper.RunOnUI(() =>
                                {
                                    return MessageBoxHelper.Show(autoSaveText,
                                        Translation._("Lookee here..."), MessageBoxButton.YesNo);
                                });

                                if (messageBoxResult == MessageBoxResult.Yes)
                                {
                                    filename += ".backup";
                                }
                                else if (messageBoxResult == MessageBoxResult.Cancel)
                                {
                                    return null; //If user cancel, we load nothing.
                                }
                            }
                        }

                        // filename may now end in ".backup". It is only used locally here, so
                        // OpenProject still records the caller's original path as ProjectFilename.
                        loadedProject = LorvaLioProjectVariablesV2.Load(filename);
                    }

                }
                catch (IOException e)
                {
                    // IOException shows only the message and is not sent to telemetry. The two
                    // handlers below also track the exception.
                    MessageBoxHelper.ShowNonblocking(Translation._("Error reading project:") + Environment.NewLine + e.Message);
                }
                catch (FormatException e)
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("Error reading project:") + Environment.NewLine + Translation._("This project has wrong data format."));
                    Telemetry.TrackException(e);
                }
                catch (Exception e)
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("Error reading project:") + Environment.NewLine + e.Message);
                    Telemetry.TrackException(e);
                }

                if (loadedProject == null)
                {
                    tracker.Success = false;
                    return null;
                }
                else
                {
                    // A freshly loaded project starts unmodified, whichever file it came from.
                    loadedProject.Temp.HasChanged = false;
                    if (loadedProject.SurfaceRasterStoresHistory.Current?.Count >= 1)
                    {
                        var r = loadedProject.SurfaceRasterStoresHistory.Current.First().Value;
                        var ll = CoordsConvert.ConvertUtmToLl(new Point(r.Envelope.X, r.Envelope.Y), r.UTMZone + r.UTMNS);
                    }
                    loadedProject.trySetTelemetryLocation();
                    return loadedProject;
                }
            }
        }

        /// <summary>
        /// Applies a project to the shared state. A null project is replaced by a new one built
        /// from ApplicationSettings, with PolyRegions cleared. Otherwise missing grower and farm
        /// are filled from the last-used settings. PolyRegions are copied into a new collection on
        /// the current ProjectVariables, and the project's grower, farm and field become the new
        /// last-used values.
        /// </summary>
        private void setup(LorvaLioProjectVariablesV2 projectVariables)
        {
            if (projectVariables == null)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Your loaded project was corrupt or deficient in some way. An empty project has been created..."));
                ProjectVariables.Temp.ProjectFilename = string.Empty;
                projectVariables = CreateNewProjectVariablesFromSettings(ApplicationSettings);
                ProjectVariables = projectVariables;
                ProjectVariables.PolyRegions = null;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(projectVariables.SelectedGrower))
                {
                    projectVariables.SelectedGrower = ApplicationSettings.LastGrower;
                }

                if (string.IsNullOrWhiteSpace(projectVariables.SelectedFarm))
                {
                    projectVariables.SelectedFarm = ApplicationSettings.LastFarm;
                }

                ProjectVariables.PolyRegions = new ObservableCollection<PolyRegion>(projectVariables.PolyRegions?.ToList() ?? new List<PolyRegion>());
                ApplicationSettings.LastGrower = projectVariables.SelectedGrower;
                ApplicationSettings.LastFarm = projectVariables.SelectedFarm;
                ApplicationSettings.LastField = projectVariables.SelectedField;
            }
        }

        #endregion

    }
}
