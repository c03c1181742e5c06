// Stand-in for netDxf.Entities (not served): the drawing entities the program reads from and writes to
// DXF: points, texts, lines, arcs, circles, ellipses, light and 3D polylines, polyface meshes and 3D faces.
using System;
using System.Collections.Generic;
using netDxf.Tables;

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public AciColor Color { get; set; } = AciColor.ByLayer;

        public Layer Layer { get; set; } = Layer.Default;

        /// <summary>The line type; null is "by layer".</summary>
        public Linetype Linetype { get; set; }

        public bool IsVisible { get; set; } = true;
    }

    public class Point : EntityObject
    {
        public Point(double x, double y, double z)
        {
            Position = new Vector3(x, y, z);
        }

        public Vector3 Position { get; }
    }

    public enum TextAlignment
    {
        BaselineLeft,
        BottomCenter
    }

    public class Text : EntityObject
    {
        public Text(string text, Vector3 position, double height)
        {
            Value = text;
            Position = position;
            Height = height;
        }

        public string Value { get; }

        public Vector3 Position { get; }

        public double Height { get; set; }

        /// <summary>The width factor of the letters (1 is normal).</summary>
        public double Width { get; set; } = 1;

        public TextAlignment Alignment { get; set; }
    }

    public class Line : EntityObject
    {
        internal Line(Vector3 startPoint, Vector3 endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Vector3 StartPoint { get; }

        public Vector3 EndPoint { get; }
    }

    public class Arc : EntityObject
    {
        internal Arc()
        {
        }

        public Vector3 Center { get; set; }

        public double Radius { get; set; }

        /// <summary>Degrees, counterclockwise from the X axis.</summary>
        public double StartAngle { get; internal set; }

        /// <summary>Degrees, counterclockwise from the X axis.</summary>
        public double EndAngle { get; internal set; }

        /// <summary>The arc as a light polyline of that many vertexes, from the start to the end angle.</summary>
        public LwPolyline ToPolyline(int precision)
        {
            precision = Math.Max(2, precision);
            var end = EndAngle;
            while (end <= StartAngle)
            {
                end += 360;
            }
            var polyline = new LwPolyline { Color = Color, Layer = Layer, Elevation = Center.Z };
            for (var i = 0; i < precision; i++)
            {
                var angle = (StartAngle + (end - StartAngle) * i / (precision - 1)) * Math.PI / 180;
                polyline.Vertexes.Add(new LwPolylineVertex(new Vector2(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle)), 0));
            }
            return polyline;
        }
    }

    public class Circle : EntityObject
    {
        internal Circle()
        {
        }

        public Vector3 Center { get; set; }

        public double Radius { get; set; }

        /// <summary>The circle as a closed light polyline of that many vertexes.</summary>
        public LwPolyline ToPolyline(int precision)
        {
            precision = Math.Max(3, precision);
            var polyline = new LwPolyline { Color = Color, Layer = Layer, IsClosed = true, Elevation = Center.Z };
            for (var i = 0; i < precision; i++)
            {
                var angle = 2 * Math.PI * i / precision;
                polyline.Vertexes.Add(new LwPolylineVertex(new Vector2(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle)), 0));
            }
            return polyline;
        }
    }

    public class Ellipse : EntityObject
    {
        internal Ellipse()
        {
        }

        public Vector3 Center { get; set; }

        /// <summary>The direction of the major axis, as a unit vector.</summary>
        internal Vector3 MajorAxisDirection { get; set; }

        /// <summary>The length of the whole major axis.</summary>
        public double MajorAxis { get; set; }

        /// <summary>The length of the whole minor axis.</summary>
        public double MinorAxis { get; set; }

        /// <summary>Radians; 0 and 2π for a whole ellipse.</summary>
        internal double StartParameter { get; set; }

        internal double EndParameter { get; set; } = 2 * Math.PI;

        /// <summary>The ellipse (or its arc) as a light polyline of that many vertexes.</summary>
        public LwPolyline ToPolyline(int precision)
        {
            precision = Math.Max(3, precision);
            var end = EndParameter;
            while (end <= StartParameter)
            {
                end += 2 * Math.PI;
            }
            var whole = Math.Abs(end - StartParameter - 2 * Math.PI) < 1e-9;
            var polyline = new LwPolyline { Color = Color, Layer = Layer, IsClosed = whole, Elevation = Center.Z };
            var count = whole ? precision : precision - 1;
            var (ux, uy) = (MajorAxisDirection.X, MajorAxisDirection.Y);
            for (var i = 0; i < precision; i++)
            {
                var t = StartParameter + (end - StartParameter) * i / count;
                var x = Center.X + (Math.Cos(t) * ux * MajorAxis - Math.Sin(t) * uy * MinorAxis) / 2;
                var y = Center.Y + (Math.Cos(t) * uy * MajorAxis + Math.Sin(t) * ux * MinorAxis) / 2;
                polyline.Vertexes.Add(new LwPolylineVertex(new Vector2(x, y), 0));
            }
            return polyline;
        }
    }

    public class LwPolylineVertex
    {
        /// <summary>A vertex; bulge is the tangent of a quarter of the arc's angle to the next vertex (0: straight).</summary>
        public LwPolylineVertex(Vector2 position, double bulge)
        {
            Position = position;
            Bulge = bulge;
        }

        public Vector2 Position { get; }

        public double Bulge { get; }
    }

    /// <summary>A light (2D) polyline: its vertexes lie at one elevation.</summary>
    public class LwPolyline : EntityObject
    {
        public List<LwPolylineVertex> Vertexes { get; } = new List<LwPolylineVertex>();

        public bool IsClosed { get; set; }

        internal double Elevation { get; set; }
    }

    public class PolylineVertex
    {
        public PolylineVertex(double x, double y, double z)
        {
            Position = new Vector3(x, y, z);
        }

        public Vector3 Position { get; }
    }

    /// <summary>A 3D polyline.</summary>
    public class Polyline : EntityObject
    {
        public List<PolylineVertex> Vertexes { get; } = new List<PolylineVertex>();

        public bool IsClosed { get; set; }
    }

    public class PolyfaceMeshVertex
    {
        public PolyfaceMeshVertex(double x, double y, double z)
        {
            Position = new Vector3(x, y, z);
        }

        public Vector3 Position { get; }
    }

    public class PolyfaceMeshFace
    {
        internal PolyfaceMeshFace(short[] vertexIndexes)
        {
            VertexIndexes = vertexIndexes;
        }

        /// <summary>The face's corners as 1-based indexes into the mesh's Vertexes.</summary>
        public short[] VertexIndexes { get; }
    }

    public class PolyfaceMesh : EntityObject
    {
        internal PolyfaceMesh()
        {
        }

        public List<PolyfaceMeshVertex> Vertexes { get; } = new List<PolyfaceMeshVertex>();

        public List<PolyfaceMeshFace> Faces { get; } = new List<PolyfaceMeshFace>();
    }

    public class Face3d : EntityObject
    {
        public Face3d(Vector3 firstVertex, Vector3 secondVertex, Vector3 thirdVertex)
            : this(firstVertex, secondVertex, thirdVertex, thirdVertex)
        {
        }

        internal Face3d(Vector3 firstVertex, Vector3 secondVertex, Vector3 thirdVertex, Vector3 fourthVertex)
        {
            FirstVertex = firstVertex;
            SecondVertex = secondVertex;
            ThirdVertex = thirdVertex;
            FourthVertex = fourthVertex;
        }

        public Vector3 FirstVertex { get; }

        public Vector3 SecondVertex { get; }

        public Vector3 ThirdVertex { get; }

        internal Vector3 FourthVertex { get; }
    }
}
