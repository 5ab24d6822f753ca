/*
 * Generic wrapper that serialises any payload under the JSON key "data".
 */
namespace Plugin.EvbeNor.App.Models
{
    using Newtonsoft.Json;

    public class OrderExternalData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
