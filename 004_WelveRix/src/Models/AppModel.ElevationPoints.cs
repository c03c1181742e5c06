/*
 * Works on the project's elevation data: it derives a surfacing search radius from the collected
 * points on a background task, merges points from different sources, and copies raster layers
 * between the surface history and the poly regions. It also installs a finished surfacing result,
 * turns points into coloured circles for drawing, edits or deletes the selected points, and fits a
 * best-fit plane to the design surface. All state is shared through ProjectVariables and
 * ProjectVariables.Temp. The cached ElevationMin/ElevationMax there drive point colouring, and
 * double.MaxValue in ElevationMin means the range has not been computed. Point edits clear the
 * selection, refresh that range and request a redraw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WelveRix.Helpers;
using ImportExportLib.TCISaveFormat;
using CommonLib.HelperCode;
using MapLib;
using WelveRix.Singleton;
using CommonLib;
using Shapes;
using SurfaceLib.HelperCode;
using static NGettext.Wpf.Translation;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {
        #region Public Methods

        /// <summary>
        /// Returns true at once when a usable distance is already set, unless a recalculation is
        /// forced. Otherwise it computes a new distance on the thread pool and returns false if the
        /// run is cancelled or throws.
        /// </summary>
        public async Task<bool> AutoSetSurfaceSearchRadiusAsync(bool forceRecalc = false)
        {
            // A NaN distance or one equal to the default counts as unset, so either of those
            // always leads to a recalculation.
            if (!forceRecalc && !double.IsNaN(ProjectVariables.SurfacingSearchDistanceElevation)
                && ProjectVariables.SurfacingSearchDistanceElevation!=LorvaLioProjectVariablesV2_JustWhatsSerialised.DEFAULT_SURFACING_SEARCH_DISTANCE)
            {
                return true;
            }

            using (BusyIndicationStatus.Start(_("Calculating search radius."), true))
            {
                // The default is written before any work starts, so a cancelled, failed or skipped
                // calculation leaves the default in place, as the cancel message promises.
                ProjectVariables.SurfacingSearchDistanceElevation= LorvaLioProjectVariablesV2_JustWhatsSerialised.DEFAULT_SURFACING_SEARCH_DISTANCE;
                // The drains distance changes only for a wide enough implement: with a pixel size
                // of 1, a width of 4 gives 12, while a width of 2 leaves the value as it is.
                if (ApplicationSettings.Implement.Implement1Width >= ApplicationSettings.SurfacePixelSize * 3)
                {
                    ProjectVariables.SurfacingSearchDistanceDrains = 3 * ApplicationSettings.Implement.Implement1Width;
                }

                // The collection reference is read here, before the background task starts, and
                // the task works on that reference.
                ObservableCollection<XYZPoint> points = ProjectVariables.ElevationList;
                // On cancellation the busy text switches to the fallback message and the cancel
                // button is disabled, because the default value is already stored.
                BusyIndicationStatus.CancellationToken.Register(()=>
                {
                    BusyIndicationStatus.BusyIndicatorText=_("Calculating search radius canceled. Will use default.");
                    BusyIndicationStatus.AllowCancel=false;
                });

                return await Task.Run(() =>
                                      {
                                          try
                                          {
                                              // With three or fewer points nothing is computed and
                                              // the default distance stays.
                                              if (points != null && points.Count > 3)
                                              {
                                                  double maxHalfAdjacent = SwathWidthAnalyser.GetSwathWidth(points, BusyIndicationStatus.ProgressChangedEventHandler, BusyIndicationStatus.CancellationToken);
                                                  // The search distance is twice the largest half
                                                  // spacing found, so 7.5 gives 15.
                                                  ProjectVariables.SurfacingSearchDistanceElevation=2 * maxHalfAdjacent;
                                              }

                                              // Reports success whenever the run was not
                                              // cancelled, including the case where too few points
                                              // meant nothing was computed.
                                              return !BusyIndicationStatus.IsCancelled;
                                          }
                                          catch (OperationCanceledException)
                                          {
                                              // A cancellation thrown from inside the analyser is
                                              // treated like a cancel: false, and nothing is
                                              // logged.
                                              return false;
                                          }
                                          catch (Exception e)
                                          {
                                              // Any other error is sent to telemetry and reported
                                              // as failure, leaving the default distance set.
                                              Telemetry.TrackException(e);
                                              return false;
                                          }
                                      });
            }
        }

        /// <summary>
        /// Builds a new list from the current elevation points and appends the non-NaN points of
        /// driven drains only. Elevation points themselves are not filtered for NaN, and the
        /// XYZPoint objects are shared with their sources rather than copied.
        /// </summary>
        public IEnumerable<XYZPoint> GetCombinedElevationPoints()
        {
            List<XYZPoint> elevatonsPoints = ProjectVariables.CurrentElevationPoints?.ToList() ?? new List<XYZPoint>();


            IEnumerable<DrainLine> drains = ProjectVariables.CurrentDrains;
            foreach (DrainLine drain in drains ?? Enumerable.Empty<DrainLine>())
            {
                if (drain.IsDrivenDrain)
                {
                    IEnumerable<XYZPoint> points = drain?.RealPoints ?? Enumerable.Empty<XYZPoint>();
                    foreach (XYZPoint point in points)
                    {
                        if (!double.IsNaN(point.Z))
                        {
                            elevatonsPoints.Add(point);
                        }
                    }
                }
            }

            return elevatonsPoints;
        }

        /// <summary>
        /// This function deliberately makes the multi-level raster store a copy.  These should never have connections
        /// when needing to modify one of the surrogates rather than overwriting of all.
        /// </summary>
        /// <returns>false if there are no regions to copy.</returns>
        public bool CopyRasterStoresToRegions()
        {
            // Result is true only when at least one region received stores. A null region list, a
            // missing primary layer or an empty region list all give false.
            bool changedSomething = false;
            if (ProjectVariables?.PolyRegions == null || ProjectVariables?.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.Primary) == null)
            {
                return changedSomething;
            }

            RasterStoreFast original = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Primary];
            // Without a Design layer, the regions' outputs are taken from the primary store.
            RasterStoreFast design = ProjectVariables?.SurfaceRasterStoresHistory?.Current?.GetValueIfExist(SurfaceLayerTypesV2.Design) ?? original;
            foreach (PolyRegion region in ProjectVariables?.PolyRegions ?? Enumerable.Empty<PolyRegion>())
            {
                // Every region's source gets the primary layer and its output gets the design
                // layer, so all regions start from the same project-wide surfaces.
                RasterMorphs.ReplaceRasterStores(region.SourceRaster, original, true);
                RasterMorphs.ReplaceRasterStores(region.OutputRaster, design, true);
                changedSomething = true;
            }

            return changedSomething;
        }

        /// <summary>
        /// This function deliberately makes the multi-level raster ProjectVariables.TodayRasterStores[SurfaceLayerTypesV2.Design] a copy.  These should never have connections.
        /// </summary>
        /// <returns>false if there are no regions to copy.</returns>
        public bool CopyRegionsToRasterStores()
        {
            // A null or empty region list gives false and leaves the design layer untouched.
            if (ProjectVariables?.PolyRegions == null || !ProjectVariables.PolyRegions.Any())
            {
                return false;
            }

            RasterStoreFast designRasterStore = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Design];
            // The regions are merged over the design layer's envelope. Only the resulting grid and
            // the layer name are moved into the existing design store, so that store object stays
            // the same.
            RasterStoreFast mergedRegion = ProjectVariables.PolyRegions?.Merge(designRasterStore.Envelope);
            designRasterStore.RasterName = TCI.LayerNames[SurfaceLayerTypesV2.Design];
            designRasterStore.Grid = mergedRegion.Grid;
            return true;
        }

        /// <summary>
        /// Completes a surfacing run. Poly regions are dropped first in every case, and the
        /// in-progress flag is cleared on each path through the method.
        /// </summary>
        private async Task finishUpSurfacing(int kernelWidth, RasterStoreFast rasterStore, ProgressChangedEventHandler progressChanged)
        {
            ProjectVariables.PolyRegions=null;
            if (rasterStore is null)
            {
                // A null result empties the current history entry, leaving no surface layers, and
                // marks the cloned store as changed.
                if (ProjectVariables.SurfaceRasterStoresHistory.Current != null)
                {
                    ProjectVariables.SurfaceRasterStoresHistory.Current.Clear();
                    ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();
                }

                ProjectVariables.Temp.HasChangedClonedRasterStore=true;
                _surfacingInProgress=false;
                return;
            }
            else
            {
                // Progress runs through 25, 50, 60, 70, 80 and 100 as each stage finishes.
                progressChanged(this, new ProgressChangedEventArgs(25, null));
                // Cromulenting runs on the thread pool so the caller's thread stays free.
                await Task.Run(() => rasterStore.Cromulenting(1));
                progressChanged(this, new ProgressChangedEventArgs(50, null));
                double[,] debug = rasterStore.Grid;
                // A null grid is handled in the else branch, which empties the current entry
                // inside a transaction.
                if (debug != null)
                {
                    rasterStore.Grid = debug;
                    // An empty history gets a fresh layer dictionary pushed, so that Current
                    // exists before it is written.
                    if (ProjectVariables.SurfaceRasterStoresHistory.Count <= 0)
                    {
                        ProjectVariables.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>());
                    }

                    // The Clear also removes any older layers such as cut/fill zones. Primary and
                    // Design are then set to the same store instance, and
                    // ResetCurrentDesignIfNeeded later replaces Design with a deep copy.
                    ProjectVariables.SurfaceRasterStoresHistory.Current.BeginTransaction();
                    ProjectVariables.SurfaceRasterStoresHistory.Current.Clear();
                    ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Primary] = rasterStore;
                    ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Design] = rasterStore;
                    progressChanged(this, new ProgressChangedEventArgs(60, null));
                    await Task.Run(() =>
                                   {
                                       // Cut/fill is computed off the calling thread and must
                                       // finish before the stats below read its results.
                                       WelveRix.Helpers.CutFill.Calculate(this, null, true);
                                   });

                    progressChanged(this, new ProgressChangedEventArgs(70, null));
                    DesignStatsCalculator.GenerateAndLogStats(this, null);
                    progressChanged(this, new ProgressChangedEventArgs(80, null));
                    // The transaction closes only after cut/fill and stats have run, so all layer
                    // changes land together.
                    ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();

                    ProjectVariables.Temp.HasChangedClonedRasterStore=true;
                    progressChanged(this, new ProgressChangedEventArgs(100, null));
                }
                else if (ProjectVariables.SurfaceRasterStoresHistory?.Current != null)
                {
                    ProjectVariables.SurfaceRasterStoresHistory.Current.BeginTransaction();
                    ProjectVariables.SurfaceRasterStoresHistory.Current.Clear();
                    ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();
                }
            }

            _surfacingInProgress=false;
        }

        /// <summary>
        /// Returns one circle per point. Colours come from the point's Z within the cached
        /// elevation range, looked up in the selected continuous colour table, or plain red in
        /// boundary mode. A null input gives an empty list.
        /// </summary>
        public IEnumerable<ShapeCircle> GetElevationAsListOfCircles(IEnumerable<XYZPoint> elevations, bool boundary = false)
        {
            List<ShapeCircle> listOfShapes = new List<ShapeCircle>();
            if (elevations == null)
            {
                return listOfShapes;
            }

            double elevationMin = ProjectVariables.Temp.ElevationMin;
            double elevationMax = ProjectVariables.Temp.ElevationMax;
            // A minimum of double.MaxValue means the range was never computed, or no points
            // existed when it was. Without a range, elevation colouring returns nothing, while
            // boundary mode goes on because it does not need colours.
            if (Math.Abs(elevationMin - double.MaxValue) < 0.001)
            {
                UpdateElevationRange();
                elevationMin = ProjectVariables.Temp.ElevationMin;
                elevationMax = ProjectVariables.Temp.ElevationMax;
                if (Math.Abs(elevationMin - double.MaxValue) < 0.001 && !boundary)
                {
                    return listOfShapes;
                }
            }

            double range = elevationMax - elevationMin;
            int ki = 0;

            var selectedContinuousColorTables = ProjectVariables.Temp.SelectedContinuousColorTable;
            foreach (XYZPoint p in elevations)
            {
                SolidColorBrush brush;
                if (!boundary)
                {
                    // An index outside the colour table means the cached range is stale. The range
                    // is rebuilt from the current project points, and the index is clamped, so a
                    // value past the end becomes the last table entry.
                    int colorIndex = BitmapHelpers.ScaledValue(p.Z, range, elevationMin);
                    if (colorIndex < 0 || colorIndex > selectedContinuousColorTables.ColorTableRed.Length - 1)
                    {
                        // This rebuild reads the project's current elevations and drains, not the
                        // points passed in, so passed-in points outside that range still end up
                        // clamped.
                        UpdateElevationRange();
                        elevationMin = ProjectVariables.Temp.ElevationMin;
                        elevationMax = ProjectVariables.Temp.ElevationMax;
                        range = elevationMax - elevationMin;
                        colorIndex = Math.Max(0, Math.Min(selectedContinuousColorTables.ColorTableRed.Length - 1, BitmapHelpers.ScaledValue(p.Z, range, elevationMin)));
                    }

                    brush = new SolidColorBrush(Color.FromArgb(255,
                                                               (byte)selectedContinuousColorTables.ColorTableRed[colorIndex],
                                                               (byte)selectedContinuousColorTables.ColorTableGreen[colorIndex],
                                                               (byte)selectedContinuousColorTables.ColorTableBlue[colorIndex]));
                }
                else
                {
                    brush=new SolidColorBrush(Colors.Red);
                }

                // Circles are named p0, p1, and so on in input order.
                listOfShapes.Add(new ShapeCircle(new Point(p.X, p.Y), STANDARDPOINTRADIUS, brush, "p" + ki++));
            }

            return listOfShapes;
        }


        /// <summary>
        /// Drains here include all points of every drain, autodrains and undriven drains too,
        /// unlike GetCombinedElevationPoints. With no points at all, the sentinel MaxValue/MinValue
        /// pair is stored.
        /// </summary>
        public void UpdateElevationRange()
        {
            List<List<XYZPoint>> elevations = new List<List<XYZPoint>>();
            if (ProjectVariables.CurrentElevationPoints!=null)
            {
                elevations.Add(ProjectVariables.CurrentElevationPoints.ToList());
            }

            if (ProjectVariables.CurrentDrains!=null)
            {
                elevations.AddRange(ProjectVariables.CurrentDrains.Select(d => d.RealPoints.ToList()));
            }

            GetMinMaxZ(out double min, out double max, elevations);
            ProjectVariables.Temp.ElevationMin = min;
            ProjectVariables.Temp.ElevationMax = max;
        }

        /// <summary>
        /// Starts from double.MaxValue and double.MinValue, so an empty or null input leaves them
        /// unchanged. Null inner lists are skipped, and NaN Z values are ignored because every
        /// comparison with NaN is false. For Z values 3, 1 and 5 the result is min 1, max 5.
        /// </summary>
        public static void GetMinMaxZ(out double minZ, out double maxZ, List<List<XYZPoint>> pointsLists)
        {
            minZ = double.MaxValue;
            maxZ = double.MinValue;
            foreach (List<XYZPoint> points in pointsLists ?? Enumerable.Empty<List<XYZPoint>>())
            {
                if (points == null)
                {
                    continue;
                }

                foreach (XYZPoint point in points)
                {
                    if (point.Z < minZ)
                    {
                        minZ = point.Z;
                    }

                    if (point.Z > maxZ)
                    {
                        maxZ = point.Z;
                    }
                }
            }
        }

        /// <summary>
        /// Flattens all boundary points into one list and draws them in red. Boundaries without
        /// points contribute nothing.
        /// </summary>
        public IEnumerable<ShapeCircle> GetBoundariesAsListOfCircles(ObservableCollection<BoundaryLine> boundaries = null)
        {
            if (boundaries == null)
            {
                boundaries = ProjectVariables.CurrentBoundaries;
            }

            return GetElevationAsListOfCircles(boundaries?.SelectMany(d => d.Points ?? new ObservableCollection<XYZPoint>())?.ToList() ?? new List<XYZPoint>(), true);
        }

        /// <summary>
        /// Autodrains are left out, and the remaining drain points are coloured by elevation.
        /// </summary>
        public IEnumerable<ShapeCircle> GetDrainPathsAsListOfCircles(ObservableCollection<DrainLine> drains = null)
        {
            if (drains == null)
            {
                drains = ProjectVariables.CurrentDrains;
            }

            return GetElevationAsListOfCircles(drains?.Where(d=>!d.IsAutodrain)?.SelectMany(d => d.RealPoints ?? new List<XYZPoint>())?.ToList() ?? new List<XYZPoint>(), false);
        }

        /// <summary>
        /// Selected points are drawn as semi-transparent black circles (alpha 155) with the
        /// standard radius, named like the other circles.
        /// </summary>
        public List<ShapeCircle> GetSelectedElevationsAsListOfCircles()
        {
            List<XYZPoint> points = ProjectVariables.Temp.SelectedElevationList;
            List<ShapeCircle> shapes = new List<ShapeCircle>(points.Count);
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(155, 0, 0, 0));
            int ki = 0;
            foreach (XYZPoint p in points)
            {
                shapes.Add(new ShapeCircle(new Point(p.X, p.Y), STANDARDPOINTRADIUS, brush, "p" + ki++));
            }

            return shapes;
        }

        /// <summary>
        /// Picks which point set edits apply to. In the New and Collect steps it uses the chosen
        /// collection mode. In the Design step it uses drain paths only for surface-drain designs.
        /// Every other case uses elevations.
        /// </summary>
        public RawDataModes GetPointsMode()
        {
            return ProjectVariables.Temp.CurrentWizardStep switch
                   {
                       LorvaLioWizardSteps.New or LorvaLioWizardSteps.Collect => ProjectVariables.Temp.CollectionMode,
                       LorvaLioWizardSteps.Design when ProjectVariables.Temp.CurrentDesignType==LorvaLioDesignTypes.SurfaceDrains => RawDataModes.DrainPaths,
                       _ => RawDataModes.Elevations,
                   };
        }

        /// <summary>
        /// A NaN or zero height returns false and keeps the selection. Otherwise each selected
        /// point is raised in place, so the change shows wherever that point object is referenced.
        /// </summary>
        public bool modifySelectedElevationHeight(double height)
        {
            if (double.IsNaN(height) || height == 0)
            {
                return false;
            }

            bool changedSomeSelectedPoints = false;
            foreach (var v in ProjectVariables.Temp.SelectedElevationList)
            {
                v.Z+=height;
                changedSomeSelectedPoints=true;
            }

            // The selection is cleared even when it was already empty, and the range update and
            // redraw happen only if a point actually moved.
            ProjectVariables.Temp.SelectedElevationList.Clear();
            if (changedSomeSelectedPoints)
            {
                UpdateElevationRange();
                CommunicationsHub.RequestAllRawPointsRedraw(this, RawDataModes.All);
            }

            return changedSomeSelectedPoints;
        }

        /// <summary>
        /// Removes the selected points from the collection that matches the current points mode.
        /// Any other mode removes nothing but still clears the selection.
        /// </summary>
        public void DeleteSelectedSurveyPoints()
        {
            bool changedSomeStuff = false;
            RawDataModes pointsMode = GetPointsMode();
            switch (pointsMode)
            {
                case RawDataModes.Elevations:
                    foreach (var v in ProjectVariables.Temp.SelectedElevationList)
                    {
                        changedSomeStuff|=ProjectVariables.ElevationPointsBeingCollected.Remove(v);
                    }

                    break;
                case RawDataModes.DrainPaths:
                    // The loop runs over a copy so that drains can be removed from CurrentDrains
                    // while looping. A drain with no real points left is dropped.
                    foreach (var v in ProjectVariables.CurrentDrains.ToList())
                    {
                        foreach (var v2 in ProjectVariables.Temp.SelectedElevationList)
                        {
                            changedSomeStuff|=v.Points.Remove(v2);
                        }

                        if (!v.RealPoints.Any())
                        {
                            ProjectVariables.CurrentDrains.Remove(v);
                        }
                    }

                    break;
                case RawDataModes.Boundaries:
                    foreach (var v in ProjectVariables.CurrentBoundaries.ToList())
                    {
                        foreach (var v2 in ProjectVariables.Temp.SelectedElevationList)
                        {
                            changedSomeStuff|=v.Points.Remove(v2);
                        }

                        // Removing a point can break a closed ring, so the first point is appended
                        // again. For A,B,C,D,A, deleting A removes only the first A, giving
                        // B,C,D,A, which is then closed to B,C,D,A,B.
                        if (v.Points.Count>0 && !v.Points.First().Equals(v.Points.Last()))
                        {
                            v.Points.Add(v.Points.First());
                        }

                        // Fewer than four points, that is fewer than three corners plus the
                        // closing point, is not an area, so the boundary is removed. For A,B,C,A,
                        // deleting B leaves A,C,A, which is removed.
                        if (v.Points.ToList().Count < 4)
                        {
                            ProjectVariables.CurrentBoundaries.Remove(v);
                        }
                    }

                    break;
            }

            // A new empty list replaces the selection, and the redraw is requested only for the
            // mode that was edited.
            ProjectVariables.Temp.SelectedElevationList = new List<XYZPoint>();
            if (changedSomeStuff)
            {
                UpdateElevationRange();
                CommunicationsHub.RequestAllRawPointsRedraw(this, pointsMode);
            }
        }

        /// <summary>
        /// When the design surface is not in use, the design is reset to a deep copy of its source.
        /// This is the whole-project primary layer, or the selected region's source raster, so
        /// later edits to the design cannot change the source.
        /// </summary>
        public void ResetCurrentDesignIfNeeded()
        {
            if (ProjectVariables.Temp.UseDesignSurface)
            {
                return;
            }

            if (ProjectVariables.Temp.SelectedRegion is null)
            {
                ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Design] = ProjectVariables.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.Primary).DeepCopyBySerializing();
            }
            else
            {
                ProjectVariables.Temp.SelectedRegion.OutputRaster = ProjectVariables.Temp.SelectedRegion.SourceRaster.DeepCopyBySerializing();
            }
        }

        /// <summary>
        /// Fits a plane inside a transaction on the current history entry. Design data is reset
        /// first and stale cut/fill zone layers are removed. Only a GridSizeException is caught
        /// here, and any other exception goes to the caller.
        /// </summary>
        public void ApplyBestFit()
        {
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                ProjectVariables.SurfaceRasterStoresHistory.Current.BeginTransaction();
                ResetCurrentDesignIfNeeded();
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.CutFillZonesPrimary);
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.CutFillZones);
                PolyRegion selectedRegion = ProjectVariables.Temp.SelectedRegion;
                RasterStoreFast rasterStore;
                PlaneOfBestFitParameters bfp;
                double percentSlope = 0;
                if (selectedRegion == null)
                {
                    bfp = ProjectVariables.Temp.BestFitParameters;
                    rasterStore = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Design];
                    // For the whole project, the design grid must match the primary grid in size.
                    // A mismatch raises GridSizeException, which shows the message below.
                    rasterStore.Grid.VerifyGridSizes(ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Primary].Grid);
                }
                else
                {
                    bfp = selectedRegion.BestFitParameters;
                    // The region takes the project's cut/fill ratio and import volume before
                    // fitting, so the fit uses current project targets.
                    selectedRegion.CutFillRatio=ProjectVariables.CutFillRatio;
                    selectedRegion.ImportVolume=ProjectVariables.ImportVolume;
                    rasterStore=selectedRegion.OutputRaster;
                }

                // The zone spans the raster's full Z range, from its minimum to its maximum.
                BitArray zone = rasterStore.Grid.CreateSingleZone(rasterStore.ZStatistics.Minimum, rasterStore.ZStatistics.Maximum);

                // The choice between the automatic and directional fit reads the project-level
                // parameters, even when a region's parameters are used for the fit.
                if (!ProjectVariables.Temp.BestFitParameters.ManuallySetPrimaryDirection)
                {
                    createPlaneOfBestFitAsync(rasterStore, zone, stopwatch);
                }
                else
                {
                    createDirectionalPlaneOfBestFit(rasterStore,
                                                    zone,
                                                    bfp.SlopeDirection,
                                                    bfp.PrimaryBestFitMethod,
                                                    bfp.SecondaryBestFitMethod,
                                                    bfp.PrimaryForcedPercentSlope,
                                                    bfp.SecondaryForcedPercentSlope,
                                                    bfp.LimitPrimarySlope,
                                                    bfp.PrimaryForcedPercentSlopeMin,
                                                    bfp.PrimaryForcedPercentSlopeMax,
                                                    bfp.LimitSecondarySlope,
                                                    bfp.SecondaryForcedPercentSlopeMin,
                                                    bfp.SecondaryForcedPercentSlopeMax,
                                                    bfp.SecondarySlopeCannotExceedPrimarySlope,
                                                    false,
                                                    -1,
                                                    stopwatch,
                                                    percentSlope);
                    // Values are cached only after the directional fit.
                    bfp.CacheValues();
                }

                // Set on every successful path so the changed raster gets picked up.
                ProjectVariables.Temp.HasChangedClonedRasterStore=true;
            }
            catch (GridSizeException e)
            {
                // The message is non-blocking, and the exception is also logged to telemetry.
                MessageBoxHelper.ShowNonblocking(_("Unable to apply design.") + Environment.NewLine + _("Detail: ")+e.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                Telemetry.TrackException(e);
            }
        }
        #endregion //Public Methods
    }
}
