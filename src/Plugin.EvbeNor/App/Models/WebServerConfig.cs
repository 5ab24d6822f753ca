/*
 * Holds settings for the local web server: the listen port, a list of IPs and an optional demo IP.
 * WebServerEngine.Start also reads them to build the addresses it logs.
 */
namespace Plugin.EvbeNor.App.Models
{
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    using Plugin.EvbeNor.App.Interfaces;

    public class WebServerConfig : IWebServerConfig
    {
        [JsonProperty("demo_ip")]
        [XmlElement]
        public string DemoIp { get; set; }

        [JsonProperty("demo")]
        [XmlElement]
        public bool EnabledDemo { get; set; }

        [JsonProperty("port")]
        [XmlElement]
        public int Port { get; set; }

        [JsonProperty("ips")]
        [XmlElement]
        public string[] Ips { get; set; }

        /// <summary>
        /// Ips starts as an empty array rather than null, so the engine's startup logging can
        /// enumerate it.
        /// </summary>
        public static WebServerConfig Default => new()
        {
            DemoIp = string.Empty,
            EnabledDemo = false,
            Port = 9002,
            Ips = new string[0],
        };
    }
}
