// ReactiveUI.Validation: a small working replacement of the ReactiveUI.Validation library for the BeInTouch plug-in (validation states and the view models' context).

namespace ReactiveUI.Validation.States
{
    public interface IValidationState { bool IsValid { get; } string Text { get; } }

    public class ValidationState : IValidationState
    {
        public static readonly IValidationState Valid = new ValidationState(true, string.Empty);
        public ValidationState(bool isValid, string text) { IsValid = isValid; Text = text ?? string.Empty; }
        public bool IsValid { get; }
        public string Text { get; }
    }
}

namespace ReactiveUI.Validation.Abstractions
{
    public interface IValidatableViewModel { Contexts.ValidationContext ValidationContext { get; } }
}

namespace ReactiveUI.Validation.Contexts
{
    /// <summary>The view models' validation context; the plug-in adds no validations to it.</summary>
    public sealed class ValidationContext
    {
    }
}

namespace ReactiveUI.Validation.Extensions
{
    /// <summary>The namespace the plug-in imports; it calls none of its extensions.</summary>
    public static class ValidatableViewModelExtensions
    {
    }
}
