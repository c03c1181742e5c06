/*
 * Generates parallel guidance lines at a fixed spacing across a rectangle, starting from one base
 * line given by two points. A vertical base line is handled by stepping X directly. Any other
 * slope converts the perpendicular spacing into a step of the Y intercept at the box's left edge,
 * then walks the intercept range the box's corners span. Each of those lines is clipped to the
 * corner polygon, and each inner list holds one line's two end points.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MapLib
{
    public static class AbLines
    {
        public static List<List<Point>> GetAbLinesFromAbLinesDefinition(KeyValuePair<Point[],double> aBParameters, Rect boundingBox)
        {
            List<Point> boundaryCoords = getBoundaryCoordsFromBoundingBox(boundingBox);

            // Equal X values would make the slope below divide by zero, so vertical base lines
            // take this path.
            if (aBParameters.Key[1].X == aBParameters.Key[0].X)
            {
                double baseX = aBParameters.Key[0].X;
                double step = Math.Abs(aBParameters.Value);
                // Candidates are snapped to whole steps from the base line. For example, base X 5,
                // box 0..10 and step 3 give candidates from -1 to 11, and the range check keeps 2,
                // 5 and 8.
                double firstX = baseX - (Math.Round((baseX - boundingBox.X) / step) * step);
                double lastX = baseX + (Math.Round((boundingBox.X + boundingBox.Width - baseX) / step) * step);

                List<List<Point>> verticalLines = new List<List<Point>>();

                for (double currentX = firstX; currentX <= lastX; currentX += step)
                {
                    if (currentX >= boundingBox.X && currentX <= boundingBox.X + boundingBox.Width)
                    {
                        verticalLines.Add(new List<Point>() { new Point(currentX, boundingBox.Y), new Point(currentX, boundingBox.Y + boundingBox.Height) });
                    }
                }

                return verticalLines;
            }

            double slope = (aBParameters.Key[1].Y - aBParameters.Key[0].Y) / (aBParameters.Key[1].X - aBParameters.Key[0].X);
			double offset = aBParameters.Key[0].Y - slope * aBParameters.Key[0].X;
			// Parallel lines a perpendicular distance d apart differ in intercept by d·sqrt(1 +
			// m²). A spacing of 1 and a slope of 1 give an intercept step of about 1.414.
			double initDistance = Math.Sqrt(aBParameters.Value * aBParameters.Value * (slope * slope + 1));

			double maxOffsetForStep = Double.MinValue;
			double minOffsetForStep = Double.MaxValue;
			foreach (Point point in boundaryCoords)
            {
                // This is the intercept, at the box's left edge, of a line with this slope through
                // the corner. The minimum and maximum over the four corners bound every line that
                // reaches the box.
                double offsetForStep = point.Y - slope * (point.X - boundingBox.X);
                maxOffsetForStep = Math.Max(offsetForStep, maxOffsetForStep);
                minOffsetForStep = Math.Min(offsetForStep, minOffsetForStep);
            }

            double minStepOffset = slope * boundingBox.X + offset;
            double firstFit = minStepOffset - (Math.Round((minStepOffset - minOffsetForStep) / initDistance) * initDistance);
            double lastFit = minStepOffset + (Math.Round((maxOffsetForStep - minStepOffset) / initDistance) * initDistance);

            List<List<Point>> abLines = new List<List<Point>>();

            for (double currentPoint = firstFit; currentPoint <= lastFit; currentPoint += initDistance)
            {
                double y2 = currentPoint + 100 * slope;
                double x2 = boundingBox.X + 100;

                List<Point> kvp = PolygonMath.PointsWhereLineIntersectsPolygon(new Point(boundingBox.X, currentPoint), new Point(x2, y2), boundaryCoords);
                
                // Only intersections of exactly two points become segments.
                if (kvp.Count == 2)
                {
                    abLines.Add(kvp);
                }
            }

            return abLines;
        }

        /// <summary>
        /// Corners are listed in ring order, so the list forms the rectangle's polygon.
        /// </summary>
        static List<Point> getBoundaryCoordsFromBoundingBox(Rect boundingBox)
        {
            return new List<Point>()
            {
                new Point(boundingBox.X, boundingBox.Y),
                new Point(boundingBox.X, (boundingBox.Y + boundingBox.Height)),
                new Point((boundingBox.X + boundingBox.Width), (boundingBox.Y + boundingBox.Height)),
                new Point((boundingBox.X + boundingBox.Width), boundingBox.Y)
            };
        }
    }
}
