/*
 * The part of a LandXML document the LandXML import reads: surfaces (points, faces, boundaries,
 * breaklines) and alignments (lines, curves, spirals, irregular lines), read with XmlSerializer.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ImportExportLib.LandXML.LandXMLSubClasses;

namespace ImportExportLib.LandXML
{
    [XmlRoot("LandXML")]
    public class LandXMLFormat
    {
        public Surfaces Surfaces { get; set; } = new Surfaces();

        public Alignments Alignments { get; set; } = new Alignments();
    }
}

namespace ImportExportLib.LandXML.LandXMLSubClasses
{
    public enum StateType
    {
        [XmlEnum("existing")] Existing,
        [XmlEnum("proposed")] Proposed,
        [XmlEnum("abandoned")] Abandoned,
        [XmlEnum("destroyed")] Destroyed
    }

    /// <summary>Elements that give their points as "y x z y x z …" (3D) or "y x y x …" (2D) lists.</summary>
    public interface IHasPointLists
    {
        string PntList2D { get; }
        string PntList3D { get; }
    }

    /// <summary>A point given as the text "y x [z]".</summary>
    public class PointType
    {
        [XmlText]
        public string Text { get; set; }
    }

    public class Surfaces
    {
        [XmlElement("Surface")]
        public List<Surface> Surface { get; set; } = new List<Surface>();
    }

    public class Surface
    {
        [XmlAttribute("name")] public string Name { get; set; }
        [XmlAttribute("desc")] public string Desc { get; set; }
        [XmlAttribute("state")] public StateType State { get; set; }
        public SourceData SourceData { get; set; } = new SourceData();
        public Definition Definition { get; set; } = new Definition();
    }

    public class Definition
    {
        public Pnts Pnts { get; set; } = new Pnts();
        public Faces Faces { get; set; } = new Faces();
    }

    public class Pnts
    {
        [XmlElement("P")]
        public List<P> P { get; set; } = new List<P>();
    }

    public class P
    {
        [XmlAttribute("id")] public string Id { get; set; }
        [XmlText] public string Text { get; set; }
    }

    public class Faces
    {
        [XmlElement("F")]
        public List<F> F { get; set; } = new List<F>();
    }

    /// <summary>A face by its point ids; i="1" marks an invisible face.</summary>
    public class F
    {
        [XmlAttribute("i")] public string I { get; set; }
        [XmlText] public string Text { get; set; }
    }

    public class SourceData
    {
        public Boundaries Boundaries { get; set; } = new Boundaries();
        public Breaklines Breaklines { get; set; } = new Breaklines();
    }

    public class Boundaries
    {
        [XmlElement("Boundary")]
        public List<Boundary> Boundary { get; set; } = new List<Boundary>();
    }

    public class Breaklines
    {
        [XmlElement("Breakline")]
        public List<Breakline> Breakline { get; set; } = new List<Breakline>();
    }

    public abstract class PointListElement : IHasPointLists
    {
        [XmlAttribute("name")] public string Name { get; set; }
        [XmlAttribute("desc")] public string Desc { get; set; }
        public string PntList2D { get; set; }
        public string PntList3D { get; set; }
    }

    public class Boundary : PointListElement
    {
    }

    public class Breakline : PointListElement
    {
        [XmlAttribute("state")] public StateType State { get; set; }
    }

    public class Alignments
    {
        [XmlElement("Alignment")]
        public List<Alignment> Alignment { get; set; } = new List<Alignment>();
    }

    public class Alignment
    {
        [XmlAttribute("name")] public string Name { get; set; }
        [XmlAttribute("desc")] public string Desc { get; set; }
        public CoordGeom CoordGeom { get; set; } = new CoordGeom();
    }

    public class CoordGeom
    {
        [XmlElement("Line", typeof(Line))]
        [XmlElement("Spiral", typeof(Spiral))]
        [XmlElement("Curve", typeof(Curve))]
        [XmlElement("IrregularLine", typeof(IrregularLine))]
        public List<CoordGeomElement> Elements { get; set; } = new List<CoordGeomElement>();
    }

    public abstract class CoordGeomElement
    {
        public PointType Start { get; set; }
        public PointType End { get; set; }
    }

    public class Line : CoordGeomElement
    {
    }

    public class Spiral : CoordGeomElement
    {
        [XmlAttribute("spiType")] public string SpiType { get; set; }
    }

    public class Curve : CoordGeomElement
    {
        public enum CurveType
        {
            [XmlEnum("arc")] Arc,
            [XmlEnum("chord")] Chord
        }

        public enum Chirality
        {
            None,
            [XmlEnum("cw")] Clockwise,
            [XmlEnum("ccw")] CounterClockwise
        }

        [XmlAttribute("crvType")] public CurveType CrvType { get; set; }
        [XmlAttribute("rot")] public Chirality Rot { get; set; }
        public PointType Center { get; set; }
    }

    public class IrregularLine : CoordGeomElement, IHasPointLists
    {
        public string PntList2D { get; set; }
        public string PntList3D { get; set; }
    }
}
