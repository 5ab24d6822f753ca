/*
 * Adds two entries to the front's plugins menu: one opens the plugin configurator under a
 * culture-specific caption, and the other opens the web-server configurator. Both registrations
 * are kept in one composite, so Dispose releases them together. Each button handler shows its
 * window through ViewSession, using the view manager from the click arguments, and logs any
 * exception instead of letting it reach the menu.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Wpf.Views.Configs;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.UICustomization;
using Serilog;
using static Plugin.EvbeNor.PluginContext;

namespace Plugin.EvbeNor.App.Handlers
{
    public sealed class PluginButtonsHandler : IDisposable
    {
        private readonly IDisposable _subscription;
        
        /// <summary>
        /// Looked up on each access, so the caption reflects the culture at the moment the button
        /// is registered in the constructor.
        /// </summary>
        private string EvbeNorConfigString => CultureHelper.GetCultureString("string_config_evbenor");
        private string WebServerConfigString => "Конфигурация веб-сервера";

        internal PluginButtonsHandler()
        {
            _subscription = new CompositeDisposable
            {
                Operations.AddButtonToPluginsMenu(EvbeNorConfigString, OpenEvbeNorConfigurator),
                Operations.AddButtonToPluginsMenu(WebServerConfigString, OpenWebServerConfigurator)
            };
        }

        private void OpenEvbeNorConfigurator((IViewManager, Resto.Front.Api.IReceiptPrinter) arg)
        {
            try
            {
                // The view is built by a factory lambda passed to ShowView, and any exception from
                // that call is caught and logged below.
                ViewSession.ShowView(() => new EvbeNorConfiguratorView(arg.Item1));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }
        
        private void OpenWebServerConfigurator((IViewManager, Resto.Front.Api.IReceiptPrinter) arg)
        {
            try
            {
                ViewSession.ShowView(() => new WebServerConfiguratorView(arg.Item1));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
