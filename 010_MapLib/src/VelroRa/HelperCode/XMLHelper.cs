using System.IO;
using System.Xml.Serialization;
using CommonLib.HelperCode;

namespace VelroRa.HelperCode
{
    /// <summary>
    /// Turns a Pcti document section into its XML text and back.
    /// </summary>
    public static class XMLHelper
    {
        public static string Serialize<T>(T value)
        {
            return FileHelpers.SerializeToString(value, indent: false, omitXmlDeclaration: true);
        }

        public static T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stringReader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(stringReader);
            }
        }
    }
}
