/*
 * Exposes order, bonus and printing operations of the plugin through an embedded web server. The
 * constructor binds eight private handlers to the action properties of a WebServer, and Start,
 * Restart and Stop pass straight through to it. Each handler gets the client socket plus request
 * values, reads orders through PluginContext.Operations, may print items, print the bill cheque or
 * trigger bonus payment, and writes its reply through WebServer.WebServerEngine on that socket.
 * Some handlers reply with TemplateResponce wrappers and others with anonymous objects carrying a
 * string Status of "200". Payment limits come from PluginContext.PaymentClient, once for the main
 * wallet and once for the deposit wallet.
 */
#region namespaces

using Clients.BeInTouch;
using Clients.BeInTouch.Helpers;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Models;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Exceptions;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Extensions.Order;
using RestSharp;
using Serilog;
using System;
using System.Linq;
using System.Net.Sockets;
using AuthenticationException = System.Security.Authentication.AuthenticationException;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

#endregion

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    /// Хендлер для работы с встроенным веб-сервером.
    /// </summary>
    [UsedImplicitly]
    public class WebServerHandler : IWebServerHandler
    {
        /// <summary>
        /// Set once in the constructor; every handler writes its response through this instance's
        /// WebServerEngine, so the handlers cannot reply before construction completes.
        /// </summary>
        private WebServer WebServer { get; set; }

        #region Public and internal methods

        /// <summary>
        /// Конструктор. Тут описаны все действия, которые нужно выполнить при вызове одного из ендпоинтов.
        /// </summary>
        public WebServerHandler()
        {
            // Each endpoint of the server calls the delegate stored in the matching action
            // property, so handler signatures must fit those delegate types; the handlers share no
            // state besides this WebServer and the static PluginContext.
            WebServer = new WebServer
            {
                OrderToBillAction = OrderToBill,
                OrderPaymentLimitAction = OrderPaymentLimit,
                BonusesSpendAction = BonusesSpend,
                GetOrdersAction = GetOrders,
                AddGuestAction = AddGuest,
                GetPaymentTypesAction = GetPaymentTypes,
                GetBonusLimitsAction = GetBonusLimits,
                SetOrderToBillAction = SetOrderToBill
            };
        }

        /// <summary>
        /// Перезапуск веб-сервера.
        /// </summary>
        public void Restart(int port)
        {
            // Pure pass-through; port handling is entirely inside WebServer.
            WebServer.Restart(port);
        }

        /// <summary>
        /// Запуск веб-сервера.
        /// </summary>
        public void Start(int port)
        {
            WebServer.Start(port);
        }

        /// <summary>
        /// Остановка веб-сервера.
        /// </summary>
        public void Stop()
        {
            WebServer.Stop();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Проводит заказ и печатает чек.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        /// <param name="orderId">Идентификатор заказа.</param>
        private void OrderToBill(Socket clientSocket, Guid orderId)
        {
            // Credentials are taken once and passed to both print calls below.
            var credentials = PluginContext.Credentials;
            var order = PluginContext.Operations.GetOrderById(orderId);
            // A repeated request for an order already in Bill status is rejected with BadRequest
            // before anything is printed, so the bill cheque is not printed a second time.
            if (order != null && order.Status == OrderStatus.Bill)
            {
                WebServer.WebServerEngine.Send_BadRequest(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error, ErrorMessage = $"Order '{orderId}' status is already bill."
                });
                return;
            }

            // A null order from GetOrderById falls through to the NotFound branch at the end.
            if (order != null)
            {
                // Only cooking items still in Added status are collected; they are printed first,
                // and the print call is skipped when the list is empty.
                var list = order
                    .Items
                    .OfType<IOrderCookingItem>()
                    .Where(i => i.Status == OrderItemStatus.Added)
                    .ToList();
                if (list.Any())
                {
                    PluginContext.Operations.PrintOrderItems(credentials, order, list);
                }
                // The bill cheque is printed with the default printer selection mode.
                PluginContext.Operations.PrintBillCheque(credentials, order, default(PrinterSelectionMode)); // печатаем заказ на РМС
                // Limits are fetched for both wallets; a null DepositWalletId is passed as
                // Guid.Empty. GetPaymentLimit turns failures into error wrappers, so the reply is
                // still Ok and each nested limit carries its own status.
                var paymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);
                var depositPaymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);
                // Re-reads the order so the reply reflects the state after printing, not the
                // snapshot taken before it.
                order = order.GetCurrentVersion();
                // PaymentLimit and DepositPaymentLimit come from the OrderPaymentLimit base class;
                // Order is added by OrderToBillResult.
                var result = new OrderToBillResult {PaymentLimit = paymentLimit, DepositPaymentLimit = depositPaymentLimit, Order = order};
                WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<OrderToBillResult>
                {
                    Status = ResponseStatus.Completed, Result = result
                });
            }
            else
            {
                WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error, ErrorMessage = $"Order '{orderId}' not found."
                });
            }
        }

        /// <summary>
        /// Возвращает лимиты на оплату бонусами для (тех)чека с учетом уже внесенных оплат другими способами.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        /// <param name="orderId">Идентификатор заказа, для которого запрашиваются лимиты.</param>
        private void OrderPaymentLimit(Socket clientSocket, Guid orderId)
        {
            // Unlike OrderToBill, this handler prints nothing and returns only limits, without the
            // order.
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order != null)
            {
                // провоцируем обновление лимитов по бонусам
                order.UpdatePaymentLimits(PluginContext.Operations);
				
                // получаем PaymentLimit
                var paymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);
                // Same Guid.Empty fallback for a missing deposit wallet as in OrderToBill.
                var depositPaymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

                // The reply carries the two limit wrappers; a failed lookup shows up inside them,
                // not as an HTTP error.
                WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<OrderPaymentLimit>
                {
                    Status = ResponseStatus.Completed, Result = new OrderPaymentLimit {PaymentLimit = paymentLimit, DepositPaymentLimit = depositPaymentLimit}
                });
            }
            else
            {
                WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error, ErrorMessage = $"Order '{orderId}' not found."
                });
            }
        }

        /// <summary>
        /// Списывает бонусы с заказа.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        /// <param name="orderId">Идентификатор заказа, для которого запрашивается списание бонусов.</param>
        private void BonusesSpend(Socket clientSocket, Guid orderId)
        {
            // This null check guards only the first lookup; the bonus call below looks the order
            // up again by id.
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (order != null)
            {
                // Провоцируем оплату бонусами
                PluginContext.Operations.GetOrderById(orderId).AsWithBonuses();
                
                // Провоцируем обновление лимитов по оплате бонусами
                order.UpdatePaymentLimits(PluginContext.Operations);                
                // Only the main wallet limit is requested here, so the DepositPaymentLimit
                // inherited by BonusesSpendData stays unset.
                var paymentLimit = GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);

                // Re-read after the bonus payment so the returned order includes it.
                order = order.GetCurrentVersion();
                var result = new BonusesSpendData
                {
                    PaymentLimit = paymentLimit, Order = order
                };
                WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<BonusesSpendData>
                {
                    Status = ResponseStatus.Completed, Result = result
                });
            }
            else
            {
                WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error, ErrorMessage = $"Order '{orderId}' not found."
                });
            }
        }

        /// <summary>
        /// Отдает список заказов.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        /// <param name="orderId">Идентификатор заказа.</param>
        private void GetOrders(Socket clientSocket, Guid orderId)
        {
            // Delivery orders and closed orders are excluded. Guid.Empty means no filter: every
            // open non-delivery order is returned. Any other id yields the matching open order or
            // an empty list, and an empty list is still sent as a 200 reply.
            var list = PluginContext.Operations.GetOrders(false, false)
                .Where(order => !(order is IDeliveryOrder))
                .Where(i => orderId == Guid.Empty || i.Id == orderId) //если не передаем идентификтора заказа, то выводим все
                .Where(i => !i.CloseTime.HasValue) // только открытые заказы
                .ToList();
            // Count is serialized as a string, and the payload is an anonymous object, not a
            // TemplateResponce.
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(new {Status = "200", Count = list.Count.ToString(), Data = list}.ToJson(Formatting.Indented)), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Добавление гостя в заказ.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        /// <param name="orderId">Идентификатор заказа.</param>
        /// <param name="guest">Данные гостя.</param>
        /// <param name="key">Ключ, которым шифруются данные гостя.</param>
        private void AddGuest(Socket clientSocket, Guid orderId, string guest, string key)
        {
            // Checks run in order: order id, guest value, decryption, order lookup, status rule.
            // The first failure sends a plain-string reply and stops.
            if (orderId == Guid.Empty)
            {
                WebServer.WebServerEngine.Send_BadRequest(clientSocket, "Value 'orderId' is not correct or empty.");
                return;
            }

            // Only an exact empty string is rejected here.
            if (guest == string.Empty)
            {
                WebServer.WebServerEngine.Send_BadRequest(clientSocket, "Value 'guest' is not correct or empty.");
                return;
            }

            // A guest value containing a run of at least eight digits, such as "12345678", is used
            // as is. Anything else is decrypted with the key split on ':', taking the first part
            // and the second part as the two arguments, so the key must contain a colon.
            if (!Regex.IsMatch(guest, @"(\d){8,}"))
            {
                guest = Cryptography.Decrypt(guest, key.Split(':')[0], key.Split(':')[1]);
            }

            // TryGetOrderById is used here, and a null result becomes NotFound.
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
            {
                WebServer.WebServerEngine.Send_NotFound(clientSocket, $"Order '{orderId}' not found.");
                return;
            }

            // Re-binding rule: an order in a status other than New is refused only when it already
            // has customers; an order with no customers proceeds in any status.
            if (order.Status != OrderStatus.New) // для перепривязки заказ должен быть со статусом 'Новый'
            {
                if (order.CustomerIds?.Any() == true)
                {
                    WebServer.WebServerEngine.Send_BadRequest(clientSocket, "When re-adding guest, order must be in status 'New'");
                    return;
                }
            }

            // Проверка на связь с бонусной программой регулируется внутри метода
            orderId.DoCheckIn(guest, out decimal sum);

            // Waits a fixed second before re-reading the order so the reply can include the
            // check-in result. Nothing confirms the update has actually landed by then.
            Thread.Sleep(TimeSpan.FromSeconds(1));
            order = PluginContext.Operations.TryGetOrderById(orderId);
            // Reload = true is sent on every successful reply from this handler.
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(new {Status = "200", OrderId = orderId, Order = order, Reload = true}.ToJson(Formatting.Indented)), "application/json; charset=utf-8");
        }
        
        /// <summary>
        /// Запрашивает у бэк-офиса список всех возможных внесений.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        private void GetPaymentTypes(Socket clientSocket)
        {
            // The payment types list is serialized as is, with no status wrapper.
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(PluginContext.Operations.GetPaymentTypes().ToJson(Formatting.Indented)), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Запрашивает у бэк-офиса лимиты по бонусам доступные для заказа.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        /// <param name="orderId">Идентификатор заказа.</param>
        private void GetBonusLimits(Socket clientSocket, Guid orderId)
        {
            // The lookup runs over the full GetOrders result, so delivery and closed orders are
            // found too, unlike GetOrders above.
            var order = PluginContext.Operations.GetOrders(false, false).SingleOrDefault(x => x.Id == orderId); // orderId == order.Id
            if (order == null)
            {
                WebServer.WebServerEngine.Send_NotFound(clientSocket, $"Order '{orderId}' not found.");
                return;
            }

            // GetPaymentLimitOld returns an anonymous object with numeric statuses, which goes
            // into Data unchanged.
            var paymentLimit = GetPaymentLimitOld(order);
            var json = new {Status = "200", OrderId = orderId.ToString(), Order = order, Data = paymentLimit, Reload = true}.ToJson(Formatting.Indented);
            WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Переводит заказ в состояние Счет.
        /// </summary>
        /// <param name="clientSocket">Сокет клиента.</param>
        /// <param name="orderId">Идентификатор заказа.</param>
        private void SetOrderToBill(Socket clientSocket, Guid orderId)
        {
            // Does the same printing as OrderToBill, but replies with plain-string errors and an
            // anonymous JSON object, and does not include payment limits.
            var credentials = PluginContext.Credentials;
            var order = PluginContext.Operations.GetOrders(false, false).SingleOrDefault(x => x.Id == orderId); // orderId == order.Id
            // An order already in Bill gets BadRequest and nothing is printed.
            if (order != null && order.Status == OrderStatus.Bill)
            {
                WebServer.WebServerEngine.Send_BadRequest(clientSocket, $"Order '{orderId}' status is already bill.");
                return;
            }

            if (order != null)
            {
                // Same item filter as OrderToBill: only items still in Added status are printed
                // before the bill cheque.
                var list = order
                    .Items
                    .OfType<IOrderCookingItem>()
                    .Where(i => i.Status == OrderItemStatus.Added)
                    .ToList();
                if (list.Any())
                {
                    PluginContext.Operations.PrintOrderItems(credentials, order, list);
                }
                PluginContext.Operations.PrintBillCheque(credentials, order, default(PrinterSelectionMode)); // печатаем заказ на РМС
                // Re-reads the order after printing; Single throws if the order is no longer
                // listed, whereas the earlier lookup would have returned null.
                order = PluginContext.Operations.GetOrders(false, false).Single(x => x.Id == orderId); // orderId == order.Id
                var json = new {Status = "200", OrderId = orderId, Order = order, Reload = true}.ToJson(Formatting.Indented);
                WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
            }
            else
            {
                WebServer.WebServerEngine.Send_NotFound(clientSocket, $"Order '{orderId}' not found.");
            }
        }

        /// <summary>
        /// Возвращает доступные пользователю на заданном заказе лимиты по бонусам.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа.</param>
        /// <param name="walletId">Идентификатор клиентского кошелька.</param>
        private TemplateResponce<PaymentLimit> GetPaymentLimit(Guid orderId, Guid walletId)
        {
            // Turns every failure into a TemplateResponce with Error status, so the callers never
            // see an exception from the limit request. Error holds the exception type name and
            // ErrorMessage holds its message.
            try
            {
                // A successful call returns Completed with the limit in Result.
                var paymentLimit = PluginContext.PaymentClient.GetPaymentLimit(orderId, walletId);
                return new TemplateResponce<PaymentLimit> {Status = ResponseStatus.Completed, Result = paymentLimit};
            }
            catch (AuthenticationException ex)
            {
                return new TemplateResponce<PaymentLimit> {Status = ResponseStatus.Error, Error = nameof(AuthenticationException), ErrorMessage = ex.Message};
            }
            catch (WalletIdNotFoundException ex)
            {
                return new TemplateResponce<PaymentLimit> {Status = ResponseStatus.Error, Error = nameof(WalletIdNotFoundException), ErrorMessage = ex.Message};
            }
            catch (PaymentLimitNotFoundException ex)
            {
                return new TemplateResponce<PaymentLimit> {Status = ResponseStatus.Error, Error = nameof(PaymentLimitNotFoundException), ErrorMessage = ex.Message};
            }
            catch (Exception ex)
            {
                // EntityAlreadyInUseException is only kept out of the log; it is still returned as
                // an error wrapper below.
                if (!(ex is EntityAlreadyInUseException)) // запрещаем временно "обновлять лимиты при каждом сохранении заказа"
                {
                    Log.Error(ex, ex.Message);
                }

                // The type name of an unexpected exception, read via GetType().Name, becomes the
                // Error field.
                return new TemplateResponce<PaymentLimit> {Status = ResponseStatus.Error, Error = ex.GetType().Name, ErrorMessage = ex.Message};
            }
        }

        /// <summary>
        /// Возвращает доступные пользователю на заданном заказе лимиты по бонусам.
        /// </summary>
        /// <param name="order">Заказ.</param>
        private object GetPaymentLimitOld(IOrder order)
        {
            try
            {
                // Limits are requested only for orders in Bill or Closed status; any other status
                // returns 505 for both wallets with zero sums.
                if (order.Status != OrderStatus.Closed && order.Status != OrderStatus.Bill)
                {
                    const string notBillError = "Невозможно получить бонусные лимиты так как заказ не 'Пречек'";
                    return new
                    {
                        Status = 505, DepositStatus = 505, Error = notBillError, DepositError = notBillError, MaxSum = 0m, DepositMaxSum = 0m, MinSum = 0m, DepositMinSum = 0m
                    };
                }

                // если не подождать хотя бы с полсекунды то во время получения лимитов нечего будет отправить
                Thread.Sleep(1000);
                // Both calls run inside the try, so an exception from either one sends both
                // wallets to the 400 branch below.
                var paymentLimit = PluginContext.PaymentClient.GetPaymentLimit(order.Id, PluginContext.PosConfig.WalletId);
                var depositPaymentLimit = PluginContext.PaymentClient.GetPaymentLimit(order.Id, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);
                decimal maxSum;
                decimal minSum;
                int status;
                string error;
                // A null limit maps to status 404 with zero sums; otherwise the limit's sums are
                // copied and the status is 200.
                if (paymentLimit == null)
                {
                    maxSum = 0;
                    minSum = 0;
                    status = 404;
                    error = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
                }
                else
                {
                    maxSum = paymentLimit.MaxSum;
                    minSum = paymentLimit.MinSum;
                    status = 200;
                    error = "Бонусные лимиты получены успешно";
                }

                decimal depositMaxSum;
                decimal depositMinSum;
                int depositStatus;
                string depositError;
                // The deposit limit is mapped independently of the main one.
                if (depositPaymentLimit == null)
                {
                    depositMaxSum = 0;
                    depositMinSum = 0;
                    depositStatus = 404;
                    depositError = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
                }
                else
                {
                    depositMaxSum = depositPaymentLimit.MaxSum;
                    depositMinSum = depositPaymentLimit.MinSum;
                    depositStatus = 200;
                    depositError = "Бонусные лимиты получены успешно";
                }
                // Example: the main limit returns MaxSum 300 and MinSum 0, and the deposit call
                // returns null. The result is Status 200 with MaxSum 300, and DepositStatus 404
                // with zero deposit sums.
                return new
                {
                    Status = status, DepositStatus = depositStatus, Error = error, DepositError = depositError, MaxSum = maxSum, DepositMaxSum = depositMaxSum, MinSum = minSum, DepositMinSum = depositMinSum
                };
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as 400 for both wallets, with the same
                // message in both error fields.
                Log.Error(ex, ex.Message);
                return new
                {
                    Status = 400, DepositStatus = 400, Error = ex.Message, DepositError = ex.Message, MaxSum = 0m, DepositMaxSum = 0m, MinSum = 0m, DepositMinSum = 0m
                };
            }
        }

        #endregion
    }

    #region Classes

    /// <summary>
    /// Response envelope: Status defaults to Completed, and ErrorMessage and Error are left out of
    /// the JSON when null. Error can only be set from within the assembly.
    /// </summary>
    public class TemplateResponce
    {
        [JsonProperty("Status")]
        public ResponseStatus Status { get; set; } = ResponseStatus.Completed;

        [JsonProperty("ErrorMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }

        [JsonProperty("Error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; internal set; }
    }

    /// <summary>
    /// Adds a Result payload, left out when null; the class constraint lets Result be null.
    /// </summary>
    public class TemplateResponce<T> : TemplateResponce where T : class
    {
        [JsonProperty("Result", NullValueHandling = NullValueHandling.Ignore)]
        public T Result { get; set; }
    }

    /// <summary>
    /// Combines both limit wrappers with the order read after printing.
    /// </summary>
    public class OrderToBillResult : OrderPaymentLimit
    {
        [JsonProperty("Order")]
        public IOrder Order { get; set; }
    }

    /// <summary>
    /// Each limit is a full TemplateResponce, so one wallet can fail while the other succeeds.
    /// </summary>
    public class OrderPaymentLimit
    {
        [JsonProperty("PaymentLimit")]
        public TemplateResponce<PaymentLimit> PaymentLimit { get; set; }

        [JsonProperty("DepositPaymentLimit")]
        public TemplateResponce<PaymentLimit> DepositPaymentLimit { get; set; }
    }

    /// <summary>
    /// Order has no JsonProperty attribute, so its JSON name follows the property name.
    /// </summary>
    public class BonusesSpendData : OrderPaymentLimit
    {
        public IOrder Order { get; set; }
    }

    #endregion
}
