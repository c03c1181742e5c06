using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// Traces terraces across a surface: from a terrace's start on its set's start line (A-B) it steps
    /// SampleDistance at a time, each step falling (or rising) the set's slope, into a <see cref="TerracePath"/>,
    /// and stops at the surface's edge, on ground too flat, on a loop, at a stop line, where it meets a
    /// terrace traced before it or where it crosses back over the A-B line.
    /// </summary>
    internal static class TerraceTracer
    {
        private const double MaxTurnDegrees = 80;
        private const double TurnStepDegrees = 2;
        private const int MaxSteps = 10000;

        /// <summary>Traces <paramref name="terrace"/> of <paramref name="set"/> into its PathLeft and PathRight; adds the traced halves to <paramref name="traced"/>.</summary>
        internal static void Trace(TerraceSet set, Terrace terrace, RasterStoreFast surface, IEnumerable<IList<Point>> stopLines, List<IList<Point>> traced)
        {
            var leftReason = ContourStopReason.None;
            var rightReason = ContourStopReason.None;
            var left = new List<XYZPoint>();
            var right = new List<XYZPoint>();
            var along = default(Vector);
            var start = surface != null && set.SampleDistance > 0 && set.StartLine?.Count >= 2 ? startOnLine(set, surface, terrace.StartDistance, out along, out leftReason) : null;
            if (start == null)
            {
                rightReason = leftReason;
            }
            else
            {
                leftReason = ContourStopReason.None;
                var toLeft = new Vector(-along.Y, along.X);
                // The set's terraces fall towards the side left of an uphill start line, so GetPath gives each from its high end down.
                var leftRise = (set.IsUphill ? -1 : 1) * set.SlopePercent / 100 * set.SampleDistance;
                var rightRise = (set.ReverseRightGrade ? 1 : -1) * leftRise;
                left.Add(start);
                right.Add(start);
                if (terrace.Direction != Handedness.RIGHT)
                {
                    left = tracePath(set, surface, start, toLeft, leftRise, stopLines, traced, new List<Point>(), out leftReason);
                }
                if (terrace.Direction != Handedness.LEFT)
                {
                    right = tracePath(set, surface, start, -toLeft, rightRise, stopLines, traced, left.Select(p => p.ToPoint()).ToList(), out rightReason);
                }
                traced.Add(left.Select(p => p.ToPoint()).ToList());
                traced.Add(right.Select(p => p.ToPoint()).ToList());
            }
            terrace.PathLeft = left;
            terrace.PathRight = right;
            terrace.LeftStopReason = leftReason;
            terrace.RightStopReason = rightReason;
        }

        /// <summary>
        /// The terrace's start on the start line: <paramref name="startDistance"/> along it (horizontal steps), or the first
        /// point that far above or below A (vertical steps); null beyond B or off the surface.
        /// </summary>
        private static XYZPoint startOnLine(TerraceSet set, RasterStoreFast surface, double startDistance, out Vector along, out ContourStopReason reason)
        {
            var line = set.StartLine;
            along = default;
            reason = ContourStopReason.BeyondABLine;
            var length = PolyLineUtils.Length(line);
            var distance = set.HorizontalStartingSteps ? startDistance : double.NaN;
            if (!set.HorizontalStartingSteps && surface.GetElevation(line[0]) is double elevationA)
            {
                var increment = surface.CellWidth / 4;
                var previousRise = 0.0;
                for (var d = increment; d <= length + increment / 2 && double.IsNaN(distance); d += increment)
                {
                    if (surface.GetElevation(PolyLineUtils.PointAtDistanceAlongLine(line, d)) is double z)
                    {
                        var rise = Math.Abs(z - elevationA);
                        if (rise >= startDistance)
                        {
                            distance = d - increment * (rise - startDistance) / Math.Max(rise - previousRise, 1e-9);
                        }
                        previousRise = rise;
                    }
                }
            }
            if (!(distance <= length + 1e-9))
            {
                return null;
            }
            var point = PolyLineUtils.PointAtDistanceAlongLine(line, distance, out var segment);
            segment = Math.Min(segment, line.Count - 2);
            along = line[segment + 1] - line[segment];
            along.Normalize();
            reason = ContourStopReason.ReachedEdge;
            return surface.GetElevation(point) is double elevation ? new XYZPoint(point, elevation) : null;
        }

        private static List<XYZPoint> tracePath(TerraceSet set, RasterStoreFast surface, XYZPoint start, Vector heading, double risePerStep,
            IEnumerable<IList<Point>> stopLines, List<IList<Point>> traced, IList<Point> otherHalf, out ContourStopReason reason)
        {
            var step = set.SampleDistance;
            var path = new TerracePath(start);
            var from = start.ToPoint();
            reason = ContourStopReason.None;
            while (path.Count < MaxSteps)
            {
                var z = path.Path[path.Count - 1].Z + risePerStep;
                var next = nextPoint(surface, from, heading, step, z, out reason);
                if (next == null)
                {
                    break;
                }
                var barriers = new List<(IEnumerable<Point> line, ContourStopReason reason)>
                {
                    (path.Path2D.Take(path.Count - 1), ContourStopReason.SelfIntersection),
                    (otherHalf.Skip(1), ContourStopReason.SelfIntersection),
                };
                barriers.AddRange(stopLines.Select(l => ((IEnumerable<Point>)l, ContourStopReason.StopLine)));
                barriers.AddRange(traced.Select(l => ((IEnumerable<Point>)l, ContourStopReason.Intersection)));
                if (path.Count > 1)
                {
                    barriers.Add((set.StartLine, ContourStopReason.BeyondABLine));
                }
                var hit = barriers.Select(b => (at: crossing(from, next.Value, b.line), b.reason)).Where(h => h.at != null)
                    .OrderBy(h => (h.at.Value - from).Length).FirstOrDefault();
                if (hit.at is Point stop)
                {
                    path.Add(new XYZPoint(stop, path.Path[path.Count - 1].Z + risePerStep * (stop - from).Length / step));
                    reason = hit.reason;
                    break;
                }
                path.Add(new XYZPoint(next.Value, z));
                heading = next.Value - from;
                heading.Normalize();
                from = next.Value;
            }
            return path.Path;
        }

        /// <summary>The point <paramref name="step"/> from <paramref name="from"/> at elevation <paramref name="z"/>, the one nearest ahead.</summary>
        private static Point? nextPoint(RasterStoreFast surface, Point from, Vector heading, double step, double z, out ContourStopReason reason)
        {
            Point at(double degrees)
            {
                var (sin, cos) = Math.SinCos(degrees * Math.PI / 180);
                return from + step * new Vector(heading.X * cos - heading.Y * sin, heading.X * sin + heading.Y * cos);
            }
            double? above(double degrees) => surface.GetElevation(at(degrees)) - z;

            reason = ContourStopReason.ReachedEdge;
            if (above(0) == null)
            {
                return null;
            }
            var edgeNear = false;
            for (var turn = 0.0; turn < MaxTurnDegrees; turn += TurnStepDegrees)
            {
                foreach (var side in new[] { 1, -1 })
                {
                    double a = side * turn, b = side * (turn + TurnStepDegrees);
                    edgeNear |= above(b) == null;
                    if (above(a) is double za && above(b) is double zb && Math.Sign(za) != Math.Sign(zb))
                    {
                        for (var i = 0; i < 30; i++)
                        {
                            var middle = (a + b) / 2;
                            if (Math.Sign(above(middle) ?? zb) == Math.Sign(za)) { a = middle; } else { b = middle; }
                        }
                        reason = ContourStopReason.None;
                        return at((a + b) / 2);
                    }
                }
            }
            reason = edgeNear ? ContourStopReason.ReachedEdge : ContourStopReason.SurfaceTooFlat;
            return null;
        }

        private static Point? crossing(Point from, Point to, IEnumerable<Point> line)
        {
            var hit = PolyLineUtils.FindIntersection(new[] { from, to }, line);
            return hit.line1.line1Segment1 != hit.line1.line1Segment2 ? hit.intersectionLocation : null;
        }
    }
}
