// Awesome.ActionCable stand-in: the ActionCable wire messages (server frames and client commands).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Awesome.ActionCable.Models
{
    /// <summary>A frame from the server: welcome, ping, confirm_subscription, reject_subscription, disconnect, or (type null) a channel message.</summary>
    public class Message
    {
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)] public string Type { get; set; }
        [JsonProperty("identifier", NullValueHandling = NullValueHandling.Ignore)] public string Identifier { get; set; }
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] public JToken Body { get; set; }
        [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)] public string Reason { get; set; }
        [JsonProperty("reconnect", NullValueHandling = NullValueHandling.Ignore)] public bool? Reconnect { get; set; }
    }

    /// <summary>A command to the server: subscribe, unsubscribe, or message (perform; Data is the JSON of the action and its arguments).</summary>
    public class Command
    {
        [JsonProperty("command")] public string Name { get; set; }
        [JsonProperty("identifier")] public string Identifier { get; set; }
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)] public string Data { get; set; }
    }
}
