/*
 * Holds the loyalty-service settings, an auth token and a server URI, and turns them into
 * BeInTouchSettings for the client and into a cable endpoint address.
 */
namespace Plugin.EvbeNor.App.Models
{
    using System;
    using System.Xml.Serialization;

    using Clients.BeInTouch.Models;

    using Newtonsoft.Json;

    using Plugin.EvbeNor.App.Interfaces;

    public class EvbeNorConfig : IBeInTouchConfig
    {
        [JsonProperty("plugin_auth_token")]
        [XmlElement]
        public string Token { get; set; }

        /// <summary>
        /// Kept only in JSON, since the XML element is suppressed.
        /// </summary>
        [JsonProperty("server")]
        [XmlIgnore]
        public string Server { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public string CableServer => new UriBuilder(Server) { Path = "cable" }.Uri.AbsoluteUri;

        public BeInTouchSettings ToBeInTouchSettings()
        {
            // new Uri throws if Server is null or is not an absolute URI.
            return new BeInTouchSettings
            {
                AuthToken = Token,
                BaseUri = new Uri(Server),
            };
        }

        public static EvbeNorConfig Default => new()
        {
            Server = "https://api.loyalty-platform.example",
            Token = string.Empty,
        };
    }
}
