// Stand-in for geometry3Sharp (not served): mesh reduction by edge collapse. Each vertex carries a
// quadric of the planes of its triangles (area weighted) and of planes standing on its boundary
// edges, so an open boundary keeps its outline; the cheapest edge is collapsed first. Pinned vertices
// never move or go; a collapse that would break the surface (link condition, pinching two boundaries
// together) or turn a triangle's normal further than EdgeFlipTolerance allows is skipped.
using System;
using System.Collections.Generic;

namespace g3
{
    public class VertexConstraint
    {
        internal readonly bool Fixed;

        private VertexConstraint(bool isFixed)
        {
            Fixed = isFixed;
        }

        public static readonly VertexConstraint Pinned = new VertexConstraint(true);
    }

    public class MeshConstraints
    {
        private readonly Dictionary<int, VertexConstraint> _vertices = new Dictionary<int, VertexConstraint>();

        public void SetOrUpdateVertexConstraint(int vid, VertexConstraint c)
        {
            _vertices[vid] = c;
        }

        internal bool IsPinned(int vid) => _vertices.TryGetValue(vid, out var c) && c.Fixed;
    }

    /// <summary>Asked during long work; the work stops when the function returns true.</summary>
    public class ProgressCancel
    {
        private readonly Func<bool> _cancelRequested;

        public ProgressCancel(Func<bool> cancelRequested)
        {
            _cancelRequested = cancelRequested;
        }

        internal bool Cancelled => _cancelRequested();
    }

    public class Reducer
    {
        private const double BoundaryWeight = 10.0;

        private Quadric[] _quadrics;
        private readonly List<double> _costs = new List<double>();
        private readonly PriorityQueue<int, double> _queue = new PriorityQueue<int, double>();
        // reused scratch sets of one collapse
        private readonly HashSet<int> _around = new HashSet<int>();
        private readonly HashSet<int> _touched = new HashSet<int>();
        private readonly HashSet<int> _neighbours = new HashSet<int>();
        private readonly List<Index3i> _moved = new List<Index3i>();

        public Reducer(DMesh3 m)
        {
            Mesh = m;
        }

        public DMesh3 Mesh { get; }

        public MeshConstraints Constraints { get; private set; }

        public ProgressCancel Progress { get; set; }

        /// <summary>A collapse is refused when a remaining triangle's unit normal dotted with its old one falls below this.</summary>
        public double EdgeFlipTolerance { get; set; } = 0.0;

        public void SetExternalConstraints(MeshConstraints cons)
        {
            Constraints = cons;
        }

        public void ReduceToTriangleCount(int nCount)
        {
            initQuadrics();
            for (int eid = 0; eid < Mesh.MaxEdgeID; eid++)
                if (Mesh.IsEdge(eid))
                    queueEdge(eid);

            while (Mesh.TriangleCount > nCount && _queue.TryDequeue(out int edge, out double cost))
            {
                if (!Mesh.IsEdge(edge) || _costs[edge] != cost)
                    continue;
                if (!planCollapse(edge, out int keep, out int remove, out Vector3d position) || !tryCollapse(edge, keep, remove, position))
                    continue;
                _touched.Clear();
                Mesh.VtxTriangles(keep, _touched);
                _around.Clear();
                foreach (int tid in _touched)
                {
                    var te = Mesh.GetTriEdges(tid);
                    _around.Add(te.a);
                    _around.Add(te.b);
                    _around.Add(te.c);
                }
                foreach (int eid in _around)
                    queueEdge(eid);
                if (Progress != null && Progress.Cancelled)
                    break;
            }
        }

        private bool isPinned(int vid) => Constraints != null && Constraints.IsPinned(vid);

        private void initQuadrics()
        {
            _quadrics = new Quadric[Mesh.MaxVertexID];
            foreach (int tid in Mesh.TriangleIndices())
            {
                var t = Mesh.GetTriangle(tid);
                var a = Mesh.GetVertex(t.a);
                var n = Vector3d.Cross(Mesh.GetVertex(t.b) - a, Mesh.GetVertex(t.c) - a);
                double area = 0.5 * n.Length;
                if (area <= 0)
                    continue;
                n.Normalize();
                var q = Quadric.FromPlane(n, -n.Dot(a), area);
                _quadrics[t.a].Add(q);
                _quadrics[t.b].Add(q);
                _quadrics[t.c].Add(q);
            }
            for (int eid = 0; eid < Mesh.MaxEdgeID; eid++)
            {
                if (!Mesh.IsBoundaryEdge(eid))
                    continue;
                var e = Mesh.GetEdge(eid);
                var a = Mesh.GetVertex(e.a);
                var along = Mesh.GetVertex(e.b) - a;
                var side = Vector3d.Cross(along, Mesh.GetTriNormal(e.c));
                side.Normalize();
                var q = Quadric.FromPlane(side, -side.Dot(a), BoundaryWeight * along.Dot(along));
                _quadrics[e.a].Add(q);
                _quadrics[e.b].Add(q);
            }
        }

