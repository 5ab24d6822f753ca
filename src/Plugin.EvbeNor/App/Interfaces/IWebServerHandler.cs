/*
 * Starts, stops or restarts the web server on a given port; it is bound as a singleton.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IWebServerHandler
    {
        void Restart(int port);

        void Start(int port);

        void Stop();
    }
}
