/*
 * Accepts a value only if it is a string that Guid.TryParse accepts. Null, other types and
 * non-GUID strings all get the same invalid state and message.
 */
using System;
using ReactiveUI.Validation.States;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.ValidationRules
{
    internal sealed class BitTokenValidationRule
    {
        public IValidationState Validate(object? value)
        {
            if (value is null)
                return new ValidationState(false, "Incorrect BeInTouch token entered");

            if (value is string s && Guid.TryParse(s, out var _))
                return ValidationState.Valid;
            
            return new ValidationState(false, "Incorrect BeInTouch token entered");
        }
    }
}
