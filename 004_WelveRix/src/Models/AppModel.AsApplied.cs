/*
 * Turns implement GPS fixes into changes to the project's surface rasters. Each accepted fix is
 * compared with the last stored fix for the same implement in _previousAsAppliedPoints. A fix at
 * least 1 unit away goes to the shared as-applied routine along with the _trailingPoints buffer,
 * and the stored fix then advances or is dropped depending on the result. Pass counting works the
 * same way with its own reference point, _utmPointPreviousPassCount: it stamps the blade's swept
 * footprint into the PassCount raster. The rest of the file covers resetting as-applied and
 * pass-count layers, building the PDF report text, warning about maximum cut depth, and logging
 * serial traffic and sending one-time iGrade setup commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using static MapLib.RasterMorphs;
using static MapLib.GridHelpers;

//////////////////////////////////////////////////////////////////////////////////////////////////////////
namespace WelveRix.Models; ////////////////////////////////////////////////////////////////////
//////////////////////////////////////////////////////////////////////////////////////////////////////////

public partial class AppModel : NotifyPropertyChanged
{
    /// <summary>
    /// Linear interpolation that clamps to the end values and accepts x1 and x2 in either order.
    /// For example, x1=0, y1=10, x2=10, y2=20 and x=5 gives fraction 0.5 and result 15, while x=-3
    /// returns y1=10 and x=12 returns y2=20.
    /// </summary>
    private static double interpolateXValueToYValue(double x, double x1, double y1, double x2, double y2)
    {
        // This branch handles x1 below x2, so "below range" means below x1 and gives y1.
        if (x2 > x1)
        {
            if (x < x1)
            {
                return y1;
            }
            else if (x > x2)
            {
                return y2;
            }
            else
            {
                if (x1 == x2)
                {
                    return 0.5 * (y1 + y2);
                }
                else
                {
                    // Fraction runs from 0 at x1 to 1 at x2, so the result weights y2 by how far x
                    // has moved from x1.
                    var fraction = (x - x1) / (x2 - x1);
                    return fraction * y2 + (1 - fraction) * y1;
                }
            }
        }
        else
        {
            // Here x2 is at or below x1, so the clamping ends swap: below x2 gives y2 and above x1
            // gives y1.
            if (x < x2)
            {
                return y2;
            }
            else if (x > x1)
            {
                return y1;
            }
            else
            {
                // Only reached when x equals both ends; returning the midpoint avoids dividing by
                // zero in the formula below.
                if (x1 == x2)
                {
                    return 0.5 * (y1 + y2);
                }
                else
                {
                    // The same formula works with reversed bounds because numerator and
                    // denominator are both negative. For example, x1=10, y1=20, x2=0, y2=10 and
                    // x=5 gives (5-10)/(0-10)=0.5 and result 15.
                    var fraction = (x - x1) / (x2 - x1);
                    return fraction * y2 + (1 - fraction) * y1;
                }
            }
        }
    }
    
    /// <summary>
    /// Runs for every implement fix. Depending on the implement and configuration it either ignores
    /// the fix, stores it as the first reference point, or applies the segment from the stored
    /// point to this fix into the as-applied raster.
    /// </summary>
    void applyAsAppliedData(GPSState implement)
    {
        // Early exits
        if (ProjectVariables.Temp.MachineControlIsActive == false 
            || ApplicationSettings.EnableAsApplied == false 
            || Permissions.IsAsAppliedEnabled != Permission.Enabled)
        {
            // Clear any stored points
            _previousAsAppliedPoints.Clear();
            // Dropping every stored point means that once machine control, the setting and the
            // permission are all active again, the next fix is treated as a first pass and no
            // segment spans the inactive period.
            return;
        }
               

        // In concatenated mode, implement 2's position is not processed as its own implement.
        // Instead it is read from GPSManager.Implement2 and passed as the second receiver of
        // implement 1's segment.
        var implementIsConcatenated = ApplicationSettings.Implement.ImplementConfiguration == ImplementConfiguration.Concatenated;

        if (implementIsConcatenated == true)
        {
            // for concatenated, only implement 1 drives the logic, and only once implement 2 is populated
            if (implement.Id != Implement.One || GPSManager.Implement2.IsPopulated == false)
            {
                // Implement 2 and 3 fixes return here in concatenated mode. An implement 1 fix
                // returns too until Implement2 has data, so no stored points change.
                return;
            }
        }

        // Accepted implements: One always, Two when the configuration is TwoBlade or later in the
        // enum order, and Three only for Notched. Any other implement is ignored.
        if ( (implement.Id == Implement.One)
            || (implement.Id == Implement.Two && ApplicationSettings.Implement.ImplementConfiguration >= ImplementConfiguration.TwoBlade)
            || (implement.Id == Implement.Three && ApplicationSettings.Implement.ImplementConfiguration == ImplementConfiguration.Notched))
        {
            // Do nothing
        }
        else
        {
            // Forgetting the stored point of an implement that is not in use means it begins with
            // a fresh first pass if the configuration later enables it.
            _previousAsAppliedPoints.Remove(implement.Id);
            return;
        }

        

        // Save and return out if this is the first data
        if (!_previousAsAppliedPoints.ContainsKey(implement.Id) || (implementIsConcatenated && !_previousAsAppliedPoints.ContainsKey(Implement.Two)))
        {
            // first pass, or resetting implement 2 only
            _previousAsAppliedPoints[implement.Id] = implement; // first pass, or resetting implement 2 only

            // Concatenated mode stores the current Implement2 fix alongside implement 1, so both
            // previous positions exist for the second-receiver call below.
            if(implementIsConcatenated)
            {
                _previousAsAppliedPoints[Implement.Two] = GPSManager.Implement2;
            }

            // No segment can be applied without a previous point, so the first fix only becomes
            // the reference.
            return; // first pass
        }

        // Get the distance between this point and the trailing point
        var distance = ((Point3D)_previousAsAppliedPoints[implement.Id] - implement.UtmPositionZeroCalibrated).Length;

        // An early exit for same position
        if (distance < 1)
        {
            // ignore small data packages coming from the implement
            return;
        }

        // Get the grid from as applied
        var rasterStoreAsApplied = ProjectVariables.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.AsApplied);
        // The plan and elevation layers are looked up by the same means as the as-applied layer
        // and passed unchanged to the shared applying routine.
        var rasterStorePlan = ProjectVariables.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.DesignPlan);
        var rasterStoreElev = ProjectVariables.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.Elevation);

        // Update size of trailing points
        switch (ApplicationSettings.Implement.ImplementConfiguration)
        {
            // The trailing buffer holds 18 entries per blade: 18 for one blade, 36 for two-blade,
            // concatenated and junction-receiver setups, and 54 for notched.
            case ImplementConfiguration.SingleBlade:
                _trailingPoints.UpdateSize(18);
                break;
            case ImplementConfiguration.TwoBlade:
            case ImplementConfiguration.Concatenated:
            case ImplementConfiguration.Two_Passcounter_Junction_Receiver:
                _trailingPoints.UpdateSize(18 * 2);
                break;
            case ImplementConfiguration.Notched:
                _trailingPoints.UpdateSize(18 * 3);
                break;
            default:
                // Any other configuration value stops processing of this fix with an exception,
                // before any raster is touched.
                throw new NotSupportedException(Translation._("Unknown Implement configuration") + $"({ApplicationSettings.Implement.ImplementConfiguration})");
        }

        // Get the implement width
        double implementWidth = implement.Id switch
        {
            Implement.One => ApplicationSettings.Implement.Implement1Width,
            Implement.Two => ApplicationSettings.Implement.Implement2Width,
            _ => ApplicationSettings.Implement.Implement3Width,
        };

        // get the max total cut fill limit or nan if it's not enabled
        var maxFillLimit = double.NaN;
        // The limit only takes effect for the Plan type with a FillLimit above 100. Otherwise NaN
        // is passed as fillLimitPercentage.
        if (ApplicationSettings.MaxTotalCutFillType == LorvaLioMaxTotalCutFillTypes.Plan && ProjectVariables.Temp.FillLimit > 100)
        {
            maxFillLimit = ProjectVariables.Temp.FillLimit;
        }

        // Apply As Applied data
        // Single implement
        bool dataWasApplied;
        // Non-concatenated setups process each blade on its own, with no second receiver.
        if (implementIsConcatenated == false)
        {
            // Update GPS height offset
            if (GPSManager.TractorQueue != null)
            {
                // Offset is implement 1 GPS height minus tractor GPS height. For example, 2.5 and
                // 3.0 give -0.5.
                GPSManager.TractorQueue.TractorToImplementOffset = ApplicationSettings.Implement.Implement1GpsHeight - ApplicationSettings.Implement.TractorGpsHeight;
            }

            // The grader flag and the tractor queue are passed only on this path.
            dataWasApplied = Helpers.AsAppliedLogic.applyAsAppliedData(
                implement,
                _previousAsAppliedPoints[implement.Id],
                _trailingPoints,
                rasterStoreAsApplied,
                rasterStoreElev,
                rasterStorePlan,
                ApplicationSettings.ZeroCutFillRange,
                ApplicationSettings.Implement.BladePositioner,
                IsCrossSlopeControlEngaged,
                CrossSlope,
                ApplicationSettings.Implement.BladeControlDistance,
                ApplicationSettings.OffMapDistanceInMeters,
                implementWidth,
                currentUtmPoint2ndReceiver: null,
                previousUtmPoint2ndReceiver: null,
                fillLimitPercentage: maxFillLimit,
                ApplicationSettings.Implement.TypeOfEquipment == EquipmentType.Grader,
                GPSManager.TractorQueue
            );
        }
        else // two blade or notched concatenated
        {
            // The concatenated call takes the current and stored Implement2 fixes as the second
            // receiver, and always passes false and no tractor queue in place of the grader flag
            // and queue.
            dataWasApplied = Helpers.AsAppliedLogic.applyAsAppliedData(
                implement,
                _previousAsAppliedPoints[implement.Id],
                _trailingPoints,
                rasterStoreAsApplied,
                rasterStoreElev,
                rasterStorePlan,
                ApplicationSettings.ZeroCutFillRange,
                ApplicationSettings.Implement.BladePositioner,
                IsCrossSlopeControlEngaged,
                CrossSlope,
                ApplicationSettings.Implement.BladeControlDistance,
                ApplicationSettings.OffMapDistanceInMeters,
                implementWidth,
                currentUtmPoint2ndReceiver: GPSManager.Implement2,
                previousUtmPoint2ndReceiver: _previousAsAppliedPoints[Implement.Two],
                fillLimitPercentage: maxFillLimit,
                false,
                null
            );
        }

        // The stored point only moves forward after a successful application, so a skipped segment
        // is not silently lost.
        if (dataWasApplied)
        {
            // Indicate that this project has been changed
            ProjectVariables.Temp.HasChangedSinceLastTempSave = true;

            // only finalise change on processing it, and only record it in case of a successful application
            _previousAsAppliedPoints[implement.Id] = implement;

            // Cut/fill refresh is started without await, so this method returns before the refresh
            // completes.
            Helpers.CutFill.RefreshAsAppliedCutFillAsync(ProjectVariables, ApplicationSettings.ZeroCutFillRange);

            if (implementIsConcatenated)
            {
                _previousAsAppliedPoints[Implement.Two] = GPSManager.Implement2;
            }
        }
        else
        {
            // A failed application forgets the stored points, so the next fix becomes a new first
            // pass rather than spanning the failed stretch.
            _previousAsAppliedPoints.Remove(implement.Id);
            if (implementIsConcatenated)
            {
                _previousAsAppliedPoints.Remove(Implement.Two);
            }
        }
    }

    /// <summary>
    /// Reads the DesignPlan layer, despite the variable name. Returns that layer's elevation at pt
    /// minus the trailing buffer's value for the matching grid cell. For example, 101.2 and 100.9
    /// give 0.3. Returns null if the layer, the trailing value or the elevation is missing.
    /// </summary>
    internal double? GetTrailingAsAppliedCutFillValue(Point pt)
    {
        // Get the grid from the design plan
        var rasterStoreAsApplied = ProjectVariables?.CurrentRaster(SurfaceLayerTypesV2.DesignPlan);

        // if null then return not defined
        if (rasterStoreAsApplied is null)
        {
            return null;
        }

        var trailingHeight = _trailingPoints.ReturnValue(rasterStoreAsApplied.UTM2GridPoint_Obsolete(pt));
        var currentHeight = rasterStoreAsApplied.GetElevation(pt);

        if (trailingHeight.HasValue && currentHeight.HasValue)
        {
            return currentHeight.Value - trailingHeight.Value;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Counts how many times the blade footprint has covered each PassCount cell, using the
    /// quadrilateral swept between the reference point and the current fix.
    /// </summary>
    private void applyPassCount(GPSState implement)
    {
        var implementIsConcatenated = ApplicationSettings.Implement.ImplementConfiguration == ImplementConfiguration.Concatenated;

        if (implementIsConcatenated == true)
        {
            // for concatenated, we still want to keep the implement 2 logic alive, as if it were a second implement, during mode change
            if (implement.Id == Implement.One || GPSManager.Implement2.IsPopulated == false)
            {
                // The inverse of the as-applied rule: in concatenated mode only implement 2 fixes
                // drive pass counting, and only once Implement2 has data.
                return;
            }
        }

        // early exit for null data
        if (implementIsConcatenated && GPSManager.Implement1.GpsTime != GPSManager.Implement2.GpsTime)
        {
            // it will go here if lost track of each implement GPS's time/not simlar, or unset
            return;
        }

        Point3DAndHeading utmPoint = implement;
        // With matching GPS times, the midpoint of both receivers is used along with implement 1's
        // heading. For example, X values 100 and 104 give 102.
        if (implementIsConcatenated && GPSManager.Implement1.GpsTime == GPSManager.Implement2.GpsTime) // if we have good GPS Time for implement 1 and 2, use them
        {
            // Update the location of both blades
            utmPoint = new Point3DAndHeading(GPSManager.Implement1.UtmPositionZeroCalibrated.X / 2 + GPSManager.Implement2.UtmPositionZeroCalibrated.X / 2,
                                             GPSManager.Implement1.UtmPositionZeroCalibrated.Y / 2 + GPSManager.Implement2.UtmPositionZeroCalibrated.Y / 2,
                                             GPSManager.Implement1.UtmPositionZeroCalibrated.Z / 2 + GPSManager.Implement2.UtmPositionZeroCalibrated.Z / 2,
                                             GPSManager.Implement1.Heading, GPSManager.Implement1.TravelDirection, GPSManager.Implement1.LastDirection);
        }

        // early exit if:
        if (ProjectVariables.Temp.MachineControlIsActive == false                                                  // we're not connected
            || _utmPointPreviousPassCount == null                                                                  // we have no previous point to compare against
            || ApplicationSettings.Implement.Implement1Width <= 0                                                  // our implement has no width
            || ProjectVariables.Temp.CurrentWizardStep != LorvaLioWizardSteps.Mapping                           // we're not on Mapping section
            || ApplicationSettings.EnablePassCount == false                                                        // we don't have pass count enabled
            || (_utmPointPreviousPassCount.Value.ToPoint3D() - utmPoint.ToPoint3D()).Length > 10.0)   // we're distant - could lead to false pass counts due to going around once, rather than overshooting
        {
            // Every reason listed above resets the reference to the current point, so after a jump
            // of more than 10 units counting resumes from here rather than sweeping a long false
            // strip.
            _utmPointPreviousPassCount = utmPoint;
            return;
        }


        // early exit for station/chainage update
        var lastpoint = _utmPointPreviousPassCount.Value;
        // Moves under 1 unit leave the reference unchanged, so small steps add up until at least 1
        // unit has been covered.
        if ((lastpoint.ToPoint3D() - utmPoint.ToPoint3D()).Length < 1)
        {
            return;
        }

        // Build the blade footprint between the last and the current point
        var blade = ApplicationSettings.Implement.Implement1Width;
        // Four corners, half the implement 1 width either side of each point and rotated by that
        // point's heading, ordered last-left, last-right, current-right, current-left so the
        // polygon does not cross itself. For example, a 4-unit blade offsets each corner by 2.
        var list = new[]
        {
            lastpoint + (new Vector(-blade / 2, 0)).Rotate(lastpoint.Heading),
            lastpoint + (new Vector( blade / 2, 0)).Rotate(lastpoint.Heading),
            utmPoint + (new Vector( blade / 2, 0)).Rotate(utmPoint.Heading),
            utmPoint + (new Vector(-blade / 2, 0)).Rotate(utmPoint.Heading)
        }.Select(p => p.ToPoint()).ToList();

        // Uses the indexer, unlike the GetValueIfExist lookups in applyAsAppliedData.
        var surfaceRaster = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.DesignPlan];

        // Exit early if the points are not on the design plan (also ensures that if we are loaded before a surface is there, it will pass count later)
        if (list.Any(point => GetGridValue(surfaceRaster.Envelope, surfaceRaster.Grid, point, surfaceRaster.NullValue) == surfaceRaster.NullValue))
        {
            // If any corner lands on a null design-plan cell, this returns without moving the
            // reference, so the next fix still measures from the old point.
            return;
        }

        // Get the pass count
        var rasterStorePassCount = ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.PassCount];

        // if absent, reinitialise to all 0
        if (rasterStorePassCount is null)
        {
            // A missing PassCount layer is rebuilt before counting.
            rasterStorePassCount = ResetPassCount();
        }

        // The reference advances only once the footprint is known to lie on the plan.
        _utmPointPreviousPassCount = utmPoint;

        if (rasterStorePassCount != null)
        {
            // Locking the raster object serialises these grid writes with any other code that
            // locks the same store.
            lock (rasterStorePassCount)
            {
                foreach (var pointIndex in GridPointsInPolygon_OldDataType(rasterStorePassCount, list))
                {
                    // Null cells count as no passes yet and become 1. Every other covered cell
                    // gains 1.
                    rasterStorePassCount.Grid[pointIndex.X, pointIndex.Y] = rasterStorePassCount.Grid[pointIndex.X, pointIndex.Y] == rasterStorePassCount.NullValue ? 1 : rasterStorePassCount.Grid[pointIndex.X, pointIndex.Y] + 1;
                }

                // The grid changed in place, so cached Z statistics are cleared and recomputed on
                // next use.
                rasterStorePassCount.ClearZStatistics();

                // Let listeners know the pass count changed, doesn't need to wait for this to complete
                Task.Run(() =>
                {
                    // Listeners are notified on the thread pool and are not awaited.
                    Singleton.CommunicationsHub.FireOnPassCountUpdated();
                });
            }
        }
    }


    /// <summary>
    /// Resets the pass count by setting all cells in the pass count raster to zero
    /// </summary>
    public RasterStoreFast ResetPassCount()
    {
        // Stays null, and is returned as null, when there is no current raster set.
        RasterStoreFast passCountRaster = null;

        var surfaceRasterStoresHistory = ProjectVariables.SurfaceRasterStoresHistory.Current;

        if (surfaceRasterStoresHistory != null)
        {
            surfaceRasterStoresHistory.BeginTransaction();

            // Cloning the first layer in the set gives the new raster the same dimensions,
            // envelope and null value as the existing surfaces.
            passCountRaster = surfaceRasterStoresHistory.First().Value.Clone();

            // Every cell starts at the raster's null value, which applyPassCount's increment
            // treats as no passes.
            var grid = InitializeGridWithValue(passCountRaster.ColumnCount, passCountRaster.RowCount, passCountRaster.NullValue);

            // The layer is stored before its name and grid are set. This happens between
            // BeginTransaction and EndTransaction.
            surfaceRasterStoresHistory[SurfaceLayerTypesV2.PassCount] = passCountRaster;
            passCountRaster.RasterName = TCI.LayerNames[SurfaceLayerTypesV2.PassCount];
            passCountRaster.Grid = grid;

            surfaceRasterStoresHistory.EndTransaction();
        }

        return passCountRaster;
    }

    /// <summary>
    /// Copies elevation to as applied
    /// </summary>
    public void ClearAsApplied()
    {
        // Copy elevation to as applied
        var allrasterStores = ProjectVariables.SurfaceRasterStoresHistory.Current;

        // As-applied becomes a fresh clone of elevation, so as-applied history restarts from the
        // current ground. Cut/fill is then recalculated inside the same transaction.
        if (allrasterStores != null)
        {
            allrasterStores.BeginTransaction();

            try
            {
                allrasterStores[SurfaceLayerTypesV2.AsApplied] = allrasterStores[SurfaceLayerTypesV2.Elevation].Clone();
                allrasterStores[SurfaceLayerTypesV2.AsApplied].RasterName = TCI.LayerNames[SurfaceLayerTypesV2.AsApplied];

                Helpers.CutFill.Calculate(this);
            }
            finally
            {
                // Runs in finally, so the transaction is closed even if Calculate throws.
                allrasterStores.EndTransaction();
            }
        }
    }

    /// <summary>
    /// Checks permission, runs the alarm checks, computes cut/fill if the DifferenceFill layer is
    /// missing, confirms a surface exists, asks whether to include the activity log, then builds
    /// the stats text and hands it to the report generator.
    /// </summary>
    public void GeneratePDFOutputAsync()
    {
        if (Permissions.CanGenerateReport != Permission.Enabled)
        {
            MessageBoxHelper.ShowNonblocking(Translation._("Sorry, this function is not available in this Mode."), string.Empty);
            return;
        }

        // check for out of bounds filling
        CheckForOOBorHoleDetectionAlarms();

        // Make sure that there are cut rasters and that there is a surface
        if (ProjectVariables.SurfaceRasterStoresHistory.Current != null && ProjectVariables.SurfaceRasterStoresHistory.Current.GetValueIfExist(SurfaceLayerTypesV2.DifferenceFill) == null)
        {
            // Cut/fill is computed only when a surface set exists but lacks the DifferenceFill
            // layer.
            ProjectVariables.SurfaceRasterStoresHistory.Current.BeginTransaction();

            Helpers.CutFill.Calculate(this);

            ProjectVariables.SurfaceRasterStoresHistory.Current.EndTransaction();
        }

        // Checked after the calculation, so an empty or missing surface set still stops the report
        // here.
        if (ProjectVariables.SurfaceRasterStoresHistory.Current == null || ProjectVariables.SurfaceRasterStoresHistory.Current.Count == 0)
        {
            MessageBoxHelper.ShowNonblocking(Translation._("There is no surface to make report.") + Environment.NewLine + Translation._("Please create surface first."), string.Empty);
            return;
        }

        var messageResult = MessageBoxHelper.Show(Translation._("Do you want to include a log of all the actions you've undertaken for this project?"), //Message
                                        Translation._("Include Activity log?"), //Caption
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.None);

        // Start may return null, hence the null-conditional dispose in finally.
        var busyLockAquired = this.BusyIndicationStatus.Start(Translation._("Creating report."));

        try
        {
            // The activity log goes into the report only when the user answered Yes.
            var activityLog = messageResult == MessageBoxResult.Yes ? ProjectVariables.ActivityLog : null;

            string writeString = DesignStatsCalculator.FormatEarthworksStats(ProjectVariables.Temp.CutFillStats, ProjectVariables);

            double totalDrainLength = 0;

            if (ProjectVariables.Drains?.Any() ?? false)
            {
                // Per-drain lines are collected separately so that the total is written above
                // them, even though it is summed in the same loop.
                writeString += $"{Environment.NewLine}{Translation._("Drain Stats")}{Environment.NewLine}";
                writeString += DesignStatsCalculator.HEADLINEELEMENT.Repeat(41);

                var writeStringToAppend = string.Empty;

                foreach (var drain in ProjectVariables.Drains)
                {
                    writeStringToAppend += $"{Environment.NewLine}{drain.Name} {Translation._("Length")}: {Units.FormatAsChosenLengthUnits(drain.Points.Length())}";
                    totalDrainLength += drain.Points.Length();
                }

                writeString += $"{Environment.NewLine}{Translation._("Total drain length")}: {Units.FormatAsChosenLengthUnits(totalDrainLength)}";
                writeString += writeStringToAppend;
            }

            // The pattern requires a non-null ContourCollection with non-null Contours before
            // checking that any exist.
            if (ProjectVariables.ContourCollection is { Contours: { } contours } && contours.Any())
            {
                writeString += Environment.NewLine;
                writeString += $"{Environment.NewLine}{Translation._("Levees Stats")}{Environment.NewLine}";
                writeString += DesignStatsCalculator.HEADLINEELEMENT.Repeat(41);

                var totalLeveeLength = 0.0;

                foreach (var contour in ProjectVariables.ContourCollection.Contours)
                {
                    var contourLength = PolyLineUtils.LengthOfPolyline(contour.Line);

                    totalLeveeLength += contourLength;

                    writeString += $"{Environment.NewLine}{contour.Label}: {Units.FormatAsChosenLengthUnits(contourLength)}";
                }

                writeString += $"{Environment.NewLine}{Translation._("Total levee length")}: {Units.FormatAsChosenLengthUnits(totalLeveeLength)}";
            }

            // Make the report
            Helpers.ReportGenerator.GeneratePDFReportAsync(ProjectVariables.SurfaceRasterStoresHistory.Current,
                                                           writeString,
                                                           activityLog,
                                                           ProjectVariables.PolyRegions,
                                                           ProjectVariables.ContourCollection,
                                                           ProjectVariables.Drains,
                                                           ApplicationSettings.CutFillColorSchemeV2,
                                                           Instance.ApplicationSettings.ZeroCutFillRange,
                                                           ApplicationSettings.OverrideGridSize);
        }
        finally
        {
            busyLockAquired?.Dispose();
        }
    }

    /// <summary>
    /// Two modes: if any non-deleted poly region exists, cut depth is checked per region against
    /// that region's MaxCutDepth. Otherwise every elevation cell is compared with resultGrid
    /// against the project-wide MaxCutDepth.
    /// </summary>
    private void displayMaxCutWarningIfNeeded(RasterStoreFast rasterStoreElev, double[,] resultGrid)
    {
        if (ProjectVariables.PolyRegions != null)
        {
            if (ProjectVariables.PolyRegions.Any(r => !r.IsDeleted))
            {
                var maxCuts = new StringBuilder();

                // We can't use the count because deleted regions don't have a raster
                foreach (var poly in ProjectVariables.PolyRegions.Where(r => !r.IsDeleted))
                {
                    if (poly.OutputRaster != null)
                    {
                        // Area per cell in the chosen units. For example, 0.5 by 0.5 metre cells
                        // give 0.25 square metres, so 40 offending cells report 10.0 square
                        // metres.
                        var areaPerCell = Units.SquareMeters2ChosenAreaUnits(rasterStoreElev.CellWidth * rasterStoreElev.CellHeight);
                        var count = PolyRegion.CountPixelsGreaterThanMaxCutDepth(Helpers.CutFill.Calculate(this, poly), poly.MaxCutDepth);
                        if (count > 0)
                        {
                            maxCuts.AppendLine(poly.UserFriendlyId.ToString() + ": " + (count * areaPerCell).ToString("F1") + Units.CurrentAreaUnitAbbreviation());
                        }
                    }
                }

                if (maxCuts.Length > 0)
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("This design exceeds the maximum allowed cut depth in at least one place. If results are not as you expect you may want to alter the Max Cut depth.") + Environment.NewLine + Environment.NewLine + Translation._("Regions affected:") + Environment.NewLine + maxCuts.ToString(),
                                                    Translation._("Caution"),
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Asterisk);
                }

                // Once any non-deleted region exists, the project-wide check below is skipped,
                // even if no region had an output raster.
                return;
            }
        }

        int maxCutDepthExceeded = 0;
        // A NaN or non-positive project MaxCutDepth turns the project-wide check off.
        if (!double.IsNaN(ProjectVariables.MaxCutDepth) && ProjectVariables.MaxCutDepth > 0)
        {
            var gridElev = rasterStoreElev.Grid;
            var columns = rasterStoreElev.ColumnCount;
            var rows = rasterStoreElev.RowCount;
            var nullValue = rasterStoreElev.NullValue;
            for (int i = 0; i < columns; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    // Cut is elevation minus result, and null elevation cells are skipped.
                    // resultGrid must have at least the elevation raster's column and row counts.
                    if (gridElev[i, j] != nullValue && gridElev[i, j] - resultGrid[i, j] > ProjectVariables.MaxCutDepth)
                    {
                        maxCutDepthExceeded++;
                    }
                }
            }
        }

        if (maxCutDepthExceeded > 0)
        {
            MessageBoxHelper.ShowNonblocking(Translation._("This design exceeds the maximum allowed cut depth in at least one place. If results are not as you expect you may want to alter the Max Cut depth."),
                                             Translation._("Caution"),
                                             MessageBoxButton.OK,
                                             MessageBoxImage.Asterisk);
        }
    }

    public bool GpsRtkRequired { get => _gpsRtkRequired; set => setValue(ref _gpsRtkRequired, value); }

    public bool KeepAllData 
    { 
        get => _keepAllData; 
        // The value is only stored when a port exists. Otherwise the assignment is ignored and the
        // getter keeps the old value.
        set
        {
            if (NmeaPort is not null)
            {
                NmeaPort.KeepAllData = value;
                setValue(ref _keepAllData, value);
            }
        }
    }

    /// <summary>
    /// Null when GPSManager is null, and otherwise whatever port GPSManager holds.
    /// </summary>
    public CommonLib.Comms.SerialPortReader NmeaPort => GPSManager?.Port;

    private void onSerialPortError(CommonLib.Comms.SerialPortReader sender, CommonLib.HelperCode.MessageBoxException e)
    {
        MessageBoxHelper.Show(e);
    }

    private void onSerialDataReceived(CommonLib.Comms.SerialPortReader sender, byte[] bytes, string data)
    {
        if (string.IsNullOrEmpty(data) == false)
        {
            // helps to filter the logs in case of errors, heartbeat is always included
            var dataPrefix = sender == GPSManager.SensorPort ? "RX SENSOR " : "RX ";
            // Byte messages are logged as base64 of the raw bytes. Text messages are logged as
            // received.
            if (sender.IsReadingByteMessage == true)
            {
                dataPrefix += "-B64 " + Convert.ToBase64String(bytes);
            }
            else
            {
                dataPrefix += data;
            }
            CommonLib.HelperCode.IO.DiagnosticsLogger.Log(dataPrefix);

            // Sent once, on the first non-empty data from any port, when the setting is on and the
            // GPS type is IGrade. The commands always go to NmeaPort, and the flag stops them from
            // repeating.
            if (_hasInitalisediGradeConfig == false && ApplicationSettings.SendiGradeCommsSetupCommands && GPSManager.Config.GPSType == GpsType.IGrade)
            {
                NmeaPort.Write($"$JD,ATTITUDES,ON\r\n");
                NmeaPort.Write($"$JD,NMEA,GGA,GSA,VTG\r\n");
                _hasInitalisediGradeConfig = true;
            }
        }
    }

    private void onSerialDataSent(CommonLib.Comms.SerialPortReader sender, string data)
    {
        var isSensorPort = sender == GPSManager.SensorPort;
        // A lone "$" on the sensor port counts as a heartbeat and is not logged. The same text on
        // another port is logged.
        var isHeartbeat = data == "$" && isSensorPort;
        if (!string.IsNullOrEmpty(data) && !isHeartbeat)
        {
            // Timestamps use millisecond precision and the invariant culture, so the log format
            // does not change with locale.
            CommonLib.HelperCode.IO.DiagnosticsLogger.Log("TX " + (isSensorPort ? "SENSOR" : "") + " " + data + "\nTX-TIME " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        }
    }
}
