// Clients.IikoCard.Pos: a small working replacement of the maker's iikoCard POS client library for the BeInTouch plug-in (the login client, shared HTTP calls, wire protocol).
//
// Wire protocol: plain HTTP at http://{Server}:{Port}; JSON bodies in camelCase; sums are JSON numbers, ids GUID strings.
//   POST /api/auth/login  body {"login":"..","password":".."}  ->  200 {"token":".."}  |  401 when login or password is wrong
//   The calls below send the header "Authorization: Bearer {token}" and get 401 for a missing or unknown token.
//   GET /api/orders/{orderId}/payments?mode=Default|FilterMarketingCampaigns
//       -> 200 {"infos":[{"walletId":"guid","programName":"..","paymentLimit":{"maxSum":500.0,"minSum":0.0}}]}  (paymentLimit may be null)
//   GET /api/orders/{orderId}/payment_limit?walletId={guid}  ->  200 {"maxSum":500.0,"minSum":0.0}
//       | 404 {"error":"wallet_not_found"} (unknown wallet)  | 404 {"error":"payment_limit_not_found"} (wallet without a limit)
//   GET /api/guests/wallets?phone={phone}&mode=SearchByCurrentConcept|SearchByAllConcepts
//       -> 200 {"wallets":[{"name":"<program name>","balance":120.0}]}  (phone as the front has it, e.g. +79001234567; unknown: [])
// A client logs in on its first call, keeps the token, and logs in once more when a call answers 401.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Authentication;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Interfaces;
using Newtonsoft.Json;
using RestSharp;

namespace Clients.IikoCard.Pos
{
    public abstract class PosClientBase
    {
        private static readonly ConcurrentDictionary<string, RestClient> RestClients = new ConcurrentDictionary<string, RestClient>();
        private string _token;

        protected PosClientBase(IIikoCardPosConfig config) => Config = config ?? throw new ArgumentNullException(nameof(config));

        protected IIikoCardPosConfig Config { get; }

        protected RestResponse Execute(RestRequest request)
        {
            var url = string.IsNullOrWhiteSpace(Config.Server) ? throw new InvalidOperationException("The POS server is not set.")
                : Config.Port is int port ? $"http://{Config.Server}:{port}" : $"http://{Config.Server}";
            return RestClients.GetOrAdd(url, _ => new RestClient(new RestClientOptions(url) { Timeout = TimeSpan.FromSeconds(15) })).Execute(request);
        }

        protected RestResponse GetAuthorized(string resource, params (string Name, string Value)[] query)
        {
            for (var attempt = 0; ; attempt++)
            {
                var request = new RestRequest(resource).AddHeader("Authorization", "Bearer " + (_token ??= new Clients.AuthClient(Config).GetToken()));
                foreach (var (name, value) in query)
                    request.AddQueryParameter(name, value);
                var response = Execute(request);
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                    return response;
                _token = null;
                if (attempt > 0)
                    throw new AuthenticationException("The POS refused the token.");
            }
        }

        protected static T Read<T>(RestResponse response) =>
            response.ResponseStatus != ResponseStatus.Completed ? throw new PosRequestException(response.ErrorMessage ?? "The POS did not answer.", response.ErrorException)
            : !response.IsSuccessStatusCode ? throw new PosRequestException($"The POS answered {(int)response.StatusCode}: {response.Content}")
            : JsonConvert.DeserializeObject<T>(response.Content ?? string.Empty);
    }
}

namespace Clients.IikoCard.Pos.Clients
{
    public class AuthClient : PosClientBase, IAuthClient
    {
        public AuthClient(IIikoCardPosConfig config) : base(config) { }

        /// <summary>Logs in with Login/Password; an AuthenticationException when the POS refuses them.</summary>
        public string GetToken()
        {
            var response = Execute(new RestRequest("api/auth/login", Method.Post)
                .AddStringBody(JsonConvert.SerializeObject(new { login = Config.Login, password = Config.Password }), DataFormat.Json));
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                throw new AuthenticationException($"The POS refused the login '{Config.Login}'.");
            return Read<TokenAnswer>(response)?.Token ?? string.Empty;
        }

        private sealed class TokenAnswer { public string Token { get; set; } }
    }
}
