/*
 * Carries a single informational message for info event handlers.
 */
namespace Plugin.EvbeNor.App.WebServer.Base;

public class InfoEventArgs
{
	public string Message { get; set; }
}
