using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace TwoDTree.Double
{
    /// <summary>
    /// A 2-d tree (k-d tree with k = 2) over double coordinates, each point carrying a value.
    /// Points inserted are gathered and the tree is built balanced (median splits) at the next query,
    /// so points inserted in order (grid scans, GPS tracks) do not make it degenerate.
    /// </summary>
    public class TwoDTree<T>
    {
        private readonly object _lockObject = new object();
        private readonly List<TwoDTreeNode<T>> _nodes = new List<TwoDTreeNode<T>>();
        private TwoDTreeNode<T> _root;
        private volatile bool _needsBuild;

        public int NumberOfNodes => _nodes.Count;

        public void Insert(double x, double y, T value)
        {
            lock (_lockObject)
            {
                _nodes.Add(new TwoDTreeNode<T>(new Point(x, y), value));
                _needsBuild = true;
            }
        }

        /// <summary>The value of the point nearest to (x, y); the default value when the tree is empty.</summary>
        public T Nearest(double x, double y)
        {
            var node = NearestNode(x, y);
            return node == null ? default : node.Value;
        }

        /// <summary>The node nearest to (x, y); null when the tree is empty.</summary>
        public TwoDTreeNode<T> NearestNode(double x, double y)
        {
            var root = getRoot();
            if (root == null)
            {
                return null;
            }
            var best = root;
            var bestDistanceSquared = double.PositiveInfinity;
            nearest(root, x, y, 0, ref best, ref bestDistanceSquared);
            return best;
        }

        /// <summary>
        /// The nodes within <paramref name="radius"/> of (x, y), nearest first, each keyed by its squared distance.
        /// </summary>
        public List<KeyValuePair<double, TwoDTreeNode<T>>> RadialSearchSortedNodes(double x, double y, double radius,
            CancellationToken cancellationToken = default)
        {
            var result = new List<KeyValuePair<double, TwoDTreeNode<T>>>();
            var radiusSquared = radius * radius;
            var pending = new Stack<(TwoDTreeNode<T> node, int depth)>();
            var root = getRoot();
            if (root != null)
            {
                pending.Push((root, 0));
            }
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (node, depth) = pending.Pop();
                var distanceSquared = node.DistanceSquaredTo(x, y);
                if (distanceSquared <= radiusSquared)
                {
                    result.Add(new KeyValuePair<double, TwoDTreeNode<T>>(distanceSquared, node));
                }
                var offset = node.OffsetAlongSplit(x, y, depth);
                if (node.Left != null && offset - radius <= 0)
                {
                    pending.Push((node.Left, depth + 1));
                }
                if (node.Right != null && offset + radius >= 0)
                {
                    pending.Push((node.Right, depth + 1));
                }
            }
            result.Sort((a, b) => a.Key.CompareTo(b.Key));
            return result;
        }

        /// <summary>True when a point at exactly (x, y) is in the tree.</summary>
        public bool Search(double x, double y)
        {
            var found = false;
            visitExact(getRoot(), x, y, 0, node => found = true);
            return found;
        }

        /// <summary>Sets the value of the points at exactly (x, y).</summary>
        public void Update(double x, double y, T value)
        {
            visitExact(getRoot(), x, y, 0, node => node.Value = value);
        }

        private TwoDTreeNode<T> getRoot()
        {
            if (_needsBuild)
            {
                lock (_lockObject)
                {
                    if (_needsBuild)
                    {
                        var nodes = _nodes.ToArray();
                        _root = build(nodes, 0, nodes.Length, 0);
                        _needsBuild = false;
                    }
                }
            }
            return _root;
        }

        private static TwoDTreeNode<T> build(TwoDTreeNode<T>[] nodes, int start, int count, int depth)
        {
            if (count == 0)
            {
                return null;
            }
            Array.Sort(nodes, start, count, depth % 2 == 0 ? TwoDTreeNode<T>.ByX : TwoDTreeNode<T>.ByY);
            var median = start + count / 2;
            var node = nodes[median];
            node.Left = build(nodes, start, median - start, depth + 1);
            node.Right = build(nodes, median + 1, start + count - median - 1, depth + 1);
            return node;
        }

        private static void nearest(TwoDTreeNode<T> node, double x, double y, int depth,
            ref TwoDTreeNode<T> best, ref double bestDistanceSquared)
        {
            var distanceSquared = node.DistanceSquaredTo(x, y);
            if (distanceSquared < bestDistanceSquared)
            {
                best = node;
                bestDistanceSquared = distanceSquared;
            }
            var offset = node.OffsetAlongSplit(x, y, depth);
            var near = offset < 0 ? node.Left : node.Right;
            var far = offset < 0 ? node.Right : node.Left;
            if (near != null)
            {
                nearest(near, x, y, depth + 1, ref best, ref bestDistanceSquared);
            }
            if (far != null && offset * offset <= bestDistanceSquared)
            {
                nearest(far, x, y, depth + 1, ref best, ref bestDistanceSquared);
            }
        }

        private static void visitExact(TwoDTreeNode<T> node, double x, double y, int depth, Action<TwoDTreeNode<T>> action)
        {
            while (node != null)
            {
                if (node.Point.X == x && node.Point.Y == y)
                {
                    action(node);
                }
                var offset = node.OffsetAlongSplit(x, y, depth);
                if (offset == 0)
                {
                    // Points equal on the split coordinate may lie on either side.
                    visitExact(node.Left, x, y, depth + 1, action);
                    node = node.Right;
                }
                else
                {
                    node = offset < 0 ? node.Left : node.Right;
                }
                depth++;
            }
        }
    }

    public class TwoDTreeNode<T>
    {
        internal static readonly IComparer<TwoDTreeNode<T>> ByX = Comparer<TwoDTreeNode<T>>.Create((a, b) => a.Point.X.CompareTo(b.Point.X));
        internal static readonly IComparer<TwoDTreeNode<T>> ByY = Comparer<TwoDTreeNode<T>>.Create((a, b) => a.Point.Y.CompareTo(b.Point.Y));

        internal TwoDTreeNode(Point point, T value)
        {
            Point = point;
            Value = value;
        }

        public Point Point { get; }

        public T Value { get; set; }

        internal TwoDTreeNode<T> Left { get; set; }

        internal TwoDTreeNode<T> Right { get; set; }

        internal double DistanceSquaredTo(double x, double y)
        {
            var dx = Point.X - x;
            var dy = Point.Y - y;
            return dx * dx + dy * dy;
        }

        /// <summary>Signed distance of (x, y) from this node's splitting line at the given depth.</summary>
        internal double OffsetAlongSplit(double x, double y, int depth)
        {
            return depth % 2 == 0 ? x - Point.X : y - Point.Y;
        }
    }
}
