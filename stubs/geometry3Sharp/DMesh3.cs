// Stand-in for geometry3Sharp (not served): DMesh3, an editable triangle mesh with vertex, edge and
// triangle ids that stay fixed while others are removed (removed ids are never reused). Each edge
// knows its two vertices and its one or two triangles; each vertex knows its edges.
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    public enum MeshComponents
    {
        None = 0,
    }

    public enum MeshResult
    {
        Ok = 0,
        Failed_NotAVertex,
        Failed_NotATriangle,
        Failed_NotAnEdge,
        Failed_IsBoundaryEdge,
        Failed_FlippedEdgeExists,
        Failed_WouldCreateBowtie,
        Failed_VertexStillReferenced,
    }

    public class DMesh3
    {
        public const int InvalidID = -1;

        public struct EdgeFlipInfo
        {
            public int t0;
            public int t1;
        }

        private readonly List<Vector3d> _vertices = new List<Vector3d>();
        private readonly List<int> _vertexRefs = new List<int>();            // triangles using the vertex; -1 = removed
        private readonly List<List<int>> _vertexEdges = new List<List<int>>();
        private readonly List<Index3i> _triangles = new List<Index3i>();     // a == -1 = removed
        private readonly List<Index3i> _triangleEdges = new List<Index3i>(); // edges (a,b), (b,c), (c,a)
        private readonly List<Index4i> _edges = new List<Index4i>();         // vertices a, b; triangles c, d (-1 = none); a == -1 = removed
        private int _vertexCount;
        private int _triangleCount;

        public DMesh3(MeshComponents flags = MeshComponents.None)
        {
        }

        /// <summary>Copies a mesh. This stand-in keeps no normals, colours or UVs, so those flags change nothing.</summary>
        public DMesh3(DMesh3 copy, bool bCompact, bool bWantNormals, bool bWantColors, bool bWantUVs)
        {
            if (bCompact)
            {
                var map = new Dictionary<int, int>();
                foreach (int vid in copy.VertexIndices())
                    map[vid] = AppendVertex(copy.GetVertex(vid));
                foreach (Index3i t in copy.Triangles())
                    AppendTriangle(map[t.a], map[t.b], map[t.c]);
                return;
            }
            _vertices.AddRange(copy._vertices);
            _vertexRefs.AddRange(copy._vertexRefs);
            _vertexEdges.AddRange(copy._vertexEdges.Select(l => l == null ? null : new List<int>(l)));
            _triangles.AddRange(copy._triangles);
            _triangleEdges.AddRange(copy._triangleEdges);
            _edges.AddRange(copy._edges);
            _vertexCount = copy._vertexCount;
            _triangleCount = copy._triangleCount;
        }

        public int VertexCount => _vertexCount;
        public int TriangleCount => _triangleCount;
        public int MaxVertexID => _vertices.Count;
        public int MaxEdgeID => _edges.Count;
        internal int MaxTriangleID => _triangles.Count;

        public int AppendVertex(Vector3d v)
        {
            _vertices.Add(v);
            _vertexRefs.Add(0);
            _vertexEdges.Add(new List<int>(6));
            _vertexCount++;
            return _vertices.Count - 1;
        }

        public int AppendVertex(NewVertexInfo info) => AppendVertex(info.v);

        /// <summary>Adds triangle (a, b, c); InvalidID when a vertex is missing or repeated, or an edge already has two triangles.</summary>
        public int AppendTriangle(int a, int b, int c)
        {
            if (!isVertex(a) || !isVertex(b) || !isVertex(c) || a == b || b == c || c == a)
                return InvalidID;
            int e0 = FindEdge(a, b), e1 = FindEdge(b, c), e2 = FindEdge(c, a);
            if ((e0 >= 0 && _edges[e0].d >= 0) || (e1 >= 0 && _edges[e1].d >= 0) || (e2 >= 0 && _edges[e2].d >= 0))
                return InvalidID;

            int tid = _triangles.Count;
            _triangles.Add(new Index3i(a, b, c));
            _triangleEdges.Add(new Index3i(addTriangleToEdge(e0, a, b, tid), addTriangleToEdge(e1, b, c, tid), addTriangleToEdge(e2, c, a, tid)));
            _vertexRefs[a]++;
            _vertexRefs[b]++;
            _vertexRefs[c]++;
            _triangleCount++;
            return tid;
        }

        private int addTriangleToEdge(int eid, int a, int b, int tid)
        {
            if (eid >= 0)
            {
                var e = _edges[eid];
                e.d = tid;
                _edges[eid] = e;
                return eid;
            }
            eid = _edges.Count;
            _edges.Add(new Index4i(a, b, tid, InvalidID));
            _vertexEdges[a].Add(eid);
            _vertexEdges[b].Add(eid);
            return eid;
        }

        public int FindEdge(int a, int b)
        {
            foreach (int eid in _vertexEdges[a])
            {
                var e = _edges[eid];
                if ((e.a == a && e.b == b) || (e.a == b && e.b == a))
                    return eid;
            }
            return InvalidID;
        }

        public MeshResult RemoveTriangle(int tID, bool bRemoveIsolatedVertices = true, bool bPreserveManifold = false)
        {
            if (!isTriangle(tID))
                return MeshResult.Failed_NotATriangle;
            var tri = _triangles[tID];
            var triEdges = _triangleEdges[tID];
            if (bPreserveManifold)
            {
                // a boundary vertex whose two edges in this triangle are both inner would be left with two fans
                for (int i = 0; i < 3; i++)
                {
                    int v = tri[i];
                    if (!IsBoundaryEdge(triEdges[i]) && !IsBoundaryEdge(triEdges[(i + 2) % 3]) && IsBoundaryVertex(v))
                        return MeshResult.Failed_WouldCreateBowtie;
                }
            }

            for (int i = 0; i < 3; i++)
            {
                int eid = triEdges[i];
                var e = _edges[eid];
                if (e.c == tID)
                {
                    e.c = e.d;
                }
                e.d = InvalidID;
                if (e.c == InvalidID)
                {
                    _vertexEdges[e.a].Remove(eid);
                    _vertexEdges[e.b].Remove(eid);
                    e.a = e.b = InvalidID;
                }
                _edges[eid] = e;
            }
            _triangles[tID] = new Index3i(InvalidID, InvalidID, InvalidID);
            _triangleCount--;

            for (int i = 0; i < 3; i++)
            {
                int v = tri[i];
                _vertexRefs[v]--;
                if (_vertexRefs[v] == 0 && bRemoveIsolatedVertices)
                    removeVertexEntry(v);
            }
            return MeshResult.Ok;
        }

        public MeshResult RemoveVertex(int vID, bool bRemoveAllTriangles = true)
        {
            if (!isVertex(vID))
                return MeshResult.Failed_NotAVertex;
            if (bRemoveAllTriangles)
            {
                var triangles = new HashSet<int>();
                VtxTriangles(vID, triangles);
                foreach (int tid in triangles)
                    RemoveTriangle(tid, false, false);
            }
            else if (_vertexRefs[vID] > 0)
            {
                return MeshResult.Failed_VertexStillReferenced;
            }
            removeVertexEntry(vID);
            return MeshResult.Ok;
        }

        private void removeVertexEntry(int v)
        {
            _vertexRefs[v] = -1;
            _vertexEdges[v] = null;
            _vertexCount--;
        }

        private bool isVertex(int v) => v >= 0 && v < _vertexRefs.Count && _vertexRefs[v] >= 0;

        private bool isTriangle(int t) => t >= 0 && t < _triangles.Count && _triangles[t].a >= 0;

        internal bool IsVertex(int v) => isVertex(v);

        internal bool IsTriangle(int t) => isTriangle(t);

        public bool IsEdge(int eID) => eID >= 0 && eID < _edges.Count && _edges[eID].a >= 0;

        public bool IsBoundaryEdge(int eID) => IsEdge(eID) && _edges[eID].d == InvalidID;

        internal bool IsBoundaryVertex(int vID)
        {
            foreach (int eid in _vertexEdges[vID])
                if (_edges[eid].d == InvalidID)
                    return true;
            return false;
        }

        public Vector3d GetVertex(int vID) => _vertices[vID];

        public void SetVertex(int vID, Vector3d v) => _vertices[vID] = v;

        public Index3i GetTriangle(int tID) => _triangles[tID];

        public Index3i GetTriEdges(int tID) => _triangleEdges[tID];

        public Index4i GetEdge(int eID) => _edges[eID];

        public Index2i GetEdgeV(int eID) => new Index2i(_edges[eID].a, _edges[eID].b);

        public Index2i GetEdgeT(int eID) => new Index2i(_edges[eID].c, _edges[eID].d);

        /// <summary>The other triangle of an edge, or InvalidID.</summary>
        public int edge_other_t(int eID, int tid)
        {
            var e = _edges[eID];
            if (tid < 0)
                return InvalidID;
            if (e.c == tid)
                return e.d;
            if (e.d == tid)
                return e.c;
            return InvalidID;
        }

        public Vector3d GetTriNormal(int tID)
        {
            var n = triCross(tID);
            n.Normalize();
            return n;
        }

        public double GetTriArea(int tID) => 0.5 * triCross(tID).Length;

        private Vector3d triCross(int tID)
        {
            var t = _triangles[tID];
            var a = _vertices[t.a];
            return Vector3d.Cross(_vertices[t.b] - a, _vertices[t.c] - a);
        }

        public MeshResult ReverseTriOrientation(int tID)
        {
            if (!isTriangle(tID))
                return MeshResult.Failed_NotATriangle;
            var t = _triangles[tID];
            var e = _triangleEdges[tID];
            _triangles[tID] = new Index3i(t.a, t.c, t.b);
            _triangleEdges[tID] = new Index3i(e.c, e.b, e.a);
            return MeshResult.Ok;
        }

        /// <summary>Replaces the edge shared by two triangles with the edge between their opposite vertices.</summary>
        public MeshResult FlipEdge(int eID, out EdgeFlipInfo flip)
        {
            flip = new EdgeFlipInfo { t0 = InvalidID, t1 = InvalidID };
            if (!IsEdge(eID))
                return MeshResult.Failed_NotAnEdge;
            var edge = _edges[eID];
            if (edge.d == InvalidID)
                return MeshResult.Failed_IsBoundaryEdge;
            int a = edge.a, b = edge.b, t0 = edge.c, t1 = edge.d;
            if (!hasOrderedEdge(_triangles[t0], a, b))
            {
                (a, b) = (b, a);
            }
            int c = otherVertex(_triangles[t0], a, b);
            int d = otherVertex(_triangles[t1], a, b);
            if (c == d || FindEdge(c, d) >= 0)
                return MeshResult.Failed_FlippedEdgeExists;

            int ebc = FindEdge(b, c), eca = FindEdge(c, a), ead = FindEdge(a, d), edb = FindEdge(d, b);
            _triangles[t0] = new Index3i(c, d, b);
            _triangles[t1] = new Index3i(d, c, a);
            _triangleEdges[t0] = new Index3i(eID, edb, ebc);
            _triangleEdges[t1] = new Index3i(eID, eca, ead);
            _edges[eID] = new Index4i(c, d, t0, t1);
            replaceEdgeTriangle(eca, t0, t1);
            replaceEdgeTriangle(edb, t1, t0);
            _vertexEdges[a].Remove(eID);
            _vertexEdges[b].Remove(eID);
            _vertexEdges[c].Add(eID);
            _vertexEdges[d].Add(eID);
            _vertexRefs[a]--;
            _vertexRefs[b]--;
            _vertexRefs[c]++;
            _vertexRefs[d]++;
            flip.t0 = t0;
            flip.t1 = t1;
            return MeshResult.Ok;
        }

        private void replaceEdgeTriangle(int eid, int oldT, int newT)
        {
            var e = _edges[eid];
            if (e.c == oldT)
                e.c = newT;
            else if (e.d == oldT)
                e.d = newT;
            _edges[eid] = e;
        }

        private static bool hasOrderedEdge(Index3i t, int a, int b)
            => (t.a == a && t.b == b) || (t.b == a && t.c == b) || (t.c == a && t.a == b);

        private static int otherVertex(Index3i t, int a, int b)
            => t.a != a && t.a != b ? t.a : t.b != a && t.b != b ? t.b : t.c;

        public IEnumerable<int> VtxEdgesItr(int vID) => _vertexEdges[vID].ToList();

        internal IReadOnlyList<int> VtxEdges(int vID) => _vertexEdges[vID];

        /// <summary>Adds the triangles around a vertex to <paramref name="into"/>.</summary>
        internal void VtxTriangles(int vID, HashSet<int> into)
        {
            foreach (int eid in _vertexEdges[vID])
            {
                var e = _edges[eid];
                into.Add(e.c);
                if (e.d >= 0)
                    into.Add(e.d);
            }
        }

        // The iterators look at the current state on each step, so callers may edit the mesh while iterating.
        public IEnumerable<int> VertexIndices()
        {
            for (int i = 0; i < _vertexRefs.Count; i++)
                if (_vertexRefs[i] >= 0)
                    yield return i;
        }

        public IEnumerable<int> TriangleIndices()
        {
            for (int i = 0; i < _triangles.Count; i++)
                if (_triangles[i].a >= 0)
                    yield return i;
        }

        public IEnumerable<Vector3d> Vertices()
        {
            foreach (int i in VertexIndices())
                yield return _vertices[i];
        }

        public IEnumerable<Index3i> Triangles()
        {
            foreach (int i in TriangleIndices())
                yield return _triangles[i];
        }
    }
}
