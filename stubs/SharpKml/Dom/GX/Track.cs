// Stand-in for SharpKml.Dom.GX (not served): Google's KML extensions gx:Track and gx:LatLonQuad.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Base;

namespace SharpKml.Dom.GX
{
    /// <summary>gx:Track: points (gx:coord) each with an orientation (gx:angles).</summary>
    public class Track : Geometry
    {
        private readonly List<Vector> _coordinates = new List<Vector>();
        private readonly List<Angle> _angles = new List<Angle>();

        internal IEnumerable<Vector> Coordinates => _coordinates;

        public void AddCoordinate(Vector coordinate)
        {
            _coordinates.Add(coordinate);
        }

        public void AddAngle(Angle angle)
        {
            _angles.Add(angle);
        }

        internal override XElement ToXml()
        {
            return new XElement(GxNs + "Track",
                _coordinates.Select(c => new XElement(GxNs + "coord", c.ToKml().Replace(',', ' '))),
                _angles.Select(a => new XElement(GxNs + "angles", Num(a.Heading) + " " + Num(a.Pitch) + " " + Num(a.Roll))));
        }
    }

    /// <summary>gx:LatLonQuad: the four corners of a ground overlay that isn't a rectangle.</summary>
    public class LatLonQuad : Element
    {
        public CoordinateCollection Coordinates { get; set; }

        internal override XElement ToXml()
        {
            return new XElement(GxNs + "LatLonQuad", Coordinates?.ToXml());
        }
    }
}
