// Stand-in for DotSpatial.Topology's geometries (not served): plain, editable coordinate lists; they
// are turned into NetTopologySuite geometries to be written (see Utilities/NtsConverter) and made
// from them when a shapefile is read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Topology
{
    public class Coordinate
    {
        public Coordinate(double x, double y)
            : this(x, y, double.NaN)
        {
        }

        public Coordinate(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            M = double.NaN;
        }

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>The elevation, NaN where there is none.</summary>
        public double Z { get; set; }

        /// <summary>The measure, NaN where there is none.</summary>
        public double M { get; set; }

        /// <summary>Coordinates are equal when they stand at the same place (X, Y and Z; two missing Z are equal).</summary>
        public override bool Equals(object obj)
        {
            return obj is Coordinate other && X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z);
        }

        public static bool operator ==(Coordinate left, Coordinate right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(Coordinate left, Coordinate right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return double.IsNaN(Z) ? $"({X}, {Y})" : $"({X}, {Y}, {Z})";
        }
    }

    public interface IBasicGeometry
    {
    }

    public class Point : IBasicGeometry
    {
        internal Point(Coordinate coordinate)
        {
            Coordinate = coordinate;
        }

        internal Coordinate Coordinate { get; }

        public double X => Coordinate.X;

        public double Y => Coordinate.Y;

        public double Z => Coordinate.Z;

        public double M => Coordinate.M;
    }

    public class LineString : IBasicGeometry
    {
        public LineString(IEnumerable<Coordinate> coordinates)
        {
            Coordinates = coordinates.ToList();
        }

        /// <summary>The vertices, in order; the list may be edited.</summary>
        public IList<Coordinate> Coordinates { get; }

        public int Count => Coordinates.Count;

        public Coordinate this[int index] => Coordinates[index];
    }

    public class LinearRing : LineString
    {
        public LinearRing(IEnumerable<Coordinate> coordinates)
            : base(coordinates)
        {
        }
    }

    public class Polygon : IBasicGeometry
    {
        public Polygon(IEnumerable<Coordinate> shell)
            : this(new LinearRing(shell), new LinearRing[0])
        {
        }

        internal Polygon(LinearRing shell, LinearRing[] holes)
        {
            ExteriorRing = shell;
            Holes = holes;
        }

        public LinearRing ExteriorRing { get; }

        public LinearRing[] Holes { get; set; }

        public int NumHoles => Holes?.Length ?? 0;

        /// <summary>The vertices of the exterior ring, then those of each hole.</summary>
        public IList<Coordinate> Coordinates =>
            ExteriorRing.Coordinates.Concat((Holes ?? new LinearRing[0]).SelectMany(h => h.Coordinates)).ToList();
    }

    public class GeometryCollection : IBasicGeometry
    {
        internal GeometryCollection(IBasicGeometry[] geometries)
        {
            Geometries = geometries ?? new IBasicGeometry[0];
        }

        public IBasicGeometry[] Geometries { get; }

        public int Count => Geometries.Length;
    }

    public class MultiLineString : GeometryCollection
    {
        public MultiLineString(LineString[] lineStrings)
            : base(lineStrings)
        {
        }
    }

    public class MultiPolygon : GeometryCollection
    {
        public MultiPolygon(Polygon[] polygons)
            : base(polygons)
        {
        }
    }
}
