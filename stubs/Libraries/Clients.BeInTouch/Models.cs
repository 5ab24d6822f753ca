// Clients.BeInTouch stand-in: settings and the BiT wire models (snake_case JSON, Newtonsoft).
using System;
using Newtonsoft.Json;

namespace Clients.BeInTouch.Interfaces
{
    public interface IBeInTouchSettings
    {
        string AuthToken { get; }
        Uri BaseUri { get; }
    }
}

namespace Clients.BeInTouch.Models
{
    public class BeInTouchSettings : Interfaces.IBeInTouchSettings
    {
        public string AuthToken { get; set; }
        public Uri BaseUri { get; set; }
    }

    public class Credentials
    {
        [JsonProperty("login")] public string Login { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
    }

    /// <summary>The connect answer; Credentials plain, CredentialsString the same encrypted with Key ("key:iv").</summary>
    public class ConnectResponse
    {
        [JsonProperty("is_success")] public bool IsSuccess { get; set; }
        [JsonProperty("restaurant_code")] public string RestaurantCode { get; set; }
        [JsonProperty("join_us_url")] public string JoinUsUrl { get; set; }
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("pos_enabled")] public bool? PosEnabled { get; set; }
        [JsonProperty("pos_address")] public string PosAddress { get; set; }
        [JsonProperty("pos_port")] public int? PosPort { get; set; }
        [JsonProperty("credentials_string")] public string CredentialsString { get; set; }
        [JsonProperty("credentials")] public Credentials Credentials { get; set; }
        [JsonProperty("wallet_id")] public Guid? WalletId { get; set; }
    }

    /// <summary>The update_pos_properties action's data.</summary>
    public class DataObject
    {
        [JsonProperty("pos_credentials")] public string PosCredentials { get; set; }
        [JsonProperty("pos_address")] public string PosAddress { get; set; }
        [JsonProperty("pos_port")] public int? PosPort { get; set; }
        [JsonProperty("pos_enabled")] public bool? PosEnabled { get; set; }
        [JsonProperty("pos_login")] public string PosLogin { get; set; }
        [JsonProperty("pos_password")] public string PosPassword { get; set; }
    }

    public class PaymentLimit
    {
        [JsonProperty("max_sum")] public decimal MaxSum { get; set; }
        [JsonProperty("min_sum")] public decimal MinSum { get; set; }
    }

    public enum SetOrderResponseCode { Error, Created, Updated, Unchanged }

    public class SetOrderResponse
    {
        [JsonProperty("status_code")] public SetOrderResponseCode StatusCode { get; set; }
        [JsonProperty("order_id")] public string OrderId { get; set; }
    }
}
