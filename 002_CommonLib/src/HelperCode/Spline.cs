/*
 * Holds an ordered chain of nodes and turns it into a drawable polyline. Each pair of neighbouring
 * nodes is sampled at t = 0, 0.1, ..., 1.0 through Bezier.FindOnConstrained, using the first
 * node's second handle and the second node's first handle. GetBezierSegments yields the short line
 * pieces and GetBezierPath joins them into one point list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    public class Spline
    {
        public List<SplineNode> Nodes { get; set; } = new List<SplineNode>();
        public string Name { get; set; }
        public Color StrokeColor { get; set; }

        public List<Point[]> GetBezierSegments()
        {
            var segments = new List<Point[]>();
            // Starting at 1 pairs node i-1 with node i on each pass, so fewer than two nodes give
            // an empty list.
            for (int i = 1; i < Nodes.Count; i++)
            {
                // Ten pieces per node pair, so 3 nodes give 2 pairs and 20 segments.
                for (int j = 0; j < 10; j++)
                {
                    double t = j * 0.1;
                    var p1 = Bezier.FindOnConstrained(Nodes[i - 1].NodeCoords, Nodes[i - 1].Handle2Delta, Nodes[i].Handle1Delta, Nodes[i].NodeCoords, t);
                    segments.Add(new Point[2]);
                    segments[segments.Count - 1][0] = p1;
                    // On the last piece t is 10 * 0.1, which is exactly 1.0, so each pair ends
                    // precisely on its second node.
                    t = (j + 1) * 0.1;
                    var p2 = Bezier.FindOnConstrained(Nodes[i - 1].NodeCoords, Nodes[i - 1].Handle2Delta, Nodes[i].Handle1Delta, Nodes[i].NodeCoords, t);
                    segments[segments.Count - 1][1] = p2;
                }
            }
            return segments;
        }

        public List<Point> GetBezierPath()
        {
            var segs = GetBezierSegments();
            var path = new List<Point>();
            for (int i = 0; i < segs.Count; i++)
            {
                // Consecutive segments share end points, including across node pairs, so only the
                // first segment adds its start; 20 segments give 21 points.
                if (i == 0)
                    path.Add(segs[i][0]);

                path.Add(segs[i][1]);
            }
            return path;
        }
    }
}
