/*
 * Extends a line series so that each nearest-point lookup also finds the sibling series tagged
 * "Elevation", "Design" and "DesiredDesign" in the same plot model and linearly interpolates each
 * at the hit X. For each one found, getWrappingPoints picks the two points around that X, and
 * getGradeAndInterpolatedY turns them into a percent grade and a Y value. The results go onto a
 * DataPointPlusGrade that becomes the hit item and feeds the tracker text.
 */
using System.Collections.Generic;
using System.Linq;
using OxyPlot;

using OxyPlot.Series;
using OxyPlot.Axes;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// A line series that interrpolates grade across x axis values
    /// </summary>
        public class LineSerisInterpolateTracker : LineSeries
        {

        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            // A null hit means nothing lies near the cursor, so no interpolation is attempted.
            TrackerHitResult hit = base.GetNearestPoint(point, interpolate);
            
            // if the point is null then just return that
            if (hit == null) return null;

            DataPointPlusGrade item = new DataPointPlusGrade(hit.DataPoint.X, hit.DataPoint.Y);

            if (PlotModel != null)
            {

                // Series match by string Tag and must also be of this type; a tagged series of
                // another type casts to null and is skipped.
                LineSerisInterpolateTracker elevationSeries = PlotModel.Series.FirstOrDefault(s => (s.Tag as string) == "Elevation") as LineSerisInterpolateTracker;
                LineSerisInterpolateTracker designSeries = PlotModel.Series.FirstOrDefault(s => (s.Tag as string) == "Design") as LineSerisInterpolateTracker;
                LineSerisInterpolateTracker desiredDesignSeries = PlotModel.Series.FirstOrDefault(s => (s.Tag as string) == "DesiredDesign") as LineSerisInterpolateTracker;

                if (elevationSeries != null)
                {
                    (DataPoint, DataPoint) wrapping = getWrappingPoints(hit.DataPoint.X, elevationSeries.Points);
                    (double grade, double yVal) = getGradeAndInterpolatedY(wrapping.Item1, wrapping.Item2, hit.DataPoint.X);
                    item.Elevation = yVal;
                    item.ElevationGrade = grade;
                }

                if (designSeries != null)
                {
                    (DataPoint, DataPoint) wrapping = getWrappingPoints(hit.DataPoint.X, designSeries.Points);
                    (double grade, double yVal) = getGradeAndInterpolatedY(wrapping.Item1, wrapping.Item2, hit.DataPoint.X);
                    item.Design = yVal;
                    item.DesignGrade = grade;
                }

                if (desiredDesignSeries != null)
                {
                    (DataPoint, DataPoint) wrapping = getWrappingPoints(hit.DataPoint.X, desiredDesignSeries.Points);
                    (double grade, double yVal) = getGradeAndInterpolatedY(wrapping.Item1, wrapping.Item2, hit.DataPoint.X);
                    item.DesiredDesign = yVal;
                    item.DesiredDesignGrade = grade;
                }
            }
              
            hit.Item = item;
            // Passing item as the format argument lets TrackerFormatString refer to its
            // properties, such as Elevation or DesignGrade.
            hit.Text = StringHelper.Format(ActualCulture, TrackerFormatString, item, Title, XAxis.Title ?? "X", XAxis.GetValue(hit.DataPoint.X), YAxis.Title ?? "Y", YAxis.GetValue(hit.DataPoint.Y));
            return hit;
        }

        /// <summary>
        /// returns the two points that wrap around this distance from the origin
        /// </summary>
        /// <param name="distanceFromOrigin"></param>
        /// <param name="points"></param>
        /// <returns></returns>
        internal static (DataPoint, DataPoint) getWrappingPoints(double distanceFromOrigin, List<DataPoint> points)
        {

            // For an empty list this is a default point.
            DataPoint previousPoint = points.FirstOrDefault();

            foreach (DataPoint onePoint in points.Skip(1))
            {
                // The comparison is strictly greater, so a hit exactly on a point's X pairs that
                // point with the next one. With X values 0, 10 and 20, a distance of 10 gives (10,
                // 20). A distance below the first X gives the first two points.
                if (onePoint.X > distanceFromOrigin)
                {
                    return (previousPoint, onePoint);
                }

                previousPoint = onePoint;
            }

            // if it hasn't returned yet there are none. Return the last two points if we can
            if (points.Count >= 2)
            {
                // When the distance is at or past the last X, the final segment is used, so the
                // value is extended along it.
                int lastIndex = points.Count - 1;

                return (points[lastIndex - 1], points[lastIndex]);
            }

            // Zero or one point gives two default points.
            return (default(DataPoint), default(DataPoint));
        }

        private static (double grade, double distance) getGradeAndInterpolatedY(DataPoint pointA, DataPoint pointB, double distanceFromOrigin)
        {

            double diffX = pointB.X - pointA.X;
            // The slope is scaled by -100, so a falling line reads as a positive percent; e.g. A
            // (0, 100) to B (10, 95) gives -0.5 * -100 = 50.
            double grade = (pointB.Y - pointA.Y) / diffX  * -100;
                
            // shareOfB is 0 at A and 1 at B; a distance of 4 between X 0 and 10 gives 0.4, so Y =
            // 100 * 0.6 + 95 * 0.4 = 98.
            double shareOfB = (distanceFromOrigin - pointA.X) / diffX;
            double yVal = pointA.Y * (1 - shareOfB) + pointB.Y * shareOfB;
            
            return (grade, yVal);
        }
    }

}
