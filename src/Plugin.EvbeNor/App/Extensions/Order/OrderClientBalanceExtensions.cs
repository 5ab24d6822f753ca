using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Расширения для заказа со связанным балансом гостя.
    /// </summary>
    public static class OrderClientBalanceExtensions
    {
        /// <summary>
        /// Ключ внешних данных баланса клиента.
        /// </summary>
        private const string ClientBalanceKey = "ClientBalance";

        /// <summary>
        /// Записать баланса клиента во внешние данные заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="clientBalance">Баланс клиента.</param>
        /// <param name="operationService">Сервис операций.</param>
        /// <returns>Заказ со внешними данными о балансе клиента.</returns>
        public static IOrder SetClientBalance(this IOrder order, decimal clientBalance, IOperationService operationService)
        {
            // A null operationService falls back to PluginContext.Operations.
            return order.TrySetExternalData(ClientBalanceKey, clientBalance, operationService ?? PluginContext.Operations);
        }

        /// <summary>
        /// Получить баланс гостя из внешних данных заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Баланс гостя.</returns>
        public static decimal GetGuestBalance(this IOrder order)
        {
            try
            {
                // A missing entry comes back as null and is reported as 0, so callers cannot tell
                // "no balance stored" from a zero balance.
                return order.GetExternalData<decimal?>(ClientBalanceKey) ?? 0;
            }
            catch (Exception ex)
            {
                // Any failure while reading the value is logged and turned into a 0 balance
                // instead of being thrown to the caller.
                Log.Error(ex, ex.Message);
                return 0;
            }
        }
    }
}
