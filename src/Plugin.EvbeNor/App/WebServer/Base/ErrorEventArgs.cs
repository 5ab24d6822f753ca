/*
 * Carries an exception and a message describing an error for error event handlers.
 */
using System;

namespace Plugin.EvbeNor.App.WebServer.Base;

public class ErrorEventArgs
{
	public Exception Exception { get; set; }
	public string Message { get; set; }
}
