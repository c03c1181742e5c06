using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace Shapes2DHelper
{
    /// <summary>
    /// A polygon ring with optional inner rings (holes), an id and the value of the zone it outlines.
    /// </summary>
    public class Polygon
    {
        public Polygon(List<Point> polyCoords)
        {
            PolyCoords = polyCoords;
        }

        public int Id { get; set; }

        public double Value { get; set; }

        public List<Point> PolyCoords { get; set; }

        public List<Polygon> InnerRings { get; } = new List<Polygon>();

        /// <summary>Area enclosed by the outer ring.</summary>
        public double GrossArea => Math.Abs(PolygonUtils.SignedPolygonArea(PolyCoords));

        /// <summary>Area of the outer ring less the area of the inner rings.</summary>
        public double NetArea => GrossArea - InnerRings.Sum(r => r.GrossArea);

        public void AddInnerRing(Polygon innerRing)
        {
            InnerRings.Add(innerRing);
        }

        /// <summary>True when the point is inside the outer ring and not inside any inner ring.</summary>
        public bool PointInPolygon(Point point)
        {
            return PolygonMath.PointInPolygon(PolyCoords, point)
                && !InnerRings.Any(r => PolygonMath.PointInPolygon(r.PolyCoords, point));
        }
    }
}
