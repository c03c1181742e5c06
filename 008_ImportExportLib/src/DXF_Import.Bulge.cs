using System;
using System.Collections.Generic;
using netDxf;
using netDxf.Entities;

namespace ImportExportLib
{
    public partial class DXF_Import
    {
        /// <summary>
        /// The points between A and B on the arc a polyline's bulge describes (bulge = tan(angle / 4),
        /// positive counter-clockwise), one every 10 degrees at most; A and B themselves are left out.
        /// </summary>
        private static List<LwPolylineVertex> calculateBulgePoints(Vector2 pointA, Vector2 pointB, double bulge)
        {
            var points = new List<LwPolylineVertex>();
            double angle = 4 * Math.Atan(bulge);
            double chord = Math.Sqrt(Math.Pow(pointB.X - pointA.X, 2) + Math.Pow(pointB.Y - pointA.Y, 2));
            if (chord == 0)
            {
                return points;
            }

            double radius = chord / (2 * Math.Sin(Math.Abs(angle) / 2));
            // The centre lies on the chord's perpendicular bisector, to the left for a counter-clockwise arc.
            double midX = (pointA.X + pointB.X) / 2, midY = (pointA.Y + pointB.Y) / 2;
            double toCentre = Math.Sign(bulge) * Math.Sqrt(Math.Max(0, radius * radius - chord * chord / 4)) * (Math.Abs(angle) > Math.PI ? -1 : 1);
            double centreX = midX - toCentre * (pointB.Y - pointA.Y) / chord;
            double centreY = midY + toCentre * (pointB.X - pointA.X) / chord;

            double startAngle = Math.Atan2(pointA.Y - centreY, pointA.X - centreX);
            int steps = (int)Math.Ceiling(Math.Abs(angle) / (Math.PI / 18));
            for (int i = 1; i < steps; i++)
            {
                double a = startAngle + angle * i / steps;
                points.Add(new LwPolylineVertex(new Vector2(centreX + radius * Math.Cos(a), centreY + radius * Math.Sin(a)), 0));
            }

            return points;
        }
    }
}
