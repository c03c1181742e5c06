// Stand-in for DotSpatial.Data (not served): feature sets whose attributes are a System.Data.DataTable
// (one row per feature); shapefiles are read and written by NetTopologySuite.IO.Esri.Shapefile and
// reprojected through ProjNET (DotSpatial.Projections.Reproject).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DotSpatial.Projections;
using DotSpatial.Topology;
using DotSpatial.Topology.Utilities;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using EsriShapefile = NetTopologySuite.IO.Esri.Shapefile;

namespace DotSpatial.Data
{
    public enum FeatureType
    {
        Unspecified,
        Point,
        Line,
        Polygon,
        MultiPoint
    }

    public enum CoordinateType
    {
        /// <summary>X and Y only.</summary>
        Regular
    }

    public interface IProgressHandler
    {
        void Progress(string key, int percent, string message);
    }

    public class Extent
    {
        public double MinX { get; set; }

        public double MaxX { get; set; }

        public double MinY { get; set; }

        public double MaxY { get; set; }
    }

    public interface IFeature
    {
        IBasicGeometry BasicGeometry { get; }

        /// <summary>This feature's row of its feature set's DataTable.</summary>
        DataRow DataRow { get; }
    }

    public class Feature : IFeature
    {
        internal Feature(IBasicGeometry geometry, DataRow dataRow)
        {
            BasicGeometry = geometry;
            DataRow = dataRow;
        }

        public IBasicGeometry BasicGeometry { get; }

        public DataRow DataRow { get; }
    }

    public interface IFeatureSet
    {
        string Name { get; }

        FeatureType FeatureType { get; }

        IList<IFeature> Features { get; }

        DataTable DataTable { get; }

        ProjectionInfo Projection { get; set; }

        bool CanReproject { get; }

        Extent Extent { get; }

        void Reproject(ProjectionInfo targetProjection);
    }

    public class FeatureSet : IFeatureSet
    {
        public FeatureSet(FeatureType featureType)
        {
            FeatureType = featureType;
        }

        public string Name { get; protected set; }

        public FeatureType FeatureType { get; protected set; }

        public IList<IFeature> Features { get; } = new List<IFeature>();

        public DataTable DataTable { get; } = new DataTable();

        public ProjectionInfo Projection { get; set; }

        public CoordinateType CoordinateType { get; set; }

        /// <summary>True when the coordinate system of the features is known.</summary>
        public bool CanReproject => Projection != null;

        public Extent Extent
        {
            get
            {
                var all = Features.SelectMany(f => NtsConverter.AllCoordinates(f.BasicGeometry)).ToList();
                if (all.Count == 0)
                {
                    return new Extent();
                }
                return new Extent { MinX = all.Min(c => c.X), MaxX = all.Max(c => c.X), MinY = all.Min(c => c.Y), MaxY = all.Max(c => c.Y) };
            }
        }

        /// <summary>Adds a feature of that geometry, with a new (empty) row in the DataTable.</summary>
        public IFeature AddFeature(IBasicGeometry geometry)
        {
            var row = DataTable.NewRow();
            DataTable.Rows.Add(row);
            var feature = new Feature(geometry, row);
            Features.Add(feature);
            return feature;
        }

        /// <summary>Moves every coordinate into the target projection, in place, and takes it as the projection.</summary>
        public void Reproject(ProjectionInfo targetProjection)
        {
            if (targetProjection == null)
            {
                throw new ArgumentNullException(nameof(targetProjection));
            }
            if (Projection == null)
            {
                throw new InvalidOperationException("The feature set has no projection to reproject from.");
            }
            var coordinates = Features.SelectMany(f => NtsConverter.AllCoordinates(f.BasicGeometry))
                .Distinct(ReferenceEqualityComparer.Instance).Cast<Coordinate>().ToList();
            var xy = new double[coordinates.Count * 2];
            var z = new double[coordinates.Count];
            for (var i = 0; i < coordinates.Count; i++)
            {
                xy[i * 2] = coordinates[i].X;
                xy[i * 2 + 1] = coordinates[i].Y;
                z[i] = coordinates[i].Z;
            }
            Projections.Reproject.ReprojectPoints(xy, z, Projection, targetProjection, 0, coordinates.Count);
            for (var i = 0; i < coordinates.Count; i++)
            {
                coordinates[i].X = xy[i * 2];
                coordinates[i].Y = xy[i * 2 + 1];
                coordinates[i].Z = z[i];
            }
            Projection = targetProjection;
        }

