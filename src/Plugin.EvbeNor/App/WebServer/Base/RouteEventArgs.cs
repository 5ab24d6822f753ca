/*
 * Carries the parsed parameters of a request to route event handlers.
 */
namespace Plugin.EvbeNor.App.WebServer.Base;

public class RouteEventArgs
{
	public RequestParams RequestParams { get; set; }
}
