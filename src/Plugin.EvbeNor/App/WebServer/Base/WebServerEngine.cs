/*
 * Runs a minimal HTTP/1.1 server on raw IPv4 sockets. Start binds and listens, then a background
 * thread accepts connections and gives each one its own thread. That thread reads one request,
 * parses the request line and raises OnRoute with the parsed URL parameters. The route handler
 * replies through the Send_* helpers, which all end in SendResponse; it writes the status line,
 * headers and body and closes the connection. Stop clears IsRunning, closes the listening socket
 * and aborts the accept thread.
 */
namespace Plugin.EvbeNor.App.WebServer.Base
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    using global::Serilog;

    using Newtonsoft.Json;

    using Plugin.EvbeNor.App.Extensions;

    public class WebServerEngine
    {
        private readonly Encoding _charEncoder = Encoding.UTF8;

        /// <summary>
        /// Receive and send timeout in milliseconds, applied to the listener and to each accepted
        /// client socket.
        /// </summary>
        private int _timeout;

        private Socket _serverSocket;

        private Thread _requestListenerThread;

        /// <summary>
        /// The accept loop checks this on every pass, and clearing it is what ends the loop.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Raised once per parsed request with the client socket; the handler must send the reply,
        /// because on success the socket is closed only by SendResponse.
        /// </summary>
        public event EventOnRoute OnRoute;

        /// <summary>
        /// Returns false if the server is already running or if the socket cannot be set up; in
        /// that case the error is logged, no thread starts, and a running server is left untouched.
        /// </summary>
        public bool Start(IPAddress ipAddress, int port, int timeout = 5)
        {
            // Backlog of pending connections passed to Listen.
            const int maxConnections = 100;

            if (IsRunning)
            {
                return false;
            }

            // Converts seconds to milliseconds, so the default of 5 becomes 5000.
            _timeout = (int)TimeSpan.FromSeconds(timeout).TotalMilliseconds;

            try
            {
                // InterNetwork limits the server to IPv4 addresses.
                _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _serverSocket.Bind(new IPEndPoint(ipAddress, port));
                _serverSocket.Listen(maxConnections);
                _serverSocket.ReceiveTimeout = _timeout;
                _serverSocket.SendTimeout = _timeout;

                // Set only after bind and listen succeed, so a failed start leaves IsRunning
                // false.
                IsRunning = true;
            }
            catch (Exception e)
            {
                e.AddSentryTag("Source", nameof(WebServerEngine));

                Log.Error(e, "Не удалось корректно запустить вебсервер: {ErrorMessage}", e.Message);

                return false;
            }

            _requestListenerThread = new Thread(() =>
            {
                while (IsRunning)
                {
                    try
                    {
                        // Accept blocks until a client connects. When Stop closes the socket,
                        // Accept throws a SocketException that is swallowed below, and the loop
                        // then sees IsRunning false and exits.
                        Socket clientSocket = _serverSocket.Accept();

                        // Each connection gets its own thread, so a slow client does not hold up
                        // accepting others; nothing limits how many of these threads run at once.
                        var connectionReceiver = new Thread(() =>
                        {
                            clientSocket.ReceiveTimeout = _timeout;
                            clientSocket.SendTimeout = _timeout;

                            try
                            {
                                HandleTheRequest(clientSocket);
                            }
                            catch (Exception e)
                            {
                                e.AddSentryTag("Source", nameof(WebServerEngine));

                                Log.Error(e, "Не удалось корректно обработать запрос: {ErrorMessage}", e.Message);

                                // Reached only if an exception escapes HandleTheRequest's own
                                // handler; the socket is then closed, and a failure to close it is
                                // also logged.
                                try
                                {
                                    clientSocket.Close();
                                }
                                catch (Exception ex)
                                {
                                    ex.AddSentryTag("Source", nameof(WebServerEngine));

                                    Log.Error(ex, "Не удалось корректно закрыть соединение: {ErrorMessage}", ex.Message);
                                }
                            }
                        });

                        connectionReceiver.Start();
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (Exception e)
                    {
                        // Any other accept failure is logged and the loop tries again.
                        Log.Error(e, e.Message);
                    }
                }
            });

            _requestListenerThread.Start();

            try
            {
                // The address list is used only for the startup log: the configured IPs, the demo
                // IP in front when demo mode is on, and localhost last, each paired with
                // WebServerConfig.Port.
                IEnumerable<string> ips = PluginContext.WebServerConfig.Ips;

                if (PluginContext.WebServerConfig.EnabledDemo)
                {
                    ips = ips.Prepend(PluginContext.WebServerConfig.DemoIp);
                }

                ips = ips.Append("localhost");

                var uris = ips.Select(item => new UriBuilder("http", item, PluginContext.WebServerConfig.Port).Uri);

                Log.Information("Webserver was started on: {@Uris}", uris.ToArray());
            }
            catch (Exception e)
            {
                // A failure while building the list, such as a null Ips or an IP that UriBuilder
                // rejects, only changes the log message; Start still returns true.
                Log.Error(e, e.Message);

                Log.Information("Webserver was started.");
            }

            return true;
        }

        /// <summary>
        /// Does nothing unless the server is running. IsRunning is cleared first so the accept loop
        /// exits once Close makes Accept throw, and Abort ends the thread if it is still running;
        /// connection threads already started are not stopped.
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                IsRunning = false;

                try
                {
                    _serverSocket.Close();
                }
                catch (Exception e)
                {
                    Log.Information("Не удалось корректно закрыть сокет: {ErrorMessage}", e.Message);
                }

                _serverSocket = null;

                _requestListenerThread.Abort();

                _requestListenerThread = null;

                Log.Information("Web server was stopped");
            }
        }

        /// <summary>
        /// Takes a single Receive of at most 10240 bytes, so a larger request, or one split across
        /// TCP segments, is seen only in part; only the request line is parsed.
        /// </summary>
        private void HandleTheRequest(Socket clientSocket)
        {
            try
            {
                var buffer = new byte[10240];
                var recCount = clientSocket.Receive(buffer);

                // get the request
                var strReceived = _charEncoder.GetString(buffer, 0, recCount);

                // parse the request
                var methodEnd = strReceived.IndexOf(' ');
                // versionStart is the last "HTTP" on the first line. The check rejects a line that
                // has no method before the first space, or no "HTTP" after it, where LastIndexOf
                // gives -1.
                var versionStart = strReceived.Split('\n')[0].LastIndexOf("HTTP", StringComparison.Ordinal);

                if (methodEnd <= 0 || versionStart < methodEnd + 2)
                {
                    Log.Warning("Received malformed request line");

                    Send_BadRequest(clientSocket);

                    return;
                }

                var httpMethod = strReceived.Substring(0, methodEnd);

                // For "GET /status?x=1 HTTP/1.1", methodEnd is 3 and versionStart is 16, so
                // startPos is 4, length is 16 - 4 - 1 = 11, and requestedUrl is "/status?x=1"
                // without the space before HTTP.
                var startPos = methodEnd + 1;
                var length = versionStart - startPos - 1;
                var requestedUrl = strReceived.Substring(startPos, length);

                Log.Information("{HttpMethod} {RequestedUrl}", httpMethod, requestedUrl);

                var requestEventArgs = new RouteEventArgs
                {
                    RequestParams = RequestParams.Parse(requestedUrl),
                };

                OnRoute?.Invoke(this, clientSocket, requestEventArgs);
            }
            catch (Exception e)
            {
                // Any failure in parsing or in the route handler is logged and answered with a 500
                // response.
                e.AddSentryTag("Source", nameof(WebServerEngine));

                Log.Error(e, "Не удалось корректно обработать запрос на вебсервер: {ErrorMessage}", e.Message);

                Send_InternalServerError(clientSocket);
            }
        }

        /// <summary>
        /// The generic forms serialise the given object as indented JSON, encode it as UTF-8 and
        /// send it with a fixed status line. The string forms wrap the text as an object with code
        /// and status, so Send_NotFound(socket) sends code 404 with status "Not Found".
        /// </summary>
        public void Send_BadRequest<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "400 Bad Request", "application/json; charset=utf-8");
        }

        public void Send_BadRequest(Socket clientSocket, string text = "Bad Request")
        {
            Send_BadRequest(clientSocket, new { code = 400, status = text });
        }

        public void Send_Unauthorized<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "401 Unauthorized", "application/json; charset=utf-8");
        }

        public void Send_Unauthorized(Socket clientSocket, string text = "Unauthorized")
        {
            Send_Unauthorized(clientSocket, new { code = 401, status = text });
        }

        public void Send_Forbidden<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "403 Forbidden", "application/json; charset=utf-8");
        }


        public void Send_Forbidden(Socket clientSocket, string text = "Forbidden")
        {
            Send_Forbidden(clientSocket, new { code = 403, status = text });
        }

        public void Send_NotFound<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "404 Not Found", "application/json; charset=utf-8");
        }


        public void Send_NotFound(Socket clientSocket, string text = "Not Found")
        {
            Send_NotFound(clientSocket, new { code = 404, status = text });
        }

        public void Send_TooManyRequests<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "429 Too Many Requests", "application/json; charset=utf-8");
        }


        public void Send_TooManyRequests(Socket clientSocket, string text = "Too Many Requests")
        {
            Send_TooManyRequests(clientSocket, new { code = 429, status = text });
        }

        public void Send_InternalServerError<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "500 Internal Server Error", "application/json; charset=utf-8");
        }

        public void Send_InternalServerError(Socket clientSocket, string text = "Internal Server Error")
        {
            Send_InternalServerError(clientSocket, new { code = 500, status = text });
        }

        public void Send_NotImplemented<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "501 Not Implemented", "application/json; charset=utf-8");
        }


        public void Send_NotImplemented(Socket clientSocket, string text = "Not Implemented")
        {
            Send_NotImplemented(clientSocket, new { code = 501, status = text });
        }

        public void Send_BadGateway<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "502 Bad Gateway", "application/json; charset=utf-8");
        }


        public void Send_BadGateway(Socket clientSocket, string text = "Bad Gateway")
        {
            Send_BadGateway(clientSocket, new { code = 502, status = text });
        }

        /// <summary>
        /// Wraps content as result beside code 200 and status "OK"; contentType sets only the
        /// header, and the body is still JSON. A call that passes just a socket and a value whose
        /// static type is a class other than object binds to the generic Send_Ok&lt;T&gt; instead,
        /// which sends the value unwrapped.
        /// </summary>
        public void Send_Ok(Socket clientSocket, object content, string contentType = "application/json; charset=utf-8")
        {
            var value = new { code = 200, status = "OK", result = content };

            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "200 OK", contentType);
        }

        public void Send_Ok<T>(Socket clientSocket, T value)
            where T : class
        {
            var byteContent = Encoding.UTF8.GetBytes(value.ToJson(Formatting.Indented));

            SendResponse(clientSocket, byteContent, "200 OK", "application/json; charset=utf-8");
        }

        /// <summary>
        /// Sends the bytes as given with status 200, with no JSON wrapping, under the caller's
        /// content type.
        /// </summary>
        public void SendOkResponse(Socket clientSocket, byte[] bContent, string contentType)
        {
            SendResponse(clientSocket, bContent, "200 OK", contentType);
        }

        /// <summary>
        /// Encodes the text with the same UTF-8 encoder used for the header.
        /// </summary>
        public void SendResponse(Socket clientSocket, string strContent, string responseCode, string contentType)
        {
            var bContent = _charEncoder.GetBytes(strContent);

            SendResponse(clientSocket, bContent, responseCode, contentType);
        }

        /// <summary>
        /// Content-Length counts the bytes of the encoded body, not characters. The header is sent,
        /// then the body, then the socket is closed; a send failure is only logged.
        /// </summary>
        public void SendResponse(Socket clientSocket, byte[] bContent, string responseCode, string contentType = "application/json; charset=utf-8")
        {
            try
            {
                // With a 5-byte body and "404 Not Found", the header starts with "HTTP/1.1 404 Not
                // Found", carries "Content-Length: 5" and ends with a blank line.
                var header =
                    $"HTTP/1.1 {responseCode}\r\n" +
                    $"Server: Plugin\r\n" +
                    $"Content-Length: {bContent.Length}\r\n" +
                    $"Connection: close\r\n" +
                    $"Connection: close\r\n" +
                    $"Content-Type: {contentType}\r\n\r\n";

                var bHeader = _charEncoder.GetBytes(header);

                clientSocket.Send(bHeader);
                clientSocket.Send(bContent);
                clientSocket.Close();
            }
            catch (Exception e)
            {
                e.AddSentryTag("Source", nameof(WebServerEngine));

                Log.Error(e, "Не удалось корректно отправить ответ: {ErrorMessage}", e.Message);
            }
        }
    }
}
