/*
 * Validates that a value is a string with at least one non-whitespace character.
 */
using ReactiveUI.Validation.States;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.ValidationRules
{
    internal sealed class NotNullStringValidationRule
    {
        public IValidationState Validate(object? value)
        {
            if (value is string s)
            {
                if (string.IsNullOrWhiteSpace(s))
                    return new ValidationState(false, "Value cannot be empty");

                return ValidationState.Valid;
            }

            // Null lands here too, so it gets the type message rather than the empty-value
            // message.
            return new ValidationState(false, "Value must be a string");
        }
    }
}
