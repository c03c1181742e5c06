/*
 * Builds one raster surface from surveyed elevation points and optional drain polylines. Drain
 * lines are turned into points, merged with the elevation points and de-duplicated, and the
 * boundary comes from the supplied lines or from a concave hull of the elevation points. A first
 * SurfaceCreation pass (extrapolate then interpolate) surfaces the merged points. When there are
 * drain points, a second drainage pass surfaces them alone and its raster is unioned with the
 * first. Both passes report onto one progress scale, 0–70 then 70–100 when drains are present, and
 * cancellation is checked between stages.
 */
using CommonLib.HelperCode;
using MapLib;
using MapLib.ConcaveHull;
using NGettext.Wpf;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WelveRix.Models
{
    public class SurfacingLogic
    {
        /// <summary>
        /// Runs the synchronous method on a thread-pool thread, so the progress handler is invoked
        /// from that worker thread. The token given to Task.Run also stops the task from starting
        /// if cancellation was already requested.
        /// </summary>
        public static async Task<RasterStoreFast> SurfaceDataPointsAsync(IEnumerable<XYZPoint> elevationPoints,
                                                                    IEnumerable<IEnumerable<XYZPoint>> drainLines,
                                                                    IEnumerable<IEnumerable<XYZPoint>> boundaryLines,
                                                                    string utmNS,
                                                                    int utmZone,
                                                                    double pixelSize,
                                                                    string layerName,
                                                                    double elevationSearchDistance,
                                                                    double elevationExtrapolationDistance,
                                                                    double drainSearchDistance,
                                                                    double drainExtrapolationDistance,
                                                                    ProgressChangedEventHandler progressChangedEventHandler,
                                                                    CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                return SurfaceDataPoints(elevationPoints,
                                            drainLines,
                                            boundaryLines,
                                            utmNS,
                                            utmZone,
                                            pixelSize,
                                            layerName,
                                            elevationSearchDistance,
                                            elevationExtrapolationDistance,
                                            drainSearchDistance,
                                            drainExtrapolationDistance,
                                            progressChangedEventHandler,
                                            cancellationToken);
            }, cancellationToken);
        }

        public static RasterStoreFast SurfaceDataPoints(IEnumerable<XYZPoint> elevationPoints,
                                                                    IEnumerable<IEnumerable<XYZPoint>> drainLines,
                                                                    IEnumerable<IEnumerable<XYZPoint>> boundaryLines,
                                                                    string utmNS,
                                                                    int utmZone,
                                                                    double pixelSize,
                                                                    string layerName,
                                                                    double elevationSearchDistance,
                                                                    double elevationExtrapolationDistance,
                                                                    double drainSearchDistance,
                                                                    double drainExtrapolationDistance,
                                                                    ProgressChangedEventHandler progressChangedEventHandler = null,
                                                                    CancellationToken cancellationToken = default)
        {
            // Each drain polyline goes through LimitSegmentLength with a third of the drain search
            // distance, and the results are flattened into one list. When drainLines is null,
            // drainPoints stays null rather than empty.
            var drainPoints = drainLines?.SelectMany(p => PolyLineUtils.LimitSegmentLength(p, drainSearchDistance / 3))?.ToList();

            // Drain points are included here as well, so the first pass surfaces elevation and
            // drain points together.
            var allPointsStore = new PointsStore()
            {
                UTMNS = utmNS,
                UTMZone = utmZone,
                Points = elevationPoints.Concat(drainPoints ?? new List<XYZPoint>()).ToList()
            };
            // An empty combined point set is reported as a TaskCanceledException carrying a
            // message, not as a null or empty raster.
            if (!allPointsStore.Points.ToList().Any())
            {
                throw new TaskCanceledException("No survey Data");
            }

            allPointsStore.DeDuplicate(1, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            IEnumerable<IEnumerable<Point>> boundaries;
            // The boundary is computed only when no boundary lines are given. The hull uses only
            // elevation points, not drain points, with the elevation search distance as its
            // radius. With no elevation points, boundaries is null.
            if (boundaryLines == null || !boundaryLines.Any())
            {
                progressChangedEventHandler.Report(0, "Calculating boundary (if this is taking too long, cancel and increase the search radius)");
                boundaries = elevationPoints != null && elevationPoints.Any()
                        ? new List<List<Point>>() { ConcaveHull.GenerateHull(elevationPoints.To2dPoints().ToList(), elevationSearchDistance, true, cancellationToken) }.ToList()
                        : null;
            }
            else
            {
                // This is a deferred LINQ projection, so it is re-evaluated each time the
                // boundaries are enumerated.
                boundaries = boundaryLines.Select(p => p.Select(c => c.ToPoint()));
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Create the surface
            var surfaceCreation = new SurfaceCreation(pixelSize, elevationSearchDistance, elevationExtrapolationDistance, SurfaceLib.HelperCode.SurfaceMethod.ExtrapolateThenInterpolate)
            {
                Boundaries = boundaries,
                LayerNamePrefix = layerName,
                CancellationToken = cancellationToken,
                ExtrapolateToBoundary = boundaryLines == null ? false : boundaryLines.Any()
            };
            // The progress lambda captures this flag. It is set to true before the drain pass,
            // which moves later reports into the upper 30 percent.
            var isSurfacingDrains = false;
            var willSurfaceDrains = drainPoints != null ? drainPoints.Any() : false;
            // Raw 0 and 100 become int.MinValue and int.MaxValue with Start and End texts, so each
            // pass sends its own start and end markers. Values in between are rescaled only when a
            // drain pass will follow.
            surfaceCreation.SurfacingProgressUpdateEvent += (s, e) =>
            {
                if (e.ProgressPercentage == 0)
                {
                    progressChangedEventHandler?.Invoke(s, new ProgressChangedEventArgs(int.MinValue, Translation._("Start")));
                    return;
                }
                else if (e.ProgressPercentage == 100)
                {
                    progressChangedEventHandler?.Invoke(s, new ProgressChangedEventArgs(int.MaxValue, Translation._("End")));
                    return;
                }
                else
                {
                    var percent = e.ProgressPercentage;
                    // Integer arithmetic truncates. With drains, a first-pass 50 gives 70*50/100 =
                    // 35 and 33 gives 2310/100 = 23. Without drains, the value passes through
                    // unchanged.
                    percent = willSurfaceDrains
                                ? isSurfacingDrains
                                    ? (70 + (30 * percent / 100))
                                    : (70 * percent / 100)
                                : percent;
                    progressChangedEventHandler?.Invoke(s, new ProgressChangedEventArgs(percent, e.UserState));
                    return;

                }
            };

            cancellationToken.ThrowIfCancellationRequested();

            RasterStoreFast fixedRasterStore = null;
            // If there are no elevation points, the first pass is skipped even when drain points
            // exist, and fixedRasterStore stays null.
            if (elevationPoints.Count() > 0)
            {
                fixedRasterStore = surfaceCreation.CreateSurface(allPointsStore, cancellationToken);
            }

            if (willSurfaceDrains)
            {
                // create the surface from the drain lines
                isSurfacingDrains = true;
                // The drainage pass gets a fresh instance that has no Boundaries, no layer prefix
                // and no ExtrapolateToBoundary. The first instance and its handler are not used
                // again.
                surfaceCreation = new SurfaceCreation(pixelSize, drainSearchDistance, drainExtrapolationDistance, SurfaceLib.HelperCode.SurfaceMethod.Drainage)
                {
                    CancellationToken = cancellationToken
                };
                // By now isSurfacingDrains is true, so intermediate reports always land in 70–100.
                // For example, a raw 40 gives 70 + 1200/100 = 82.
                surfaceCreation.SurfacingProgressUpdateEvent += (s, e) =>
                    progressChangedEventHandler?.Invoke(s, e.ProgressPercentage == 0
                        ? new ProgressChangedEventArgs(int.MinValue, Translation._("Start"))
                        : e.ProgressPercentage == 100
                            ? new ProgressChangedEventArgs(int.MaxValue, Translation._("End"))
                            : new ProgressChangedEventArgs(isSurfacingDrains ? (70 + (30 * e.ProgressPercentage / 100)) : e.ProgressPercentage, e.UserState));
                // This store holds only the drain points and, unlike the first store, is not
                // de-duplicated.
                var drainPointsStore = new PointsStore()
                {
                    UTMNS = utmNS,
                    UTMZone = utmZone,
                    Points = drainPoints
                };
                var drainRasterStore = surfaceCreation.CreateSurface(drainPointsStore, cancellationToken);

                // A null drain raster leaves the first-pass result as it is, and its RasterName is
                // not changed here.
                if (drainRasterStore != null)
                {
                    // combine with the elevation points
                    var combinedRasterStore = fixedRasterStore != null
                        ? RasterMorphs.UnionRasters(fixedRasterStore, drainRasterStore)
                        : drainRasterStore;
                    // The name is set only on the combined or drain-only result of this branch.
                    combinedRasterStore.RasterName = layerName;

                    fixedRasterStore = combinedRasterStore;
                }
            }
            // A last cancellation check stops a finished raster from being returned after
            // cancellation was requested during the final union.
            cancellationToken.ThrowIfCancellationRequested();

            // This can be null when there were no elevation points and the drain pass produced
            // nothing.
            return fixedRasterStore;
        }
    }
}
