// ReactiveUI.Validation: a small working replacement of the ReactiveUI.Validation library for the BeInTouch plug-in (validation states and a context that combines them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.States;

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
    /// <summary>Keeps the latest state of each validation added; valid while all of them are.</summary>
    public sealed class ValidationContext : IDisposable
    {
        private readonly List<IValidationState> _states = new List<IValidationState>();
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private readonly BehaviorSubject<bool> _valid = new BehaviorSubject<bool>(true);

        public IObservable<bool> Valid => _valid.DistinctUntilChanged();
        public bool IsValid => _valid.Value;

        public void Add(IObservable<IValidationState> validation)
        {
            int index;
            lock (_states) { index = _states.Count; _states.Add(ValidationState.Valid); }
            _subscriptions.Add(validation.Subscribe(state =>
            {
                bool valid;
                lock (_states) { _states[index] = state ?? ValidationState.Valid; valid = _states.All(s => s.IsValid); }
                _valid.OnNext(valid);
            }));
        }

        public void Dispose() => _subscriptions.Dispose();
    }
}

namespace ReactiveUI.Validation.Extensions
{
    public static class ValidatableViewModelExtensions
    {
        public static void ValidationRule(this IValidatableViewModel viewModel, IObservable<IValidationState> validation) => viewModel.ValidationContext.Add(validation);
        public static IObservable<bool> IsValid(this IValidatableViewModel viewModel) => viewModel.ValidationContext.Valid;
    }
}
