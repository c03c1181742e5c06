// Stand-in for EGIS.ShapeFileLib (not served): a shapefile's shapes as parts of points, and its .dbf
// records as text; the reading hands on to NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NetTopologySuite.Geometries;
using Nts = NetTopologySuite.IO.Esri;

namespace EGIS.ShapeFileLib
{
    /// <summary>The shape types of the shapefile format, with their codes.</summary>
    public enum ShapeType
    {
        NullShape = 0,
        Point = 1,
        PolyLine = 3,
        Polygon = 5,
        MultiPoint = 8,
        PointZ = 11,
        PolyLineZ = 13,
        PolygonZ = 15,
        MultiPointZ = 18,
        PointM = 21,
        PolyLineM = 23,
        PolygonM = 25,
        MultiPointM = 28,
        MultiPatch = 31
    }

    /// <summary>A point of a shape; empty is (0, 0).</summary>
    public struct PointD
    {
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public bool IsEmpty => X == 0 && Y == 0;
    }

    public class ShapeFile : IDisposable
    {
        private readonly List<Geometry> _shapes = new List<Geometry>();

        /// <summary>Opens the shapefile (.shp with its .shx and .dbf) and reads its shapes.</summary>
        public ShapeFile(string path)
        {
            using (var reader = Nts.Shapefile.OpenRead(path))
            {
                ShapeType = (ShapeType)(int)reader.ShapeType;
                while (reader.Read(out var deleted))
                {
                    if (!deleted)
                    {
                        _shapes.Add(reader.Geometry);
                    }
                }
            }
            RenderSettings = new RenderSettings(new DbfReader(Path.ChangeExtension(path, ".dbf")));
        }

        public ShapeType ShapeType { get; }

        public RenderSettings RenderSettings { get; }

        public ShapeFileEnumerator GetShapeFileEnumerator()
        {
            return new ShapeFileEnumerator(_shapes);
        }

        public void Dispose()
        {
            RenderSettings.DbfReader.Dispose();
        }
    }

    public class RenderSettings
    {
        internal RenderSettings(DbfReader dbfReader)
        {
            DbfReader = dbfReader;
        }

        public DbfReader DbfReader { get; }
    }

    /// <summary>Walks the shapes of a shapefile; each shape is its parts, each part an array of points.</summary>
    public class ShapeFileEnumerator
    {
        private readonly List<Geometry> _shapes;

        internal ShapeFileEnumerator(List<Geometry> shapes)
        {
            _shapes = shapes;
            CurrentShapeIndex = -1;
        }

        public int CurrentShapeIndex { get; private set; }

        public IEnumerable<PointD[]> Current => parts(_shapes[CurrentShapeIndex]);

        public bool MoveNext()
        {
            if (CurrentShapeIndex + 1 >= _shapes.Count)
            {
                return false;
            }
            CurrentShapeIndex++;
            return true;
        }

        private static IEnumerable<PointD[]> parts(Geometry geometry)
        {
            if (geometry == null || geometry.IsEmpty)
            {
                yield break;
            }
            switch (geometry)
            {
                case Polygon polygon:
                    yield return points(polygon.Shell);
                    foreach (var hole in polygon.Holes)
                    {
                        yield return points(hole);
                    }
                    break;
                case MultiPoint multiPoint:
                    yield return points(multiPoint);
                    break;
                case GeometryCollection collection:
                    foreach (var part in collection.Geometries.SelectMany(parts))
                    {
                        yield return part;
                    }
                    break;
                default:
                    yield return points(geometry);
                    break;
            }
        }

        private static PointD[] points(Geometry geometry)
        {
            return geometry.Coordinates.Select(c => new PointD(c.X, c.Y)).ToArray();
        }
    }

    /// <summary>Reads the records of a .dbf file as text.</summary>
    public class DbfReader : IDisposable
    {
        private readonly Nts.Dbf.DbfReader _reader;

        public DbfReader(string path)
        {
            _reader = new Nts.Dbf.DbfReader(path);
            DbfRecordHeader = new DbfRecordHeader(_reader.Fields.Select(f => new DbfFieldDesc(f.Name)).ToArray());
        }

        public DbfRecordHeader DbfRecordHeader { get; }

        /// <summary>The values of the record at that (0-based) index, as text: numbers in invariant culture, dates as yyyyMMdd, logicals T/F.</summary>
        public string[] GetFields(int recordIndex)
        {
            var values = _reader.ReadEntry(recordIndex);
            return _reader.Fields.Select(f => text(values[f.Name])).ToArray();
        }

        private static string text(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case DateTime date:
                    return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                case bool logical:
                    return logical ? "T" : "F";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }

    public class DbfRecordHeader
    {
        private readonly DbfFieldDesc[] _fields;

        internal DbfRecordHeader(DbfFieldDesc[] fields)
        {
            _fields = fields;
        }

        public DbfFieldDesc[] GetFieldDescriptions()
        {
            return _fields.ToArray();
        }
    }

    public class DbfFieldDesc
    {
        internal DbfFieldDesc(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }
    }

    public static class CsvUtil
    {
        /// <summary>Trims the white space around each value, in place.</summary>
        public static void TrimValues(string[] values)
        {
            if (values == null)
            {
                return;
            }
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = values[i]?.Trim();
            }
        }
    }
}
