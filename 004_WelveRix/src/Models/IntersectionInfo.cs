/*
 * Finds where one drain line crosses or meets the other drains in a project, and records the
 * terrain elevation, the other drain's design elevation and the distance along the first drain at
 * each meeting point. CalcIntersections first thins every line with Douglas-Peucker reduction and
 * collects crossings between the thinned lines. For an autodrain it also adds places where one
 * line's end point nearly touches the other line. populateFromIntersectionInfo turns each hit into
 * a record, measuring against the drains' full Points rather than the thinned lines. A null raster
 * is accepted and gives a terrain elevation of zero.
 */
using CommonLib.HelperCode;
using MapLib;
using Shapes2DHelper;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WelveRix.Models
{
    /// <summary>
    /// One meeting point between two drains: SourceDrain is the drain the search started from, and
    /// IntersectingDrain is the drain it met.
    /// </summary>
    public struct IntersectionInfo
    {
        public DrainLine IntersectingDrain;
        public DrainLine SourceDrain;
        public double RasterElevation;
        public double DrainDesignElevation;
        public double DistanceFromOrigin;
        /// <summary>
        /// The 2D meeting point plus the two segments it was found on, in the slot order the
        /// finding code produced them.
        /// </summary>
        public (Point point, (XYZPoint segFrom, XYZPoint segTo) surveySegment, (XYZPoint segFrom, XYZPoint segTo) designSegment) intersection;

        public IntersectionInfo(DrainLine externalDrain, DrainLine appliedDrain, double rasterElevation, (Point point, (XYZPoint segFrom, XYZPoint segTo) surveySegment, (XYZPoint segFrom, XYZPoint segTo) designSegment) interesecion, double distanceFromOrigin, double interpolatedDesignElevation)
        {
            IntersectingDrain = externalDrain;
            SourceDrain = appliedDrain;
            intersection = interesecion;
            RasterElevation = rasterElevation;
            DistanceFromOrigin = distanceFromOrigin;
            DrainDesignElevation = interpolatedDesignElevation;
        }

        /// <summary>
        /// Except removes the start drain from the candidates, so it is never tested against
        /// itself; being a set operation, it also merges duplicate entries in the list.
        /// </summary>
        public static List<IntersectionInfo> CalcIntersections(DrainLine drainsToFindIntersectionsWith, 
            IEnumerable<DrainLine> ProjectVariables_Drains, RasterStoreFast raster, double simpification = 0)
        {
            List<IntersectionInfo> results = new ();
            DrainLine currentDrain = drainsToFindIntersectionsWith;
            var simplifiedCurrentDrain = LineSimplifier.DouglasPeuckerReduction2D(currentDrain.RealPoints.ToList(), simpification);
            var simplifiedOtherDrains = ProjectVariables_Drains.Except(new []{currentDrain}).Select((d) => (d, LineSimplifier.DouglasPeuckerReduction2D(d.RealPoints.ToList(), simpification)));
            foreach (var (otherDrain, simplifiedOtherDrain) in simplifiedOtherDrains)
            {
                // A pair is tested whenever at least one of the two drains is not an autodrain.
                if ((!currentDrain.IsAutodrain || !otherDrain.IsAutodrain)) // don't create intersections between 2 autodrains
                {
                    var polyLines = PolyLineUtils.FindIntersections2D(simplifiedOtherDrain, simplifiedCurrentDrain);
                    foreach (var intersection in polyLines)
                    {
                        // Each crossing becomes its own record, so two lines that cross twice give
                        // two records.
                        results.Add(populateFromIntersectionInfo(intersection, currentDrain, otherDrain, raster));
                    }
                }
            }

            if (currentDrain.IsAutodrain)
            {
                // Find autodrain intersections with external drains
                foreach (var (externalDrain, simplifiedExternalDrains) in simplifiedOtherDrains)
                {
                    // An autodrain also meets a drain whose thinned end point lies within 5 of it.
                    // The point used is the one on the autodrain nearest that drain's last real
                    // point; the autodrain's nearest segment fills the second slot and the
                    // external drain's final two thinned points fill the third.
                    if (PolyLineUtils.DistanceToLine(simplifiedCurrentDrain, simplifiedExternalDrains.Last().ToPoint()) < 5)
                    {
                        var (point, segment) = PolyLineUtils.GetNearestPointAndSegmentOnLine(simplifiedCurrentDrain, externalDrain.Points.Last().ToPoint());
                        var surveySegment = simplifiedExternalDrains.TakeLast(2).ToList();
                        results.Add(populateFromIntersectionInfo((point, segment, (surveySegment[0], surveySegment[1])), currentDrain, externalDrain, raster)); 
                    }
                    else if (PolyLineUtils.DistanceToLine(simplifiedExternalDrains, simplifiedCurrentDrain.Last().ToPoint()) < 1)
                    {
                        // Reached only when the external end is not near. Here the autodrain's own
                        // end lies within 1 of the external drain, so the point is taken on the
                        // external drain and the autodrain's final two thinned points fill the
                        // second slot, which needs at least two points.
                        var (point, segment) = PolyLineUtils.GetNearestPointAndSegmentOnLine(simplifiedExternalDrains, simplifiedCurrentDrain.Last().ToPoint());
                        var surveySegment = simplifiedCurrentDrain.TakeLast(2).ToList();
                        results.Add(populateFromIntersectionInfo((point, (surveySegment[0], surveySegment[1]), segment), currentDrain, externalDrain, raster));
                    }

                }
            }

            return results;
        }

        /// <summary>
        /// Distance is measured along currentDrain and design elevation is read from otherDrain,
        /// both on the real Points.
        /// </summary>
        private static IntersectionInfo populateFromIntersectionInfo((Point point, (XYZPoint segFrom, XYZPoint segTo) surveyLine, (XYZPoint segFrom, XYZPoint segTo) designLine) intersection, 
            DrainLine currentDrain, DrainLine otherDrain, RasterStoreFast raster)
        {
            // With no raster, the terrain elevation is 0.
            var eleRaster = raster is not null ? RasterMorphs.GetRasterValueClosestQuad(raster, intersection.point) : 0;
            var (nearestPoint, closestSegment) = PolyLineUtils.GetNearestPointAndSegmentOnLine(currentDrain.Points.Select((p) => p.ToPoint()), intersection.point);
            var proportionOfDistanceAlongSegment = (nearestPoint - closestSegment.segFrom).Length;
            var indexOf = currentDrain.Points.Select((p) => p.ToPoint()).ToList().IndexOf(closestSegment.segFrom);
            // Adds the polyline length up to the segment start to the offset into the segment; for
            // example, with points (0,0), (10,0), (10,5) and a hit near (10,3), the index is 1,
            // Take(2) measures 10, the offset is 3, and the distance is 13.
            var distanceToThisPointOfIntersection = currentDrain.Points.Take(indexOf + 1).LengthOfPolyline() + proportionOfDistanceAlongSegment;


            var (iNearpoint, intersectionCLosestSegment) = PolyLineUtils.GetNearestPointAndSegmentOnLine(otherDrain.Points.Select((p) => p.ToPoint()), intersection.point);
            // This is a fraction of the segment length, used as the weight of the segment's end
            // vertex.
            var iProportionOfDistanceAlongSegment = PolyLineUtils.ProportionOfDistanceAlongSegment(intersectionCLosestSegment, iNearpoint);
            var firstIndex = otherDrain.Points.Select((p) => p.ToPoint()).ToList().IndexOf(intersectionCLosestSegment.segFrom);
            // Linear blend of the two vertex Z values; for example, Z values of 100 and 102 with a
            // fraction of 0.25 give 100.5.
            var interpolatedDesignElevation = otherDrain.Points[firstIndex].Z * (1 - iProportionOfDistanceAlongSegment) + otherDrain.Points[firstIndex + 1].Z * iProportionOfDistanceAlongSegment;

            // When the drain has a profile with at least firstIndex + 2 entries, the profile's Y
            // values replace the vertex Z values in the same blend.
            if (firstIndex != -1 && otherDrain.DrainProfile?.Any() == true && otherDrain.DrainProfile.CountIsGreaterOrEqualTo(firstIndex + 2))
            {
                interpolatedDesignElevation = otherDrain.DrainProfile[firstIndex].Y * (1 - iProportionOfDistanceAlongSegment) + otherDrain.DrainProfile[firstIndex + 1].Y * iProportionOfDistanceAlongSegment;
            }
            // The argument order puts otherDrain into IntersectingDrain and currentDrain into
            // SourceDrain.
            return new IntersectionInfo(otherDrain, currentDrain, 
                eleRaster, intersection, distanceToThisPointOfIntersection, interpolatedDesignElevation);
        }
    }
}
