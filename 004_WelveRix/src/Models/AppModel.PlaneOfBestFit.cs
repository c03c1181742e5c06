/*
 * Fits design surfaces to an elevation raster in three ways: constrained-slope strips, a plain
 * plane of best fit, and a directional plane of best fit. Each path clears the Cut and Fill layers
 * from the current raster-store history entry, masks or selects the cells to fit, and stores the
 * fitted surface as the Corrected layer. A selected region in ProjectVariables.Temp switches each
 * path between region-level and project-level cut/fill settings and result storage. After storing,
 * the plane paths copy stores to regions, check the maximum-cut warning, recalculate cut/fill, log
 * design stats and record telemetry. The directional variant does this inside an event handler
 * raised by the fitting object.
 */
using WelveRix.Helpers;

using CommonLib;

using CommonLib.HelperCode;

using MapLib;

using System;

using System.Diagnostics;

using System.Threading;

using System.Threading.Tasks;

using System.Windows;

using NGettext.Wpf;

namespace WelveRix.Models;

public partial class AppModel : CommonLib.HelperCode.NotifyPropertyChanged
{
    #region Methods

    /// <summary>
    /// Validates the raster history, clears Cut and Fill, chooses slope settings and the source
    /// elevation raster, rejects an inverted slope range, and hands a strip-parameter set to the
    /// strip builder.
    /// </summary>
    public void ApplyConstrainedSlopes()
    {
        // Started before any validation or layer changes, so the timing handed to the strip step
        // covers the whole apply.
        var stopwatch = Stopwatch.StartNew();

        var rasterStores = ProjectVariables.SurfaceRasterStoresHistory;

        if (rasterStores is null) {
            throw new InvalidOperationException("rasterStores was null");
        }

        if (rasterStores.Current is null) {
            throw new InvalidOperationException("rasterStores.Current was null");
        }

        // Reset and layer removal are grouped in one history transaction, so they form a single
        // history step.
        rasterStores.BeginTransaction();

        ResetCurrentDesignIfNeeded();

        rasterStores.Current.Remove(SurfaceLayerTypesV2.Cut);
        rasterStores.Current.Remove(SurfaceLayerTypesV2.Fill);

        // Read after ResetCurrentDesignIfNeeded, so whatever that call leaves in Temp decides the
        // region or project branch below.
        var selectedRegion = ProjectVariables.Temp.SelectedRegion;

        rasterStores.EndTransaction();

        ProjectVariables.Temp.HasChangedClonedRasterStore = true;

        RasterStoreFast            rasterStoreElevation;
        ConstrainedSlopeVariables? slopeVariables;

        // Without a region the project ratio is copied into both the current and target ratio, and
        // the fit works on the whole-project Corrected layer.
        if (selectedRegion == null) {
            if (ProjectVariables.Temp.SlopeVariables == null) {
                throw new InvalidOperationException("SlopeVariables was null");
            }
            ProjectVariables.Temp.SlopeVariables.CutFillRatio = ProjectVariables.CutFillRatio;
            ProjectVariables.Temp.SlopeVariables.TargetCutFillRatio = ProjectVariables.CutFillRatio;
            slopeVariables = ProjectVariables.Temp.SlopeVariables;
            rasterStoreElevation = rasterStores.Current[SurfaceLayerTypesV2.Corrected];
        } else {
            // With a region the project ratio and import volume are pushed into both the region
            // and its slope settings; the import volume becomes the vertical offset, and the
            // region's output raster is the fit input.
            slopeVariables = selectedRegion.SlopeVariables;
            if (slopeVariables == null) {
                throw new InvalidOperationException("region.SlopeVariables was null");
            }
            slopeVariables.CutFillRatio = selectedRegion.CutFillRatio = ProjectVariables.CutFillRatio;
            slopeVariables.VerticalOffset = selectedRegion.ImportVolume = ProjectVariables.ImportVolume;
            rasterStoreElevation = selectedRegion.OutputRaster;
        }

        // A zero bound counts as unset, so the order check runs only when both are nonzero. Min 2
        // with max 1 shows the alert and returns with Cut and Fill already removed; min 2 with max
        // 0 goes on.
        if (slopeVariables.SlopeMinimumAsPercent != 0) {
            if (slopeVariables.SlopeMaximumAsPercent != 0) {
                if (slopeVariables.SlopeMinimumAsPercent > slopeVariables.SlopeMaximumAsPercent) {
                    MessageBoxHelper.ShowNonblocking(NGettext.Wpf.Translation._("Min slope should be less than Max slope."), NGettext.Wpf.Translation._("Alert"), MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
            }
        }

        // Only the region branch can leave this null; an unset Corrected layer would already have
        // failed at the indexer above.
        if (rasterStoreElevation is null) {
            throw new InvalidOperationException("rasterStoreElevation was null");
        }

        // The raster's own Z minimum and maximum bound the zone, so it spans the raster's full
        // elevation range; no cancellation is possible.
        var selectionBitArray = MapLib.GridHelpers.CreateSingleZone(rasterStoreElevation.Grid, rasterStoreElevation.ZStatistics.Minimum, rasterStoreElevation.ZStatistics.Maximum, CancellationToken.None);

        // Every strip setting is copied from the chosen slope variables, so region and project
        // runs use the same build path.
        CommonLib.HelperCode.StripParameters stripParameters = new CommonLib.HelperCode.StripParameters() {
            SelectionBitArray = selectionBitArray,
            SlopeDirection = slopeVariables.SlopeDirection,
            StripWidth = slopeVariables.PlaneStripWidth,
            DirectionalBestFitMethod = slopeVariables.DirectionalBestFitMethod,
            SlopeMinimum = slopeVariables.SlopeMinimumAsPercent,
            SlopeMaximum = slopeVariables.SlopeMaximumAsPercent,
            SectionLength = slopeVariables.SectionLength,
            CalculateOnlyCutsForMinMaxSlope = slopeVariables.CalculateOnlyCutsForMinMaxSlope,
            CalculateStripCrossSlopeFits = slopeVariables.CalculateStripCrossSlopeFits,
            CutFillRatio = slopeVariables.CutFillRatio,
            TargetCutFillRatio = slopeVariables.TargetCutFillRatio,
        };

        // The offset and the preliminary sideslope flag are passed separately from the strip
        // parameters. The stopwatch carries the timing started at the top.
        createStripsOfConstrainedSlopeAsync(rasterStoreElevation, stripParameters, slopeVariables.VerticalOffset, stopwatch, slopeVariables.PerformPreliminarySideslopeAdjustment);

        // Set again once the strip call returns, alongside the first setting made after the layer
        // transaction.
        ProjectVariables.Temp.HasChangedClonedRasterStore = true;
    }

    /// <summary>
    /// Masks the raster to the selection, fits a plane off the UI thread, then stores the result
    /// for the region or project and updates best-fit parameters, cut/fill and stats in one history
    /// transaction.
    /// </summary>
    private async Task createPlaneOfBestFitAsync(RasterStoreFast rasterStore, System.Collections.BitArray selectionBitArray, Stopwatch stopwatch)
    {
        // Works on a copy, so nulling unselected cells leaves the stored raster's grid unchanged.
        var grid = MapLib.GridHelpers.CloneGrid(rasterStore.Grid);
        var nullValue = rasterStore.NullValue;

        var columnCount = rasterStore.ColumnCount;
        var rowCount = rasterStore.RowCount;

        // ensure outside of selection area isn't used for calculating plane.
        for (int i = 0; i < selectionBitArray.Length; i++) {
            // Bit i maps to a row-major point; the grid is indexed [X, Y] with that point.
            var p = MapLib.GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, (uint)i);

            if (!selectionBitArray.Get(i)) {
                grid[p.X, p.Y] = nullValue;
            }
        }

        using (BusyIndicationStatus.Start("Processing best fit...")) {
            // Process
            double[]? coefficients = null;
            // The fit runs on the thread pool. The lambda captures coefficients as the out value,
            // so it is filled once the await completes.
            double[,]? tempGrid = await Task.Run(() => {
                grid = TopoLib.FitPlaneToGrid.GetPlaneOfBestFit(grid, out coefficients, nullValue);

                return grid;
            });

            // A null fit stores nothing and starts no transaction; only telemetry and caching
            // below still run.
            if (tempGrid != null) {
                ProjectVariables.SurfaceRasterStoresHistory.Current.BeginTransaction();
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.Cut);
                ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.Fill);
                // The Original layer is the reference for cut/fill balancing and for colour tables
                // in both branches.
                var rasterStoreOriginal = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Original];

                if (ProjectVariables.Temp.SelectedRegion != null) {
                    var region = ProjectVariables.Temp.SelectedRegion;

                    // Calc cut/fill
                    var rasterStoreSourceGridSubset = MapLib.GridHelpers.GetGridSubset(rasterStoreOriginal, region.SourceRaster.Envelope);

                    var volume = WelveRix.Helpers.CutFill.ApplyCutFillRatioAndImportVolume(rasterStoreSourceGridSubset, tempGrid, nullValue,
                        region.SourceRaster.Envelope,
                        region.CutFillRatio,
                        region.ImportVolume);

                    // The balanced ratio is kept as the region's output ratio; the offset feeds
                    // the plane's constant term.
                    double cutFillRatio = volume.cutFillRatio;
                    double verticalOffset = volume.verticalOffset;
                    region.OutputCutFillRatio = cutFillRatio;

                        // Index 2 is the constant term in the conversion below, so this raises the
                        // plane's intercept by the offset the cut/fill balancing returned.
                        coefficients[2] += verticalOffset;

                        // The region result keeps the source raster's envelope and metadata but
                        // takes the fitted grid and the Original's colouring.
                        var rasterStoreCorrected = region.SourceRaster.Clone();
                        rasterStoreCorrected.Envelope = region.SourceRaster.Envelope;
                    rasterStoreCorrected.RasterName = MapLib.TCI.LayerNames[SurfaceLayerTypesV2.Corrected];

                    rasterStoreCorrected.Grid = tempGrid;

                        rasterStoreCorrected.ColorTableList = MapLib.ColorTablesLib.CreateColorTableListFromContinuousColorTable(rasterStoreOriginal);
                        rasterStoreCorrected.ContinuousColorTable = new MapLib.ContinuousColorTables(rasterStoreCorrected.ZStatistics, rasterStoreCorrected.ColorTableList, false);

                    region.OutputRaster = rasterStoreCorrected;

                    // Scales the fitted gradients by cell size, negating the first. With
                    // coefficients 0.5 and 0.3 and 2-unit cells this gives -0.25 and 0.15, and the
                    // plane below becomes (-0.15, 0.25, 1, c).
                    var planeOfBestFitCoefficients = new double[] {
                    coefficients[0] / (rasterStoreCorrected.CellHeight) * -1.0,
                    coefficients[1] / (rasterStoreCorrected.CellWidth),
                    coefficients[2]
                };

                        var planeOfBestFit = new CommonLib.HelperCode.PlaneParameters(-1.0 * planeOfBestFitCoefficients[1], -1.0 * planeOfBestFitCoefficients[0], 1.0, planeOfBestFitCoefficients[2]);

                        // The uphill direction is turned half a turn and the percent slope
                        // negated, so the stored values describe the fall direction with a
                        // negative slope.
                        region.BestFitParameters.SlopeDirection = CommonLib.HelperCode.AngleCalcs.AngleAdd(TopoLib.PlaneCalcs.CalculateDirectionOfMaxPositiveSlope(planeOfBestFit), 180.0);
                        region.BestFitParameters.PrimaryForcedPercentSlope = -1.0 * TopoLib.PlaneCalcs.CalculateMaximumPositivePercentSlope(planeOfBestFit);
                        region.BestFitParameters.SecondaryForcedPercentSlope = 0;

                    // Writes the region output versus source difference map under the Cut layer
                    // name, using the application's zero band and colour scheme.
                    MapLib.RasterMorphs.CreateDifferenceMap(region.OutputRaster, region.SourceRaster, ApplicationSettings.ZeroCutFillRange, ApplicationSettings.CutFillColorSchemeV2, MapLib.TCI.LayerNames[SurfaceLayerTypesV2.Cut]);

                    // The project grid becomes the merge of all poly regions over the Original
                    // envelope, so the Corrected layer below holds every region and not just this
                    // one. A null PolyRegions gives a null grid here.
                    tempGrid = ProjectVariables.PolyRegions?.Merge(rasterStoreOriginal.Envelope).Grid;
                    }
                    else {
                    // Without a region, only the vertical offset from the project-wide balancing
                    // is used.
                    var volume = WelveRix.Helpers.CutFill.ApplyCutFillRatioAndImportVolume(rasterStoreOriginal.Grid, tempGrid, nullValue,
                        rasterStoreOriginal.Envelope,
                        ProjectVariables.CutFillRatio,
                        ProjectVariables.ImportVolume);

                    double verticalOffset = volume.verticalOffset;

                    coefficients[2] += verticalOffset;

                        // This clone serves only for its cell sizes in the conversion below.
                        var rasterStoreCorrectedElevation = rasterStoreOriginal.Clone();

                        var planeOfBestFitCoefficients = new double[] {
                coefficients[0] / (rasterStoreCorrectedElevation.CellHeight) * -1.0,
                    coefficients[1] / (rasterStoreCorrectedElevation.CellWidth),
                    coefficients[2]
                    };

                        var planeOfBestFit = new CommonLib.HelperCode.PlaneParameters(-1.0 * planeOfBestFitCoefficients[1], -1.0 * planeOfBestFitCoefficients[0], 1.0, planeOfBestFitCoefficients[2]);

                        ProjectVariables.Temp.BestFitParameters.SlopeDirection = CommonLib.HelperCode.AngleCalcs.AngleAdd(TopoLib.PlaneCalcs.CalculateDirectionOfMaxPositiveSlope(planeOfBestFit), 180.0);
                        ProjectVariables.Temp.BestFitParameters.PrimaryForcedPercentSlope = -1.0 * TopoLib.PlaneCalcs.CalculateMaximumPositivePercentSlope(planeOfBestFit);
                        ProjectVariables.Temp.BestFitParameters.SecondaryForcedPercentSlope = 0;
                    }

                // In both branches the project Corrected layer is rebuilt from the Original with
                // the final grid: the raw fit, or the merged regions.
                var rasterStoreElevationCorrected = rasterStoreOriginal.Clone();
                rasterStoreElevationCorrected.RasterName = MapLib.TCI.LayerNames[SurfaceLayerTypesV2.Corrected];

                rasterStoreElevationCorrected.Grid = tempGrid;

                rasterStoreElevationCorrected.ColorTableList = MapLib.ColorTablesLib.CreateColorTableListFromContinuousColorTable(rasterStoreOriginal);
                rasterStoreElevationCorrected.ContinuousColorTable = new MapLib.ContinuousColorTables(rasterStoreElevationCorrected.ZStatistics, rasterStoreElevationCorrected.ColorTableList, false);
                ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Corrected] = rasterStoreElevationCorrected;

