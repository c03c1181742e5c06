/*
 * Builds cut/fill rasters as the difference between a design surface and a measured or as-applied
 * surface, and tunes a surface grid toward a target cut-to-fill ratio and import volume. The
 * project-level Calculate reads the layers inside a UI-thread action and computes the differences
 * from them. A second UI-thread action then colors the results, stores them back into the current
 * surface history, computes stats and raises the cut/fill-changed event.
 * RefreshAsAppliedCutFillAsync recomputes only an existing as-applied grid on a worker task and
 * reuses the normal cut/fill's colors, locking on the as-applied surface so that overlapping
 * refreshes are skipped. The ratio tuner adds a uniform bias to the target grid over and over
 * until the ratio is within the margin.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Models;
using MapLib;
using MapLib.Models;
using NGettext.Wpf;
using SurfaceLib;

namespace WelveRix.Helpers
{
    /// <summary>
    /// Helper methods for calculating cut or fill volumes from existing grid data.
    /// </summary>
    public class CutFill
    {
        #region static methods
        /// <summary>
        /// This method does vector subtraction of one raster from another and returns the resulting cut/fill surface.
        /// </summary>
        /// <param name="appModel">The application model.</param>
        /// <param name="region">The region to calculate cut/fill for. Should be an entry in AppModel.ProjectVariables.Regions.</param>
        public static RasterStoreFast Calculate(AppModel appModel, PolyRegion region)
        {
            // The check runs before any region member is touched, so a missing region fails with a
            // clear parameter name.
            if (region == null)
            {
                throw new ArgumentNullException(nameof(region));
            }

            // The region's output raster takes the place the design raster has in the
            // project-level overload. The result carries the output raster's name and is returned
            // without being stored anywhere.
            return RasterMorphs.CreateDifferenceMap(region.OutputRaster, region.SourceRaster, appModel.ApplicationSettings.ZeroCutFillRange, appModel.ApplicationSettings.CutFillColorSchemeV2, region.OutputRaster.RasterName);
        }

        /// <summary>
        /// This method subtracts the elevation (or staked) raster from the design raster, calculates the resulting cut/fill surface, and sets it as the active cut/fill.
        /// </summary>
        /// <param name="appModel">The application model.</param>
        /// <param name="projectVariables">Null to use the current project. A proposed state of the project variables to calculate cut/fill on.</param>
        public static void Calculate(AppModel appModel, LorvaLioProjectVariablesV2 projectVariables = null, bool fireOnCutFillEvent = true)
        {
            // Null means the live project; callers can pass a proposed state so that the live
            // layers are left alone.
            if (projectVariables == null) { projectVariables = appModel.ProjectVariables; }

            var rasters = projectVariables.SurfaceRasterStoresHistory.Current;
            RasterStoreFast designRasterStore = null;
            RasterStoreFast elevationRasterStore = null;
            RasterStoreFast elevationAsAppliedRasterStore = null;

            // With no current history entry, nothing is computed, stored or fired.
            if (rasters == null) { return; }

            DispatcherHelper.RunOnUI(() =>
                {
                    designRasterStore = rasters?.GetValueIfExist(SurfaceLayerTypesV2.Design);
                    elevationAsAppliedRasterStore = rasters?.GetValueIfExist(SurfaceLayerTypesV2.AsApplied);
                    elevationRasterStore = rasters?.GetValueIfExist(SurfaceLayerTypesV2.Elevation);
                });

            // Without a design layer there is nothing to difference. A missing elevation layer is
            // still passed on to CreateDifferenceMap as null.
            if (designRasterStore == null) { return; }

            var zeroCutFillRange = appModel.ApplicationSettings.ZeroCutFillRange;

            var difference = RasterMorphs.CreateDifferenceMap(designRasterStore, elevationRasterStore, zeroCutFillRange, appModel.ApplicationSettings.CutFillColorSchemeV2, TCI.LayerNames[SurfaceLayerTypesV2.CutFill]);

            // No color scheme is passed here, because the as-applied difference later copies the
            // main difference's tables so that both maps share one legend.
            var differenceAsApplied = (elevationAsAppliedRasterStore == null) ? null :
                RasterMorphs.CreateDifferenceMap(designRasterStore, elevationAsAppliedRasterStore, zeroCutFillRange, colorTableName: TCI.LayerNames[SurfaceLayerTypesV2.CutFillAsApplied]);

            DispatcherHelper.RunOnUI(() =>
            {
                //colors need to be refreshed in a dispatcher.run_on_ui because we have a problem with the dispatcher run on, the part of the gui that creates the map color scheme legend needs to finish before we can do this, so we have to defer it using an action in the bubble loop
                RasterMorphs.SetContinuousColorTable(difference, appModel.ApplicationSettings.CutFillColorSchemeV2, zeroCutFillRange);

                // Colors and Z statistics are copied before the stats are computed, so the
                // as-applied stats see the same zero range as the main map.
                if (differenceAsApplied != null)
                {
                    differenceAsApplied.ColorTableList = difference.ColorTableList;
                    differenceAsApplied.ZStatistics = difference.ZStatistics;
                    differenceAsApplied.ContinuousColorTable = difference.ContinuousColorTable;
                    differenceAsApplied.ZeroCutFillRange = zeroCutFillRange;

                    projectVariables.Temp.CutFillAsAppliedStats = CutFillStats.Calculate(differenceAsApplied);
                }

                rasters[SurfaceLayerTypesV2.CutFill] = difference;
                // When there is no as-applied layer, any earlier as-applied result is removed.
                if (differenceAsApplied != null) { rasters[SurfaceLayerTypesV2.CutFillAsApplied] = differenceAsApplied; }
                else { rasters.Remove(SurfaceLayerTypesV2.CutFillAsApplied); }

                // The state raster drops its list-based colors and takes the currently selected
                // continuous table, then is assigned back under its own key.
                var stateRaster = rasters?.GetValueIfExist(SurfaceLayerTypesV2.ElevationAsAppliedState);
                if (stateRaster != null)
                {
                    stateRaster.ColorTableList = null;
                    stateRaster.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
                    rasters[SurfaceLayerTypesV2.ElevationAsAppliedState] = stateRaster;
                }

                //interesting bug... at shutdown we need to do this calculate clear the stats. not sure why
                var stats = projectVariables.Temp.CutFillStats;

                // Passing false lets callers that work on a proposed state recalculate without
                // notifying listeners.
                if (fireOnCutFillEvent) { WelveRix.Singleton.CommunicationsHub.FireOnCutFillChangedEvent(); }
            });
        }

        public static void RefreshAsAppliedCutFillAsync(LorvaLioProjectVariablesV2 projectVariables, double zeroCutFillRange)
        {
            // projectVariables and its current history entry are dereferenced without checks, so
            // both must exist.
            var history = projectVariables.SurfaceRasterStoresHistory.Current;

            var theAsAppliedSurface = history.GetValueIfExist(SurfaceLayerTypesV2.AsApplied);
            var theDesignSurface = history.GetValueIfExist(SurfaceLayerTypesV2.Design);
            var theNormalCutFill = history.GetValueIfExist(SurfaceLayerTypesV2.CutFill);
            var theAsAppliedCutFill = history.GetValueIfExist(SurfaceLayerTypesV2.CutFillAsApplied);

            // The as-applied cut/fill is only refreshed here, never created, so it must already
            // exist, for example from Calculate.
            if (theAsAppliedSurface == null || theDesignSurface == null || theNormalCutFill == null || theAsAppliedCutFill == null)
            {
                return;
            }

            // The zero range is set on the calling thread before the task starts, so it takes
            // effect even if the refresh is skipped.
            theAsAppliedCutFill.ZeroCutFillRange = zeroCutFillRange;
            var _ = projectVariables.Temp.CutFillStats;

            Task.Run(new Action(delegate
            {

                // TryEnter does not wait. If another refresh holds this surface, this request
                // returns at once and is not repeated. Because the return comes before the try,
                // Exit is only reached when the lock was taken.
                if (!Monitor.TryEnter(theAsAppliedSurface))
                {
                    return;
                }

                try
                {
                    if (theAsAppliedSurface == null || theDesignSurface == null || theNormalCutFill == null || theAsAppliedCutFill == null)
                    {
                        Telemetry.Warn("We found a null raster after Task.Run started in RefreshAsAppliedCutFillAsync", ("Task", "#6344"));
                        return;
                    }
                    // Design minus as-applied goes into a new grid that uses the design's null
                    // value, and the grid reference is replaced rather than edited in place.
                    theAsAppliedCutFill.Grid = GridHelpers.SubtractGridsToNewGrid(theDesignSurface.Grid, theAsAppliedSurface.Grid, theDesignSurface.NullValue);
                    try
                    {
                        // Only ArgumentNullException is caught. On that path the task logs the
                        // four rasters and returns without copying colors or raising the update
                        // event.
                        projectVariables.Temp.CutFillAsAppliedStats = CutFillStats.Calculate(theAsAppliedCutFill);
                    }
                    catch (ArgumentNullException ex)
                    {
                        Telemetry.TrackException(ex, false,
                            ("as applied raster null?", uq(theAsAppliedSurface)),
                            ("design raster", uq(theDesignSurface)),
                            ("cut/fill raster", uq(theNormalCutFill)),
                            ("cut/fill as applied raster", uq(theAsAppliedCutFill)),
                            ("Task", "#6344"));
                        return;
                    }

                    //this prevents a crash later if it findes debug data
                    var __ = projectVariables.Temp.CutFillStats;

                    // The normal cut/fill's colors and Z statistics are reused so that the
                    // as-applied map matches its legend.
                    theAsAppliedCutFill.ContinuousColorTable = theNormalCutFill.ContinuousColorTable;
                    theAsAppliedCutFill.ZStatistics = theNormalCutFill.ZStatistics;
                    theAsAppliedCutFill.ColorTableList = theNormalCutFill.ColorTableList;

                    void fireEvent() => WelveRix.Singleton.CommunicationsHub.FireOnAsAppliedUpdated();

                    // The event is raised on the UI thread at background priority, after pending
                    // higher-priority UI work.
                    DispatcherHelper.RunOnUI(fireEvent, DispatcherPriority.Background);//tell maps to refresh

                }
                finally
                {
                    Monitor.Exit(theAsAppliedSurface);
                }
            }));

        }

        /// <summary>
        /// Builds a one-line description for telemetry: "NULL" for a missing raster, otherwise "Not
        /// null: " then columns×rows, for example 200×150, followed by the UTM zone and hemisphere.
        /// </summary>
        internal static string uq(RasterStoreFast raster)
        {
            if (raster == null)
            {
                return "NULL";
            }

            return $"Not null: {raster.ColumnCount}×{raster.RowCount} {raster.UTMZone}{raster.UTMNS}";
        }


        public static (double cutFillRatio, double verticalOffset) ApplyCutFillRatioAndImportVolume(RasterStoreFast sourceRaster, RasterStoreFast targetRaster, double cutFillRatio, double importVolume, double allowableErrorMargin = 0.01)
        {
            if (sourceRaster == null)
            {
                throw new ArgumentNullException(nameof(sourceRaster));
            }

            if (targetRaster == null)
            {
                throw new ArgumentNullException(nameof(targetRaster));
            }

            // The envelopes are checked before the grid overload runs, because that overload
            // assumes both grids have the same size.
            GridHelpers.VerifyGridSizes(sourceRaster.Envelope, targetRaster.Envelope);

            return ApplyCutFillRatioAndImportVolume(sourceRaster.Grid, targetRaster.Grid, targetRaster.NullValue, targetRaster.Envelope, cutFillRatio, importVolume, allowableErrorMargin);
        }

        public static (double cutFillRatio, double verticalOffset) ApplyCutFillRatioAndImportVolume(double[,] rawGrid, double[,] targetGrid, double nullValue, Rect envelope, double cutFillRatio, double importVolume, double allowableErrorMargin = 0.01)
        {
            // set knobs
            if (cutFillRatio <= 0)
            {
                cutFillRatio = 1; //a cut fill ratio of zero is impossible and not desired.
            }

            var cutBE = 0.0; // combined cutBias
            // NaN passes the <= 0 test unchanged, so passing NaN skips the ratio step entirely
            // while import/export still runs.
            if (!double.IsNaN(cutFillRatio))
            {
                // The ratio step changes targetGrid through AddValueToGridInPlace; its own
                // returned ratio is not kept, but its bias is added to the combined bias.
                cutBE += applyCutFillRatio(rawGrid, targetGrid, nullValue, cutFillRatio, allowableErrorMargin).totalBias;
            }

            //apply import export
            if (importVolume != 0)
            {
                // Cell size is the envelope width divided by the grid's first dimension, rounded
                // to six places: a 100-unit width over 400 cells gives 0.25.
                double u = Math.Round(envelope.Width / targetGrid.GetLength(0), 6);

                var cutBI = GridHelpers.SetImportExport(importVolume, targetGrid, rawGrid, nullValue, u);
                // The returned bias sums the ratio step's bias and the import/export step's bias.
                cutBE += cutBI;// add the import/export bias
            }

            // The ratio is measured again after both steps, because import/export shifts it too.
            return (GridHelpers.CalculateCutFillRatio(rawGrid, targetGrid, nullValue), cutBE);
        }

        /// <summary>
        /// Adjust the cut/fill to match the desired ratio.
        /// </summary>
        /// <remarks>
        /// Assumes that the grids are the same size already.
        /// </remarks>
        /// <param name="rawGrid">Design grid.</param>
        /// <param name="targetGrid">As-found grid, to be modified.</param>
        /// <param name="nullValue">Null value.</param>
        /// <param name="targetCutFillRatio">Desired cut to fill ratio.</param>
        /// <param name="targetError">Allowed deviation from the desired ratio.</param>
        /// <returns>New ratio and cut bias applied for cut fill ratio.</returns>
        private static (double ratio, double totalBias) applyCutFillRatio(double[,] rawGrid, double[,] targetGrid, double nullValue, double targetCutFillRatio, double targetError)
        {
            // set knobs
            if (targetError <= 0)
            {
                // A non-positive tolerance is replaced with 0.01, the same as the public default.
                targetError = 0.01;
            }

            var ratio = GridHelpers.CalculateCutFillRatio(rawGrid, targetGrid, nullValue);

            var totalBias = 0.0;
            var iterations = 0;

            while ((Math.Abs(ratio - targetCutFillRatio) > targetError) // need to be within or acceptable range
                && (iterations < 500)) // but do not run 500 tests
            {
                // Each pass estimates a fresh bias from the current grid, because cells move
                // between above and below as the grid shifts.
                var estimatedBias = estimateCutBiasRequired(targetCutFillRatio, rawGrid, targetGrid, nullValue);

                // Stops early when the step is negligible (under 1e-6) or NaN; 0/0 arises when no
                // counted area is left and the numerator is zero.
                if (Math.Abs(estimatedBias) < 0.000001
                    || double.IsNaN(estimatedBias))
                {
                    break;
                }

                // totalBias is the sum of every shift applied, which is the grid's total offset
                // from its starting values.
                totalBias += estimatedBias;

                GridHelpers.AddValueToGridInPlace(targetGrid, nullValue, estimatedBias);

                ratio = GridHelpers.CalculateCutFillRatio(rawGrid, targetGrid, nullValue);

                iterations++;
            }

            // On non-convergence the grid keeps every bias already added; only an error is logged.
            if (iterations >= 500)
            {
                Telemetry.Error("Apply cut/fill ratio maxed out iterations. Convergence was not achieved.",
                    ("Task", "#6349"),
                    ("target ratio", targetCutFillRatio.ToString(CultureInfo.InvariantCulture)),
                    ("target error", targetError.ToString(CultureInfo.InvariantCulture)),
                    ("iteration count", iterations.ToString(CultureInfo.InvariantCulture)));
            }

            return (ratio, totalBias);
        }

        /// <summary>
        /// A simple method to estimate the amount of cut bias to add to the as-found to make it a particular cut : fill ratio.
        /// </summary>
        /// <remarks>
        /// Assumes that the grids are the same size already.
        /// </remarks>
        /// <param name="targetCutFillRatio">A desired cut to fill ratio.</param>
        /// <param name="rawGrid">Design grid.</param>
        /// <param name="targetGrid">As-found grid, to be modified.</param>
        /// <param name="targetNullValue">Null value.</param>
        /// <returns>
        /// The delta to add to <paramref name="targetGrid"/>, which will bring further closer the cut:fill ratio.
        /// </returns>
        private static double estimateCutBiasRequired(double targetCutFillRatio, double[,] rawGrid, double[,] targetGrid, double targetNullValue)
        {
            var volumeAbove = GridHelpers.UnitVolumeOfGridGreaterThan(rawGrid, targetGrid, targetNullValue);
            var volumeBelow = GridHelpers.UnitVolumeOfGridLessThan(rawGrid, targetGrid, targetNullValue);
            var areaAbove = GridHelpers.UnitAreaOfGridGreaterThan(rawGrid, targetGrid, targetNullValue);
            var areaBelow = GridHelpers.UnitAreaOfGridLessThan(rawGrid, targetGrid, targetNullValue);

            // Adding b is assumed to move b times the total counted area out of volumeAbove and
            // into volumeBelow; solving volumeAbove − bA = target·(volumeBelow + bA) gives this.
            // Example: target 1, above 300, below 100, areas 50 and 50 gives numerator (100 −
            // 300)/2 = −100 and b = 100/100 = 1, which leaves 200 and 200, a ratio of 1.
            var numerator = (targetCutFillRatio * volumeBelow - volumeAbove) / (1 + targetCutFillRatio);
            return -1 * numerator / (areaAbove + areaBelow);
        }

        #endregion
    }
}
