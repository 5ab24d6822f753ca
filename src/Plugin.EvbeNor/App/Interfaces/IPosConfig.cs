/*
 * POS connection settings: address, port, credentials as an object and as a string, read-only
 * login and password, an enable flag and wallet ids. UpdatePaymentLimits treats a null IsEnabled
 * as disabled. ToAuthenticateData converts these settings for the card POS client.
 */
using Clients.BeInTouch.Models;
using Clients.IikoCard.Pos.Interfaces;
using System;

namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IPosConfig
    {
        string Address { get; set; }

        Credentials Credentials { get; set; }

        string CredentialsString { get; set; }

        bool? IsEnabled { get; set; }

        string Login { get; }

        string Password { get; }

        int? Port { get; set; }
        Guid WalletId { get; set; }
        Guid? DepositWalletId { get; set; }

        IIikoCardPosConfig ToAuthenticateData();
    }
}
