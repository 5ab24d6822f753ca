/*
 * Registers the plugin's services for Ninject. The shared cache, the view session, the web server
 * handler and the BeInTouch action handler are singletons. Every other binding runs its lambda or
 * builds a new instance on each resolve. Config bindings go through PluginContext.AppCache under
 * fixed string keys, so a loaded config is reused until its expiry. The BeInTouch settings and
 * WebSocket bindings read PluginContext.BeInTouchConfig, so they pick up a reloaded config only
 * when resolved again.
 */
using Awesome.ActionCable;
using Awesome.Iiko.ViewSession;
using Awesome.Iiko.ViewSession.Enums;
using Clients.BeInTouch.Clients;
using Clients.BeInTouch.Interfaces;
using Clients.BeInTouch.Models;
using Clients.IikoCard.Pos.Clients;
using Clients.IikoCard.Pos.Interfaces;
using LazyCache;
using Ninject;
using Ninject.Modules;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Models.Config;
using Plugin.EvbeNor.App.Registry;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using System;

namespace Plugin.EvbeNor.App.DependencyInjection.Modules
{
    public class PluginContextModule : NinjectModule
    {
        public override void Load()
        {
            // A single CachingService is shared by every consumer that resolves IAppCache.
            Bind<IAppCache>()
                .ToMethod(context => new CachingService())
                .InSingletonScope();

            // No scope is set, so each resolve returns whatever Log.Logger holds at that moment.
            Bind<ILogger>()
                .ToMethod(context => Log.Logger);

            Bind<ILog>()
                .ToMethod(context => Resto.Front.Api.PluginContext.Log);

            Bind<IRegistry>().ToMethod((context) => new Plugin.EvbeNor.App.Registry.Registry());

            // AuthenticateByPin runs on every resolve, so each consumer gets newly obtained
            // credentials.
            Bind<ICredentials>().ToMethod((context) => Resto.Front.Api.PluginContext.Operations.AuthenticateByPin("753159"));

            Bind<IServiceProvider>().ToMethod((context) => Resto.Front.Api.PluginContext.Services);

            Bind<IOperationService>().ToMethod((context) => Resto.Front.Api.PluginContext.Operations);

            Bind<INotificationService>().ToMethod((context) => Resto.Front.Api.PluginContext.Notifications);

            Bind<IPluginIntegrationService>().ToMethod((context) => Resto.Front.Api.PluginContext.Integration);

            // One view session with automatic attaching serves the whole kernel.
            Bind<IViewSession>()
                .ToMethod((context) => new ViewSession(ProcessAttachingType.Auto))
                .InSingletonScope();

            //! POS
            Bind<IPaymentClient>().To<PaymentClient>();
            Bind<IGuestClient>().To<GuestClient>();
            Bind<Clients.IikoCard.Pos.Interfaces.IAuthClient>().To<Clients.IikoCard.Pos.Clients.AuthClient>();

            // This is converted from PluginContext.PosConfig on every resolve, so it follows any
            // reload of the cached POS config.
            Bind<IIikoCardPosConfig>()
                .ToMethod((context) => PluginContext.PosConfig.ToAuthenticateData());

            // GetOrAdd computes the expiry only when the key is missing. For example, a load at
            // 12:00 is returned unchanged to every resolve until 12:10, and the first resolve
            // after that runs the helper again.
            Bind<IBeInTouchConfig>()
                .ToMethod((context) => PluginContext.AppCache
                    .GetOrAdd("BeInTouchConfig", () => new EvbeNorConfigHelper().Load("dev"), DateTimeOffset.Now.AddMinutes(10)));

            Bind<IWebServerConfig>()
                .ToMethod((context) => PluginContext.AppCache
                    .GetOrAdd("WebServerConfig", () => new WebServerConfigHelper().Load(), DateTimeOffset.Now.AddMinutes(10)));

            Bind<IPosConfig>()
                .ToMethod((context) => PluginContext.AppCache
                    .GetOrAdd("PosConfig", () => new PosConfigHelper().Load(), DateTimeOffset.Now.AddMinutes(10)));

            Bind<IPluginConfig>()
                .ToMethod((context) => PluginContext.AppCache
                    .GetOrAdd("PluginConfig", () => new PluginConfigHelper().Load(), DateTimeOffset.Now.AddMinutes(10)));

            Bind<IConnectionConfig>()
                .ToMethod((context) => PluginContext.AppCache
                    .GetOrAdd("ConnectionConfig", () => new ConnectionConfigHelper().Load(), DateTimeOffset.Now.AddMinutes(10)));

            Bind<IOrdersClient>().To<OrdersClient>();

            // A singleton, so Start, Stop and Restart all act on the same handler instance.
            Bind<Plugin.EvbeNor.App.Interfaces.IWebServerHandler>()
                .To<WebServerHandler>()
                .InSingletonScope();

            Bind<IActionClient>().To<ActionClient>();

            Bind<Clients.BeInTouch.Interfaces.IAuthClient>().To<Clients.BeInTouch.Clients.AuthClient>();

            // A new settings object and a new WebSocket are built on each resolve from the current
            // BeInTouch config.
            Bind<IBeInTouchSettings>()
                .ToMethod((_) => PluginContext.BeInTouchConfig.ToBeInTouchSettings());

            Bind<IWebSocket>()
                .ToMethod((_) => new WebSocket(PluginContext.BeInTouchConfig.CableServer));

            // A single action handler, so Connect, Close and Restart share its connection state.
            Bind<IBeInTouchActionHandler>()
                .To<BeInTouchActionHandler>()
                .InSingletonScope();
        }
    }
}
