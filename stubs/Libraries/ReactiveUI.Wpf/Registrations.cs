// ReactiveUI.Wpf: a small replacement of ReactiveUI's WPF part for the BeInTouch plug-in's windows. ReactiveUI loads it by name at
// initialisation (ReactiveUI.Wpf.Registrations in the assembly ReactiveUI.Wpf beside ReactiveUI.dll); it registers only what the views use.
using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
            RxApp.MainThreadScheduler = new WindowsDispatcherScheduler();
        }
    }

    /// <summary>WhenActivated on a FrameworkElement: activated on Loaded, deactivated on Unloaded (a window: also on Closed).</summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            var element = (FrameworkElement)view;
            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Loaded += h, h => element.Loaded -= h).Select(_ => true);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Unloaded += h, h => element.Unloaded -= h).Select(_ => false);
            var closed = element is Window window
                ? Observable.FromEventPattern(h => window.Closed += h, h => window.Closed -= h).Select(_ => false)
                : Observable.Never<bool>();
            return loaded.Merge(unloaded).Merge(closed).StartWith(element.IsLoaded).DistinctUntilChanged();
        }
    }

    /// <summary>Change notifications of the dependency properties of a DependencyObject (two-way binds and WhenAny… on controls).</summary>
    public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false) =>
            !beforeChanged && typeof(DependencyObject).IsAssignableFrom(type) && Find(type, propertyName) != null ? 4 : 0;

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(Find(sender.GetType(), propertyName), sender.GetType());
            return Observable.FromEventPattern(h => descriptor.AddValueChanged(sender, h), h => descriptor.RemoveValueChanged(sender, h))
                .Select(_ => (IObservedChange<object, object>)new ObservedChange<object, object>(sender, expression, descriptor.GetValue(sender)));
        }

        private static DependencyProperty Find(Type type, string propertyName) =>
            type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty;
    }

    /// <summary>RxApp.MainThreadScheduler: the dispatcher of the windows' UI thread (the last thread with a running dispatcher that
    /// scheduled work); the current thread while there is none.</summary>
    public class WindowsDispatcherScheduler : LocalScheduler
    {
        private Dispatcher _dispatcher;

        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread) ?? _dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return CurrentThreadScheduler.Instance.Schedule(state, dueTime, action);
            _dispatcher = dispatcher;
            return new DispatcherScheduler(dispatcher).Schedule(state, dueTime, action);
        }
    }
}
