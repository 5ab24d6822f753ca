/*
 * Registered through the IikoSink() extension on a sink configuration, the sink sends each event's
 * rendered message to the plugin log, using one of three calls chosen by the event's level.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Extension
{
    /// <summary>
    /// Serilog sink that writes each rendered event to the iikoFront log.
    /// </summary>
    public static class IikoSinkExtensions
    {
        public static LoggerConfiguration IikoSink(this LoggerSinkConfiguration sinkConfiguration)
            => sinkConfiguration.Sink(new IikoSink());
    }

    public sealed class IikoSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var log = Resto.Front.Api.PluginContext.Log;
            var message = logEvent.RenderMessage();

            // Error and Fatal pass the exception along. Verbose, Debug and Information all become
            // Info. Warning and the levels below it drop any exception.
            if (logEvent.Level >= LogEventLevel.Error)
                log.Error(message, logEvent.Exception);
            else if (logEvent.Level == LogEventLevel.Warning)
                log.Warn(message);
            else
                log.Info(message);
        }
    }
}
