/*
 * Holds connection settings: Key, RestaurantCode and JoinUsUrl map to snake_case JSON names and to
 * XML elements, while Enable is kept only in XML.
 */
namespace Plugin.EvbeNor.App.Models.Config
{
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    public class ConnectionConfig : IConnectionConfig
    {
        [JsonProperty("key")]
        [XmlElement]
        public string Key { get; set; }

        [JsonProperty("restaurant_code")]
        [XmlElement]
        public string RestaurantCode { get; set; }

        [JsonProperty("join_us_url")]
        [XmlElement]
        public string JoinUsUrl { get; set; }

        [JsonIgnore]
        [XmlElement]
        public bool Enable { get; set; }

        /// <summary>
        /// Each read builds a new instance, which starts disabled and has an empty Key.
        /// </summary>
        public static ConnectionConfig Default => new()
        {
            Enable = false,
            JoinUsUrl = @"http://",
            Key = string.Empty,
            RestaurantCode = "0000",
        };
    }
}
