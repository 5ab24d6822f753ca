/*
 * Loads the connection config from file, then refreshes it from the BiT connect response. On
 * success the restaurant code, join URL and key are overwritten and saved, and Enable is set. A
 * null response turns Enable off in memory only, and an unsuccessful one keeps the file values.
 * Connect errors are logged so the plugin keeps running with the loaded values.
 */
using System;
using Clients.BeInTouch.Models;
using Plugin.EvbeNor.App.Models.Config;
using Serilog;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    class ConnectionConfigHelper : BaseConfigLoader<ConnectionConfig>
    {
        protected override string BaseConfigFileName =>"base.connection_config.xml";
        
        protected override string ConfigFileName => "connection_config.xml";

        public override ConnectionConfig Load()
        {
            var result = base.Load();
            try
            {
                var connectResponse = EvbeNorConnectHelper.Connect();
                if (connectResponse == null)
                {
                    // Not saved, so the file keeps its previous Enable value.
                    result.Enable = false;
                }
                else
                {
                    if (connectResponse.IsSuccess)
                    {
                        result.Enable = true;
                        result.RestaurantCode = connectResponse.RestaurantCode;
                        result.JoinUsUrl = connectResponse.JoinUsUrl;
                        result.Key = connectResponse.Key;
                        Save(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                //скипаем ошибку что бы продолжить работу плагина
            }

            

            return result;
        }

        protected override ConnectionConfig GetDefaultConfig() 
            => ConnectionConfig.Default;
    }
    
}
