using OxyPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;

namespace CommonWindows.HelperCode
{
    public static partial class OxyplotHelpers
    {

        #region Line Simplification Algorithms

        public static List<DataPoint> DouglasPeuckerReduction(List<DataPoint> points, double tolerance)
        {
            if (points == null || points.Count < 3)
                return points;

            int firstPoint = 0;
            int lastPoint = points.Count - 1;


            while (points[firstPoint].Equals(points[lastPoint]))
            {
                lastPoint--;
                if (lastPoint == -1) return new[] { points[0], points[1] }.ToList(); // return the first and last point
            }

            var pointIndexsToKeep = new List<int> { firstPoint, lastPoint };

            int depth = 0;

            douglasPeuckerReduction(points, firstPoint, lastPoint,
                tolerance, ref pointIndexsToKeep, depth);

            var returnPoints = new List<DataPoint>();

            pointIndexsToKeep.Sort();
            foreach (int index in pointIndexsToKeep)
            {
                returnPoints.Add(points[index]);
            }

            return returnPoints;
        }

        /// Creates the triangle from a line between points[firstPoint] and points[lastPoint]
        /// and checks all points between the two end points to see if 
        /// any points are further away than the tolerance
        /// if there are any points found then the routine is re-entered with 
        /// first and last point set to the point found
        /// preserving start and end of a poly line


        private static void douglasPeuckerReduction(List<DataPoint> points,
            int firstPoint, int lastPoint, double tolerance,
            ref List<int> pointIndexsToKeep, int depth)
        {

            depth = ++depth;
            double maxDistance = 0f;
            int indexFarthest = 0;

            for (int index = firstPoint; index < lastPoint; index++)
            {
                double distance = PerpendicularDistance(points[firstPoint], points[lastPoint], points[index]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = index;
                }
            }

            if (maxDistance > tolerance && indexFarthest != 0)
            {
                pointIndexsToKeep.Add(indexFarthest);

                douglasPeuckerReduction(points, firstPoint,
                    indexFarthest, tolerance, ref pointIndexsToKeep, depth);
                douglasPeuckerReduction(points, indexFarthest,
                    lastPoint, tolerance, ref pointIndexsToKeep, depth);

            }
        }

        /// 
        /// The distance of a point from a line made from point1 and point2.
        ///         

        public static double PerpendicularDistance(DataPoint Point1, DataPoint Point2, DataPoint Point)
        {
            //Area of the triangle
            //Area = |(1/2)(x1y2 + x2y3 + x3y1 - x2y1 - x3y2 - x1y3)| *Area of triangle in units
            //Area = |(x1y2 + x2y3 + x3y1 - x2y1 - x3y2 - x1y3)| *Area
            //2*Area = |x1y2 + x2y3 + x3y1 - x2y1 - x3y2 - x1y3|
            //Area / baseLine = height of the triangle
            //This formula is |line| in the diagram

            // check this thing first to avoid null / divide by zero errors
            if (Point1.X == Point.X && Point1.Y == Point.Y || Point2.X == Point.X && Point2.Y == Point.Y) return 0;


            //v1,v2,point in mathematical terms named a,b,c
            //Basically finding the area of the triangle by using the shoelace formula for an unknown polygon (component cross product)
            //But there are only three points so it could essentially only be a triangle but it works.
            //https://www.mathsisfun.com/geometry/area-irregular-polygons.html
            double lineToPointX = Point.X - Point2.X; //Dist of p2p to line base x
            double lineToPointY = Point.Y - Point2.Y; //Dist of p2p to line base y
            double lineLengthX = Point1.X - Point2.X; //Dist of p1p2 x, length of line base squared
            double lineLengthY = Point1.Y - Point2.Y; //Dist of p1p2 y, length of line base squared

            // this looks like the cross product of two vectors
            double vert = Math.Abs(lineToPointX * lineLengthY - lineLengthX * lineToPointY);
            double horizontal = Math.Sqrt(lineLengthX * lineLengthX + lineLengthY * lineLengthY); //length of the line base
            return vert / horizontal; //height of the triangle

        }


        #endregion

        #region Find Intersections


        /// <summary>
        /// Finds the intersection of two lines
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <returns></returns>
        public static IEnumerable<(DataPoint intersection, (DataPoint firstPointOfLine, DataPoint lastPointOfLine) line1, (DataPoint firstPointOfLine, DataPoint lastPointOfLine) line2)> FindIntersections(IEnumerable<DataPoint> line1, IEnumerable<DataPoint> line2)
        {

            if (line1?.CountIsGreaterOrEqualTo(2) != true || line2?.CountIsGreaterOrEqualTo(2) != true) yield break;// need at least two points in each line to find any intersections

            DataPoint start1 = line1.First();
            foreach (DataPoint end1 in line1)
            { // go through all segments in line 1

                DataPoint start2 = line2.First();
                foreach (DataPoint end2 in line2)
                { // go through every segment in line 2

                    if (start1.X == start2.X && end1.X == end2.X && start1.Y == start2.Y && end1.Y == end2.Y)
                        yield return (start1, (start1, end1), (start2, end2));

                    DataPoint? intersection = FindIntersectionOfLineSegmentWithLineSegment(start1, end1, start2, end2, true);
                    if (intersection != null) yield return (intersection.Value, (start1, end1), (start2, end2));

                    start2 = end2; // use this for finding the next intersection

                }
                start1 = end1; // use this for finding next intersection
            }
        }

        /// <summary>
        /// Finds out if two line segments made with two points each intersect (assumes the points are both part of the line segments themselves)
        /// </summary>
        /// <param name="start1"></param>
        /// <param name="end1"></param>
        /// <param name="start2"></param>
        /// <param name="end2"></param>
        /// <param name="endPointsConsideredPartOfLineSegment"></param>
        /// <returns></returns>
        public static DataPoint? FindIntersectionOfLineSegmentWithLineSegment(DataPoint start1, DataPoint end1, DataPoint start2, DataPoint end2, bool endPointsConsideredPartOfLineSegment)
        {

            double denominator = (end1.X - start1.X) * (end2.Y - start2.Y) - (end1.Y - start1.Y) * (end2.X - start2.X);

            // if no intersection then null
            if (denominator == 0)
                return null;

            double fraction1 = ((start1.Y - start2.Y) * (end2.X - start2.X) - (start1.X - start2.X) * (end2.Y - start2.Y)) / denominator;
            double fraction2 = ((start1.Y - start2.Y) * (end1.X - start1.X) - (start1.X - start2.X) * (end1.Y - start1.Y)) / denominator;

            if (endPointsConsideredPartOfLineSegment)
            {
                // end points are covered and count - return intersection
                if (fraction1 < 0f || fraction1 > 1f || fraction2 < 0f || fraction2 > 1f)
                    return null;
            }
            else if (fraction1 <= 0f || fraction1 >= 1f || fraction2 <= 0f || fraction2 >= 1f)
                return null; // end points don't count - don't return intersection

            // return intersection
            return new DataPoint(start1.X + fraction1 * (end1.X - start1.X), start1.Y + fraction1 * (end1.Y - start1.Y));


        }

        #endregion
    }
}
