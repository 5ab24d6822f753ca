// Clients.BeInTouch stand-in: the BiT REST clients (RestSharp, Newtonsoft JSON, token in "Authorization: Bearer").
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.BeInTouch.Interfaces;
using Clients.BeInTouch.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using RestSharp.Serializers;
using Serilog;

namespace Clients.BeInTouch.Interfaces
{
    public interface IAuthClient
    {
        RestResponse<ConnectResponse> Connect(IEnumerable<string> ips, int port, Version version, bool isMainTerminal);
        RestResponse Disconnect();
    }

    public interface IOrdersClient
    {
        SetOrderResponse SetOrder(string json);
        RestResponse SetGuest(Guid orderId, string phone);
        RestResponse SetBonusLimit(Guid orderId, decimal maxSum);
        RestResponse DeleteOrder(Guid orderId);
        RestResponse SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operationService, bool exceptGuestOrders, bool fullOrderGroups);
    }
}

namespace Clients.BeInTouch.Clients
{
    /// <summary>A RestSharp client on BaseUri that carries the token and reads/writes JSON with Newtonsoft.</summary>
    public abstract class BitClient
    {
        protected BitClient(ILogger logger, IBeInTouchSettings settings)
        {
            Logger = logger;
            Rest = new RestClient(new RestClientOptions(settings.BaseUri) { Timeout = TimeSpan.FromSeconds(30) },
                configureSerialization: s => s.UseSerializer(() => new NewtonsoftSerializer()));
            Rest.AddDefaultHeader("Authorization", "Bearer " + settings.AuthToken);
        }

        protected ILogger Logger { get; }
        protected RestClient Rest { get; }

        protected RestResponse Send(string resource, Method method, object body = null)
        {
            var request = new RestRequest(resource, method);
            if (body is string json) request.AddStringBody(json, ContentType.Json);
            else if (body != null) request.AddJsonBody(body);
            var response = Rest.Execute(request);
            Log(response);
            return response;
        }

        protected void Log(RestResponse response) =>
            Logger.Information("BiT {Method} {Uri}: {StatusCode} {Content}", response.Request.Method, response.ResponseUri, (int)response.StatusCode, response.ErrorMessage ?? response.Content);

        private class NewtonsoftSerializer : IRestSerializer, ISerializer, IDeserializer
        {
            public ISerializer Serializer => this;
            public IDeserializer Deserializer => this;
            public string[] AcceptedContentTypes => ContentType.JsonAccept;
            public SupportsContentType SupportsContentType => contentType => contentType.Value.Contains("json");
            public DataFormat DataFormat => DataFormat.Json;
            public ContentType ContentType { get; set; } = ContentType.Json;
            public string Serialize(Parameter parameter) => Serialize(parameter.Value);
            public string Serialize(object obj) => obj == null ? null : JsonConvert.SerializeObject(obj);
            public T Deserialize<T>(RestResponse response) => string.IsNullOrWhiteSpace(response.Content) ? default : JsonConvert.DeserializeObject<T>(response.Content);
        }
    }

    public class AuthClient : BitClient, IAuthClient
    {
        public AuthClient(ILogger logger, IBeInTouchSettings settings) : base(logger, settings) { }

        public RestResponse<ConnectResponse> Connect(IEnumerable<string> ips, int port, Version version, bool isMainTerminal)
        {
            var request = new RestRequest("api/v1/connect", Method.Post)
                .AddJsonBody(new { ips = ips?.ToArray() ?? new string[0], port, version = version?.ToString(), is_main_terminal = isMainTerminal });
            var response = Rest.Execute<ConnectResponse>(request);
            Log(response);
            return response;
        }

        public RestResponse Disconnect() => Send("api/v1/disconnect", Method.Post);
    }

    public class OrdersClient : BitClient, IOrdersClient
    {
        public OrdersClient(ILogger logger, IBeInTouchSettings settings) : base(logger, settings) { }

        public SetOrderResponse SetOrder(string json)
        {
            var response = Send("api/v1/orders", Method.Post, json);
            return response.IsSuccessful && !string.IsNullOrWhiteSpace(response.Content)
                ? JsonConvert.DeserializeObject<SetOrderResponse>(response.Content)
                : new SetOrderResponse { StatusCode = SetOrderResponseCode.Error };
        }

        public RestResponse SetGuest(Guid orderId, string phone) => Send($"api/v1/orders/{orderId}/guest", Method.Post, new { phone });

        public RestResponse SetBonusLimit(Guid orderId, decimal maxSum) => Send($"api/v1/orders/{orderId}/bonus_limit", Method.Post, new { max_sum = maxSum });

        public RestResponse DeleteOrder(Guid orderId) => Send($"api/v1/orders/{orderId}", Method.Delete);

        /// <summary>Sends orders grouped by the parent kept in each order's external data "ParentOrderId" (a split order's source).</summary>
        public RestResponse SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operationService, bool exceptGuestOrders, bool fullOrderGroups)
        {
            var groups = orders.GroupBy(o => ParentOf(o, operationService) ?? o.Id)
                .Select(group => new { parent_id = group.Key, orders = group.Select(o => BitOrder(o, operationService)).ToList() }).ToList();
            return Send("api/v1/order_groups", Method.Post, JsonConvert.SerializeObject(groups));
        }

        private static Guid? ParentOf(IOrder order, IOperationService operationService)
        {
            try
            {
                var json = operationService.TryGetOrderExternalDataByKey(order, "ParentOrderId");
                return string.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json)["data"]?.ToObject<Guid?>();
            }
            catch (Exception) { return null; }
        }

        private static Models.Order BitOrder(IOrder order, IOperationService operationService)
        {
            if (order is IDeliveryOrder delivery) return new Models.DeliveryOrder(delivery);
            var client = order.CustomerIds?.Select(operationService.TryGetClientById).FirstOrDefault(c => c != null);
            return new Models.Order(order) { Client = client, Phone = client?.Phones?.FirstOrDefault()?.Value ?? string.Empty };
        }
    }
}
