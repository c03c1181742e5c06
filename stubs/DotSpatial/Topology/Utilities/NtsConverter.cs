// Part of the stand-in for DotSpatial.Topology (not served): turns its geometries into
// NetTopologySuite geometries and back, for the shapefile reader and writer of NetTopologySuite.
using System.Collections.Generic;
using System.Linq;
using Nts = NetTopologySuite.Geometries;

namespace DotSpatial.Topology.Utilities
{
    internal static class NtsConverter
    {
        private static readonly Nts.GeometryFactory Factory = new Nts.GeometryFactory();

        public static IBasicGeometry FromNts(Nts.Geometry geometry)
        {
            switch (geometry)
            {
                case null:
                    return null;
                case Nts.Point point:
                    return point.IsEmpty ? null : new Point(fromNts(point.Coordinate));
                case Nts.LinearRing ring:
                    return new LinearRing(ring.Coordinates.Select(fromNts));
                case Nts.LineString line:
                    return new LineString(line.Coordinates.Select(fromNts));
                case Nts.Polygon polygon:
                    return new Polygon(new LinearRing(polygon.Shell.Coordinates.Select(fromNts)),
                        polygon.Holes.Select(h => new LinearRing(h.Coordinates.Select(fromNts))).ToArray());
                case Nts.MultiLineString lines:
                    return new MultiLineString(lines.Geometries.Select(FromNts).Cast<LineString>().ToArray());
                case Nts.MultiPolygon polygons:
                    return new MultiPolygon(polygons.Geometries.Select(FromNts).Cast<Polygon>().ToArray());
                case Nts.GeometryCollection collection:
                    return new GeometryCollection(collection.Geometries.Select(FromNts).Where(g => g != null).ToArray());
                default:
                    return null;
            }
        }

        /// <summary>The NetTopologySuite geometry; null for a missing or empty geometry. Rings are closed.</summary>
        public static Nts.Geometry ToNts(IBasicGeometry geometry)
        {
            switch (geometry)
            {
                case null:
                    return null;
                case Point point:
                    return Factory.CreatePoint(toNts(point.Coordinate));
                case LinearRing ring:
                    return ring.Count == 0 ? null : toRing(ring);
                case LineString line:
                    return line.Count == 0 ? null : Factory.CreateLineString(line.Coordinates.Select(toNts).ToArray());
                case Polygon polygon:
                    return polygon.ExteriorRing.Count == 0
                        ? null
                        : Factory.CreatePolygon(toRing(polygon.ExteriorRing), (polygon.Holes ?? new LinearRing[0]).Where(h => h.Count > 0).Select(toRing).ToArray());
                case MultiLineString lines:
                    var lineParts = lines.Geometries.Select(ToNts).OfType<Nts.LineString>().ToArray();
                    return lineParts.Length == 0 ? null : Factory.CreateMultiLineString(lineParts);
                case MultiPolygon polygons:
                    var polygonParts = polygons.Geometries.Select(ToNts).OfType<Nts.Polygon>().ToArray();
                    return polygonParts.Length == 0 ? null : Factory.CreateMultiPolygon(polygonParts);
                case GeometryCollection collection:
                    var parts = collection.Geometries.Select(ToNts).Where(g => g != null).ToArray();
                    if (parts.Length == 0)
                    {
                        return null;
                    }
                    return parts.All(p => p is Nts.Point) ? Factory.CreateMultiPoint(parts.Cast<Nts.Point>().ToArray()) : Factory.CreateGeometryCollection(parts);
                default:
                    return null;
            }
        }

        /// <summary>An empty geometry that a shapefile of that type takes (written as a null shape).</summary>
        public static Nts.Geometry Empty(NetTopologySuite.IO.Esri.ShapeType shapeType)
        {
            switch (shapeType)
            {
                case NetTopologySuite.IO.Esri.ShapeType.Point:
                    return Factory.CreatePoint();
                case NetTopologySuite.IO.Esri.ShapeType.MultiPoint:
                    return Factory.CreateMultiPoint();
                case NetTopologySuite.IO.Esri.ShapeType.PolyLine:
                    return Factory.CreateMultiLineString();
                default:
                    return Factory.CreateMultiPolygon();
            }
        }

        /// <summary>Every distinct coordinate object of the geometry (a ring may hold the same object twice).</summary>
        public static IEnumerable<Coordinate> AllCoordinates(IBasicGeometry geometry)
        {
            IEnumerable<Coordinate> all(IBasicGeometry g)
            {
                switch (g)
                {
                    case Point p:
                        return new[] { p.Coordinate };
                    case LineString l:
                        return l.Coordinates;
                    case Polygon p:
                        return p.Coordinates;
                    case GeometryCollection c:
                        return c.Geometries.SelectMany(all);
                    default:
                        return Enumerable.Empty<Coordinate>();
                }
            }
            return all(geometry).Where(c => c != null).Distinct(ReferenceEqualityComparer.Instance).Cast<Coordinate>();
        }

        private static Nts.LinearRing toRing(LineString ring)
        {
            var coordinates = ring.Coordinates.Select(toNts).ToList();
            if (!coordinates[0].Equals2D(coordinates[coordinates.Count - 1]))
            {
                coordinates.Add(coordinates[0].Copy());
            }
            return Factory.CreateLinearRing(coordinates.ToArray());
        }

        private static Coordinate fromNts(Nts.Coordinate c)
        {
            return new Coordinate(c.X, c.Y, c.Z) { M = c.M };
        }

        private static Nts.Coordinate toNts(Coordinate c)
        {
            if (!double.IsNaN(c.M))
            {
                return new Nts.CoordinateZM(c.X, c.Y, c.Z, c.M);
            }
            return double.IsNaN(c.Z) ? new Nts.Coordinate(c.X, c.Y) : new Nts.CoordinateZ(c.X, c.Y, c.Z);
        }
    }
}
