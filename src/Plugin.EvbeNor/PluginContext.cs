/*
 * Static service locator for the plugin. A single Ninject controller built from
 * PluginContextModule backs a kernel, and each property resolves its service from that kernel.
 * SetModule and ResetModule change the controller's module at runtime. Because the properties read
 * Controller.Kernel on every access instead of caching it, later reads go through whatever kernel
 * the controller exposes at that moment.
 */
using Awesome.Iiko.ViewSession;
using Clients.BeInTouch.Interfaces;
using Clients.IikoCard.Pos;
using Clients.IikoCard.Pos.Interfaces;
using LazyCache;
using LazyCache.Providers;
using Ninject;
using Ninject.Modules;
using Plugin.EvbeNor.App.DependencyInjection.Controllers;
using Plugin.EvbeNor.App.DependencyInjection.Modules;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models.Config;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System;

namespace Plugin.EvbeNor
{
    public static class PluginContext
    {
        /// <summary>
        /// Created the first time PluginContext is used; if this throws, every later member access
        /// fails with a TypeInitializationException.
        /// </summary>
        private static readonly NinjectController Controller = new NinjectController(new PluginContextModule());

        public static IKernel Kernel => Controller.Kernel;

        /// <summary>
        /// Each getter calls Kernel.Get on every read. Whether two reads return the same instance
        /// depends on the binding's scope in the module, and a missing binding throws at the point
        /// of access.
        /// </summary>
        public static ILog IikoLogger => Kernel.Get<ILog>();

        public static ICredentials Credentials => Kernel.Get<ICredentials>();

        public static IServiceProvider Services => Kernel.Get<IServiceProvider>();

        public static ILicensingService Licensing => Kernel.Get<ILicensingService>();

        public static IOperationService Operations => Kernel.Get<IOperationService>();

        public static INotificationService Notifications => Kernel.Get<INotificationService>();

        public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();

        public static IViewSession ViewSession => Kernel.Get<IViewSession>();

        public static IBeInTouchConfig BeInTouchConfig => Kernel.Get<IBeInTouchConfig>();

        public static IPluginConfig PluginConfig => Kernel.Get<IPluginConfig>();

        public static IConnectionConfig ConnectionConfig => Kernel.Get<IConnectionConfig>();

        public static IWebServerConfig WebServerConfig => Kernel.Get<IWebServerConfig>();

        public static IPosConfig PosConfig => Kernel.Get<IPosConfig>();

        public static IRegistry Registry => Kernel.Get<IRegistry>();

        public static IPaymentClient PaymentClient => Kernel.Get<IPaymentClient>();

        public static IGuestClient GuestClient => Kernel.Get<IGuestClient>();

        /// <summary>
        /// Two IAuthClient interfaces from different namespaces are in use, hence the fully
        /// qualified names. This one is the client Main.Stop disconnects.
        /// </summary>
        public static Clients.BeInTouch.Interfaces.IAuthClient BitAuthClient => Kernel.Get<Clients.BeInTouch.Interfaces.IAuthClient>();

        public static Clients.IikoCard.Pos.Interfaces.IAuthClient PosAuthClient => Kernel.Get<Clients.IikoCard.Pos.Interfaces.IAuthClient>();

        public static Clients.BeInTouch.Interfaces.IOrdersClient OrdersClient => Kernel.Get<Clients.BeInTouch.Interfaces.IOrdersClient>();

        public static IWebServerHandler WebServerHandler => Kernel.Get<IWebServerHandler>();

        public static IBeInTouchActionHandler BeInTouchActionHandler => Kernel.Get<IBeInTouchActionHandler>();

        public static IAppCache AppCache => Kernel.Get<IAppCache>();

        /// <summary>
        /// Services fetched before the reset stay with their callers; only later reads resolve
        /// through the controller again.
        /// </summary>
        public static void ResetModule()
        {
            Controller.ResetModule();
        }

        /// <summary>
        /// This delegates to the controller, so the module passed here affects only property reads
        /// made after the call.
        /// </summary>
        public static void SetModule(NinjectModule module)
        {
            Controller.SetModule(module);
        }
    }
}
