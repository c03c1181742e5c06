/*
 * Adds XElement helpers that match descendants by local name alone, ignoring namespace;
 * FindDescendant returns the first match in document order, or null when none exists.
 */
using System.Linq;
using System.Xml.Linq;

namespace ImportExportLib
{
    public static class XMLExtensions
    {
        public static System.Collections.Generic.IEnumerable<XElement> FindDescendants(this XElement likeThis, string elementName)
        {
            return likeThis.Descendants().Where(ele => ele.Name.LocalName == elementName);
        }
        public static XElement FindDescendant(this XElement likeThis, string elementName)
        {
            return likeThis.FindDescendants(elementName).FirstOrDefault();
        }
    }
}
