using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MapLib.ConcaveHull
{
    public class ConcaveHull
    {

        private static readonly double MAX_CONCAVE_ANGLE_COS = 0.0;
        private static readonly double MAX_SEARCH_BBOX_SIZE_FRACTION = 0.6d;

        /// <summary>
        /// calculates the concave hull of a set of points
        /// </summary>
        /// <param name="points">points to work with</param>
        /// <param name="concavity"> value of 1-2 = really not small, 5mil points needs to be more than 200</param>
        /// <param name="clockwise">direction the bounding points are returned - True is clockwise , False is counterclockwise </param>
        /// <returns></returns>
        public static List<System.Windows.Point> GenerateHull(IEnumerable<System.Windows.Point> points, double concavity,
            bool clockwise = true, CancellationToken cancellationToken = new CancellationToken())
        {
            System.Collections.Generic.List<System.Windows.Point> inputPoints = new System.Collections.Generic.List<System.Windows.Point>(points);
            List<System.Windows.Point> retVal = new List<System.Windows.Point>();
            List<System.Windows.Point> convex = new List<System.Windows.Point>();
            List<System.Windows.Point> edgeSkipList = new List<System.Windows.Point>();

            //protection of the concavity value.
            double sqConcavity = concavity;

            if (IEnumerableExtensions.CountIsLesserThan(points, 4))
            {
                retVal = inputPoints;
            }
            else
            {
                //This algorithm assumes that a set has unique points.
                //Sorting will be used to eliminate all the purely linear solutions in height
                try
                {
                inputPoints.Sort((a, b) =>
                {
                    var res = a.X.CompareTo(b.X);

                    if (res == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        res = a.Y.CompareTo(b.Y);
                    }

                    return res;
                });
                }
                catch (InvalidOperationException ex) when (ex.InnerException is OperationCanceledException)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw;
                }
   
                inputPoints = PolygonUtils.RemoveConsecutiveDuplicates(inputPoints);

                cancellationToken.ThrowIfCancellationRequested();
                var fullOccupiedArea = occupiedArea(inputPoints);
                cancellationToken.ThrowIfCancellationRequested();
                var searchBBoxSize = new System.Windows.Size(fullOccupiedArea.Width * MAX_SEARCH_BBOX_SIZE_FRACTION,
                                                                fullOccupiedArea.Height * MAX_SEARCH_BBOX_SIZE_FRACTION);
 
                convex = PolygonUtils.GetConvexHull(inputPoints, true, clockwise, cancellationToken);

                edgeSkipList = inputPoints.Where(p => convex.IndexOf(p) < 0).ToList();

                //Calculating the ideal cell size is tricky, since we would like to speed up
                //processing by creating a finer grid for larger pointsets and vice versa.
                double cellSize = Math.Ceiling(
                                    fullOccupiedArea.Width * fullOccupiedArea.Height / inputPoints.Count
                                  );


                //start the iterative hunt for the boundary points.
                retVal = concave(convex, (sqConcavity * sqConcavity), searchBBoxSize, new Grid(edgeSkipList, cellSize),
                    new HashSet<string>(), cancellationToken);
            }

            return retVal;
        }

        /// <summary>
        /// calculates the minimum width and height required to enclose a set of points
        /// </summary>
        /// <param name="pointset">array of points</param>
        /// <returns>width and height of the enclosing box</returns>
        private static System.Windows.Size occupiedArea(System.Collections.Generic.List<System.Windows.Point> pointset)
        {
            double xMin = double.MaxValue;
            double yMin = double.MaxValue;
            double xMax = double.MinValue;
            double yMax = double.MinValue;

            for (int i = pointset.Count - 1; i >= 0; i--)
            {
                if (pointset[i].X < xMin) xMin = pointset[i].X;
                if (pointset[i].Y < yMin) yMin = pointset[i].Y;
                if (pointset[i].X > xMax) xMax = pointset[i].X;
                if (pointset[i].Y > yMax) yMax = pointset[i].Y;
            }

            return new System.Windows.Size(xMax - xMin, yMax - yMin);
        }



        private static System.Collections.Generic.List<System.Windows.Point> concave(
                         System.Collections.Generic.List<System.Windows.Point> boundary,
                         double maxSqEdgeLen,
                         System.Windows.Size maxSearchBBoxSize,
                         Grid grid,
                         System.Collections.Generic.HashSet<string> edgeSkipList,
                         CancellationToken cancellationToken = default)
        {
 
            bool detectedNewInnerPoints = false;

   
            for (int idx = 0; idx < boundary.Count - 1; idx++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                System.Windows.Point edge0 = boundary[idx];
                System.Windows.Point edge1 = boundary[idx + 1];

                string edgeHash = edge0.X.ToString() + "," +edge0.Y.ToString() + "," + edge1.X.ToString() + "," +edge1.Y.ToString() ;

     
                if ((edge1 - edge0).LengthSquared < maxSqEdgeLen || edgeSkipList.Contains(edgeHash))
                {
                    continue;
                }

                double scaleFactor = 0;
                double[] searchBBox = bBoxAround(edge0, edge1);

                System.Windows.Point? point;

                double currWidth;
                double currHeight;
            
                do
                {

                    searchBBox = grid.ExtendBbox(searchBBox, scaleFactor);

                    currWidth = (searchBBox[2] - searchBBox[0]);
                    currHeight = (searchBBox[3] - searchBBox[1]);

                    point = midPoint(edge0, edge1, grid.RangePoints(searchBBox), boundary);

                    scaleFactor ++;
                }
                while (point == null && (
                                             currWidth < maxSearchBBoxSize.Width ||
                                             currHeight < maxSearchBBoxSize.Height
                                        )
                      );

                // If we have exceeded the maximum scaleFactor, and no point is enclosed :
                // insert an imaginary point in the middle of the edge to force a split.
                // Mark the edge as blacklisted, so that we don't have to keep trying to split it.
                if (currWidth >= maxSearchBBoxSize.Width && currHeight >= maxSearchBBoxSize.Height)
                {
                    edgeSkipList.Add(edgeHash);
                }

                if (point != null)
                {
                    System.Windows.Point newPt = point.GetValueOrDefault();

                    boundary.Insert(idx + 1, newPt);
                    grid.RemovePoint(newPt);
                    detectedNewInnerPoints = true;
                }
            }

            // If n+1 boundary points contain any of the n inner points, parse the boundary again
            // to look for new edges to add inner points to.
            // This needs to happen, since the bounding box of a new point can extend beyond
            // the bounding boxes of other edges.
            if (detectedNewInnerPoints)
            {
                return concave(boundary, maxSqEdgeLen, maxSearchBBoxSize, grid, edgeSkipList, cancellationToken);
            }

            return boundary;
        }

        /// <summary>
        /// Calculates a bounding box around two points
        /// </summary>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        /// <returns>double[]{xMin, yMin, xMax, yMax}
        private static double[] bBoxAround(System.Windows.Point pt1, System.Windows.Point pt2)
        {
            return new double[]{
                                Math.Min( pt1.X, pt2.X),
                                Math.Min( pt1.Y, pt2.Y),
                                Math.Max( pt1.X, pt2.X),
                                Math.Max( pt1.Y, pt2.Y),
                              };
        }

        /// <summary>
        /// returns true if the given segment intersects any edge of the given convex hull
        /// </summary>
        /// <param name="segment">2x2 double array [[x,y], [x,y]]</param>
        /// <param name="pointset">array of points</param>
        /// <returns></returns>
        private static bool intersect(System.Windows.Point[] segment, System.Collections.Generic.List<System.Windows.Point> pointset)
        {
            for (int i = 0; i < pointset.Count - 1; i++)
            {
                System.Windows.Point pointA = pointset[i];
                System.Windows.Point pb = pointset[i + 1];

                if ((segment[0].X == pointA.X && segment[0].Y == pointA.Y) || 
                    (segment[0].X == pb.X && segment[0].Y == pb.Y))
                {
                    continue;
                }

                if (intersects(segment, pointA, pb))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Test for intersection between two lines, defined as array of 2 points (2 x [x, y])
        /// </summary>
        /// <param name="seg1"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <returns></returns>
        private static bool intersects(System.Windows.Point[] seg1, System.Windows.Point p3, System.Windows.Point p4)
        {
            double x1 = seg1[0].X;
            double y1 = seg1[0].Y;
            double x2 = seg1[1].X;
            double y2 = seg1[1].Y;
            double x3 = p3.X;
            double y3 = p3.Y;
            double x4 = p4.X;
            double y4 = p4.Y;


            return (ccw(x1, y1, x3, y3, x4, y4) != ccw(x2, y2, x3, y3, x4, y4)) &&
                    (ccw(x1, y1, x2, y2, x3, y3) != ccw(x1, y1, x2, y2, x4, y4));
        }

        // Check that three points are sorted by counterclockwise order.  
        // Based on the equation (b - a) x (c - a) > 0.
        private static bool ccw(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            return (y3 - y1) * (x2 - x1) >= (y2 - y1) * (x3 - x1);
        }

        /// <summary>
        /// Finds the point within 'innerPoints' that makes the angle between edge[0->1] and edge[1->innerpoint] the largest.
        /// The found point is still checked that it isn't inside the convex hull of the boundary.
        /// 
        /// Assumption: The boundary is arranged in clockwise order.
        /// </summary>
        /// <param name="edge"></param>
        /// <param name="innerPoints"></param>
        /// <param name="convex">the convex hull of the boundary</param>
        /// <returns></returns>
        private static System.Windows.Point? midPoint(System.Windows.Point edge0, 
                                        System.Windows.Point edge1,
                                        System.Collections.Generic.List<System.Windows.Point> innerPoints,
                                        System.Collections.Generic.List<System.Windows.Point> convex)
        {
            System.Windows.Point? keepPts;

            double edge0MaxAngle = MAX_CONCAVE_ANGLE_COS;
            double edge1MaxAngle = MAX_CONCAVE_ANGLE_COS;

            keepPts = null;

            for (int i = 0; i < innerPoints.Count; i++)
            {
                double cosθFromEdge0 = cosθFrom2Vectors(edge0, edge1, innerPoints[i]);

                double cosθFromEdge1 = cosθFrom2Vectors(edge1, edge0, innerPoints[i]);

                if (cosθFromEdge0 > edge0MaxAngle &&
                    cosθFromEdge1 > edge1MaxAngle &&
                    !intersect(new System.Windows.Point[] { edge0, innerPoints[i] }, convex) &&
                    !intersect(new System.Windows.Point[] { edge1, innerPoints[i] }, convex))
                {
                    edge0MaxAngle = cosθFromEdge0;
                    edge1MaxAngle = cosθFromEdge1;
                    keepPts = innerPoints[i];
                }
            }

            return keepPts;
        }

        /// <summary>
        /// Assumes A, B, and C all have the same origin, so you need to apply any needed translation before calling.
        /// https://onlinemschool.com/math/library/vector/angl/
        /// </summary>
        /// <param name="pointA"></param>
        /// <param name="pointB"></param>
        /// <param name="pointC"></param>
        /// <returns></returns>
        private static double cosθFrom2Vectors(System.Windows.Point origin, System.Windows.Point pointA, System.Windows.Point pointB)
        {
            // Cos θ = (a.b) / (|a||b|)

            // Create a 2D vector a from origin to pointA.
            System.Windows.Vector a = pointA - origin;
            
            // Create a 2D vector b from origin to pointB.
            System.Windows.Vector b = pointB - origin;
                       
            // Dot product of a back into itself gives |a|^2.
            // Dot product of b back into itself gives |b|^2.
            // Multiply those together to get |a|^2|b|^2.
            // Take the square root of that to get |a||b|.
            double denominator = Math.Sqrt(a.LengthSquared * b.LengthSquared);
            
            // Take the dot product of a into b to get a.b.
            // Divide a.b by |a||b| to get cos θ.
            return (a * b) / denominator;
        }
    }
}
