/*
 * Serializes objects to JSON with Newtonsoft settings, or to XML with XmlSerializer, and returns
 * the text.
 */
using Newtonsoft.Json;
using System.IO;
using System.Xml.Serialization;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class ObjectExtensions
    {
        public static string ToJson(this object source, Formatting formatting = Formatting.Indented)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = formatting,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            // A null source becomes an empty anonymous object, so the result is "{}" rather than
            // "null". Null members are left out, and reference loops are skipped instead of
            // throwing.
            return JsonConvert.SerializeObject(source ?? new { }, settings);
        }

        public static string ToXml<T>(this T source) where T : class
        {
            // The serializer is built for the static type T, not for the runtime type of source.
            var serializer = new XmlSerializer(typeof(T));
            using (StringWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, source);
                return textWriter.ToString();
            }
        }
    }
}
