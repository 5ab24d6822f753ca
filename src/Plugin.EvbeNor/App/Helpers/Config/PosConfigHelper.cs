/*
 * Loads the POS config from file, then overwrites the enabled flag, address, port, credentials and
 * wallet id with values from a successful BiT connect response and saves the result. A null or
 * unsuccessful response leaves the values as loaded from file. So does an exception, which is
 * logged.
 */
using System;
using Clients.BeInTouch.Models;
using Plugin.EvbeNor.App.Models;
using Serilog;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal class PosConfigHelper : BaseConfigLoader<PosConfig>
    {
        /// <summary>
        /// Общее наименование файла конфига, который грузится из установленного плагина
        /// </summary>
        protected override string BaseConfigFileName => "base.pos_config.xml";

        /// <summary>
        /// Конкретное наименование текущего файла конфига
        /// </summary>
        protected override string ConfigFileName => "pos_config.xml";

        public override PosConfig Load()
        {
            var result = base.Load();

            try
            {
                ConnectResponse connectResponse = EvbeNorConnectHelper.Connect();
                if (connectResponse == null)
                {
                    // A null response changes nothing here; ConnectionConfigHelper instead
                    // switches Enable off.
                    return result;
                }

                if (connectResponse.IsSuccess)
                {
                    result.IsEnabled = connectResponse.PosEnabled;
                    result.Address = connectResponse.PosAddress;
                    result.CredentialsString = connectResponse.CredentialsString;
                    result.Credentials = connectResponse.Credentials;
                    result.Port = connectResponse.PosPort;
                    // A missing wallet id is stored as Guid.Empty.
                    result.WalletId = connectResponse.WalletId ?? Guid.Empty;
                    Save(result);
                }
                
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                //скипаем ошибку что бы продолжить работу плагина
            }



            return result;
        }

        protected override PosConfig GetDefaultConfig() => PosConfig.Default;
    }
}
