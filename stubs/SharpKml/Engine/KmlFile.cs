// Stand-in for SharpKml.Engine (not served): a parsed KML file with its shared styles, the walk over
// all of its elements, and the resolution of a feature's style.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpKml.Dom;

namespace SharpKml.Engine
{
    public class KmlFile
    {
        private readonly Dictionary<string, StyleSelector> _styles = new Dictionary<string, StyleSelector>();

        private KmlFile(Element root)
        {
            Root = root;
        }

        public Element Root { get; }

        /// <summary>Wraps a parsed element tree (null where the text held no KML); with duplicates false, a second style of the same id is an error.</summary>
        public static KmlFile Create(Element root, bool duplicates)
        {
            var file = new KmlFile(root);
            foreach (var style in root.Flatten().OfType<StyleSelector>().Where(s => !string.IsNullOrEmpty(s.Id)))
            {
                if (file._styles.ContainsKey(style.Id))
                {
                    if (!duplicates)
                    {
                        throw new InvalidOperationException("The KML has two styles with the id '" + style.Id + "'.");
                    }
                    continue;
                }
                file._styles.Add(style.Id, style);
            }
            return file;
        }

        internal StyleSelector FindStyle(string id)
        {
            return id != null && _styles.TryGetValue(id, out var style) ? style : null;
        }
    }

    public static class ElementExtensions
    {
        /// <summary>The element and every element below it, in document order.</summary>
        public static IEnumerable<Element> Flatten(this Element element)
        {
            if (element == null)
            {
                yield break;
            }
            var stack = new Stack<Element>();
            stack.Push(element);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                yield return current;
                foreach (var child in current.Children.Reverse())
                {
                    stack.Push(child);
                }
            }
        }
    }

    public static class StyleResolver
    {
        /// <summary>
        /// The style that applies to the feature: its shared style (styleUrl "#id", a style map giving the
        /// style for the state) overridden by the styles written inside the feature. Never null.
        /// </summary>
        public static Style CreateResolvedStyle(Feature feature, KmlFile file, StyleState state)
        {
            if (feature == null)
            {
                throw new ArgumentNullException(nameof(feature));
            }
            var result = new Style();
            merge(result, resolveUrl(feature.StyleUrl, file, state, 0));
            foreach (var inline in feature.Styles)
            {
                merge(result, resolveSelector(inline, file, state, 0));
            }
            return result;
        }

        private static Style resolveUrl(Uri url, KmlFile file, StyleState state, int depth)
        {
            var text = url?.OriginalString;
            if (file == null || string.IsNullOrEmpty(text) || depth > 10)
            {
                return null;
            }
            var hash = text.IndexOf('#');
            if (hash != 0)
            {
                return null; // a style in another file isn't fetched
            }
            return resolveSelector(file.FindStyle(text.Substring(1)), file, state, depth + 1);
        }

        private static Style resolveSelector(StyleSelector selector, KmlFile file, StyleState state, int depth)
        {
            switch (selector)
            {
                case Style style:
                    return style;
                case StyleMap map when map.Pairs.TryGetValue(state, out var pair):
                    var result = new Style();
                    merge(result, resolveUrl(pair.Url, file, state, depth + 1));
                    merge(result, pair.Style);
                    return result;
                default:
                    return null;
            }
        }

        private static void merge(Style into, Style from)
        {
            if (from == null)
            {
                return;
            }
            if (from.Line != null)
            {
                into.Line = (into.Line ?? new LineStyle()).Merge(from.Line);
            }
            if (from.Label != null)
            {
                into.Label = (into.Label ?? new LabelStyle()).Merge(from.Label);
            }
            if (from.Icon != null)
            {
                into.Icon = (into.Icon ?? new IconStyle()).Merge(from.Icon);
            }
            if (from.Balloon != null)
            {
                into.Balloon = from.Balloon;
            }
        }
    }
}
