/*
 * Plugin entry point that, when constructed, sets up a global Serilog logger, initializes the view
 * session and starts the main module, which receives a shared stack for its disposables. The
 * logger adds the config token and host terminal identity to every event and writes to an HTTP
 * endpoint, Sentry and a custom sink. Dispose tears down in reverse order: it stops the main
 * module, disposes the subscriptions last-in-first-out, shuts down the view session, then flushes
 * the logger. Each teardown step catches and logs its own exceptions, so one failure does not skip
 * the later steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Awesome.Iiko.ViewSession;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.Extension;
using Sentry;
using Sentry.Serilog;
using Serilog;
using Serilog.Events;

namespace Plugin
{
    [PluginLicenseModuleId(21016318)]
    public sealed class EntryPoint : IFrontPlugin
    {
        /// <summary>
        /// A stack, so subscriptions are disposed in the reverse of the order they were pushed; it
        /// is filled through Main.Run.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// The logger is configured first so that log calls made while the view session and main
        /// module start reach all sinks. Any exception is logged to the host log and rethrown, so
        /// the plugin fails to load.
        /// </summary>
        public EntryPoint()
        {
            try
            {
                InitializeComponents();
                ViewSession.Initialize();
                EvbeNor.Main.Run(subscriptions);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
                throw;
            }
        }

        private void InitializeComponents()
        {
            InitializeLogger();
        }

        private static void InitializeLogger()
        {
            // Config is loaded with the "dev" key, and its Token is attached to every log event
            // and Sentry report.
            var config = new EvbeNorConfigHelper().Load("dev");
            var configToken = config.Token;

            // If no host terminal is returned, the null-conditional operator leaves termId null.
            var termId = PluginContext.Operations.GetHostTerminal()?.Id.ToString();

            Log.Logger = new LoggerConfiguration()
                .Enrich.WithProperty("Token", configToken)
                .Enrich.WithProperty("TerminalId", termId)
                .Enrich.WithProperty("ProjectName", "iiko-bit")
                .Enrich.WithProperty("SourceName", "plugin")
                .Enrich.WithProperty("ReleaseVersion", "2.24.9")
                .Enrich.WithProperty("ReleaseType", "dev")
                .WriteTo.Http("https://logs.example", queueLimitBytes: null)
                .WriteTo.Sentry(item =>
                {
                    item.Dsn = "https://SENTRY_PUBLIC_KEY@sentry.example/1";
                    item.SendDefaultPii = true;
                    item.StackTraceMode = StackTraceMode.Enhanced;
                    item.MaxBreadcrumbs = 200;
                    item.Environment = "dev";
                    item.Release = "2.24.9";
                    item.MinimumBreadcrumbLevel = LogEventLevel.Information;
                    // Information and above are kept as breadcrumbs, up to 200 of them. Only
                    // Warning and above are sent as Sentry events.
                    item.MinimumEventLevel = LogEventLevel.Warning;
                    item.DefaultTags.Add("Token", configToken);
                    AddIikoTags(item);
                })
                .WriteTo.IikoSink()
                .CreateLogger();
        }

        /// <summary>
        /// Adds terminal, terminal group and restaurant identity as default Sentry tags. Any lookup
        /// may return null, and its tags then get null values.
        /// </summary>
        private static void AddIikoTags(SentrySerilogOptions item)
        {
            var host = PluginContext.Operations.GetHostTerminal();
            item.DefaultTags.Add("TerminalId", host?.Id.ToString());
            item.DefaultTags.Add("TerminalName", host?.Name);

            var hostGroup = PluginContext.Operations.GetHostTerminalsGroup();
            item.DefaultTags.Add("TerminalsGroupId", hostGroup?.Id.ToString());
            item.DefaultTags.Add("TerminalsGroupName", hostGroup?.Name);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            item.DefaultTags.Add("RestaurantName", restaurant?.Name);
            item.DefaultTags.Add("DepartmentCode", restaurant?.DepartmentCode);
            item.DefaultTags.Add("CompanyName", restaurant?.CompanyName);
            item.DefaultTags.Add("DepartmentId", restaurant?.DepartmentId.ToString());
        }

        public void Dispose()
        {
            try
            {
                EvbeNor.Main.Stop();
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }

            // Pops until the stack is empty. A failing Dispose is logged and the loop moves on to
            // the next item.
            while (subscriptions.Any())
            {
                var disposable = subscriptions.Pop();
                try
                {
                    disposable.Dispose();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message, e);
                }
            }

            try
            {
                ViewSession.Shutdown();
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }

            // Flushes queued events before the final host log message. After this call the Serilog
            // logger no longer writes to the configured sinks.
            Log.CloseAndFlush();

            PluginContext.Log.Info("Plugin stopped.");
        }
    }
}
