/*
 * Code-behind for the diagnostics window. It builds its own view model from the supplied
 * diagnostic delegate. On each activation it binds the item list, a wait overlay and a close
 * button to that view model.
 */
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Wpf.ViewModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Windows;

namespace Plugin.EvbeNor.App.Wpf.Views
{
    public partial class DiagnosticsMenuAppView : IViewFor<DiagnosticsMenuAppViewModel>
    {
        public DiagnosticsMenuAppViewModel ViewModel
        {
            get => (DiagnosticsMenuAppViewModel)GetValue(ViewModelProperty);

            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;

            // A value of any other type throws on the cast, while null passes through and clears
            // the property.
            set => ViewModel = (DiagnosticsMenuAppViewModel)value;
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(DiagnosticsMenuAppViewModel), typeof(DiagnosticsMenuAppView));

        public DiagnosticsMenuAppView(Func<IEnumerable<DiagnosticsItem>> diagnostic)
        {
            InitializeComponent();

            CultureHelper.SetLanguageDictionary(this);

            // The view passes itself to the view model and assigns it before activation, so
            // BindControls always finds a non-null ViewModel.
            ViewModel = new DiagnosticsMenuAppViewModel(diagnostic, this);

            // BindControls runs again on every activation, and the bindings it adds to the
            // CompositeDisposable are released on deactivation.
            this.WhenActivated(BindControls);
        }

        private void BindControls(CompositeDisposable disposable)
        {
            this.OneWayBind(ViewModel, x => x.DiagnosticsItems, x => x.DiagnosticsItemsControl.ItemsSource)
                .DisposeWith(disposable);

            // IsExecuting yields a bool, so binding it to Visibility relies on a registered
            // bool-to-Visibility converter such as the one Main.Run adds. The overlay shows while
            // the diagnostic command runs.
            this.WhenAnyObservable(x => x.ViewModel.DiagnosticCommand.IsExecuting)
                .BindTo(this, x => x.WaitBorder.Visibility)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel, viewModel => viewModel.CloseCommand, view => view.CloseButton)
                .DisposeWith(disposable);
        }
    }
}
