/*
 * Builds a path of 3D points, keeping a parallel 2D projection and running minimum and maximum
 * bounds on X, Y and Z. Add widens the bounds by comparison alone. RemoveAt rescans the remaining
 * points only for bounds the removed point sat on. Both lists are exposed as mutable, so they stay
 * index-aligned and the bounds stay correct only when changes go through Add and RemoveAt.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MapLib
{
    public class TerracePath
    {
        private readonly List<Point> _path2D;

        public TerracePath(XYZPoint initialPoint)
        {
            // A path is never empty at creation, and every bound starts at the initial point.
            this.Path = new List<XYZPoint>() { initialPoint };

            this._path2D = new List<Point>() { new Point(initialPoint.X, initialPoint.Y) };

            this.MinX = initialPoint.X;
            this.MaxX = initialPoint.X;
            this.MinY = initialPoint.Y;
            this.MaxY = initialPoint.Y;
            this.MinZ = initialPoint.Z;
            this.MaxZ = initialPoint.Z;
        }

        public List<XYZPoint> Path { get; }
        public List<Point> Path2D { get { return _path2D; } }

        public int Count { get { return Path.Count; } }

        public void Add(XYZPoint point)
        {
            Path.Add(point);
            Path2D.Add(new Point(point.X, point.Y));
            if (point.X > this.MaxX) { this.MaxX = point.X; }
            if (point.Y > this.MaxY) { this.MaxY = point.Y; }
            if (point.Z > this.MaxZ) { this.MaxZ = point.Z; }
            if (point.X < this.MinX) { this.MinX = point.X; }
            if (point.Y < this.MinY) { this.MinY = point.Y; }
            if (point.Z < this.MinZ) { this.MinZ = point.Z; }
        }

        public void RemoveAt(int index)
        {
            var point = this.Path[index];
            this.Path.RemoveAt(index);
            this.Path2D.RemoveAt(index);
            // A bound is rescanned only when the removed point held it. For example, removing the
            // X=5 point from X values 1, 5, 3 resets MaxX to 3. At least one point must remain,
            // because Min and Max throw on an empty list.
            if (point.X == MinX) { this.MinX = Path.Min(p => p.X); }
            if (point.X == MaxX) { this.MaxX = Path.Max(p => p.X); }
            if (point.Y == MinY) { this.MinY = Path.Min(p => p.Y); }
            if (point.Y == MaxY) { this.MaxY = Path.Max(p => p.Y); }
            if (point.Z == MinZ) { this.MinZ = Path.Min(p => p.Z); }
            if (point.Z == MaxZ) { this.MaxZ = Path.Max(p => p.Z); }
        }

        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }
        public double MinZ { get; private set; }
        public double MaxZ { get; private set; }
    }
}
