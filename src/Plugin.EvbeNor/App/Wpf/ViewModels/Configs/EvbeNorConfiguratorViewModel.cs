/*
 * Backs the configuration window for the service connection settings. It loads server, cable
 * server and token into reactive properties, lets the user check the token against the service,
 * and unlocks saving only after a successful check. Any token change resets Access to None, which
 * disables ApplyCommand until VerificationCommand sets Success again. Commands run their work
 * through Observable.Start on background threads and route bound-property writes through the
 * view's Dispatcher. Saving persists this config and the plugin's diagnostic flag, refreshes both
 * cache entries, restarts the action handler and closes the session.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Windows;
using Clients.BeInTouch.Clients;
using Clients.BeInTouch.Models;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Wpf.Enums;
using Plugin.EvbeNor.App.Wpf.ValidationRules;
using Plugin.EvbeNor.App.Wpf.Views.Configs;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.States;
using Resto.Front.Api.UI;
using Serilog;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.ViewModels.Configs
{
    public sealed partial class EvbeNorConfiguratorViewModel : ReactiveObject, IValidatableViewModel
    {
        private readonly CompositeDisposable _disposables;
        /// <summary>
        /// The view is used for its Dispatcher, for UI-thread writes, and as the owner of the
        /// permission popup.
        /// </summary>
        private readonly EvbeNorConfiguratorView _view;
        private readonly IViewManager _viewManager;

        [Reactive] public partial string? Server { get; set; }
        [Reactive] public partial string? CableServer { get; set; }
        [Reactive] public partial string? Token { get; set; }
        [Reactive] public partial AccessStatus Access { get; set; }
        [Reactive] public partial bool OpenDiagnostic { get; set; }

        public ValidationContext ValidationContext { get; }

        /// <summary>
        /// The getter builds a fresh EvbeNorConfig from Server and Token on each read. The setter
        /// copies Server, Token and CableServer into the reactive properties, and a changed Token
        /// there triggers the Access reset.
        /// </summary>
        public EvbeNorConfig Config
        {
            get => new()
            {
                Server = Server,
                Token = Token,
            };
            set
            {
                Server = value.Server;
                Token = value.Token;
                CableServer = value.CableServer;
            }
        }

        public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
        public ReactiveCommand<Unit, Unit> VerificationCommand { get; }
        public ReactiveCommand<Unit, Unit> TokenClearCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand;

        public EvbeNorConfiguratorViewModel(IViewManager viewManager, EvbeNorConfiguratorView view)
        {
            try
            {
                _viewManager = viewManager;
                _view = view;
                ValidationContext = new ValidationContext();

                ApplyCommand = ReactiveCommand.CreateFromObservable(ConfigSave, CanApplyObservable);
                VerificationCommand = ReactiveCommand.CreateFromObservable(CheckAccess, CanVerificationObservable);
                TokenClearCommand = ReactiveCommand.CreateFromObservable(TokenClear, CanTokenClearObservable);
                LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
                CloseCommand = ReactiveCommand.Create(() => PluginContext.ViewSession.Close());

                // Every command's ThrownExceptions stream is subscribed, so command errors are
                // logged instead of reaching ReactiveUI's default exception handler.
                _disposables = new CompositeDisposable
                {
                    this.WhenAnyValue(x => x.Token).Subscribe(TokenModified),
                    ApplyCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    VerificationCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    TokenClearCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    LoadConfigCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message)),
                    CloseCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, ex.Message))
                };

                // Starts loading the saved config as soon as the view model exists. Failures
                // surface through the logged ThrownExceptions.
                LoadConfigCommand.Execute().Subscribe();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                PluginContext.ViewSession.Close();
            }
        }

        /// <summary>
        /// Saving is enabled only while Access is Success, that is, after a successful check and
        /// before any later token edit.
        /// </summary>
        public IObservable<bool> CanApplyObservable => this
            .WhenAnyValue(x => x.Access, x => x is AccessStatus.Success);
        
        public IObservable<IValidationState> TokenValidation => this
            .WhenAnyValue(x => x.Token)
            .Select(new BitTokenValidationRule().Validate);
        
        /// <summary>
        /// Clearing is possible whenever the token is non-empty, even if it is not a valid GUID.
        /// </summary>
        public IObservable<bool> CanTokenClearObservable => this
            .WhenAnyValue(x => x.Token, item => !string.IsNullOrEmpty(item));

        /// <summary>
        /// Verification is allowed only for a token that parses as a GUID, so Connect is never
        /// called with a malformed token.
        /// </summary>
        public IObservable<bool> CanVerificationObservable => this
            .WhenAnyValue(x => x.Token)
            .Select(x => new BitTokenValidationRule().Validate(x).IsValid);
        
        /// <summary>
        /// Runs on a background thread but does both loads inside Dispatcher.Invoke, because
        /// assigning Config writes properties bound to the view.
        /// </summary>
        public IObservable<Unit> LoadConfig() => Observable.Start(() =>
        {
            _view.Dispatcher.Invoke(() =>
            {
                Config = new EvbeNorConfigHelper().Load("dev");
                OpenDiagnostic = new PluginConfigHelper().Load().OpenDiagnostic;
            });
        });
            
        /// <summary>
        /// Maps the reply to Access: a null Data or an IsSuccess of false gives Fail, and IsSuccess
        /// true gives Success. If Connect throws, Access keeps its value and the error is logged.
        /// </summary>
        public IObservable<Unit> CheckAccess() => Observable.Start(() =>
        {
            var requestId = Guid.NewGuid().ToString();

            const string appVersion = "2.24.9";
            var appVersionParsed = Version.Parse(appVersion);
            
            var config = Config;
            var webServerConfig = WebServerConfig.Default;
            var authClient = new AuthClient(Log.Logger, config.ToBeInTouchSettings());
            var resp = authClient.Connect(
                WebServerConfigHelper.GetHostAddressList(),
                webServerConfig.Port,
                appVersionParsed,
                PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal).Data;

            _view.Dispatcher.Invoke(() =>
            {
                if (resp is null)
                {
                    Access = AccessStatus.Fail;
                    return;
                }

                if (resp.IsSuccess)
                {
                    Access = AccessStatus.Success;
                    return;
                }

                Access = AccessStatus.Fail;
            });
        });

        /// <summary>
        /// A false popup result aborts the save. A null view manager gives null rather than false,
        /// so the check is skipped.
        /// </summary>
        public IObservable<Unit> ConfigSave() => Observable.Start(() =>
        {
            if (_viewManager?.ShowCheckPermissionPopup(_view) is false)
                return;

            var config = Config;
            new EvbeNorConfigHelper().Save(config);
            
            // Each cache entry is removed and then re-added with a one-minute absolute expiry, so
            // cache readers get the new value at once.
            PluginContext.AppCache.Remove("BeInTouchConfig");
            PluginContext.AppCache.Add(
                "BeInTouchConfig",
                config,
                new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions()
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1)
                }
            );

            // Reloads the stored plugin config and changes only OpenDiagnostic, so its other
            // settings are saved back unchanged.
            var pluginConfig = new PluginConfigHelper().Load();
            pluginConfig.OpenDiagnostic = OpenDiagnostic;
            new PluginConfigHelper().Save(pluginConfig);
            
            PluginContext.AppCache.Remove("PluginConfig");
            PluginContext.AppCache.Add(
                "PluginConfig",
                pluginConfig,
                new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions()
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1)
                }
            );
            
            // Runs only after both configs are saved and cached, so the cleared connection and the
            // restarted handler pick up the new values.
            EvbeNorConnectHelper.ClearConnect();
            PluginContext.BeInTouchActionHandler.Restart();
            PluginContext.ViewSession.Close();
        });
        
        public IObservable<Unit> TokenClear() => Observable.Start(() =>
        {
            // Clearing is only enabled for a non-empty token, so this always changes Token, and
            // the watcher resets Access to None.
            _view.Dispatcher.Invoke(() => { Token = string.Empty; });
        });

        /// <summary>
        /// The parameter is unused. WhenAnyValue also emits the current Token on subscription, so
        /// Access is set to None at construction.
        /// </summary>
        private void TokenModified(string i)
        {
            Access = AccessStatus.None;
        }
    }
}