        private void queueEdge(int eid)
        {
            while (_costs.Count <= eid)
                _costs.Add(double.NaN);
            if (!planCollapse(eid, out int keep, out _, out Vector3d position))
            {
                _costs[eid] = double.NaN;
                return;
            }
            var q = _quadrics[keep];
            var e = Mesh.GetEdge(eid);
            q.Add(_quadrics[e.a == keep ? e.b : e.a]);
            double cost = Math.Max(0, q.Evaluate(position));
            _costs[eid] = cost;
            _queue.Enqueue(eid, cost);
        }

        /// <summary>Which end stays, which goes, and where the one that stays moves to.</summary>
        private bool planCollapse(int eid, out int keep, out int remove, out Vector3d position)
        {
            var e = Mesh.GetEdge(eid);
            keep = e.a;
            remove = e.b;
            position = default;
            bool pinnedA = isPinned(e.a), pinnedB = isPinned(e.b);
            bool boundaryA = Mesh.IsBoundaryVertex(e.a), boundaryB = Mesh.IsBoundaryVertex(e.b);
            bool boundaryEdge = Mesh.IsBoundaryEdge(eid);
            if ((pinnedA && pinnedB) || (boundaryA && boundaryB && !boundaryEdge))
                return false;

            var va = Mesh.GetVertex(e.a);
            var vb = Mesh.GetVertex(e.b);
            if (pinnedA || (boundaryA && !boundaryB))
            {
                position = va;
                return true;
            }
            if (pinnedB || (boundaryB && !boundaryA))
            {
                (keep, remove) = (e.b, e.a);
                position = vb;
                return true;
            }

            var q = _quadrics[e.a];
            q.Add(_quadrics[e.b]);
            var middle = (va + vb) * 0.5;
            position = middle;
            double best = q.Evaluate(middle);
            foreach (var candidate in new[] { va, vb })
            {
                double c = q.Evaluate(candidate);
                if (c < best)
                {
                    best = c;
                    position = candidate;
                }
            }
            if (q.TryMinimum(out var optimum) && optimum.DistanceSquared(middle) <= 4 * va.DistanceSquared(vb) && q.Evaluate(optimum) < best)
                position = optimum;
            return true;
        }

        private bool tryCollapse(int eid, int keep, int remove, Vector3d position)
        {
            var edgeTriangles = Mesh.GetEdgeT(eid);
            int opposite0 = oppositeVertex(edgeTriangles.a, keep, remove);
            int opposite1 = oppositeVertex(edgeTriangles.b, keep, remove);
            // link condition: the ends share no neighbour but the edge's opposite vertices
            _neighbours.Clear();
            foreach (int e in Mesh.VtxEdges(keep))
                _neighbours.Add(otherEnd(e, keep));
            foreach (int e in Mesh.VtxEdges(remove))
            {
                int n = otherEnd(e, remove);
                if (n != keep && n != opposite0 && n != opposite1 && _neighbours.Contains(n))
                    return false;
            }

            _moved.Clear();
            _touched.Clear();
            Mesh.VtxTriangles(keep, _touched);
            Mesh.VtxTriangles(remove, _touched);
            foreach (int tid in _touched)
            {
                var t = Mesh.GetTriangle(tid);
                bool hasKeep = t.a == keep || t.b == keep || t.c == keep;
                bool hasRemove = t.a == remove || t.b == remove || t.c == remove;
                if (hasKeep && hasRemove)
                    continue;
                var before = triangleNormal(t, -1, position);
                var after = triangleNormal(t, hasKeep ? keep : remove, position);
                if (after.Length == 0 || before.Dot(after) < EdgeFlipTolerance)
                    return false;
                if (isSliver(t, hasKeep ? keep : remove, position))
                    return false;
                if (hasRemove)
                    _moved.Add(new Index3i(t.a == remove ? keep : t.a, t.b == remove ? keep : t.b, t.c == remove ? keep : t.c));
            }

            _touched.Clear();
            Mesh.VtxTriangles(remove, _touched);
            foreach (int tid in _touched)
                Mesh.RemoveTriangle(tid, false, false);
            Mesh.RemoveVertex(remove, false);
            Mesh.SetVertex(keep, position);
            foreach (var t in _moved)
                Mesh.AppendTriangle(t.a, t.b, t.c);
            _quadrics[keep].Add(_quadrics[remove]);
            return true;
        }