                // Recomputed from the same offset-adjusted coefficients and stored as the
                // project's maximum slope and its direction, whichever branch ran.
                var planeOfBestFitCoefficients2 = new double[] {
                    coefficients[0] / (rasterStoreElevationCorrected.CellHeight) * -1.0,
                    coefficients[1] / (rasterStoreElevationCorrected.CellWidth),
                    coefficients[2]
                };

                var planeOfBestFit2 = new CommonLib.HelperCode.PlaneParameters(-1.0 * planeOfBestFitCoefficients2[1], -1.0 * planeOfBestFitCoefficients2[0], 1.0, planeOfBestFitCoefficients2[2]);
                ProjectVariables.Temp.BestFitParameters.DirectionMaximumOfSlope = CommonLib.HelperCode.AngleCalcs.AngleAdd(TopoLib.PlaneCalcs.CalculateDirectionOfMaxPositiveSlope(planeOfBestFit2), 180.0);
                ProjectVariables.Temp.BestFitParameters.MaximumSlope = -1.0 * TopoLib.PlaneCalcs.CalculateMaximumPositivePercentSlope(planeOfBestFit2);

                // The region branch already set the region's secondary slope, so the project value
                // is zeroed only when no region is selected.
                if (ProjectVariables.Temp.SelectedRegion == null) {
                    // Region already sets this.
                        ProjectVariables.Temp.BestFitParameters.SecondaryForcedPercentSlope = 0;
                    }

