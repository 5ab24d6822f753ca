/*
 * Delegate signatures for web server events. Error, info and warning handlers receive a sender,
 * and route handlers receive the engine and the client socket. Warnings reuse InfoEventArgs.
 */
using System.Net.Sockets;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    public delegate void EventOnError(object sender, ErrorEventArgs args);

    public delegate void EventOnInfo(object sender, InfoEventArgs args);

    public delegate void EventOnRoute(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args);

    public delegate void EventOnWarning(object sender, InfoEventArgs args);
}
