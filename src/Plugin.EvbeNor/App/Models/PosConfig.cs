/*
 * Holds POS connection settings: wallet ids, an enable flag, address and port, and credentials
 * kept as an encrypted string that is decrypted on demand. ToAuthenticateData packs the address,
 * port and decrypted login and password into the IikoCard POS client config.
 */
namespace Plugin.EvbeNor.App.Models
{
    using System;
    using System.Security.Cryptography;
    using System.Xml.Serialization;

    using Clients.BeInTouch.Helpers;
    using Clients.BeInTouch.Models;

    using Clients.IikoCard.Pos.Interfaces;
    using Clients.IikoCard.Pos.Models.Configs;

    using Newtonsoft.Json;

    using Plugin.EvbeNor.App.Interfaces;

    using global::Serilog;

    public class PosConfig : IPosConfig
    {
        private Credentials _credentials;

        /// <summary>
        /// Serialised under the XML name WalletId, so the XML wallet element holds this stored
        /// value and not the demo-aware WalletId property.
        /// </summary>
        [JsonProperty("wallet_id")]
        [XmlElement(ElementName = "WalletId")]
        public Guid LoadedWalletId { get; set; }

        /// <summary>
        /// Кошелек, который используем для начислений и списаний
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public Guid WalletId
        {
            // A set DemoWalletId takes precedence; with none, the loaded id is returned.
            get => DemoWalletId ?? LoadedWalletId;
            // Writes only the loaded id, so while DemoWalletId is set, an assignment does not
            // change what the getter returns.
            set => LoadedWalletId = value;
        }

        [JsonProperty("demo_wallet_id", NullValueHandling = NullValueHandling.Ignore)]
        [XmlElement]
        public Guid? DemoWalletId { get; set; }

        [JsonProperty("deposit_wallet_id")]
        [XmlElement]
        public Guid? DepositWalletId { get; set; }

        [JsonProperty("credentials")]
        [XmlElement]
        public string CredentialsString { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public Credentials Credentials
        {
            get
            {
                try
                {
                    // The stored string takes priority over anything assigned through the setter;
                    // the setter's value is returned only when the string is null or blank.
                    if (!string.IsNullOrWhiteSpace(CredentialsString))
                    {
                        // ConnectionConfig.Key is split on ':' and its first two parts are passed
                        // to Decrypt; the resulting text is parsed as JSON into Credentials, and
                        // this runs again on every read.
                        return JsonConvert.DeserializeObject<Credentials>(Cryptography.Decrypt(CredentialsString, PluginContext.ConnectionConfig.Key.Split(':')[0], PluginContext.ConnectionConfig.Key.Split(':')[1]));
                    }

                    return _credentials;
                }
                catch (CryptographicException)
                {
                    // A decryption failure yields null without logging.
                    return null;
                }
                catch (Exception e)
                {
                    // Other failures, such as a Key without ':' (index out of range) or invalid
                    // JSON, are logged and yield null.
                    Log.Error(e, e.Message);

                    return null;
                }
            }

            set => _credentials = value;
        }

        [JsonProperty("pos_enabled")]
        [XmlElement]
        public bool? IsEnabled { get; set; }

        [JsonProperty("pos_address")]
        [XmlElement]
        public string Address { get; set; }

        [JsonProperty("pos_port")]
        [XmlElement]
        public int? Port { get; set; }

        [JsonIgnore]
        [XmlElement]
        public string Login => Credentials?.Login;

        [JsonIgnore]
        [XmlElement]
        public string Password => Credentials?.Password;

        public IIikoCardPosConfig ToAuthenticateData()
        {
            // Address becomes Server; Login and Password each decrypt the credentials separately
            // and are null when they cannot be read.
            return new IikoCardPosConfig
            {
                Port = Port,
                Server = Address,
                Password = Password,
                Login = Login,
            };
        }

        public static PosConfig Default => new()
        {
            Address = "127.0.0.1",
            Port = 7001,
        };
    }
}
