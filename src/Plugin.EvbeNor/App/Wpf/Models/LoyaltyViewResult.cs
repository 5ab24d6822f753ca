/*
 * Mutable carrier of a card number, a coupon and a decimal discount, with no checks.
 */
#nullable enable
namespace Plugin.EvbeNor.App.Wpf.Models
{
    public sealed class LoyaltyViewResult
    {
        public string? CardNumber { get; set; }
        public string? Coupon { get; set; }
        public decimal Discount { get; set; }
    }
}
