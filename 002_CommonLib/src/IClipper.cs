/*
 * Enums and plain structs for polygon clipping and offsetting: fill rules, join styles, clip
 * operations, integer boundary points, and an ExPolygon pairing an outer ring with its holes.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;

namespace CommonLib
{
    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative };
    public enum JoinBoundaryType { jtSquare, jtRound, jtMiter, Miter = jtMiter };
    public enum Clip_Type { ctIntersection, ctUnion, ctDifference, ctXor };
    public enum Poly_Type { ptSubject, ptClip };
    [Flags] internal enum Protects { ipNone = 0, ipLeft = 1, ipRight = 2, ipBoth = ipLeft | ipRight };
    /// <summary>
    /// Inside namespace CommonLib the name Direction resolves to this internal enum, not to the
    /// imported CommonLib.HelperCode.Direction.
    /// </summary>
    internal enum Direction { dRightToLeft, dLeftToRight };
    [Flags] internal enum EdgeSide { esNeither = 0, esLeft = 1, esRight = 2, esBoth = esLeft | esRight };

    /// <summary> A boundary point in whole units (e.g. centimeters), as the polygon offsetting works on integers. </summary>
    public struct IntBoundaryPoint
    {
        public long X;
        public long Y;

        public IntBoundaryPoint(long x, long y)
        {
            X = x;
            Y = y;
        }
    }

    public struct ExPolygon
    {
        /// <summary>
        /// Both lists are null in a default ExPolygon until they are assigned.
        /// </summary>
        public List<IntBoundaryPoint> outer;
        public List<List<IntBoundaryPoint>> holes;
    }
}
