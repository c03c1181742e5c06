/*
 * Evaluates curves between two points. FindOnBezier is the classic cubic, found by repeated
 * interpolation of four control points. FindOnConstrained instead builds a cubic y(x) with x
 * moving linearly from start to end, whose end slopes match the directions of the two handle
 * vectors; it falls back to a straight line unless both handles are present.
 * SplitBezierConstrained finds the point and slope at a given x on that same curve, and
 * SplitBezierConstrainedHandles places two symmetric handles along that slope.
 */
using System.Windows;
using CommonLib;

namespace CommonLib.HelperCode
{
    public class Bezier
    {
        /// <summary>
        /// Three rounds of interpolation narrow four points to three, then two, then the result.
        /// </summary>
        public static Point FindOnBezier(Point a, Point b, Point c, Point d, double t)
        {
            var a1 = PolyLineUtils.Interpolate(a, b, t);
            var be = PolyLineUtils.Interpolate(b, c, t);
            var ce = PolyLineUtils.Interpolate(c, d, t);

            var a2 = PolyLineUtils.Interpolate(a1, be, t);
            var b2 = PolyLineUtils.Interpolate(be, ce, t);
            
            return PolyLineUtils.Interpolate(a2, b2, t);
        }

        /// <summary>
        /// Returns dy/dx, but when |X| is at most 0.0001 it returns a large finite slope whose sign
        /// follows Y, so no division by zero occurs; a zero vector gets the negative value.
        /// </summary>
        private static double getSlope(Vector offset)
        {
            return (System.Math.Abs(offset.X) > 0.0001) ? offset.Y / offset.X :
                (offset.Y > 0) ? 99999999.0 : -99999999.0;
        }

        public static Point FindOnConstrained(Point start, Vector? slopeIndicator1, Vector? slopeIndicator2, Point end, double t)
        {
            if (slopeIndicator1.HasValue && slopeIndicator2.HasValue)
            {
                // get node1 wanted slope
                var a = getSlope(slopeIndicator1.Value);

                // get node2 wanted slope
                // Note: needs to be negated because it points to the opposite direction
                var b = getSlope(-slopeIndicator2.Value);

                var v = end - start;

                // c and d are the cubic and quadratic coefficients of y(t) = start.Y + a*vX*t +
                // d*t^2 + c*t^3, chosen so that y(1) = end.Y and dy/dx is a at t = 0 and b at t =
                // 1; e.g. start (0,0), end (2,0), a = 1, b = -1 gives c = 0, d = -2, so y(0.5) = 1
                // - 0.5 = 0.5.
                var c = v.X * (a + b) - 2 * (v.Y);
                var d = v.Y - a * v.X - c ;

                // Horner form of that cubic, while x advances linearly with t, which is why t can
                // be recovered from x as (x - start.X) / v.X.
                var y = start.Y + t * (a * v.X + t * (d + t * c));
                var x = start.X + t * v.X;
                return new Point(x, y);
            }

            // Reached when either handle is null, as happens when a node has no handle point set.
            return PolyLineUtils.Interpolate(
                start,
                end,
                t);
        }

        public static (Point coordinates, Point handle1Coords, Point handle2Coords) SplitBezierConstrainedHandles(Point start, Point? slopeIndicator1, Point? slopeIndicator2, Point end, double x, double handleSize)
        {
            (Point coordinates, double slope) = SplitBezierConstrained(start, slopeIndicator1, slopeIndicator2, end, x);

            // Scales the direction (1, slope) to length handleSize: slope 0.75 and size 10 give
            // len 8 and offset (8, 6), whose length is 10.
            var len = handleSize / System.Math.Sqrt(1 + slope*slope);
            var offset = new Vector(len,len*slope);

            // For a positive handleSize, h1 lies on the lower-x side of the split point and h2 on
            // the higher side.
            var h1 = coordinates - offset;
            var h2 = coordinates + offset;

            return (coordinates, h1, h2);

        }

        public static (Point coordinates, double slope) SplitBezierConstrained(Point start, Point? slopeIndicator1, Point? slopeIndicator2, Point end, double x)
        {
            var v = end - start;

            // t is the split's fraction of the horizontal span, e.g. start.X 0, end.X 4, x 1 gives
            // t = 0.25; this needs start.X != end.X.
            var t = (x - start.X) / v.X;

            // Handle points become offsets from their own nodes, the same form as SplineNode
            // deltas; a lifted Point? minus Point is null when that handle is absent.
            var pt = FindOnConstrained(start, slopeIndicator1- start, slopeIndicator2 - end, end, t);

            double sl;
            if (slopeIndicator1.HasValue && slopeIndicator2.HasValue)
            {

                // get node1 wanted slope
                var a = getSlope(slopeIndicator1.Value - start);

                // get node2 wanted slope
                var b = getSlope(end - slopeIndicator2.Value);

                // end minus the second handle equals the negated delta that FindOnConstrained
                // uses, so a, b, c and d match the curve that produced pt.
                var c = v.X * (a + b) - 2 * (v.Y);
                var d = v.Y - a * v.X - c;
                var e = a * v.X;

                // dy/dt = e + 2dt + 3ct^2 in Horner form, divided by dx/dt = v.X; in the earlier
                // example (a = 1, vX = 2, d = -2, c = 0) at t = 0.5 this is (-2 + 2) / 2 = 0, the
                // top of the hump.
                sl = ((3 * c * t + 2 * d) * t + e) / (v.X);
            }
            else
            {
                // Without both handles the curve is the straight line, so its own slope applies.
                sl = getSlope(v);
            }

            return (pt, sl);
        }

    }
}
