/*
 * Builds the BeInTouch order models from a front order, filling bill code, bonus-spend flag and
 * payment limit through three private helpers that log any exception and fall back to an empty
 * string, false or a zero limit. ToBitOrder and ToBitDeliveryOrder share those helpers, and
 * ToBitOrder also attaches the client and its first phone, but only for non-delivery orders. The
 * bill code comes from GetOrderCode, which returns null for delivery orders, so delivery models
 * always get an empty bill code.
 */
using System;
using System.Linq;

using Plugin.EvbeNor.App.Models;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

using Serilog;

using Clients.BeInTouch.Models;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Расширения для получения данных заказа для заказ-бота.
    /// </summary>
    public static class OrderBitExtensions
    {
        /// <summary>
        /// Получить код счета.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Код счета.</returns>
        private static string GetBillCode(this IOrder order)
        {
            try
            {
                var orderCode = order.GetOrderCode();
                // GetOrderCode returns null for null or delivery orders and string.Empty on its
                // own failure; all of these collapse to string.Empty here, so callers never
                // receive null.
                if ( !string.IsNullOrWhiteSpace(orderCode) )
                    return orderCode;

                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.Error(ex,ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Признак использования бонусов в заказе.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Возвращает значени признака использования бонусов в заказе.</returns>
        private static bool GetIsBonusesSpend(this IOrder order)
        {
            try
            {
                return order.CheckWithBonuses();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }

        private static Clients.BeInTouch.Models.PaymentLimit GetPaymentLimit(this IOrder order)
        {
            try
            {
                decimal paymentLimit;
                // A missing reserve counts as 0. A positive points reserve, as written by
                // DoCheckIn, wins. Otherwise the main payment limit's MaxSum applies. For example,
                // reserve 150 gives MaxSum 150, reserve 0 with a main limit of 300 gives 300, and
                // neither gives 0.
                var pointsReserve = order.GetPointsReserve() ?? 0;
                if ( pointsReserve > 0 )
                    paymentLimit = pointsReserve;
                else
                    paymentLimit = order.GetMainPaymentLimit()?.MaxSum ?? 0;

                return new Clients.BeInTouch.Models.PaymentLimit { MaxSum = paymentLimit, MinSum = 0 };
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return new Clients.BeInTouch.Models.PaymentLimit { MaxSum = 0, MinSum = 0 };
            }
        }

        /// <summary>
        /// Преобразовать заказ в bit-заказ.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="client">Клиент</param>
        /// <returns>BIT-Заказ.</returns>
        public static Clients.BeInTouch.Models.Order ToBitOrder(this IOrder order, IClient client)
        {
            // The helpers catch their own exceptions, so only the model constructor can throw out
            // of this initializer.
            var bitOrder = new Clients.BeInTouch.Models.Order(order)
            {
                BillCode = order.GetBillCode(),
                IsBonusesSpend = order.GetIsBonusesSpend(),
                PaymentLimit = order.GetPaymentLimit()
            };
            try
            {
                // A delivery order gets no client or phone here even when a client is passed. When
                // the client has no phones, Phone is an empty string.
                if ( !(order is IDeliveryOrder) && client != null )
                {
                    bitOrder.Client = client;
                    bitOrder.Phone = client.Phones?.FirstOrDefault()?.Value ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            return bitOrder;
        }

        /// <summary>
        /// Преобразует заказ доставки - в bit-заказ.
        /// </summary>
        /// <param name="order">Заказ доставки</param>
        /// <returns>BIT-Заказ.</returns>
        public static Clients.BeInTouch.Models.DeliveryOrder ToBitDeliveryOrder(this IDeliveryOrder order)
        {
            // No client or phone is set on this model. Those come from whatever the DeliveryOrder
            // constructor reads from the order.
            return new Clients.BeInTouch.Models.DeliveryOrder(order)
            {
                BillCode = order.GetBillCode(),
                IsBonusesSpend = order.GetIsBonusesSpend(),
                PaymentLimit = order.GetPaymentLimit()
            };
        }
    }
}
