// Part of the stand-in for SharpKml (not served): turns KML XML into the element tree of SharpKml.Dom.
// Elements this model has no class for (ExtendedData, NetworkLink, LookAt, ...) are skipped.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Dom;
using SharpKml.Dom.GX;

namespace SharpKml.Base
{
    internal class KmlReader
    {
        private readonly bool _acceptNoNamespace;

        public KmlReader(bool acceptNoNamespace)
        {
            _acceptNoNamespace = acceptNoNamespace;
        }

        public Element Read(XElement x)
        {
            if (x == null || !isKml(x))
            {
                return null;
            }
            switch (x.Name.LocalName)
            {
                case "kml":
                    var kml = new Kml();
                    kml.Feature = x.Elements().Where(isKml).Select(readFeature).FirstOrDefault(f => f != null);
                    return kml;
                default:
                    return (Element)readFeature(x) ?? readGeometry(x);
            }
        }

        private bool isKml(XElement x)
        {
            var ns = x.Name.NamespaceName;
            return ns.StartsWith("http://www.opengis.net/kml/", StringComparison.Ordinal) ||
                   ns.StartsWith("http://earth.google.com/kml/", StringComparison.Ordinal) ||
                   ns == Element.GxNs.NamespaceName ||
                   (_acceptNoNamespace && ns.Length == 0);
        }

        private XElement child(XElement x, string localName)
        {
            return x.Elements().FirstOrDefault(e => e.Name.LocalName == localName && isKml(e));
        }

        private string text(XElement x, string localName)
        {
            return child(x, localName)?.Value.Trim();
        }

        private static double? number(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        }

        private static Uri uri(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : Uri.TryCreate(value.Trim(), UriKind.RelativeOrAbsolute, out var u) ? u : null;
        }

