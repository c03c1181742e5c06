/*
 * Updates an as-applied elevation raster as an implement moves between two successive positions,
 * so the grid records the surface the implement leaves behind. applyAsAppliedData drives the work.
 * It checks the inputs and reduces one or two receivers to a single centre point per position. It
 * then samples elevation and design under both positions and calls getApplyCorners to turn each
 * position into left and right blade ends. The four ends form two triangles whose planes give a
 * proposed height for each covered cell, and asAppliedShouldBeUpdated decides cell by cell whether
 * that height replaces the stored one. The caller's trailingPoints queue receives the cells around
 * the current position with their values from before this call's update, and it is cleared
 * whenever the rasters cannot be used. getBoundary and getEdgesOfImplement compute implement edge
 * points and are not called by applyAsAppliedData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using CommonLib;
using CommonLib.Comms;
using MapLib;
using TopoLib;
using System.Windows;
using System.Windows.Media.Media3D;

namespace WelveRix.Helpers
{
    /// <summary>
    /// Holds no state of its own; the rasters it changes and the trailing queue all come from the
    /// caller.
    /// </summary>
    public static class AsAppliedLogic
    {
        /// <summary>
        /// Returns false when it rejects the step and true when it finishes its pass, or when a
        /// second receiver has only just appeared; the rasters and trailingPoints passed in are
        /// changed in place. It rejects a step when the width is missing and there is no second
        /// receiver, when a raster is null, when the positions are more than 10 units apart, when
        /// there are null samples under either position, or when the current blade has no design
        /// value at either end.
        /// </summary>
        public static bool applyAsAppliedData(Point3DAndHeading currentUtmPosition, Point3DAndHeading previousUtmPosition, 
            DictionaryQueue<Point<int>, double?> trailingPoints, RasterStoreFast asAppliedRaster,
            RasterStoreFast elevationRaster,
            RasterStoreFast designRaster, double tolerance, 
            BladePositionAlgorithm bladePositioner, bool autoCrossSlope, double chosenCrossSlope, double controlDistance, double offMapDistanceMeters,
            double implementWidth = 0, Point3DAndHeading? currentUtmPoint2ndReceiver = null, Point3DAndHeading? previousUtmPoint2ndReceiver = null,
            double? fillLimitPercentage = null, bool ripping = false, SurveyQueue tractorQueue = null)
        {
            //ensure tolerance is never negative
            if (tolerance < 0) tolerance = tolerance * -1;
            // A zero or negative width is accepted only when a previous second-receiver point is
            // present.
            if (implementWidth <= 0 && previousUtmPoint2ndReceiver == null) {
                Telemetry.Info("Unable to apply as implement width is 0", new(String, Object)[] { });
                return false;
            }
            if (asAppliedRaster == null || designRaster == null || elevationRaster == null) {
                Telemetry.Error("Unable to use as applied data as one of the rasters was null");
                return false;
            }
            // A previous second-receiver point with no current one cannot be paired, so it is
            // dropped and the step falls back to the primary receiver alone.
            if (previousUtmPoint2ndReceiver != null && currentUtmPoint2ndReceiver == null)
                previousUtmPoint2ndReceiver = null;
            //too much distance is assumed to be a puck drop, so reset
            var distance = currentUtmPosition.ToPoint() - previousUtmPosition; //first point2ndReceiver will be  null at the first point
            // LengthSquared above 100 means the positions are more than 10 units apart; an offset
            // of 6 by 9 gives 117 and is rejected, while 6 by 8 gives exactly 100 and passes.
            if (distance.LengthSquared > 100) return false;
            // When a second receiver appears with no earlier point to pair it with, the step is
            // skipped but reported as success, so trailingPoints is not cleared.
            if (previousUtmPoint2ndReceiver == null && currentUtmPoint2ndReceiver != null) 
                return true;
            /// Then get left and right points of current point and previous point, then do plane calcs
            Point3D currentLeft = new Point3D();
            Point3D currentRight = new Point3D();
            Point3D previousLeft = new Point3D();
            Point3D previousRight = new Point3D();

            Point3DAndHeading currentUtmPositionDouble;
            Point3DAndHeading previousUtmPositionDouble;
            // With both receivers present, each position becomes the midpoint of the two antennas
            // and keeps the primary receiver's heading and direction fields; X values of 100 and
            // 104 give 102.
            if (previousUtmPoint2ndReceiver != null && currentUtmPoint2ndReceiver != null)
            {
                currentUtmPositionDouble = new Point3DAndHeading(currentUtmPosition.X / 2 + currentUtmPoint2ndReceiver.Value.X / 2,
                    currentUtmPosition.Y / 2 + currentUtmPoint2ndReceiver.Value.Y / 2,
                    currentUtmPosition.Z / 2 + currentUtmPoint2ndReceiver.Value.Z / 2,
                    currentUtmPosition.Heading, currentUtmPosition.TravelDirection, currentUtmPosition.LastDirection);
                previousUtmPositionDouble = new Point3DAndHeading(
                    previousUtmPosition.X / 2 + previousUtmPoint2ndReceiver.Value.X / 2,
                    previousUtmPosition.Y / 2 + previousUtmPoint2ndReceiver.Value.Y / 2,
                    previousUtmPosition.Z / 2 + previousUtmPoint2ndReceiver.Value.Z / 2,
                    previousUtmPosition.Heading, previousUtmPosition.TravelDirection, previousUtmPosition.LastDirection);
            }
            else
            {
                currentUtmPositionDouble = currentUtmPosition;
                previousUtmPositionDouble = previousUtmPosition;
            }
            // The elevation samples pass the plain point while the design samples pass the full
            // Point3DAndHeading.
            var currentElevation = RasterMorphs.getCurrentRasterValue(elevationRaster, currentUtmPositionDouble.ToPoint(), offMapDistanceMeters);
            var currentDesign = RasterMorphs.getCurrentRasterValue(designRaster, currentUtmPositionDouble, offMapDistanceMeters);
            var previousElevation = RasterMorphs.getCurrentRasterValue(elevationRaster, previousUtmPositionDouble.ToPoint(), offMapDistanceMeters);
            var previousDesign = RasterMorphs.getCurrentRasterValue(designRaster, previousUtmPositionDouble, offMapDistanceMeters);

            // A null sample at either position stops the step and empties trailingPoints.
            if (currentElevation == elevationRaster.NullValue || currentDesign == designRaster.NullValue || 
                previousElevation == elevationRaster.NullValue || previousDesign == designRaster.NullValue)
            { //we reset if we cannot use the as applied data
                trailingPoints.Clear();
                return false;
            }

            // When ripping, each position's Z is raised by the elevation raster minus the nearest
            // tractor survey height (sampled with the argument 100): elevation 50.2 against a
            // tractor height of 50.0 raises Z by 0.2. The shift is applied only if both samples
            // are real numbers.
            if(ripping)
            {
                double? tractorCurrentHeight = tractorQueue?.SampleNearest(currentUtmPositionDouble, 100);
                double? tractorPreviousHeight = tractorQueue?.SampleNearest(previousUtmPositionDouble, 100);
                if(tractorCurrentHeight != null && !double.IsNaN(tractorCurrentHeight.Value) && tractorPreviousHeight != null && !double.IsNaN(tractorPreviousHeight.Value))
                {
                    currentUtmPositionDouble.Z = currentUtmPositionDouble.Z + (currentElevation - tractorCurrentHeight.Value);
                    previousUtmPositionDouble.Z = previousUtmPositionDouble.Z + (previousElevation - tractorPreviousHeight.Value);
                }
            }

            // The corners are built after the ripping shift because they start from the adjusted
            // Z.
            getApplyCorners(currentUtmPositionDouble, designRaster, currentDesign, bladePositioner, autoCrossSlope,
                chosenCrossSlope, controlDistance, offMapDistanceMeters, implementWidth, elevationRaster, currentElevation, 
                ref currentLeft, ref currentRight);
            getApplyCorners(previousUtmPositionDouble, designRaster, previousDesign, bladePositioner,autoCrossSlope,
                chosenCrossSlope, controlDistance, offMapDistanceMeters, implementWidth, elevationRaster, previousElevation,
                ref previousLeft, ref previousRight);


            // The step is abandoned only when both ends of the current blade fall on null design
            // cells; one valid end is enough to continue.
            if (RasterMorphs.GetRasterValueClosestQuad(designRaster, currentLeft) == designRaster.NullValue &&
                RasterMorphs.GetRasterValueClosestQuad(designRaster, currentRight) == designRaster.NullValue) {
                trailingPoints.Clear();
                return false;
            }

            var val = GridHelpers.GetGridLocation_Obsolete(asAppliedRaster.Envelope, asAppliedRaster.CellWidth, currentUtmPositionDouble);

            //add to trailing points first
            try {
                // The current cell and its neighbours are queued with the values they hold before
                // this call changes them. A failure here is only logged, so the raster update
                // still runs.
                if (val.X >= 0 && val.X < asAppliedRaster.ColumnCount && val.Y >= 0 && val.Y < asAppliedRaster.RowCount)
                    trailingPoints.AddKeyAndValue(val, asAppliedRaster[val.X, val.Y]);
                foreach (var point in GridHelpers.GetAllNeighbors(val.X, val.Y, asAppliedRaster.Grid, asAppliedRaster.NullValue, asAppliedRaster.ColumnCount, asAppliedRaster.RowCount))
                    if (val.X >= 0 && val.X < asAppliedRaster.ColumnCount && val.Y >= 0 && val.Y < asAppliedRaster.RowCount)
                        trailingPoints.AddKeyAndValue(point, asAppliedRaster[point.X, point.Y]);
            }
            catch (Exception e) {
                Telemetry.TrackException(e);
            }
            /* The PointGridInPolygon is not 100% accurate and causes us to miss some raster points
             * we assume that since we are sampling with inverse distance weighting, it may be negligible
             */
            double[] designPlaneCoefficients = PlaneCalcs.CalculatePlaneCoefficientsFromThreePoints(previousLeft.ToPoint(), previousRight.ToPoint(), currentRight.ToPoint(), previousLeft.Z, previousRight.Z, currentRight.Z);
            // The quadrilateral swept between the previous and current blade is split along the
            // previousLeft to currentRight diagonal into two triangles, t1 and t2, each with its
            // own plane through its three corner heights.
            List<Point> t1 = new List<Point>() { previousLeft.ToPoint(), previousRight.ToPoint(), currentRight.ToPoint() };

            double[] elevationPlaneCoefficients = PlaneCalcs.CalculatePlaneCoefficientsFromThreePoints(previousLeft.ToPoint(), currentLeft.ToPoint(), currentRight.ToPoint(), previousLeft.Z, currentLeft.Z, currentRight.Z);
            List<Point> t2 = new List<Point>() { previousLeft.ToPoint(), currentLeft.ToPoint(), currentRight.ToPoint() };

            // Cells on the shared diagonal can appear in both lists and are then visited twice.
            List<Point<int>> allGridCellsInPolyline = RasterMorphs.GridPointsInPolygon_OldDataType(asAppliedRaster, t1);
            List<Point<int>> allGridCellsInPolyline2 = RasterMorphs.GridPointsInPolygon_OldDataType(asAppliedRaster, t2);
            
            foreach (var point in allGridCellsInPolyline.Concat(allGridCellsInPolyline2))
            {
                double? asAppliedElevation = asAppliedRaster[point];
                // Cells holding the as-applied null value are never written.
                if (asAppliedElevation == asAppliedRaster.NullValue)
                    continue;
                try
                {                    
                    double? designZ = designRaster[point];
                    double? originalElevation = elevationRaster[point];
                    Point pointCoord = RasterMorphs.GridPoint2UTM(asAppliedRaster, point.X, point.Y);
                    // The plane is chosen by membership in the first triangle's list, so a cell in
                    // both lists always uses the t1 plane.
                    double[] planeCoefficients = allGridCellsInPolyline.Contains(point) ?  designPlaneCoefficients : elevationPlaneCoefficients;// Estimate new as applied height using corners of tool projected onto the plane
                    // Coefficient 1 multiplies X and coefficient 0 multiplies Y, with 2 as the
                    // constant, evaluated at the cell's UTM coordinate.
                    double interpolatedProposedElevation = (planeCoefficients[1] * pointCoord.X) + (planeCoefficients[0] * pointCoord.Y) + planeCoefficients[2];

                    bool shouldUpdate = asAppliedShouldBeUpdated(tolerance, interpolatedProposedElevation, designZ, asAppliedElevation,
                        originalElevation, fillLimitPercentage);
                    if (shouldUpdate)
                        asAppliedRaster[point] = interpolatedProposedElevation;
                }
                catch (Exception ex)
                {
                // A failure on one cell is logged, and the loop goes on to the next cell.
                Telemetry.TrackException(ex);
                }
            }

            //If reaches this line without any issue, return true
            return true;
        }

        /// <summary>
        /// Writes the two blade ends for one position into left and right. They sit half the
        /// implement width either side of the position along the heading, and their heights differ
        /// by a cross slope sampled under the blade from a raster chosen by where Z lies relative
        /// to the design and elevation heights at the centre.
        /// </summary>
        internal static void getApplyCorners(Point3DAndHeading currentUtmPosition, RasterStoreFast designRaster, 
            double designMidHeight, BladePositionAlgorithm bladePositioner, bool autoCrossSlope,
            double chosenCrossSlope, double controlDistance, double offMapDistanceMeters, double implementWidth,
            RasterStoreFast elevationRaster, double elevationMidHeight, 
            ref Point3D left, ref Point3D right)
        {
            double cutHeightBetweenDev;
            // If the design height lies between Z and the ground, or equals one of them, the
            // design raster sets the slope; if the ground lies between Z and design, the elevation
            // raster does.
            if (currentUtmPosition.Z >= designMidHeight && designMidHeight >= elevationMidHeight 
                || currentUtmPosition.Z <= designMidHeight && designMidHeight <= elevationMidHeight)
                cutHeightBetweenDev = RasterMorphs.SampleUnderBlade(designRaster, currentUtmPosition, implementWidth, 
                    offMapDistanceMeters).GetBladePosition(bladePositioner, chosenCrossSlope, !autoCrossSlope, controlDistance).Item2;
            else if (currentUtmPosition.Z >= elevationMidHeight && elevationMidHeight >= designMidHeight 
                || currentUtmPosition.Z <= elevationMidHeight && elevationMidHeight <= designMidHeight)
                cutHeightBetweenDev = RasterMorphs.SampleUnderBlade(elevationRaster, currentUtmPosition, implementWidth,
                    offMapDistanceMeters).GetBladePosition(bladePositioner, chosenCrossSlope, !autoCrossSlope, controlDistance).Item2;
            else
            {
                // This branch is reached only when Z lies strictly between elevation and design,
                // which also means the two differ, so the division below never has a zero
                // denominator.
                var designRasterBlade = RasterMorphs.SampleUnderBlade(designRaster, currentUtmPosition, implementWidth, offMapDistanceMeters);
                var elevationRasterBlade = RasterMorphs.SampleUnderBlade(elevationRaster, currentUtmPosition, implementWidth, offMapDistanceMeters);
                var cutHeightToElevation = elevationRasterBlade.GetBladePosition(bladePositioner, chosenCrossSlope, !autoCrossSlope, controlDistance).Item2;
                var cutHeightToDesign = designRasterBlade.GetBladePosition(bladePositioner, chosenCrossSlope, !autoCrossSlope, controlDistance).Item2;
                // Elevation 10, design 12 and Z 10.5 give a fraction of 0.25, so the slope is a
                // quarter of the way from the elevation blade's value to the design blade's value.
                var fractionDevToEle = (currentUtmPosition.Z - elevationMidHeight) / (designMidHeight - elevationMidHeight);
                cutHeightBetweenDev = cutHeightToElevation + (fractionDevToEle * (cutHeightToDesign - cutHeightToElevation));
            }

            double halfImplementWidth = 0.5f * implementWidth;
            // v is half the width along local X turned by the heading; left steps back along it
            // and right steps forward.
            Vector v = new Vector(halfImplementWidth, 0).Rotate(currentUtmPosition.Heading);

            left.X = currentUtmPosition.X - v.X;
            left.Y = currentUtmPosition.Y - v.Y;
            // Item2 is applied as a per-hundred slope over half the width. With Item2 at 2 and a
            // width of 4, left rises 0.04 and right falls 0.04 from Z, so the centre height is
            // unchanged.
            left.Z = currentUtmPosition.Z + (.01 * cutHeightBetweenDev * halfImplementWidth);

            right.X = currentUtmPosition.X + v.X;
            right.Y = currentUtmPosition.Y + v.Y;
            right.Z = currentUtmPosition.Z - (.01 * cutHeightBetweenDev * halfImplementWidth);
        }
        /// <summary>
        /// Decides whether a proposed height may overwrite a cell; with no design height it always
        /// allows the overwrite.
        /// </summary>
        private static bool asAppliedShouldBeUpdated(double tolerance, double proposedElevation, double? designElevation, 
            double? asAppliedElevation, double? originalElevation = null, double? fillLimitPercentage = null)
        {
            bool shouldUpdate = true;
            // A comparison with a null operand is false, so both flags are false whenever design
            // or as-applied is null; twoSided marks cells already above design, and oneSided marks
            // cells still below it.
            var twoSidedTolerance = (designElevation < asAppliedElevation) && (designElevation != null || asAppliedElevation != null);
            var oneSidedTolerance = (designElevation > asAppliedElevation) && (designElevation != null || asAppliedElevation != null);
            if (designElevation != null)
            {
                // A proposal within tolerance of design is always accepted, so design 10 with
                // tolerance 0.05 accepts 9.95 to 10.05. Otherwise, a cell already above design
                // rejects any proposal more than tolerance above its current value.
                if (proposedElevation <= designElevation + tolerance && proposedElevation >= designElevation - tolerance) shouldUpdate = true;
                else if ((twoSidedTolerance && (proposedElevation > asAppliedElevation + tolerance))) { shouldUpdate = false; }
                else
                {
                    // A fill limit above 100 widens the upper tolerance by the excess percentage
                    // of the design-minus-original depth. Design 10, original 9, tolerance 0.05
                    // and a limit of 150 give 0.05 + 1 * 50 / 100 = 0.55. A null original adds
                    // nothing.
                    if (fillLimitPercentage > 100) 
                    {
                        fillLimitPercentage = fillLimitPercentage - 100;
                        tolerance = tolerance + ((designElevation - originalElevation) * fillLimitPercentage).GetValueOrDefault() / 100;
                    }

                    // A cell still below design rejects proposals at or above design plus the
                    // possibly widened tolerance. A cell within 0.00001 of design gets the same
                    // limit, and every other case is accepted.
                    if (oneSidedTolerance && (proposedElevation >= designElevation + tolerance)) 
                    {
                        shouldUpdate = false;
                    }
                    else if (Math.Abs((double)designElevation - ((double)asAppliedElevation)) < .00001)
                    {
                        // this is to prevent floating point math errors (where a number calculated is slightly larger than another) from changing the as applied values
                        if (proposedElevation >= designElevation + tolerance)
                            shouldUpdate = false;
                    }
                }
            }
            return shouldUpdate;
        }

        /// <summary>
        /// Returns four corner points of the area swept between two positions. Without both
        /// second-implement points, each position's edges come from getEdgesOfImplement; otherwise
        /// each end is centred on the midpoint of its two points and spread half the width along
        /// their unit direction.
        /// </summary>
        internal static (Point3D topLeft, Point3D bottomLeft, Point3D topRight, Point3D bottomRight) getBoundary(double implementWidth, Point3DAndHeading currentUtmPosition, 
            Point3DAndHeading previousUtmPosition, Point3D? currentUtmPoint2ndImplement, Point3D? previousUtmPoint2ndImplement,
            RasterStoreFast asAppliedRaster, RasterStoreFast designRaster)
        {
            if (currentUtmPoint2ndImplement == null || previousUtmPoint2ndImplement == null) {
                var currentPoints = getEdgesOfImplement(asAppliedRaster, designRaster, currentUtmPosition, implementWidth);
                var topLeft = currentPoints.innerEdge;
                var topRight = currentPoints.outterEdge;
                var previousPoints = getEdgesOfImplement(asAppliedRaster, designRaster, previousUtmPosition, implementWidth);
                var bottomLeft = previousPoints.innerEdge;
                var bottomRight = previousPoints.outterEdge;
                return (topLeft, topRight, bottomLeft, bottomRight);
            }

            // if two receivers
            var current = currentUtmPosition;
            var currentTwo = currentUtmPoint2ndImplement.Value;
            var previous = previousUtmPosition;
            var previousTwo = previousUtmPoint2ndImplement.Value;

            var currentCenter = new Point3D((currentTwo.X + current.X) / 2, (currentTwo.Y + current.Y) / 2, (currentTwo.Z + current.Z) / 2);
            var previousCenter = new Point3D((previousTwo.X + previous.X) / 2, (previousTwo.Y + previous.Y) / 2, (previousTwo.Z + previous.Z) / 2);
            // The direction points from the second point toward the first, so adding halfWidth
            // moves toward the first point and subtracting moves toward the second; points 4 apart
            // with a width of 6 put the ends 1 beyond each point.
            var currentDir = (Point3D)current - currentTwo;
            var previousDir = (Point3D)previous - previousTwo;

            currentDir.Normalize(); previousDir.Normalize(); //making the vectors of unit length
            var halfWidth = implementWidth / 2;

            return (currentCenter + -1 * halfWidth * currentDir, currentCenter + halfWidth * currentDir,
                previousCenter + -1 * halfWidth * previousDir, previousCenter + halfWidth * previousDir);
        }

        /// For apply corners when not using two receivers
        internal static (Point3D innerEdge, Point3D outterEdge) getEdgesOfImplement(RasterStoreFast asAppliedRaster, RasterStoreFast designRaster, Point3DAndHeading originUtm, double implementWidth)
        {
            // Grade is sampled either side of the origin, one cell width in from the implement
            // ends but never closer than one cell: width 6 with cell 1 gives 2, and width 1 with
            // cell 1 gives 1.
            double distanceToAnglePointsMeters = Math.Max(designRaster.CellWidth, implementWidth / 2 - designRaster.CellWidth);

            Point3DAndHeading left = originUtm + new Vector(-1 * distanceToAnglePointsMeters, 0).Rotate(originUtm.Heading);
            Point3DAndHeading right = originUtm + new Vector(distanceToAnglePointsMeters, 0).Rotate(originUtm.Heading);
            var averageSlope = designRaster.GetAverageGradeFraction(left, right);

            // The edge vectors carry the grade as rise per unit run, tilted in opposite
            // directions, and are turned by the heading in plan only.
            var trueRight = new Vector3D(-1, 0, averageSlope).RotateIn2d(originUtm.Heading);
            var trueLeft = new Vector3D(1, 0, -averageSlope).RotateIn2d(originUtm.Heading);

            // Normalising before scaling keeps each edge point half the width away along the
            // slope, so its plan offset shrinks; a grade of 0.1 and a width of 4 give about 1.990
            // across and 0.199 up or down.
            trueLeft.Normalize();
            trueRight.Normalize();

            right = originUtm + (trueRight * (implementWidth / 2));
            left = originUtm + (trueLeft * (implementWidth / 2));

            // The point built from trueLeft is returned as innerEdge, and the one built from
            // trueRight as outterEdge.
            return (left, right);
        }
    }
}
