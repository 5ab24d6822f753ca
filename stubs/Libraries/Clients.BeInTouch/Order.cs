// Clients.BeInTouch stand-in: the order as BiT receives it (a plain serializable copy of the front's order).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Clients.BeInTouch.Models
{
    public class Order
    {
        public Order() { }

        public Order(IOrder order)
        {
            Id = order.Id;
            Number = order.Number;
            Status = order.Status.ToString();
            Revision = order.Revision;
            ResultSum = order.ResultSum;
            PaidSum = order.ProcessedPaymentsSum;
            OpenTime = order.OpenTime;
            CloseTime = order.CloseTime;
            Items = order.Items.OfType<IOrderProductItem>().Select(i => new OrderItem { Id = i.Id, Name = i.Product?.Name, Status = i.Status.ToString() }).ToList();
        }

        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("number")] public int Number { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("revision")] public int Revision { get; set; }
        [JsonProperty("result_sum")] public decimal ResultSum { get; set; }
        [JsonProperty("paid_sum")] public decimal PaidSum { get; set; }
        [JsonProperty("open_time")] public DateTime OpenTime { get; set; }
        [JsonProperty("close_time")] public DateTime? CloseTime { get; set; }
        [JsonProperty("items")] public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        [JsonProperty("bill_code")] public string BillCode { get; set; }
        [JsonProperty("is_bonuses_spend")] public bool IsBonusesSpend { get; set; }
        [JsonProperty("payment_limit")] public PaymentLimit PaymentLimit { get; set; }
        [JsonProperty("phone")] public string Phone { get; set; }
        [JsonProperty("is_delivery")] public virtual bool IsDelivery => false;

        /// <summary>The front's guest; sent as its id and phones only.</summary>
        [JsonIgnore] public IClient Client { get; set; }
        [JsonProperty("client")] public OrderClient ClientInfo => Client == null ? null : new OrderClient { Id = Client.Id, Phones = Client.Phones?.Select(p => p.Value).ToList() };
    }

    public class DeliveryOrder : Order
    {
        public DeliveryOrder() { }

        public DeliveryOrder(IDeliveryOrder order) : base(order)
        {
            Client = order.Client;
            Phone = order.Phone;
        }

        public override bool IsDelivery => true;
    }

    public class OrderItem
    {
        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    public class OrderClient
    {
        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("phones")] public List<string> Phones { get; set; }
    }
}
