/*
 * BeInTouch server, token and read-only cable server address, which the WebSocket binding uses.
 * ToBeInTouchSettings converts them into client settings.
 */
using Clients.BeInTouch.Models;

namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IBeInTouchConfig
    {
        string Server { get; set; }
        string Token { get; set; }
        string CableServer { get; }

        BeInTouchSettings ToBeInTouchSettings();
    }
}
