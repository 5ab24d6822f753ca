/*
 * When the cashier moves to the payment screen, replaces any bonus payment on the order with a
 * fresh one sized to the customer's points reserve. Orders that CheckWithBonuses rejects, and
 * orders without a customer, are left untouched. Otherwise the handler deletes existing payments
 * of the bonus payment type in one edit session and works out the reserve from the saved and
 * calculated values. It then adds one bonus payment identified by the customer's main phone. Every
 * exception is caught and logged, so it does not propagate out of the navigation notification.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Clients.BeInTouch.Interfaces;
using Clients.BeInTouch.Models;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Wpf.Views;
using RestSharp;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    public class NavigatingScreenHandler : IDisposable
    {
        /// <summary>
        /// Holds the NavigatingToPaymentScreen subscription; it is released only through
        /// Dispose(true).
        /// </summary>
        private readonly IDisposable _subscriptions;
        
        internal NavigatingScreenHandler()
        {
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen)
            };
        }
        
        /// <summary>
        /// Добавляет оплату бонусами при переходе на экран оплаты
        /// </summary>
        /// <param name="arg"></param>
        private void OnNavigatingToPaymentScreen(
            (IOrder Order, Resto.Front.Api.Data.Organization.IPointOfSale PointOfSale, IOperationService OperationService, IViewManager ViewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext OperationContext) arg)
        {
            try
            {
                if(!arg.Order.CheckWithBonuses())
                    return;
                
                //Получаем тип оплаты бонусов
                var iikoCard = PluginContext.Operations.GetBonusPaymentType();
                
                if (arg.Order.GetCustomer() == null)
                {
                    return;
                }

                //Если оплата баллами была выполнена, то удаляем данную оплату
                try
                {
                    // All payments of the bonus type are deleted inside one edit session over a
                    // ToList snapshot of the order's payments and submitted once with the plugin
                    // credentials.
                    if (arg.Order.Payments.Any(item => item.Type.Id == iikoCard.Id))
                    {
                        var editSession = arg.OperationService.CreateEditSession();

                        arg.Order.Payments.ToList().ForEach(item =>
                        {
                            if (item.Type.Id != iikoCard.Id) return;
                            editSession.DeletePaymentItem(item, arg.Order);
                        });

                        arg.OperationService.SubmitChanges(PluginContext.Credentials, editSession);
                    }
                }
                catch (Exception ex)
                {
                    // A failed deletion is only logged at Information level; the handler still
                    // goes on to calculate and add the new payment.
                    Log.Information("Попытка удаления бонусов закончилась ошибкой: {ErrorMessage}", ex.Message);
                    // ignored
                }
                
                
                //посчитаем баллы
                decimal pointsReserve;
                var pointsReserveSaved = arg.Order.GetPointsReserve();
                var pointsReserveCalc = arg.Order.CalcPointsReserve(arg.OperationService);
                // The saved reserve wins only when the new calculation is lower, e.g. saved 300
                // and calculated 250 uses 300 without saving; saved 200 and calculated 250, or
                // nothing saved, uses 250 and stores it on the order.
                if (pointsReserveSaved != null && pointsReserveCalc < pointsReserveSaved)
                {
                    pointsReserve = pointsReserveSaved.Value;
                }
                else
                {
                    pointsReserve = pointsReserveCalc;
                    arg.Order.SetPointsReserve(pointsReserveCalc, arg.OperationService);
                }

                // A zero or negative reserve adds no payment, while the deletion above has already
                // been submitted.
                if (pointsReserve <= decimal.Zero)
                {
                    return;
                }

                // The customer's main phone is the credential for the bonus payment, looked up in
                // global scope.
                var additionalData = new IikoCard51PaymentItemAdditionalData()
                {
                    Credential = arg.Order.GetCustomer().Phones.FirstOrDefault(item => item.IsMain).Value,
                    SearchScope = IikoCard51SearchScope.Global
                };


                // Checks the order returned by GetCurrentVersion rather than the arg.Order
                // captured when the event fired, which was read before the deletion above was
                // submitted.
                if (!arg.Order.GetCurrentVersion().Payments.Any(item => item.Type.Id == iikoCard.Id))
                {
                    if (pointsReserve > decimal.Zero)
                    {
                        try
                        {
                            var order = arg.Order.GetCurrentVersion();
                            var editSession = arg.OperationService.CreateEditSession();
                            // Adds the full reserve, which may have a fractional part.
                            editSession.AddPaymentItem(pointsReserve, additionalData, iikoCard, order);
                            arg.OperationService.SubmitChanges(PluginContext.Credentials, editSession);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            //Если оплата "ВАУЧЕРЫ" не обладают запасом по сумме, то делаем округление в меньшую сторону
                            // https://wiki.iiko.ru/pages/viewpage.action?pageId=125846527#id-%D0%92%D0%B8%D0%B4%D1%8B%D1%84%D0%B8%D0%BD%D0%B0%D0%BD%D1%81%D0%BE%D0%B2,%D0%B1%D0%BE%D0%BD%D1%83%D1%81%D0%BD%D1%8B%D0%B5%D0%BF%D0%BE%D0%BB%D0%B8%D1%82%D0%B8%D0%BA%D0%B8%D0%B8%D1%83%D1%81%D0%BB%D0%BE%D0%B2%D0%B8%D1%8F-%D1%83%D1%87%D0%B0%D1%81%D1%82%D0%B8%D0%B5MaxAmountMax50%
                            var order = arg.Order.GetCurrentVersion();
                            var editSession = arg.OperationService.CreateEditSession();
                            // Retries with the reserve truncated toward zero by the int cast, e.g.
                            // 123.75 becomes 123; an exception from this retry reaches the outer
                            // catch and is logged.
                            editSession.AddPaymentItem((int)pointsReserve, additionalData, iikoCard, order);
                            arg.OperationService.SubmitChanges(PluginContext.Credentials, editSession);
                        }
                        
                    }
                    else
                    {
                        Log.Information("Оплата баллами не была добавлена так как расчет суммы баллов составил: {CurrentSum}",pointsReserve);
                    }
                }
                else
                {
                    Log.Information("Оплата баллами не была добавлена, так как в заказе {OrderNum}:{OrderId} уже добавлен этот тип оплаты.",arg.Order.Number, arg.Order.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            
            
        }
        
        #region Освобождение ресурсов
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    
        /// <summary>
        /// Only the disposing path releases the subscription; the finalizer path touches no managed
        /// object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _subscriptions?.Dispose();
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, and then releases nothing.
        /// </summary>
        ~NavigatingScreenHandler()
        {
            Dispose(false);
        }

        #endregion
    }
}
