/*
 * Order helpers for the loyalty integration: detecting items that block bonus spending, deriving a
 * four-digit bill code from the order number and the latest cafe session date, and fetching the
 * current order version, split child orders, the customer and a campaign wallet. DoCheckIn chains
 * GetCurrentVersion, AsWithoutBonuses, AddClient and CalcPointsReserve, then stores the reserve on
 * the order, where GetPaymentLimit in OrderBitExtensions later prefers it. If the order id no
 * longer exists, check-in recurses into child orders matched by parent id and sums their limits.
 * ToJson picks the delivery or regular builder from OrderBitExtensions, logs a summary and
 * serializes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Models;

using Newtonsoft.Json;

using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;

using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Расширения для заказа.
    /// </summary>
    public static class OrderExtensions
    {
        /// <summary>
        /// Проверка заказа на наличие позиций не подлежащих списанию бонусами..
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Признак наличия таких позиций.</returns>
        public static bool CanIgnored(this IOrder order)
        {
            if ( order == null )
                throw new ArgumentNullException(nameof(order));

            // Returns true if any root item matches. An empty item list gives false.
            return order.Items.Any(item => item.CanIgnored());
        }

        /// <summary>
        /// Проверка заказа на наличие позиций не подлежащих списанию бонусами..
        /// </summary>
        /// <param name="orderItem">Позиция заказа.</param>
        /// <returns>Признак того, что позиция не подлежит списанию бонусами.</returns>
        private static bool CanIgnored(this IOrderRootItem orderItem)
        {
            try
            {
                // A root item that is not a product item becomes null here. The exception this
                // causes on the next line is caught and logged, so such items count as not
                // ignored.
                var orderProductItem = orderItem as IOrderProductItem;
                // The item is ignored when either its product name or the name of any assigned
                // modifier equals the fixed name, compared ignoring case.
                return orderProductItem.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase)
                   || orderProductItem.AssignedModifiers.Any(item => item.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Неудалось получить информацию о позиции: {@Position}", orderItem);
                return false;
            }
        }

        /// <summary>
        /// Генерация кода заказа BIT.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Код заказа.</returns>
        public static string GetOrderCode(this IOrder order)
        {
            try
            {
                if ( order == null || order is IDeliveryOrder )
                    return null;

                // The session with the highest number is taken as current. With no sessions, the
                // local current time is used.
                var sessionOpenTime = PluginContext.Operations.GetCafeSessions().OrderByDescending(item => item.Number).FirstOrDefault()?.OpenTime ?? DateTime.Now;
                var day = sessionOpenTime.Day;
                var month = sessionOpenTime.Month * 100;
                // Example: order 1234 in a session opened on 15 March gives 1234 + 15 + 300 =
                // 1549. The modulo keeps the sum under five digits, and "0000" pads small values,
                // so order 5 on 1 January gives 106, formatted as "0106".
                var sum = (order.Number + day + month) % 10000;
                var orderCode = sum.ToString("0000");
                // Digits are emitted in the order 1, 3, 0, 2, so "1549" becomes "5914" and "0106"
                // becomes "1600".
                return $"{orderCode[1]}{orderCode[3]}{orderCode[0]}{orderCode[2]}";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить код заказа: {ErrorMessage}", ex.Message);
                // Failure yields an empty string, while null and delivery orders yield null;
                // GetBillCode treats both as empty.
                return string.Empty;
            }
        }

        /// <summary>
        /// Получить текущую версию заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Текущая версия заказа.</returns>
        public static IOrder GetCurrentVersion(this IOrder order)
        {
            // A null order is looked up by Guid.Empty rather than returning early.
            return PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
        }

        /// <summary>
        /// Получить дочерние заказы 
        /// </summary>
        /// <param name="orderId">Идентификатор родительского заказа.</param>
        /// <returns>Дочерние заказы.</returns>
        public static IEnumerable<IOrder> GetChildOrders(this Guid orderId)
        {
            // The query is lazy, so each enumeration fetches all orders again; DoCheckIn
            // enumerates the result up to three times.
            return PluginContext.Operations.GetOrders(false, false)
                       .Where(item => !(item is IDeliveryOrder))
                       .Where(item => item.GetParentId() == orderId);
        }

        /// <summary>
        /// Получить данные маркетинговой кампании по идентификатору маркетинговой кампании.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="walletId">Идентификатор маркетинговой кампании.</param>
        /// <returns>Данные маркетинговой кампании.</returns>
        public static ApplicableMarketingCampaignInfo GetWallet(this IOrder order, Guid walletId)
        {
            var paymentInfo = PluginContext.PaymentClient.GetPayments(order.Id, DiscountsMode.FilterMarketingCampaigns);
            // A null at any level of the payment response leaves walletInfos null, which is
            // reported the same way as no matching wallet.
            var walletInfos = paymentInfo?.Data?.Infos?.Where(info => info.WalletId == walletId);
            if ( walletInfos == null )
                throw new WalletIdNotFoundException();

            if ( !walletInfos.Any() )
                throw new WalletIdNotFoundException();

            // The first matching info that carries a payment limit is returned. Matches that all
            // lack a limit raise PaymentLimitNotFoundException instead of
            // WalletIdNotFoundException.
            var walletInfo = walletInfos.FirstOrDefault(item => item.PaymentLimit != null);
            if ( walletInfo == null )
                throw new PaymentLimitNotFoundException();

            if ( walletInfo.PaymentLimit == null )
                throw new PaymentLimitNotFoundException();

            return walletInfo;
        }

        /// <summary>
        /// Получить данные клиента из заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Данные клиента из заказа.</returns>
        public static IClient GetCustomer(this IOrder order)
        {
            // Delivery orders carry their client directly. Other orders resolve only their first
            // customer id through the operations service, and an order with no customer ids yields
            // null.
            var delivery = order as IDeliveryOrder;
            if ( delivery != null )
                return delivery.Client;

            if ( order.CustomerIds?.Any() == true )
            {
                var clientId = order.CustomerIds.First();
                return PluginContext.Operations.GetClientById(clientId);
            }
            return null;
        }

        /// <summary>
        /// Выполнение регистрации заказа.
        /// </summary>
        public static void DoCheckIn(this IOrder order, string guestPhone, out decimal outLimit)
        {
            DoCheckIn(order.Id, guestPhone, out outLimit);
        }
        
        /// <summary>
        /// Выполнение регистрации заказа.
        /// </summary>
        public static void DoCheckIn(this Guid orderIikoId, string guestPhone, out decimal outLimit)
        {
            // The out value must be assigned before every return and throw, including the
            // recursive path.
            outLimit = default;
            var orderIiko = PluginContext.Operations.TryGetOrderById(orderIikoId);
            if ( orderIiko == null )
            {
                // A missing order is treated as the parent of a split: each child is checked in
                // with the same phone and the limits are summed, so children reserving 100 and 50
                // give 150.
                var childOrders = orderIikoId.GetChildOrders();
                if ( childOrders.Any() )
                {
                    foreach ( var childOrder in childOrders )
                    {
                        DoCheckIn(childOrder, guestPhone, out var orderLimit);
                        outLimit += orderLimit;
                    }

                    Log.Warning(
                        "Произведен чекин через приложение гостя (или чат бот) в сплит заказ.\nId исходного заказа: {ParentOrderId}\nId дочерних заказов: {childOrderIds}",
                        orderIikoId, childOrders.Select(item => item.Id).ToArray() );

                    return;
                }
                outLimit = default;
                // With neither the order nor any children found, the requested id is reported as
                // not found.
                throw new EntityNotFoundException(orderIikoId, typeof(IOrder));
            }

            // The reserve is calculated on the current version with bonuses removed and the guest
            // attached, but it is stored through the originally fetched order object.
            var currentOrder = orderIiko.GetCurrentVersion()
                                        .AsWithoutBonuses()
                                        .AddClient(guestPhone);

            var endSum = currentOrder.CalcPointsReserve(PluginContext.Operations);

            orderIiko.SetPointsReserve(endSum, PluginContext.Operations);
            outLimit = endSum;
        }

        /// <summary>
        /// Преобразует заказ в формат json.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="client">Клиент</param>
        /// <returns>Представление заказа в json.</returns>
        public static string ToJson(this IOrder order, IClient client)
        {
            var deliveryOrder = order as IDeliveryOrder;
            if ( deliveryOrder != null )
            {
                var bitDeliveryOrder = deliveryOrder.ToBitDeliveryOrder();
                Log.Information(
                    "Delivery order {OrderNumber}:{OrderId} has been changed.\n BillCode:{BillCode}\n IsBonusesSpend:{IsBonusesSpend}\n Phone:{Phone}\n MaxSum:{MaxSum}\n Status:{Status}\n Revision:{Revision}",
                    order.Number, order.Id,
                    bitDeliveryOrder.BillCode,
                    bitDeliveryOrder.IsBonusesSpend,
                    bitDeliveryOrder.Phone,
                    bitDeliveryOrder.PaymentLimit?.MaxSum,
                    order.Status,
                    order.Revision);
                return bitDeliveryOrder.ToJson(Formatting.Indented);
            }

            else
            {
                // The client argument matters only here; the delivery branch ignores it.
                var bitOrder = order.ToBitOrder(client);
                var orderData = new System.Text.StringBuilder()
                               .AppendFormat("Order {0}:{1} has been changed.\n", order.Number, order.Id)
                               .AppendFormat(" BillCode:{0}\n", bitOrder.BillCode)
                               .AppendFormat(" IsBonusesSpend:{0}\n", bitOrder.IsBonusesSpend)
                               .AppendFormat(" Phone:{0}\n", bitOrder.Phone);

                // Balance, payment limit and reserve are logged only when no phone was set, which
                // means no client was passed or the client has no phone.
                if ( string.IsNullOrWhiteSpace(bitOrder.Phone) )
                {
                    orderData.AppendFormat("  GuestBalance:{0}\n", order.GetGuestBalance())
                             .AppendFormat("  MaxSum:{0}\n", bitOrder.PaymentLimit?.MaxSum)
                             .AppendFormat("  PointsReserve:{0}\n", order.GetPointsReserve());
                }
                orderData.AppendFormat(" ParentId:{0}\n", order.GetParentId())
                         .AppendFormat(" Status:{0}\n", order.Status)
                         .AppendFormat(" Revision:{0}\n", order.Revision);

                Log.Information(orderData.ToString());
                // The log summary is written first, then the model is returned as indented JSON.
                return bitOrder.ToJson(Formatting.Indented);
            }
        }
    }
}