        private int oppositeVertex(int tid, int a, int b)
        {
            if (tid < 0)
                return DMesh3.InvalidID;
            var t = Mesh.GetTriangle(tid);
            return t.a != a && t.a != b ? t.a : t.b != a && t.b != b ? t.b : t.c;
        }

        private int otherEnd(int eid, int v)
        {
            var e = Mesh.GetEdgeV(eid);
            return e.a == v ? e.b : e.a;
        }

        /// <summary>True when the moved triangle would be a needle or a flat sliver (height under 1% of its longest side).</summary>
        private bool isSliver(Index3i t, int movedVertex, Vector3d position)
        {
            Vector3d p(int v) => v == movedVertex ? position : Mesh.GetVertex(v);
            Vector3d a = p(t.a), b = p(t.b), c = p(t.c);
            double longest = Math.Max((b - a).Length, Math.Max((c - b).Length, (a - c).Length));
            double twiceArea = Vector3d.Cross(b - a, c - a).Length;
            return twiceArea < 0.01 * longest * longest;
        }

        /// <summary>Unit normal of a triangle, with vertex <paramref name="movedVertex"/> (if any) placed at <paramref name="position"/>.</summary>
        private Vector3d triangleNormal(Index3i t, int movedVertex, Vector3d position)
        {
            Vector3d p(int v) => v == movedVertex ? position : Mesh.GetVertex(v);
            var a = p(t.a);
            var n = Vector3d.Cross(p(t.b) - a, p(t.c) - a);
            if (n.Length < 1e-12)
                return default;
            n.Normalize();
            return n;
        }

        /// <summary>Sum of squared distances to weighted planes: v'Av + 2b'v + c, A symmetric.</summary>
        private struct Quadric
        {
            private double _xx, _xy, _xz, _yy, _yz, _zz, _x, _y, _z, _c;

            public static Quadric FromPlane(Vector3d n, double d, double weight) => new Quadric
            {
                _xx = weight * n.x * n.x, _xy = weight * n.x * n.y, _xz = weight * n.x * n.z,
                _yy = weight * n.y * n.y, _yz = weight * n.y * n.z, _zz = weight * n.z * n.z,
                _x = weight * n.x * d, _y = weight * n.y * d, _z = weight * n.z * d, _c = weight * d * d,
            };

            public void Add(Quadric q)
            {
                _xx += q._xx; _xy += q._xy; _xz += q._xz; _yy += q._yy; _yz += q._yz; _zz += q._zz;
                _x += q._x; _y += q._y; _z += q._z; _c += q._c;
            }

            public double Evaluate(Vector3d v)
                => v.x * (_xx * v.x + _xy * v.y + _xz * v.z)
                 + v.y * (_xy * v.x + _yy * v.y + _yz * v.z)
                 + v.z * (_xz * v.x + _yz * v.y + _zz * v.z)
                 + 2 * (_x * v.x + _y * v.y + _z * v.z) + _c;

            /// <summary>Solves A v = -b; false when A is (nearly) singular.</summary>
            public bool TryMinimum(out Vector3d v)
            {
                v = default;
                double c00 = _yy * _zz - _yz * _yz, c01 = _xz * _yz - _xy * _zz, c02 = _xy * _yz - _xz * _yy;
                double det = _xx * c00 + _xy * c01 + _xz * c02;
                double scale = _xx + _yy + _zz;
                if (scale <= 0 || Math.Abs(det) < 1e-10 * scale * scale * scale)
                    return false;
                double c11 = _xx * _zz - _xz * _xz, c12 = _xy * _xz - _xx * _yz, c22 = _xx * _yy - _xy * _xy;
                v = new Vector3d(-(c00 * _x + c01 * _y + c02 * _z) / det,
                                 -(c01 * _x + c11 * _y + c12 * _z) / det,
                                 -(c02 * _x + c12 * _y + c22 * _z) / det);
                return !double.IsNaN(v.x) && !double.IsInfinity(v.x);
            }
        }
    }
}
