// Awesome.Worker.Base: a small working replacement of the maker's worker base library for the BeInTouch plug-in (a periodic worker, one run at a time).
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    // When isRun, calls Elapsed at once, then each interval after the end of the previous run, until disposed.
    public abstract class BaseWorker : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Timer _timer;
        private bool _disposed;

        protected BaseWorker(string name, TimeSpan interval, bool isRun, ILogger logger)
        {
            Name = name;
            Interval = interval;
            Logger = logger ?? Log.Logger;
            _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
            if (isRun)
                _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        public string Name { get; }
        public TimeSpan Interval { get; }
        protected ILogger Logger { get; }

        public abstract void Elapsed();

        private void Tick()
        {
            try
            {
                Elapsed();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Worker {WorkerName} failed: {Message}", Name, exception.Message);
            }
            lock (_gate)
                if (!_disposed)
                    _timer.Change(Interval, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                _timer.Dispose();
            }
        }
    }
}
