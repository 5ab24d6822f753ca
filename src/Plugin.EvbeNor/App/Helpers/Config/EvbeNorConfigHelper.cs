using System;
using Plugin.EvbeNor.App.Models;
using Serilog;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    public class EvbeNorConfigHelper : BaseConfigLoader<EvbeNorConfig>
    {
        /// <summary>
        /// Общее наименование файла конфига, который грузится из установленного плагина
        /// </summary>
        protected override string BaseConfigFileName => "base.bit_plugin_config.xml";

        /// <summary>
        /// Конкретное наименование текущего файла конфига
        /// </summary>
        protected override string ConfigFileName => "bit_plugin_config.xml";

        public const string ProdServer = "https://api.loyalty-service.example";
        public const string DevServer = "https://api.dev.loyalty-service.example";
        
        /// <summary>
        /// Server is always overwritten from releaseType, whatever the loaded file held. Token
        /// works the other way: a non-blank token from the file wins, and the registry "token"
        /// fills it only when the file's value is empty or whitespace.
        /// </summary>
        public EvbeNorConfig Load(string releaseType)
        {
            var result = Load();
            result.Server = GetServerFromReleaseType(releaseType);
            try
            {
                var token = PluginContext.Registry.ReadRegistryValue("token", string.Empty);
                if (String.IsNullOrWhiteSpace(result.Token) && !String.IsNullOrWhiteSpace(token))
                {
                    result.Token = token;
                }
                    
            }
            catch (UnauthorizedAccessException unEx)
            {
                //считается что данные для плагина уже загружены а информации в реестре нет по этому просто пропускаем ошибку
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                //скипаем ошибку что бы продолжить работу плагина
            }
            // Saved even when the registry read failed, so the chosen server and any filled token
            // persist.
            Save(result);
            return result;

        }

        protected override EvbeNorConfig GetDefaultConfig() => EvbeNorConfig.Default;

        private string GetServerFromReleaseType(string releaseType)
        {
            // Only "dev", in any letter case, selects DevServer; every other value, including
            // empty, gives ProdServer. releaseType must not be null.
            if (releaseType.Equals("dev", StringComparison.OrdinalIgnoreCase))
            {
                return DevServer;
            }

            return ProdServer;
        }
        
    }
}
