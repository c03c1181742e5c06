/*
 * Applies design-surface edits for the model: region slope-limiting or general directional
 * smoothing, a constant elevation offset, and pattern drains, plus a warning listing drains whose
 * best fit exceeds the max cut. ApplySmoothAsync runs one of two smoothing paths under a
 * cancellable busy indicator and turns failures into messages. Each surface edit sets
 * HasChangedClonedRasterStore, opens a transaction on SurfaceRasterStoresHistory and removes both
 * resulting-grade layers. It then changes the Design grid or region output rasters, syncs rasters
 * and regions, recalculates cut/fill and ends the transaction. Stats and telemetry are logged
 * after the edit.
 */
using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Singleton;
using MapLib;
using NGettext.Wpf;
using SurfaceLib;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Exceptions from either smoothing path do not reach the caller: cancellation and other
        /// errors become non-blocking messages, and the finally block resets the busy indicator on
        /// every exit.
        /// </summary>
        public async Task ApplySmoothAsync()
        {
            // Only an explicit true selects the region (max-slope) path; any other value uses
            // general smoothing.
            bool isRegionSmooth = ProjectVariables.Temp.SmoothParameters.UseMaxSlopeSmooth == true;

            // Region smoothing shows the indicator at once with a zero delay; general smoothing
            // passes null for displayAfter.
            BusyIndicationStatus.Start(Translation._("Applying smoothing"), allowCancel: true, displayAfter: isRegionSmooth ? TimeSpan.Zero : null);

            try
            {
                if (isRegionSmooth)
                {
                    await applyRegionSmoothAsync(BusyIndicationStatus.CancellationToken);
                }
                else
                {
                    await applyGeneralSmoothAsync(BusyIndicationStatus.CancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // The smoothing paths write into the current raster stores as they go, so a cancel
                // can leave partial changes behind.
                MessageBoxHelper.ShowNonblocking(Translation._("Canceled, but some changes may have already been applied to your field. Clear your design if you want to be safe"));
            }
            catch (Exception e)
            {
                // When the wrapped cause is a GridSizeException, the wrapper is tracked here and
                // the inner exception replaces it, so its message is shown and it is tracked again
                // below.
                if (e.InnerException is GridSizeException)
                {
                    Telemetry.TrackException(e);
                    e = e.InnerException;
                }

                MessageBoxHelper.ShowNonblocking(Translation._("Unable to apply smooth.") + Environment.NewLine + Translation._("Detail: ") + e.Message);
                Telemetry.TrackException(e);
            }
            finally
            {
                // applyRegionSmoothAsync also calls this on its own success path; here it runs
                // after every outcome, including cancellation and errors.
                BusyIndicationStatus.FinishAndResetCancelled();
            }
        }

        /// <summary>
        /// Limits slopes near the internal borders of the poly regions by passing the Design grid
        /// to PlanarSmoothing.KillSlopes, guided by a proximity map of those borders.
        /// </summary>
        private async Task applyRegionSmoothAsync(CancellationToken token = default(CancellationToken))
        {
            var stopwatch = Stopwatch.StartNew();

            // The flag and the transaction are set before the try, so the finally block ends the
            // transaction on every exit, including the early return below and exceptions from the
            // background task.
            ProjectVariables.Temp.HasChangedClonedRasterStore = true;
            ProjectVariables.SurfaceRasterStoresHistory.BeginTransaction();
            try
            {

            ResetCurrentDesignIfNeeded();
            var rasterCopy = ProjectVariables.SurfaceRasterStoresHistory.Current;
            // The resulting-grade layers are removed because they no longer match a design about
            // to change.
            rasterCopy.Remove(SurfaceLayerTypesV2.ResultingGrade);
            rasterCopy.Remove(SurfaceLayerTypesV2.File_ResultingGrade);

            double regionSmoothingDistance = ProjectVariables.Temp.SmoothParameters.RegionSmoothingDistance;
            var maxIterations = 500; // Maximum allowed iterations, where if it still isn't successful, the grade won't be taken
            var designUpdated = true;

            // With no regions the method returns after the grade layers were already removed; the
            // finally block still ends the transaction.
            if (ProjectVariables?.PolyRegions?.Any() != true)
            {
                return;
            }

            var rasterStoreForSmoothing = rasterCopy[SurfaceLayerTypesV2.Design];

            // The kernel is at least three cells wide, or a tenth of the blending distance if that
            // is larger: with 1 m cells, a 50 m distance gives max(3, 5) = 5 m, and a 20 m
            // distance gives max(3, 2) = 3 m.
            double kernelSizeInMeters = Math.Max(3 * rasterStoreForSmoothing.CellWidth, regionSmoothingDistance / 10);
            await Task.Run(() =>
            {
                // Prepare data
                var areaBoundaries = ProjectVariables?.PolyRegions.Where(r => !r.IsDeleted).GetInternalRegionBorders(rasterStoreForSmoothing).ToList();
                // Border pixels of all non-deleted regions are merged into one proximity map
                // limited to the blending distance, which KillSlopes receives as its tracking
                // grid.
                float[,] trackingGrid = areaBoundaries.SelectMany(s => s).MakeProximityMapByPixels((float)regionSmoothingDistance, rasterStoreForSmoothing, token);

                // Thrown inside Task.Run, this surfaces through the await to ApplySmoothAsync,
                // which shows its message; the proximity map has already been built by then.
                if (rasterStoreForSmoothing.CellWidth != rasterStoreForSmoothing.CellHeight)
                {
                    throw new InvalidOperationException("Unable to use smoothing with non-square pixels");
                }

                var regionMaxSlope = ProjectVariables.Temp.SmoothParameters.MaxSlope;

                // KillSlopes returns the kind of outcome, the slope it reached and the new grid;
                // it runs at most maxIterations and reports progress to the busy indicator.
                var (blendResult, resultSlope, grid) = PlanarSmoothing.KillSlopes(
                    grid: rasterStoreForSmoothing.Grid,
                    nullValue: rasterStoreForSmoothing.NullValue,
                    rasterStoreForSmoothing.CellWidth,
                    new PlanarSmoothing.SmoothingKernel(rasterStoreForSmoothing.CellWidth, 0, kernelSizeInMeters, kernelSizeInMeters),
                    regionMaxSlope,
                    maxIterations,
                    trackingGrid,
                    BusyIndicationStatus.ProgressChangedEventHandler,
                    token);


                // Only AreaWasFullyFlat clears designUpdated, which skips cut/fill, telemetry,
                // caching and stats; any result not listed gets the message that the user can
                // resume by applying again.
                switch (blendResult)
                {
                    case BlendResult.AreaWasFullyFlat:
                        MessageBoxHelper.ShowNonblocking(Translation._("Nothing to do, because slope wasn't bigger than {0}%", regionMaxSlope.ToString("N2")));
                        designUpdated = false;
                        break;
                    case BlendResult.AreaCouldNotMinimizeSlope:
                        MessageBoxHelper.ShowNonblocking(Translation._("Could only blend to {0}%. For more, increase the blend distance.", resultSlope.ToString("N2")));
                        break;
                    case BlendResult.ReachedAtOrBelowMaximumSlope:
                        MessageBoxHelper.ShowNonblocking(Translation._("Blend successful!"));
                        break;
                    default:
                        MessageBoxHelper.ShowNonblocking(Translation._("We had to stop with slopes above {0}%. We achieved {1}%.", regionMaxSlope.ToString("N2"), resultSlope.ToString("N2")) + Environment.NewLine + Translation._("You can resume by clicking apply again."));
                        break;
                }

                // The returned grid is stored back even in the fully flat case, so Design always
                // holds the grid KillSlopes returned.
                rasterStoreForSmoothing.Grid = grid;
                rasterCopy[SurfaceLayerTypesV2.Design] = rasterStoreForSmoothing;

                // This code runs on a thread-pool thread inside Task.Run, so syncing rasters into
                // regions is marshalled to the UI dispatcher and waits for it to finish.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CopyRasterStoresToRegions();
                });
            });

            if (designUpdated)
            {
                // Update the cut fill ratio for the region
                var file = rasterCopy[SurfaceLayerTypesV2.File_Original];
                var design = rasterCopy[SurfaceLayerTypesV2.Design];

                // The cut/fill ratio and import volume are reapplied to the smoothed design
                // against the File_Original layer.
                CutFill.ApplyCutFillRatioAndImportVolume(file, design, ProjectVariables.CutFillRatio, ProjectVariables.ImportVolume);

                // *** Calculate new Design in Cut or Fill, Zmin, Zmax, Cut Volume, Fill Volume
                CutFill.Calculate(this);

                Telemetry.Obsolete_TrackRequest("[Apply]Smooth_Region", stopwatch, true);

                CacheUtil.CacheValues(ProjectVariables.Temp.SmoothParameters);
                DesignStatsCalculator.GenerateAndLogStats(this);
            }

            // Runs only when the smoothing completed without throwing; ApplySmoothAsync's finally
            // block calls it again.
            BusyIndicationStatus.FinishAndResetCancelled();
            }
            finally
            {
                // Closes the transaction opened before the try on every path out of the method.
                ProjectVariables.SurfaceRasterStoresHistory.EndTransaction();
            }
        }

        /// <summary>
        /// Smooths the whole Design grid, or only the selected region's output raster, with
        /// separate primary and cross smoothing distances.
        /// </summary>
        private async Task applyGeneralSmoothAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var stopwatch = Stopwatch.StartNew();

            // A null applyTo means no region is selected and the whole design is smoothed;
            // otherwise the list holds just the selected region.
            var applyTo = ProjectVariables.Temp.SelectedRegion != null ? new List<PolyRegion>() { ProjectVariables.Temp.SelectedRegion } : null;

            var parameters = ProjectVariables.Temp.SmoothParameters;
            ProjectVariables.Temp.HasChangedClonedRasterStore = true;
            ProjectVariables.SurfaceRasterStoresHistory.BeginTransaction();
            try
            {

            ResetCurrentDesignIfNeeded();
            var rasterCopy = ProjectVariables.SurfaceRasterStoresHistory.Current;
            rasterCopy.Remove(SurfaceLayerTypesV2.ResultingGrade);
            rasterCopy.Remove(SurfaceLayerTypesV2.File_ResultingGrade);

            double primarySmoothingDistance = parameters.PrimarySmoothingStrength;
            // Without directional smoothing the cross distance equals the primary one, so both
            // directions use the same distance.
            double crossDistance = parameters.UseDirectionalSmoothing ? parameters.SecondarySmoothingStrength : primarySmoothingDistance;
            if (applyTo == null)
            {
                // The primary direction is 90 minus the user rotation, normalized to 0–360: a
                // rotation of 30 gives 60 and a rotation of 120 gives −30, which becomes 330. The
                // cell size is the larger of the height and the width.
                var designRaster = rasterCopy[SurfaceLayerTypesV2.Design];
                // *** Smooth the Design grid 
                await Task.Run(() => designRaster.Grid = PlanarSmoothing.SmoothField(
                                                grid: designRaster.Grid,
                                                nullValue: designRaster.NullValue,
                                                cellSize: Math.Max(designRaster.CellHeight, designRaster.CellWidth),
                                                primaryDegreesRotatedFromNorth: AngleCalcs.NormalizeAngle0To360(90 - parameters.DirectionRotationDegrees),
                                                primarySmoothingDistance: primarySmoothingDistance,
                                                crossSmoothingDistance: crossDistance,
                                                cancellationToken: cancellationToken), cancellationToken);

                // Update the cut fill ratio
                CutFill.ApplyCutFillRatioAndImportVolume(rasterCopy[SurfaceLayerTypesV2.File_Original], designRaster, ProjectVariables.CutFillRatio, ProjectVariables.ImportVolume);
                // The smoothed store is assigned back into the Design layer before the design is
                // copied into the regions.
                rasterCopy[SurfaceLayerTypesV2.Design] = designRaster;

                CopyRasterStoresToRegions();
            }
            else
            {
                // Cancellation through the token stops the loop with an
                // OperationCanceledException, which ApplySmoothAsync reports. Each region is
                // smoothed in its OutputRaster and balanced for cut/fill against its own
                // SourceRaster.
                Parallel.ForEach(applyTo, new ParallelOptions { CancellationToken = cancellationToken }, (region) =>
                {
                    var designRaster = region.OutputRaster;
                    designRaster.Grid = PlanarSmoothing.SmoothField(
                                                            grid: designRaster.Grid,
                                                            nullValue: designRaster.NullValue,
                                                            cellSize: Math.Max(designRaster.CellHeight, designRaster.CellWidth),
                                                            primaryDegreesRotatedFromNorth: AngleCalcs.NormalizeAngle0To360(90 - parameters.DirectionRotationDegrees),
                                                            primarySmoothingDistance: primarySmoothingDistance,
                                                            crossSmoothingDistance: crossDistance,
                                                            cancellationToken: cancellationToken);

                    CutFill.ApplyCutFillRatioAndImportVolume(region.SourceRaster, region.OutputRaster, ProjectVariables.CutFillRatio, ProjectVariables.ImportVolume);
                });
                // The edited region outputs are pushed back into the raster stores so the Design
                // layer reflects them.
                CopyRegionsToRasterStores();

                rasterCopy[SurfaceLayerTypesV2.Design] = rasterCopy[SurfaceLayerTypesV2.Design];
            }

            // Recalculates cut/fill results for the model inside the transaction.
            CutFill.Calculate(this);
            }
            finally
            {
                ProjectVariables.SurfaceRasterStoresHistory.EndTransaction();
            }

            // Telemetry, parameter caching and stats run only after the transaction has ended
            // without an exception.
            Telemetry.Obsolete_TrackRequest("[Apply]Smooth_General", stopwatch, true);

            CacheUtil.CacheValues(parameters);
            DesignStatsCalculator.GenerateAndLogStats(this);
        }

        /// <summary> Applies Offset </summary>
        public void ApplyOffset(List<PolyRegion> regions)
        {
            // The first dispatcher call runs at Send priority to show the indicator immediately.
            // The work is queued at ContextIdle so the UI can render it first, and both Invoke
            // calls block the caller until they finish.
            Stopwatch stopwatch = Stopwatch.StartNew();
            Application.Current.Dispatcher.Invoke(() =>
            {
                BusyIndicationStatus.ShowBusyIndicator = true;
                BusyIndicationStatus.AllowCancel = false;
                BusyIndicationStatus.BusyIndicatorText = Translation._("Applying offset...");
                BusyIndicationStatus.BusyIndicatorProgressValue = 0;
            }, DispatcherPriority.Send);

            Application.Current.Dispatcher.Invoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                var offSetValue = ProjectVariables.Temp.OffSetValue;

                // Enable tracking of changes to grids
                ProjectVariables.Temp.HasChangedClonedRasterStore = true;
                // Before changing, we create a save point to easily revert changes
                ProjectVariables.SurfaceRasterStoresHistory.BeginTransaction();

                // Result grade can no longer be considered accurate since we are applying a modification
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.ResultingGrade);
                // Resulting grade from file can no longer be considered accurate since we are applying a modification
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.File_ResultingGrade);

                // Without a region list the offset is added to the whole Design grid in place and
                // accumulated in Temp.AppliedOffSet, so an offset of 0.2 applied twice raises it
                // by 0.4.
                if (regions == null)
                {
                    ResetCurrentDesignIfNeeded();
                    var designRaster = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Design];

                    designRaster.Grid = designRaster.Grid.AddValueToGridInPlace(designRaster.NullValue, offSetValue);
                    ProjectVariables.Temp.AppliedOffSet += offSetValue;

                    CopyRasterStoresToRegions();
                }
                else
                {
                    foreach (var region in regions)
                    {
                        // Each region becomes SelectedRegion in turn before its design is reset
                        // and its stats logged; after the loop SelectedRegion is the last region
                        // in the list.
                        ProjectVariables.Temp.SelectedRegion = region;
                        ResetCurrentDesignIfNeeded();

                        var designRaster = region.OutputRaster;
                        designRaster.Grid = designRaster.Grid.AddValueToGridInPlace(designRaster.NullValue, offSetValue);
                        // The per-region AppliedOffSet accumulates in the same way as the global
                        // one.
                        region.AppliedOffSet += offSetValue;

                        DesignStatsCalculator.GenerateAndLogStats(this);
                    }

                    // Region outputs are synced back into the raster stores before cut/fill is
                    // recalculated.
                    CopyRegionsToRasterStores();
                }

                CutFill.Calculate(this);

                DesignStatsCalculator.GenerateAndLogStats(this);

                // The transaction is ended only after cut/fill and stats have run on the modified
                // grids.
                ProjectVariables.SurfaceRasterStoresHistory.EndTransaction();

                BusyIndicationStatus.ShowBusyIndicator = false;
                Telemetry.Obsolete_TrackRequest("[Apply]Surface Offset", stopwatch, true);
            }));
        }

        /// <summary>
        /// Builds one warning with a section for drains whose best-fit backslope exceeds the max
        /// cut and one for those whose bottom does. Each section lists at most five names; a null
        /// list throws from Any.
        /// </summary>
        public void messageIfAnyBestFitOverMaxCut(List<DrainLine> drains)
        {
            string warningMessage = string.Empty;

            // Alert if there's a Backslope over their Max Cut
            if (drains.Any(d => d.IsBestFitSlopeOverCut))
            {
                var collection = drains.Where(d => d.IsBestFitSlopeOverCut);
                // With a count of six or more, a bullet with an ellipsis follows the five names:
                // seven matching drains show five names and "• ...", while exactly five show no
                // ellipsis.
                var elipsis = collection.CountIsGreaterOrEqualTo(6) ? Environment.NewLine + "    • ..." : string.Empty;

                warningMessage += $"{Translation._("Max Cut exceeded in backslope area:")}{Environment.NewLine}" + string.Join(Environment.NewLine, collection.Take(5).Select(d => "    • " + d.Name)) + $"{elipsis}{Environment.NewLine}";
            }

            // Alert if there's a Bottom over their Max Cut
            if (drains.Any(d => d.IsBestFitBottomOverCut))
            {
                var collection = drains.Where(d => d.IsBestFitBottomOverCut);
                var elipsis = collection.CountIsGreaterOrEqualTo(6) ? Environment.NewLine + "    • ..." : string.Empty;

                warningMessage += $"{Translation._("Max Cut exceeded in drain bottom area:")}{Environment.NewLine}" + string.Join(Environment.NewLine, collection.Take(5).Select(d => "    • " + d.Name)) + $"{elipsis}{Environment.NewLine}";
            }

            // The alert appears only if at least one section was added.
            if (warningMessage != string.Empty)
            {
                MessageBoxHelper.ShowNonblocking(warningMessage, Translation._("Alert"), MessageBoxButton.OK);
            }
        }

        /// <summary> Generates parametric drains </summary>
        public void ApplyPatternDrains()
        {
            // The using declaration disposes the busy status when the method returns, after the
            // telemetry scope has closed.
            using var busyStatus = BusyIndicationStatus.Start(Translation._("Applying drains."), true, null, 0, false);
            using (var tt = Telemetry.TrackFunction("Pattern Drains", BusyIndicationStatus))
            {
                // Generate the drains
                var design = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.File_Original];
                var drainSettings = ProjectVariables.PatternDrains;

                // Drains are generated from the File_Original layer, not the Design layer. The
                // count of existing pattern drains is passed in, and null Drains counts as zero.
                var drainlines = drainSettings.ToDrainlines(design, ProjectVariables.Drains?.Count(d => d.IsPatternDrain) ?? 0);

                // cache the data
                CacheUtil.CacheValues(drainSettings);

                // Add Drain Lines to existing design
                if (ProjectVariables.Drains == null)
                {
                    ProjectVariables.Drains = new ObservableCollection<DrainLine>(drainlines);
                }
                else
                {
                    ProjectVariables.Drains.AddAll(drainlines);
                }

                // Drawing is re-enabled before the redraw request so the new lines are drawn.
                ProjectVariables.Temp.SkipDrawingDrainLines = false;
                CommunicationsHub.ReqestDrainsRedraw();

                DesignStatsCalculator.GenerateAndLogStats(this, drainlines);

                // A null result from ToDrainlines is recorded as zero drains created.
                tt.AddParameter("Drain Count Created", (drainlines?.Count() ?? 0).ToString());
            }
        }
    }
}
