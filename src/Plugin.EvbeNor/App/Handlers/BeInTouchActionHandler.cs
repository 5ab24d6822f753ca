/*
 * Listens to events pushed by an action client and applies them to the front: it updates the
 * shared POS connection settings, marks orders as paid with bonuses, and performs guest check-ins.
 * Each outcome is reported back through the same client. Connect must run before Close, because
 * Close uses the client and the subscriptions that Connect creates; Restart and Dispose also work
 * in the not-yet-connected state. The bonus and check-in handlers report every failure to the
 * client first. After that, an order already in use is dropped, while any other exception is
 * rethrown into the subscription.
 */
using Awesome.ActionCable.Models;
using Clients.BeInTouch.Interfaces;
using Clients.BeInTouch.Models;
using Newtonsoft.Json;
using Ninject;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Interfaces;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Linq;
using System.Reactive.Disposables;

namespace Plugin.EvbeNor.App.Handlers
{
    public class BeInTouchActionHandler : IBeInTouchActionHandler, IDisposable
    {
        private IActionClient _actionClient;
        private IDisposable _subscriptions;

        public BeInTouchActionHandler()
        {
        }

        public void Connect()
        {
            _actionClient = PluginContext.Kernel.Get<IActionClient>();

            // The handlers are attached before the client connects, so they are in place when
            // events start arriving.
            _subscriptions = new CompositeDisposable
            {
                _actionClient.OnUpdatePosProperties.Subscribe(OnUpdatePosData),
                _actionClient.OnBonusesSpend.Subscribe(OnBonusesSpend),
                _actionClient.OnCheckIn.Subscribe(OnCheckIn)
            };

            _actionClient.Connect();
        }

        public void Close()
        {
            _subscriptions.Dispose();
            _actionClient.Disconnect();
        }

        public void Restart()
        {
            if (_actionClient != null)
            {
                Close();
            }

            Connect();
        }

        #region PosDataChanged

        private void OnUpdatePosData(DataObject data)
        {
            // Writes straight into the shared PluginContext.PosConfig object, which
            // ClientExtensions.GetBalance also reads for the wallet id.
            PluginContext.PosConfig.CredentialsString = data.PosCredentials;
            PluginContext.PosConfig.Address = data.PosAddress;
            PluginContext.PosConfig.Port = data.PosPort;
            PluginContext.PosConfig.IsEnabled = data.PosEnabled;
            PluginContext.PosConfig.Credentials = new Credentials
            {
                Login = data.PosLogin,
                Password = data.PosPassword
            };
            Log.Information("Перезапуск PosApi с новыми параметрами: {PosAddress}:{PosPort}, включен: {PosEnabled}", data.PosAddress, data.PosPort, data.PosEnabled);
        }

        #endregion

        #region BonusSpend

        private void OnBonusesSpend((Guid transactionId, Guid orderIikoId) arg)
        {
            OnBonusesSpend(arg.transactionId, arg.orderIikoId);
        }

        private void OnBonusesSpend(Guid transactionId, Guid orderIikoId)
        {
            try
            {
                // An id that is not found among open orders is treated as the parent of a split.
                // Every order whose parent id equals it is marked, and the lookup fails with
                // EntityNotFoundException only when there are none.
                if (PluginContext.Operations.TryGetOrderById(orderIikoId) == null)
                {
                    var orders = PluginContext.Operations.GetOrders().Where(item => item.GetParentId() == orderIikoId);
                    if (orders.Any())
                    {
                        // The query is lazy, so Any, ToList and the log's Select each run
                        // GetOrders again.
                        orders.ToList().ForEach(item => item.AsWithBonuses());
                        Log.Error("Произведено списание баллов через приложение гостя (или чат бот) в сплит заказ.\nId исходного заказа: {ParentOrderId}\nId дочерних заказов: {childOrderIds}", orderIikoId, orders.Select(item => item.Id).ToArray());
                        _actionClient.SendBonusesSpendInfo(transactionId);
                    }
                    else
                    {
                        throw new EntityNotFoundException(orderIikoId, typeof(Resto.Front.Api.Data.Orders.IOrder));
                    }
                }
                else
                {
                    var order = PluginContext.Operations.GetOrderById(orderIikoId);
                    order.AsWithBonuses();
                    _actionClient.SendBonusesSpendInfo(transactionId);
                }
            }
            catch (Exception exception)
            {
                _actionClient.SendBonusesSpendException(transactionId, exception);
                // An EntityAlreadyInUseException stops here after it has been reported; other
                // exceptions propagate to whatever raised the event.
                if (exception is EntityAlreadyInUseException) { return; }
                throw;
            }
        }

        #endregion

        #region CheckIn

        private void OnCheckIn((Guid transactionId, Guid orderIikoId, string guestPhone) arg)
        {
            OnCheckIn(arg.transactionId, arg.orderIikoId, arg.guestPhone);
        }

        private void OnCheckIn(Guid transactionId, Guid orderIikoId, string guestPhone)
        {
            try
            {
                // DoCheckIn supplies the bonus limit through its out parameter. If it throws,
                // nothing is sent to the orders client and the exception is reported instead.
                orderIikoId.DoCheckIn(guestPhone, out decimal bonusLimit);

                // Sending the limit and sending the guest are wrapped separately, so a failure of
                // either one is only logged and the success reply with the limit is still sent.
                try
                {
                    PluginContext.OrdersClient.SetBonusLimit(orderIikoId, bonusLimit);
                }
                catch (Exception ex)
                {
                    Log.Information(ex, "Отправка бонусных лимитов во время чекина закончилась ошибкой: {ErrorMessage}", ex.Message);
                }

                try
                {
                    PluginContext.OrdersClient.SetGuest(orderIikoId, guestPhone);
                }
                catch (Exception ex)
                {
                    Log.Information(ex, "Отправка информации о госте во время чекина закончилась ошибкой: {ErrorMessage}", ex.Message);
                }

                _actionClient.SendCheckInInfo(transactionId, bonusLimit);
            }
            catch (Exception ex)
            {
                _actionClient.SendCheckInException(transactionId, ex);
                if (ex is EntityAlreadyInUseException) { return; }
                throw;
            }
        }

        #endregion
        #region IDisposable


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null-conditional calls let disposal run even if Connect never ran. The
                // finalizer passes false, so it touches neither the subscriptions nor the client.
                _subscriptions?.Dispose();
                _actionClient?.Disconnect();
            }
        }

        ~BeInTouchActionHandler()
        {
            Dispose(false);
        }

        #endregion

    }
}
