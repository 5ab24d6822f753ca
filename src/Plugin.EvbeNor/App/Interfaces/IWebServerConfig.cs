/*
 * Web server settings: port, a list of IPs, and a demo IP switched by EnabledDemo.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IWebServerConfig
    {
        string DemoIp { get; set; }
        string[] Ips { get; set; }
        bool EnabledDemo { get; set; }
        int Port { get; set; }
    }
}
