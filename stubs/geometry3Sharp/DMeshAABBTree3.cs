// Stand-in for geometry3Sharp (not served): a bounding-box tree over a mesh's triangles (split at the
// middle of the longest side, top down) to find the first triangle a ray hits, and the ray/triangle
// intersection of MeshQueries.
using System;
using System.Collections.Generic;

namespace g3
{
    public class DMeshAABBTree3
    {
        public enum BuildStrategy
        {
            TopDownMidpoint,
        }

        public enum ClusterPolicy
        {
            Default,
        }

        private const int LeafSize = 8;

        private readonly DMesh3 _mesh;
        private int[] _triangles = Array.Empty<int>();
        private readonly List<Node> _nodes = new List<Node>();

        private struct Node
        {
            public Vector3d Min;
            public Vector3d Max;
            public int Left;   // -1 for a leaf
            public int Right;
            public int Start;  // leaf: range in _triangles
            public int Count;
        }

        public DMeshAABBTree3(DMesh3 mesh, bool autoBuild = false)
        {
            _mesh = mesh;
            if (autoBuild)
                Build();
        }

        public void Build(BuildStrategy eStrategy = BuildStrategy.TopDownMidpoint, ClusterPolicy ePolicy = ClusterPolicy.Default)
        {
            var ids = new List<int>(_mesh.TriangleIndices());
            _triangles = ids.ToArray();
            var centers = new Vector3d[_mesh.MaxTriangleID];
            foreach (int tid in _triangles)
            {
                var t = _mesh.GetTriangle(tid);
                centers[tid] = (_mesh.GetVertex(t.a) + _mesh.GetVertex(t.b) + _mesh.GetVertex(t.c)) * (1.0 / 3.0);
            }
            _nodes.Clear();
            if (_triangles.Length > 0)
                buildNode(0, _triangles.Length, centers);
        }

        private int buildNode(int start, int count, Vector3d[] centers)
        {
            var node = new Node { Left = -1, Right = -1, Start = start, Count = count };
            node.Min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            node.Max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
            var cMin = node.Min;
            var cMax = node.Max;
            for (int i = start; i < start + count; i++)
            {
                var t = _mesh.GetTriangle(_triangles[i]);
                include(ref node.Min, ref node.Max, _mesh.GetVertex(t.a));
                include(ref node.Min, ref node.Max, _mesh.GetVertex(t.b));
                include(ref node.Min, ref node.Max, _mesh.GetVertex(t.c));
                include(ref cMin, ref cMax, centers[_triangles[i]]);
            }
            int index = _nodes.Count;
            _nodes.Add(node);
            if (count <= LeafSize)
                return index;

            // split the triangles by their centres at the middle of the longest side
            var size = cMax - cMin;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            double middle = axisOf(cMin, axis) + 0.5 * axisOf(size, axis);
            int lo = start, hi = start + count - 1;
            while (lo <= hi)
            {
                if (axisOf(centers[_triangles[lo]], axis) < middle)
                    lo++;
                else
                {
                    (_triangles[lo], _triangles[hi]) = (_triangles[hi], _triangles[lo]);
                    hi--;
                }
            }
            int leftCount = lo - start;
            if (leftCount == 0 || leftCount == count)
                leftCount = count / 2;

            node.Left = buildNode(start, leftCount, centers);
            node.Right = buildNode(start + leftCount, count - leftCount, centers);
            _nodes[index] = node;
            return index;
        }

        private static double axisOf(Vector3d v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static void include(ref Vector3d min, ref Vector3d max, Vector3d p)
        {
            min = new Vector3d(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            max = new Vector3d(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
        }

        /// <summary>The triangle the ray hits first, or DMesh3.InvalidID.</summary>
        public int FindNearestHitTriangle(Ray3d ray)
        {
            int best = DMesh3.InvalidID;
            double bestT = double.MaxValue;
            if (_nodes.Count == 0)
                return best;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                var node = _nodes[stack.Pop()];
                if (!rayHitsBox(ray, node.Min, node.Max, bestT))
                    continue;
                if (node.Left < 0)
                {
                    for (int i = node.Start; i < node.Start + node.Count; i++)
                    {
                        int tid = _triangles[i];
                        if (MeshQueries.RayTriangle(_mesh, tid, ray, out double t) && t < bestT)
                        {
                            bestT = t;
                            best = tid;
                        }
                    }
                }
                else
                {
                    stack.Push(node.Left);
                    stack.Push(node.Right);
                }
            }
            return best;
        }

        private static bool rayHitsBox(Ray3d ray, Vector3d min, Vector3d max, double maxT)
        {
            double tMin = 0, tMax = maxT;
            for (int axis = 0; axis < 3; axis++)
            {
                double o = axisOf(ray.Origin, axis), d = axisOf(ray.Direction, axis);
                double lo = axisOf(min, axis), hi = axisOf(max, axis);
                double pad = 1e-9 * Math.Max(1, Math.Abs(hi - lo) + Math.Abs(lo));
                lo -= pad;
                hi += pad;
                if (Math.Abs(d) < 1e-300)
                {
                    if (o < lo || o > hi)
                        return false;
                    continue;
                }
                double t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            return true;
        }
    }

    /// <summary>Where a ray meets a triangle: the point is ray.PointAt(RayParameter).</summary>
    public class RayTriangleIntersection
    {
        public double RayParameter;
    }

    public static class MeshQueries
    {
        public static RayTriangleIntersection TriangleIntersection(DMesh3 mesh, int ti, Ray3d ray)
        {
            RayTriangle(mesh, ti, ray, out double t);
            return new RayTriangleIntersection { RayParameter = t };
        }

        // Möller–Trumbore, either side of the triangle; points on its edges count as hits.
        internal static bool RayTriangle(DMesh3 mesh, int tid, Ray3d ray, out double t)
        {
            t = double.MaxValue;
            var tri = mesh.GetTriangle(tid);
            var a = mesh.GetVertex(tri.a);
            var e1 = mesh.GetVertex(tri.b) - a;
            var e2 = mesh.GetVertex(tri.c) - a;
            var p = Vector3d.Cross(ray.Direction, e2);
            double det = e1.Dot(p);
            if (Math.Abs(det) < 1e-300)
                return false;
            const double eps = 1e-9;
            var s = ray.Origin - a;
            double u = s.Dot(p) / det;
            if (u < -eps || u > 1 + eps)
                return false;
            var q = Vector3d.Cross(s, e1);
            double v = ray.Direction.Dot(q) / det;
            if (v < -eps || u + v > 1 + eps)
                return false;
            double hit = e2.Dot(q) / det;
            if (hit < 0)
                return false;
            t = hit;
            return true;
        }
    }
}
