/*
 * Subscribes to order events from the front API and reacts to them. An order with no stored parent
 * id is made its own parent, and bills for non-delivery orders also refresh payment limits.
 * Deleted or storned orders are removed from the remote orders service, and bill cheques get a
 * QR-code footer built from the join URL. All subscriptions sit in one composite, so Restart and
 * Dispose release them together. ConnectionConfig.Enable gates the billing, deletion and cheque
 * work, and handlers catch and log exceptions rather than rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Serilog;
using static Plugin.EvbeNor.PluginContext;
using IDeliveryOrder = Resto.Front.Api.Data.Orders.IDeliveryOrder;
using IEntity = Resto.Front.Api.Data.Common.IEntity;
using IOrder = Resto.Front.Api.Data.Orders.IOrder;

namespace Plugin.EvbeNor.App.Handlers
{
    public class OrderChangedHandler : IDisposable
    {
        /// <summary>
        /// Holds every event subscription as one composite; it is null only between disposal and
        /// re-subscription inside Restart.
        /// </summary>
        private IDisposable _subscriptions;
        
        /// <summary>
        /// Ids the orders service accepted for deletion; it is written from pool threads, so each
        /// write locks on the list itself.
        /// </summary>
        private readonly List<Guid> DeletedOrdersIds;

        internal OrderChangedHandler()
        {
            DeletedOrdersIds = new List<Guid>();
            SetUp();
        }

        /// <summary>
        /// Disposes the current subscriptions before subscribing again, so this instance does not
        /// handle an event twice.
        /// </summary>
        public void Restart()
        {
            _subscriptions?.Dispose();
            _subscriptions = null;
            SetUp();
        }
        
        private void SetUp()
        {
            // Storno and before-delete both feed OnDeleteOrder, each with the order from the first
            // tuple item.
            _subscriptions = new CompositeDisposable
            {
                Notifications.OrderChanged.Subscribe(SetParentId),
                Notifications.BeforeOrderBill.Subscribe(OnBeforeOrderBill),
                Notifications.BillChequePrinting.Subscribe(OnBillChequePrinting),
                Notifications.OrderSplittedByCashRegisters.Subscribe(OnOrderSplitByCashRegisters),
                Notifications.OrderStorned.Subscribe(arg => OnDeleteOrder(arg.Item1)),
                Notifications.BeforeDeleteOrder.Subscribe(arg => OnDeleteOrder(arg.Item1))
            };
        }
        
        /// <summary>
        /// Unwraps the changed order off the event thread; EntityNotFoundException is ignored
        /// without logging.
        /// </summary>
        private void SetParentId(Resto.Front.Api.Data.Common.EntityChangedEventArgs<IOrder> eventArgs)
        {
            Task.Run(() =>
            {
                try
                {
                    SetParentId(eventArgs.Entity);
                }
                catch (EntityNotFoundException)
                {
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(SetParentId), e.Message);
                }
            });
        }
        
        /// <summary>
        /// Uses the shared Operations, unlike the billing path; EntityAlreadyInUseException and
        /// NotSupportedException are swallowed, and other errors are logged.
        /// </summary>
        private void SetParentId(IOrder order)
        {
            Task.Run(() =>
            {
                try
                {
                    if (!order.GetParentId().HasValue)
                    {
                        order.SetParentId(order.Id, Operations);
                    }
                }
                catch (EntityAlreadyInUseException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                }
            });
        }
        
        /// <summary>
        /// Tuple overload for BeforeOrderBill: passes on the order and the event's own operation
        /// service, and logs failures so no exception propagates back to the notification.
        /// </summary>
        private void OnBeforeOrderBill((IOrder order, Resto.Front.Api.Data.Security.IUser user, Resto.Front.Api.IOperationService os, Resto.Front.Api.UI.IViewManager vm) arg)
        {
            try
            {
                OnBeforeOrderBill(arg.order, arg.os);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnBeforeOrderBill), e.Message);
            }
        }
        
        /// <summary>
        /// Runs synchronously before the bill. If setting the parent id throws, the caller logs it
        /// and the limit update is skipped; an UpdatePaymentLimits failure is logged here instead.
        /// </summary>
        private void OnBeforeOrderBill(IOrder order, Resto.Front.Api.IOperationService os)
        {
            if (!ConnectionConfig.Enable)
                return;

            if (order is IDeliveryOrder)
                return;

            if (!order.GetParentId().HasValue)
            {
                order.SetParentId(order.Id, os);
            }

            try
            {
                order.UpdatePaymentLimits(os);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        
        /// <summary>
        /// Sends one delete request per id, taking the order itself and then, for a storno, the
        /// order in StornedOrderId; for example, order A storning B gives requests for A and then
        /// B.
        /// </summary>
        private void OnDeleteOrder(IOrder order)
        {
            Task.Run(() =>
            {
                try
                {
                    if (!ConnectionConfig.Enable)
                        return;
            
                    var orders = new List<Guid>{order.Id};
                    if (order.StornedOrderId.HasValue)
                        orders.Add(order.StornedOrderId.Value);
                    
                    orders.ForEach(orderId =>
                    {
                        var resp = OrdersClient.DeleteOrder(orderId);
                        // A failed response only skips recording. If a request throws, ForEach
                        // stops, and any remaining id is not attempted.
                        if(resp.IsSuccessful)
                            lock (DeletedOrdersIds) DeletedOrdersIds.Add(orderId);
                    });
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnDeleteOrder), e.Message);
                }
            });
        }
        
        private void OnOrderSplitByCashRegisters((IOrder order, Guid[] splittedByOrder, Resto.Front.Api.Data.Security.IUser user) arg)
        {
            Task.Run(() =>
            {
                try
                {
                    OnOrderSplitByCashRegisters(arg.order, arg.splittedByOrder);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnOrderSplitByCashRegisters), e.Message);
                }
            });
        }

        /// <summary>
        /// Only logs the split; no remote call is made.
        /// </summary>
        private void OnOrderSplitByCashRegisters(IOrder parentOrder, Guid[] childOrderIds)
        {
            Log.Information("Заказ {ParentOrderNum}:{ParentOrderId} был разделен на {ChildOrderIds}", parentOrder.Number, parentOrder.Id, childOrderIds);
        }
        
        /// <summary>
        /// Returns the extra content for a bill cheque. Single throws if the id matches no order or
        /// several; that and any other error yield an empty BillCheque. Delivery orders and orders
        /// with at least one customer also get an empty cheque, while a null CustomerIds counts as
        /// no customers.
        /// </summary>
        private BillCheque OnBillChequePrinting(Guid orderId)
        {
            try
            {
                var order = Operations.GetOrders().Single(item => item.Id == orderId);
                if (order is IDeliveryOrder)
                    return new BillCheque();
                
                return order.CustomerIds?.Any() == true ? new BillCheque() : OnBillChequePrinting(order);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnBillChequePrinting), e.Message);
                return new BillCheque();
            }
        }

        /// <summary>
        /// Builds the QR footer. Without Enable or a non-blank order code, the cheque is empty;
        /// without JoinUsUrl, an empty doc element becomes the footer instead.
        /// </summary>
        private BillCheque OnBillChequePrinting(IOrder order)
        {
            if (!ConnectionConfig.Enable)
                return new BillCheque();

            var orderCode = order.GetOrderCode();
            if (string.IsNullOrWhiteSpace(orderCode))
                return new BillCheque();

            if (string.IsNullOrWhiteSpace(ConnectionConfig.JoinUsUrl))
                return new BillCheque {AfterFooter = new XElement("doc")};

            // Example: restaurant code R1 and order code 42 give the query order_code=R142 and the
            // printed code R1#42.
            var code = $"{ConnectionConfig.RestaurantCode}{orderCode}";
            var orderDescription = $"{ConnectionConfig.RestaurantCode}#{orderCode}";

            // Setting Query replaces any query string already present in JoinUsUrl.
            var uriBuilder = new UriBuilder(ConnectionConfig.JoinUsUrl) {Query = "order_code=" + code};

            // Footer layout: two centred f0 lines, a medium-size QR code of the URL, an np
            // element, then the manual code in f2 between f0 lines.
            var doc = new XElement("doc");
            doc.Add(new XElement("center", new XElement("f0", "Для получения бонусов")));
            doc.Add(new XElement("center", new XElement("f0", "Отсканируйте QR-код")));
            doc.Add(new XElement("qrcode", new XAttribute("size", "medium"), new XAttribute("correction", "medium"), uriBuilder.Uri.ToString()));
            doc.Add(new XElement("np"));

            doc.Add(new XElement("center", new XElement("f0", "Или введите код вручную")));
            doc.Add(new XElement("center", new XElement("f2", orderDescription)));
            doc.Add(new XElement("center", new XElement("f0", "ВАЖНО: используйте код до оплаты заказа")));

            return new BillCheque {AfterFooter = doc};
        }
        
        private void OnError(Exception exception)
        {
            try
            {
                Log.Error(exception, exception.Message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Обработка события {EventName} завершилась ошибкой: {ErrorMessage}", nameof(OnError), e.Message);
            }
        }

        /// <summary>
        /// Standard dispose pattern; the finalizer passes false, so that path releases nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            
            _subscriptions?.Dispose();
        }
        
        ~OrderChangedHandler()
        {
            Dispose(false);
        }
    }
}
