// Sentry.Serilog: a small working replacement of the Sentry.Serilog library for the BeInTouch plug-in (hands the events on to the Sentry SDK).
using System;
using Sentry.Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions : SentryOptions
    {
        public SentrySerilogOptions() => ShutdownTimeout = TimeSpan.FromSeconds(1); // never hold the front long at shutdown
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
    }

    // Events at or above MinimumEventLevel are captured (the SDK sends in the background: an unreachable DSN host never blocks);
    // events at or above MinimumBreadcrumbLevel are kept as breadcrumbs.
    internal sealed class SentrySink : ILogEventSink, IDisposable
    {
        private static readonly SentryLevel[] Levels = { SentryLevel.Debug, SentryLevel.Debug, SentryLevel.Info, SentryLevel.Warning, SentryLevel.Error, SentryLevel.Fatal };
        private static readonly BreadcrumbLevel[] CrumbLevels = { BreadcrumbLevel.Debug, BreadcrumbLevel.Debug, BreadcrumbLevel.Info, BreadcrumbLevel.Warning, BreadcrumbLevel.Error, BreadcrumbLevel.Fatal };
        private readonly SentrySerilogOptions _options;
        private readonly IDisposable _sdk;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
            if (!string.IsNullOrWhiteSpace(options.Dsn))
                _sdk = SentrySdk.Init(options);
        }

        public void Emit(LogEvent logEvent)
        {
            try
            {
                var message = logEvent.RenderMessage();
                if (logEvent.Level >= _options.MinimumEventLevel)
                {
                    var sentryEvent = new SentryEvent(logEvent.Exception) { Level = Levels[(int)logEvent.Level],
                        Message = new SentryMessage { Formatted = message, Message = logEvent.MessageTemplate.Text } };
                    foreach (var property in logEvent.Properties)
                        sentryEvent.SetExtra(property.Key, property.Value.ToString());
                    SentrySdk.CaptureEvent(sentryEvent);
                }
                if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
                    SentrySdk.AddBreadcrumb(logEvent.Exception == null ? message : $"{message} ({logEvent.Exception.Message})", "log",
                        level: CrumbLevels[(int)logEvent.Level]);
            }
            catch { } // a log sink never throws into the caller
        }

        public void Dispose()
        {
            try { _sdk?.Dispose(); } catch { }
        }
    }
}

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure?.Invoke(options);
            return sinkConfiguration.Sink(new SentrySink(options));
        }
    }
}
