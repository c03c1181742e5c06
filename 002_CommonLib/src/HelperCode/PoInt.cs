using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    // PoInt is used by the SweptPathCalcs to identify the Coordinates list used by Clipper.dll 
    // (remember that for this message, the polygonizer takes polys and makes them into
    // lists of x,y points per the clipper API).  Essentially, we need an alias for I x J 
    // coordinates.
    public struct PoInt
    {   
        public int X;
        public int Y;

        public PoInt(int x = 0, int y = 0)
        { this.X = x; this.Y = y; }

        public PoInt(Point point) : this((int) point.X, (int)point.Y)
        { }

        public override string ToString()
        {
            return $"[{X}, {Y}]";
        }

        public Point ToPoint()
        {
            return new Point(X, Y);
        }

        public override bool Equals(object other)
        {
            if (!(other is PoInt p))
            { return false; }
            return Equals(p);
        }
        public override int GetHashCode()
        {
            var hashCode = 1861411795;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            return hashCode;
        }

        public bool Equals(PoInt other)
        {
            return X == other.X && Y == other.Y;
        }

        public static bool operator ==(PoInt obj1, PoInt obj2)
        {
            return obj1.Equals(obj2);
        }


        public static bool operator !=(PoInt obj1, PoInt obj2)
        {
            return !(obj1 == obj2);
        }
    }
}
