/*
 * Restarts the web server on the configured port at every timer tick while the connection is
 * enabled. Any exception is logged and the next tick tries again.
 */
using System;
using Awesome.Worker.Base;
using Serilog;

namespace Plugin.EvbeNor.App.Workers;

/// <summary>
/// WebServerRestartWorker
/// </summary>
public class WebServerRestartWorker : BaseWorker
{
	public WebServerRestartWorker(TimeSpan interval, bool isRun = true) : base(nameof(WebServerRestartWorker), interval, isRun, Log.Logger)
	{
	}

	public override void Elapsed()
	{
		try
		{
			// Если соединение выключено
			if (!PluginContext.ConnectionConfig.Enable)
			{
				return;
			}

			PluginContext.WebServerHandler.Restart(PluginContext.WebServerConfig.Port);

		}
		catch (Exception exception)
		{
			Log.Error(exception, exception.Message);
		}
	}
}
