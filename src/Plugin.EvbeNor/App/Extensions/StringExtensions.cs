/*
 * Parses strings into objects, from JSON with Newtonsoft or from XML with an XmlSerializer for the
 * type argument.
 */
using Newtonsoft.Json;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class StringExtensions
    {
        public static T FromJson<T>(this string source) where T : class
        {
            return JsonConvert.DeserializeObject<T>(source);
        }

        public static T FromXml<T>(this string value)
        {
            using (TextReader reader = new StringReader(value))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                // With no resolver set, external references in the document are not fetched while
                // it is read.
                var xmlReaderSettings = new XmlReaderSettings { XmlResolver = null };
                using (var xmlReader = XmlReader.Create(reader, xmlReaderSettings))
                {
                    // XmlSerializer throws if the root element does not match T.
                    return (T)xmlSerializer.Deserialize(xmlReader);
                }
            }
        }
    }
}