        private Feature readFeature(XElement x)
        {
            Feature feature;
            switch (x.Name.LocalName)
            {
                case "Document":
                case "Folder":
                    var container = x.Name.LocalName == "Document" ? (Container)new Document() : new Folder();
                    foreach (var e in x.Elements().Where(isKml))
                    {
                        var inner = readFeature(e);
                        if (inner != null)
                        {
                            container.AddFeature(inner);
                        }
                        else if (readStyleSelector(e) is StyleSelector style)
                        {
                            container.AddStyle(style);
                        }
                    }
                    feature = container;
                    break;
                case "Placemark":
                    var placemark = new Placemark();
                    placemark.Geometry = x.Elements().Where(isKml).Select(readGeometry).FirstOrDefault(g => g != null);
                    feature = placemark;
                    break;
                case "GroundOverlay":
                    var overlay = new GroundOverlay
                    {
                        DrawOrder = int.TryParse(text(x, "drawOrder"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var order) ? order : null
                    };
                    var icon = child(x, "Icon");
                    if (icon != null)
                    {
                        overlay.Icon = new Icon { Href = uri(text(icon, "href")) };
                    }
                    var box = child(x, "LatLonBox");
                    if (box != null)
                    {
                        overlay.Bounds = new LatLonBox
                        {
                            North = number(text(box, "north")),
                            South = number(text(box, "south")),
                            East = number(text(box, "east")),
                            West = number(text(box, "west")),
                            Rotation = number(text(box, "rotation"))
                        };
                    }
                    var quad = child(x, "LatLonQuad");
                    if (quad != null)
                    {
                        overlay.GXLatLonQuad = new LatLonQuad { Coordinates = CoordinateCollection.Parse(text(quad, "coordinates")) };
                    }
                    feature = overlay;
                    break;
                default:
                    return null;
            }

            feature.Name = text(x, "name");
            var description = child(x, "description");
            if (description != null)
            {
                feature.Description = new Description { Text = description.Value };
            }
            feature.StyleUrl = uri(text(x, "styleUrl"));
            var author = x.Elements(Element.AtomNs + "author").FirstOrDefault();
            if (author != null)
            {
                feature.AtomAuthor = new Dom.Atom.Author { Name = author.Element(Element.AtomNs + "name")?.Value };
            }
            if (!(feature is Container))
            {
                foreach (var e in x.Elements().Where(isKml))
                {
                    var style = readStyleSelector(e);
                    if (style != null)
                    {
                        feature.AddStyle(style);
                    }
                }
            }
            return feature;
        }

        private Geometry readGeometry(XElement x)
        {
            switch (x.Name.LocalName)
            {
                case "Point":
                    return new Dom.Point
                    {
                        AltitudeMode = altitudeMode(x),
                        Coordinate = CoordinateCollection.Parse(text(x, "coordinates")).FirstOrDefault()
                    };
                case "LineString":
                    return new LineString { AltitudeMode = altitudeMode(x), Coordinates = CoordinateCollection.Parse(text(x, "coordinates")) };
                case "LinearRing":
                    return readRing(x);
                case "Polygon":
                    var polygon = new Polygon { AltitudeMode = altitudeMode(x) };
                    var outer = child(x, "outerBoundaryIs");
                    var outerRing = outer == null ? null : child(outer, "LinearRing");
                    if (outerRing != null)
                    {
                        polygon.OuterBoundary = new OuterBoundary { LinearRing = readRing(outerRing) };
                    }
                    foreach (var inner in x.Elements().Where(e => e.Name.LocalName == "innerBoundaryIs" && isKml(e)))
                    {
                        var innerRing = child(inner, "LinearRing");
                        if (innerRing != null)
                        {
                            polygon.AddInnerBoundary(new InnerBoundary { LinearRing = readRing(innerRing) });
                        }
                    }
                    return polygon;
                case "MultiGeometry":
                    var multi = new MultipleGeometry();
                    foreach (var g in x.Elements().Where(isKml).Select(readGeometry).Where(g => g != null))
                    {
                        multi.AddGeometry(g);
                    }
                    return multi;
                case "Track":
                    var track = new Track();
                    foreach (var coord in x.Elements().Where(e => e.Name.LocalName == "coord"))
                    {
                        var v = Vector.Parse(coord.Value.Trim().Replace(' ', ','), ',');
                        if (v != null)
                        {
                            track.AddCoordinate(v);
                        }
                    }
                    foreach (var angles in x.Elements().Where(e => e.Name.LocalName == "angles"))
                    {
                        var a = angles.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(number).ToArray();
                        if (a.Length == 3 && a.All(n => n.HasValue))
                        {
                            track.AddAngle(new Angle(a[1].Value, a[0].Value, a[2].Value));
                        }
                    }
                    return track;
                default:
                    return null;
            }
        }

        private LinearRing readRing(XElement x)
        {
            return new LinearRing
            {
                AltitudeMode = altitudeMode(x),
                Coordinates = CoordinateCollection.Parse(text(x, "coordinates"))
            };
        }

        private AltitudeMode? altitudeMode(XElement x)
        {
            switch (text(x, "altitudeMode"))
            {
                case "clampToGround":
                case "clampToSeaFloor":
                    return AltitudeMode.ClampToGround;
                case "relativeToGround":
                case "relativeToSeaFloor":
                    return AltitudeMode.RelativeToGround;
                case "absolute":
                    return AltitudeMode.Absolute;
                default:
                    return null;
            }
        }

        private StyleSelector readStyleSelector(XElement x)
        {
            switch (x.Name.LocalName)
            {
                case "Style":
                    return readStyle(x);
                case "StyleMap":
                    var map = new StyleMap { Id = (string)x.Attribute("id") };
                    foreach (var pair in x.Elements().Where(e => e.Name.LocalName == "Pair" && isKml(e)))
                    {
                        var state = text(pair, "key") == "highlight" ? StyleState.Highlight : StyleState.Normal;
                        var inline = child(pair, "Style");
                        map.Pairs[state] = (uri(text(pair, "styleUrl")), inline == null ? null : readStyle(inline));
                    }
                    return map;
                default:
                    return null;
            }
        }

        private Style readStyle(XElement x)
        {
            var style = new Style { Id = (string)x.Attribute("id") };
            var line = child(x, "LineStyle");
            if (line != null)
            {
                var visibility = line.Elements().FirstOrDefault(e => e.Name.LocalName == "labelVisibility")?.Value.Trim();
                style.Line = new LineStyle
                {
                    Color = Color32.Parse(text(line, "color")),
                    Width = number(text(line, "width")),
                    LabelVisibility = visibility == null ? null : visibility == "1" || visibility == "true"
                };
            }
            var label = child(x, "LabelStyle");
            if (label != null)
            {
                style.Label = new LabelStyle { Color = Color32.Parse(text(label, "color")), Scale = number(text(label, "scale")) };
            }
            var icon = child(x, "IconStyle");
            if (icon != null)
            {
                var iconElement = child(icon, "Icon");
                style.Icon = new IconStyle
                {
                    Color = Color32.Parse(text(icon, "color")),
                    Scale = number(text(icon, "scale")),
                    Icon = iconElement == null ? null : new IconStyle.IconLink(uri(text(iconElement, "href")))
                };
            }
            if (child(x, "BalloonStyle") != null)
            {
                style.Balloon = new BalloonStyle();
            }
            return style;
        }
    }
}
