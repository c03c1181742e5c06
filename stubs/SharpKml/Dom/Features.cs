// Stand-in for SharpKml.Dom's features (not served): documents, folders, placemarks and ground overlays.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SharpKml.Dom
{
    public abstract class Feature : Element
    {
        public string Name { get; set; }

        public Description Description { get; set; }

        public Uri StyleUrl { get; set; }

        public Atom.Author AtomAuthor { get; set; }

        /// <summary>The styles (and style maps) written inside this feature.</summary>
        internal IEnumerable<StyleSelector> Styles => Children.OfType<StyleSelector>();

        public void AddStyle(StyleSelector style)
        {
            Adopt(style);
        }

        /// <summary>The feature's common KML elements, in the order the KML schema wants them.</summary>
        internal IEnumerable<XObject> FeatureXml()
        {
            yield return Optional(K + "name", Name);
            if (AtomAuthor != null)
            {
                yield return new XElement(AtomNs + "author", Optional(AtomNs + "name", AtomAuthor.Name));
            }
            if (Description?.Text != null)
            {
                yield return new XElement(K + "description", new XCData(Description.Text));
            }
            yield return Optional(K + "styleUrl", StyleUrl?.OriginalString);
            foreach (var style in Styles)
            {
                yield return style.ToXml();
            }
        }
    }

    public abstract class Container : Feature
    {
        public IEnumerable<Feature> Features => Children.OfType<Feature>();

        public void AddFeature(Feature feature)
        {
            Adopt(feature);
        }
    }

    public class Document : Container
    {
        internal override XElement ToXml()
        {
            return new XElement(K + "Document", FeatureXml(), Features.Select(f => f.ToXml()));
        }
    }

    public class Folder : Container
    {
        internal override XElement ToXml()
        {
            return new XElement(K + "Folder", FeatureXml(), Features.Select(f => f.ToXml()));
        }
    }

    public class Placemark : Feature
    {
        private Geometry _geometry;

        public Geometry Geometry
        {
            get => _geometry;
            set => _geometry = Replace(_geometry, value);
        }

        internal override XElement ToXml()
        {
            return new XElement(K + "Placemark", FeatureXml(), Geometry?.ToXml());
        }
    }

    public class GroundOverlay : Feature
    {
        private GX.LatLonQuad _latLonQuad;

        public int? DrawOrder { get; set; }

        public Icon Icon { get; set; }

        public LatLonBox Bounds { get; set; }

        public GX.LatLonQuad GXLatLonQuad
        {
            get => _latLonQuad;
            set => _latLonQuad = Replace(_latLonQuad, value);
        }

        internal override XElement ToXml()
        {
            return new XElement(K + "GroundOverlay", FeatureXml(),
                Optional(K + "drawOrder", DrawOrder),
                Icon?.ToXml(K + "Icon"),
                Bounds?.ToXml(),
                GXLatLonQuad?.ToXml());
        }
    }

    public class LatLonBox
    {
        public double? North { get; set; }

        public double? South { get; set; }

        public double? East { get; set; }

        public double? West { get; set; }

        /// <summary>Degrees, counterclockwise.</summary>
        public double? Rotation { get; set; }

        internal XElement ToXml()
        {
            return new XElement(Element.K + "LatLonBox",
                Element.Optional(Element.K + "north", North.HasValue ? Element.Num(North.Value) : null),
                Element.Optional(Element.K + "south", South.HasValue ? Element.Num(South.Value) : null),
                Element.Optional(Element.K + "east", East.HasValue ? Element.Num(East.Value) : null),
                Element.Optional(Element.K + "west", West.HasValue ? Element.Num(West.Value) : null),
                Element.Optional(Element.K + "rotation", Rotation.HasValue ? Element.Num(Rotation.Value) : null));
        }
    }
}
