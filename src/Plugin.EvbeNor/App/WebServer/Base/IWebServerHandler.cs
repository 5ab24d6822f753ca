/*
 * Controls a WebServerEngine by IP address and port, and exposes the last address and port used.
 * Start defaults to port 9002, and both arguments to Restart are optional.
 */
using System.Net;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    public interface IWebServerHandler
    {
        WebServerEngine WebServer { get; set; }
        IPAddress LastAddress { get; set; }
        int LastPort { get; set; }

        void Start(IPAddress address, int port = 9002);
        void Stop();
        void Restart(IPAddress address = null, int? port = null);
    }
}
