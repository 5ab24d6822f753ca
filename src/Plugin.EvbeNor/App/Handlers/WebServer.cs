/*
 * Runs an HTTP listener on all interfaces and hands each request to a route-specific delegate that
 * the owner assigns. Every request first passes two gates in OnRoute: the connection config must
 * be enabled, and the token parameter must equal the configured token; otherwise a forbidden reply
 * is sent. Each route method reads the order id and any other parameters from the request and
 * calls its delegate with the client socket, so the delegate writes the success reply itself.
 * Exceptions become an internal server error reply on that socket.
 */
using Plugin.EvbeNor.App.WebServer.Base;
using Resto.Front.Api.Exceptions;
using RestSharp;
using Serilog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    /// Вэб-сервер обработки внешних запросов.
    /// </summary>
    public class WebServer
    {
        /// <summary>
        /// Null while stopped. Start creates and starts an engine only when this is null, and Stop
        /// resets it.
        /// </summary>
        public WebServerEngine WebServerEngine { get; set; }

        #region Actions

        /// <summary>
        /// Receives the socket, the order id, the guest text and the department key from the
        /// /add_guest route.
        /// </summary>
        public Action<Socket, Guid, string, string> AddGuestAction { get; set; }

        /// <summary>
        /// Each of these delegates must send its reply on the given socket itself; the route
        /// methods here reply only when a delegate throws.
        /// </summary>
        public Action<Socket, Guid> OrderPaymentLimitAction { get; set; }

        public Action<Socket, Guid> SetOrderToBillAction { get; set; }

        public Action<Socket, Guid> GetBonusLimitsAction { get; set; }

        public Action<Socket, Guid> BonusesSpendAction { get; set; }

        public Action<Socket, Guid> OrderToBillAction { get; set; }

        public Action<Socket, Guid> GetOrdersAction { get; set; }

        /// <summary>
        /// Called by /get_payments, the only route that passes no request values.
        /// </summary>
        public Action<Socket> GetPaymentTypesAction { get; set; }

        #endregion

        /// <summary>
        /// Вэб-сервер обработки внешних запросов.
        /// </summary>
        public WebServer()
        {

        }

        /// <summary>
        /// Перезапустить вэб-сервера.
        /// </summary>
        /// <param name="port">Порт вэб-сервера.</param>
        public void Restart(int port)
        {
            // Waits five seconds between stopping and starting, which also blocks the calling
            // thread for that time.
            Stop();
            Thread.Sleep(TimeSpan.FromSeconds(5));
            Start(port);
        }

        /// <summary>
        /// Запустить вэб-сервер.
        /// </summary>
        /// <param name="port">Порт вэб-сервера.</param>
        public void Start(int port)
        {
            // A second Start while the server is running is ignored, even with a different port;
            // Restart is the way to change ports.
            if (WebServerEngine == null)
            {
                WebServerEngine = new WebServerEngine();
                WebServerEngine.OnRoute += OnRoute;
                // Binds to every local address on the given port.
                WebServerEngine.Start(IPAddress.Any, port, 5);
            }
        }

        /// <summary>
        /// Остановить вэб-сервер.
        /// </summary>
        public void Stop()
        {
            WebServerEngine?.Stop();
            // Clearing the reference lets the next Start create a fresh engine.
            WebServerEngine = null;
        }

        /// <summary>
        /// The engine calls this for every request and passes itself and the client socket, so
        /// replies go out through the engine that received the request.
        /// </summary>
        private void OnRoute(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                // Checked on each request, so turning off the connection config blocks all routes
                // at once without stopping the listener.
                if (!PluginContext.ConnectionConfig.Enable)
                {
                    webServer.Send_Forbidden(clientSocket, "The BiT service is unavailable, you need to restore access to continue working.");
                    return;
                }

                // The token is read from the request parameters, with a fallback when it is
                // absent, and must match the configured token exactly, including case.
                string token = args.RequestParams.GetParam("token", "None");
                if (PluginContext.BeInTouchConfig.Token != token)
                {
                    webServer.Send_Forbidden(clientSocket, "Access 'token' is not correct or empty.");
                    return;
                }

                // Routes are matched by exact, case-sensitive string comparison. Any other route
                // gets a not-implemented reply that names it.
                switch (args.RequestParams.Route)
                {
                    case "/v1/order/to_bill":
                        OrderToBill_route(webServer, clientSocket, args);
                        break;

                    case "/v1/order/payment_limit":
                        OrderPaymentLimit_route(webServer, clientSocket, args);
                        break;

                    // The routes without the /v1 prefix are handled the same way, apart from their
                    // parameter name and the shape of their error body.
                    case "/bonuses_spend":
                        BonusesSpend_route(webServer, clientSocket, args);
                        break;

                    case "/orders":
                        GetOrders_route(webServer, clientSocket, args);
                        break;

                    case "/add_guest":
                        AddGuest_route(webServer, clientSocket, args);
                        break;

                    case "/get_payments":
                        GetPaymentTypes_route(webServer, clientSocket);
                        break;

                    case "/get_bonus_limits":
                        GetBonusLimits_route(webServer, clientSocket, args);
                        break;

                    case "/set_order_to_bill":
                        SetOrderToBill_route(webServer, clientSocket, args);
                        break;

                    default:
                        Log.Warning("Route {Route} is not implemented.", args.RequestParams.Route);
                        webServer.Send_NotImplemented(clientSocket, $"Route '{args.RequestParams.Route}' is not implemented.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the route methods, such as in the checks above; the
                // route methods catch their own exceptions.
                Log.Error(ex, ex.Message);
                webServer.Send_InternalServerError(clientSocket, ex.Message);
            }
        }

        private void OrderToBill_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                // The /v1 routes read order_id, while the other routes read orderId. A missing
                // value yields Guid.Empty, which is passed to the delegate unchanged.
                var orderId = args.RequestParams.GetParam("order_id", Guid.Empty);
                OrderToBillAction(clientSocket, orderId);
            }
            catch (Exception exception)
            {
                // An EntityAlreadyInUseException is not logged, but like every other exception it
                // still produces the error reply.
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "OrderToBill", exception.Message);
                }

                // The /v1 routes reply with a structured body that carries the exception's type
                // name and message; the other routes send only the message text.
                webServer.Send_InternalServerError(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error,
                    Error = exception.GetType().Name,
                    ErrorMessage = exception.Message
                });
            }
        }

        private void OrderPaymentLimit_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderId = args.RequestParams.GetParam("order_id", Guid.Empty);
                OrderPaymentLimitAction(clientSocket, orderId);
            }
            catch (Exception exception)
            {
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "OrderPaymentLimit", exception.Message);
                }

                webServer.Send_InternalServerError(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error,
                    Error = exception.GetType().Name,
                    ErrorMessage = exception.Message
                });
            }
        }

        private void BonusesSpend_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
                // An unassigned delegate throws NullReferenceException here, and this catch logs
                // it and answers with an internal server error.
                BonusesSpendAction(clientSocket, orderId);
            }
            catch (Exception exception)
            {
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "BonusesSpend", exception.Message);
                }

                webServer.Send_InternalServerError(clientSocket, new TemplateResponce
                {
                    Status = ResponseStatus.Error,
                    Error = exception.GetType().Name,
                    ErrorMessage = exception.Message
                });
            }
        }

        private void GetOrders_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
                // GetOrders also passes the orderId value, which is Guid.Empty when the parameter
                // is absent.
                GetOrdersAction(clientSocket, orderId);
            }
            catch (Exception exception)
            {
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "GetOrders", exception.Message);
                }

                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        private void AddGuest_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
                var guestInfo = args.RequestParams.GetParam("guest", string.Empty);
                // The department key falls back to the configured connection key when the request
                // has no key parameter. A missing guest parameter becomes an empty string.
                var departmentCode = args.RequestParams.GetParam("key", null) ?? PluginContext.ConnectionConfig.Key;
                AddGuestAction(clientSocket, orderId, guestInfo, departmentCode);
            }
            catch (Exception exception)
            {
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "AddGuest", exception.Message);
                }

                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        private void GetPaymentTypes_route(WebServerEngine webServer, Socket clientSocket)
        {
            try
            {
                GetPaymentTypesAction(clientSocket);
            }
            catch (Exception exception)
            {
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "GetPaymentTypes", exception.Message);
                }

                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        private void GetBonusLimits_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
                GetBonusLimitsAction(clientSocket, orderId);
            }
            catch (Exception exception)
            {
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "GetBonusLimits", exception.Message);
                }

                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }

        private void SetOrderToBill_route(WebServerEngine webServer, Socket clientSocket, RouteEventArgs args)
        {
            try
            {
                var orderId = args.RequestParams.GetParam("orderId", Guid.Empty);
                SetOrderToBillAction(clientSocket, orderId);
            }
            catch (Exception exception)
            {
                if (!(exception is EntityAlreadyInUseException))
                {
                    Log.Error(exception, "При обработке {RouteName} запроса произошла ошибка: {ErrorMessage}", "SetOrderToBill", exception.Message);
                }

                webServer.Send_InternalServerError(clientSocket, exception.Message);
            }
        }
    }
}
