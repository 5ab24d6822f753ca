/*
 * Attaches a client to an order by phone number, and links orders to a parent order through
 * external data. A phone with no matching client throws before any change is made. If the order is
 * already being edited, the client is added inside the current edit session instead.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using System;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderParentOrderIdExtensions
    {
        private const string ParentOrderIdKey = "ParentOrderId";

        public static IOrder AddClient(
            this IOrder order,
            string guestPhone)
        {
            order = order.GetCurrentVersion();

            var client = PluginContext.Operations.TryGetClientByPhone(PluginContext.Credentials, guestPhone);

            // Checking the lookup first means no call to AddClientToOrder is ever made with a null
            // client.
            if (client == null)
                throw new InvalidOperationException("Номер телефона гостя не найден в системе");

            try
            {
                PluginContext.Operations.AddClientToOrder(PluginContext.Credentials, order, client);
            }
            catch (EntityAlreadyInUseException)
            {
                // When the order is locked by an open editor, the add runs through that editor's
                // session (Item2). If no session can be used, the original exception is rethrown.
                var edited = PluginContext.Operations.TryEditCurrentOrder((arg) =>
                {
                    arg.Item2.AddClientToOrder(PluginContext.Credentials, order, client);
                });
                if (!edited)
                    throw;
            }

            // Returns the version read before the client was added, not a refreshed one.
            return order;
        }

        public static IOrder SetParentId(
            this IOrder order,
            Guid parentOrderId,
            IOperationService operationService)
        {
            return order.TrySetExternalData(ParentOrderIdKey, parentOrderId, operationService ?? PluginContext.Operations);
        }

        public static Guid? GetParentId(this IOrder order)
        {
            // Unlike the other external-data getters, read errors here are not caught and reach
            // the caller.
            return order.GetExternalData<Guid?>(ParentOrderIdKey);
        }
    }
}
