// Awesome.ActionCable stand-in: an ActionCable client over System.Net.WebSockets.ClientWebSocket (reconnects, resubscribes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Awesome.ActionCable.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Awesome.ActionCable
{
    public interface IWebSocket : IDisposable
    {
        Uri Url { get; }
        bool IsConnected { get; }
        /// <summary>Channel messages (frames with a "message" and no type) of the subscribed channels.</summary>
        IObservable<Message> Messages { get; }
        void Connect(IDictionary<string, string> headers = null);
        void Subscribe(string identifier);
        void Perform(string identifier, string action, object data);
        void Disconnect();
    }

    public class WebSocket : IWebSocket
    {
        private readonly Subject<Message> _messages = new Subject<Message>();
        private readonly List<string> _identifiers = new List<string>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);
        private IDictionary<string, string> _headers;
        private ClientWebSocket _socket;
        private CancellationTokenSource _cts;

        public WebSocket(string url)
        {
            var builder = new UriBuilder(url);
            builder.Scheme = builder.Scheme == "https" || builder.Scheme == "wss" ? "wss" : "ws";
            Url = builder.Uri;
        }

        public Uri Url { get; }
        public bool IsConnected => _socket?.State == WebSocketState.Open;
        public IObservable<Message> Messages => _messages;

        public void Connect(IDictionary<string, string> headers = null)
        {
            Disconnect();
            _headers = headers;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => RunAsync(token));
        }

        public void Subscribe(string identifier)
        {
            lock (_identifiers) { if (!_identifiers.Contains(identifier)) _identifiers.Add(identifier); }
            if (IsConnected) Send(new Command { Name = "subscribe", Identifier = identifier });
        }

        public void Perform(string identifier, string action, object data)
        {
            var payload = data == null ? new JObject() : JObject.FromObject(data);
            payload["action"] = action;
            Send(new Command { Name = "message", Identifier = identifier, Data = payload.ToString(Formatting.None) });
        }

        public void Disconnect()
        {
            _cts?.Cancel();
            _cts = null;
            var socket = _socket;
            _socket = null;
            try { socket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(2000); } catch { }
            socket?.Dispose();
        }

        public void Dispose()
        {
            Disconnect();
            _messages.OnCompleted();
        }

        private void Send(Command command)
        {
            var socket = _socket ?? throw new InvalidOperationException("ActionCable is not connected: " + Url);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(command));
            _sendLock.Wait();
            try { socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
            finally { _sendLock.Release(); }
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var socket = new ClientWebSocket();
                try
                {
                    socket.Options.AddSubProtocol("actioncable-v1-json");
                    if (_headers != null) foreach (var header in _headers) socket.Options.SetRequestHeader(header.Key, header.Value);
                    await socket.ConnectAsync(Url, token).ConfigureAwait(false);
                    _socket = socket;
                    Log.Information("ActionCable {Url} connected", Url);
                    if (!await ReceiveAsync(socket, token).ConfigureAwait(false)) return;
                    Log.Information("ActionCable {Url} closed", Url);
                }
                catch (Exception exception) when (!token.IsCancellationRequested)
                {
                    Log.Warning(exception, "ActionCable {Url}: {ErrorMessage}", Url, exception.Message);
                }
                catch { return; }
                finally { if (_socket == socket) _socket = null; socket.Dispose(); }
                try { await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false); } catch { return; }
            }
        }

        /// <summary>Reads frames until the socket closes; false when the server says not to reconnect.</summary>
        private async Task<bool> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            while (socket.State == WebSocketState.Open)
            {
                using (var stream = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        // The server pings every 3 s: a socket silent for longer is stale (as ActionCable's own monitor has it): drop it, reconnect.
                        var receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        if (await Task.WhenAny(receive, Task.Delay(StaleAfter, token)).ConfigureAwait(false) != receive)
                        {
                            _ = receive.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                            socket.Abort();
                            throw new TimeoutException("no frame for " + StaleAfter);
                        }
                        result = await receive.ConfigureAwait(false);
                        stream.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close) return true;
                    var message = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(stream.ToArray()));
                    switch (message?.Type)
                    {
                        case "welcome":
                            string[] identifiers;
                            lock (_identifiers) identifiers = _identifiers.ToArray();
                            foreach (var identifier in identifiers) Send(new Command { Name = "subscribe", Identifier = identifier });
                            break;
                        case "disconnect":
                            Log.Warning("ActionCable {Url} disconnected: {Reason}", Url, message.Reason);
                            return message.Reconnect != false;
                        case "reject_subscription":
                            Log.Warning("ActionCable {Url} rejected {Identifier}", Url, message.Identifier);
                            break;
                        case null when message.Body != null:
                            try { _messages.OnNext(message); }
                            catch (Exception exception) { Log.Error(exception, "ActionCable message {Message}: {ErrorMessage}", message.Body.ToString(Formatting.None), exception.Message); }
                            break;
                    }
                }
            }
            return true;
        }
    }
}
