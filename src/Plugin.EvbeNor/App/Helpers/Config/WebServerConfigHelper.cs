using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Plugin.EvbeNor.App.Models;
using Serilog;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    internal class WebServerConfigHelper : BaseConfigLoader<WebServerConfig>
    {
        /// <summary>
        /// Общее наименование файла конфига, который грузится из установленного плагина
        /// </summary>
        protected override string BaseConfigFileName => "base.web_server_config.xml";

        /// <summary>
        /// Конкретное наименование текущего файла конфига
        /// </summary>
        protected override string ConfigFileName => "web_server_config.xml";

        protected override WebServerConfig GetDefaultConfig() => WebServerConfig.Default;

        public WebServerConfig Load()
        {
            var result = base.Load();
            // Replaced on every load with the machine's current addresses, so a stored list never
            // survives. This call is outside the try, so a lookup failure leaves Load.
            result.Ips = GetHostAddressList();

            // The registry can only switch demo on; a false or unreadable flag keeps the loaded
            // EnabledDemo value.
            if (GetEnabledDemo())
            {
                result.EnabledDemo = true;
            }

            try
            {
                var demoIp = PluginContext.Registry.ReadRegistryValue("demo_ip", string.Empty);
                // A non-blank DemoIp from the file wins; the registry "demo_ip" only fills an
                // empty one.
                if (string.IsNullOrWhiteSpace(result.DemoIp) && !string.IsNullOrWhiteSpace(demoIp))
                {
                    result.DemoIp = demoIp;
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
            Save(result);
            return result;

        }

        private bool GetEnabledDemo()
        {
            try
            {
                var demoHost = PluginContext.Registry.ReadRegistryValue("demo", "False");
                // Text that does not parse as a boolean counts as false.
                return Boolean.TryParse(demoHost, out var result) && result;
            }
            catch (UnauthorizedAccessException unEx)
            {
                //считается что данные для плагина уже загружены а информации в реестре нет по этому просто пропускаем ошибку
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                //скипаем ошибку что бы продолжить работу плагина
                return false;
            }
        }

        /// <summary>
        /// Only IPv4 addresses are kept. Dns.GetHostEntry throws if the host name cannot be
        /// resolved.
        /// </summary>
        public static string[] GetHostAddressList() =>
            Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(i => i.AddressFamily == AddressFamily.InterNetwork)
                .Select(item => item.ToString()).ToArray();
    }
}
