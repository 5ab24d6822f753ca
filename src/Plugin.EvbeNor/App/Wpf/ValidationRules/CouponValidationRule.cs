/*
 * Accepts any string of exactly nine characters, checking its length only, not its content. Null
 * and other types are rejected with the same message.
 */
using ReactiveUI.Validation.States;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.ValidationRules
{
    internal sealed class CouponValidationRule
    {
        public IValidationState Validate(object? value)
        {
            if (value is null)
                return new ValidationState(false, "Incorrect coupon entered");

            if (value is string s && s.Length == 9)
                return ValidationState.Valid;
            
            return new ValidationState(false, "Incorrect coupon entered");
        }
    }
}
