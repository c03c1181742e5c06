/*
 * Builds the original design surface from the project's elevation points, driven drains and
 * boundaries. It checks the input points and raises search distances that are too small. It
 * refuses grids over 25 million cells, densifies the drain polylines, and then runs
 * SurfacingLogic.SurfaceDataPointsAsync while the busy indicator shows progress and allows
 * cancellation. Failures become user messages, cancellation resets the design, and a usable
 * surface goes to finishUpSurfacing. The current surface store is cleared and refilled inside one
 * transaction.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static ImportExportLib.TCISaveFormat.LorvaLioProjectVariablesV2_JustWhatsSerialised;

namespace WelveRix.Models
{
    partial class AppModel
    {
        public async Task SurfaceDataPoints(bool checkBeingCollected = true)
        {
            if (checkBeingCollected)
            {
                // RecreateLevels passes false here, so automatic rebuilds skip this check on
                // collected points.
                CheckIfChangesToCollectedPointsShouldBePersisted();
            }

            using (this.BusyIndicationStatus.Start(Translation._("Surfacing..."), isIndeterminate: false))
            {
                string reason = string.Empty;
                using (var op = Telemetry.TrackFunction("Surfacing",
                                   token: this.BusyIndicationStatus.CancellationToken,
                                   ("Elevation Points", this.ProjectVariables.CurrentElevationPoints),
                                   ("Boundary count", this.ProjectVariables.CurrentBoundaries.Select(c => c.Points)))
                              )
                {
                    // Levees and poly regions are discarded up front, even when validation below
                    // returns early.
                    this.DeleteAllLevees(false);
                    this.ProjectVariables.PolyRegions = null;
                    var progressStepMin = 0d;
                    var progressStepMax = 90d;
                    var progress = new ProgressChangedEventHandler((s, e) =>
                      {
                          // Scales reported progress into the current step's range and clamps it
                          // to 0–100. In the first step (min 0, max 90), a report of 50% gives 0 +
                          // 50 × 90 / 100 = 45.
                          this.BusyIndicationStatus.BusyIndicatorProgressValue = (int)Math.Round(Math.Max(0, Math.Min(100, progressStepMin + (e.ProgressPercentage - progressStepMin) * progressStepMax / 100)));
                      });

                    RasterStoreFast surface2 = null;

                    var elev1 = this.ProjectVariables.CurrentElevationPoints.ToList();

                    // Only driven drains feed the surface, and their points with NaN elevation are
                    // dropped before the validity checks.
                    var driveDrainPoints = this.ProjectVariables.CurrentDrains.Where(c => c.IsDrivenDrain).Select(c => c.RealPoints.Where(p => !double.IsNaN(p.Z)));
                    List<IEnumerable<XYZPoint>> drivenDrains = driveDrainPoints.ToList();
                    var boundaryPoints = this.ProjectVariables.CurrentBoundaries.Select(c => c.Points).ToList();
                    // Each of the three checks stops surfacing at the first invalid point and only
                    // shows a message; nothing has been cleared yet at this stage. Boundaries are
                    // checked with the extra true flag.
                    if (elev1.Any(p => !PointExtensions.IsRightForSurfacing(p)))
                    {
                        MessageBoxHelper.ShowNonblocking(
                            Translation._("Unable to surface with wrong field data.")
                            + Environment.NewLine
                            + Translation._("We recommend saving and reloading project To clean wrong data."));
                        return;
                    }
                    foreach (var drain in drivenDrains)
                    {
                        if (drain.Any(p => !PointExtensions.IsRightForSurfacing(p)))
                        {
                            MessageBoxHelper.ShowNonblocking(
                                Translation._("Unable to surface with wrong drain data.")
                                + Environment.NewLine
                                + Translation._("We recommend saving and reloading project To clean wrong data."));
                            return;
                        }
                    }
                    foreach (var bounds in boundaryPoints)
                    {
                        if (bounds.Any(p => !PointExtensions.IsRightForSurfacing(p, true)))
                        {
                            MessageBoxHelper.ShowNonblocking(
                                Translation._("Unable to surface with wrong boundary data.")
                                + Environment.NewLine
                                + Translation._("We recommend saving and loading project To clean wrong data."));
                            return;
                        }
                    }

                    // The search distance may not be below twice the pixel size. For example, a
                    // 1.0 pixel size with a 1.5 distance is raised to 2.0, and surfacing
                    // continues.
                    if (elev1.Any() && this.ProjectVariables.SurfacingSearchDistanceElevation < 2.0 * this.ApplicationSettings.SurfacePixelSize)
                    {
                        this.ProjectVariables.SurfacingSearchDistanceElevation = 2.0 * this.ApplicationSettings.SurfacePixelSize;
                        MessageBoxHelper.ShowNonblocking(Translation._("Unable to surface with the search distance being so small. Increased to the minimum and proceeding with surfacing. The smallest allowed is 2 x SurfacePixel size."));
                    }
                    if (drivenDrains.Any() && this.ProjectVariables.SurfacingSearchDistanceDrains < 2.0 * this.ApplicationSettings.SurfacePixelSize)
                    {
                        this.ProjectVariables.SurfacingSearchDistanceDrains = 2.0 * this.ApplicationSettings.SurfacePixelSize;
                        MessageBoxHelper.ShowNonblocking(Translation._("Unable to surface with the search distance being so small. Increased to the minimum and proceeding with surfacing. The smallest allowed is 2 x SurfacePixel size."));
                    }

                    var extent = PointExtensions.GetExtent2D(elev1.Concat(drivenDrains.SelectMany(d => d)).Concat(boundaryPoints.SelectMany(b => b)));
                    // The cell count is estimated from the combined 2D extent. A 1000 × 1000
                    // extent gives 25 million cells at 0.2 pixels, which passes; at 0.1 pixels it
                    // gives 100 million cells, which is refused.
                    if (extent.Width / this.ApplicationSettings.SurfacePixelSize * (extent.Height / this.ApplicationSettings.SurfacePixelSize) > 2.5e7)
                    {
                        MessageBoxHelper.ShowNonblocking(Translation._("Unable to create a surface that large. You will need to trim some data or increase the pixel size before we can create a surface."));
                        return;
                    }

                    // The flag stays set only while the surface is being computed.
                    this._surfacingInProgress = true;
                    var surfaces = this.ProjectVariables.SurfaceRasterStoresHistory?.Current;
                    // The existing layers are cleared inside the transaction, so a failed or
                    // cancelled run leaves the store empty rather than holding old layers.
                    surfaces?.BeginTransaction();
                    surfaces?.Clear();

                    var densifiedDrains = new List<List<XYZPoint>>();
                    foreach (var drain in drivenDrains.ToList())
                    {
                        var drainPoints = drain.ToList();
                        if (drainPoints.Count == 0)
                            continue;
                        var densified = new List<XYZPoint> { drainPoints[0] };
                        for (int i = 1; i < drainPoints.Count; i++)
                        {
                            var distance = PolyLineUtils.DistanceBetween_2DOnly(drainPoints[i - 1], drainPoints[i]);
                            // Only gaps longer than 5 and shorter than the drain search distance
                            // are split. A 12 gap with a search distance of 50 is split into
                            // shorter pieces, while a gap of 3, or one wider than the search
                            // distance, keeps just its endpoint.
                            if (distance > 5.0 && distance < this.ProjectVariables.SurfacingSearchDistanceDrains)
                            {
                                // The first returned point is skipped because the segment's start
                                // is already in densified.
                                foreach (var point in PolyLineUtils.LimitSegmentLength(new List<XYZPoint> { drainPoints[i - 1], drainPoints[i] }, 5.0).Skip(1))
                                {
                                    densified.Add(point);
                                }
                                continue;
                            }
                            densified.Add(drainPoints[i]);
                        }
                        densifiedDrains.AddAll(new[] { densified });
                    }

                    try
                    {
                        // The fourth-from-last argument is half the implement width but at least
                        // 5. An 8 width gives 5, and a 12 width gives 6.
                        surface2 = await SurfacingLogic.SurfaceDataPointsAsync(elev1,
                                    densifiedDrains,
                                    boundaryPoints,
                                    this.ProjectVariables.UtmNS,
                                    this.ProjectVariables.UtmZone,
                                    this.ApplicationSettings.SurfacePixelSize,
                                    TCI.LayerNames[SurfaceLayerTypesV2.OriginalDesign],
                                    this.ProjectVariables.SurfacingSearchDistanceElevation,
                                    Math.Max(5.0, this.ApplicationSettings.Implement.Implement1Width / 2.0),
                                    this.ProjectVariables.SurfacingSearchDistanceDrains,
                                    this.ProjectVariables.SurfacingDrainExtension,
                                    progress,
                                    this.BusyIndicationStatus.CancellationToken);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    catch (AggregateException e)
                    {
                        // An AggregateException is handled only for overflow or out-of-range inner
                        // errors. Any other one is rethrown, which leaves through the using blocks
                        // before EndTransaction is reached.
                        op.TrackException(e);
                        if (e.InnerExceptions.Any(i => i is OverflowException))
                            reason = Translation._("Unable to create a surface as it covers a too large an area for the given pixel size. Try increasing the pixels size in settings (Settings->Project->Surface Pixel Size)");
                        else if (e.InnerExceptions.Any(i => i is ArgumentOutOfRangeException))
                            reason = Translation._("Failed to create surface.")
                                        + Environment.NewLine
                                        + Translation._("Unexpected size of map, please check if your project has some surveyed points too far from others.");
                        else throw;
                    }
                    catch (OutOfMemoryException e)
                    {
                        op.TrackException(e);
                        reason = Translation._("Unable to create a surface as it covers a too large an area for the given pixel size. Try increasing the pixels size in settings (Settings->Project->Surface Pixel Size)");
                    }
                    catch (OverflowException e)
                    {
                        op.TrackException(e);
                        reason = Translation._("Unable to create a surface as it covers a too large an area for the given pixel size. Try increasing the pixels size in settings (Settings->Project->Surface Pixel Size)");
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are only tracked. reason stays empty and surface2 stays
                        // null, so the "Unable to create a surface" message below is shown.
                        op.TrackException(ex);
                    }

                    // A non-empty reason also skips the success branch below.
                    if (reason != string.Empty)
                    {
                        MessageBoxHelper.ShowNonblocking(reason);
                    }

                    this._surfacingInProgress = false;

                    // Cancellation, whether from the caught exceptions or from a normal return,
                    // resets the design and moves progress to 90 and then 100.
                    if (this.BusyIndicationStatus.IsCancelled)
                    {
                        this._surfacingInProgress = false;
                        this.BusyIndicationStatus.BusyIndicatorProgressValue = 90;
                        this.ResetDesign(false);
                        this.BusyIndicationStatus.BusyIndicatorProgressValue = 100;
                    }
                    else
                    if (reason == string.Empty)
                    {
                        // This counts the drain points after NaN filtering but before
                        // densification.
                        if (elev1.Concat(drivenDrains?.SelectMany(p => p)?.ToList()).ToList().Count == 0)
                        {
                            MessageBoxHelper.ShowNonblocking(Translation._("We can't find any survey data."));
                        }
                        else if ((surface2?.ZStatistics.Count ?? 0) == 0)
                        {
                            MessageBoxHelper.ShowNonblocking(Translation._("Unable to create a surface. Could you search radius be too small?"));
                        }
                        else
                        {
                            // finishUpSurfacing reports progress through the same handler, with
                            // the range moved to the final step.
                            progressStepMin = progressStepMax;
                            progressStepMax = 100;
                            await finishUpSurfacing(3, surface2, progress);
                        }
                    }

                    // The transaction is closed on every path that reaches here, including
                    // failures that left the store cleared.
                    surfaces?.EndTransaction();
                    this.ProjectVariables.Temp.TotalArea = 0;
                    op.AddParameter("Surfaced Area", this.ProjectVariables.Temp.TotalArea);
                }
            }
            // Asks WPF to re-evaluate command availability now that surfacing has finished.
            CommandManager.InvalidateRequerySuggested();
        }

    }
}
