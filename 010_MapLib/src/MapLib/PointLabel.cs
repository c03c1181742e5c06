/*
 * Represents a labelled survey point with a UTM position and an optional tag, and every property
 * raises change notification through setValue. When a GPS fix arrives,
 * UpdatedNewDistanceInfomation stores the offset from the fix to the point and a heading toward
 * it. Those display-only values are kept out of JSON and XML output. ToLatLonXYZ returns a copy
 * converted from UTM that keeps the original Z and tag.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace MapLib
{
    public class PointLabel : NotifyPropertyChanged
    {
        string _label = null;
        XYZPoint _position;
        object _tag;
        bool _showDistancesFromGps;
        Vector3D _distanceFromGps;
        double _headingFromGps;
        public PointLabel()
        {
        }

        public PointLabel(string label, XYZPoint position) : this(position)
        {
            Label = label;
        }

        public PointLabel(XYZPoint position) : this()
        {
            Position = position;
        }

        public string Label { get => _label;
            set => setValue(ref _label, value); }
  
       
            public XYZPoint Position { get => _position;
            set => setValue(ref _position, value); }

        public object Tag { get => _tag;
            set => setValue(ref _tag, value); }

        public override string ToString()
        {
            return Label;
        }

        [JsonIgnore]
        [XmlIgnore]
        public bool ShowDistancesFromGps { get => _showDistancesFromGps;
            set => setValue(ref _showDistancesFromGps, value); }

        [JsonIgnore]
        [XmlIgnore]
        public Vector3D DistanceFromGps { get => _distanceFromGps;
            set => setValue(ref _distanceFromGps, value); }

        [JsonIgnore]
        [XmlIgnore]
        public double HeadingFromGps { get => _headingFromGps;
            set => setValue(ref _headingFromGps, value); }

        public void UpdatedNewDistanceInfomation(Point3D newGps)
        {
            ShowDistancesFromGps = true;
            DistanceFromGps = Position.ToPoint3D() - newGps;
            // Atan2 gives a counterclockwise angle from the +X axis, and 90 minus it is a
            // clockwise angle from +Y, normalised to 0–360. For example, an offset of (0,1) gives
            // 0, (1,0) gives 90 and (-1,0) gives -90, which becomes 270.
            HeadingFromGps = AngleCalcs.NormalizeAngle0To360(90 - (Math.Atan2(DistanceFromGps.Y, DistanceFromGps.X) * 180.0 / Math.PI));

        }

        public XYZPoint ToLatLonXYZ(int UTMZone, string UTMNS)
        {
            var p = CoordsConvert.ConvertUtmToLl(Position, UTMZone, UTMNS);
            var pt = new XYZPoint(p.X, p.Y, Position.Z);
            pt.Tag = Tag;
            return pt;
        }
    }
}
