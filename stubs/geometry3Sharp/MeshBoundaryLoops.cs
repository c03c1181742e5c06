// Stand-in for geometry3Sharp (not served): the closed loops of boundary edges of a mesh. Each loop
// runs the way its edges run in their triangles, so with counter-clockwise triangles an outer
// boundary is counter-clockwise and a hole clockwise. Vertices[i] is where Edges[i] starts.
using System.Collections.Generic;

namespace g3
{
    public class EdgeLoop
    {
        public int[] Vertices;
        public int[] Edges;
    }

    public class MeshBoundaryLoops
    {
        private readonly DMesh3 _mesh;

        public List<EdgeLoop> Loops = new List<EdgeLoop>();

        public MeshBoundaryLoops(DMesh3 mesh, bool bAutoCompute = true)
        {
            _mesh = mesh;
            if (bAutoCompute)
                compute();
        }

        private void compute()
        {
            // boundary edges, keyed by the vertex they start from (in their triangle's direction)
            var outgoing = new Dictionary<int, List<int>>();
            var ends = new Dictionary<int, (int from, int to)>();
            for (int eid = 0; eid < _mesh.MaxEdgeID; eid++)
            {
                if (!_mesh.IsBoundaryEdge(eid))
                    continue;
                var e = _mesh.GetEdge(eid);
                var t = _mesh.GetTriangle(e.c);
                bool sameWay = (t.a == e.a && t.b == e.b) || (t.b == e.a && t.c == e.b) || (t.c == e.a && t.a == e.b);
                var fromTo = sameWay ? (e.a, e.b) : (e.b, e.a);
                ends[eid] = fromTo;
                if (!outgoing.TryGetValue(fromTo.Item1, out var list))
                    outgoing[fromTo.Item1] = list = new List<int>();
                list.Add(eid);
            }

            var used = new HashSet<int>();
            foreach (var start in ends)
            {
                if (used.Contains(start.Key))
                    continue;
                var vertices = new List<int>();
                var edges = new List<int>();
                int eid = start.Key;
                while (eid >= 0 && used.Add(eid))
                {
                    var (from, to) = ends[eid];
                    vertices.Add(from);
                    edges.Add(eid);
                    eid = -1;
                    if (to == start.Value.from || !outgoing.TryGetValue(to, out var nexts))
                        break;
                    foreach (int next in nexts)
                        if (!used.Contains(next))
                        {
                            eid = next;
                            break;
                        }
                }
                Loops.Add(new EdgeLoop { Vertices = vertices.ToArray(), Edges = edges.ToArray() });
            }
        }
    }
}
