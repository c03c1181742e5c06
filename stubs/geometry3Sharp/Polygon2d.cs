// Stand-in for geometry3Sharp (not served): 2-D polygons. Polygon2d has a signed area (positive when
// counter-clockwise) and a containment test; GeneralPolygon2d is an outer polygon with holes.
using System;
using System.Collections.Generic;

namespace g3
{
    public class Polygon2d
    {
        private readonly List<Vector2d> _vertices;

        public Polygon2d(IEnumerable<Vector2d> vertices)
        {
            _vertices = new List<Vector2d>(vertices);
        }

        public double SignedArea
        {
            get
            {
                double sum = 0;
                for (int i = 0, n = _vertices.Count; i < n; i++)
                {
                    var p = _vertices[i];
                    var q = _vertices[(i + 1) % n];
                    sum += p.x * q.y - q.x * p.y;
                }
                return 0.5 * sum;
            }
        }

        /// <summary>
        /// True when every vertex of <paramref name="other"/> lies strictly inside this polygon and no
        /// edges cross; a polygon touching this one's outline (itself, for one) is not contained, nor is null.
        /// </summary>
        public bool Contains(Polygon2d other)
        {
            if (other == null)
                return false;
            foreach (var p in other._vertices)
                if (!containsStrictly(p))
                    return false;
            for (int i = 0; i < _vertices.Count; i++)
                for (int j = 0; j < other._vertices.Count; j++)
                    if (segmentsCross(_vertices[i], _vertices[(i + 1) % _vertices.Count],
                                      other._vertices[j], other._vertices[(j + 1) % other._vertices.Count]))
                        return false;
            return true;
        }

        private bool containsStrictly(Vector2d p)
        {
            bool inside = false;
            for (int i = 0, n = _vertices.Count, j = n - 1; i < n; j = i++)
            {
                var a = _vertices[j];
                var b = _vertices[i];
                if (onSegment(p, a, b))
                    return false;
                if ((a.y > p.y) != (b.y > p.y) && p.x < a.x + (p.y - a.y) * (b.x - a.x) / (b.y - a.y))
                    inside = !inside;
            }
            return inside;
        }

        private static double cross(Vector2d o, Vector2d a, Vector2d b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        private static bool onSegment(Vector2d p, Vector2d a, Vector2d b)
        {
            double length = Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
            double tolerance = 1e-9 * Math.Max(1, length);
            if (Math.Abs(cross(a, b, p)) > tolerance * length)
                return false;
            return p.x >= Math.Min(a.x, b.x) - tolerance && p.x <= Math.Max(a.x, b.x) + tolerance
                && p.y >= Math.Min(a.y, b.y) - tolerance && p.y <= Math.Max(a.y, b.y) + tolerance;
        }

        private static bool segmentsCross(Vector2d a, Vector2d b, Vector2d c, Vector2d d)
        {
            double d1 = cross(c, d, a), d2 = cross(c, d, b), d3 = cross(a, b, c), d4 = cross(a, b, d);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
    }

    public class GeneralPolygon2d
    {
        private readonly Polygon2d _outer;
        private readonly List<Polygon2d> _holes = new List<Polygon2d>();

        public GeneralPolygon2d(Polygon2d outer)
        {
            _outer = outer;
        }

        public IReadOnlyList<Polygon2d> Holes => _holes;

        public void AddHole(Polygon2d hole, bool bCheckContainment = true)
        {
            if (bCheckContainment && !_outer.Contains(hole))
                throw new Exception("GeneralPolygon2d.AddHole: the hole is not inside the outer polygon");
            _holes.Add(hole);
        }
    }
}
