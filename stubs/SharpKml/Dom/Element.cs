// Stand-in for SharpKml.Dom (not served): the KML element tree; each element writes itself as
// System.Xml.Linq XML (SharpKml.Base.Serializer) and is read back by SharpKml.Base.Parser.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SharpKml.Dom
{
    public abstract class Element
    {
        internal static readonly XNamespace K = "http://www.opengis.net/kml/2.2";
        internal static readonly XNamespace GxNs = "http://www.google.com/kml/ext/2.2";
        internal static readonly XNamespace AtomNs = "http://www.w3.org/2005/Atom";

        private readonly List<Element> _children = new List<Element>();

        public Element Parent { get; private set; }

        /// <summary>The elements directly below this one, in document order.</summary>
        public IEnumerable<Element> Children => _children;

        internal T Adopt<T>(T child) where T : Element
        {
            if (child != null)
            {
                child.Parent?._children.Remove(child);
                child.Parent = this;
                _children.Add(child);
            }
            return child;
        }

        /// <summary>Replaces a single child (a property such as Placemark.Geometry).</summary>
        internal T Replace<T>(T oldChild, T newChild) where T : Element
        {
            if (oldChild != null && ReferenceEquals(oldChild.Parent, this))
            {
                _children.Remove(oldChild);
                oldChild.Parent = null;
            }
            return Adopt(newChild);
        }

        internal abstract XElement ToXml();

        internal static string Num(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static XElement Optional(XName name, object value)
        {
            return value == null ? null : new XElement(name, value);
        }
    }

    public class Kml : Element
    {
        private Feature _feature;

        public Feature Feature
        {
            get => _feature;
            set => _feature = Replace(_feature, value);
        }

        internal override XElement ToXml()
        {
            return new XElement(K + "kml",
                new XAttribute(XNamespace.Xmlns + "gx", GxNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "atom", AtomNs.NamespaceName),
                Feature?.ToXml());
        }
    }

    public enum AltitudeMode
    {
        ClampToGround,
        RelativeToGround,
        Absolute
    }

    public enum StyleState
    {
        Normal,
        Highlight
    }

    public class Description
    {
        public string Text { get; set; }
    }

    public class Icon
    {
        public System.Uri Href { get; set; }

        internal XElement ToXml(XName name)
        {
            return new XElement(name, Element.Optional(Element.K + "href", Href?.OriginalString));
        }
    }
}
