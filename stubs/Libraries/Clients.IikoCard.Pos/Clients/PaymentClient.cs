// Clients.IikoCard.Pos: a small working replacement of the maker's iikoCard POS client library for the BeInTouch plug-in (payments and guests).
using System;
using System.Net;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models;

namespace Clients.IikoCard.Pos.Clients
{
    public class PaymentClient : PosClientBase, IPaymentClient
    {
        public PaymentClient(IIikoCardPosConfig config) : base(config) { }

        public PosResponse<PaymentsInfo> GetPayments(Guid orderId, DiscountsMode mode = DiscountsMode.Default) =>
            new PosResponse<PaymentsInfo>(Read<PaymentsInfo>(GetAuthorized($"api/orders/{orderId}/payments", ("mode", mode.ToString()))));

        public PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId)
        {
            var response = GetAuthorized($"api/orders/{orderId}/payment_limit", ("walletId", walletId.ToString()));
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw response.Content?.Contains("payment_limit_not_found") == true ? new PaymentLimitNotFoundException() : new WalletIdNotFoundException();
            return Read<PaymentLimit>(response) ?? throw new PaymentLimitNotFoundException();
        }
    }

    public class GuestClient : PosClientBase, IGuestClient
    {
        public GuestClient(IIikoCardPosConfig config) : base(config) { }

        public PosResponse<GuestWalletsInfo> GetWallets(string phone, SearchScopeMode mode = SearchScopeMode.SearchByCurrentConcept) =>
            new PosResponse<GuestWalletsInfo>(Read<GuestWalletsInfo>(GetAuthorized("api/guests/wallets", ("phone", phone), ("mode", mode.ToString()))));
    }
}
