/*
 * Backs the web server settings window. Port, demo IP and the demo switch are loaded from storage,
 * and the host's address list is loaded separately into IpItems. Saving requires a port in the
 * IPEndPoint range and a parseable IP: the demo IP when demo mode is on, otherwise the first host
 * address. Saving persists and caches the config, restarts the web server on the new port,
 * reconnects and closes the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Windows;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Wpf.Views.Configs;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using Resto.Front.Api.UI;
using Serilog;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.ViewModels.Configs
{
    public sealed partial class WebServerConfiguratorViewModel : ReactiveObject, IValidatableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly WebServerConfiguratorView _view;
        private readonly IViewManager _viewManager;
        /// <summary>
        /// Fed by LoadAccessIpItemsCommand on the main-thread scheduler; null until the first
        /// address load completes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IEnumerable<string>?> _ipItems;

        [Reactive] public partial int Port { get; set; }
        [Reactive] public partial string? DemoIp { get; set; }
        [Reactive] public partial bool EnabledDemo { get; set; }

        public IEnumerable<string>? IpItems => _ipItems?.Value;

        public ValidationContext ValidationContext { get; }

        /// <summary>
        /// The getter fills Ips from the loaded host addresses, or an empty array before they
        /// arrive. The setter ignores Ips, so loading a config never replaces the address list.
        /// </summary>
        public WebServerConfig Config
        {
            get => new()
            {
                DemoIp = DemoIp,
                EnabledDemo = EnabledDemo,
                Port = Port,
                Ips = IpItems?.ToArray() ?? Enumerable.Empty<string>().ToArray(),
            };
            set
            {
                DemoIp = value.DemoIp;
                EnabledDemo = value.EnabledDemo;
                Port = value.Port;
            }
        }

        public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
        public ReactiveCommand<Unit, Unit> DemoIpClearCommand { get; }
        public ReactiveCommand<Unit, Unit> PortClearCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }
        public ReactiveCommand<Unit, IEnumerable<string>> LoadAccessIpItemsCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand;

        public WebServerConfiguratorViewModel(IViewManager viewManager, WebServerConfiguratorView view)
        {
            try
            {
                _viewManager = viewManager;
                _view = view;
                ValidationContext = new ValidationContext();

                ApplyCommand = ReactiveCommand.CreateFromObservable(ConfigSave, CanApplyObservable);
                DemoIpClearCommand = ReactiveCommand.CreateFromObservable(DemoIpClear, CanDemoIpClearObservable);
                PortClearCommand = ReactiveCommand.CreateFromObservable(PortClear, CanPortClearObservable);
                LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
                LoadAccessIpItemsCommand = ReactiveCommand.CreateFromObservable(LoadAccessIpItems);
                CloseCommand = ReactiveCommand.Create(() => PluginContext.ViewSession.Close());

                // Created after the command exists, so IpItems updates each time the address
                // command yields a list.
                _ipItems = LoadAccessIpItemsCommand
                    .ToProperty(this, x => x.IpItems, scheduler: RxApp.MainThreadScheduler);

                _disposables = new CompositeDisposable
                {
                    ApplyCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    DemoIpClearCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    PortClearCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    LoadConfigCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    LoadAccessIpItemsCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    CloseCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message))
                };

                // Both loads start at construction. Until the address load finishes, IpItems is
                // null, so CanApply is false unless demo mode is on with a parseable demo IP.
                LoadConfigCommand.Execute().Subscribe();
                LoadAccessIpItemsCommand.Execute().Subscribe();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                PluginContext.ViewSession.Close();
            }
        }

        public IObservable<bool> CanApplyObservable => this
            .WhenAnyValue(x => x.DemoIp, x => x.EnabledDemo, x => x.Port, x => x.IpItems, CanApply);

        /// <summary>
        /// Resetting the port is offered only when the port differs from the default.
        /// </summary>
        public IObservable<bool> CanPortClearObservable => this
            .WhenAnyValue(x => x.Port, item => item != WebServerConfig.Default.Port);
            
        public IObservable<bool> CanDemoIpClearObservable => this
            .WhenAnyValue(x => x.DemoIp, x => x.EnabledDemo, CanDemoIpClear);

        public IObservable<Unit> LoadConfig() => Observable.Start(() =>
        {
            // The write goes through the Dispatcher because the properties are bound to the view.
            _view.Dispatcher.Invoke(() => { Config = new WebServerConfigHelper().Load(); });
        });
            
        /// <summary>
        /// Runs GetHostAddressList on a background thread. The result reaches IpItems through the
        /// ToProperty helper.
        /// </summary>
        public IObservable<IEnumerable<string>> LoadAccessIpItems() => Observable.Start(() =>
            WebServerConfigHelper.GetHostAddressList().AsEnumerable());
            
        public IObservable<Unit> PortClear() => Observable.Start(() =>
        {
            _view.Dispatcher.Invoke(() => { Port = WebServerConfig.Default.Port; });
        });
            
        public IObservable<Unit> DemoIpClear() => Observable.Start(() =>
        {
            // Resets the demo IP to the first host address, or to null if none were loaded.
            _view.Dispatcher.Invoke(() => { DemoIp = IpItems?.FirstOrDefault(); });
        });

        public IObservable<Unit> ConfigSave() => Observable.Start(() =>
        {
            // A false popup result aborts the save. A null view manager skips the check.
            if (_viewManager?.ShowCheckPermissionPopup(_view) is false)
                return;

            var config = Config;
            new WebServerConfigHelper().Save(config);

            // Replaces the cache entry with a one-minute absolute expiry, so cache readers get the
            // new config at once.
            PluginContext.AppCache.Remove("WebServerConfig");
            PluginContext.AppCache.Add(
                "WebServerConfig",
                config,
                new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions()
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1)
                }
            );

            // Restarts the web server on the Port value, then drops and re-establishes the
            // connection, and then closes the window.
            PluginContext.WebServerHandler.Restart(Port);
            EvbeNorConnectHelper.ClearConnect();
            EvbeNorConnectHelper.Connect();
            PluginContext.ViewSession.Close();
        });
            
        /// <summary>
        /// A port outside 0..65535 fails first. Then, with demo on, the demo IP must parse;
        /// otherwise the first host address must. Example: port 70000 fails at once, and port 8080
        /// with demo off and no addresses loaded fails because TryParse gets null.
        /// </summary>
        private bool CanApply(string? demoIp, bool enabledDemo, int port, IEnumerable<string>? ipItems)
        {
            if (port is < IPEndPoint.MinPort or > IPEndPoint.MaxPort)
            {
                return false;
            }

            return enabledDemo
                ? IPAddress.TryParse(demoIp, out _)
                : IPAddress.TryParse(ipItems?.FirstOrDefault(), out _);
        }
            
        /// <summary>
        /// Offered only in demo mode, and only when the demo IP differs from what DemoIpClear would
        /// set: the first host address.
        /// </summary>
        private bool CanDemoIpClear(string? demoIp, bool enabledDemo)
        {
            return enabledDemo && demoIp != IpItems?.FirstOrDefault();
        }
    }
}
