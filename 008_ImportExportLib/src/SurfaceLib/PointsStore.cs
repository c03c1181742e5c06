using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Survey points in one UTM zone, as handed to SurfaceCreation. XStats and YStats give the extent of the
    /// points.
    /// </summary>
    public class PointsStore
    {
        public string UTMNS { get; set; } = "N";

        public int UTMZone { get; set; } = -1;

        public List<XYZPoint> Points { get; set; } = new List<XYZPoint>();

        public DataStatistics XStats => new DataStatistics(Points.Select(p => p.X));

        public DataStatistics YStats => new DataStatistics(Points.Select(p => p.Y));

        public void AddPoint(XYZPoint point)
        {
            Points.Add(point);
        }

        /// <summary>
        /// Points closer than tolerance (metres) to a point kept before them are merged into it: the kept point
        /// takes the mean elevation of the group. Merged points are new objects, so the caller's points stay as
        /// they were.
        /// </summary>
        public void DeDuplicate(double tolerance, CancellationToken cancellationToken = default)
        {
            if (Points.Count < 2 || tolerance <= 0)
            {
                return;
            }

            var toleranceSquared = tolerance * tolerance;
            var buckets = new Dictionary<(long, long), List<int>>();
            var kept = new List<XYZPoint>();
            var sums = new List<double>();
            var counts = new List<int>();

            foreach (var point in Points)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var bx = (long)Math.Floor(point.X / tolerance);
                var by = (long)Math.Floor(point.Y / tolerance);
                var match = -1;
                for (var dx = -1; dx <= 1 && match < 0; dx++)
                {
                    for (var dy = -1; dy <= 1 && match < 0; dy++)
                    {
                        if (!buckets.TryGetValue((bx + dx, by + dy), out var indices))
                        {
                            continue;
                        }

                        foreach (var index in indices)
                        {
                            var ddx = kept[index].X - point.X;
                            var ddy = kept[index].Y - point.Y;
                            if (ddx * ddx + ddy * ddy < toleranceSquared)
                            {
                                match = index;
                                break;
                            }
                        }
                    }
                }

                if (match >= 0)
                {
                    sums[match] += point.Z;
                    counts[match]++;
                    continue;
                }

                if (!buckets.TryGetValue((bx, by), out var bucket))
                {
                    bucket = new List<int>();
                    buckets[(bx, by)] = bucket;
                }

                bucket.Add(kept.Count);
                kept.Add(point);
                sums.Add(point.Z);
                counts.Add(1);
            }

            for (var i = 0; i < kept.Count; i++)
            {
                if (counts[i] > 1)
                {
                    kept[i] = new XYZPoint(kept[i].X, kept[i].Y, sums[i] / counts[i]);
                }
            }

            Points = kept;
        }
    }

    /// <summary>
    /// Points that each carry several elevations (for example existing and design); SurfaceCreation.CreateSurfaces
    /// makes one raster per elevation.
    /// </summary>
    public class MultiPointsStore
    {
        public string UTMNS { get; set; } = "N";

        public int UTMZone { get; set; } = -1;

        public List<MultiXYZPoint<double>> Points { get; } = new List<MultiXYZPoint<double>>();

        public void AddPoint(MultiXYZPoint<double> point)
        {
            Points.Add(point);
        }
    }
}
