// Stand-in for netDxf.DxfDocument (not served): a drawing read from and written to ASCII DXF (R12
// layout: HEADER, TABLES with the line types and layers, ENTITIES). Binary DXF isn't read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using netDxf.Collections;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;

namespace netDxf
{
    public class DxfDocument
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly EntityCollection _entities = new EntityCollection();

        /// <summary>The drawing's name (the file name without extension when loaded).</summary>
        public string Name { get; set; }

        /// <summary>Comment lines (group 999) at the top of the file.</summary>
        public List<string> Comments { get; } = new List<string>();

        public IEnumerable<Point> Points => _entities.OfType<Point>();

        public IEnumerable<Text> Texts => _entities.OfType<Text>();

        public IEnumerable<Line> Lines => _entities.OfType<Line>();

        public IEnumerable<Arc> Arcs => _entities.OfType<Arc>();

        public IEnumerable<Circle> Circles => _entities.OfType<Circle>();

        public IEnumerable<Ellipse> Ellipses => _entities.OfType<Ellipse>();

        public IEnumerable<LwPolyline> LwPolylines => _entities.OfType<LwPolyline>();

        public IEnumerable<Polyline> Polylines => _entities.OfType<Polyline>();

        public IEnumerable<PolyfaceMesh> PolyfaceMeshes => _entities.OfType<PolyfaceMesh>();

        public IEnumerable<Face3d> Faces3d => _entities.OfType<Face3d>();

        public void AddEntity(EntityObject entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            _entities.Add(entity);
        }

