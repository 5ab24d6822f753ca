/*
 * Adds a BiT diagnostics entry to the plugin menu and runs five setup checks: plugin user, bonus
 * payment type, BiT host reachability, BiT token and POS access. Each check returns a
 * DiagnosticsItem that starts as Success and is switched to Error with a message when the check
 * fails or throws. The menu button opens DiagnosticsMenuAppView and passes it the Diagnostic
 * method. When a cafe session opens with OpenDiagnostic enabled, the checks run once and the same
 * view opens if at least one item is Error. The button and the session subscription sit in one
 * CompositeDisposable and are released together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Plugin.EvbeNor.App.Wpf.Views;
using Plugin.EvbeNor.App.Enums;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api;
using RestSharp;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    public sealed class DiagnosticsMenuAppHandler : IDisposable
    {
        /// <summary>
        /// BIT-Диагностика
        /// </summary>
        private string BitDiagnosticsString => "Диагностика BiT";

        /// <summary>
        /// Настройка пользователя для плагинов
        /// </summary>
        private string UserForPluginsString => "Настройка пользователя для плагинов";

        /// <summary>
        /// Пользователь плагина не найден
        /// </summary>
        private string PluginUserNotFoundString => "Пользователь плагина не найден";

        /// <summary>
        /// Настройка бонусного типа оплаты
        /// </summary>
        private string SettingPaymentTypesString => "настройка бонусного типа оплаты";

        /// <summary>
        /// Не настроен тип оплаты для бонусов
        /// </summary>
        private string BonusesPaymentTypeNotFoundString => "Не настроен тип оплаты для понусных типов";

        /// <summary>
        /// Доступность хоста BiT
        /// </summary>
        private string HostBitAvailabilityString => "Доступность хоста BiT";

        /// <summary>
        /// Проверьте свое интернет соединение
        /// </summary>
        private string CheckInternetConnectionString => "Проверьте свое интернет соединение";

        /// <summary>
        /// Корректность токена BiT
        /// </summary>
        private string BitTokenString => "Корректность токена BiT";

        /// <summary>
        /// Необходимо получить актуальный авторизационный токен
        /// </summary>
        private string NotActualBitTokenString => "Необходимо получить актуальный авторизационный токен";

        /// <summary>
        /// Корректность доступа к POS
        /// </summary>
        private string PosAccessString => "Корректность доступа к POS";

        /// <summary>
        /// Holds the plugin menu button registration and the CafeSessionOpening subscription;
        /// disposing it removes both.
        /// </summary>
        private readonly IDisposable _subscription;

        /// <summary>
        /// Registration happens at construction, so the button and the session hook stay active
        /// until Dispose is called.
        /// </summary>
        internal DiagnosticsMenuAppHandler()
        {
            _subscription = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToPluginsMenu(BitDiagnosticsString,OpenBitDiagnosticsButton),
                PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpening)
            };
        }

        //при открытии смены, запускаем диагностику и при неудачном выпонении - открываем эту вкладку
        private void CafeSessionOpening((IReceiptPrinter Printer, Resto.Front.Api.UI.IViewManager ViewManager) arg)
        {
            // Returns before any check runs when OpenDiagnostic is off, so the host and token
            // network requests are made only when the setting asks for them.
            if (!PluginContext.PluginConfig.OpenDiagnostic)
                return;
            // A single Error among the five items is enough to open the view; if no item is Error,
            // nothing is shown.
            if(!Diagnostic().Any(item => item.Status == DiagnosticsStatus.Error))
                return;
            // The session tuple is ordered (Printer, ViewManager) while the button handler takes
            // (ViewManager, Printer), so the elements are swapped to match.
            OpenBitDiagnosticsButton((arg.ViewManager,arg.Printer));
        }
            
        //обработчик кнопки
        private void OpenBitDiagnosticsButton((Resto.Front.Api.UI.IViewManager ViewManager, IReceiptPrinter) arg)
        {
            // The tuple argument is not used here; a failure to build or show the view is logged
            // instead of propagating into the front application.
            try
            {
                // No check runs at this point; the view receives the Diagnostic method itself as a
                // delegate, not a finished list of results.
                PluginContext.ViewSession.ShowView(() => new DiagnosticsMenuAppView(Diagnostic));
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Reports Error when PluginContext holds no credentials for the plugin user; an exception
        /// while reading them becomes an Error carrying its message.
        /// </summary>
        private DiagnosticsItem DiagnosticUserForPlugins()
        {
            DiagnosticsItem result = new DiagnosticsItem
            {
                Name = UserForPluginsString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                if (PluginContext.Credentials == null)
                {
                    result.Status = DiagnosticsStatus.Error;
                    result.Information = PluginUserNotFoundString;
                }
            }
            catch (Exception ex)
            {
                result.Status = DiagnosticsStatus.Error;
                result.Information = ex.Message;
            }

            return result;
        }

        private DiagnosticsItem DiagnosticBonusPaymentType()
        {
            DiagnosticsItem result = new DiagnosticsItem
            {
                Name = SettingPaymentTypesString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                // A null IsEnabled counts as disabled; the item then stays Success with a note
                // that the check was skipped.
                if (!(PluginContext.PosConfig.IsEnabled ?? false))
                {
                    result.Information = "Работа с POS отключена, проверка пропущена";
                    return result;
                }
                
                if(PluginContext.Operations.GetBonusPaymentType() == null)
                {
                    result.Status = DiagnosticsStatus.Error;
                    result.Information = BonusesPaymentTypeNotFoundString;
                }
            }
            catch (Exception ex)
            {
                result.Status = DiagnosticsStatus.Error;
                result.Information = ex.Message;
            }

            return result;
        }

        private DiagnosticsItem DiagnosticHostBit()
        {
            DiagnosticsItem result = new DiagnosticsItem
            {
                Name = HostBitAvailabilityString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                using RestClient client = new RestClient(PluginContext.BeInTouchConfig.Server);
                // Requests the server root; only status 0, which RestSharp reports when no HTTP
                // response arrived, counts as unreachable, so any HTTP answer, even 404 or 500,
                // leaves the item Success.
                var response = client.Execute(new RestRequest("/", Method.Get));
                if (response.StatusCode == 0)
                {
                    result.Status = DiagnosticsStatus.Error;
                    result.Information = CheckInternetConnectionString;
                }
            }
            catch (Exception ex)
            {
                result.Status = DiagnosticsStatus.Error;
                result.Information = ex.Message;
            }

            return result;
        }

        private DiagnosticsItem DiagnosticBitToken()
        {
            // Drops the cached connect response so that Connect below contacts the server instead
            // of returning an entry cached for up to 12 hours; a fresh successful or unauthorized
            // response then replaces the cache.
            EvbeNorConnectHelper.ClearConnect();
            DiagnosticsItem result = new DiagnosticsItem
            {
                Name = BitTokenString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                var connectResponse = EvbeNorConnectHelper.Connect();
                // Any response with IsSuccess false, including the failure objects Connect builds
                // when no data came back, is reported as a stale token.
                if (!connectResponse.IsSuccess)
                {
                    result.Status = DiagnosticsStatus.Error;
                    result.Information = NotActualBitTokenString;
                }
            }
            catch (Exception ex)
            {
                result.Status = DiagnosticsStatus.Error;
                result.Information = ex.Message;
            }

            return result;
        }

        private DiagnosticsItem DiagnosticPos()
        {
            DiagnosticsItem result = new DiagnosticsItem
            {
                Name = PosAccessString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                if (!(PluginContext.PosConfig.IsEnabled ?? false))
                {
                    result.Information = "Работа с POS отключена, проверка пропущена";
                    return result;
                }
                
                // A blank token from PosAuthClient means POS access failed; a disabled or unset
                // POS skips the check as in the bonus payment check.
                if (string.IsNullOrWhiteSpace(PluginContext.PosAuthClient.GetToken()))
                {
                    result.Status = DiagnosticsStatus.Error;
                    result.Information = "Не удалось получить доступ к POS";
                }
            }
            catch (Exception ex)
            {
                result.Status = DiagnosticsStatus.Error;
                result.Information = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The list is built eagerly, so every call runs all five checks in this order, including
        /// the host request and the BiT connect; each check catches its own exceptions, so one
        /// failure never stops the others.
        /// </summary>
        private IEnumerable<DiagnosticsItem> Diagnostic()
        {
            return new List<DiagnosticsItem>()
            {
                DiagnosticUserForPlugins(),
                DiagnosticBonusPaymentType(),
                DiagnosticHostBit(),
                DiagnosticBitToken(),
                DiagnosticPos()
            };
        }

        public void Dispose()
        {
            // Removes the menu button and the session subscription in one call.
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
