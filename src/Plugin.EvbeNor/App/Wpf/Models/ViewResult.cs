/*
 * Holds an optional exception and an optional LoyaltyViewResult, both freely settable.
 */
using System;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.Models
{
    public sealed class ViewResult
    {
        public Exception? Exception { get; set; }
        public LoyaltyViewResult? LoyaltyResult { get; set; }
    }
}
