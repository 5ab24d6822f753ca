/*
 * Stores an order's payment limit as external data under one key and refreshes it from the card
 * POS. UpdatePaymentLimits takes the current order version and does nothing if POS is disabled.
 * Otherwise it fetches wallet info through a retry policy wrapped in a timeout, writes the guest's
 * program balance when the customer has a main phone, and saves the limit. AuthenticationException
 * returns the order untouched. Any other failure stores a zero limit, so callers see nothing
 * spendable.
 */
using Clients.IikoCard.Pos.Models;
using Polly;
using Polly.Retry;
using Polly.Timeout;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;
using System.Threading;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    public static class OrderMainPaymentLimitExtensions
    {
        private const string MainPaymentLimitKey = "MainPaymentLimit";

        public static IOrder SetMainPaymentLimit(
            this IOrder order,
            PaymentLimit paymentLimit,
            IOperationService operationService)
        {
            // A null operationService falls back to PluginContext.Operations.
            return order.TrySetExternalData(MainPaymentLimitKey, paymentLimit, operationService ?? PluginContext.Operations);
        }

        public static PaymentLimit GetMainPaymentLimit(this IOrder order)
        {
            try
            {
                return order.GetExternalData<PaymentLimit>(MainPaymentLimitKey);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, exception.Message);
                // Read failures are logged and yield null. CalcPointsReserve treats that null as a
                // zero limit.
                return null;
            }
        }

        public static IOrder UpdatePaymentLimits(this IOrder order, IOperationService operationService)
        {
            try
            {
                // Retries up to 10 times with a fixed 500 ms pause on WalletIdNotFoundException,
                // or when PaymentLimitNotFoundException is found as an inner exception.
                RetryPolicy getWalletWaitAndRetry = Policy
                    .Handle<Clients.IikoCard.Pos.Exceptions.WalletIdNotFoundException>()
                    .OrInner<Clients.IikoCard.Pos.Exceptions.PaymentLimitNotFoundException>()
                    .WaitAndRetry(10, item => TimeSpan.FromMilliseconds(500), (ex, timeSpan, retryNumber, context) =>
                    {
                        Serilog.Log.Information("Get limits failed. Error: {Error}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. ", ex.GetType().Name, timeSpan, retryNumber);
                    });

                // The timeout wraps the retries, so 3 seconds covers all attempts together. Ten
                // 500 ms pauses need 5 seconds, so repeated failures end in
                // TimeoutRejectedException rather than exhausting the retries. Being pessimistic,
                // it stops waiting even if the call does not observe cancellation.
                TimeoutPolicy getWalletTimeoutPolicy = Policy
                    .Timeout(3, TimeoutStrategy.Pessimistic);

                // Later reads and external-data writes use the latest order version, and that is
                // the version returned.
                order = order.GetCurrentVersion();

                // A null PosConfig or a null IsEnabled counts as disabled, and the stored limit is
                // then left as it was.
                if (PluginContext.PosConfig?.IsEnabled != true)
                {
                    Serilog.Log.Information("Обращение к POS пропущено так как POS отключен в конфигурации плагина.");

                    return order;
                }

                var mainWalletId = PluginContext.PosConfig?.WalletId;

                if (mainWalletId.HasValue)
                {
                    // This one-second pause blocks the calling thread and lies outside the
                    // 3-second timeout budget.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    Serilog.Log.Information("Для поиска будет использован WalletId со значением: {WalletId}", mainWalletId);

                    var applicableMarketingCampaignInfo = getWalletTimeoutPolicy
                        .Wrap(getWalletWaitAndRetry)
                        .Execute(() => order.GetWallet(mainWalletId.Value));
                    var programName = applicableMarketingCampaignInfo.ProgramName;
                    var paymentLimit = applicableMarketingCampaignInfo.PaymentLimit;

                    // With no customer, or no main phone, the balance step is skipped and the
                    // previously stored balance remains.
                    var mainPhone = order.GetCustomer()?.Phones.FirstOrDefault(item => item.IsMain)?.Value;

                    if (!string.IsNullOrWhiteSpace(mainPhone))
                    {
                        var wallets = PluginContext.GuestClient.GetWallets(mainPhone, Clients.IikoCard.Pos.Enum.SearchScopeMode.SearchByAllConcepts).Data.Wallets;

                        // The wallet is matched to the program name case-insensitively. A missing
                        // list or no match writes a balance of 0.
                        var walletData = wallets?.FirstOrDefault(item => item.Name.Equals(programName, StringComparison.OrdinalIgnoreCase));

                        var programBalance = walletData?.Balance ?? 0;

                        order.SetClientBalance(programBalance, operationService);
                    }

                    // The limit is saved whether or not a balance was written.
                    order.SetMainPaymentLimit(paymentLimit, operationService);
                }

                return order;
            }
            catch (Resto.Front.Api.Exceptions.AuthenticationException)
            {
                // Authentication failures leave the stored limit unchanged, unlike the catch
                // blocks below.
                return order;
            }
            catch (TimeoutRejectedException)
            {
                // After a timeout the stored limit becomes 0/0, so no bonus points can be reserved
                // for this order.
                Serilog.Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(TimeoutRejectedException));
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (Clients.IikoCard.Pos.Exceptions.WalletIdNotFoundException)
            {
                Serilog.Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(Clients.IikoCard.Pos.Exceptions.WalletIdNotFoundException));
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (Clients.IikoCard.Pos.Exceptions.PaymentLimitNotFoundException)
            {
                Serilog.Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(Clients.IikoCard.Pos.Exceptions.PaymentLimitNotFoundException));
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(
                    exception,
                    "Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ErrorMessage}",
                    order.Number,
                    order.Id,
                    exception.Message);
                order.SetMainPaymentLimit(new PaymentLimit { MaxSum = 0, MinSum = 0 }, operationService);
                return order;
            }
        }
    }
}
