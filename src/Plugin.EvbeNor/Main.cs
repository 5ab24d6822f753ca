/*
 * Startup and shutdown entry points for the plugin. Run registers ReactiveUI views and binding
 * converters, then checks the stored token. With a valid token it tries to connect and hands off
 * to the action handler; with an invalid token or a failed connection it opens the configurator.
 * It then starts workers on the main terminal only and pushes each handler onto the caller's stack
 * of subscriptions. Stop disconnects the auth client only when the same token check passes.
 */
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Processors;
using Plugin.EvbeNor.App.Wpf.Converters;
using Plugin.EvbeNor.App.Wpf.ValidationRules;
using Plugin.EvbeNor.App.Wpf.Views.Configs;
using Plugin.EvbeNor.App.Workers;
using ReactiveUI;
using Serilog;
using Splat;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Plugin.EvbeNor
{
    public static class Main
    {
        public static void Run(Stack<IDisposable> subscriptions)
        {
            try
            {
                // GetCallingAssembly returns the assembly of the method that called Run, so that
                // assembly, not necessarily this one, is scanned for views.
                Locator.CurrentMutable.RegisterViewsForViewModels(Assembly.GetCallingAssembly());

                // The converters are registered before the configurator view may be shown further
                // down.
                Locator.CurrentMutable.RegisterConstant(new AccessStatusToColorBrushConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new AccessStatusToStringConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new BoolToVisibilityConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new VisibilityToBoolConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new NullStringToTrueConverter(), typeof(IBindingTypeConverter));
                Locator.CurrentMutable.RegisterConstant(new NullStringToVisibilityConverter(), typeof(IBindingTypeConverter));

                // This inner catch stops a token or connection failure from skipping the worker
                // and handler registration that follows.
                try
                {
                    var bitTokenValidationRuleResult = new BitTokenValidationRule().Validate(PluginContext.BeInTouchConfig.Token);

                    if (bitTokenValidationRuleResult.IsValid)
                    {
                        var connectResponse = EvbeNorConnectHelper.Connect();

                        // A null response is treated as a failure, the same as IsSuccess being
                        // false.
                        if (connectResponse is null || !connectResponse.IsSuccess)
                        {
                            PluginContext.ViewSession.ShowView(
                                () => new EvbeNorConfiguratorView(null));
                        }
                        else
                        {
                            PluginContext.BeInTouchActionHandler.Connect();
                        }
                    }
                    else
                    {
                        PluginContext.ViewSession.ShowView(
                            () => new EvbeNorConfiguratorView(null));
                    }
                }
                catch (Exception exception)
                {
                    Log.Error(exception, exception.Message);
                }

                // Workers start only on the main terminal, but the handlers below are registered
                // on every terminal.
                if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    Workers.Initialize(subscriptions);
                }

                // If one of these constructors throws, the outer catch ends registration at that
                // point, and the handlers already pushed stay on the stack.
                subscriptions.Push(new PluginButtonsHandler());

                subscriptions.Push(new OrderChangedHandler());

                subscriptions.Push(new NavigatingScreenHandler());

                subscriptions.Push(new DiagnosticsMenuAppHandler());

                // This is pushed last, so a caller that pops the stack to dispose releases it
                // first.
                subscriptions.Push(ChequeTaskProcessor.Register());
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }
        }

        public static void Stop()
        {
            var bitTokenValidationRuleResult = new BitTokenValidationRule().Validate(
                PluginContext.BeInTouchConfig.Token);

            if (bitTokenValidationRuleResult.IsValid)
            {
                // Stop has no try-catch, so an exception from validation or from Disconnect
                // reaches the caller.
                PluginContext.BitAuthClient.Disconnect();
            }
        }
    }
}
