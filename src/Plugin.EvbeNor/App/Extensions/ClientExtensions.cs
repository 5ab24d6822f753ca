/*
 * Looks up a guest's loyalty balance for an order. It takes the program name tied to the
 * configured main wallet from the order's payment info, then returns the balance of the guest's
 * wallet with that name, found by the guest's main phone. Any failure on the way is logged and
 * gives 0.
 */
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Linq;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class ClientExtensions
    {
        public static decimal GetBalance(this IClient client, IOrder order)
        {
            try
            {
                var phone = client.Phones.FirstOrDefault(item => item.IsMain).Value;

                Guid mainWalletId = PluginContext.PosConfig?.WalletId ?? Guid.Empty;
                var paymentsInfo = PluginContext.PaymentClient.GetPayments(order.Id);
                var programName = paymentsInfo.Data.Infos.FirstOrDefault(info => info.WalletId == mainWalletId)?.ProgramName;

                var walletInfo = PluginContext.GuestClient.GetWallets(phone);
                // Names are matched ignoring case. If no program name was found, Equals(null) is
                // false for every wallet, so the result is 0.
                return walletInfo.Data.Wallets?.FirstOrDefault(item => item.Name.Equals(programName, StringComparison.OrdinalIgnoreCase))?.Balance ?? 0.0m;
            }
            catch (Exception ex)
            {
                Log.Information(ex.Message);
                return 0.0m;
            }
        }
    }
}