        public void Save(string file)
        {
            var w = new StringBuilder();
            void pair(int code, string value) => w.Append(code.ToString(Inv).PadLeft(3)).Append("\r\n").Append(value).Append("\r\n");
            void num(int code, double value) => pair(code, value.ToString("0.0###############", Inv));
            void point(int code, Vector3 v)
            {
                num(code, v.X);
                num(code + 10, v.Y);
                num(code + 20, v.Z);
            }
            void common(EntityObject e)
            {
                pair(8, e.Layer?.Name ?? "0");
                if (e.Linetype != null)
                {
                    pair(6, e.Linetype.Name);
                }
                if (e.Color != null && !e.Color.IsByLayer)
                {
                    pair(62, e.Color.Index.ToString(Inv));
                }
                if (!e.IsVisible)
                {
                    pair(60, "1");
                }
            }

            foreach (var comment in Comments)
            {
                pair(999, (comment ?? "").Replace("\r", " ").Replace("\n", " "));
            }
            pair(0, "SECTION");
            pair(2, "HEADER");
            pair(9, "$ACADVER");
            pair(1, HeaderVariables.AcadVer);
            pair(0, "ENDSEC");

            // tables: every line type and layer the entities use must be defined
            var linetypes = new List<Linetype> { Linetype.Continuous };
            foreach (var linetype in _entities.All.Select(e => e.Linetype).Where(l => l != null))
            {
                if (!linetypes.Any(l => string.Equals(l.Name, linetype.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    linetypes.Add(linetype);
                }
            }
            var layers = new List<Layer> { Layer.Default };
            foreach (var layer in _entities.All.Select(e => e.Layer).Where(l => l != null))
            {
                if (!layers.Any(l => string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    layers.Add(layer);
                }
            }
            pair(0, "SECTION");
            pair(2, "TABLES");
            pair(0, "TABLE");
            pair(2, "LTYPE");
            pair(70, linetypes.Count.ToString(Inv));
            foreach (var linetype in linetypes)
            {
                pair(0, "LTYPE");
                pair(2, linetype.Name);
                pair(70, "0");
                pair(3, linetype.Description ?? "");
                pair(72, "65");
                pair(73, "0");
                num(40, 0);
            }
            pair(0, "ENDTAB");
            pair(0, "TABLE");
            pair(2, "LAYER");
            pair(70, layers.Count.ToString(Inv));
            foreach (var layer in layers)
            {
                pair(0, "LAYER");
                pair(2, layer.Name);
                pair(70, "0");
                pair(62, (layer.Color?.Index ?? 7).ToString(Inv));
                pair(6, "CONTINUOUS");
            }
            pair(0, "ENDTAB");
            pair(0, "ENDSEC");

            pair(0, "SECTION");
            pair(2, "ENTITIES");
            foreach (var entity in _entities.All)
            {
                switch (entity)
                {
                    case Point p:
                        pair(0, "POINT");
                        common(p);
                        point(10, p.Position);
                        break;
                    case Text t:
                        pair(0, "TEXT");
                        common(t);
                        point(10, t.Position);
                        num(40, t.Height);
                        pair(1, (t.Value ?? "").Replace("\r", " ").Replace("\n", " "));
                        num(41, t.Width);
                        if (t.Alignment == TextAlignment.BottomCenter)
                        {
                            pair(72, "1");
                            point(11, t.Position);
                            pair(73, "1");
                        }
                        break;
                    case Line l:
                        pair(0, "LINE");
                        common(l);
                        point(10, l.StartPoint);
                        point(11, l.EndPoint);
                        break;
                    case Arc a:
                        pair(0, "ARC");
                        common(a);
                        point(10, a.Center);
                        num(40, a.Radius);
                        num(50, a.StartAngle);
                        num(51, a.EndAngle);
                        break;
                    case Circle c:
                        pair(0, "CIRCLE");
                        common(c);
                        point(10, c.Center);
                        num(40, c.Radius);
                        break;
                    case Ellipse el:
                        pair(0, "ELLIPSE");
                        common(el);
                        point(10, el.Center);
                        point(11, new Vector3(el.MajorAxisDirection.X * el.MajorAxis / 2, el.MajorAxisDirection.Y * el.MajorAxis / 2, 0));
                        num(40, el.MinorAxis / el.MajorAxis);
                        num(41, el.StartParameter);
                        num(42, el.EndParameter);
                        break;
                    case LwPolyline lw:
                        pair(0, "LWPOLYLINE");
                        common(lw);
                        pair(90, lw.Vertexes.Count.ToString(Inv));
                        pair(70, lw.IsClosed ? "1" : "0");
                        num(38, lw.Elevation);
                        foreach (var v in lw.Vertexes)
                        {
                            num(10, v.Position.X);
                            num(20, v.Position.Y);
                            if (v.Bulge != 0)
                            {
                                num(42, v.Bulge);
                            }
                        }
                        break;
                    case Polyline pl:
                        pair(0, "POLYLINE");
                        common(pl);
                        pair(66, "1");
                        point(10, new Vector3(0, 0, 0));
                        pair(70, (8 | (pl.IsClosed ? 1 : 0)).ToString(Inv));
                        foreach (var v in pl.Vertexes)
                        {
                            pair(0, "VERTEX");
                            pair(8, pl.Layer?.Name ?? "0");
                            point(10, v.Position);
                            pair(70, "32");
                        }
                        pair(0, "SEQEND");
                        pair(8, pl.Layer?.Name ?? "0");
                        break;
                    case PolyfaceMesh mesh:
                        pair(0, "POLYLINE");
                        common(mesh);
                        pair(66, "1");
                        point(10, new Vector3(0, 0, 0));
                        pair(70, "64");
                        pair(71, mesh.Vertexes.Count.ToString(Inv));
                        pair(72, mesh.Faces.Count.ToString(Inv));
                        foreach (var v in mesh.Vertexes)
                        {
                            pair(0, "VERTEX");
                            pair(8, mesh.Layer?.Name ?? "0");
                            point(10, v.Position);
                            pair(70, "192");
                        }
                        foreach (var f in mesh.Faces)
                        {
                            pair(0, "VERTEX");
                            pair(8, mesh.Layer?.Name ?? "0");
                            point(10, new Vector3(0, 0, 0));
                            pair(70, "128");
                            for (var i = 0; i < f.VertexIndexes.Length && i < 4; i++)
                            {
                                pair(71 + i, f.VertexIndexes[i].ToString(Inv));
                            }
                        }
                        pair(0, "SEQEND");
                        pair(8, mesh.Layer?.Name ?? "0");
                        break;
                    case Face3d face:
                        pair(0, "3DFACE");
                        common(face);
                        point(10, face.FirstVertex);
                        point(11, face.SecondVertex);
                        point(12, face.ThirdVertex);
                        point(13, face.FourthVertex);
                        break;
                }
            }
            pair(0, "ENDSEC");
            pair(0, "EOF");
            File.WriteAllText(file, w.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Reads an ASCII DXF file: its layers and the entities POINT, TEXT, LINE, ARC, CIRCLE, ELLIPSE,
        /// LWPOLYLINE, POLYLINE (3D polylines, 2D polylines and polyface meshes) and 3DFACE of the ENTITIES
        /// section; other entities and blocks are skipped. Null when the file isn't DXF.
        /// </summary>
        public static DxfDocument Load(string file)
        {
            var bytes = File.ReadAllBytes(file);
            var sentinel = Encoding.ASCII.GetBytes("AutoCAD Binary DXF");
            if (bytes.Length >= sentinel.Length && bytes.Take(sentinel.Length).SequenceEqual(sentinel))
            {
                throw new NotSupportedException("'" + Path.GetFileName(file) + "' is a binary DXF file; only ASCII (text) DXF files can be read. Save it as ASCII DXF and try again.");
            }
            var lines = Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var pairs = new List<(int Code, string Value)>();
            for (var i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, Inv, out var code))
                {
                    return null;
                }
                pairs.Add((code, lines[i + 1]));
            }
            if (!pairs.Any(p => p.Code == 0 && p.Value.Trim() == "SECTION"))
            {
                return null;
            }

            var document = new DxfDocument { Name = Path.GetFileNameWithoutExtension(file) };
            document.Comments.AddRange(pairs.Where(p => p.Code == 999).Select(p => p.Value));
            var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
            var linetypes = new Dictionary<string, Linetype>(StringComparer.OrdinalIgnoreCase);

            // split into records, each starting at a group 0
            var records = new List<List<(int Code, string Value)>>();
            foreach (var p in pairs.Where(p => p.Code != 999))
            {
                if (p.Code == 0 || records.Count == 0)
                {
                    records.Add(new List<(int, string)>());
                }
                records[records.Count - 1].Add((p.Code, p.Code == 1 ? p.Value : p.Value.Trim()));
            }

            string section = null;
            for (var r = 0; r < records.Count; r++)
            {
                var record = records[r];
                var type = record[0].Code == 0 ? record[0].Value : null;
                if (type == "SECTION")
                {
                    section = value(record, 2);
                    continue;
                }
                if (type == "ENDSEC")
                {
                    section = null;
                    continue;
                }
                if (section == "TABLES" && type == "LAYER" && value(record, 2) != null)
                {
                    var layer = new Layer(value(record, 2));
                    var index = value(record, 62);
                    if (index != null)
                    {
                        layer.Color = new AciColor((short)Math.Abs(int.Parse(index, Inv)));
                    }
                    var trueColor = value(record, 420);
                    if (trueColor != null)
                    {
                        layer.Color = AciColor.FromTrueColor(int.Parse(trueColor, Inv));
                    }
                    layers[layer.Name] = layer;
                    continue;
                }
                if (section == "TABLES" && type == "LTYPE" && value(record, 2) != null)
                {
                    linetypes[value(record, 2)] = new Linetype(value(record, 2), value(record, 3));
                    continue;
                }
                if (section != "ENTITIES")
                {
                    continue;
                }

                EntityObject entity = null;
                switch (type)
                {
                    case "POINT":
                        var position = vector(record, 10);
                        entity = new Point(position.X, position.Y, position.Z);
                        break;
                    case "TEXT":
                        var alignment = (value(record, 72) ?? "0") == "1" && (value(record, 73) ?? "0") == "1"
                            ? TextAlignment.BottomCenter
                            : TextAlignment.BaselineLeft;
                        entity = new Text(value(record, 1) ?? "", vector(record, 10), number(record, 40))
                        {
                            Width = value(record, 41) == null ? 1 : number(record, 41),
                            Alignment = alignment
                        };
                        break;
                    case "LINE":
                        entity = new Line(vector(record, 10), vector(record, 11));
                        break;
                    case "ARC":
                        entity = new Arc { Center = vector(record, 10), Radius = number(record, 40), StartAngle = number(record, 50), EndAngle = number(record, 51) };
                        break;
                    case "CIRCLE":
                        entity = new Circle { Center = vector(record, 10), Radius = number(record, 40) };
                        break;
                    case "ELLIPSE":
                        var axis = vector(record, 11);
                        var major = 2 * Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
                        entity = new Ellipse
                        {
                            Center = vector(record, 10),
                            MajorAxisDirection = new Vector3(axis.X * 2 / major, axis.Y * 2 / major, 0),
                            MajorAxis = major,
                            MinorAxis = major * number(record, 40),
                            StartParameter = number(record, 41),
                            EndParameter = value(record, 42) == null ? 2 * Math.PI : number(record, 42)
                        };
                        break;
                    case "LWPOLYLINE":
                        var lw = new LwPolyline { IsClosed = (flags(record) & 1) != 0, Elevation = number(record, 38) };
                        double? x = null;
                        for (var i = 1; i < record.Count; i++)
                        {
                            var (code, text) = record[i];
                            if (code == 10)
                            {
                                x = parse(text);
                            }
                            else if (code == 20 && x.HasValue)
                            {
                                lw.Vertexes.Add(new LwPolylineVertex(new Vector2(x.Value, parse(text)), 0));
                                x = null;
                            }
                            else if (code == 42 && lw.Vertexes.Count > 0)
                            {
                                var last = lw.Vertexes[lw.Vertexes.Count - 1];
                                lw.Vertexes[lw.Vertexes.Count - 1] = new LwPolylineVertex(last.Position, parse(text));
                            }
                        }
                        entity = lw;
                        break;
                    case "POLYLINE":
                        var polylineFlags = flags(record);
                        var elevation = vector(record, 10).Z;
                        var vertexes = new List<List<(int Code, string Value)>>();
                        while (r + 1 < records.Count && records[r + 1][0].Value == "VERTEX")
                        {
                            vertexes.Add(records[++r]);
                        }
                        if (r + 1 < records.Count && records[r + 1][0].Value == "SEQEND")
                        {
                            r++;
                        }
                        if ((polylineFlags & 64) != 0)
                        {
                            var mesh = new PolyfaceMesh();
                            foreach (var v in vertexes)
                            {
                                var vertexFlags = flags(v);
                                if ((vertexFlags & 64) != 0)
                                {
                                    var p = vector(v, 10);
                                    mesh.Vertexes.Add(new PolyfaceMeshVertex(p.X, p.Y, p.Z));
                                }
                                else if ((vertexFlags & 128) != 0)
                                {
                                    var indexes = new[] { 71, 72, 73, 74 }.Select(c => value(v, c)).Where(t => t != null)
                                        .Select(t => Math.Abs(short.Parse(t, Inv))).Where(i => i != 0).ToArray();
                                    mesh.Faces.Add(new PolyfaceMeshFace(indexes));
                                }
                            }
                            entity = mesh;
                        }
                        else if ((polylineFlags & 16) == 0)
                        {
                            var polyline = new Polyline { IsClosed = (polylineFlags & 1) != 0 };
                            var is3d = (polylineFlags & 8) != 0;
                            foreach (var v in vertexes)
                            {
                                var p = vector(v, 10);
                                polyline.Vertexes.Add(new PolylineVertex(p.X, p.Y, is3d ? p.Z : elevation));
                            }
                            entity = polyline;
                        }
                        break;
                    case "3DFACE":
                        entity = new Face3d(vector(record, 10), vector(record, 11), vector(record, 12), vector(record, 13));
                        break;
                }
                if (entity == null)
                {
                    continue;
                }

                var layerName = value(record, 8) ?? "0";
                if (!layers.TryGetValue(layerName, out var entityLayer))
                {
                    entityLayer = new Layer(layerName);
                    layers[layerName] = entityLayer;
                }
                entity.Layer = entityLayer;
                var linetypeName = value(record, 6);
                if (linetypeName != null && !string.Equals(linetypeName, "BYLAYER", StringComparison.OrdinalIgnoreCase))
                {
                    entity.Linetype = linetypes.TryGetValue(linetypeName, out var lt) ? lt : new Linetype(linetypeName, "");
                }
                var colorIndex = value(record, 62);
                if (colorIndex != null)
                {
                    entity.Color = new AciColor((short)Math.Abs(int.Parse(colorIndex, Inv)));
                }
                var entityTrueColor = value(record, 420);
                if (entityTrueColor != null)
                {
                    entity.Color = AciColor.FromTrueColor(int.Parse(entityTrueColor, Inv));
                }
                entity.IsVisible = value(record, 60) != "1";
                document.AddEntity(entity);
            }
            return document;
        }

        private static string value(List<(int Code, string Value)> record, int code)
        {
            for (var i = 1; i < record.Count; i++)
            {
                if (record[i].Code == code)
                {
                    return record[i].Value;
                }
            }
            return null;
        }

        private static double parse(string text)
        {
            return double.Parse(text, NumberStyles.Float, Inv);
        }

        private static double number(List<(int Code, string Value)> record, int code)
        {
            var text = value(record, code);
            return text == null ? 0 : parse(text);
        }

        private static int flags(List<(int Code, string Value)> record)
        {
            var text = value(record, 70);
            return text == null ? 0 : int.Parse(text, Inv);
        }

        private static Vector3 vector(List<(int Code, string Value)> record, int code)
        {
            return new Vector3(number(record, code), number(record, code + 10), number(record, code + 20));
        }
    }
}
