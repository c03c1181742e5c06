using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;

namespace CommonLib.Comms
{
    /// <summary>
    /// The ground the tractor has just driven over, as recent tractor GPS points, so an implement behind it can be held
    /// relative to that ground. Sampled heights are given at the implement's receiver (tractor height + offset).
    /// </summary>
    public class SurveyQueue
    {
        private readonly double _minimumSpacing;
        private readonly double _maximumDistance;
        private readonly int _capacity;
        private readonly List<Point3D> _points = new List<Point3D>();

        /// <param name="minimumSpacing">A point closer than this (m) to the last one is not added.</param>
        /// <param name="maximumDistance">A sample further than this (m) from every point has no height.</param>
        /// <param name="capacity">The number of points kept.</param>
        public SurveyQueue(double minimumSpacing, double maximumDistance, int capacity)
        {
            _minimumSpacing = minimumSpacing;
            _maximumDistance = maximumDistance;
            _capacity = capacity;
        }

        /// <summary>
        /// Height of the implement's receiver above the tractor's receiver when both stand on the same ground (m).
        /// </summary>
        public double TractorToImplementOffset { get; set; }

        /// <summary>
        /// Clearance (m) added to a target over ground the implement should not work.
        /// </summary>
        public double InactiveClearance { get; set; }

        public void Add(XYZPoint point)
        {
            lock (_points)
            {
                var p = new Point3D(point.X, point.Y, point.Z);
                if (_points.Count > 0 && (_points[_points.Count - 1].ToPoint() - p.ToPoint()).Length < _minimumSpacing)
                    return;
                _points.Add(p);
                if (_points.Count > _capacity)
                    _points.RemoveAt(0);
            }
        }

        /// <summary>
        /// The height at the implement's receiver over the nearest of the last <paramref name="recentCount"/> points;
        /// NaN when none is within the maximum distance.
        /// </summary>
        public double SampleNearest(Point point, int recentCount)
        {
            lock (_points)
            {
                var z = _points.Skip(Math.Max(0, _points.Count - recentCount))
                    .Where(p => (p.ToPoint() - point).Length <= _maximumDistance)
                    .OrderBy(p => (p.ToPoint() - point).Length)
                    .Select(p => (double?)p.Z)
                    .FirstOrDefault();
                return z.HasValue ? z.Value + TractorToImplementOffset : double.NaN;
            }
        }
    }
}
