// Stand-in for SharpKml.Base.Serializer and Parser (not served): writes a KML element tree as XML text
// and reads KML text back into the tree, both with System.Xml.Linq.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Base
{
    public class Serializer
    {
        /// <summary>The XML text of the last element serialized.</summary>
        public string Xml { get; private set; }

        public void Serialize(Element root)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }
            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root.ToXml());
            using (var writer = new Utf8StringWriter())
            {
                document.Save(writer);
                Xml = writer.ToString();
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
    }

    public class Parser
    {
        /// <summary>The root of the last KML parsed (a Kml element for a KML file).</summary>
        public Element Root { get; private set; }

        /// <summary>
        /// Reads KML from the stream. Elements are taken from the KML 2.0, 2.1 and 2.2 namespaces (and the
        /// gx and atom extensions); with namespaces true, elements without a namespace are taken as KML too.
        /// </summary>
        public void Parse(Stream input, bool namespaces)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            XDocument document;
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(input, settings))
            {
                document = XDocument.Load(reader);
            }
            Root = new KmlReader(namespaces).Read(document.Root);
        }
    }
}
