/*
 * Converts objects to and from XML strings with DataContractSerializer. SerializeXML builds its
 * serializer from the object's runtime type, while DeserializeXML uses T, so the XML must match
 * T's data contract.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace CommonLib.HelperCode
{
    public static class SerializationExtensions
    {
        public static string SerializeXML<T>(T obj)
        {
            DataContractSerializer dcs = new DataContractSerializer(obj.GetType());
            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter writer = new XmlTextWriter(sw))
                {
                    dcs.WriteObject(writer, obj);
                    return sw.ToString();
                }
            }
        }

        public static T DeserializeXML<T>(string serialized)
        {
            DataContractSerializer dcs = new DataContractSerializer(typeof(T));
            using (StringReader stream = new StringReader(serialized))
            {
                using (XmlTextReader reader = new XmlTextReader(stream))
                {
                    // DTDs are refused and no resolver is set, so no DTD or external resource is
                    // processed while reading.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    return (T)dcs.ReadObject(reader);
                }
            }
        }
    }
}
