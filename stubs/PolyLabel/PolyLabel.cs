// Stand-in for the PolyLabel library (not served): the pole of inaccessibility of a polygon, the
// inside point farthest from its outline, found by splitting square cells best-first until no cell
// can beat the best point found by more than the precision.
using System;
using System.Collections.Generic;

public static class PolyLabel
{
    /// <summary>
    /// The label point {x, y} of a polygon given as rings of [x, y] points: the first ring is the
    /// outline, any further rings are holes.
    /// </summary>
    public static float[] GetPolyLabel(float[][][] polygon, float precision = 1.0f)
    {
        var outline = polygon[0];
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in outline)
        {
            minX = Math.Min(minX, p[0]);
            minY = Math.Min(minY, p[1]);
            maxX = Math.Max(maxX, p[0]);
            maxY = Math.Max(maxY, p[1]);
        }
        double cellSize = Math.Min(maxX - minX, maxY - minY);
        if (cellSize <= 0)
            return new[] { (float)minX, (float)minY };

        var queue = new PriorityQueue<Cell, double>();
        void enqueue(Cell c) => queue.Enqueue(c, -c.Max);

        double h = cellSize / 2;
        for (double x = minX; x < maxX; x += cellSize)
            for (double y = minY; y < maxY; y += cellSize)
                enqueue(new Cell(x + h, y + h, h, polygon));

        var best = centroidCell(polygon);
        var boxCenter = new Cell(minX + (maxX - minX) / 2, minY + (maxY - minY) / 2, 0, polygon);
        if (boxCenter.Distance > best.Distance)
            best = boxCenter;

        while (queue.TryDequeue(out var cell, out _))
        {
            if (cell.Distance > best.Distance)
                best = cell;
            if (cell.Max - best.Distance <= precision)
                continue;
            h = cell.Half / 2;
            enqueue(new Cell(cell.X - h, cell.Y - h, h, polygon));
            enqueue(new Cell(cell.X + h, cell.Y - h, h, polygon));
            enqueue(new Cell(cell.X - h, cell.Y + h, h, polygon));
            enqueue(new Cell(cell.X + h, cell.Y + h, h, polygon));
        }
        return new[] { (float)best.X, (float)best.Y };
    }

    private static Cell centroidCell(float[][][] polygon)
    {
        var ring = polygon[0];
        double area = 0, x = 0, y = 0;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
        {
            double f = ring[i][0] * ring[j][1] - ring[j][0] * ring[i][1];
            x += (ring[i][0] + ring[j][0]) * f;
            y += (ring[i][1] + ring[j][1]) * f;
            area += f * 3;
        }
        if (area == 0)
            return new Cell(ring[0][0], ring[0][1], 0, polygon);
        return new Cell(x / area, y / area, 0, polygon);
    }

    private sealed class Cell
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Half;
        public readonly double Distance; // from the outline: positive inside, negative outside
        public readonly double Max;      // the most any point of the cell can be from the outline

        public Cell(double x, double y, double half, float[][][] polygon)
        {
            X = x;
            Y = y;
            Half = half;
            Distance = signedDistance(x, y, polygon);
            Max = Distance + half * Math.Sqrt(2);
        }

        private static double signedDistance(double x, double y, float[][][] polygon)
        {
            bool inside = false;
            double minSq = double.MaxValue;
            foreach (var ring in polygon)
            {
                for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                {
                    double ax = ring[i][0], ay = ring[i][1], bx = ring[j][0], by = ring[j][1];
                    if ((ay > y) != (by > y) && x < (bx - ax) * (y - ay) / (by - ay) + ax)
                        inside = !inside;
                    minSq = Math.Min(minSq, segmentDistanceSquared(x, y, ax, ay, bx, by));
                }
            }
            return (inside ? 1 : -1) * Math.Sqrt(minSq);
        }

        private static double segmentDistanceSquared(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            if (dx != 0 || dy != 0)
            {
                double t = ((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy);
                if (t > 1)
                {
                    ax = bx;
                    ay = by;
                }
                else if (t > 0)
                {
                    ax += dx * t;
                    ay += dy * t;
                }
            }
            dx = px - ax;
            dy = py - ay;
            return dx * dx + dy * dy;
        }
    }
}
