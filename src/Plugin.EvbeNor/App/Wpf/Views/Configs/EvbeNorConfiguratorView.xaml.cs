/*
 * Provides a WPF window for editing the plugin's configuration, paired with an
 * EvbeNorConfiguratorViewModel that the constructor creates and gives a reference to this window.
 * Bindings are set up only when ReactiveUI activates the window, and they are disposed together on
 * deactivation. Server addresses and access status flow one way from the view model, while the
 * token and diagnostics checkbox are two-way. Four commands are tied to buttons, and a shared wait
 * overlay reflects whether the verify, apply or load commands are executing.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Wpf.ViewModels.Configs;
using ReactiveUI;
using Resto.Front.Api.UI;

namespace Plugin.EvbeNor.App.Wpf.Views.Configs
{
    public partial class EvbeNorConfiguratorView : Window, IViewFor<EvbeNorConfiguratorViewModel>
    {
        /// <summary>
        /// Registered as a dependency property named ViewModel so that WPF and ReactiveUI can
        /// observe changes to it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel",
            typeof(EvbeNorConfiguratorViewModel),
            typeof(EvbeNorConfiguratorView));

        public EvbeNorConfiguratorViewModel ViewModel
        {
            get => (EvbeNorConfiguratorViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning an object of any other type throws InvalidCastException.
            set => ViewModel = (EvbeNorConfiguratorViewModel)value;
        }

        public EvbeNorConfiguratorView(IViewManager viewManager)
        {
            InitializeComponent();

            CultureHelper.SetLanguageDictionary(this);

            ViewModel = new EvbeNorConfiguratorViewModel(viewManager, this);

            // Binding is deferred to activation, and every binding is added to the supplied
            // CompositeDisposable so that it is removed when the window deactivates.
            this.WhenActivated(new Action<CompositeDisposable>(BindControls));
        }

        private void BindControls(CompositeDisposable disposable)
        {
            this.OneWayBind(ViewModel,
                    x => x.Server,
                    x => x.ServerTextBox.Text)
                .DisposeWith(disposable);
                
            this.OneWayBind(ViewModel,
                    x => x.CableServer,
                    x => x.CableServerTextBox.Text)
                .DisposeWith(disposable);

            // Unlike the server fields, this binding is two-way: edits in the box update Token,
            // and Token changes refresh the box.
            this.Bind(ViewModel,
                    x => x.Token,
                    x => x.TokenTextBox.Text)
                .DisposeWith(disposable);
                
            this.BindCommand(ViewModel,
                    viewModel => viewModel.TokenClearCommand,
                    view => view.TokenClear)
                .DisposeWith(disposable);
                
            this.Bind(ViewModel,
                    x => x.OpenDiagnostic,
                    x => x.OpenDiagnosticCheckBox.IsChecked)
                .DisposeWith(disposable);
            
            // Access feeds two targets, the status text and its color, so one change refreshes
            // both.
            this.OneWayBind(ViewModel,
                    x => x.Access,
                    x => x.AccessStatusTextBlock.Text)
                .DisposeWith(disposable);
            
            this.OneWayBind(ViewModel,
                    x => x.Access,
                    x => x.AccessStatusTextBlock.Foreground)
                .DisposeWith(disposable);
            
            this.BindCommand(ViewModel,
                    viewModel => viewModel.VerificationCommand,
                    view => view.VerificationButton)
                .DisposeWith(disposable);
            
            // IsExecuting is a bool mapped to Visibility. All three streams write the same
            // WaitBorder property, so whichever command reported last decides whether the overlay
            // shows.
            this.WhenAnyObservable(x => x.ViewModel.VerificationCommand.IsExecuting)
                .BindTo(WaitBorder,
                    x => x.Visibility)
                .DisposeWith(disposable);
            
            this.WhenAnyObservable(x => x.ViewModel.ApplyCommand.IsExecuting)
                .BindTo(WaitBorder,
                    x => x.Visibility)
                .DisposeWith(disposable);
            
            this.WhenAnyObservable(x => x.ViewModel.LoadConfigCommand.IsExecuting)
                .BindTo(WaitBorder,
                    x => x.Visibility)
                .DisposeWith(disposable);

            this.BindCommand(ViewModel,
                    viewModel => viewModel.ApplyCommand,
                    view => view.ApplyButton)
                .DisposeWith(disposable);                    
                
            this.BindCommand(ViewModel,
                    viewModel => viewModel.CloseCommand,
                    view => view.CloseButton)
                .DisposeWith(disposable);
        }
    }
}
