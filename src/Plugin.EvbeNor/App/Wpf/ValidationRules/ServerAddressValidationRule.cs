/*
 * Checks a server address by trying to construct a UriBuilder from it. The string is valid if
 * construction succeeds, and the two caught exceptions map to distinct messages.
 */
using System;
using ReactiveUI.Validation.States;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.ValidationRules
{
    internal sealed class ServerAddressValidationRule
    {
        public IValidationState Validate(object? value)
        {
            if (value is not string serverString)
                return new ValidationState(false, "Server address is not correct");

            try
            {
                // UriBuilder adds a default scheme to a string that has none, so a bare host name
                // also passes.
                _ = new UriBuilder(serverString);
                return ValidationState.Valid;
            }
            catch (UriFormatException)
            {
                return new ValidationState(false, "Incorrect server entered");
            }
            catch (ArgumentNullException)
            {
                return new ValidationState(false, "Server address required");
            }
        }
    }
}
