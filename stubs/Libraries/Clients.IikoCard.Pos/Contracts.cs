// Clients.IikoCard.Pos: a small working replacement of the maker's iikoCard POS client library for the BeInTouch plug-in (interfaces, models, enums, exceptions).
using System;
using System.Collections.Generic;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Models;

namespace Clients.IikoCard.Pos.Interfaces
{
    public interface IIikoCardPosConfig
    {
        string Server { get; }
        int? Port { get; }
        string Login { get; }
        string Password { get; }
    }

    public interface IAuthClient { string GetToken(); }

    public interface IPaymentClient
    {
        PosResponse<PaymentsInfo> GetPayments(Guid orderId, DiscountsMode mode = DiscountsMode.Default);
        PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId);
    }

    public interface IGuestClient
    {
        PosResponse<GuestWalletsInfo> GetWallets(string phone, SearchScopeMode mode = SearchScopeMode.SearchByCurrentConcept);
    }
}

namespace Clients.IikoCard.Pos.Models.Configs
{
    public class IikoCardPosConfig : Interfaces.IIikoCardPosConfig
    {
        public string Server { get; set; }
        public int? Port { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}

namespace Clients.IikoCard.Pos.Models
{
    public class PosResponse<T>
    {
        public PosResponse(T data) => Data = data;
        public T Data { get; }
    }

    public class PaymentLimit { public decimal MaxSum { get; set; } public decimal MinSum { get; set; } }

    public class ApplicableMarketingCampaignInfo
    {
        public Guid WalletId { get; set; }
        public string ProgramName { get; set; }
        public PaymentLimit PaymentLimit { get; set; }
    }

    public class PaymentsInfo { public List<ApplicableMarketingCampaignInfo> Infos { get; set; } = new List<ApplicableMarketingCampaignInfo>(); }

    public class Wallet { public string Name { get; set; } public decimal? Balance { get; set; } }

    public class GuestWalletsInfo { public List<Wallet> Wallets { get; set; } = new List<Wallet>(); }
}

namespace Clients.IikoCard.Pos.Enum
{
    public enum DiscountsMode { Default, FilterMarketingCampaigns }

    public enum SearchScopeMode { SearchByCurrentConcept, SearchByAllConcepts }
}

namespace Clients.IikoCard.Pos.Exceptions
{
    public class WalletIdNotFoundException : Exception { public WalletIdNotFoundException() : base("The wallet was not found on the POS.") { } }

    public class PaymentLimitNotFoundException : Exception { public PaymentLimitNotFoundException() : base("The payment limit was not found on the POS.") { } }

    public class PosRequestException : Exception { public PosRequestException(string message, Exception inner = null) : base(message, inner) { } }
}
