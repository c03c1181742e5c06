/*
 * Plain data classes that XmlSerializer maps to and from a field-level survey document. The origin
 * holds lat, lon and alt attributes plus gps_offset and transform points. The survey holds
 * benchmarks, survey points, a boundary and section lines. Autoslope designs hold depth and slope
 * limits and segmented pipe sizes, and a revision holds a changed flag over a byte value. Many
 * setters round on assignment, so values read from XML are rounded as they load. SectionLine is
 * not serialized; the helper code fills it with already converted points.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace ImportExportLib.QuareNo.FieldLevelXml
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using CommonLib.HelperCode;
    using MapLib;

    /// <summary>
    /// Anchor for turning the survey's local x/y/z values into geographic positions. The helpers
    /// pass lon and lat as the start point and subtract gps_offset from every point.
    /// </summary>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_levelOrigin
    {

        /// <summary>
        /// Subtracted from each local point before its distance and bearing are measured. The
        /// helpers dereference it without a null check, so a document whose origin lacks gps_offset
        /// cannot be converted.
        /// </summary>
        private field_level_xyzPoint _gps_offsetField;

        private field_level_xyzPoint _transformField;

        private double _latField;

        private double _lonField;

        private double _altField;

        public field_levelOrigin()
        {
        }

        /// <summary>
        /// Maps X to lon, Y to lat and Z to alt. Only alt goes through rounding, so Z 12.345678 is
        /// stored as 12.3457 while lat and lon stay exact.
        /// </summary>
        public field_levelOrigin(XYZPoint pointLL)
            : this()
        {
            this.lon = pointLL.X;
            this.lat = pointLL.Y;
            this.alt = pointLL.Z;
        }

        /// <remarks/>
        public field_level_xyzPoint gps_offset
        {
            get { return this._gps_offsetField; }
            set { this._gps_offsetField = value; }
        }

        /// <remarks/>
        public field_level_xyzPoint transform
        {
            get { return this._transformField; }
            set { this._transformField = value; }
        }

        /// <remarks/>
        [XmlAttribute]
        public double lat
        {
            get { return this._latField; }
            set { this._latField = value; }
        }

        /// <remarks/>
        [XmlAttribute]
        public double lon
        {
            get { return this._lonField; }
            set { this._lonField = value; }
        }

        /// <remarks/>
        [XmlAttribute]
        public double alt
        {
            get { return this._altField; }
            // Math.Round with its default midpoint rule, which rounds halves to even, at four
            // decimals.
            set { this._altField = Math.Round(value, 4); }
        }
    }

    /// <remarks/>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_levelSurvey
    {

        /// <summary>
        /// Each array serializes as a wrapper element named after its property, holding one pt
        /// child per entry. Null entries are skipped on write because IsNullable is false.
        /// </summary>
        private field_levelSurveyBenchmarkPT[] _benchmarksField;

        private field_level_xyzPoint[] _survey_pointsField;

        /// <summary>
        /// Read by LoadBoundaryPoints in the same way as survey_points.
        /// </summary>
        private field_level_xyzPoint[] _boundary;

        /// <summary>
        /// Unlike these wrapped arrays, each section line's points are pt elements placed directly
        /// inside the section_line element.
        /// </summary>
        private field_levelSurveySection_line[] _section_linesField;

        public field_levelSurvey()
        {
        }

        /// <remarks/>
        [XmlArrayItem("pt", IsNullable = false)]
        public field_levelSurveyBenchmarkPT[] benchmarks
        {
            get { return this._benchmarksField; }
            set { this._benchmarksField = value; }
        }

        /// <remarks/>
        [XmlArrayItem("pt", IsNullable = false)]
        public field_level_xyzPoint[] survey_points
        {
            get { return this._survey_pointsField; }
            set { this._survey_pointsField = value; }
        }

        /// <remarks/>
        [XmlArrayItem("pt", IsNullable = false)]
        public field_level_xyzPoint[] boundary
        {
            get { return this._boundary; }
            set { this._boundary = value; }
        }

        /// <remarks/>
        [XmlArrayItem("section_line", IsNullable = false)]
        public field_levelSurveySection_line[] section_lines
        {
            get { return this._section_linesField; }
            set { this._section_linesField = value; }
        }
    }

    /// <remarks/>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_level_xyzPoint
    {

        /// <summary>
        /// x and y keep three decimals and z keeps four, both on load and on code assignment. For
        /// example, x 101.23456 becomes 101.235 and z 2.123456 becomes 2.1235.
        /// </summary>
        private double _xField;

        private double _yField;

        private double _zField;

        /// <remarks/>
        public double x
        {
            get { return this._xField; }
            set { this._xField = Math.Round(value, 3); }
        }

        /// <remarks/>
        public double y
        {
            get { return this._yField; }
            set { this._yField = Math.Round(value, 3); }
        }

        /// <remarks/>
        public double z
        {
            get { return this._zField; }
            set { this._zField = Math.Round(value, 4); }
        }
    }

    /// <remarks/>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_levelSurveySection_line
    {

        /// <summary>
        /// XmlElement without a wrapper means every pt child of a section_line element lands here
        /// in document order. When there are no pt children this stays null, and LoadSectionLines
        /// then drops the line.
        /// </summary>
        private field_level_xyzPoint[] _ptField;

        private string _idField;

        private string _nameField;

        /// <remarks/>
        [XmlElement("pt")]
        public field_level_xyzPoint[] pt
        {
            get { return this._ptField; }
            set { this._ptField = value; }
        }

        /// <remarks/>
        [XmlAttribute]
        public string id
        {
            get { return this._idField; }
            set { this._idField = value; }
        }

        /// <remarks/>
        [XmlAttribute]
        public string name
        {
            get { return this._nameField; }
            set { this._nameField = value; }
        }
    }

    /// <remarks/>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_levelSurveyBenchmarkPT : field_level_xyzPoint
    {

        /// <summary>
        /// Inherits the rounded x, y and z elements and adds an id attribute. LoadMarkers uses that
        /// id as the label of the converted point.
        /// </summary>
        private string _idField;

        /// <remarks/>
        [XmlAttribute]
        public string id
        {
            get { return this._idField; }
            set { this._idField = value; }
        }
    }

    /// <remarks/>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_levelAutoslope_design
    {

        /// <summary>
        /// Serialized as child elements, with section_line as the only attribute. The five depth
        /// and slope values round to four decimals and optimal_to_outlet rounds to three.
        /// </summary>
        private double _min_slopeField;

        private double _min_depthField;

        private double _max_depthField;

        private double _optimal_depthField;

        private double _outlet_depthField;

        private double _optimal_to_outletField;

        /// <summary>
        /// Stored as a byte, so an XML value outside 0 to 255 makes deserialization fail.
        /// </summary>
        private byte _filter_levelField;

        private bool _last_pt_outletField;

        private string _pipe_typeField;

        /// <summary>
        /// Written as a pipe_sizes wrapper with one segment child per entry.
        /// </summary>
        private field_levelAutoslope_designSegment[] _pipe_sizesField;

        private string _section_lineField;

        /// <remarks/>
        public double min_slope
        {
            get { return this._min_slopeField; }
            set { this._min_slopeField = Math.Round(value, 4); }
        }

        /// <remarks/>
        public double min_depth
        {
            get { return this._min_depthField; }
            set { this._min_depthField = Math.Round(value, 4); }
        }

        /// <remarks/>
        public double max_depth
        {
            get { return this._max_depthField; }
            set { this._max_depthField = Math.Round(value, 4); }
        }

        /// <remarks/>
        public double optimal_depth
        {
            get { return this._optimal_depthField; }
            set { this._optimal_depthField = Math.Round(value, 4); }
        }

        /// <remarks/>
        public double outlet_depth
        {
            get { return this._outlet_depthField; }
            set { this._outlet_depthField = Math.Round(value, 4); }
        }

        /// <remarks/>
        public double optimal_to_outlet
        {
            get { return this._optimal_to_outletField; }
            set { this._optimal_to_outletField = Math.Round(value, 3); }
        }

        /// <remarks/>
        public byte filter_level
        {
            get { return this._filter_levelField; }
            set { this._filter_levelField = value; }
        }

        /// <remarks/>
        public bool last_pt_outlet
        {
            get { return this._last_pt_outletField; }
            set { this._last_pt_outletField = value; }
        }

        /// <remarks/>
        public string pipe_type
        {
            get { return this._pipe_typeField; }
            set { this._pipe_typeField = value; }
        }

        /// <remarks/>
        [XmlArrayItem("segment", IsNullable = false)]
        public field_levelAutoslope_designSegment[] pipe_sizes
        {
            get { return this._pipe_sizesField; }
            set { this._pipe_sizesField = value; }
        }

        /// <remarks/>
        [XmlAttribute]
        public string section_line
        {
            get { return this._section_lineField; }
            set { this._section_lineField = value; }
        }
    }

    /// <remarks/>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_levelAutoslope_designSegment
    {

        /// <summary>
        /// Each segment carries an optional end attribute, with the size itself as the element's
        /// text.
        /// </summary>
        private ushort _endField;

        /// <summary>
        /// Follows the XmlSerializer Specified pattern. On read it turns true only when an end
        /// attribute was present, and on write end is emitted only when it is true. XmlIgnore keeps
        /// the flag itself out of the XML.
        /// </summary>
        private bool _endFieldSpecified;

        private double _valueField;

        /// <remarks/>
        [XmlAttribute]
        public ushort end
        {
            get { return this._endField; }
            set { this._endField = value; }
        }

        /// <remarks/>
        [XmlIgnore]
        public bool endSpecified
        {
            get { return this._endFieldSpecified; }
            set { this._endFieldSpecified = value; }
        }

        /// <remarks/>
        [XmlText]
        public double Value
        {
            get { return this._valueField; }
            set { this._valueField = value; }
        }
    }

    /// <remarks/>
    [XmlType(AnonymousType = true)]
    [DesignerCategory("code")]
    [Serializable]
    public class field_levelRevision
    {

        /// <summary>
        /// The changed attribute sits beside the byte text content, which has the same 0 to 255
        /// limit.
        /// </summary>
        private bool _changedField;

        private byte _valueField;

        /// <remarks/>
        [XmlAttribute]
        public bool changed
        {
            get { return this._changedField; }
            set { this._changedField = value; }
        }

        /// <remarks/>
        [XmlText]
        public byte Value
        {
            get { return this._valueField; }
            set { this._valueField = value; }
        }
    }


    /// <summary>
    /// The constructor stores the given list reference as is, without copying it.
    /// </summary>
    public class SectionLine
    {
        public SectionLine(string id, string name, List<XYZPoint> line)
        {
            this.Id = id;
            this.Name = name;
            this.Line = line;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public List<XYZPoint> Line { get; set; }
    }
}
