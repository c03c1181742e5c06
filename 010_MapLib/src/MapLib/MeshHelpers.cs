/*
 * Builds g3 triangle meshes from elevation grids, closes them into solids with a flat base,
 * simplifies and reconditions them, measures their error against the grid, and turns them into WPF
 * MeshGeometry3D models and wireframes. ToMesh stores vertex XY relative to the first valid cell's
 * position and returns that offset. Later calls that map between world and mesh coordinates must
 * receive the same offset. Simplification runs g3's Reducer on a copy with pinned boundary
 * vertices, and ConditionMesh then flips or collapses thin triangles. CloseSolid walls each
 * boundary loop down to a base and caps it with Triangulate2d, which bridges holes into the
 * outline before clipping ears.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using g3;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace MapLib
{
    public static class MeshHelpers
    {
        /// <summary>
        /// Forwards the layer's grid, envelope and null marker to the grid overload; the returned
        /// offset belongs with the mesh and is needed by later calls.
        /// </summary>
        public static (DMesh3 mesh, Point meshOffset) ToMesh(SerializableGridLayer gridLayer)
        {
            return ToMesh(gridLayer.Grid, gridLayer.Envelope, gridLayer.NullValue);
        }

        /// <summary>
        /// Same as the layer overload, for a RasterStoreFast, and callable as an extension.
        /// </summary>
        public static (DMesh3 mesh, Point meshOffset) ToMesh(this RasterStoreFast raster)
        {
            return ToMesh(raster.Grid, raster.Envelope, raster.NullValue);
        }

        /// <summary>
        /// Makes one vertex per cell whose value differs from nullValue, with Z set to the cell
        /// value, and joins valid cells of consecutive rows into triangles. Only two rows of vertex
        /// IDs are held at a time, so the grid is read in a single pass. A grid with no valid cell
        /// gives an empty mesh and offset (0,0).
        /// </summary>
        public static (DMesh3 mesh, Point meshOffset) ToMesh(double[,] grid, Rect envelope, double nullValue)
        {
            // Each scale is an envelope size divided by a grid dimension; both go to
            // GridPoint2UTM, which turns a row and column into the cell's world position.
            double xScale = envelope.Width / grid.GetLength(0);
            double yScale = envelope.Height / grid.GetLength(1);
            int rowCount = grid.GetLength(0);
            int columnCount = grid.GetLength(1);
            bool firstPoint = true;
            // Set from the first valid cell and then subtracted from every vertex, so vertex XY
            // values stay near the origin; callers add it back to reach world positions.
            Point offset = new Point();
            var mesh = new DMesh3(MeshComponents.None);
            // Each array holds the mesh vertex ID per column, for the previous row and the current
            // row. Both have one extra slot at columnCount that stays -1, so reading column + 1 at
            // the last column gives "invalid" instead of running off the end. After each row the
            // arrays are swapped. Every slot below columnCount is rewritten during the next row
            // before it is read from the current-row array, so values from two rows back never
            // leak in.
            int[] lastRowPointIndexes = new int[columnCount+1]; // if -1, the point is invalid
            int[] rowPointIndexes = new int[columnCount+1]; // if -1, the point is invalid
            // Before row 0 there is no previous row, so every entry starts invalid. Each triangle
            // below needs a valid upper vertex, so row 0 produces vertices but no triangles.
            for (int i = 0; i <= columnCount; i++)
                lastRowPointIndexes[i] = -1;
            rowPointIndexes[columnCount] = -1;

            // Iterate through the rows in the grid,
            // connecting each row to the previous one using the indexes in lastRowPointIndexes.
            for (int row = 0; row < rowCount; row++)
            {
                // Iterate through the columns until we hit a valid point
                for (int column = 0; column < columnCount; column++)
                {
                    double elevation = grid[row, column];
                    // Exact equality: only a cell holding exactly nullValue is skipped. It is
                    // marked -1 so that neighbours in this row and the next do not link to it.
                    if (elevation == nullValue)
                    {
                        rowPointIndexes[column] = -1;
                        continue;
                    }

                    var xy = RasterMorphs.GridPoint2UTM(xScale, yScale, envelope, row, column);
                    if (firstPoint)
                    {
                        offset = xy;
                        firstPoint = false;
                    }
                    xy.X -= offset.X;
                    xy.Y -= offset.Y;

                    int pointIndex = mesh.AppendVertex(new NewVertexInfo
                    {
                        v = new Vector3d(xy.X, xy.Y, elevation),
                    });

                    rowPointIndexes[column] = pointIndex;
                    int currentPointIndex = lastRowPointIndexes[column];
                    int nextPointIndex = lastRowPointIndexes[column+1];

                    // Connect the point up one row, to the point up one row and one column over, to the new point
                    if (currentPointIndex >= 0 && nextPointIndex >= 0)
                    {
                        mesh.AppendTriangle(currentPointIndex, nextPointIndex, pointIndex);
                    }

                    // Connect the point to the left, to the point up one row, to the new point
                    if (column > 0)
                    {
                        int leftPointIndex = rowPointIndexes[column-1];
                        int upLeftPointIndex = lastRowPointIndexes[column-1];

                        // Connect the point up one row, to the left point, to the new point
                        if (currentPointIndex >= 0 && leftPointIndex >= 0)
                            mesh.AppendTriangle(currentPointIndex, pointIndex, leftPointIndex);

                        // Connect the up-left point to the new point, to the left point, to fill the rectangle
                        if (upLeftPointIndex >= 0)
                        {
                            // Each square of four cells is covered as follows, with corners
                            // upper-left UL, upper U, left L and new N. With all four valid, the
                            // previous column added (UL, U, L) and this column adds (U, N, L).
                            // With only UL missing, just (U, N, L) is added. With U missing, (UL,
                            // N, L) fills the square here, and with L missing, (UL, U, N) does.
                            // With N missing, the previous column's (UL, U, L) stands alone. So a
                            // square with three valid corners gets one triangle and fewer gets
                            // none.
                            if (currentPointIndex < 0 && leftPointIndex >= 0)
                                mesh.AppendTriangle(upLeftPointIndex, pointIndex, leftPointIndex);
                            else if (leftPointIndex < 0 && currentPointIndex >= 0)
                                mesh.AppendTriangle(upLeftPointIndex, currentPointIndex, pointIndex);
                        }
                    }
                }

                (lastRowPointIndexes, rowPointIndexes) = (rowPointIndexes, lastRowPointIndexes);
            }
            // Vertex coordinates are relative to the returned offset: world position = offset +
            // vertex XY.
            return (mesh, offset);
        }

        /// <summary>
        /// Squared distance, so in PerpendicularDistance a point within 1e-10 of either end of the
        /// line counts as lying on it.
        /// </summary>
        private const double PERPENDICULAR_DISTANCE2_EPSILON = 1e-20;


        /// <summary>
        /// Turns an open terrain surface into a closed solid, changing the mesh in place. For each
        /// boundary loop it copies the loop's vertices down to a flat base below the lowest vertex
        /// and adds wall triangles between each boundary edge and the base copies. It then caps the
        /// base with triangulated polygons; loops lying inside another loop become holes of that
        /// loop's cap. Colinear boundary vertices get no base copy of their own and share their
        /// predecessor's, which keeps straight-line vertices out of the cap polygons.
        /// </summary>
        public static void CloseSolid(this DMesh3 mesh, double clearance = 1)
        {
            double bottom = double.PositiveInfinity;
            foreach (var point in mesh.Vertices())
                if (point.z < bottom) 
                    bottom = point.z;
            // With the default clearance of 1, a mesh whose lowest vertex is at z = 250 gets its
            // base at 249; an empty mesh leaves bottom at positive infinity.
            bottom -= clearance;

            // create bottom
            MeshBoundaryLoops loops = new MeshBoundaryLoops(mesh, true);

            // These lists are filled once per loop, in loop order, so index i in each refers to
            // loops.Loops[i]; the hole and cap steps below depend on that alignment.
            var loopXYCoordinates = new List<List<Point>>(loops.Loops.Count);
            var loopOldIndices = new List<List<int>>(loops.Loops.Count);
            var loopPolygons = new List<Polygon2d>();
            // Maps each boundary vertex ID to the ID of the base vertex its wall connects to. It
            // is shared by all loops, so a vertex found in two loops gets one base copy.
            var originalToBottomLoopVertexMap = new Dictionary<int, int>();
            // Create the bottom loops
            foreach(var loop in loops.Loops) 
            {
                var xyCoordinates = new List<Point>();
                var oldIndices = new List<int>();
                var vector2Ds= new List<Vector2d>();

                foreach (int vid in loop.Vertices)
                {
                    Vector3d pt = mesh.GetVertex(vid);
                    xyCoordinates.Add(new Point(pt.x, pt.y));
                }


                // A vertex is dropped when it is colinear with its neighbours on the loop, within
                // tolerance 0.000001, wrapping from the last index to 0. Colinearity is judged
                // against the original neighbours, whether or not they are kept. Each dropped
                // vertex maps to its predecessor's base vertex, so along a straight stretch all
                // boundary vertices share one base vertex and the wall there becomes a fan. Vertex
                // 0's predecessor is the last vertex, which has no mapping yet, so a dropped run
                // starting at 0 is recorded here and mapped after the loop.
                int lastIndex = loop.Vertices.Length - 1;
                bool firstVertexRemoved = false;
                bool firstVertexRemovalStreak = false;
                // Last index of the dropped run that begins at vertex 0. It starts at 0, so a run
                // made of vertex 0 alone is still covered by the fix-up below.
                int lastValidIndexToCopyFirstVertex = 0;
                for (int i = 0; i < loop.Vertices.Length; ++i)
                {
                    var oldIndex = loop.Vertices[i];
                    var lastVertexIndex = i == 0 ? lastIndex : i - 1;
                    var nextVertexIndex = i == lastIndex ? 0 : i + 1;
                    if (PolyLineUtils.IsColinear(xyCoordinates[i], xyCoordinates[lastVertexIndex], xyCoordinates[nextVertexIndex], 0.000001))
                    {
                        // point is colinear with its neighbors, skip it!

                        // have to account for first vertex being removed and then handling copying from it later.
                        if (i == 0)
                        {
                            firstVertexRemoved = true;
                            firstVertexRemovalStreak = true;
                        }
                        else
                        {
                            if (firstVertexRemovalStreak)
                            {
                                lastValidIndexToCopyFirstVertex = i;
                            }
                            else
                            {
                                // The predecessor was handled in the previous iteration. It was
                                // either kept, and so mapped to a base copy, or dropped outside
                                // the leading run, and so already mapped further back; either way
                                // this lookup finds an entry.
                                originalToBottomLoopVertexMap[loop.Vertices[i]] = originalToBottomLoopVertexMap[loop.Vertices[lastVertexIndex]];
                            }
                        }

                        continue;
                    }

                    firstVertexRemovalStreak = false;
                    
                    // A vertex that already has a base copy, from an earlier loop or from earlier
                    // in this loop, reuses it and is not added again to this loop's cap polygon.
                    if (originalToBottomLoopVertexMap.ContainsKey(oldIndex))
                    {
                        continue;
                    }

                    var vertex = mesh.GetVertex(oldIndex);
                    vector2Ds.Add(new Vector2d(vertex.x, vertex.y));
                    // the bottom won't have any of its original points, so we need to clone and store them for our new polygon
                    var newIndex = mesh.AppendVertex(new Vector3d(vertex.x, vertex.y, bottom));
                    // Holds the new base vertex IDs, one per entry of vector2Ds and in the same
                    // order, so cap triangles can be expressed in base vertex IDs.
                    oldIndices.Add(newIndex);
                    originalToBottomLoopVertexMap[oldIndex] = newIndex;
                }

                // Example: in a 10-vertex loop where vertices 0, 1 and 2 are colinear and 3 is
                // not, vertices 0 to 2 are mapped here to the base vertex of vertex 9.
                if (firstVertexRemoved)
                {
                    var newValueForFirstVertexStreak = originalToBottomLoopVertexMap[loop.Vertices[lastIndex]];
                    for (int i = 0; i <= lastValidIndexToCopyFirstVertex; ++i)
                    {
                        originalToBottomLoopVertexMap[loop.Vertices[i]] = newValueForFirstVertexStreak;
                    }
                }

                loopXYCoordinates.Add(xyCoordinates);
                loopOldIndices.Add(oldIndices);
                // Built from the kept vertices' XY, in the same order as the cap's base vertex
                // IDs; it is used for the containment tests that decide holes.
                var polygon = new Polygon2d(vector2Ds);
                var wtf = polygon.SignedArea;
                loopPolygons.Add(polygon);


                // now fill in the faces down along the boundary
                foreach (int eid in loop.Edges)
                {
                    // A boundary edge has a triangle in only one of its two triangle slots (c, d),
                    // and the other is -1, so iOpp is the single surface triangle beside it.
                    Index4i e = mesh.GetEdge(eid);
                    int iStart = e.a;
                    int iEnd = e.b;
                    int iOpp = (e.c >= 0) ? e.c : e.d;
                    Index3i adj_t = mesh.GetTriangle(iOpp);
                    // Runs the edge in the same direction as the surface triangle beside it. The
                    // wall triangle then uses the edge in the opposite direction, which is what
                    // consistent orientation across a shared edge requires.
                    if (edgeIsSameOrder(adj_t, iStart, iEnd) == false)
                    {
                        int tmp = iStart; iStart = iEnd; iEnd = tmp;
                    }
                    Vector3d vStart = mesh.GetVertex(iStart);
                    Vector3d vEnd = mesh.GetVertex(iEnd);
                    int iStartNew = originalToBottomLoopVertexMap[iStart];
                    int iEndNew = originalToBottomLoopVertexMap[iEnd];

                    // a lot of times we have to collapse some of the faces we get cause they're delegenerate, but we at least want this one in there so that'll be where we try to split it up
                    mesh.AppendTriangle(iStart, iStartNew, iEnd);

                    // Two ends that share a base vertex after colinear removal would make a
                    // zero-area second triangle, so only the first is added there.
                    if (iStartNew != iEndNew)
                        mesh.AppendTriangle(iEnd, iStartNew, iEndNew);
                }
            }

            // Checked on the original loop XY, colinear vertices included. The base vertices and
            // walls are already in the mesh when this throws.
            foreach (var loopPolygon in loopXYCoordinates)
            {
                if (PolyLineUtils.PolylineIsSelfIntersecting(loopPolygon))
                {
                    throw new NotImplementedException("We don't support self-intersecting boundaries");
                }
            }

            // Every loop starts as its own outer polygon. For each loop still outer, the loops
            // inside it become its holes and are set to null, so they get no cap of their own. A
            // bound containing a loop that itself contains another loop is rejected.
            List<GeneralPolygon2d> holePolygons = new List<GeneralPolygon2d>();
            for (int i = 0; i < loopPolygons.Count; ++i)
            {
                holePolygons.Add(new GeneralPolygon2d(loopPolygons[i]));
            }

            for (int boundingIndex = 0; boundingIndex < loopPolygons.Count; ++boundingIndex)
            {
                // A loop already turned into a hole by an earlier bound is skipped as a bound.
                if (holePolygons[boundingIndex] != null)
                {
                    var bound = loopPolygons[boundingIndex];
                    var insiders = loopPolygons.Select((b) => bound.Contains(b) ? b : null).ToList();
                    if (insiders.Any(b => insiders.Any(c => c != b && b?.Contains(c) == true)))
                    {
                        throw new NotImplementedException("We do not support internal islands yet. Please try again without internal voids containing elevation data.");
                    }

                    for (int possibleFillIndex = 0; possibleFillIndex < insiders.Count; ++possibleFillIndex)
                    {
                        if (possibleFillIndex != boundingIndex && insiders[possibleFillIndex] != null)
                        {
                            holePolygons[possibleFillIndex] = null;
                            holePolygons[boundingIndex].AddHole(insiders[possibleFillIndex], true);
                        }
                    }
                }
            }

            for (int i = 0; i < loops.Loops.Count; i++)
            {
                var xyCoordinates = loopXYCoordinates[i];
                if (holePolygons[i] == null)
                
                    continue;
                

                var indexPoints = loopOldIndices[i].ToList();
                // Each hole is found by its position in loopPolygons, and its base vertex IDs
                // become a hole ring. The outline and rings are fresh copies because Triangulate2d
                // changes the outline in place.
                var holes = holePolygons[i].Holes.Select(hole => loopOldIndices[loopPolygons.IndexOf(hole)].ToList()).ToArray();

                // Ears come out turning counter-clockwise in XY, since isEar requires a positive
                // turn. Swapping v2 and v3 here makes each base triangle face the opposite way
                // from that order.
                foreach (var tri in Triangulate2d(
                    point => vector3dToPoint(mesh.GetVertex(point)),
                    indexPoints, holes))
                    mesh.AppendTriangle(tri.v1, tri.v3, tri.v2);
            }
        }

        private static Point vector3dToPoint(Vector3d vector)
        {
            return new Point(vector.x, vector.y);
        }

        /// <summary>
        /// True if the triangle visits v then w in its cyclic order a→b→c→a. For triangle (5, 8,
        /// 2), the pairs (8, 2) and (2, 5) are true and (2, 8) is false.
        /// </summary>
        private static bool edgeIsSameOrder(Index3i tri, int v, int w)
        {
            return ((tri.a == v && tri.b == w) || (tri.b == v && tri.c == w) || (tri.c == v && tri.a == w));
        }




        /// <summary>
        /// Ear-clipping triangulation over vertex IDs, with getPoint giving each ID's XY. The
        /// outline list is changed in place: holes are spliced into it, and ears are removed until
        /// three vertices remain. Each returned triple keeps the outline's order. With no holes,
        /// fewer than three outline vertices gives no triangles. Each ear test scans the whole
        /// outline, and each pop may test every vertex, so the work grows with the cube of the
        /// vertex count in the worst case.
        /// </summary>
        public static IEnumerable<(int v1, int v2, int v3)> Triangulate2d(Func<int, Point> getPoint, List<int> outline, params List<int>[] holes)
        {
            bridgeHoles(getPoint, outline, holes);
            List<(int v1, int v2, int v3)> ret = new List<(int v1, int v2, int v3)>();
            while (outline.Count > 3)
                ret.Add(pop2dEar(getPoint, outline));
            if (outline.Count == 3)
                ret.Add((outline[0], outline[1], outline[2]));
            return ret;
        }

        /// <summary>Joins each hole, wound against the outline, into the outline: a bridge runs from the hole's rightmost
        /// vertex to the nearest outline vertex that it reaches without crossing an edge, round the hole and back.</summary>
        internal static void bridgeHoles(Func<int, Point> getPoint, List<int> outline, List<int>[] holes)
        {
            // Proper-crossing test: segments ab and cd cross only if each segment's ends lie
            // strictly on opposite sides of the other's line. Touching, colinear overlap or a
            // shared endpoint does not count, so edges meeting the bridge at its ends never block
            // it.
            bool crosses(Point a, Point b, Point c, Point d) =>
                Vector.CrossProduct(b - a, c - a) * Vector.CrossProduct(b - a, d - a) < 0
                && Vector.CrossProduct(d - c, a - c) * Vector.CrossProduct(d - c, b - c) < 0;
            // Pairs each ring vertex with the next, wrapping the last back to the first, to give
            // the ring's closed edge list as XY points.
            IEnumerable<(Point a, Point b)> edges(List<int> ring) => ring.Select((v, k) => (getPoint(v), getPoint(ring[(k + 1) % ring.Count])));

            // Holes are bridged starting with the one that reaches furthest right in X. Each
            // bridge starts at its hole's rightmost vertex, and on ties the first such vertex in
            // the ring is used.
            foreach (var hole in holes.OrderByDescending(h => h.Max(v => getPoint(v).X)))
            {
                var start = hole.IndexOf(hole.OrderByDescending(v => getPoint(v).X).First());
                var from = getPoint(hole[start]);
                // Rebuilt for each hole after earlier holes were spliced in, so earlier bridges
                // and spliced rings count among the outline's edges. Every hole's own edges are
                // added too, this hole's included.
                var blocking = edges(outline).Concat(holes.SelectMany(edges)).ToList();
                // Picks the nearest outline vertex, by squared distance, whose straight link to
                // the hole's start crosses no outline or hole edge. If none qualifies, First
                // throws InvalidOperationException.
                var to = Enumerable.Range(0, outline.Count)
                    .Where(k => !blocking.Any(e => crosses(from, getPoint(outline[k]), e.a, e.b)))
                    .OrderBy(k => (getPoint(outline[k]) - from).LengthSquared).First();
                // After the chosen outline vertex, inserts the hole's ring starting and ending at
                // its start vertex, then the outline vertex again, making a zero-width slit.
                // Example: outline [o0,o1,o2,o3], hole [h0,h1,h2], start 1 and to 2 give
                // [o0,o1,o2,h1,h2,h0,h1,o2,o3].
                outline.InsertRange(to + 1, hole.Skip(start).Concat(hole.Take(start + 1)).Append(outline[to]));
            }
        }

        /// <summary>
        /// Removes one ear from the outline and returns it as (previous, tip, next). It first tries
        /// the two triples that wrap around the list's end, then every interior triple in order, so
        /// all n cyclic triples are checked. Throws ArgumentOutOfRangeException when none is an
        /// ear.
        /// </summary>
        internal static (int v1, int v2, int v3) pop2dEar(Func<int, Point> getPoint, List<int> outline)
        {
            var n = outline.Count;

            // Simple case, we just pull off the end
            if (isEar(getPoint, outline, n - 2, n - 1, 0))
            {
                // Removing the last item leaves indices n - 2 and 0 unchanged, so the tuple can
                // read the neighbours after the removal.
                var val = outline[n - 1];
                outline.RemoveAt(n - 1);
                return (outline[n - 2], val, outline[0]);
            }

            // wrap around case. this might just be extraneous but it should help us avoid some bad output
            if (isEar(getPoint, outline, n - 1, 0, 1))
            {
                // After index 0 is removed, the old last vertex sits at n - 2 and the old index 1
                // at 0, so the tuple is (old last, old first, old second).
                var val = outline[0];
                outline.RemoveAt(0);
                return (outline[n - 2], val, outline[0]);
            }

            // Interior triples (i, i+1, i+2) for i from 0 to n - 3 clip the middle vertex; after
            // RemoveAt, the right neighbour moves down to i + 1.
            for (int i = 0; i < n - 2; i++)
            {
                // If the current point is the point of an "ear" in the outline 
                // (and is pointed inwards) we can have our pop!
                if (isEar(getPoint, outline, i, i + 1, i + 2))
                {
                    var val = outline[i + 1];
                    outline.RemoveAt(i + 1);
                    return (outline[i], val, outline[i + 1]);
                }
            }

            throw new ArgumentOutOfRangeException("outline");
        }

        /// <summary>
        /// A triple is an ear when no outline vertex lies strictly inside triangle a, b, c and the
        /// turn at b is counter-clockwise in XY. The triangle's own corners, and any vertex on its
        /// edges, give a zero cross product and never block. That lets the duplicated vertices made
        /// by bridgeHoles pass. Each call reads every outline point through getPoint.
        /// </summary>
        internal static bool isEar(Func<int, Point> getPoint, List<int> outline, int a, int b, int c)
        {
            var pa = getPoint(outline[a]);
            var pb = getPoint(outline[b]);
            var pc = getPoint(outline[c]);

            PolygonUtils.SignedPolygonArea(outline.Select(o => getPoint(o)).ToList());

            var ab = pb - pa;
            var bc = pc - pb;
            var ca = pa - pc;


            foreach (var point in outline)
            {
                var pP = getPoint(point);
                // If the point is on the other side of any of our edges, it's not an ear. 
                var ab3 = Vector.CrossProduct(ab, pP - pa);
                var bc3 = Vector.CrossProduct(bc, pP - pb);
                var ca3 = Vector.CrossProduct(ca, pP - pc);

                // Strict tests: a point blocks only if it is left of all three edges, which for a
                // counter-clockwise triangle means strictly inside. For a clockwise triangle no
                // point passes all three, and the final turn test decides alone.
                bool abOpen = ab3 > 0;
                bool bcOpen = bc3 > 0;
                bool caOpen = ca3 > 0;

                if (abOpen && bcOpen && caOpen)
                    return false;
            }

            // Looks like we're tight to the line; winding direction matters to know we're actually an ear
            return Vector.CrossProduct(ab, bc) > 0;
        }

        /// <summary>
        /// qualityPercent is a percentage of the current triangle count: 25 on a 10 000-triangle
        /// mesh asks for 2 500. The product is truncated to an int.
        /// </summary>
        public static DMesh3 SimplifyMeshByTrianglePercentage(this DMesh3 mesh, double qualityPercent, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            int targetTriangleCount = (int)(qualityPercent * .01 * mesh.TriangleCount);
            return SimplifyMeshByTriangleCount(mesh, targetTriangleCount, progressChanged, canceller);
        }

        /// <summary>
        /// Returns the input instance unchanged when the target is not below the current count.
        /// Otherwise it reduces a copy with g3's Reducer and returns the copy. Boundary vertices
        /// pinned by constrainSomeEdgeVertexes hold the outline in place. Cancellation is checked
        /// between setup steps and polled by the reducer through its progress callback. If
        /// cancelled, OperationCanceledException is thrown after reduction ends.
        /// </summary>
        public static DMesh3 SimplifyMeshByTriangleCount(DMesh3 mesh, int totalTriangles, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            DMesh3 simpleMesh = mesh;
            if (totalTriangles < simpleMesh.TriangleCount)
            {
                canceller.ThrowIfCancellationRequested();
                var originalCount = mesh.TriangleCount;
                simpleMesh = new DMesh3(mesh, false, true, true, true);
                canceller.ThrowIfCancellationRequested();
                Reducer r = new Reducer(simpleMesh);
                canceller.ThrowIfCancellationRequested();
                r.SetExternalConstraints(new MeshConstraints());
                // The pinned IDs are taken from the input mesh's vertices but applied to the
                // reducer working on the copy, so they rely on both meshes using the same vertex
                // IDs.
                constrainSomeEdgeVertexes(mesh, r);
                canceller.ThrowIfCancellationRequested();
                int lastSeenProgress = 0;
                r.Progress = new ProgressCancel(() =>
                {
                    int triangleCount = r.Mesh.TriangleCount;
                    // Progress is target over current count: with a target of 2 500, a mesh at 5
                    // 000 triangles reports 50, and progress reaches 100 at the target. It is sent
                    // only when it has grown by at least one whole percent.
                    double progress = totalTriangles / (double) triangleCount * 100;
                    if (lastSeenProgress + 1 <= progress)
                    {
                        progressChanged?.Invoke(null, new ProgressChangedEventArgs((int) progress, null));
                        lastSeenProgress = (int)progress;
                    }

                    // Returning true tells the reducer to stop, which is how a cancellation
                    // request reaches the running reduction.
                    return canceller.IsCancellationRequested;
                });
                // max so it couldn't reduce all the way to a plane if we accidentally request it
                r.ReduceToTriangleCount(Math.Max(10, totalTriangles));
                canceller.ThrowIfCancellationRequested();
            }

            return simpleMesh;
        }

        /// <summary>
        /// Overwrites every vertex's Z in place and returns the same instance. Each vertex is
        /// looked up at offset + vertex XY, so getElevation receives world coordinates, and a null
        /// result stores NaN. Progress is vertices done × 100 divided by the vertex count, in whole
        /// percent.
        /// </summary>
        public static DMesh3 SetMeshElevationsFrom(DMesh3 meshToClobber, Point meshOffset, Func<Point, double?> getElevation, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            int vertexCount = meshToClobber.VertexCount;
            int iterations = 0;
            int lastProgress = 0;
            foreach (var vertexIndex in meshToClobber.VertexIndices())
            {
                canceller.ThrowIfCancellationRequested();
                var meshPoint = meshToClobber.GetVertex(vertexIndex);
                var elevation = getElevation(new Point(meshOffset.X + meshPoint.x, meshOffset.Y + meshPoint.y));
                meshPoint.z = elevation ?? double.NaN;
                meshToClobber.SetVertex(vertexIndex, meshPoint);

                iterations++;
                progressChanged.TryUpdateProgress(iterations * 100 / vertexCount, ref lastProgress);
            }

            return meshToClobber;
        }

        /// <summary>
        /// Reduces a copy of the mesh in rounds until its mean vertical error against the grid
        /// reaches maxError with at most 100 000 triangles, then runs ConditionMesh on it and
        /// returns the copy. Each round reduces to a target from GetTargetTriangleCount, capped at
        /// 100 000. The error is then measured with AverageDiffBetweenMeshAndGrid and the next
        /// target is set. Reduction also stops once the count falls to minCountForShape. Progress
        /// is split into shrinking windows for error measurements, with conditioning taking what
        /// remains.
        /// </summary>
        public static DMesh3 SimplifyMeshMaxError(DMesh3 mesh, double maxError, Point offset, double[,] grid, Rect envelope, double nullValue, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            DMesh3 simpleMesh = mesh;
            canceller.ThrowIfCancellationRequested();
            simpleMesh = new DMesh3(mesh, false, true, true, true);
            canceller.ThrowIfCancellationRequested();
            Reducer r = new Reducer(simpleMesh);
            canceller.ThrowIfCancellationRequested();
            r.SetExternalConstraints(new MeshConstraints());
            r.EdgeFlipTolerance = 0.999999;


            // Pins the first vertex of every fourth boundary edge, plus 16 extreme vertices, and
            // returns that count. Example: 40 boundary edges give 10 + 16 = 26, so
            // minCountForShape is 260 triangles.
            var lock1inX = 4;
            var constrainedVertices = constrainSomeEdgeVertexes(mesh, r, lock1inX: lock1inX);

            // no simplification on anything under this amount of triangles
            int minCountForShape = Math.Min(10 * constrainedVertices, 100000);
            canceller.ThrowIfCancellationRequested();

            int hitCount = 0;
            int triangleCount = r.Mesh.TriangleCount;

            double averageDiff = 0;
            double progressScale = .33;
            double progressStart = 0;
            double progressCurrent = 0;
            // The first measurement, on the unreduced copy, maps into progress 0 to 33.
            averageDiff = AverageDiffBetweenMeshAndGrid(r.Mesh, offset, grid, envelope, nullValue, 
                (s2, e2) =>
                {
                    var newProgress = (int)(progressStart + e2.ProgressPercentage * progressScale);
                    if (newProgress >= progressCurrent + 1)
                    {
                        progressChanged?.Invoke(null, new ProgressChangedEventArgs(newProgress, null));
                        progressCurrent = newProgress;
                    }
                }, canceller);
            // Example: error 0.5 with maxError 2 gives a ratio of 4, so a 10 000-triangle mesh
            // gets a first target of 7 947.
            int targetCount = GetTargetTriangleCount(averageDiff, maxError, triangleCount);
            targetCount = Math.Min(targetCount, 100000);
            // Already finished when the error is at least maxError or the count is at or below the
            // minimum, as long as the mesh has at most 100 000 triangles. In that case the
            // callback below stops the reducer at its first call.
            bool done = (averageDiff >= maxError || triangleCount <= minCountForShape) && triangleCount <= 100000;

            // Called by the reducer while it works. Once the count reaches the current target or
            // the minimum, the error is measured again. If the mesh is finished, returning true
            // stops the reducer; otherwise a new target is set from the new error. targetCount,
            // done, averageDiff and the progress values are captured locals, shared between this
            // callback and the enclosing method.
            r.Progress = new ProgressCancel(() =>
            {
                triangleCount = r.Mesh.TriangleCount;
                if (triangleCount <= targetCount || triangleCount <= minCountForShape)
                {
                    averageDiff = AverageDiffBetweenMeshAndGrid(r.Mesh, offset, grid, envelope, nullValue,
                        (s2, e2) =>
                        {
                            var newProgress = (int)(progressStart + e2.ProgressPercentage * progressScale);
	                        if (newProgress >= progressCurrent + 1)
	                        {
                                progressChanged?.Invoke(null, new ProgressChangedEventArgs(newProgress, null));
                                progressCurrent = newProgress;
	                        }
                        }, canceller);

                    done = (averageDiff >= maxError || triangleCount <= minCountForShape) && triangleCount <= 100000;
                    if (done)
                        return true;

                    targetCount = GetTargetTriangleCount(averageDiff, maxError, triangleCount);
                    targetCount = Math.Min(targetCount, 100000);
                    // Advances the progress window: start grows by the window just used, and the
                    // next window is 33% of what remains. With start 0 and scale .33, the next
                    // window begins at 33 with scale about .22 (33 to 55), then at about 55 with
                    // scale about .15. The first re-measurement reuses the 0 to 33 window of the
                    // initial measurement. Progress is sent only above the highest value already
                    // sent, so it shows nothing new until it passes that value.
                    progressStart += 100 * progressScale;
                    progressScale = .33 * (1 - (.01 * progressStart));
                }

                hitCount++;
                return canceller.IsCancellationRequested || done;
            });
            // max so it couldn't reduce all the way to a plane if we accidentally request it
            r.ReduceToTriangleCount(Math.Max(10, 1000));

            // Reduction targets 1 000 triangles unless the callback stops it first. Afterwards
            // start moves past the last window and scale becomes the fraction left, so
            // ConditionMesh's 0 to 100 fills the bar up to exactly 100.
            progressStart += 100 * progressScale;
            progressScale = 1 * (1 - (.01 * progressStart));

            ConditionMesh(simpleMesh, 100000,
                (s2, e2) =>
                {
                    var newProgress = (int) (progressStart + e2.ProgressPercentage * progressScale);
                    if (newProgress >= progressCurrent + 1)
                    {
                        progressChanged?.Invoke(null, new ProgressChangedEventArgs(newProgress, null));
                        progressCurrent = newProgress;
                    }
                }, canceller);
            canceller.ThrowIfCancellationRequested();
            // A final sweep reports 0 to 100 in steps of 5 with 30 ms pauses, about 0.6 s in all,
            // before the copy is returned.
            for (int i = 0; i <= 100; i += 5)
            {
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(i, null));
                Thread.Sleep(30);
            }
	        return simpleMesh;
        }

        /// <summary>
        /// Remembers the highest-scoring vertex seen so far for one direction;
        /// constrainSomeEdgeVertexes keeps one per direction and pins the winners.
        /// </summary>
        private struct EdgePointRef
        {
            public int Index;
            public double Edgeness;

            /// <summary>
            /// Runs only when called explicitly. Elements of a new EdgePointRef array start at
            /// default values, Index 0 and Edgeness 0, so a direction in which no tested vertex
            /// scores above 0 keeps vertex 0.
            /// </summary>
            public EdgePointRef(int index = -1)
            {
                Index = index;
                Edgeness = double.NegativeInfinity;
            }

            /// <summary>
            /// Replaces the stored vertex only on a strictly higher score, so on ties the first
            /// vertex tested wins.
            /// </summary>
            public void TestAgainst(int vi, double testValue)
            {
                if (testValue > Edgeness)
                {
                    Index = vi;
                    Edgeness = testValue;
                }
            }

            /// <summary>
            /// Marks the stored vertex as pinned in the given constraint set, so the reducer keeps
            /// it in place.
            /// </summary>
            public void Pin(MeshConstraints cons)
            {
                cons.SetOrUpdateVertexConstraint(Index, VertexConstraint.Pinned);
            }
        }

        /// <summary>
        /// Walks edge IDs in order, counting only boundary edges, and pins the first vertex of
        /// every lock1inX-th one; with lock1inX of 4, boundary edges 4, 8, 12 and so on are pinned.
        /// The other boundary vertices are scored against 16 directions, and the top vertex in each
        /// direction is pinned too, keeping the outline's extreme points. The order is edge ID
        /// order, not the order along the boundary. Returns the pinned edge count plus 16.
        /// </summary>
        private static int constrainSomeEdgeVertexes(DMesh3 mesh, Reducer reducer, int lock1inX = 4)
        {
            int constrainedVertices = 0;
            MeshConstraints cons = reducer.Constraints;
            int NE = mesh.MaxEdgeID;
            EdgePointRef[] edge = new EdgePointRef[16];
            // Each score is the dot product of the vertex XY with one of 16 directions around the
            // circle: (1,0), (2,1), (1,1), (1,2), (0,1) and so on through (2,-1). The highest
            // score marks the vertex furthest out in that direction, whatever the direction's
            // length.
            void testVertex(int vi)
            {
                var p = mesh.GetVertex(vi);
                int ti = 0;
                edge[ti++].TestAgainst(vi, p.x);
                edge[ti++].TestAgainst(vi, p.x + p.x + p.y);
                edge[ti++].TestAgainst(vi, p.x + p.y);
                edge[ti++].TestAgainst(vi, p.x + p.y + p.y);
                edge[ti++].TestAgainst(vi, p.y);
                edge[ti++].TestAgainst(vi, p.y + p.y - p.x);
                edge[ti++].TestAgainst(vi, p.y - p.x);
                edge[ti++].TestAgainst(vi, p.y - p.x - p.x);

                edge[ti++].TestAgainst(vi, -p.x);
                edge[ti++].TestAgainst(vi, -p.x - p.x - p.y);
                edge[ti++].TestAgainst(vi, -p.x - p.y);
                edge[ti++].TestAgainst(vi, -p.x - p.y - p.y);
                edge[ti++].TestAgainst(vi, -p.y);
                edge[ti++].TestAgainst(vi, p.x - p.y - p.y);
                edge[ti++].TestAgainst(vi, p.x - p.y);
                edge[ti++].TestAgainst(vi, p.x + p.x - p.y);
            }

            var testSpacing = 0;
            for (int ei = 0; ei < NE; ++ei)
            {
                if (mesh.IsEdge(ei) && mesh.IsBoundaryEdge(ei))
                {
                    testSpacing += 1;
                    Index2i ev = mesh.GetEdgeV(ei);
                    // The pinned first vertex is not scored, but an edge's second vertex always
                    // is, so a vertex pinned here can still win a direction.
                    if (testSpacing >= lock1inX)
                    {
                        constrainedVertices++;
                        cons.SetOrUpdateVertexConstraint(ev.a, VertexConstraint.Pinned);
                        testSpacing = 0;
                    }
                    else
                        testVertex(ev.a);
                    testVertex(ev.b);

                }
            }
            // All 16 entries are counted, even when several directions chose the same vertex or a
            // vertex already pinned above.
            constrainedVertices += edge.Length;
            for (int i = 0; i < edge.Length; i++)
                edge[i].Pin(cons);

            return constrainedVertices;
        }

        /// <summary>
        /// Mean absolute vertical distance between mesh and grid. A first pass counts valid cells
        /// and finds the highest one. A second pass casts a ray straight down from one unit above
        /// that height through each valid cell's position, shifted by offset into mesh coordinates,
        /// and takes the nearest (topmost) hit. Cells whose ray misses the mesh are left out of
        /// both sum and count. If no cell hits, the result is 0/0, which is NaN;
        /// GetTargetTriangleCount treats NaN by halving.
        /// </summary>
        public static double AverageDiffBetweenMeshAndGrid(DMesh3 mesh, Point offset, double[,] referenceGrid, Rect envelope, double nullValue, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            canceller.ThrowIfCancellationRequested();
            // The tree is built on every call, so each repeated measurement in
            // SimplifyMeshMaxError rebuilds it for the current mesh.
            DMeshAABBTree3 spatial = new DMeshAABBTree3(mesh, autoBuild: false);
            spatial.Build(DMeshAABBTree3.BuildStrategy.TopDownMidpoint, DMeshAABBTree3.ClusterPolicy.Default);
            double deltaSum = 0;
            double weight = 0;
            int pointCount = 0;
            double xScale = envelope.Width / referenceGrid.GetLength(0);
            double yScale = envelope.Height / referenceGrid.GetLength(1);
            int rowCount = referenceGrid.GetLength(0);
            int columnCount = referenceGrid.GetLength(1);
            double topElevation = double.MinValue;
            int validPointCount = 0;
            for (int row = 0; row < rowCount; row++)
            {
                // Iterate through the columns
                for (int column = 0; column < columnCount; column++)
                {
                    double referenceElevation = referenceGrid[row, column];
                    if (referenceElevation != nullValue)
                    {
                        validPointCount += 1;
                        if (referenceElevation > topElevation)
                            topElevation = referenceElevation;
                    }
                }
            }

            // One ray is reused: only its origin's X and Y change per cell, and its direction
            // stays (0, 0, -1).
            var ray = new Ray3d(new Vector3d(0, 0, topElevation + 1), new Vector3d(0, 0, -1));
            int lastProgressSent = 0;
            int iterations = 0;
            for (int row = 0; row < rowCount; row++)
                {
                // Iterate through the columns
                for (int column = 0; column < columnCount; column++)
                {
                    double referenceElevation = referenceGrid[row, column];
                    canceller.ThrowIfCancellationRequested();
                    if (referenceElevation != nullValue)
                    {
                        pointCount++;
                        var xy = RasterMorphs.GridPoint2UTM(xScale, yScale, envelope, row, column);
                        ray.Origin.x = xy.X - offset.X;
                        ray.Origin.y = xy.Y - offset.Y;
                        int tid = spatial.FindNearestHitTriangle(ray);
                        if (tid != DMesh3.InvalidID)
                        {
                            // distance to triangle isn't quite enough, I think we need elevation above it since we're in a grid
                            var intersection = MeshQueries.TriangleIntersection(mesh, tid, ray);
                            var intersectionPoint = ray.PointAt(intersection.RayParameter);
                            // Positive when the mesh lies above the grid value; only the absolute
                            // value is summed.
                            var diffInElevation = intersectionPoint.z - referenceElevation;

                            deltaSum += Math.Abs(diffInElevation);
                            weight += 1;
                        }

                        // Progress counts valid cells processed, hit or not. It is sent when it
                        // passes the last value sent by more than one percent, and 100 is sent
                        // after the loop.
                        var newProgress = (iterations)++ / (double) validPointCount * 100;
                        if (newProgress > lastProgressSent + 1)
                        {
                            progressChanged?.Invoke(null,
	                            new ProgressChangedEventArgs((int) newProgress, null));
                            lastProgressSent = (int) newProgress;
                        }
                    }
                }
            }
            progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, null));
            canceller.ThrowIfCancellationRequested();
            return deltaSum / weight;
        }



        /// <summary>
        /// Extension form for a SerializableGridLayer; offset maps mesh XY back to the layer's
        /// world coordinates.
        /// </summary>
        public static double AverageDiffFromGridLayer(this DMesh3 mesh, System.Windows.Point offset, SerializableGridLayer referenceGridLayer, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            return MeshHelpers.AverageDiffBetweenMeshAndGrid(mesh, offset, referenceGridLayer.Grid, referenceGridLayer.Envelope, referenceGridLayer.NullValue, progressChanged: progressChanged, canceller: canceller);
        }

        /// <summary>
        /// Extension form for a RasterStoreFast; same offset rule as the layer form.
        /// </summary>
        public static double AverageDiffFromGridLayer(this DMesh3 mesh, System.Windows.Point offset, RasterStoreFast referenceRaster, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            return MeshHelpers.AverageDiffBetweenMeshAndGrid(mesh, offset, referenceRaster.Grid, referenceRaster.Envelope, referenceRaster.NullValue, progressChanged: progressChanged, canceller: canceller);
        }

        /// <summary>
        /// Non-extension form of the RasterStoreFast overload above.
        /// </summary>
        public static double AverageDiffFromRasterStore(DMesh3 mesh, System.Windows.Point offset, RasterStoreFast referenceRaster, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            return MeshHelpers.AverageDiffBetweenMeshAndGrid(mesh, offset, referenceRaster.Grid, referenceRaster.Envelope, referenceRaster.NullValue, progressChanged: progressChanged, canceller: canceller);
        }

        /// <summary>
        /// Repeated passes over the triangles. A triangle whose smallest angle is under about 21.6°
        /// (largest corner cosine above 0.93) is offered to tryFlipEdge on each of its edges in
        /// turn. The first success ends the pass, since the mesh has changed under the running
        /// enumeration, and the next pass restarts from the first triangle. Stops after a pass with
        /// no change or after maxIters passes, so at most maxIters changes are made.
        /// </summary>
        public static void ConditionMesh(DMesh3 mesh, int maxIters = 100000, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            bool changed = true;
            int iters = 0;
            int lastProgress = 0;
            int totalCount = mesh.TriangleCount;
            while (changed && iters < maxIters)
            {
                canceller.ThrowIfCancellationRequested();
                changed = false;
                int count = 0;
                foreach (int tri in mesh.TriangleIndices())
                {
                    canceller.ThrowIfCancellationRequested();
                    var tri0 = mesh.GetTriangle(tri);
                    var tri0Vertex0 = mesh.GetVertex(tri0.a);
                    var tri0Vertex1 = mesh.GetVertex(tri0.b);
                    var tri0Vertex2 = mesh.GetVertex(tri0.c);
                    double sharpness = maxSharpness(ref tri0Vertex0, ref tri0Vertex1, ref tri0Vertex2);
                    if (sharpness <= 0.93)
                    {
                        count++;
                        continue;
                    }

                    var edges = mesh.GetTriEdges(tri);
                    if (tryFlipEdge(mesh, sharpness, tri, edges.a, ref tri0, ref edges) ||
                        tryFlipEdge(mesh, sharpness, tri, edges.b, ref tri0, ref edges) ||
                        tryFlipEdge(mesh, sharpness, tri, edges.c, ref tri0, ref edges))
                    {
                        changed = true;
                        // Progress is the position reached in this pass against the triangle count
                        // taken at the start.
                        progressChanged.TryUpdateProgress(count * 100 / totalCount, ref lastProgress);
                        break;
                    }
                    count++;
                }

                iters++;
            }
        }

        /// <summary>
        /// Removes each triangle with area below 0.00001 square units, also removing vertices left
        /// with no triangle, with preserve-manifold off.
        /// </summary>
        public static void RemoveVerySmallTriangles(DMesh3 mesh, CancellationToken cancellationToken = default)
        {
            foreach (var triangleIndex in mesh.TriangleIndices())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (mesh.GetTriArea(triangleIndex) < .00001)
                    mesh.RemoveTriangle(triangleIndex, true, false);
            }
        }

        public static void SplitSharpEdges(DMesh3 mesh, double splitThresholdDegrees = 30)
        {
            var sharpnessThreshold = Math.Cos(UnitConversions.Deg2Rad(splitThresholdDegrees));
            foreach (var vertexIndex in mesh.VertexIndices())
            {
                SplitAroundVertex(mesh, vertexIndex, sharpnessThreshold);
            }
        }

        public static void SplitAroundVertex(DMesh3 mesh, int vtx, double maxSharpness)
        {
            var vertexList = mesh.VtxEdgesItr(vtx).ToList();
            var normals = new List<double>(vertexList.Count());
            if (vertexList.Any())
            {
                var currentEdge = vertexList.Last();
                int currentTriIndex = getSharedTri(mesh, currentEdge, vertexList.First());
                var lastTriNormal = mesh.GetTriNormal(currentTriIndex);
                foreach (var edgeIndex in vertexList)
                {
                    var nextTriIndex = mesh.edge_other_t(edgeIndex, currentTriIndex);
                    var nextTriNormal = mesh.GetTriNormal(nextTriIndex);


                    if (currentTriIndex != -1)
                    {
                    }
                    currentTriIndex = nextTriIndex;
                }
            }
            List<string> edgeNieghbors = new List<string>();
            foreach (var edge in vertexList)
            {
                edgeNieghbors.Add(mesh.GetEdgeT(edge).ToString());
            }
        }

        /// <summary>
        /// Returns a triangle adjacent to both edges, checking the first edge's a slot and then its
        /// b slot, or -1 when the edges share none.
        /// </summary>
        private static int getSharedTri(DMesh3 mesh, int edge0, int edge1)
        {
            var edge0tris = mesh.GetEdgeT(edge0);
            var edge1tris = mesh.GetEdgeT(edge1);
            if (edge0tris.a == edge1tris.a ||
                edge0tris.a == edge1tris.b)
                return edge0tris.a;

            if (edge0tris.b == edge1tris.a ||
                edge0tris.b == edge1tris.b)
                return edge0tris.b;

            return -1;
        }

        /// <summary>
        /// Distance from pt to the infinite line through pt1 and pt2, not to the segment. Example:
        /// pt1 (0,0,0), pt2 (2,0,0), pt (1,1,0): the unit direction is (1,0,0), pto is (-1,-1,0),
        /// its projection is (-1,0,0), and the remainder (0,-1,0) has length 1.
        /// </summary>
        public static double PerpendicularDistance(ref Vector3d pt1, ref Vector3d pt, ref Vector3d pt2)
        {
            // https://en.wikipedia.org/wiki/Distance_from_a_point_to_a_line#Vector_formulation
            if ((pt1.DistanceSquared(pt) < PERPENDICULAR_DISTANCE2_EPSILON) || (pt2.DistanceSquared(pt) < PERPENDICULAR_DISTANCE2_EPSILON))
            {
                // pt sits on an end of the line, so its distance is 0.
                return 0;
            }

            Vector3d ptn = pt2 - pt1;
            ptn.Normalize();
            Vector3d pto = pt1 - pt;
            ptn *= ptn.Dot(pto);

            return (pto - ptn).Length;
        }

        /// <summary>
        /// Tries to improve thin triangle tri0 across one edge it shares with tri1. First, if one
        /// end of the shared edge lies within 1e-4 of the line joining the two opposite corners,
        /// the pair forms a flat sliver. When both side edges at that end are boundary edges, the
        /// two triangles are replaced by one and that end vertex is removed. Otherwise the edge is
        /// flipped when the pair is nearly coplanar and the flip enlarges the smallest angle.
        /// Returns true when a collapse or flip succeeded.
        /// </summary>
        private static bool tryFlipEdge(DMesh3 mesh, double mainSharpness, int tri0, int edge, 
            ref Index3i tri0Pts, ref Index3i tri0Edges)
        {
            var tri1 = mesh.GetEdgeT(edge);
            // A boundary edge has only one triangle, so there is no pair to collapse or flip.
            if (tri1.a == -1 || tri1.b == -1)
            {
                return false;
            }

            int tri1Num = tri1.a == tri0
                ? tri1.b
                : tri1.a;

            var tri1Pts = mesh.GetTriangle(tri1Num);
            var edgeVerts = mesh.GetEdgeV(edge);

            // The corner of each triangle not on the shared edge. A value of -1 means a triangle
            // lacks one of the edge vertices, and nothing is done.
            var tri0UnsharedCornerIndex = getUnsharedCorner(tri0Pts, edgeVerts);
            var tri1UnsharedCornerIndex = getUnsharedCorner(tri1Pts, edgeVerts);
            if (tri0UnsharedCornerIndex == -1 || tri1UnsharedCornerIndex == -1)
            {
                return false;
            }

            var pt0 = mesh.GetVertex(tri0UnsharedCornerIndex);
            var pt1 = mesh.GetVertex(tri1UnsharedCornerIndex);

            var edgePt0 = mesh.GetVertex(edgeVerts.a);
            var edgePt1 = mesh.GetVertex(edgeVerts.b);

            // edgePt0 almost on the line from pt0 to pt1 means the pair is nearly the single
            // triangle pt0, pt1, edgeVerts.b, with edgeVerts.a lying on its long side.
            var perpDist = PerpendicularDistance(ref pt0, ref edgePt0, ref pt1);
            const double geolocatorDistance = 1e-4;
            if (perpDist < geolocatorDistance)
            {
                var tri1Edges = mesh.GetTriEdges(tri1Num);
                var tri0OtherEdge = getSideEdge(mesh, tri0Edges, edge, edgeVerts.a);
                var tri1OtherEdge = getSideEdge(mesh, tri1Edges, edge, edgeVerts.a);
                // The collapse happens only when edgeVerts.a reaches the boundary through both
                // side edges and pt0 and pt1 are not already joined by an interior edge.
                if (mesh.IsBoundaryEdge(tri0OtherEdge) && mesh.IsBoundaryEdge(tri1OtherEdge) &&
                    !isInnerEdge(mesh, tri0UnsharedCornerIndex, tri1UnsharedCornerIndex))
                {
                    mesh.RemoveTriangle(tri0, bRemoveIsolatedVertices: false, bPreserveManifold: false);
                    mesh.RemoveTriangle(tri1Num, bRemoveIsolatedVertices: false, bPreserveManifold: false);
                    // The replacement triangle uses the far end edgeVerts.b; on success, vertex
                    // edgeVerts.a is removed.
                    int newT = mesh.AppendTriangle(tri0UnsharedCornerIndex, tri1UnsharedCornerIndex, edgeVerts.b);
                    if (newT >= 0 && mesh.RemoveVertex(edgeVerts.a, true) == MeshResult.Ok)
                    {
                        // The new triangle is turned to face upward (normal Z not negative), since
                        // its vertex order is not matched to the neighbours' winding.
                        if (mesh.GetTriNormal(newT).z < 0)
                            mesh.ReverseTriOrientation(newT);
                        return true;
                    }
                }
            }

            // The same test with the two edge ends swapped: edgePt1 lies on the line, so
            // edgeVerts.b is removed and the new triangle uses edgeVerts.a.
            perpDist = PerpendicularDistance(ref pt0, ref edgePt1, ref pt1);
            if (perpDist < geolocatorDistance)
            {
                var tri1Edges = mesh.GetTriEdges(tri1Num);
                var tri0OtherEdge = getSideEdge(mesh, tri0Edges, edge, edgeVerts.b);
                var tri1OtherEdge = getSideEdge(mesh, tri1Edges, edge, edgeVerts.b);
                if (mesh.IsBoundaryEdge(tri0OtherEdge) && mesh.IsBoundaryEdge(tri1OtherEdge) &&
                    !isInnerEdge(mesh, tri0UnsharedCornerIndex, tri1UnsharedCornerIndex))
                {
                    mesh.RemoveTriangle(tri0, bRemoveIsolatedVertices: false, bPreserveManifold: false);
                    mesh.RemoveTriangle(tri1Num, bRemoveIsolatedVertices: false, bPreserveManifold: false);
                    int newT = mesh.AppendTriangle(tri0UnsharedCornerIndex, tri1UnsharedCornerIndex, edgeVerts.a);
                    if (newT >= 0 && mesh.RemoveVertex(edgeVerts.b, true) == MeshResult.Ok)
                    {
                        if (mesh.GetTriNormal(newT).z < 0)
                            mesh.ReverseTriOrientation(newT);
                        return true;
                    }
                }
            }

            // check against the other edges, if it's not a boundary tri that didn't pass others, try other approach
            var edgeToPt0 = edgePt0 - edgePt1;
            // For a flip, each edge end is tested: the sum of the unit vectors toward the two
            // opposite corners must point along the edge toward the other end. Both ends must
            // pass.
            var t0ToPt1 = pt0 - edgePt1;
            var t0ToPt2 = pt1 - edgePt1;

            var edgeToPt1 = edgePt1 - edgePt0;
            var t1ToPt1 = pt0 - edgePt0;
            var t1ToPt2 = pt1 - edgePt0;

            t0ToPt1.Normalize();
            t0ToPt2.Normalize();
            t1ToPt1.Normalize();
            t1ToPt2.Normalize();

            if (edgeToPt0.Dot(t0ToPt1+t0ToPt2) > 0 && edgeToPt1.Dot(t1ToPt1 + t1ToPt2) > 0)
            {
                var triEdgeT0 = mesh.GetTriNormal(tri0);
                var triEdgeT1 = mesh.GetTriNormal(tri1Num);
                // Normals with a cosine above 0.9994, an angle under about 2°, count as coplanar,
                // so a flip barely changes the surface shape.
                var pointSharpness = Sharpness(triEdgeT0, triEdgeT1);
                if (pointSharpness > .9994)
                {
                    var tri1Pt0 = mesh.GetVertex(tri1Pts.a);
                    var tri1Pt1 = mesh.GetVertex(tri1Pts.b);
                    var tri1Pt2 = mesh.GetVertex(tri1Pts.c);

                    // The worse of the two current triangles, by largest corner cosine. The flip
                    // happens only if both new triangles, (edgePt0, pt0, pt1) and (edgePt1, pt0,
                    // pt1), have a smaller largest cosine than this, which means a larger smallest
                    // angle.
                    double triSharpness = Math.Max(mainSharpness, maxSharpness(ref tri1Pt0, ref tri1Pt1, ref tri1Pt2));

                    // we are only interested in flipping if we make the places where the triangles are INSIDE LESS SHARP
                    if (Math.Max(maxSharpness(ref edgePt0, ref pt0, ref pt1),
                            maxSharpness(ref edgePt1, ref pt0, ref pt1)) <
                        triSharpness)
                    {
                        // A flip that g3 rejects returns false.
                        if (mesh.FlipEdge(edge, out DMesh3.EdgeFlipInfo flipInfo) != MeshResult.Ok)
                            return false;

                        // Both new triangles are turned to face upward, as in the collapse cases.
                        if (mesh.GetTriNormal(flipInfo.t0).z < 0)
                            mesh.ReverseTriOrientation(flipInfo.t0);
                        if (mesh.GetTriNormal(flipInfo.t1).z < 0)
                            mesh.ReverseTriOrientation(flipInfo.t1);
                        return true;
                    }
                }
            }

            return false;
        }

        // the triangle replacing the pair can't be added where its long edge already joins two triangles
        private static bool isInnerEdge(DMesh3 mesh, int v0, int v1)
        {
            int edge = mesh.FindEdge(v0, v1);
            return edge != DMesh3.InvalidID && !mesh.IsBoundaryEdge(edge);
        }

        /// <summary>
        /// Among the triangle's edges other than the shared one, returns the first that touches
        /// markedVertex, or -1 if none does.
        /// </summary>
        private static int getSideEdge(DMesh3 mesh, Index3i triEdges, int middleEdge, int markedVertex)
        {
            if (triEdges.a != middleEdge)
            {
                var edge = mesh.GetEdgeV(triEdges.a);
                if (edge.a == markedVertex || edge.b == markedVertex)
                    return triEdges.a;
            }

            if (triEdges.b != middleEdge)
            {
                var edge = mesh.GetEdgeV(triEdges.b);
                if (edge.a == markedVertex || edge.b == markedVertex)
                    return triEdges.b;
            }

            if (triEdges.c != middleEdge)
            {
                var edge = mesh.GetEdgeV(triEdges.c);
                if (edge.a == markedVertex || edge.b == markedVertex)
                    return triEdges.c;
            }

            return -1;
        }

        /// <summary>
        /// Returns the triangle's vertex that is not on the edge. Example: triangle (4, 7, 9) with
        /// edge (9, 4) gives 7. If the triangle lacks either edge vertex, the result is -1.
        /// </summary>
        private static int getUnsharedCorner(Index3i tri0Pts, Index2i edgePtIndices)
        {
            int tri0UnsharedCornerIndex = -1;
            var holdsPoint0 = tri0Pts.a == edgePtIndices.a ||
                              tri0Pts.a == edgePtIndices.b;
            var holdsPoint1 = tri0Pts.b == edgePtIndices.a ||
                              tri0Pts.b == edgePtIndices.b;
            var holdsPoint2 = tri0Pts.c == edgePtIndices.a ||
                              tri0Pts.c == edgePtIndices.b;

            if (holdsPoint0 & holdsPoint1)
                tri0UnsharedCornerIndex = tri0Pts.c;
            else if (holdsPoint0 & holdsPoint2)
                tri0UnsharedCornerIndex = tri0Pts.b;
            else if (holdsPoint1 & holdsPoint2)
                tri0UnsharedCornerIndex = tri0Pts.a;
            return tri0UnsharedCornerIndex;
        }

        /// <summary>
        /// Cosine of each corner angle; the largest belongs to the smallest angle. An equilateral
        /// triangle gives 0.5, a right isosceles one about 0.707, and a thin sliver approaches 1.
        /// </summary>
        private static double maxSharpness(ref g3.Vector3d a, ref g3.Vector3d b, ref g3.Vector3d c)
        {
            return Math.Max(Sharpness(b - a, c - a),
                Math.Max(Sharpness(c - b, a - b),
                    Sharpness(a - c, b - c)));
        }

        /// <summary>
        /// Cosine of the angle between two vectors, from -1 to 1. A zero-length vector gives 0/0,
        /// which is NaN, and every comparison against NaN is false.
        /// </summary>
        public static double Sharpness(Vector3d ab, Vector3d ac)
        {
            return ab.Dot(ac) / (ab.Length * ac.Length);
        }
        /// <summary>
        /// Converts the g3 mesh to a WPF MeshGeometry3D. Vertex IDs can run up to MaxVertexID with
        /// unused ones between, so each live vertex gets the next slot in a packed list, and
        /// triangles are rewritten through that mapping. Positions move back to world coordinates
        /// by adding meshOffset, with zOffset subtracted from Z. Progress runs 0 to 30 over
        /// vertices and 30 to 100 over triangles.
        /// </summary>
        public static MeshGeometry3D CreateMeshGeometry3DFromDMesh(DMesh3 mesh, Point meshOffset, double width, double height, double zOffset, bool flipTextureY, ProgressChangedEventHandler progressChanged = null)
        {
            ExceptionHelper.ThrowIfArgNull(mesh, "mesh");

            var tick = 0;
            var vertexCount = mesh.VertexCount;
            var iterations = 0;
            var triangleIndices = new List<int>(mesh.TriangleCount * 3);
            System.Windows.Point[] textureCoordinates;

            var iterateTriangles = 0;
            var maxTriangleCount = mesh.TriangleCount;

            var validPoints = new List<Point3D>(vertexCount);
            textureCoordinates = new Point[vertexCount];
            // Indexed by g3 vertex ID; entries for IDs not listed by VertexIndices are never set
            // and stay 0.
            var meshIndexToListIndex = new int[mesh.MaxVertexID];
            foreach (var vertexIndex in mesh.VertexIndices())
            {
                meshIndexToListIndex[vertexIndex] = iterations;
                var vertex = mesh.GetVertex(vertexIndex);
                var z = vertex.z - zOffset;
                var positionPoint = new Point3D(meshOffset.X + vertex.x, meshOffset.Y + vertex.y, z);
                validPoints.Add(positionPoint);

                // Texture coordinates are world XY divided by width and height: a vertex at world
                // X 250 with width 1 000 gets U 0.25. V is 1 minus that fraction unless
                // flipTextureY is set, so by default V falls as Y rises.
                var xPercent = ((meshOffset.X + vertex.x) / width);
                var yPercent = ((meshOffset.Y + vertex.y) / height);
                textureCoordinates[iterations].X = xPercent;
                textureCoordinates[iterations].Y = flipTextureY ? yPercent : (1 - yPercent);

                ++iterations;
                progressChanged.TryUpdateProgress((int)(iterations * 30.0 / vertexCount), ref tick);
            }

            foreach (var triangle in mesh.Triangles())
            {
                triangleIndices.Add(meshIndexToListIndex[triangle.a]);
                triangleIndices.Add(meshIndexToListIndex[triangle.b]);
                triangleIndices.Add(meshIndexToListIndex[triangle.c]);

                progressChanged.TryUpdateProgress((int)(30.0 + (iterateTriangles * 70.0 / maxTriangleCount)), ref tick);
                ++iterateTriangles;
            }

            var mesh3D = new MeshGeometry3D()
            {
                Positions = new Point3DCollection(validPoints),
                TriangleIndices = new Int32Collection(triangleIndices),
                TextureCoordinates = new PointCollection(textureCoordinates),
            };

            return mesh3D;
        }




        private static void addStandaloneVertex(DMesh3 mesh, ref Point meshOffset, double width, double height, double zOffset, bool flipTextureY, List<Point3D> validPoints, Point[] textureCoordinates, List<int> triangleIndices, int vertexIndex, int id)
        {
            var vertex = mesh.GetVertex(id);
            validPoints.Add(new Point3D(meshOffset.X + vertex.x, meshOffset.Y + vertex.y, vertex.z - zOffset));

            var xPercent = ((meshOffset.X + vertex.x) / width);
            var yPercent = ((meshOffset.Y + vertex.y) / height);
            textureCoordinates[vertexIndex].X = xPercent;
            textureCoordinates[vertexIndex].Y = flipTextureY ? yPercent : (1 - yPercent);

            triangleIndices.Add(vertexIndex);
        }



        /// <summary>
        /// Picks the next triangle count from how far the current error is below the target. A
        /// ratio of target to current error above 20, or NaN, halves the count. At or below 1, the
        /// error has already reached the target and the count is kept. In between, the cut grows
        /// linearly from 15% at a ratio of 1 to 50% at a ratio of 20.
        /// </summary>
        public static int GetTargetTriangleCount(double currentError, double targetError, int currentTriangleCount)
        {
            // well, are simplifying at this point... targetCount < currentTriangleCount
            var errorPointRatio = targetError / currentError;
            // A current error of 0 with a positive target gives an infinite ratio and also halves
            // the count.
            if (errorPointRatio > 20 || double.IsNaN(errorPointRatio))
                return (int)(currentTriangleCount * .5);
            if (errorPointRatio <= 1)
                return currentTriangleCount;
            // between 15 and 50
            double something = (errorPointRatio - 1) / 19;
            // MAGIC
            something = .15 + (something * .35);
            // Example: current error 0.5 and target 2 give a ratio of 4. (4 - 1) / 19 is about
            // 0.158, so the cut is 0.15 + 0.055 = 0.205, and 10 000 triangles become 7 947.
            return (int)(currentTriangleCount * (1 - something));
        }


        /// <summary>
        /// Builds a separate mesh that draws each distinct edge of the input as a thin box; an edge
        /// shared by two triangles is drawn once, tracked by an index-pair key.
        /// </summary>
        public static MeshGeometry3D ToWireframe(this MeshGeometry3D mesh, double thickness)
        {
            HashSet<int> already_drawn = new HashSet<int>();
            MeshGeometry3D wireframe = new MeshGeometry3D();
            for (int i = 0; i < mesh.TriangleIndices.Count; i += 3)
            {
                // get the points of the polygon
                int index1 = mesh.TriangleIndices[i];
                int index2 = mesh.TriangleIndices[i + 1];
                int index3 = mesh.TriangleIndices[i + 2];

                // add the sides to the wireframe
                addTriangleSegment(mesh, wireframe, already_drawn, index1, index2, thickness);
                addTriangleSegment(mesh, wireframe, already_drawn, index2, index3, thickness);
                addTriangleSegment(mesh, wireframe, already_drawn, index3, index1, thickness);
            }

            return wireframe;
        }

        /// <summary>
        /// The pair is sorted first, so an edge read in either direction gives the same key.
        /// </summary>
        private static void addTriangleSegment(MeshGeometry3D mesh, MeshGeometry3D wireframe, HashSet<int> already_drawn, int index1, int index2, double thickness)
        {
            // make sure the indices are in the right order
            if (index1 > index2)
            {
                int swap = index1;
                index1 = index2;
                index2 = swap;
            }

            // see if we've already drawn this segment
            int segment_number = index1 * mesh.Positions.Count + index2;
            // The key is index1 × position count + index2: with 100 positions, edge (7, 3) becomes
            // 3 × 100 + 7 = 307. Because index2 is below the count, distinct pairs get distinct
            // keys.
            if (already_drawn.Contains(segment_number)) return;

            // add the segment
            already_drawn.Add(segment_number);
            AddSegment(wireframe, mesh.Positions[index1], mesh.Positions[index2], thickness);
        }

        /// <summary>
        /// The box is built from an up vector and a side vector perpendicular to both the segment
        /// and up. (0,1,0) is used unless the segment runs within about 25.8° of it (|cosine| above
        /// 0.9), in which case (1,0,0) is used, so their cross product never comes close to zero
        /// length.
        /// </summary>
        public static void AddSegment(MeshGeometry3D mesh, Point3D point1, Point3D point2, double thickness)
        {
            // pick the up direction
            Vector3D up = new Vector3D(0, 1, 0);
            Vector3D dir = point2 - point1;
            dir.Normalize();
            if (Math.Abs(Vector3D.DotProduct(up, dir)) > 0.9) up = new Vector3D(1, 0, 0);

            // make the segment
            addSegment(mesh, point1, point2, up, thickness);
        }

        private static void addSegment(MeshGeometry3D mesh, Point3D point1, Point3D point2, Vector3D up, double thickness)
        {
            // get the direction vector for the segment
            Vector3D dir = point2 - point1;

            // get the scaled up vector
            Vector3D up_vector = scaleVector(up, thickness / 2);

            // get the sideways vector
            Vector3D side_vector = Vector3D.CrossProduct(dir, up_vector);
            side_vector.Normalize();
            // The side offset is a hundredth of the up offset, so the box spans thickness along up
            // and 0.01 × thickness sideways: a flat strip.
            side_vector = scaleVector(side_vector, 0.01 * thickness / 2);

            // find the corners of the segment's square cross section
            Point3D corner1 = point1 + up_vector + side_vector;
            // Corners 1 to 4 surround point1 and corners 5 to 8 surround point2 in the same
            // pattern, so corner k + 4 lies opposite corner k along the segment.
            Point3D corner2 = point1 - up_vector + side_vector;
            Point3D corner3 = point1 + up_vector - side_vector;
            Point3D corner4 = point1 - up_vector - side_vector;

            Point3D corner5 = point2 + up_vector + side_vector;
            Point3D corner6 = point2 - up_vector + side_vector;
            Point3D corner7 = point2 + up_vector - side_vector;
            Point3D corner8 = point2 - up_vector - side_vector;

            // add the triangles
            addTriangle(mesh, corner1, corner2, corner6);
            addTriangle(mesh, corner1, corner6, corner5);
            addTriangle(mesh, corner1, corner5, corner7);
            addTriangle(mesh, corner1, corner7, corner3);

            addTriangle(mesh, corner3, corner7, corner8);
            addTriangle(mesh, corner3, corner8, corner4);
            addTriangle(mesh, corner4, corner8, corner6);
            addTriangle(mesh, corner4, corner6, corner2);

            // End caps of two triangles each, at point1 and then at point2; with the eight side
            // triangles above, each segment adds twelve triangles.
            addTriangle(mesh, corner1, corner3, corner4);
            addTriangle(mesh, corner1, corner4, corner2);

            addTriangle(mesh, corner5, corner6, corner8);
            addTriangle(mesh, corner5, corner8, corner7);
        }

        // Add a triangle to the model.
        private static void addTriangle(MeshGeometry3D mesh, Point3D pt1, Point3D pt2, Point3D pt3)
        {
            // get the current number of points
            int num_points = mesh.Positions.Count;

            // Add the points.
            mesh.TriangleIndices.Add(num_points++);
            mesh.TriangleIndices.Add(num_points++);
            mesh.TriangleIndices.Add(num_points++);
            // Each triangle gets three new positions, so no positions are shared and each segment
            // adds 36. The indices come from the position count taken before the points are added.
            mesh.Positions.Add(pt1);
            mesh.Positions.Add(pt2);
            mesh.Positions.Add(pt3);
        }

        /// <summary>
        /// Same as up * scale, component by component.
        /// </summary>
        private static Vector3D scaleVector(Vector3D up, double scale)
        {
            return new Vector3D(up.X * scale, up.Y * scale, up.Z * scale);
        }
    }
}
