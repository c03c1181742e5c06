/*
 * Thins a raw 2D track so that kept points lie at least a threshold distance apart, and gives each
 * kept point a heading, a turn angle and its distances to the neighbouring kept points. The
 * constructor walks the input once. GetKdTree later collapses points that coincide after rounding
 * and builds a spatial tree over the rest. GetKdTree may replace the list, so Count and get should
 * be read after it, because indices then refer to the reduced list.
 */
using CommonLib;
using CommonLib.HelperCode;
using NGettext.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using TwoDTree.Double;

namespace MapLib
{
    /// <summary>
    /// Removes any later points within trash hold distance of the previously kept point
    /// </summary>
    public class TrackPoints
    {
        private List<TrackPoint> _trackPoints = new List<TrackPoint>();

        /// <summary>
        /// Fewer than three input points show a non-blocking message and then throw. Example with
        /// threshold 2 and points on a line at x = 0, 1, 3, 4, 6: x = 0 is kept heading toward 3, x
        /// = 3 is kept with its heading taken from 0 to 6, and x = 6 is kept as the last point,
        /// while 1 and 4 are skipped.
        /// </summary>
        public TrackPoints(Point[] points, double trashholdDistance)
        {
            if (points.Count() < 3)
            {
                CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking(Translation._("Track points should have at least three points"), "", MessageBoxButton.OK, MessageBoxImage.None);
                throw new Exception($"Track points should have at least three points({points.Count()})");
            }

            int pointAIndex = 0, pointBIndex = 0;
            Point pointC, pointA, pointB;
            pointA = new Point(points[pointAIndex].X, points[pointAIndex].Y);
            double directionInDegree = 0, angleInDegree = 0;
            double? distanceToPrevPoint = null, distanceToNextPoint = null; ;

            // loop until we find pointA and PointB that are more than threshold value apart
            pointBIndex = pointAIndex;

            //find first point pairs in distance steps
            do
            {
                // B advances until it lies at least the threshold away from the first point. If
                // the input runs out first, the constructor returns with an empty list instead of
                // throwing.
                pointBIndex++;

                if (pointBIndex >= points.Count())
                {
                    Telemetry.Info("TrackPoints: not enough valid track points");
                    return;
                }

                pointB = new Point(points[pointBIndex].X, points[pointBIndex].Y);
                distanceToNextPoint = GeoCalcs.Distance(pointA, pointB);
                directionInDegree = AngleCalcs.GetVectorDirectionsInDegree(pointA, pointB);
            }
            while (distanceToNextPoint < trashholdDistance);

            // The first kept point has no predecessor, so its previous distance is null, its angle
            // is 0 and its heading points from it to B.
            _trackPoints.Add(new TrackPoint(points[pointAIndex], directionInDegree, angleInDegree, distanceToPrevPoint, distanceToNextPoint));
            pointAIndex = pointBIndex;

            //now find next points in trashhold distance steps
            while (pointAIndex < points.Count())
            {
                //Move one to the next point (B will move to next point)
                pointC = pointA;
                // C becomes the previous kept point and A the one just found, so each kept point's
                // heading spans from its predecessor to its successor.
                pointA = pointB;
                distanceToPrevPoint = distanceToNextPoint;
                pointBIndex = pointAIndex;

                do
                {
                    pointBIndex++;

                    if (pointBIndex < points.Count())
                    {
                        pointB = new Point(points[pointBIndex].X, points[pointBIndex].Y);
                        // The turn angle is 180 minus the elbow angle at A between C and B.
                        angleInDegree = 180 - AngleCalcs.GetElbowAngleInDegree(pointC, pointA, pointB);
                        directionInDegree = AngleCalcs.GetVectorDirectionsInDegree(pointC, pointB);
                        distanceToNextPoint = GeoCalcs.Distance(pointA, pointB);
                    }
                    else if (pointBIndex > points.Count())
                    {
                        break;
                    }
                    else
                    {
                        //last point
                        angleInDegree = 0;
                        // Past the end there is no successor, so the heading runs from C to A. The
                        // null next distance makes the loop comparison false, which ends the
                        // search; setting pointAIndex to Count then ends the outer loop.
                        directionInDegree = AngleCalcs.GetVectorDirectionsInDegree(pointC, pointA);
                        distanceToNextPoint = null;
                    }
                }
                while (distanceToNextPoint < trashholdDistance);

                _trackPoints.Add(new TrackPoint(points[pointAIndex], directionInDegree, angleInDegree, 
	                distanceToPrevPoint, distanceToNextPoint));
                pointAIndex = pointBIndex;
            }
        }

        private bool containsDuplicates(IEnumerable<(Point key, List<TrackPoint> g)> grouped, CancellationToken cancellationToken = default)
        {

            foreach (var (key, g) in grouped)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (g.Count > 1)
                {
                    // Duplicates found
                    return true;
                }
            }

            return false;
        }

        private void deDuplicate(IEnumerable<(Point key, List<TrackPoint> g)> grouped, CancellationToken cancellationToken = default)
        {
            var filteredTrackPoints = new List<TrackPoint>(grouped.Count()); // Pre-allocate memory

            foreach (var (key, g) in grouped)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Add the first element from each group
                filteredTrackPoints.Add(g[0]);
            }

            // Assign the result back to the original list
            _trackPoints = filteredTrackPoints;
        }

        public TwoDTree<TrackPoint> GetKdTree(CancellationToken cancellationToken = default)
        {
            var kdTree = new TwoDTree<TrackPoint>();

            int toleranceNumberOfDecimalPlaces = 1;
            
            // Positions are rounded to one decimal place, half away from zero (2.25 becomes 2.3),
            // and points that share a rounded position form one group. GroupBy keeps the groups in
            // order of first appearance.
            var grouped = _trackPoints
                .GroupBy(p =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return new Point(Math.Round(p.GetPosition().X, toleranceNumberOfDecimalPlaces, MidpointRounding.AwayFromZero), Math.Round(p.GetPosition().Y, toleranceNumberOfDecimalPlaces, MidpointRounding.AwayFromZero));
                }, p => p, (key, g) => (key, g.ToList()))
                .ToList();

            // The list is replaced only when some group holds more than one point, and it keeps
            // the first point of each group.
            if (containsDuplicates(grouped, cancellationToken))
            {
	            deDuplicate(grouped, cancellationToken);
            }
            grouped = null;

            _trackPoints.ForEach(point =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Points are inserted at their unrounded positions, with the TrackPoint as
                // payload.
                kdTree.Insert(point.GetPosition().X, point.GetPosition().Y, point);
            });
            return kdTree;
        }

        public TrackPoint get(int index)
        {
            return _trackPoints[index];
        }

        public int Count()
        {
            return _trackPoints.Count();
        }
    }
}
