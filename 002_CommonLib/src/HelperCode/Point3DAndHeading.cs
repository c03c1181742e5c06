/*
 * Holds a position together with a heading and the travel directions in effect when it was taken,
 * and converts implicitly to WPF Point and Point3D and to both XYZPoint types. Facing derives the
 * direction the point faces from Heading, flipping it by 180 degrees for reverse travel. Equality
 * and hashing use X, Y, Z and Heading only. The + operators shift the position while carrying the
 * heading and both directions along unchanged.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
    public struct Point3DAndHeading : IEquatable<Point3DAndHeading>
    {
        public Point3DAndHeading(Point point, double heading, TravelDirections travelDirection, TravelDirections lastDirection)
            : this(point.X, point.Y, 0, heading, travelDirection, lastDirection) { }

        public Point3DAndHeading(Point point, double altitude, double heading, TravelDirections travelDirection, TravelDirections lastDirection)
            : this(point.X, point.Y, altitude, heading, travelDirection, lastDirection) { }

        public Point3DAndHeading(Point3D point, double heading, TravelDirections travelDirection = TravelDirections.Forward, TravelDirections lastDirection = TravelDirections.Forward)
            : this(point.X, point.Y, point.Z, heading, travelDirection, lastDirection) { }

        public Point3DAndHeading(double x, double y, double elevation, double heading, TravelDirections travelDirection, TravelDirections lastDirection)
        {
            X = x;
            Y = y;
            Z = elevation;
            Heading = heading;
            TravelDirection = travelDirection;
            LastDirection = lastDirection;
        }

        /// <summary>
        /// X, Y and Z can be set on a copy of the struct, while Heading and both directions are
        /// fixed at construction.
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public double Heading
        {
            get;
        }

        // This is the track direction when the point was determined.
        public TravelDirections TravelDirection
        {
            get;
        }

        public TravelDirections LastDirection
        {
            get;
        }

        public double Facing
        {
            get
            {
                // Flips when TravelDirection is Reverse, or when it is anything other than Forward
                // and LastDirection is Reverse. Example: Heading 30 with TravelDirection Reverse
                // gives AngleAdd(30, 180); with TravelDirection Forward it stays 30 whatever
                // LastDirection holds.
                if ((TravelDirection == TravelDirections.Reverse)
                    || ((TravelDirection != TravelDirections.Forward) && (LastDirection == TravelDirections.Reverse)))
                {
                    return AngleCalcs.AngleAdd(Heading, 180);
                }
                else
                {
                    return Heading;
                }
            }
        }

        public override string ToString()
        {
            return $"X:{X} Y:{Y} Z:{Z} Heading:{Heading}";
        }

        public static implicit operator Point(Point3DAndHeading d)
        {
            return new Point(d.X, d.Y);
        }

        public static implicit operator Point3D(Point3DAndHeading d)
        {
            return new Point3D(d.X, d.Y, d.Z);
        }

        public static implicit operator XYZPoint<double>(Point3DAndHeading d)
        {
            return new XYZPoint<double>(d.X, d.Y, d.Z);
        }

        public static implicit operator XYZPoint(Point3DAndHeading d)
        {
            return new XYZPoint(d.X, d.Y, d.Z);
        }


        public Point ToPoint()
        {
            return (Point)this;
        }

        public Point3D ToPoint3D()
        {
            return (Point3D)this;
        }

        public Vector ToVector()
        {
            return new Vector(X, Y);
        }

        /// <summary>
        /// Doubles are compared exactly, with no tolerance. TravelDirection and LastDirection are
        /// not compared, so points that differ only in direction are equal.
        /// </summary>
        public static bool operator ==(Point3DAndHeading obj1, Point3DAndHeading obj2)
        {
            return obj1.X == obj2.X
                && obj1.Y == obj2.Y
                && obj1.Z == obj2.Z
                && obj1.Heading == obj2.Heading;
        }

        public static bool operator !=(Point3DAndHeading obj1, Point3DAndHeading obj2)
        {
            return !(obj1 == obj2);
        }

        public bool Equals(Point3DAndHeading other)
        {
            return this == other;
        }

        /// <summary>
        /// Any other object goes to ValueType.Equals, which returns false for a different type or
        /// null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Point3DAndHeading other)
            { return other == this; }
            return base.Equals(obj);
        }

        /// <summary>
        /// Mixes the same four fields that == compares, so equal values hash alike; unchecked lets
        /// the multiply by 397 wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = X.GetHashCode();
                hash = (hash * 397) ^ Y.GetHashCode();
                hash = (hash * 397) ^ Z.GetHashCode();
                hash = (hash * 397) ^ Heading.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// A 2D Vector moves X and Y only; Z, Heading and both directions are copied unchanged.
        /// </summary>
        public static Point3DAndHeading operator +(Point3DAndHeading point, Vector vector)
        {
            return new Point3DAndHeading(point.X + vector.X, point.Y + vector.Y, point.Z,
                point.Heading, point.TravelDirection, point.LastDirection);
        }

        public static Point3DAndHeading operator +(Point3DAndHeading point, Vector3D vector)
        {
            return new Point3DAndHeading(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z,
                point.Heading, point.TravelDirection, point.LastDirection);
        }
    }
}
