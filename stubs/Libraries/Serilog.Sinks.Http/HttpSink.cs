// Serilog.Sinks.Http: a small working replacement of the Serilog.Sinks.Http library for the BeInTouch plug-in (posts batches of events as a JSON array in the background).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog
{
    public static class HttpSinkExtensions
    {
        // Posts the events as JSON to requestUri (its one caller sets no queue limit).
        public static LoggerConfiguration Http(this LoggerSinkConfiguration sinkConfiguration, string requestUri, long? queueLimitBytes) =>
            sinkConfiguration.Sink(new HttpSink(requestUri, queueLimitBytes));
    }

    internal sealed class HttpSink : ILogEventSink, IDisposable
    {
        private readonly string _requestUri;
        private readonly BlockingCollection<string> _queue = new BlockingCollection<string>();
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly Thread _thread;

        public HttpSink(string requestUri, long? queueLimitBytes)
        {
            _requestUri = requestUri;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void Emit(LogEvent logEvent) // only queues: never blocks nor throws into the caller
        {
            try
            {
                var writer = new StringWriter();
                new JsonFormatter(renderMessage: true).Format(logEvent, writer);
                _queue.TryAdd(writer.ToString().Trim());
            }
            catch { }
        }

        private void Run()
        {
            try
            {
                foreach (var first in _queue.GetConsumingEnumerable())
                {
                    var batch = new StringBuilder("[").Append(first);
                    var count = 1;
                    for (; count < 100 && _queue.TryTake(out var next); count++)
                        batch.Append(',').Append(next);
                    using (var content = new StringContent(batch.Append(']').ToString(), Encoding.UTF8, "application/json"))
                        try { _client.PostAsync(_requestUri, content).GetAwaiter().GetResult().Dispose(); }
                        catch { } // failures are swallowed, as a log sink does
                }
            }
            catch { }
        }

        public void Dispose()
        {
            try
            {
                _queue.CompleteAdding();
                if (!_thread.Join(TimeSpan.FromSeconds(1))) // a short flush, then give up
                    _client.CancelPendingRequests();
            }
            catch { }
        }
    }
}
