/*
 * A WPF window for editing web server settings: port, demo IP with its on/off switch, and a list
 * of IP items, with apply and close buttons. The constructor loads the markup, applies the
 * language dictionary, creates its view model from the view manager and itself, then defers all
 * bindings until activation. On each activation, ReactiveUI binds controls to the view model and
 * adds every binding to a CompositeDisposable that is disposed on deactivation. While any of three
 * commands runs, a wait border is shown over the window.
 */
using System.Reactive.Disposables;
using System.Windows;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Wpf.ViewModels.Configs;
using ReactiveUI;
using Resto.Front.Api.UI;

namespace Plugin.EvbeNor.App.Wpf.Views.Configs
{
    /// <summary>
    /// Логика взаимодействия для WebServerConfiguratorView.xaml
    /// </summary>
    public partial class WebServerConfiguratorView : Window, IViewFor<WebServerConfiguratorViewModel>
    {
        #region Public properties

        /// <summary>
        /// Backs ViewModel with a dependency property so WPF and ReactiveUI can observe when it is
        /// replaced.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(WebServerConfiguratorViewModel),
                typeof(WebServerConfiguratorView));

        public WebServerConfiguratorViewModel ViewModel
        {
            get => (WebServerConfiguratorViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        #endregion

        #region IViewFor

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A non-null value of another type throws InvalidCastException here; null passes
            // through.
            set => ViewModel = (WebServerConfiguratorViewModel) value;
        }

        #endregion

        #region Constructors

        public WebServerConfiguratorView(IViewManager viewManager)
        {
            InitializeComponent();
            CultureHelper.SetLanguageDictionary(this);
            // The view model is set before activation, so BindControls finds it when bindings are
            // created.
            ViewModel = new WebServerConfiguratorViewModel(viewManager, this);

            // Bindings are made on activation rather than here, so they can be released on
            // deactivation.
            this.WhenActivated(BindControls);
        }

        #endregion

        #region Private methods

        private void BindControls(CompositeDisposable disposable)
        {
            // Настройка параметров веб-сервера
            this
                .Bind(ViewModel, x => x.Port, x => x.PortTextBox.Text)
                .DisposeWith(disposable);
            this
                .BindCommand(ViewModel, viewModel => viewModel.PortClearCommand, view => view.PortClear)
                .DisposeWith(disposable);

            this
                .Bind(ViewModel, x => x.DemoIp, x => x.DemoIpTextBox.Text)
                .DisposeWith(disposable);
            this
                .BindCommand(ViewModel, viewModel => viewModel.DemoIpClearCommand, view => view.DemoIpClear)
                .DisposeWith(disposable);

            this
                .Bind(ViewModel, x => x.EnabledDemo, x => x.EnabledDemoCheckBox.IsChecked)
                .DisposeWith(disposable);
            // The demo IP box is editable only while demo mode is enabled.
            this
                .OneWayBind(ViewModel, x => x.EnabledDemo, x => x.DemoIpTextBox.IsEnabled)
                .DisposeWith(disposable);

            this
                .OneWayBind(ViewModel, x => x.IpItems, x => x.IpItemsControl.ItemsSource)
                .DisposeWith(disposable);

            // IsExecuting is a bool that the binding converts to Visibility: true shows the wait
            // border, false hides it.
            this
                .WhenAnyObservable(x => x.ViewModel.LoadConfigCommand.IsExecuting)
                .BindTo(this, x => x.WaitBorder.Visibility)
                .DisposeWith(disposable);
            this
                .WhenAnyObservable(x => x.ViewModel.LoadAccessIpItemsCommand.IsExecuting)
                .BindTo(this, x => x.WaitBorder.Visibility)
                .DisposeWith(disposable);
            this
                .WhenAnyObservable(x => x.ViewModel.ApplyCommand.IsExecuting)
                .BindTo(this, x => x.WaitBorder.Visibility)
                .DisposeWith(disposable);

            // BindCommand runs the command on click and enables the button only while the command
            // can execute.
            this
                .BindCommand(ViewModel, viewModel => viewModel.ApplyCommand, view => view.ApplyButton)
                .DisposeWith(disposable);
            this
                .BindCommand(ViewModel, viewModel => viewModel.CloseCommand, view => view.CloseButton)
                .DisposeWith(disposable);
        }

        #endregion
    }
}
