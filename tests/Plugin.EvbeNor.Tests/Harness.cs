using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;
using Plugin.Extension;
using Resto.Front.Api.InMemory;
using Serilog;

namespace Plugin.EvbeNor.Tests
{
    /// <summary>
    /// A fresh in-memory front for each test, with the plug-in's token in its configs folder, the plug-in's
    /// context reset, its log written to the front's log, and the BiT stand-in's control routes.
    /// </summary>
    internal static class Harness
    {
        public const string Token = "b6131060-ddaf-4086-a99f-350fef2b1db3";
        public const string Phone = "+79001234567";
        public const string JoinUsUrl = "https://join.loyalty-service.example/r/BIT-0001";

        private static readonly HttpClient Bit = new HttpClient { BaseAddress = new Uri("https://api.dev.loyalty-service.example") };

        public static Front Front(string token = Token)
        {
            // A new folder per test, so no settings file carries over from an earlier test.
            var front = Resto.Front.Api.InMemory.Front.CreateDefault(Path.Combine(Path.GetTempPath(), "evbenor-tests", Guid.NewGuid().ToString("N")));
            File.WriteAllText(Path.Combine(front.ConfigsDirectory, "bit_plugin_config.xml"), new EvbeNorConfig { Token = token }.ToXml());
            // Log.Logger is global, so each test points it at its own front's log.
            Log.Logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();
            // the plug-in's cache (LazyCache's default provider) outlives the plug-in's context: start it empty
            CachingService.DefaultCacheProvider = new Lazy<ICacheProvider>(() => new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
            // Every test starts from a fresh context, with nothing left from an earlier test.
            PluginContext.ResetModule();
            return front;
        }

        /// <summary>What the BiT stand-in received of one kind about one id (order id, or transaction id for "cable").</summary>
        public static JToken[] Received(string kind, object id = null) =>
            JObject.Parse(Bit.GetStringAsync("/control/received").Result)[kind]
                .Where(item => id == null || (string)item["id"] == id.ToString() || item["body"]?.ToString(Formatting.None).Contains(id.ToString()) == true)
                .ToArray();

        /// <summary>
        /// Reads the count from the same control route as Received.
        /// </summary>
        public static int CableSubscribers() => (int)JObject.Parse(Bit.GetStringAsync("/control/received").Result)["cable_subscribers"];

        /// <summary>
        /// EnsureSuccessStatusCode fails the test at the push itself when the push is refused,
        /// instead of at a later wait.
        /// </summary>
        public static void Push(string action, object data) =>
            Bit.PostAsync("/control/push", new StringContent(JsonConvert.SerializeObject(new { action, data }), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        /// <summary>Waits until the condition holds (the plug-in does much of its work on other threads).</summary>
        public static bool Eventually(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Gives false instead of throwing, so the caller's Assert.True reports it. The
                // default 15 s with 100 ms naps is about 150 checks.
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