                    // Region stores are refreshed before the warning, cut/fill and stats steps,
                    // which read the updated layers.
                    CopyRasterStoresToRegions();

                displayMaxCutWarningIfNeeded(rasterStoreOriginal, tempGrid);

                WelveRix.Helpers.CutFill.Calculate(this);

                DesignStatsCalculator.GenerateAndLogStats(this, null);

                    // Closes the transaction opened after the fit, after stats are generated.
                    ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();
                }

                // Runs even when the fit returned null, still inside the busy indicator scope.
                Telemetry.Obsolete_TrackRequest("[Apply]Best Fit", stopwatch, true);

                CacheUtil.CacheValues(ProjectVariables.Temp.BestFitParameters);
            }
        }

    /// <summary>
    /// Masks the raster to the selection and builds the directional fitter. It wires start,
    /// progress and completion events, then starts the regression. Storing, parameter updates and
    /// error reporting all run in the completion handler.
    /// </summary>
    private void createDirectionalPlaneOfBestFit(RasterStoreFast rasterStore, System.Collections.BitArray selectionBitArray,
        double primaryDirection, CommonLib.HelperCode.DirectionalBestFitMethods primaryBestFitMethod, CommonLib.HelperCode.DirectionalBestFitMethods secondaryBestFitMethod,
        double primaryPercentSlope, double secondaryPercentSlope,
        bool limitPrimarySlope, double primaryPercentSlopeMin, double primaryPercentSlopeMax,
        bool limitSecondarySlope, double secondaryPercentSlopeMin, double secondaryPercentSlopeMax,
        bool secondarySlopeCannotExceedPrimarySlope,
        bool useStrips, double stripWidth,
        Stopwatch stopwatch, double verticalOffset = 0.0)
    {
        // A copy, so masking leaves the stored raster unchanged; the loop below nulls unselected
        // cells as in the plain fit.
        var grid = MapLib.GridHelpers.CloneGrid(rasterStore.Grid);
        var nullValue = rasterStore.NullValue;

        var columnCount = rasterStore.ColumnCount;
        var rowCount = rasterStore.RowCount;

        // ensure outside of selection area isn't used for calculating plane.
        for (int i = 0; i < selectionBitArray.Length; i++) {
            var p = MapLib.GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, (uint)i);

            if (!selectionBitArray.Get(i)) {
                grid[p.X, p.Y] = nullValue;
            }
        }

        // Process
        var elevationGridToDirectionalPlaneOfBestFit = new SurfaceLib.HelperCode.ElevationGridToDirectionalPlaneOfBestFit(grid, rasterStore.Envelope, nullValue, rasterStore.CellWidth);
        // The busy indicator is shown when processing starts, with cancelling turned off.
        elevationGridToDirectionalPlaneOfBestFit.ProcessingStartedEvent += (_elevationGridToDirectionalPlaneOfBestFit) => {
            BusyIndicationStatus.BusyIndicatorText = NGettext.Wpf.Translation._("Processing best fit...");
            BusyIndicationStatus.ShowBusyIndicator = true;
            BusyIndicationStatus.AllowCancel = false;
        };

                // Update progress bar
        elevationGridToDirectionalPlaneOfBestFit.ProcessingProgressUpdateEvent += (sender, progress) => {
                            BusyIndicationStatus.BusyIndicatorProgressValue = progress;
                };

        // Each outcome hides the busy indicator in the finally block; a GridSizeException is
        // reported to the user and tracked instead of propagating.
        elevationGridToDirectionalPlaneOfBestFit.ProcessingCompletededEvent += (_elevationGridToDirectionalPlaneOfBestFit) => {
                    try {
                        var rasterStoreOriginal = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Original];

                        var grid2 = _elevationGridToDirectionalPlaneOfBestFit.DirectionalPlaneOfBestFitGrid;

                        // Cut and Fill are cleared before the null check, so a null result still
                        // leaves them removed.
                        ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.Cut);
                        ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.Fill);

                        // A null fitted grid stores nothing, and no transaction end or telemetry
                        // runs.
                        if (grid2 != null) {
                            if (ProjectVariables.Temp.SelectedRegion != null) {
                                var region = ProjectVariables.Temp.SelectedRegion;

                                // Calc cut/fill
                                var rasterStoreSourceGridSubset = MapLib.GridHelpers.GetGridSubset(rasterStoreOriginal, region.SourceRaster.Envelope);

                                // The region's own ratio and import volume are balanced against
                                // the Original cut to the region envelope.
                                WelveRix.Helpers.CutFill.ApplyCutFillRatioAndImportVolume(rasterStoreSourceGridSubset, grid2, nullValue,
                                    region.SourceRaster.Envelope,
                                    region.CutFillRatio,
                                    region.ImportVolume);

                                var rasterStoreRegionCorrected = region.SourceRaster.Clone();
                                rasterStoreRegionCorrected.Envelope = region.SourceRaster.Envelope;
                                rasterStoreRegionCorrected.RasterName = MapLib.TCI.LayerNames[SurfaceLayerTypesV2.Corrected];

                                // Checks that the fitted grid matches the size of the region's
                                // source grid before it replaces that grid.
                                MapLib.GridHelpers.VerifyGridSizes(rasterStoreRegionCorrected.Grid, grid2);

                                rasterStoreRegionCorrected.Grid = grid2;

                                rasterStoreRegionCorrected.ColorTableList = MapLib.ColorTablesLib.CreateColorTableListFromContinuousColorTable(rasterStoreOriginal);
                                rasterStoreRegionCorrected.ContinuousColorTable = new MapLib.ContinuousColorTables(rasterStoreRegionCorrected.ZStatistics, rasterStoreRegionCorrected.ColorTableList, false);

                                region.OutputRaster = rasterStoreRegionCorrected;
                                // Region best-fit values come straight from the fitter's primary
                                // direction and primary and secondary slopes.
                                region.BestFitParameters.SlopeDirection = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection;
                                region.BestFitParameters.PrimaryForcedPercentSlope = _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
                                region.BestFitParameters.SecondaryForcedPercentSlope = _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;

                                // As in the plain fit, the project grid becomes the merge of all
                                // poly regions over the Original envelope.
                                grid2 = ProjectVariables.PolyRegions?.Merge(rasterStoreOriginal.Envelope).Grid;
                            }
                            else {
                            WelveRix.Helpers.CutFill.ApplyCutFillRatioAndImportVolume(rasterStoreOriginal.Grid, grid2, nullValue,
                                rasterStoreOriginal.Envelope,
                                ProjectVariables.CutFillRatio,
                                ProjectVariables.ImportVolume);
                            }

                            // Built from the Original with the final grid, either the raw fit or
                            // the merged regions, and stored as the project Corrected layer.
                            var rasterStoreCorrected = rasterStoreOriginal.Clone();
                            rasterStoreCorrected.RasterName = MapLib.TCI.LayerNames[SurfaceLayerTypesV2.Corrected];

                            rasterStoreCorrected.Grid = grid2;

                            rasterStoreCorrected.ColorTableList = MapLib.ColorTablesLib.CreateColorTableListFromContinuousColorTable(ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Original]);
                            rasterStoreCorrected.ContinuousColorTable = new MapLib.ContinuousColorTables(rasterStoreCorrected.ZStatistics, rasterStoreCorrected.ColorTableList, false);
                            ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Corrected] = rasterStoreCorrected;

                            // The perpendicular wraps past 360, so a primary direction of 300
                            // gives 30.
                            var primaryDirectionPerpendicular = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection + 90.0;

                            if (primaryDirectionPerpendicular >= 360) {
                                primaryDirectionPerpendicular -= 360;
                            }

                            // Points lie 100 units from the origin along the primary and
                            // perpendicular directions. A rise over 100 units at p percent equals
                            // p, so 2 percent gives z2 = 2.
                            var primaryDirectionPoint = CommonLib.HelperCode.GeoCalcs.MovePoint(new Point(0.0, 0.0), _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection, 100.0);
                        var secondaryDirectionPoint = CommonLib.HelperCode.GeoCalcs.MovePoint(new Point(0.0, 0.0), primaryDirectionPerpendicular, 100.0);

                        var z1 = 0.0;
                            var z2 = z1 + (100.0 * _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope / 100.0);
                            var z3 = z1 + (100.0 * _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope / 100.0);

                            TopoLib.PlaneCalcs.CalculatePlaneCoefficientsFromThreePoints(new Point(0.0, 0.0), primaryDirectionPoint, secondaryDirectionPoint, z1, z2, z3);

                            // Project values are set only without a region; the region branch
                            // already set the region's own values.
                            if (ProjectVariables.Temp.SelectedRegion == null) {
                                ProjectVariables.Temp.BestFitParameters.SlopeDirection = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection;
                                ProjectVariables.Temp.BestFitParameters.PrimaryForcedPercentSlope = _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
                                ProjectVariables.Temp.BestFitParameters.SecondaryForcedPercentSlope = _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;
                            }

                            CopyRasterStoresToRegions();

                            displayMaxCutWarningIfNeeded(rasterStoreOriginal, grid2);
                            WelveRix.Helpers.CutFill.Calculate(this);

                            // Here the transaction ends before stats are generated.
                            ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();

                            DesignStatsCalculator.GenerateAndLogStats(this,null);

                            Telemetry.Obsolete_TrackRequest("[Apply]Best Fit_Directional", stopwatch, true);
                        }
                    }
                    catch (GridSizeException e) {
                        MessageBoxHelper.ShowNonblocking(NGettext.Wpf.Translation._("Unable to apply design.") + Environment.NewLine + NGettext.Wpf.Translation._("Detail: ") + e.Message);
                        Telemetry.TrackException(e);
                    }
                    finally {
                        BusyIndicationStatus.ShowBusyIndicator = false;
                    }
                };

            // Starts the regression with the caller's settings passed straight through; the events
            // wired above report its progress and result.
            elevationGridToDirectionalPlaneOfBestFit.CreateDirectionalPlaneOfBestFitUsingRegression(primaryDirection, primaryBestFitMethod, secondaryBestFitMethod,
                primaryPercentSlope, secondaryPercentSlope,
                limitPrimarySlope, primaryPercentSlopeMin, primaryPercentSlopeMax,
                limitSecondarySlope, secondaryPercentSlopeMin, secondaryPercentSlopeMax,
                secondarySlopeCannotExceedPrimarySlope,
                useStrips, stripWidth, verticalOffset);
        }

    #endregion Methods
}
