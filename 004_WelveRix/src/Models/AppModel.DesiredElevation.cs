/*
 * Builds a slope-constrained target surface from the selected design cells, and works out the
 * blade elevation, and optionally the cross slope, to suggest at a GPS position. The strip path
 * runs a preliminary fit with a widened, rotated slope range. It feeds that result back as the
 * source for the final fit, whose grid becomes the Target layer inside one history transaction.
 * The elevation path reads the Target, DesignSrc, CutFill and AsApplied layers of the current
 * history, then hands them to static workers with the settings. Those workers apply percentage or
 * static cut/fill limits, then as-applied rate limits, then the ignore-cuts clamp, in that order.
 * Every raster lookup goes through getCurrentRasterValue, which falls back to the nearest edge
 * value for points just outside the data.
 */
using CommonLib.Comms;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using JdEicHelpers;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WelveRix.Helpers;
using WelveRix.Properties;
using SurfaceLib.HelperCode;
using TwoDTree.Double;
using static CommonLib.HelperCode.UnitConversions;
using static NGettext.Wpf.Translation;
using CommonLib;
using CultureInfo = System.Globalization.CultureInfo;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {
        // Settings





        /// <summary>
        /// This method is used to create a surface of constrained slope.  The StripParameters object contains the information needed to create the surface.
        /// 
        /// It rejects any data point in rasterStoreSource that is not selected in the SelectionBitArray in the StripParameters object.
        /// It tries all the angles in the direction specified by the angle parameter and the unsigned amount of AngleRange.  It creates a test plane with slope of
        /// the slope magnitude in the chosenAngle direction.  The plane is then subtracted from the data points and the data points that fall within the constraints are placed in
        /// a bucket, while those outside of the constraints are placed in a 'fail bucket'.
        /// </summary>
        /// <param name="rasterStoreSource"></param>
        /// <param name="stripParameters"></param>
        /// <param name="verticalOffset"></param>
        /// <param name="stopwatch"></param>
        /// <param name="preliminary"></param>
        private async Task createStripsOfConstrainedSlopeAsync(RasterStoreFast rasterStoreSource, StripParameters stripParameters, double verticalOffset, Stopwatch stopwatch, bool preliminary = false)
        {
            // The clone is edited, so nulling unselected cells leaves the source store's grid
            // unchanged for the caller.
            var grid = GridHelpers.CloneGrid(rasterStoreSource.Grid);
            var nullValue = rasterStoreSource.NullValue;
            int columnCount = rasterStoreSource.ColumnCount;
            int rowCount = rasterStoreSource.RowCount;
            for (int i = 0; i < stripParameters.SelectionBitArray.Length; i++)
            {
                // Each bit index is mapped to a cell in row-major order; cells whose bit is clear
                // are set to the null value so they carry no data into BestStrips.
                var point = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, i);
                if (!stripParameters.SelectionBitArray.Get(i))
                {
                    grid[point.X, point.Y] = nullValue;
                }
            }

            // In the preliminary pass the direction is turned 90 degrees and the slope range
            // becomes symmetric about zero, e.g. SlopeMinimum -1.5 gives a range of -1.5 to 1.5;
            // SlopeMaximum is not used in that pass.
            var slopeDirection = preliminary ? AngleCalcs.AngleAdd(stripParameters.SlopeDirection, 90) : stripParameters.SlopeDirection;
            var slopeMinimum = preliminary ? -1 * Math.Abs(stripParameters.SlopeMinimum) : stripParameters.SlopeMinimum;
            var slopeMaximum = preliminary ? Math.Abs(stripParameters.SlopeMinimum) : stripParameters.SlopeMaximum;
            // The preliminary pass fits with no vertical offset; the rerun passes the slope
            // variables' VerticalOffset back in.
            verticalOffset = preliminary ? 0 : verticalOffset;
            try
            {
                using (BusyIndicationStatus.Start(_("Processing plane of multi-fit"), true))
                {
                    var incomplete = false;
                    double fractionComplete = 1;
                    // The fit runs on a thread-pool thread; incomplete and fractionComplete are
                    // written through the out parameters and read only after the await.
                    var shapeData = await Task.Run(() =>
                    {
                        return BestFitPlane.BestStrips(rasterStoreSource, grid, nullValue, slopeDirection, slopeMinimum, slopeMaximum, verticalOffset, out incomplete,
                            out fractionComplete);
                    });

                    if (incomplete)
                    {
                        // The shown percentage is the share of strips that failed, e.g.
                        // fractionComplete 0.875 shows 12.5%; the warning does not stop the
                        // method, so the valid strips are still used.
                        MessageBoxHelper.ShowNonblocking(_("Some strips in the Multi-Fit were too constrained") + $" ({100-100*fractionComplete:F1}%)." + Environment.NewLine +
                                                         _("Try allowing a wider range of slopes.") + Environment.NewLine + Environment.NewLine + _("Valid strips are shown."),
                            _("Caution"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    if (preliminary)
                    {
                        // The preliminary result becomes the source raster of a second,
                        // non-preliminary call, so this method runs at most twice per request and
                        // the first call returns without touching the layer history.
                        await tryRerunCreateStripsOfConstrainedSlopeAsync(shapeData, stripParameters, stopwatch);
                        return;
                    }

                    // The stored direction and magnitude of maximum slope are cleared to NaN
                    // before the new strip target is written.
                    ProjectVariables.Temp.BestFitParameters.DirectionMaximumOfSlope = double.NaN;
                    ProjectVariables.Temp.BestFitParameters.MaximumSlope = double.NaN;

                    var directionalStripsOfBestFitGrid = shapeData.DirectionalStripsOfBestFitGrid;
                    // The removal of CutFill and FinalResult and the write of Target are grouped
                    // in one transaction on the current history entry; the transaction is closed
                    // even when the fit returned no grid.
                    ProjectVariables.SurfaceRasterStoresHistory.Current.BeginTransaction();
                    ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.CutFill);
                    ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.FinalResult);

                    if (directionalStripsOfBestFitGrid != null)
                    {
                        // The DesignSrc layer supplies the envelope, UTM zone, data type and
                        // colour table list for the new Target store.
                        var newRasterStore = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.DesignSrc];
                        RasterStoreFast targetStore;
                        RasterStoreFast resultStoreFast;

                        if (ProjectVariables.Temp.SelectedRegion != null)
                        {
                            var activeRegion = ProjectVariables.Temp.SelectedRegion;
                            // With a region selected, the cut/fill ratio and import volume are
                            // applied against the part of the design grid inside the region's
                            // envelope, and the ratio reached is stored on the region.
                            var (ratio, volume) = CutFill.ApplyCutFillRatioAndImportVolume(GridHelpers.GetGridSubset(newRasterStore, activeRegion.SourceRaster.Envelope), directionalStripsOfBestFitGrid, nullValue, activeRegion.SourceRaster.Envelope,
                                activeRegion.SlopeVariables.CutFillRatio, activeRegion.ImportVolume);
                            activeRegion.OutputCutFillRatio = ratio;
                            var sourceRaster = activeRegion.SourceRaster;
                            var regionGrid = new RasterStoreFast(sourceRaster.RasterDataType, TCI.LayerNames[SurfaceLayerTypesV2.Target])
                            {
                                NullValue = sourceRaster.NullValue,
                                Envelope = sourceRaster.Envelope,
                                UTMNS = newRasterStore.UTMNS,
                                UTMZone = newRasterStore.UTMZone,
                                Grid = directionalStripsOfBestFitGrid,
                                ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(newRasterStore)
                            };
                            regionGrid.ContinuousColorTable = new ContinuousColorTables(regionGrid.ZStatistics, regionGrid.ColorTableList, false);
                            // Smoothing is applied per region here, which is why the whole-grid
                            // smoothing below is skipped when a region is selected.
                            activeRegion.OutputRaster = ProjectVariables.Temp.ConstrainedStripsSmooth ? RasterMorphs.ApplyGridSmooth(regionGrid) : regionGrid;
                            // The merge of all poly regions over the full design envelope replaces
                            // the strip grid, so the Target layer covers the whole design area and
                            // not only the selected region.
                            var mergedStoreFast = ProjectVariables.PolyRegions?.Merge(newRasterStore.Envelope);
                            directionalStripsOfBestFitGrid = mergedStoreFast.Grid;
                        }
                        else
                        {
                            // Grids are the same size, so apply this for simple software.
                            CutFill.ApplyCutFillRatioAndImportVolume(newRasterStore.Grid, directionalStripsOfBestFitGrid, nullValue, newRasterStore.Envelope,
                                ProjectVariables.Temp.SlopeVariables.CutFillRatio, ProjectVariables.ImportVolume);
                        }
                        targetStore = new RasterStoreFast(newRasterStore.RasterDataType, TCI.LayerNames[SurfaceLayerTypesV2.Target])
                        {
                            NullValue = nullValue,
                            Envelope = newRasterStore.Envelope,
                            UTMNS = newRasterStore.UTMNS,
                            UTMZone = newRasterStore.UTMZone,
                            Grid = directionalStripsOfBestFitGrid,
                            ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(newRasterStore)
                        };
                        // The colour table is built after the store exists because it needs the
                        // store's own Z statistics from the new grid.
                        targetStore.ContinuousColorTable = new ContinuousColorTables(targetStore.ZStatistics, targetStore.ColorTableList, false);

                        // Without a region, the optional smoothing is applied once to the whole
                        // target.
                        if (ProjectVariables.Temp.SelectedRegion == null)
                            resultStoreFast = ProjectVariables.Temp.ConstrainedStripsSmooth ? RasterMorphs.ApplyGridSmooth(targetStore) : targetStore;
                        else
                            resultStoreFast = targetStore;
                        ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Target] = resultStoreFast;
                        if (ProjectVariables.Temp.SelectedRegion == null)
                            CopyRasterStoresToRegions();
                        // The warning is checked against the grid actually stored in Target when
                        // smoothing is on, otherwise against the unsmoothed strip grid.
                        displayMaxCutWarningIfNeeded(newRasterStore, ProjectVariables.Temp.ConstrainedStripsSmooth ? resultStoreFast.Grid : directionalStripsOfBestFitGrid);
                        // CutFill was removed above and is rebuilt here from the new Target.
                        CutFill.Calculate(this);


                    }
                    ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();
                    // Stats, telemetry and the cache of slope variables run after the transaction
                    // ends, also when no strip grid was produced.
                    DesignStatsCalculator.GenerateAndLogStats(this);

                    Debug.Assert(stopwatch != null, "stopwatch != null");
                    Telemetry.Obsolete_TrackRequest("[Apply]Multi fit", stopwatch, true);

                    CacheUtil.CacheValues(ProjectVariables.Temp.SlopeVariables);
                }
            }
            catch (GridSizeException error)
            {
                // Only GridSizeException is caught; it is shown to the user and sent to telemetry,
                // and any other exception propagates to the caller.
                MessageBoxHelper.ShowNonblocking(_("Unable to apply design.") + Environment.NewLine + _("Detail: ") + error.Message, "");
                Telemetry.TrackException(error);
            }
        }

        /// <summary>
        /// Wraps the preliminary strip grid in a store that copies metadata from the active source
        /// (the selected region's source raster, or DesignSrc), then runs the final fit on it with
        /// the matching vertical offset; nothing happens when the preliminary fit returned no grid.
        /// </summary>
        private async Task tryRerunCreateStripsOfConstrainedSlopeAsync(BestFitResult results, StripParameters stripParameters, Stopwatch stopwatch)
        {
            RasterStoreFast newRasterStore;
            ConstrainedSlopeVariables slopeVariables;
            // The slope variables must come from the same place as the raster so the rerun uses
            // that region's vertical offset and not the project-level one.
            if (ProjectVariables.Temp.SelectedRegion != null)
            {
                // This is a polyregion
                var polyRegion = ProjectVariables.Temp.SelectedRegion;
                newRasterStore = polyRegion.SourceRaster;
                slopeVariables = polyRegion.SlopeVariables;
            }
            else
            {
                // This is a main level region
                newRasterStore = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.DesignSrc];
                slopeVariables = ProjectVariables.Temp.SlopeVariables;
            }

            if (results.DirectionalStripsOfBestFitGrid != null)
            {
                // we have a grid from which we can create cutfill
                var resultRasterStore = new RasterStoreFast(newRasterStore.RasterDataType, TCI.LayerNames[SurfaceLayerTypesV2.Target])
                {
                    NullValue = newRasterStore.NullValue,
                    Envelope = newRasterStore.Envelope,
                    UTMNS = newRasterStore.UTMNS,
                    UTMZone = newRasterStore.UTMZone,
                    Grid = results.DirectionalStripsOfBestFitGrid,
                    ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(newRasterStore)
                };
                resultRasterStore.ContinuousColorTable = new ContinuousColorTables(resultRasterStore.ZStatistics, resultRasterStore.ColorTableList, false);
                // The same StripParameters are reused, so the same selection bits null the same
                // cells in the second pass.
                await createStripsOfConstrainedSlopeAsync(resultRasterStore, stripParameters, slopeVariables.VerticalOffset, stopwatch);
            }
        }

        /// <summary>
        /// Sums the cut and the fill between the raw grid and the target grid, biased by the given cut and fill biases,
        /// and returns the absolute ratio of cut to fill.
        /// </summary>
        /// <param name="rawGrid"></param>
        /// <param name="targetGrid"></param>
        /// <param name="targetNullValue"></param>
        /// <param name="cutBias"></param>
        /// <param name="fillBias"></param>
        /// <returns></returns>
        private double calculateCutFillRatio(double[,] rawGrid, double[,] targetGrid, double targetNullValue, double cutBias, double fillBias)
        {
            var cutImportVolume = 0.0;
            var fillImportVolume = 0.0;
            var rawRows = rawGrid.GetLength(0);
            var rawColumns = rawGrid.GetLength(1);
            var targetRows = targetGrid.GetLength(0);
            var targetColumns = targetGrid.GetLength(1);
            for (var x = 0; x < targetRows; x++)
            {
                for (var y = 0; y < targetColumns; y++)
                {
                    // Null target cells and target cells past the raw grid's bounds are skipped,
                    // so grids of different sizes are compared only over their overlap.
                    if ((targetGrid[x, y] == targetNullValue) || (x >= rawRows) || (y >= rawColumns)) continue;

                    // The bias is taken off the target height, cutBias where raw is above target
                    // and fillBias otherwise; e.g. raw 10, target 9, cutBias 0.2 gives height 8.8
                    // and diff -1.2, added to cut.
                    var height = targetGrid[x, y] - (rawGrid[x, y] > targetGrid[x, y] ? cutBias : fillBias);
                    var diff = height - rawGrid[x, y];
                    if (diff < 0)
                        cutImportVolume += diff;
                    if (diff > 0)
                        fillImportVolume += diff;
                }
            }
            // Example: cut -1.2 and fill 0.7 give 1.714; zero fill gives infinity, and zero cut
            // with zero fill gives NaN.
            return Math.Abs(cutImportVolume / fillImportVolume);
        }

        /// <summary>
        /// Returns the interpolated raster value at a UTM point, or, where that is null, the value
        /// of the nearest edge node; gpsIsOffMap is set only when that node is more than twice
        /// OffMapDistanceInMeters away, in which case the raster's null value is returned.
        /// </summary>
        public static double getCurrentRasterValue(
            RasterStoreFast rasterStore, TwoDTree.Double.TwoDTree<double> edgesKdTree, Point utmPoint, out bool gpsIsOffMap, DictionaryQueue<Point<int>,double?> overrideValues = null
        )
        {
            gpsIsOffMap = false;
            // overrideValues lets callers pass recently recorded values that this lookup uses
            // together with the raster.
            var currentValue = RasterMorphs.GetRasterValueClosestTriangle<RasterStoreFast>(rasterStore, utmPoint.X, utmPoint.Y, overrideValues);
            if (currentValue == rasterStore.NullValue)
            {
                // The edge tree is searched in grid coordinates, so the point is converted first
                // and the nearest node is turned back into UTM to measure a real distance.
                var ptInGridCoords = GridHelpers.GetGridLocation(rasterStore.Envelope, rasterStore.Grid, utmPoint);
                var close = edgesKdTree.NearestNode(ptInGridCoords.X, ptInGridCoords.Y);
                var closestPtInUtmCoords = RasterMorphs.GridPoint2UTM(rasterStore, (int)close.Point.X, (int)close.Point.Y);
                var distance = GeoCalcs.Distance(utmPoint, closestPtInUtmCoords);
                // Example with OffMapDistanceInMeters 5: a distance of 3 returns the edge value, 7
                // returns the edge value plus 0.1, and 12 flags off-map and returns the null
                // value.
                if (distance > Instance.ApplicationSettings.OffMapDistanceInMeters * 2)
                {
                    gpsIsOffMap = true;
                }
                else if (distance > Instance.ApplicationSettings.OffMapDistanceInMeters)
                {
                    gpsIsOffMap = false;
                    currentValue = close.Value + 0.1;
                }
                else
                {
                    gpsIsOffMap = false;
                    currentValue = close.Value;
                }
            }

            return currentValue;
        }

        /// <summary>
        /// This returns the desired cut/fill elevation given a predefined cut and fill limit (not max), any other provided constraints and a GPS blade location. 
        /// Limits provides the UI with a reasoning as to why an extreme blade value was given.
        /// </summary>
        /// <param name="bladePoint">global Blade position (from a GPS/RTK) for which to find elevation</param>
        /// <returns>Limit reason, and the suggested blade elevation (in cutfill terms with no dimension)</returns>
        private (Limits limits, double? suggestedBladeElevation) getDesiredElevation(Point bladePoint)
        {
            // Returns the default tuple (default limits, null elevation) when there is no current
            // history entry.
            var projectRasterStoresHistory = ProjectVariables.SurfaceRasterStoresHistory?.Current;
            if (projectRasterStoresHistory == null)
                return default;
            var targetRasterStore = projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.Target);
            var elevationRasterStore = projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.DesignSrc);
            var cutFillStore = projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.CutFill);
            // kind of a hack.  settings only updates when the user presses the 'Save' button.  Get's the valeus updated constantly
            var tq = GPSManager.TractorQueue; if (tq != null) { var imp = ApplicationSettings.Implement; if (imp != null) {
                tq.TractorToImplementOffset = imp.Implement1GpsHeight - imp.TractorGpsHeight;
                tq.InactiveClearance = imp.NotRippingAutoRaise;
            }}
            // The ripping branch is chosen when the implement type is Ripper; the tractor queue is
            // then the elevation source instead of the Target raster.
            return GetDesiredElevation(bladePoint, 
                targetRasterStore, 
                elevationRasterStore, 
                cutFillStore,
                ApplicationSettings.MaxTotalCutFillType, 
                ProjectVariables.Temp.CutLimit,
                ProjectVariables.Temp.MaxStaticCutFillLimitPercentage,
                ProjectVariables.Temp.FillLimit, 
                ApplicationSettings.LimitFillIsEnabled, 
                ApplicationSettings.LimitCutIsEnabled, 
                ApplicationSettings.MaxCutChangeFromAsApplied,
                ApplicationSettings.MaxFillChangeFromAsApplied, 
                projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.AsApplied), 
                _trailingPoints, 
                ApplicationSettings.IgnoreCuts,
                ApplicationSettings.Implement.TypeOfEquipment == EquipmentType.Ripper,
                GPSManager?.TractorQueue);
        }

        /// <summary>
        /// Same layer lookup as getDesiredElevation, but it samples a line of points across the
        /// blade for a blade elevation and cross slope; it does not refresh the tractor queue
        /// offsets.
        /// </summary>
        private (Limits limits, double? suggestedBladeElevation, double? suggestedCrossSlope) getDesiredElevationWithCrossSlope(Point3D bladePoint, double headingDegrees, double implementWidth)
        {
            var projectRasterStoresHistory = ProjectVariables.SurfaceRasterStoresHistory?.Current;
            if (projectRasterStoresHistory == null)
                return default;
            var targetRasterStore = projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.Target);
            var elevationRasterStore = projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.DesignSrc);
            var cutFillStore = projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.CutFill);
            return GetDesiredElevationAndCrossSlope(bladePoint, targetRasterStore, elevationRasterStore, cutFillStore, ApplicationSettings.Implement.TypeOfEquipment, ApplicationSettings.MaxTotalCutFillType, ProjectVariables.Temp.CutLimit,
                ProjectVariables.Temp.MaxStaticCutFillLimitPercentage,
                ProjectVariables.Temp.FillLimit, ApplicationSettings.LimitFillIsEnabled, 
                ApplicationSettings.LimitCutIsEnabled, ApplicationSettings.MaxCutChangeFromAsApplied, ApplicationSettings.MaxFillChangeFromAsApplied, projectRasterStoresHistory.GetValueIfExist(SurfaceLayerTypesV2.AsApplied),
                _trailingPoints, ApplicationSettings.IgnoreCuts, headingDegrees, implementWidth, ApplicationSettings.Implement.BladePositioner, 
                IsCrossSlopeControlEngaged, CrossSlope, ApplicationSettings.Implement.BladeControlDistance
            );
        }

        /// <summary>
        /// The result is the target elevation at the blade point, then narrowed in turn by the
        /// percentage or static cut/fill limits, the as-applied rate limits and the ignore-cuts
        /// clamp; the returned flags record which steps changed it.
        /// </summary>
        public static (Limits limits, double? suggestedBladeElevation) GetDesiredElevation(
            Point bladePoint, RasterStoreFast designRaster, RasterStoreFast elevationRaster, RasterStoreFast cutFillRaster,
            LorvaLioMaxTotalCutFillTypes MaxTotalCutFillType, double cutLimit, double maxStaticCutFillLimitPercentage, double fillLimit, bool limitFillIsEnabled, bool limitCutIsEnabled,
            double maxCutChangeFromAsApplied, double maxFillChangeFromAsApplied, RasterStoreFast asAppliedRaster, DictionaryQueue<Point<int>, double?> _trailingPoints, bool ignoreCuts,
            bool ripping, SurveyQueue tractorQueue)
        {
            // A missing Target, DesignSrc or CutFill layer gives the default tuple, meaning no
            // suggestion.
            if (designRaster==null || elevationRaster==null || cutFillRaster==null)
                return default;

            var finalLimits = Limits.UnLimited;

            // For ripping this value is replaced below, so being off the Target raster only stops
            // the non-ripping path.
            var currentTarget = getCurrentRasterValue(designRaster, designRaster.EdgesKdTree,
                bladePoint, out var targetOffMap);
            double currentCutFill;

            if (!ripping)
            {
                // Off the Target map there is no suggestion; the cut/fill lookup's own off-map
                // flag is not checked, so an off-map cut/fill lookup returns the null value.
                if (targetOffMap)
                    return default;

                // the overhead of having raw blade sampled data available for all the times you get the suggested blade elevation incurrs too much of a performance issue
                currentCutFill = getCurrentRasterValue(cutFillRaster, cutFillRaster.EdgesKdTree,
                    bladePoint, out var cutFillOffMap);
            }
            else
            {
                // Elevation comes from the tractor's recorded survey near the blade point; no
                // sample gives NaN and the call returns no suggestion.
                var tractorElevation = tractorQueue?.SampleNearest(bladePoint, 100) ?? double.NaN;
                if (double.IsNaN(tractorElevation))
                    return default;

                currentCutFill = RasterMorphs.GetRasterValueClosestQuad(cutFillRaster, bladePoint);
                // A null cut/fill is treated as zero, so the target is then the tractor elevation
                // itself.
                if (currentCutFill == cutFillRaster.NullValue)
                    currentCutFill = 0;

                // Example: tractor elevation 100.00 and cut/fill -0.30 give 99.70; cut/fill 0.20
                // with clearance 0.05 gives 100.25, as clearance is added only for zero or fill.
                currentTarget = tractorElevation + currentCutFill;
                if (currentCutFill >= 0 && tractorQueue != null)
                    currentTarget += tractorQueue.InactiveClearance;
            }
            var suggestedElevation = currentTarget;

            // Negative cut/fill is treated as cut and positive as fill; the percentage step runs
            // only if at least one limit is within maxStaticCutFillLimitPercentage, and only the
            // side whose limit is within it is scaled.
            if (MaxTotalCutFillType == LorvaLioMaxTotalCutFillTypes.Percentage && (cutLimit <= maxStaticCutFillLimitPercentage || fillLimit <= maxStaticCutFillLimitPercentage))
            {
                if (currentCutFill < 0 && cutLimit <= maxStaticCutFillLimitPercentage)
                {
                    // Only the given percentage of the cut is kept, e.g. target 99.0, cut/fill
                    // -1.0, cutLimit 40: 99 + 1 - 0.4 = 99.6.
                    var cutAdjust = currentCutFill * (cutLimit/100);
                    suggestedElevation = suggestedElevation - currentCutFill + cutAdjust;
                }
                else if (currentCutFill > 0 && fillLimit <= maxStaticCutFillLimitPercentage)
                {
                    // Example: target 101.0, cut/fill 1.0, fillLimit 50 gives 101 - 1 + 0.5 =
                    // 100.5.
                    var fillAdjust = currentCutFill * (fillLimit / 100);
                    suggestedElevation = suggestedElevation - currentCutFill + fillAdjust;
                }
                // An unchanged elevation adds no flag; a raised one (a reduced cut) adds AtCut and
                // a lowered one (a reduced fill) adds AtBoth.
                finalLimits |= currentTarget==suggestedElevation ? Limits.UnLimited : suggestedElevation>currentTarget ? Limits.AtCut : Limits.AtBoth;
            }
            else
            {
                if (MaxTotalCutFillType == LorvaLioMaxTotalCutFillTypes.Static)
                {
                    // Cut deeper than cutLimit is capped at cutLimit below target minus cut/fill,
                    // e.g. target 98, cut/fill -2, cutLimit 0.5 gives 98 + 2 - 0.5 = 99.5.
                    if (currentCutFill < 0 && cutLimit*-1 > currentCutFill)
                    {
                        suggestedElevation = suggestedElevation - currentCutFill - cutLimit;
                        finalLimits |= Limits.StaticCut;
                    }
                    else if (currentCutFill > 0 && fillLimit < currentCutFill)
                    {
                        // Fill beyond fillLimit is capped the same way, e.g. target 102, cut/fill
                        // 2, fillLimit 0.5 gives 100.5; for any other limit type no cut/fill limit
                        // is applied.
                        suggestedElevation = suggestedElevation - currentCutFill + fillLimit;
                        finalLimits |= Limits.StaticFill;
                    }
                }
            }
            

            if ((limitFillIsEnabled || limitCutIsEnabled) && asAppliedRaster != null)
            {
                // The trailing points passed as overrides let the as-applied lookup include values
                // recorded during the current pass.
                var currentExisting = getCurrentRasterValue(asAppliedRaster, asAppliedRaster.EdgesKdTree, bladePoint, out var existingOffMap, _trailingPoints);

                var changeFromAsApplied = suggestedElevation - currentExisting;
                var rateLimit = 0.0;
                // The change allowed from the as-applied surface lies between
                // -maxCutChangeFromAsApplied and +maxFillChangeFromAsApplied; only a change
                // outside that band is limited, and only on the side whose limit is enabled.
                if (changeFromAsApplied > maxFillChangeFromAsApplied || changeFromAsApplied < maxCutChangeFromAsApplied * -1)
                {
                    if (Math.Sign(changeFromAsApplied) <= 0)
                    {
                        if (limitCutIsEnabled)
                        {
                            rateLimit = maxCutChangeFromAsApplied;
                            finalLimits |= Limits.DynamicCut; 
                        }
                    }
                    else if(Math.Sign(changeFromAsApplied) > 0) 
                    {
                        if (limitFillIsEnabled)
                        {
                            rateLimit = maxFillChangeFromAsApplied;
                            finalLimits |= Limits.DynamicFill;
                        }
                    }

                    // Example: as-applied 100.0, suggested 99.5, maxCut 0.2 gives a change of -0.5
                    // and a result of 99.8; if the side's limit is disabled no flag is set and the
                    // elevation is left as it was.
                    if (finalLimits.HasFlag(Limits.DynamicFill) || finalLimits.HasFlag(Limits.DynamicCut))
                        suggestedElevation = currentExisting + rateLimit * Math.Sign(changeFromAsApplied);
                }
            }

            // When cuts are ignored the suggestion is never below the DesignSrc elevation at the
            // blade point.
            if (ignoreCuts)
            {
                var currentElevations = getCurrentRasterValue(elevationRaster, elevationRaster.EdgesKdTree,
                                                              bladePoint, out var currentElevationOffMap);
                if (suggestedElevation < currentElevations)
                {
                    suggestedElevation = currentElevations;
                    // The flags are replaced, not combined, so IgnoreCuts hides any earlier limit
                    // flags.
                    finalLimits = Limits.IgnoreCuts;
                }
            }

            // The first logged value is target minus cut/fill at the point, logged beside the
            // target, the suggestion and the limit flags.
            CommonLib.HelperCode.IO.DiagnosticsLogger.Log($"DIAG EleDesTarReaRea {currentTarget - currentCutFill:F4} {currentTarget:F4} {suggestedElevation:F4} {(int)finalLimits} ({finalLimits})");
            return (finalLimits, suggestedElevation);
        }

        /// <summary>
        /// Same limit sequence as GetDesiredElevation, but applied to blade elevations fitted to
        /// profiles sampled across the implement, with the cross slope interpolated from the
        /// current and target blade positions.
        /// </summary>
        public static (Limits limits, double? suggestedBladeElevation, double? suggestedCrossSlope) GetDesiredElevationAndCrossSlope(
                                                    Point3D bladePoint, RasterStoreFast designRaster, RasterStoreFast elevationRaster,
                                                    RasterStoreFast cutFillRaster,
                                                    EquipmentType typeOfEquipment,
                                                    LorvaLioMaxTotalCutFillTypes MaxTotalCutFillType, double cutLimit, double maxStaticCutFillLimitPercentage, double fillLimit,
                                                    bool limitFillIsEnabled, bool limitCutIsEnabled, double maxCutChangeFromAsApplied, double maxFillChangeFromAsApplied,
                                                    RasterStoreFast asAppliedRaster,
                                                    DictionaryQueue<Point<int>, double?> _trailingPoints,
                                                    bool ignoreCuts, double headingDegrees, double implementWidth, BladePositionAlgorithm bladePositioning, bool autoCrossSlope, double chosenCrossSlope, double dControl)
        {
            if (designRaster == null || elevationRaster == null || cutFillRaster == null)
                return default;

            // A NaN chosen cross slope is treated as level.
            if (double.IsNaN(chosenCrossSlope))
                chosenCrossSlope = 0;

            var bladePoint2d = bladePoint.ToPoint();
            var finalLimits = Limits.UnLimited;

            var currentTarget = getCurrentRasterValue(designRaster, designRaster.EdgesKdTree, bladePoint2d, out var targetOffMap);
            var currentCutFillHere = getCurrentRasterValue(cutFillRaster, cutFillRaster.EdgesKdTree, bladePoint2d,
                out var cutFillOffMap);
            // Only the Target lookup's off-map flag stops the calculation; the cut/fill and
            // DesignSrc flags are not checked.
            if (targetOffMap)
                return default;

            var currentElevationHere = getCurrentRasterValue(elevationRaster, elevationRaster.EdgesKdTree,
                bladePoint2d, out var elevationOffMap);

            // The centre values already looked up are passed in so both profiles hold the same
            // centre points as the single-point lookups.
            var targetElevationsUnderBlade = SampleUnderBlade(designRaster, bladePoint2d, headingDegrees, implementWidth, currentTarget);
            var currentElevationsUnderBlade = SampleUnderBlade(elevationRaster, bladePoint2d, headingDegrees, implementWidth, currentElevationHere);
            // An empty profile means no usable samples across the blade, so no suggestion is
            // returned.
            if (targetElevationsUnderBlade.Count == 0 || currentElevationsUnderBlade.Count == 0)
                return default;
            if (ignoreCuts)
            {
                // Modify targets to fill
                for (int i = 0; i < targetElevationsUnderBlade.Count; i++)
                {
                    var targetX = targetElevationsUnderBlade[i].X;
                    // Samples are paired by exact X offset, which holds when both rasters give the
                    // same sample count and spacing; unmatched target samples keep their value, so
                    // the target profile is raised to current ground only where both exist.
                    var j = currentElevationsUnderBlade.FindIndex(p => p.X == targetX);
                    if (j < 0)
                        continue;
                    var currentElevation = Math.Max(targetElevationsUnderBlade[i].Y, currentElevationsUnderBlade[j].Y);
                    targetElevationsUnderBlade[i] = new Point(targetElevationsUnderBlade[i].X, currentElevation);
                }
            }

            // The cross slope is fixed to chosenCrossSlope when auto cross-slope is off; target
            // and current profiles are fitted with the same positioner and control distance so
            // their results can be compared.
            var (targetBladeElev, targetCrossSlope) = PolyLineUtils.GetBladePosition(targetElevationsUnderBlade, bladePositioning, chosenCrossSlope, !autoCrossSlope, dControl);
            var (currentBladeElev, currentCrossSlope) = PolyLineUtils.GetBladePosition(currentElevationsUnderBlade, bladePositioning, chosenCrossSlope, !autoCrossSlope, dControl);

            var suggestedElevation = targetBladeElev;

            // Percentage limits work as in GetDesiredElevation but scale the centre-point cut/fill
            // against the fitted target blade elevation instead of the raw target.
            if (MaxTotalCutFillType == LorvaLioMaxTotalCutFillTypes.Percentage && (cutLimit <= maxStaticCutFillLimitPercentage || fillLimit <= maxStaticCutFillLimitPercentage))
            {
                if (currentCutFillHere < 0 && cutLimit <= maxStaticCutFillLimitPercentage)
                {
                    var cutAdjust = currentCutFillHere * (cutLimit / 100);
                    suggestedElevation = suggestedElevation - currentCutFillHere + cutAdjust;
                }
                else if (currentCutFillHere > 0 && fillLimit <= maxStaticCutFillLimitPercentage)
                {
                    var fillAdjust = currentCutFillHere * (fillLimit / 100);
                    suggestedElevation = suggestedElevation - currentCutFillHere + fillAdjust;
                }

                finalLimits |= targetBladeElev == suggestedElevation ? Limits.UnLimited : suggestedElevation > targetBladeElev ? Limits.AtCut : Limits.AtBoth;
            }
            else
            {
                // Unlike GetDesiredElevation, the static caps here set AtCut or AtBoth by
                // direction of change rather than StaticCut or StaticFill.
                if (MaxTotalCutFillType == LorvaLioMaxTotalCutFillTypes.Static)
                {
                    if (currentCutFillHere < 0 && cutLimit * -1 > currentCutFillHere)
                    {
                        suggestedElevation = suggestedElevation - currentCutFillHere - cutLimit;
                    }
                    else if (currentCutFillHere > 0 && fillLimit < currentCutFillHere)
                    {
                        suggestedElevation = suggestedElevation - currentCutFillHere + fillLimit;
                    }

                    finalLimits |= targetBladeElev == suggestedElevation ? Limits.UnLimited : suggestedElevation > targetBladeElev ? Limits.AtCut : Limits.AtBoth;
                }
            }
            
            // Limit cut/fill effect limits, and can Dis/En-able these due to GPS concerns
            if ((limitFillIsEnabled || limitCutIsEnabled) && asAppliedRaster != null)
            {
                var currentExisting = getCurrentRasterValue(asAppliedRaster, asAppliedRaster.EdgesKdTree, bladePoint2d, out var existingOffMap, _trailingPoints);

                var changeFromAsApplied = suggestedElevation - currentExisting;
                var rateLimit = 0.0;
                // As-applied rate limiting is the same as in GetDesiredElevation, measured at the
                // blade centre.
                if (changeFromAsApplied > maxFillChangeFromAsApplied || changeFromAsApplied < maxCutChangeFromAsApplied * -1)
                {
                    if (Math.Sign(changeFromAsApplied) <= 0)
                    {
                        if (limitCutIsEnabled)
                        {
                            rateLimit = maxCutChangeFromAsApplied;
                            finalLimits |= Limits.DynamicCut;
                        }
                    }
                    else if (Math.Sign(changeFromAsApplied) > 0)
                    {
                        if (limitFillIsEnabled)
                        {
                            rateLimit = maxFillChangeFromAsApplied;
                            finalLimits |= Limits.DynamicFill;
                        }
                    }

                    if (finalLimits.HasFlag(Limits.DynamicFill) || finalLimits.HasFlag(Limits.DynamicCut))
                        suggestedElevation = currentExisting + rateLimit * Math.Sign(changeFromAsApplied);
                }
            }

            // If we are ignoring cut
            if (ignoreCuts && suggestedElevation < currentBladeElev)
            {
                // The clamp is to the blade elevation fitted on current ground, not the
                // centre-point elevation, and it replaces all earlier limit flags.
                suggestedElevation = currentBladeElev;
                finalLimits = Limits.IgnoreCuts;
            }

            // The cross slope is worked out from the suggested elevation together with the current
            // and target blade elevation and cross slope pairs.
            var suggestedCrossSlopeDegrees = interpolateXValueToYValue(suggestedElevation, currentBladeElev,
                currentCrossSlope, targetBladeElev, targetCrossSlope);
            CommonLib.HelperCode.IO.DiagnosticsLogger.Log($"DIAG EleDesTarReaSonBlaPosEbpDbp {currentElevationHere:F4} {currentTarget:F4} {suggestedElevation:F4} {(int)finalLimits} ({finalLimits}) {(int)bladePositioning} ({bladePositioning}) {currentBladeElev:F4} {targetBladeElev:F4}");

            return (finalLimits, suggestedElevation, suggestedCrossSlopeDegrees);
        }

        /// <summary>
        /// Returns a profile across the blade as points of signed offset from the centre (X) and
        /// raster value (Y), in increasing X, with null-valued samples left out; up to 2 ×
        /// cellsUnderBlade + 1 points.
        /// </summary>
        public static List<Point> SampleUnderBlade (
            RasterStoreFast raster, Point bladePoint2d, double headingDegrees,
            double implementWidth, double centerElevation)
        {
            // e.g. Raster CW = 0.016163793103, ImplementWidth = 19', centerElevation = 1094.73 (meters)
     
            // Avoid an impementWidth of a few cells since it really needs a small implement width
            // to break the 45 degree nature of the cuts. i.e. 2 raster cells at 6%ish would almost hug 45 degrees.
            // Also avoid absurdly high numbers since that may have a negative impact on performance after a point.
            // 0.5 multiples to do left and right from center.
            int cellsUnderBlade = Math.Max(3, Math.Min(31, (int)Math.Round(0.5 * implementWidth / raster.CellWidth))); // 0.5 * 19'/0.016163793103 = 589 => 31
            // The unit step is perpendicular to (sin h, cos h); the offset is added straight to
            // the blade point, so implementWidth must be in the same units as the raster's
            // coordinates and CellWidth.
            Vector offset = new Vector(Math.Cos(Deg2Rad(headingDegrees)), -Math.Sin(Deg2Rad(headingDegrees))); // [ 0.99999905429475425, -0.0013799345329167185 ]
            // Spacing is half the width divided by the sample count, so the outermost samples sit
            // at plus and minus half the implement width, e.g. width 6 with 6 per side gives 0.5
            // and ends at ±3.
            double cellSpacing = 0.5 * implementWidth / cellsUnderBlade; // 0.5 * 19' / 31 = 0.31 => 0.2061
            offset *= cellSpacing; // [ 0.31 / 0.0162 = 19.13, -0.0214 ] => [ 0.2061 * 0.99999905429475425 = 0.2061, -0.2061 * 0.0013799345329167185 = 0.000284 ]
            List<Point> targetElevationsUnderBlade = new List<Point>();

            // the value of null value must be checked during iterations because there is variability for the
            // overall search region
            double nullValue = raster.NullValue;

            for (int i = -cellsUnderBlade; i < 0; i++)
            { 
                // Points up to twice the off-map distance past the data take nearest-edge values;
                // farther points return the null value and are dropped.
                var curVal = getCurrentRasterValue(raster, raster.EdgesKdTree, bladePoint2d + i * offset, out var offMap);
                if (curVal != nullValue)
                    targetElevationsUnderBlade.Add(new Point(i * cellSpacing, curVal));
            }
            
            // The centre is added only if the caller's centre value is not null, so a profile can
            // have a gap at X = 0.
            if (centerElevation != nullValue)
            targetElevationsUnderBlade.Add(new Point(0, centerElevation));
            
            for (int i = 1; i <= cellsUnderBlade; i++)
            {
                var curVal = getCurrentRasterValue(raster, raster.EdgesKdTree, bladePoint2d + i * offset, out var offMap);
                if (curVal != nullValue)
                    targetElevationsUnderBlade.Add(new Point(i*cellSpacing, curVal));
            }
            
            // Sides can differ in length when samples are dropped, so callers must not assume
            // symmetric or evenly spaced points.
            return targetElevationsUnderBlade;
        }
    }
}
