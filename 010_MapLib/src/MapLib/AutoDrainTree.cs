/*
 * Builds and edits a forest of binary trees of drainage paths. Each root ends at an outlet cell.
 * Each node holds a run of grid cells and matching UTM points, ordered from upstream toward the
 * junction with its parent. Insert picks a root that shares the path's last cell, or a nearby
 * crossing root when intersection detection is on, then follows matching logical children down the
 * path's tail. insertNewNode then splits the matched node where the path diverges and attaches the
 * rest as a child. Rebalance keeps the child with the most upstream cells on the Longer side.
 * ToDrainLine relies on that to chain main stems. Trees can be cloned with segment limiting,
 * smoothed breadth first, turned into DrainLines named by root number and leaf index, and mapped
 * back to nodes with FindLeaf.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;

namespace MapLib
{
    public class AutoDrainTree
    {
        /// <summary>
        /// Distance in UTM units between a path's end point and a root's end point, compared in
        /// squared form. The default 100 gives a squared limit of 10000. It is only read when
        /// UseIntersectionDectection is true.
        /// </summary>
        public int IntersectionRootNodeDistanceCheck { get; set; } = 100;
        /// <summary>
        /// Every entry is the top of its own tree and must have no Parent; Insert throws if one
        /// does.
        /// </summary>
        public List<AutoDrainTree.Node> Roots { get; internal set; } = new List<AutoDrainTree.Node>();
        




        /// <summary>
        /// When false, paths join existing nodes only through identical grid cells. When true,
        /// Insert and insert also accept geometric crossings found by PolyLineUtils.
        /// </summary>
        public bool UseIntersectionDectection { get; set; }

        /// <summary>
        /// Renumbers colliding roots once loading finishes, because node names and the names of
        /// drain lines built from them come from RootName.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialization(StreamingContext sender)
        {
            ValidateRootNames();
        }
        /// <summary>
        /// The first root always keeps its name. Each later root is checked against all others. On
        /// a clash it gets the current maximum plus one and is checked again; it is dropped from
        /// the work list only when it is unique. For example, names 1,1,2 become 1,3,2.
        /// </summary>
        public void ValidateRootNames()
        {
            var possiblyDuplicatedRoots = Roots.Skip(1).ToList();
            var element = possiblyDuplicatedRoots.FirstOrDefault();
            while (element != null)
            {
                if (Roots.Any(r => r != element && r.RootName == element.RootName))
                {
                    // Max plus one differs from every existing name, so the recheck of this
                    // element passes on the next loop.
                    element.RootName = Roots.Max(r => r.RootName) + 1;
                }
                else
                {
                    possiblyDuplicatedRoots.Remove(element);
                    element = possiblyDuplicatedRoots.FirstOrDefault();
                }
            }
        }
        /// <summary>
        /// Chains every root's depth-first node list in root order. Once more than 30000 nodes have
        /// been produced, it logs a telemetry error, shows a non-blocking message, and ends the
        /// sequence early. That count is treated as a sign of a cyclic link.
        /// </summary>
        public IEnumerable<AutoDrainTree.Node> Traverse()
        {
            int count = 0;
            foreach (var item in Roots.SelectMany(root => root.Traverse()))
            {
                if (++count > 30000)
                {
                    Telemetry.Error("Likely infinite recursion in AutoDrainTree.Traverse");
                    CommonLib.HelperCode.MessageBoxHelper.ShowNonblocking("It seems like there's an error. Could you send us an email with your project to support@mapsupport.example so we can fix it?");
                    yield break;
                }
                else
                {
                    yield return item;
                }
            }
        }
        /// <summary>
        /// Cells whose raster value is double.MaxValue are dropped first. Each remaining cell then
        /// becomes a UTM point with Z taken from the raster, so both lists stay index-aligned. If
        /// every cell is dropped, the other overload throws for the empty list.
        /// </summary>
        public AutoDrainTree.Node Insert(List<Point<int>> gridPoints, RasterStoreFast raster)
        {
            gridPoints = gridPoints.Where(point => raster[point.X, point.Y] != double.MaxValue).ToList();
            return Insert(gridPoints,
                gridPoints.Select(
                    point => new XYZPoint(RasterMorphs.GridPoint2UTM(raster, point.X, point.Y)) { Z = raster[point.X, point.Y] }));
        }
        /// <summary>
        /// Validates the inputs, then offers the path to the roots in list order. The first
        /// matching root receives it through insert. With no match, the path becomes a new root
        /// numbered Roots.Count + 1; with three roots that is 4. ValidateRootNames later settles
        /// any clash with renumbered roots. The result is the node that now holds the path's
        /// upstream end, or the new root.
        /// </summary>
        public AutoDrainTree.Node Insert(List<Point<int>> gridPoints, IEnumerable<XYZPoint> utmPoints)
        {
            ExceptionHelper.ThrowIfArgNull(gridPoints, nameof(gridPoints));
            ExceptionHelper.ThrowIfArgNull(utmPoints, nameof(utmPoints));
            if (gridPoints.Count == 0)
            {
                throw new ArgumentException(string.Format("No grid points passed in"), nameof(gridPoints));
            }
            // The counts must agree because insert and insertNewNode cut both sequences to the
            // same prefix length.
            if (utmPoints.Count() != gridPoints.Count)
            {
                throw new ArgumentException("gridPoints is a different length than $utmPoints");
            }
            AutoDrainTree.Node node = null;

            Debug.WriteLine($"Insert gridpoint [{string.Join(", ", gridPoints.Select(g => g.X.ToString()))}] into tree.");

            foreach (AutoDrainTree.Node node1 in Roots)
            {
                if (node1.Parent != null)
                {
                    throw new Exception("Somehow a root element has a parent.");
                }
                // && binds tighter than ||. A root matches when the path ends on the root's last
                // cell. With detection on, it also matches when both end points lie within the
                // distance limit and the path crosses the root's whole chain to its outlet.
                if (gridPoints.Last() == node1.GridPoints.Last() ||
                    UseIntersectionDectection && PolyLineUtils.DistanceBetweenSquared(utmPoints.Last(), node1.UTMPoints.Last()) < IntersectionRootNodeDistanceCheck * IntersectionRootNodeDistanceCheck && PolyLineUtils.IsIntersecting(gridPoints, node1.FullGridPoints))
                {
                    node = insert(node1, gridPoints, utmPoints);
                    break;
                }
            }

            if (node == null)
            {
                // The new root gets array copies of both inputs and has no children.
                node = Roots.AddR<AutoDrainTree.Node, AutoDrainTree.Node>(new AutoDrainTree.Node()
                {
                    GridPoints = gridPoints.ToArray(),
                    UTMPoints = utmPoints.ToArray(),
                    RootName = (uint)(Roots.Count + 1)
                });
            }

            return node;
        }

        /// <summary>
        /// Requires the path to end on this node's last cell; nodes with no cells are exempt. Each
        /// logical child's last cell is where it joins this node. If that cell appears in the path
        /// at index last, the path is cut to indexes 0..last, dropping the part this node already
        /// covers, and the search recurses into that child. For example, a 10-point path with the
        /// junction at index 6 recurses with 7 points. The first child that matches wins. When none
        /// matches, insertNewNode merges the path into this node.
        /// </summary>
        private AutoDrainTree.Node insert(AutoDrainTree.Node root, List<Point<int>> gridPoints, IEnumerable<XYZPoint> utmPoints)
        {
            if (root.GridPoints.Any() && gridPoints.Last() != root.GridPoints.Last())
            {
                throw new InvalidOperationException("Gridpoints were invalid");
            }

            foreach (AutoDrainTree.Node root1 in root.LogicalChildren)
            {
                int last;
                if (-1 == (last = gridPoints.IndexOf(root1.GridPoints.Last())))
                {
                    if (!UseIntersectionDectection)
                    {
                        continue;
                    }
                    // With detection on, a child that does not share its junction cell can still
                    // be followed. The point taken from PolyLineUtils.FindIntersection between the
                    // path and the child's own cells is located in the path and used as the cut
                    // index.
                    if (-1 == (last = gridPoints.IndexOf(PolyLineUtils.FindIntersection(gridPoints, root1.GridPoints).Item2.Item1)))
                    {
                        continue;
                    }
                }
                return insert(root1, gridPoints.Take(last + 1).ToList(), utmPoints.Take(last + 1).ToList());
            }

            
            // insertNewNode returns null only when its loop never decides, which happens when
            // either cell array is empty.
            return insertNewNode(root, gridPoints, utmPoints) ?? throw new Exception("Developer error: Apparently both nodes were identical. Not sure what to do here");
        }

        /// <summary>
        /// Walks both cell arrays backward from their shared last cell while they agree. If the
        /// path runs out first, it is already contained and this node is returned. If the node runs
        /// out first, the path extends further upstream than the node. On the first mismatch, the
        /// node is split there and the path's divergent head becomes a new sibling. For example,
        /// node [A,B,C,D] and path [X,Y,C,D] diverge at B/Y. The node becomes [C,D] with children
        /// [A,B] and [X,Y].
        /// </summary>
        private AutoDrainTree.Node insertNewNode(AutoDrainTree.Node root, List<Point<int>> gridPoints,
            IEnumerable<XYZPoint> utmPoints)
        {
            var gridIndex = gridPoints.Count - 1;
            var rootGridIndex = root.GridPoints.Length - 1;
            int index2 = 0;
            while (gridIndex >= 0 && rootGridIndex >= 0)
            {
                //If we're in the middle of a node, we need to split
                if (gridPoints[gridIndex] != root.GridPoints[rootGridIndex])
                {
                    // Scans the path's unmatched cells from the most upstream one for a cell that
                    // also appears earlier in the node. If the path rejoins the node, both indexes
                    // move to that shared cell. The split and the new node are then cut there, and
                    // path cells between the divergence and the rejoin point are not added.
                    var rootList = root.GridPoints.Take(rootGridIndex).ToList();
                    foreach (var onsectionpoint in gridPoints.Take(gridIndex))
                    {
                       var indexofcollision = rootList.IndexOf(onsectionpoint);
                        if(indexofcollision != -1)
                        {
                            gridIndex = gridPoints.IndexOf(onsectionpoint);
                            rootGridIndex = indexofcollision;
                            break;
                        }
                    }
                    // Cells 0..rootGridIndex, with the node's old children, move into a new child.
                    // The node keeps the shared downstream tail.
                    var nodesplit = SplitNode(root, rootGridIndex+1);

                    var newNode = new AutoDrainTree.Node()
                    {
                        GridPoints = gridPoints.Take(gridIndex + 1).ToArray(),
                        UTMPoints = utmPoints.Take(gridIndex + 1).ToArray(),
                    };

                    if (newNode.GridPoints.Length != 0)
                    {
                        root.AddChild(newNode);
                        
                    }

                    // Traverse returns a finished list, so merging here does not disturb the loop.
                    // Any node left with exactly one child absorbs it, so no chain of single-child
                    // nodes remains anywhere in the tree.
                    foreach(var node in Traverse())
                    {
                        if(node.Children.Count() == 1)
                        {
                            node.MergeNodes(node.Children.First());
                       }
                    }

                    return newNode;
                }
                else if (gridIndex == 0)
                {
                    // The whole path matched the node's tail, so nothing new is stored.
                    return root;
                }
                else if (rootGridIndex == 0)
                {
                    // A childless node can simply be lengthened to the whole path. A node with
                    // children is instead split at 0. That moves its children under an empty
                    // child, so the extra upstream cells, indexes 0..gridIndex-1, can be added as
                    // a second child. LogicalChildren looks through the empty node.
                    var result = root;
                    if(root.Longer == null && root.Shorter == null)
                    {
                        root.GridPoints = gridPoints.ToArray();
                        root.UTMPoints = utmPoints.ToArray();
                        root.Rebalance();
                    }
                    else
                    {                       
                        var parent = SplitNode(root, 0);
                        result = root.AddChild(new AutoDrainTree.Node()
                        {
                            GridPoints = gridPoints.Take(gridIndex).ToArray(),
                            UTMPoints = utmPoints.Take(gridIndex).ToArray()
                        });
                    }
                    return result;
                }
                else
                {
                    // Both cells matched; step one position upstream in each array.
                    --gridIndex;
                    --rootGridIndex;
                    ++index2;
                }
            }
            return null;
        }

        /// <summary>
        /// Cuts a node so that its first splitIndex cells, with its current children, form a new
        /// child. The node keeps the remaining cells and the same instance is returned. For
        /// example, splitting [A,B,C,D] at 2 gives [C,D] with child [A,B]. Splitting at 0 yields an
        /// empty child that only carries the old children. Valid indexes are 0..length.
        /// </summary>
        public static AutoDrainTree.Node SplitNode(AutoDrainTree.Node root, int splitIndex)
        {
            ExceptionHelper.ThrowIfArgNull(root, nameof(root));

            if (splitIndex == -1)
            {
                throw new Exception("Unable to find split point in new or existing nodes");
            }

            if (splitIndex > root.GridPoints.Length)
            {
                throw new Exception("SplitIndex is too big");
            }

            AutoDrainTree.Node newChild = new AutoDrainTree.Node()
            {
                GridPoints = root.GridPoints.Take(splitIndex).ToArray(),
                UTMPoints = root.UTMPoints.Take(splitIndex).ToArray()
            };

            // The children are re-parented onto the new child before this node's child slots are
            // cleared. That leaves this node with one free slot for the new child and one for a
            // later sibling.
            foreach (var child in root.Children)
            {
                newChild.AddChild(child);
            }

            root.GridPoints = root.GridPoints.Skip(splitIndex).ToArray();
            root.UTMPoints = root.UTMPoints.Skip(splitIndex).ToArray();
            root.Longer = null;
            root.Shorter = null;

            root.AddChild(newChild);

            return root;
        }

        /// <summary>
        /// Yields leaves root by root; within a root, Longer-side leaves come before Shorter-side
        /// ones. This is the same order Node.Name uses for leaf indexes.
        /// </summary>
        public IEnumerable<AutoDrainTree.Node> GetLeafNodes()
        {
            for (var i = 0; i < Roots.Count; i++)
            {
                foreach (var leaf in Roots[i].LeafNodes())
                {
                    yield return leaf;
                }
            }
        }

        /// <summary>
        /// Removing a root drops its whole tree. For any other node, it is cleared from its
        /// parent's slot, and a remaining sibling is merged into the parent. That keeps the parent
        /// from holding a single child. Any node that is not the parent's Shorter child is treated
        /// as the Longer one.
        /// </summary>
        public void RemoveNode(AutoDrainTree.Node leaf)
        {
            if (leaf.IsRoot)
            {
                Roots.Remove(leaf);
                return;
            }
            var parent = leaf.Parent;
            if (leaf == parent.Shorter)
            {
                parent.Shorter = null;
                if (parent.Longer != null)
                {
                    parent.MergeNodes(parent.Longer);
                }
            }
            else
            {
                parent.Longer = null;
                if (parent.Shorter != null)
                {
                    parent.MergeNodes(parent.Shorter);
                }
            }
        }

        /// <summary>
        /// A cellWidth of zero or less gives a plain deep copy. Otherwise each cloned node's UTM
        /// segments are limited to the cell diagonal. For example, a width of 2 gives about 2.83.
        /// </summary>
        public AutoDrainTree Clone(double cellWidth = -1)
        {
            List<AutoDrainTree.Node> list;
            if (cellWidth <= 0.0)
            {
                list = Roots.Select(r=>r.Clone()).ToList();
            }
            else
            {
                double pixelDiagonalSize = Math.Sqrt(2.0) * cellWidth;
                list = Roots.Select(r => r.Clone(pixelDiagonalSize)).ToList();
            }
            AutoDrainTree autoDrainTree = new AutoDrainTree();
            autoDrainTree.Roots.AddAll(list);
            return autoDrainTree;
        }

        /// <summary>
        /// Processes nodes breadth first from the roots. For each node, a trend direction is built
        /// from the reversed start direction of its own points plus the end direction of each
        /// logical child, converted to degrees. That trend is passed to the children as their
        /// parentTrend. The lookahead point count is the fraction times the node's point count; 0.5
        /// with 40 points gives 20. Parents are smoothed before their children, so a child reads
        /// its parent's already smoothed points.
        /// </summary>
        private void smoothPaths(double smoothingStrength, double trendLookaheadPathFraction = 0.5)
        {
            Vector startVectorNormalized(XYZPoint[] path, int steps)
            {
                Vector result = PolyLineUtils.EstimateStartingStepSize(path, steps);
                // A zero vector is returned as is rather than normalized, since dividing by its
                // zero length would produce NaN components.
                if (result.X != 0 || result.Y != 0)
                {
                    result.Normalize();
                }
                return result;
            }

            Vector endVectorNormalized(XYZPoint[] path, int steps)
            {
                Vector result = PolyLineUtils.EstimateStartingStepSize(path, steps, true);
                if (result.X != 0 || result.Y != 0)
                {
                    result.Normalize();
                }
                return result;
            }

            //We do a breath first search because we want children to factor in into the paths of the parents
            var toProcess = new Queue<(double? parentTrend, AutoDrainTree.Node node)>();
            Roots.ForEach(root => toProcess.Enqueue((null, root)));

            while (toProcess.Count> 0)
            {
                var (parentTrend, node) = toProcess.Dequeue();
                var logicalChildren = node.LogicalChildren;
                var trendLookaheadPointCount = (int)(trendLookaheadPathFraction * node.UTMPoints.Count());
                // Negating the start vector turns it to face the same way as the children's end
                // vectors, which arrive at this node's start.
                Vector vector = -startVectorNormalized(node.UTMPoints, trendLookaheadPointCount);
                foreach (var childNode in logicalChildren)
                {
                    vector += endVectorNormalized(childNode.UTMPoints, (int)(trendLookaheadPathFraction * childNode.UTMPoints.Count()));
                }

                double trend = vector.ToDegrees();

                foreach (var childNode in logicalChildren)
                {
                    toProcess.Enqueue((trend, childNode));
                }

                var parentPath = node.Parent?.FullUTMPoints;

                if (parentPath == null || !parentPath.Any())
                {
                    var utmPoints = node.UTMPoints.ToList().SmoothPointsTwoDirectional(smoothingStrength, trend+180, parentTrend, trendLookaheadPointCount);
                    node.UTMPoints = utmPoints.ToArray();
                }
                else
                {
                    //Append the last point from the parents to the current right now to fill the gap

                    var overlappingPath = node.UTMPoints.Append(parentPath.First()).ToList()
                        .SmoothPointsTwoDirectional(smoothingStrength, trend+180, parentTrend, trendLookaheadPointCount);
                    // The junction point was appended only so smoothing carries across the gap.
                    // Taking the original count drops it again, so the node keeps its own point
                    // count.
                    node.UTMPoints = overlappingPath.Take(node.UTMPoints.Length).ToArray();

                }
            }

        }

        public IEnumerable<DrainLine> ToSmoothedDrainLines(double smoothingStrength, double cellWidth = 2.0)
        {
            // ToList makes the lazy toDrainLines run once, including its renumbering and sorting
            // of the clone's roots.
            return ToSmoothedTree(smoothingStrength, cellWidth).toDrainLines().ToList();
        }

        /// <summary>
        /// Clone the existing AutoDrainTree and apply smoothing.
        /// </summary>
        /// <param name="smoothingStrength"></param>
        /// <param name="cellWidth"></param>
        /// <returns></returns>
        public AutoDrainTree ToSmoothedTree(double smoothingStrength, double cellWidth = 2.0)
        {
            // Negative widths become 0 so Clone skips segment limiting. smoothingStrength is also
            // reused below as the lookahead fraction.
            cellWidth = cellWidth <= 0.0 ? 0.0 : cellWidth;
            AutoDrainTree autoDrainTree = this.Clone(cellWidth);
            // Roots are sorted by number before smoothing. Subtracting uints wraps, and the int
            // cast restores a negative result for small gaps, so 2 minus 5 gives -3.
            autoDrainTree.Roots.Sort((a, b) => (int)(a.RootName - b.RootName));
            double trendLookaheadPathFraction = smoothingStrength;
            autoDrainTree.smoothPaths(smoothingStrength, trendLookaheadPathFraction);
            ValidateRootNames();
            return autoDrainTree;
        }

        /// <summary>
        /// Drops Z from each 3D path, keeping the same order and count.
        /// </summary>
        public IEnumerable<List<System.Windows.Point>> ToPaths()
        {
            foreach (var item in this.ToPaths3D())
            {
                yield return item.To2dPoints().ToList();
            }
        }
        /// <summary>
        /// Renumbers duplicate roots first, then walks each root depth first. A non-root node's
        /// points get its parent's first point appended, so each segment reaches the junction it
        /// drains into. A root's array is yielded as is.
        /// </summary>
        public IEnumerable<IList<XYZPoint>> ToPaths3D()
        {
            ValidateRootNames();
            for (var i = 0; i < Roots.Count; i++)
            {
                foreach (var drainLine in Roots[i].Traverse())
                {
                    if(!drainLine.IsRoot)
                    {
                        yield return drainLine.UTMPoints.Concat(drainLine.Parent.UTMPoints.Take(1)).ToArray();
                    }
                    else
                    {
                        yield return drainLine.UTMPoints;
                    }                    
                }
            }
        }

        /// <summary>
        /// Renumbers, then sorts this tree's own Roots list in place by number. Within each root,
        /// leaves come in leaf-index order, so the emitted names run 1-1, 1-2, and so on. A root
        /// with at most one point yields null from ToDrainLine and is skipped.
        /// </summary>
        private IEnumerable<DrainLine> toDrainLines()
        {
            ValidateRootNames();
            Roots.Sort((a, b) => (int)(a.RootName - b.RootName));
            for (var i = 0; i < Roots.Count; i++)
            {
                foreach (var leaf in Roots[i].LeafNodes().OrderBy(l => l.Name.Item2))
                {
                    if (leaf.UTMPoints.Length == 0)
                    {
                        throw new InvalidOperationException("Somehow have a leaf node with zero items. This shouldn't be possible");
                    }
                    var drainLine = leaf.ToDrainLine();
                    if (drainLine != null)
                    {
                        yield return drainLine;
                    }
                }
            }
        }
       
        /// <summary>
        /// Null and empty paths are skipped. The rest are grouped by their last cell, so each group
        /// shares an outlet. Each group builds its own tree in parallel, and all resulting roots
        /// are added under the lock. Every group's tree numbers its roots from 1, so the merged
        /// list holds duplicate names until ValidateRootNames runs. Progress is count * 100 /
        /// total, taken over all input paths. It is reported only when that whole percentage rises.
        /// Cancellation is checked after each insert.
        /// </summary>
        public void InsertMany(IEnumerable<List<Point<int>>> paths, RasterStoreFast raster, ProgressChangedEventHandler ReportProgress = null, CancellationToken cancellationToken = default)
        {
            ExceptionHelper.ThrowIfArgNull(paths, nameof(paths));
            ExceptionHelper.ThrowIfArgNull(raster, nameof(raster));
            var lockOb = new object();
            var total = paths.Count();
            var count = 0;
            var progress = 0;
            var currentProgress = 0;
            // The per-group trees use default settings, so intersection detection is off inside
            // them. Paths in different groups are never joined.
            Parallel.ForEach(paths.Where(p => p != null && p.Any()).GroupBy(o => o.Last()).ToList(), watershedPaths => {
                var tree = new AutoDrainTree();

                foreach(var path in watershedPaths)
                {
                    tree.Insert(path, raster);
                    cancellationToken.ThrowIfCancellationRequested();
                    Interlocked.Increment(ref count);
                    lock (lockOb)
                    {
                        currentProgress = count * 100 / total;
                        if (currentProgress > progress)
                        {
                            ReportProgress.Report(progress = currentProgress);
                        }
                    }
                }
                lock(lockOb)
                {
                    Roots.AddRange(tree.Roots);
                }
            });
        }


        /// <summary>
        /// Returns null when the drain has no link. Otherwise it first looks for the root whose
        /// number matches WatershedId, then that root's leaf whose index matches PathId. If either
        /// is absent, it falls back to any leaf whose first UTM point equals the drain's first
        /// point.
        /// </summary>
        public AutoDrainTree.Node FindLeaf(DrainLine selectedDrain)
        {
            
            var ids = selectedDrain.AutoDrainLink;
            if(ids == null)
            {
                return null;
            }

            var root = Roots.FirstOrDefault(r => r.Name.Item1 == ids.WatershedId);
            if(root != null)
            {
                var leaf = root.LeafNodes().FirstOrDefault(l=>l.Name.Item2 == ids.PathId);

                if(leaf != null)
                {
                    return leaf;
                }
            }

            foreach (var item in GetLeafNodes())
            {
                if (item.UTMPoints.FirstOrDefault() == selectedDrain.Points.FirstOrDefault())
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// One binary tree node. Longer holds the child with the most upstream grid cells, Shorter
        /// the other. Points are stored from upstream toward the junction with Parent.
        /// </summary>
        [Serializable]
        public class Node
        {
            /// <summary>
            /// _length caches Length and is cleared whenever points or the parent change. _name
            /// holds an assigned (root, leaf) pair copied by Clone and MergeNodes.
            /// </summary>
            private uint _rootName;
            private double? _length;
            private Node _shorter;
            private XYZPoint[] _uTMPoints;
            private Node _parent;
            private Node _longer;
            /// <summary>
            /// Only a root's stored value counts; every descendant reads its root's number. A root
            /// with no number yet stores and returns 1 on first read. Setting the value clears
            /// _name.
            /// </summary>
            public uint RootName
            {
                get
                {
                    if (IsRoot)
                    {
                        if (_rootName != 0)
                        {
                            return _rootName;
                        }
                        else
                        {
                            return _rootName = 1;
                        }
                    }
                    return Parent.RootName;
                }
                set
                {
                    _rootName = value;
                    _name = default;
                }
            }
            public bool IsRoot => Parent == null;
            private bool _isShorter => Parent != null && Parent.Shorter == this;
            private bool _isLonger => Parent != null && Parent.Shorter == this;
            /// <summary>
            /// Computed on every read: a root gives (RootName, 1). Any other node finds its root
            /// and gives its 1-based position among that root's leaves, or 0 for a node that is not
            /// a leaf. Each read enumerates every leaf of the tree.
            /// </summary>
            public (uint, uint) Name
            {
                get
                {
                    if (IsRoot)
                    {
                        return (RootName, 1);
                    }
                    var root = Parent;
                    while (root.Parent != null)
                    {
                        root = root.Parent;
                    }
                    var index = root.LeafNodes().ToList().IndexOf(this);
                    if (index != -1)
                    {
                       return (
                            RootName,
                            (uint)index + 1
                        );
                    }
                    return (RootName, 0);
                }
                set => (_name, RootName) = (value, value.Item1);
            }
            private (uint, uint) _name { get; set; } = (0, 0);

            public Point<int>[] GridPoints { get; set; }

            /// <summary>
            /// Replacing the array clears the cached length so Length recomputes from the new
            /// points.
            /// </summary>
            public XYZPoint[] UTMPoints
            {
                get
                {
                    return _uTMPoints;
                }
                set
                {
                    _uTMPoints = value;
                    foreach (var item in this.Traverse())
                    {
                        _length = null;
                    }
                }
            }

            /// <summary>
            /// Lazily chains this node's cells with each ancestor's in turn. The result is the full
            /// route from this node's upstream start to the outlet.
            /// </summary>
            public IEnumerable<Point<int>> FullGridPoints
            {
                get
                {
                    if (Parent != null)
                    {
                        return GridPoints.Concat(this.Parent.FullGridPoints);
                    }

                    return GridPoints;
                }
            }

            public IEnumerable<XYZPoint> FullUTMPoints
            {
                get
                {
                    if (Parent != null)
                    {
                        return UTMPoints.Concat(Parent.FullUTMPoints);
                    }

                    return UTMPoints;
                }
            }

            /// <summary>
            /// The length of the current DrainLine (AKA the path in AutoDrainTree). This is used to determine which path is "downstream" of another
            /// </summary>
            public double DrainLineLength => Length + (Parent?.Longer == this ? Parent?.DrainLineLength ?? 0 : 0);

            /// <summary>
            /// The maximum number of grid points that are between this and the root. This is used for rebalancing the tree.
            /// </summary>
            public int MaxCountUpstream => GridPoints.Length + (Longer?.MaxCountUpstream ?? 0);

            /// <summary>
            /// The distance from the start of the current path to the end.
            /// </summary>
            public double Length => _length ??= PolyLineUtils.LengthOfPolyline(UTMPoints);

            /// <summary>
            /// Rejects making the node its own child. The incoming child gets this node as Parent
            /// and loses its cached length. A child being replaced is not changed.
            /// </summary>
            public Node Longer
            {
                get { return _longer; }
                set
                {
                    if (value == this)
                    {
                        throw new InvalidOperationException("Trying to set child as it's own parent");
                    }
                    
                    value?.resetParentDependencies(this);
                    _longer = value;
                }
            }

            /// <summary>
            /// Called by the child slots so a moved node's Parent and cached length stay consistent
            /// with its new position.
            /// </summary>
            private void resetParentDependencies(Node parent)
            {
                _length = null;
                Parent = parent;
            }

            public Node Shorter
            {
                get { return _shorter; }
                set 
                { 
                    if(value == this)
                    {
                        throw new InvalidOperationException("Trying to set child as it's own parent");
                    }

                    value?.resetParentDependencies(this);
                    _shorter = value;
                }
            }

            /// <summary>
            /// Longer comes first whenever both are set.
            /// </summary>
            public IEnumerable<Node> Children => new[] { Longer, Shorter }.Where(n => n != null);

            /// <summary>
            /// Children with no grid cells, such as the empty node left by SplitNode at 0, are
            /// looked through. Their own logical children are yielded in their place, recursively.
            /// </summary>
            public IEnumerable<Node> LogicalChildren
            {
                get
                {
                    foreach (var child in this.Children)
                    {
                        if (!child.GridPoints.Any())
                        {
                            foreach (var grandChild in child.LogicalChildren)
                            {
                                yield return grandChild;
                            }
                        }
                        else
                        {
                            yield return child;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns true if this node has less than two children.
            /// </summary>
            public bool CanHaveMoreChildren => (Longer is null || Shorter is null);

            /// <summary>
            /// XML serialization skips this back reference. The setter also points both children
            /// back at this node and clears their cached lengths.
            /// </summary>
            [XmlIgnore]
            public Node Parent
            {
                get
                {
                    return _parent;
                }
                set
                {
                    _parent = value;
                    Shorter?.resetParentDependencies(this);
                    Longer?.resetParentDependencies(this);
                }
            }

            /// <summary>
            /// Counts ancestors, so a root has depth 0.
            /// </summary>
            public uint Depth
            {
                get
                {
                    uint result = 0;
                    Node node = Parent;
                    while (node != null)
                    {
                        result++;
                        node = node.Parent;
                    }
                    return result;
                }
            }

            /// <summary>
            /// Deeply clone the current node, with only the ability to set the maxSegmentDistance at the beginning
            /// </summary>
            /// <param name="maxSegmentDistance">The max distance between two points in UTMPoints</param>
            /// <returns></returns>
            public Node Clone(double maxSegmentDistance = 0)
            {
                // Children are cloned recursively with the same limit. Their setters re-parent the
                // copies onto the result, while the top clone keeps the original's Parent
                // reference. Grid arrays are shared by reference. _length is assigned after
                // UTMPoints, so the cache survives unless segment limiting replaces the points
                // below.
                Node result = new Node()
                {
                    RootName = RootName,
                    Parent = Parent,
                    Longer = Longer?.Clone(maxSegmentDistance),
                    Shorter = Shorter?.Clone(maxSegmentDistance),
                    GridPoints = GridPoints,
                    UTMPoints = UTMPoints,
                    _length = _length,
                    _name = _name
                };

                if (maxSegmentDistance > 0)
                {
                    result.UTMPoints = UTMPoints.LimitSegmentLength(maxSegmentDistance).ToArray();
                }
                return result;
            }

            /// <summary>
            /// Move ALL the child nodes from child to this. Useful for compressing the tree
            /// </summary>
            /// <param name="child"></param>
            public void MergeNodes(Node child)
            {
                // Absorbs a direct child: this node's cells become the child's cells followed by
                // its own, taken from the child's full chain. For example, child [A,B] and this
                // [C,D] give [A,B,C,D]. The child is then removed from its slot and its children
                // are re-added here. This node also takes the child's stored name.
                Node parent = this;
                if (child == null)
                {
                    return;
                }

                // It throws only when both nodes already have two children.
                if (!parent.CanHaveMoreChildren && !child.CanHaveMoreChildren)
                {
                    throw new ArgumentException("Unable to merge nodes as everyone's children are full");
                }
                if (parent == child)
                {
                    throw new InvalidOperationException("Trying to set child as it's own parent");
                }
                
                var childLength = child.GridPoints.Length + parent.GridPoints.Length;

                parent.GridPoints = child.FullGridPoints.Take(childLength).ToArray();
                parent.UTMPoints = child.FullUTMPoints.Take(childLength).ToArray();

                if (parent.Longer == child)
                {
                    parent.Longer = null;
                }
                else if (parent.Shorter == child)
                {
                    parent.Shorter = null;
                }

                foreach (var c in child.Children)
                {
                    parent.AddChild(c);
                }
                parent._name = child._name;
            }

            /// <summary>
            /// Used to not conflict with "Root" in AutoDrain tree that means the element hasn't been assigned to a water body. This returns the json root, AKA the original user drawn drainline
            /// </summary>
            private Node _rootNode
            {
                get
                {
                    Node node = this;
                    while (!node.IsRoot)
                    {
                        node = node.Parent;
                    }
                    return node;
                }
            }
            public override string ToString()
            {
                return this.Name.ToString() + $" Depth:{Depth.ToString()}";
            }
            /// <summary>
            /// The duplicate check scans the whole tree from its root before the null check, so a
            /// null argument passes through and is returned. Longer is filled first, then Shorter.
            /// Rebalance then restores the ordering up to the root.
            /// </summary>
            public Node AddChild(Node child)
            {

                if (this._rootNode.Traverse().Contains(child))
                {
                    throw new InvalidOperationException("Trying to add a duplicate node to the tree");
                }

                if (child == null)
                {
                    return child;
                }
                if (!CanHaveMoreChildren)
                {
                    throw new InvalidOperationException("Can't add another child to node as it's full");
                }
                child.Parent = this;
                if (Longer == null)
                {
                    Longer = child;
                }
                else
                {
                    Shorter = child;
                }
                Rebalance();

                return child;
            }

            /// <summary>
            /// Move all the nodes up the stack so that the tallest child is always on the Longer side
            /// </summary>
            public void Rebalance()
            {
                // Walks from this node up to its root. At every node with two children, it swaps
                // them when Shorter has more cells along its longest Longer chain. For example,
                // Longer at 3 and Shorter at 5 swap. Ties stay put, and the setters re-parent both
                // children.
                for (Node r = this; r != null; r = r.Parent)
                {
                    if (r.Longer != null && r.Shorter != null)
                    {
                        var l = r.Longer.MaxCountUpstream;
                        var s = r.Shorter.MaxCountUpstream;

                        if (l < s)
                        {
                            var o = r.Shorter;
                            var t = r.Longer;
                            r.Shorter = t;
                            r.Longer = o;

                            
                        }
                    }
                }
            }

            /// <summary>
            /// Do a depth first traverse of the current node
            /// </summary>
            /// <returns></returns>
            public IEnumerable<Node> Traverse()
            {
                // Iterative depth-first walk with an explicit stack. Longer is pushed before
                // Shorter, so the Shorter branch is visited first. The list is fully built before
                // it returns, so callers may change the tree while looping over it.
                var visited = new List<Node> { };
                var storage = new Stack<Node>();
                storage.Push(this);

                while (storage.Count > 0)
                {
                    var node = storage.Pop();
                    visited.Add(node);
                    foreach (var childNode in node.Children)
                    {
                        storage.Push(childNode);
                    }

                }
                return visited;
            }

            /// <summary>
            /// A Shorter child's line is its own points plus one point from its parent, with at
            /// least two points taken from the chain. Any other node extends through each ancestor
            /// for which it or its chain is the Longer child. The line stops one point into the
            /// first ancestor reached as a Shorter branch. The drain is named and linked by root
            /// number and leaf index.
            /// </summary>
            internal DrainLine ToDrainLine()
            {

                List<XYZPoint> allPoints;

                if (Parent != null && Parent.Shorter == this)
                {
                    allPoints = FullUTMPoints.Take(Math.Max(2, UTMPoints.Length + 1)).ToList();
                }
                else
                {
                    allPoints = new List<XYZPoint>(UTMPoints);

                    var child = this;
                    var parent = Parent;

                    while (parent != null && parent.Longer == child)
                    {
                        allPoints.AddRange(parent.UTMPoints);
                        child = parent;
                        parent = child.Parent;
                    }
                    if (parent != null)
                    {
                        allPoints.Add(parent.FullUTMPoints.First());
                    }

                    // A lone root with at most one point has no line, so null is returned here
                    // rather than reaching the exception below.
                    if (this.IsRoot && allPoints.Count <= 1)
                    {
                        //Child of tree has no path
                        return null;
                    }

                }

                if (allPoints.Count >= 2)
                {
                    return new DrainLine
                    {
                        RealPoints = allPoints,
                        DrainProfile = null,
                        CreateMethod = DrainCreateMethod.BestFit,
                        Name = string.Format("{0}-{1}", Name.Item1, Name.Item2),
                        AutoDrainLink = new AutoDrainLink((int)Name.Item1, (int)Name.Item2)
                    };
                }
                else
                {
                    throw new InvalidOperationException("Drainline must have more than 2 points!");
                }
            }

            /// <summary>
            /// Recursive and lazy: a childless node is its own leaf. Otherwise Longer-side leaves
            /// are yielded before Shorter-side ones, and that order defines every leaf's index in
            /// Name.
            /// </summary>
            public IEnumerable<Node> LeafNodes()
            {
                
                if (!this.Children.Any())
                {
                    yield return this;
                    yield break;
                }

                foreach (var child in this.Children)
                {
                    foreach (var item in child.LeafNodes())
                    {
                        yield return item;
                    }
                }
            }

            /// <summary>
            /// Rebuilds the children's back references after deserialization, which also clears
            /// their cached lengths.
            /// </summary>
            [OnDeserialized] public void OnDeserialization(StreamingContext sender)
            {
                if (Shorter != null)
                {
                    Shorter.Parent = this;
                }
                if (Longer != null)
                {
                    Longer.Parent = this;
                }
            }           
            /// <summary>
            /// Throws unless the node is a current child. Clears its slot, then merges the
            /// remaining sibling into this node; merging a null sibling does nothing. Finally it
            /// cuts the removed node's back reference.
            /// </summary>
            public void RemoveChild(Node child)
            {
                if (!Children.Contains(child))
                {
                    throw new NotSupportedException("Child doesn't belong to parent");
                }

                if (Longer == child)
                {
                    Longer = null;
                    MergeNodes(Shorter);
                }
                else
                {
                    Shorter = null;
                    MergeNodes(Longer);
                }
                child.Parent = null;
            }
        }



        
    }

}
