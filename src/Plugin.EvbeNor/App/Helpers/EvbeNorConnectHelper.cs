/*
 * Fetches the BiT connect response for this terminal and caches it under a single AppCache key. A
 * successful response is kept for 12 hours, an Unauthorized one for 1 hour, and failures are not
 * cached at all, so the next call retries. ClearConnect removes the entry to force a new request.
 */
using System;
using System.Linq;
using System.Net;
using Clients.BeInTouch.Models;
using Plugin.EvbeNor.App.Extensions;
using LazyCache;
using Serilog;

namespace Plugin.EvbeNor.App.Helpers
{
    internal static class EvbeNorConnectHelper
    {
        public static void ClearConnect()
        {
            PluginContext.AppCache.Remove("ConnectResponse");
        }
        
        public static ConnectResponse Connect()
        {
            var ips = PluginContext.WebServerConfig.Ips;
            if (PluginContext.WebServerConfig.EnabledDemo)
            {
                ips = ips.Prepend(PluginContext.WebServerConfig.DemoIp).Distinct().ToArray();
            }
            
            var connectResponse = PluginContext.AppCache.Get<ConnectResponse>("ConnectResponse");
            if (connectResponse != null)
            {
                Log.Information("Данные по авторизации EvbeNor были получены из кэша.");
                return connectResponse;
            }
            var restResponse = PluginContext.BitAuthClient.Connect(
                ips,
                PluginContext.WebServerConfig.Port,
                Version.Parse("2.24.9"),
                PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal);
                
            if (restResponse == null)
                return new ConnectResponse{IsSuccess = false};
            // Status 0 means RestSharp received no HTTP response at all.
            if (restResponse.StatusCode == 0)
            {
                return new ConnectResponse{IsSuccess = false};
            }
            if(restResponse.Data == null){
                return new ConnectResponse{IsSuccess = false};
            }

            // The Unauthorized body is returned and cached as the server sent it, so callers
            // decide by its IsSuccess flag.
            if (restResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                PluginContext.AppCache.Add("ConnectResponse", restResponse.Data, DateTimeOffset.Now.AddHours(1));
                return restResponse.Data;
            }

            if (restResponse.IsSuccessStatusCode)
            {
                PluginContext.AppCache.Add("ConnectResponse", restResponse.Data, DateTimeOffset.Now.AddHours(12));
                return restResponse.Data;
            }

            return new ConnectResponse{IsSuccess = false};
        }
    }
}
