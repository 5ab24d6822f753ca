// Clients.BeInTouch stand-in: the BiT action channel over ActionCable (actions in, replies out).
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Awesome.ActionCable;
using Clients.BeInTouch.Interfaces;
using Clients.BeInTouch.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Clients.BeInTouch.Interfaces
{
    public interface IActionClient
    {
        IObservable<DataObject> OnUpdatePosProperties { get; }
        IObservable<(Guid transactionId, Guid orderIikoId)> OnBonusesSpend { get; }
        IObservable<(Guid transactionId, Guid orderIikoId, string guestPhone)> OnCheckIn { get; }
        void Connect();
        void Disconnect();
        void SendBonusesSpendInfo(Guid transactionId);
        void SendBonusesSpendException(Guid transactionId, Exception exception);
        void SendCheckInInfo(Guid transactionId, decimal bonusLimit);
        void SendCheckInException(Guid transactionId, Exception exception);
    }
}

namespace Clients.BeInTouch.Clients
{
    /// <summary>Channel messages are {"action": name, "data": {...}}; replies are performs with the same shape of data.</summary>
    public class ActionClient : IActionClient
    {
        public const string Channel = "IikoPluginChannel";
        private static readonly string Identifier = JsonConvert.SerializeObject(new { channel = Channel });
        private readonly IWebSocket _webSocket;
        private readonly IBeInTouchSettings _settings;
        private readonly ILogger _logger;

        public ActionClient(IWebSocket webSocket, IBeInTouchSettings settings, ILogger logger)
        {
            _webSocket = webSocket;
            _settings = settings;
            _logger = logger;
            var onUpdatePosProperties = new Subject<DataObject>();
            var onBonusesSpend = new Subject<(Guid, Guid)>();
            var onCheckIn = new Subject<(Guid, Guid, string)>();
            var actions = new Dictionary<string, Action<JObject>>
            {
                ["update_pos_properties"] = d => onUpdatePosProperties.OnNext(d.ToObject<DataObject>()),
                ["bonuses_spend"] = d => onBonusesSpend.OnNext(((Guid)d["transaction_id"], (Guid)d["order_iiko_id"])),
                ["check_in"] = d => onCheckIn.OnNext(((Guid)d["transaction_id"], (Guid)d["order_iiko_id"], (string)d["guest_phone"]))
            };
            // Each action goes out through its own subject, called inside the socket's try/catch: a handler that
            // throws is logged there and keeps its subscription (an operator chain would end it).
            webSocket.Messages.Subscribe(m =>
            {
                if ((m.Identifier == null || m.Identifier == Identifier) && m.Body is JObject b && actions.TryGetValue((string)b["action"] ?? "", out var action))
                {
                    _logger.Information("BiT action {Action}", b.ToString(Formatting.None));
                    action(b["data"] as JObject ?? new JObject());
                }
            });
            OnUpdatePosProperties = onUpdatePosProperties;
            OnBonusesSpend = onBonusesSpend;
            OnCheckIn = onCheckIn;
        }

        public IObservable<DataObject> OnUpdatePosProperties { get; }
        public IObservable<(Guid transactionId, Guid orderIikoId)> OnBonusesSpend { get; }
        public IObservable<(Guid transactionId, Guid orderIikoId, string guestPhone)> OnCheckIn { get; }

        public void Connect()
        {
            _webSocket.Connect(new Dictionary<string, string> { ["Authorization"] = "Bearer " + _settings.AuthToken });
            _webSocket.Subscribe(Identifier);
        }

        public void Disconnect() => _webSocket.Disconnect();

        public void SendBonusesSpendInfo(Guid transactionId) => Reply("bonuses_spend_info", new { transaction_id = transactionId });

        public void SendBonusesSpendException(Guid transactionId, Exception exception) =>
            Reply("bonuses_spend_exception", new { transaction_id = transactionId, exception = Describe(exception) });

        public void SendCheckInInfo(Guid transactionId, decimal bonusLimit) => Reply("check_in_info", new { transaction_id = transactionId, bonus_limit = bonusLimit });

        public void SendCheckInException(Guid transactionId, Exception exception) =>
            Reply("check_in_exception", new { transaction_id = transactionId, exception = Describe(exception) });

        private static object Describe(Exception exception) => new { type = exception?.GetType().Name, message = exception?.Message };

        private void Reply(string action, object data)
        {
            try
            {
                _webSocket.Perform(Identifier, action, data);
                _logger.Information("BiT reply {Action} {@Data}", action, data);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "BiT reply {Action} failed: {ErrorMessage}", action, exception.Message);
            }
        }
    }
}
