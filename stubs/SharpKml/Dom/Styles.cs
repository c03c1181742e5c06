// Stand-in for SharpKml.Dom's styles (not served): shared styles, style maps and their sub-styles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Base;

namespace SharpKml.Dom
{
    public abstract class StyleSelector : Element
    {
        public string Id { get; set; }
    }

    public class Style : StyleSelector
    {
        public IconStyle Icon { get; set; }

        public LabelStyle Label { get; set; }

        public LineStyle Line { get; set; }

        public BalloonStyle Balloon { get; set; }

        internal override XElement ToXml()
        {
            return new XElement(K + "Style", Id == null ? null : new XAttribute("id", Id),
                Icon?.ToXml(), Label?.ToXml(), Line?.ToXml(), Balloon?.ToXml());
        }
    }

    /// <summary>A KML StyleMap: a style (or style URL) for the normal and for the highlighted state.</summary>
    internal class StyleMap : StyleSelector
    {
        public readonly Dictionary<StyleState, (Uri Url, Style Style)> Pairs = new Dictionary<StyleState, (Uri, Style)>();

        internal override XElement ToXml()
        {
            return new XElement(K + "StyleMap", Id == null ? null : new XAttribute("id", Id),
                Pairs.Select(p => new XElement(K + "Pair",
                    new XElement(K + "key", p.Key == StyleState.Normal ? "normal" : "highlight"),
                    Optional(K + "styleUrl", p.Value.Url?.OriginalString),
                    p.Value.Style?.ToXml())));
        }
    }

    public abstract class ColorStyle
    {
        public Color32? Color { get; set; }

        internal XElement ColorXml()
        {
            return Color.HasValue ? new XElement(Element.K + "color", Color.Value.ToKml()) : null;
        }
    }

    public class LineStyle : ColorStyle
    {
        public double? Width { get; set; }

        /// <summary>gx:labelVisibility: show the feature's name along the line.</summary>
        public bool? LabelVisibility { get; set; }

        internal XElement ToXml()
        {
            return new XElement(Element.K + "LineStyle", ColorXml(),
                Element.Optional(Element.K + "width", Width.HasValue ? Element.Num(Width.Value) : null),
                Element.Optional(Element.GxNs + "labelVisibility", LabelVisibility.HasValue ? (LabelVisibility.Value ? "1" : "0") : null));
        }

        internal LineStyle Merge(LineStyle over)
        {
            return new LineStyle
            {
                Color = over?.Color ?? Color,
                Width = over?.Width ?? Width,
                LabelVisibility = over?.LabelVisibility ?? LabelVisibility
            };
        }
    }

    public class LabelStyle : ColorStyle
    {
        public double? Scale { get; set; }

        internal XElement ToXml()
        {
            return new XElement(Element.K + "LabelStyle", ColorXml(),
                Element.Optional(Element.K + "scale", Scale.HasValue ? Element.Num(Scale.Value) : null));
        }

        internal LabelStyle Merge(LabelStyle over)
        {
            return new LabelStyle { Color = over?.Color ?? Color, Scale = over?.Scale ?? Scale };
        }
    }

    public class IconStyle : ColorStyle
    {
        public double? Scale { get; set; }

        public IconLink Icon { get; set; }

        internal XElement ToXml()
        {
            return new XElement(Element.K + "IconStyle", ColorXml(),
                Element.Optional(Element.K + "scale", Scale.HasValue ? Element.Num(Scale.Value) : null),
                Icon == null ? null : new XElement(Element.K + "Icon", Element.Optional(Element.K + "href", Icon.Href?.OriginalString)));
        }

        internal IconStyle Merge(IconStyle over)
        {
            return new IconStyle { Color = over?.Color ?? Color, Scale = over?.Scale ?? Scale, Icon = over?.Icon ?? Icon };
        }

        /// <summary>The image of an icon style.</summary>
        public class IconLink
        {
            public IconLink(Uri href)
            {
                Href = href;
            }

            internal Uri Href { get; }
        }
    }

    public class BalloonStyle
    {
        internal XElement ToXml()
        {
            return new XElement(Element.K + "BalloonStyle");
        }
    }
}