        /// <summary>Writes the features as a shapefile (.shp, .shx, .dbf and, with a projection, .prj), making its folder when missing.</summary>
        public void SaveAs(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(Path.ChangeExtension(fileName, ".shp")))
            {
                throw new IOException("The file '" + fileName + "' exists already.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));

            ShapeType shapeType;
            switch (FeatureType)
            {
                case FeatureType.Point:
                    shapeType = ShapeType.Point;
                    break;
                case FeatureType.MultiPoint:
                    shapeType = ShapeType.MultiPoint;
                    break;
                case FeatureType.Line:
                    shapeType = ShapeType.PolyLine;
                    break;
                case FeatureType.Polygon:
                    shapeType = ShapeType.Polygon;
                    break;
                default:
                    throw new InvalidOperationException("A feature set of the type " + FeatureType + " can't be saved as a shapefile.");
            }

            var columns = DataTable.Columns.Cast<DataColumn>().ToList();
            var fields = new List<DbfField>();
            var names = new List<string>();
            foreach (var column in columns)
            {
                var name = column.ColumnName.Length > 10 ? column.ColumnName.Substring(0, 10) : column.ColumnName;
                for (var n = 1; names.Contains(name, StringComparer.OrdinalIgnoreCase); n++)
                {
                    name = name.Substring(0, Math.Min(name.Length, 10 - n.ToString().Length)) + n;
                }
                names.Add(name);
                fields.Add(dbfField(name, column));
            }

            var options = new ShapefileWriterOptions(shapeType, fields.ToArray())
            {
                Projection = Projection?.ToEsriString()
            };
            using (var writer = EsriShapefile.OpenWrite(fileName, options))
            {
                foreach (var feature in Features)
                {
                    // a feature without geometry is written as an empty (null shape) record
                    writer.Geometry = NtsConverter.ToNts(feature.BasicGeometry) ?? NtsConverter.Empty(shapeType);
                    for (var i = 0; i < columns.Count; i++)
                    {
                        var value = feature.DataRow[columns[i]];
                        writer.Fields[names[i]].Value = value == DBNull.Value || value == null
                            ? null
                            : fields[i] is DbfCharacterField ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : value;
                    }
                    writer.Write();
                }
            }
        }

        private DbfField dbfField(string name, DataColumn column)
        {
            var type = column.DataType;
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte))
            {
                return new DbfNumericInt32Field(name);
            }
            if (type == typeof(long))
            {
                return new DbfNumericInt64Field(name);
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return new DbfNumericDoubleField(name);
            }
            if (type == typeof(bool))
            {
                return new DbfLogicalField(name);
            }
            if (type == typeof(DateTime))
            {
                return new DbfDateField(name);
            }
            var length = DataTable.Rows.Cast<DataRow>()
                .Select(r => r[column] == DBNull.Value ? 0 : Convert.ToString(r[column], System.Globalization.CultureInfo.InvariantCulture).Length)
                .DefaultIfEmpty(0).Max();
            return new DbfCharacterField(name, Math.Max(1, Math.Min(254, length)));
        }
    }

    public class Shapefile : FeatureSet
    {
        private Shapefile(FeatureType featureType)
            : base(featureType)
        {
        }

        public static Shapefile OpenFile(string fileName)
        {
            return OpenFile(fileName, null);
        }

        /// <summary>Reads the whole shapefile (geometries, attributes and the .prj coordinate system if there is one).</summary>
        public static Shapefile OpenFile(string fileName, IProgressHandler progressHandler)
        {
            var message = "Reading from " + Path.GetFileName(fileName);
            progressHandler?.Progress(fileName, 0, message);
            using (var reader = EsriShapefile.OpenRead(fileName))
            {
                FeatureType featureType;
                switch (reader.ShapeType)
                {
                    case ShapeType.Point:
                    case ShapeType.PointM:
                    case ShapeType.PointZM:
                        featureType = FeatureType.Point;
                        break;
                    case ShapeType.MultiPoint:
                    case ShapeType.MultiPointM:
                    case ShapeType.MultiPointZM:
                        featureType = FeatureType.MultiPoint;
                        break;
                    case ShapeType.PolyLine:
                    case ShapeType.PolyLineM:
                    case ShapeType.PolyLineZM:
                        featureType = FeatureType.Line;
                        break;
                    case ShapeType.Polygon:
                    case ShapeType.PolygonM:
                    case ShapeType.PolygonZM:
                        featureType = FeatureType.Polygon;
                        break;
                    default:
                        featureType = FeatureType.Unspecified;
                        break;
                }

                var shapefile = new Shapefile(featureType) { Name = Path.GetFileNameWithoutExtension(fileName) };
                foreach (DbfField field in reader.Fields)
                {
                    shapefile.DataTable.Columns.Add(field.Name, columnType(field));
                }

                if (!string.IsNullOrWhiteSpace(reader.Projection))
                {
                    try
                    {
                        shapefile.Projection = ProjectionInfo.FromEsriString(reader.Projection);
                    }
                    catch (Exception)
                    {
                        shapefile.Projection = null; // a .prj that can't be read: the coordinates can't be reprojected
                    }
                }

                var count = Math.Max(1, reader.RecordCount);
                var index = 0;
                var lastPercent = 0;
                while (reader.Read(out var deleted))
                {
                    if (deleted)
                    {
                        continue;
                    }
                    var row = shapefile.DataTable.NewRow();
                    for (var i = 0; i < reader.Fields.Count; i++)
                    {
                        row[i] = reader.Fields[i].Value ?? DBNull.Value;
                    }
                    shapefile.DataTable.Rows.Add(row);
                    // a record of one part is that part (a polygon, a line), as it is in the file
                    var geometry = reader.Geometry;
                    if ((geometry is NetTopologySuite.Geometries.MultiPolygon || geometry is NetTopologySuite.Geometries.MultiLineString) && geometry.NumGeometries == 1)
                    {
                        geometry = geometry.GetGeometryN(0);
                    }
                    shapefile.Features.Add(new Feature(NtsConverter.FromNts(geometry), row));

                    var percent = (int)(++index * 100L / count);
                    if (progressHandler != null && percent >= lastPercent + 5)
                    {
                        lastPercent = percent;
                        progressHandler.Progress(fileName, percent, message);
                    }
                }
                progressHandler?.Progress(fileName, 100, message);
                return shapefile;
            }
        }

        private static Type columnType(DbfField field)
        {
            switch (field)
            {
                case DbfNumericInt32Field _:
                    return typeof(int);
                case DbfNumericInt64Field _:
                    return typeof(long);
                case DbfNumericDecimalField _:
                    return typeof(decimal);
                case DbfNumericDoubleField _:
                case DbfFloatField _:
                    return typeof(double);
                case DbfLogicalField _:
                    return typeof(bool);
                case DbfDateField _:
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }
    }
}
