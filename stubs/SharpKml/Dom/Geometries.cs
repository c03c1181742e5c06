// Stand-in for SharpKml.Dom's geometries (not served): points, lines, rings, polygons and multi-geometries.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public abstract class Geometry : Element
    {
        internal static XElement AltitudeModeXml(AltitudeMode? mode)
        {
            if (!mode.HasValue)
            {
                return null;
            }
            var text = mode.Value.ToString();
            return new XElement(K + "altitudeMode", char.ToLowerInvariant(text[0]) + text.Substring(1));
        }
    }

    /// <summary>The coordinates of a line or ring, in order.</summary>
    public class CoordinateCollection : IEnumerable<Vector>
    {
        private readonly List<Vector> _points;

        public CoordinateCollection()
        {
            _points = new List<Vector>();
        }

        public CoordinateCollection(IEnumerable<Vector> points)
        {
            _points = points.ToList();
        }

        internal void Add(Vector point)
        {
            _points.Add(point);
        }

        public IEnumerator<Vector> GetEnumerator()
        {
            return _points.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal XElement ToXml()
        {
            return new XElement(Element.K + "coordinates", string.Join("\n", _points.Select(p => p.ToKml())));
        }

        internal static CoordinateCollection Parse(string text)
        {
            var result = new CoordinateCollection();
            foreach (var tuple in (text ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var point = Vector.Parse(tuple, ',');
                if (point != null)
                {
                    result.Add(point);
                }
            }
            return result;
        }
    }

    public class Point : Geometry
    {
        public Vector Coordinate { get; set; }

        public AltitudeMode? AltitudeMode { get; set; }

        internal override XElement ToXml()
        {
            return new XElement(K + "Point", AltitudeModeXml(AltitudeMode),
                Coordinate == null ? null : new XElement(K + "coordinates", Coordinate.ToKml()));
        }
    }

    public class LineString : Geometry
    {
        public CoordinateCollection Coordinates { get; set; }

        internal AltitudeMode? AltitudeMode { get; set; }

        internal override XElement ToXml()
        {
            return new XElement(K + "LineString", AltitudeModeXml(AltitudeMode), Coordinates?.ToXml());
        }
    }

    public class LinearRing : Geometry
    {
        public CoordinateCollection Coordinates { get; set; }

        public AltitudeMode? AltitudeMode { get; set; }

        internal override XElement ToXml()
        {
            return new XElement(K + "LinearRing", AltitudeModeXml(AltitudeMode), Coordinates?.ToXml());
        }
    }

    public class OuterBoundary : Element
    {
        private LinearRing _linearRing;

        public LinearRing LinearRing
        {
            get => _linearRing;
            set => _linearRing = Replace(_linearRing, value);
        }

        internal override XElement ToXml()
        {
            return new XElement(K + "outerBoundaryIs", LinearRing?.ToXml());
        }
    }

    public class InnerBoundary : Element
    {
        private LinearRing _linearRing;

        public LinearRing LinearRing
        {
            get => _linearRing;
            set => _linearRing = Replace(_linearRing, value);
        }

        internal override XElement ToXml()
        {
            return new XElement(K + "innerBoundaryIs", LinearRing?.ToXml());
        }
    }

    public class Polygon : Geometry
    {
        private OuterBoundary _outerBoundary;

        public OuterBoundary OuterBoundary
        {
            get => _outerBoundary;
            set => _outerBoundary = Replace(_outerBoundary, value);
        }

        public IEnumerable<InnerBoundary> InnerBoundary => Children.OfType<InnerBoundary>();

        public AltitudeMode? AltitudeMode { get; set; }

        internal void AddInnerBoundary(InnerBoundary boundary)
        {
            Adopt(boundary);
        }

        internal override XElement ToXml()
        {
            return new XElement(K + "Polygon", AltitudeModeXml(AltitudeMode), OuterBoundary?.ToXml(), InnerBoundary.Select(b => b.ToXml()));
        }
    }

    public class MultipleGeometry : Geometry
    {
        public IEnumerable<Geometry> Geometry => Children.OfType<Geometry>();

        internal void AddGeometry(Geometry geometry)
        {
            Adopt(geometry);
        }

        internal override XElement ToXml()
        {
            return new XElement(K + "MultiGeometry", Geometry.Select(g => g.ToXml()));
        }
    }
}
