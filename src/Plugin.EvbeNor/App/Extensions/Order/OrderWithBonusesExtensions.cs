/*
 * Marks an order as paid with or without bonuses through a boolean external-data flag. Setting the
 * flag on also refreshes the payment limits first. Errors are logged and the given order is
 * returned. CheckWithBonuses reports false when the flag is unset or unreadable.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderWithBonusesExtensions
    {
        private const string WithBonusesKey = "WithBonuses";

        public static IOrder AsWithBonuses(this IOrder order)
        {
            try
            {
                // The flag is written on the version returned by UpdatePaymentLimits, which is the
                // latest one, and that version is returned.
                return order.UpdatePaymentLimits(PluginContext.Operations)
                    .TrySetExternalData(WithBonusesKey, true, PluginContext.Operations);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, exception.Message);
                return order;
            }
        }

        public static IOrder AsWithoutBonuses(this IOrder order)
        {
            try
            {
                return order.TrySetExternalData(WithBonusesKey, false, PluginContext.Operations);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, exception.Message);
                return order;
            }
        }

        public static bool CheckWithBonuses(this IOrder order)
        {
            try
            {
                return order.GetExternalData<bool?>(WithBonusesKey) ?? false;
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, exception.Message);
                return false;
            }
        }
    }
}
