using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Shapes2DHelper;

namespace MapLib
{
    /// <summary>
    /// Simplifies the rings of polygons that share borders (zones of one raster) so that a shared
    /// border is simplified the same way for both neighbours and no gaps or overlaps open up.
    /// EstablishTopology splits every ring into chains between nodes (points where three or more
    /// borders meet); each chain is simplified once with its end points kept.
    /// </summary>
    public class PolygonSimplifier
    {
        readonly List<Polygon> _polygons;
        readonly HashSet<Point> _nodes = new HashSet<Point>();

        public PolygonSimplifier(List<Polygon> polygons, double tolerance)
        {
            _polygons = polygons ?? new List<Polygon>();
            Tolerance = tolerance;
            CurrentPolygons = _polygons;
        }

        public double Tolerance { get; }

        public SimplificationMethods SimplificationMethod { get; set; } = SimplificationMethods.DouglasPeucker;

        public List<Polygon> CurrentPolygons { get; private set; }

        static List<Point> open(List<Point> ring)
        {
            var points = ring.ToList();
            while (points.Count > 1 && points[0] == points[points.Count - 1])
            {
                points.RemoveAt(points.Count - 1);
            }
            return points;
        }

        IEnumerable<List<Point>> allRings() => _polygons.SelectMany(p => new[] { p.PolyCoords }.Concat(p.InnerRings.Select(r => r.PolyCoords)));

        /// <summary>Finds the nodes: points with other than two distinct neighbours over all rings.</summary>
        public void EstablishTopology()
        {
            _nodes.Clear();
            var neighbours = new Dictionary<Point, HashSet<Point>>();
            foreach (var ring in allRings().Select(open))
            {
                for (int i = 0; i < ring.Count; i++)
                {
                    if (!neighbours.TryGetValue(ring[i], out var set))
                    {
                        neighbours[ring[i]] = set = new HashSet<Point>();
                    }
                    set.Add(ring[(i + 1) % ring.Count]);
                    set.Add(ring[(i + ring.Count - 1) % ring.Count]);
                }
            }
            foreach (var pair in neighbours.Where(n => n.Value.Count != 2))
            {
                _nodes.Add(pair.Key);
            }
        }

        /// <summary>Simplifies every ring and makes the result the current polygons.</summary>
        public void SimplifyPolygons()
        {
            var simplified = new List<Polygon>(_polygons.Count);
            foreach (var polygon in _polygons)
            {
                var outer = new Polygon(simplifyRing(polygon.PolyCoords)) { Id = polygon.Id, Value = polygon.Value };
                foreach (var inner in polygon.InnerRings)
                {
                    outer.AddInnerRing(new Polygon(simplifyRing(inner.PolyCoords)) { Id = inner.Id, Value = inner.Value });
                }
                simplified.Add(outer);
            }
            CurrentPolygons = simplified;
        }

        /// <summary>Simplifies the polygons and returns them.</summary>
        public List<Polygon> RemakePolygons()
        {
            SimplifyPolygons();
            return CurrentPolygons;
        }

        List<Point> simplifyRing(List<Point> ring)
        {
            if (SimplificationMethod == SimplificationMethods.None || ring == null)
            {
                return ring;
            }
            var points = open(ring);
            if (points.Count < 4)
            {
                return ring;
            }

            // start the ring at a node so that every chain runs from node to node
            var start = points.FindIndex(p => _nodes.Contains(p));
            if (start < 0)
            {
                start = 0;
            }
            points = points.Skip(start).Concat(points.Take(start)).ToList();
            points.Add(points[0]);

            var result = new List<Point> { points[0] };
            var chain = new List<Point> { points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                chain.Add(points[i]);
                if (_nodes.Contains(points[i]) || i == points.Count - 1)
                {
                    result.AddRange(simplifyChain(chain).Skip(1));
                    chain = new List<Point> { points[i] };
                }
            }

            // the ring keeps its closing point only if it had one; a ring that collapsed keeps its original points
            if (ring[0] != ring[ring.Count - 1])
            {
                result.RemoveAt(result.Count - 1);
            }
            return result.Distinct().Count() >= 3 ? result : ring;
        }

        /// <summary>Simplifies a chain the same way whichever direction it is walked.</summary>
        List<Point> simplifyChain(List<Point> chain)
        {
            var reversed = compare(chain[0], chain[chain.Count - 1]) > 0
                || (chain[0] == chain[chain.Count - 1] && chain.Count > 2 && compare(chain[1], chain[chain.Count - 2]) > 0);
            var ordered = reversed ? Enumerable.Reverse(chain).ToList() : chain;
            List<Point> simplified;
            if (SimplificationMethod == SimplificationMethods.Colinear)
            {
                simplified = removeColinear(ordered);
            }
            else if (ordered[0] == ordered[ordered.Count - 1])
            {
                simplified = LineSimplifier.DouglasPeuckerRingReduction(ordered, Tolerance);
            }
            else
            {
                simplified = LineSimplifier.DouglasPeuckerReduction(ordered, Tolerance);
            }
            if (reversed)
            {
                simplified.Reverse();
            }
            return simplified;
        }

        static int compare(Point a, Point b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y);

        static List<Point> removeColinear(List<Point> chain)
        {
            var result = new List<Point> { chain[0] };
            for (int i = 1; i < chain.Count - 1; i++)
            {
                var a = result[result.Count - 1];
                var b = chain[i];
                var c = chain[i + 1];
                if (Vector.CrossProduct(b - a, c - b) != 0)
                {
                    result.Add(b);
                }
            }
            result.Add(chain[chain.Count - 1]);
            return result;
        }
    }
}
