/*
 * Holds one switch, OpenDiagnostic, stored as the JSON key "open_diagnostic" and as an XML
 * element.
 */
namespace Plugin.EvbeNor.App.Models.Config
{
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    using Plugin.EvbeNor.App.Interfaces;

    public class PluginConfig : IPluginConfig
    {
        [JsonProperty("open_diagnostic")]
        [XmlElement]
        public bool OpenDiagnostic { get; set; }

        /// <summary>
        /// Each read builds a new instance with diagnostics switched on.
        /// </summary>
        public static PluginConfig Default => new()
        {
            OpenDiagnostic = true,
        };
    }
}
