using System.IO;
using System.Xml.Serialization;

namespace Service.Mapping.Lib.Serialization
{
    /// <summary>
    /// Turns objects into XML strings and back through XmlSerializer.
    /// </summary>
    /// <typeparam name="T">The type of the serialized object.</typeparam>
    public static class GenericXmlSerializer<T>
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        public static string Serialize(T value)
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)Serializer.Deserialize(reader);
            }
        }
    }
}
