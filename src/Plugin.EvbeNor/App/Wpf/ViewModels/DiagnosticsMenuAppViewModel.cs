/*
 * Runs a supplied diagnostics function off the UI thread and exposes its results to a WPF window,
 * along with a command that closes that window. The constructor wires both commands, publishes
 * each DiagnosticCommand result as DiagnosticsItems on the main-thread scheduler, and starts one
 * run at once. Exceptions raised inside either command are logged through Serilog. If building the
 * view model fails, the error is logged and the plugin's view session is closed rather than the
 * exception propagating.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Wpf.Views;
using ReactiveUI;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Extensions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.EvbeNor.App.Wpf.ViewModels
{
    public sealed class DiagnosticsMenuAppViewModel : ReactiveObject, IValidatableViewModel
    {
        private readonly CompositeDisposable _disposables;
        
        private readonly DiagnosticsMenuAppView _view;
        
        private readonly Func<IEnumerable<DiagnosticsItem>> _diagnosticAction;

        /// <summary>
        /// Backs DiagnosticsItems, which stays null until the first DiagnosticCommand run completes
        /// and then holds the latest result.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IEnumerable<DiagnosticsItem>> _diagnosticsItems;
        public IEnumerable<DiagnosticsItem> DiagnosticsItems => _diagnosticsItems.Value;

        public ValidationContext ValidationContext { get; } = new ValidationContext();

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        
        public ReactiveCommand<Unit, IEnumerable<DiagnosticsItem>> DiagnosticCommand { get; }


        public DiagnosticsMenuAppViewModel()
        {
        }
        
        public DiagnosticsMenuAppViewModel(
            Func<IEnumerable<DiagnosticsItem>> diagnosticAction,
            DiagnosticsMenuAppView view)
        {
            try
            {
                _view = view;

                _diagnosticAction = diagnosticAction;

                DiagnosticCommand = ReactiveCommand.CreateFromObservable(Diagnostic);

                CloseCommand = ReactiveCommand.CreateFromObservable(Close);

                // Created before the first Execute so that the initial run's result reaches the
                // property.
                _diagnosticsItems = DiagnosticCommand
                    .ToProperty(this, x => x.DiagnosticsItems, scheduler: RxApp.MainThreadScheduler);
                
                // The result is not awaited, so the constructor returns while the diagnostics
                // function may still be running.
                DiagnosticCommand.Execute()
                    .RunAsync(CancellationToken.None);

                _disposables = new CompositeDisposable
                {
                    CloseCommand
                        .ThrownExceptions
                        .Subscribe(ex =>
                        {
                            Log.Error(ex, ex.Message);
                        }),

                    DiagnosticCommand.ThrownExceptions
                        .Subscribe(ex =>
                        {
                            Log.Error(ex, ex.Message);
                        })
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                PluginContext.ViewSession.Close();
            }
        }

        public IObservable<Unit> Close()
        {
            // Observable.Start runs on a background scheduler, and a WPF window may only be closed
            // from its own thread, so the close goes through the view's Dispatcher.
            return Observable.Start(() =>
            {
                _view.Dispatcher.Invoke(_view.Close);
            });
        }
        
        public IObservable<IEnumerable<DiagnosticsItem>> Diagnostic()
        {
            // The diagnostics function runs on a background scheduler so the UI stays responsive.
            // Anything it throws surfaces through DiagnosticCommand.ThrownExceptions.
            return Observable.Start(() =>
                _diagnosticAction.Invoke());
        }
    }
}
