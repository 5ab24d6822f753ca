// Awesome.Iiko.ViewSession: a small working replacement of the maker's view session library for the BeInTouch plug-in (one plug-in window at a time on its own STA UI thread).
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Awesome.Iiko.ViewSession.Enums;

namespace Awesome.Iiko.ViewSession.Enums
{
    public enum ProcessAttachingType { Auto }
}

namespace Awesome.Iiko.ViewSession
{
    public interface IViewSession
    {
        // Closes the current window, then creates (createView returns a Window) and shows the new one on the UI thread.
        // Generic, unconstrained: no signature names a WPF type, so Mono (no WPF) loads these types.
        void ShowView<TWindow>(Func<TWindow> createView);

        void Close();
    }

    public class ViewSession : IViewSession
    {
        private static readonly object Gate = new object();
        private static bool _initialized;
        private static volatile object _ui; // the UiThread, made with the first window: no WPF type is loaded before

        public ViewSession(ProcessAttachingType attachingType) { } // Auto: the session makes its own UI thread

        public static void Initialize() { lock (Gate) _initialized = true; }

        public static void Shutdown()
        {
            object ui;
            lock (Gate) { _initialized = false; ui = _ui; _ui = null; }
            if (ui != null) Call(ui, u => u.Shutdown());
        }

        public void ShowView<TWindow>(Func<TWindow> createView)
        {
            object ui;
            lock (Gate)
            {
                if (!_initialized)
                    throw new InvalidOperationException("The view session is not initialized (ViewSession.Initialize).");
                ui = _ui ??= NewUi();
            }
            Call(ui, u => u.Show(() => (Window)(object)createView()));
        }

        public void Close()
        {
            var ui = _ui;
            if (ui != null) Call(ui, u => u.Close());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object NewUi() => new UiThread();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Call(object ui, Action<UiThread> action) => action((UiThread)ui);
    }

    internal sealed class UiThread
    {
        private readonly Dispatcher _dispatcher;
        private Window _window;

        public UiThread()
        {
            using (var ready = new ManualResetEventSlim())
            {
                Dispatcher dispatcher = null;
                var thread = new Thread(() => { dispatcher = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); })
                    { IsBackground = true, Name = "Awesome.Iiko.ViewSession" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
                _dispatcher = dispatcher;
            }
        }

        public void Show(Func<Window> createView) => _dispatcher.Invoke(() =>
        {
            CloseWindow();
            var window = createView();
            window.Closed += (sender, _) => { if (ReferenceEquals(_window, sender)) _window = null; };
            _window = window;
            window.Show();
            window.Activate();
        });

        public void Close() => _dispatcher.Invoke(CloseWindow);

        public void Shutdown() { try { _dispatcher.Invoke(CloseWindow); } finally { _dispatcher.InvokeShutdown(); } }

        private void CloseWindow() { var window = _window; _window = null; window?.Close(); }
    }
}
