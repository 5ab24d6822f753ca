/*
 * Stores a per-order reserve of bonus points and computes how many points an order may still take.
 * The amount due is capped by the POS payment limit and by the guest balance left after reserves
 * held by the same customer's other open orders. CalcPointsReserve refreshes limits first, so it
 * can block on POS calls and write external data.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderPointsReserveExtensions
    {
        private const string PointsReserveKey = "PointsReserve";

        public static IOrder SetPointsReserve(
            this IOrder order,
            decimal? value,
            IOperationService operationService)
        {
            return order.TrySetExternalData(PointsReserveKey, value, operationService ?? PluginContext.Operations);
        }

        public static decimal? GetPointsReserve(this IOrder order)
        {
            try
            {
                return order.GetExternalData<decimal?>(PointsReserveKey);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, exception.Message);
                return null;
            }
        }

        public static decimal CalcPointsReserve(
            this IOrder order,
            IOperationService operationService)
        {
            // A fully paid or overpaid order returns 0 before any POS call is made.
            var orderSum = (order.ResultSum - order.ProcessedPaymentsSum);

            if (orderSum <= 0)
            {
                return 0;
            }

            order = order.UpdatePaymentLimits(operationService);

            var clientMaxSum = (order
                .GetMainPaymentLimit()?.MaxSum) ?? 0.0M;
            // A missing limit, or one that is zero or negative, means no points may be reserved.
            if (clientMaxSum <= 0)
                return 0;

            // Collects the customer's other New or Bill orders, excluding this order and its
            // parent. An order without a customer matches none, since a null Id never equals a
            // real one.
            var orders = PluginContext.Operations.GetOrders()
                .Where(item => item.Id != order.Id && item.Id != order.GetParentId())
                .Where(item => item.Status == OrderStatus.New || item.Status == OrderStatus.Bill)
                .Where(item => item.GetCustomer() != null && item.GetCustomer().Id == order.GetCustomer()?.Id)
                .ToList();

            // Корректировка резервов если они совпали вероятно были установлены при совместной оплате
            orders.ForEach(item =>
            {
                // A sibling with the same parent and the same reserve as this order has its
                // reserve cleared. Without this, an amount set on both during a split payment
                // would be subtracted twice.
                if (item.GetParentId() == null || !item.GetParentId().Equals(order.GetParentId()))
                    return;

                if (item.GetPointsReserve() != order.GetPointsReserve())
                    return;

                Serilog.Log.Information("Была произведена корректировака при расчете общего резерва так как резервы дочерних заказов совпали.");

                item.SetPointsReserve(null, operationService);
                return;
            });

            var maxSumConsumption = orders
                .Sum(item => item.GetPointsReserve() ?? 0.0M);

            // Example: balance 500 with 200 reserved elsewhere leaves 300. A limit of 250 caps
            // that at 250, and 120 due cuts it to 120. A balance below the reserves returns 0.
            var bonusBalance = order.GetGuestBalance();
            if (bonusBalance < maxSumConsumption)
            {
                Serilog.Log.Warning("Общий резерв баллов превысил баланс гостя! Вероятно не удалось запросить баланс гостя. Order:{OrderNum}:{OrderId}", order.Number, order.Id);
                return 0;
            }

            var maxSumResult = bonusBalance - maxSumConsumption;

            maxSumResult = maxSumResult <= clientMaxSum
                ? maxSumResult : clientMaxSum;

            if (maxSumResult > orderSum)
            {
                maxSumResult = orderSum;
            }

            return maxSumResult;
        }
    }
}
