using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Telreria
{
    /// <summary>
    /// The central host's live-refresh socket. Once connected it registers with the tech's public
    /// key and then hands every message it is sent to MessageReceived as (type, target, data).
    /// It connects, listens and reconnects in the background; a host without the socket only
    /// costs a retry now and then (the clients' timers refresh anyway).
    /// Messages are JSON objects: {"type":"register","publicKey":"..."} from the client,
    /// {"type":"registered"} and {"type":"refresh","target":"managedaccount","data":"12"} from
    /// the host (names in Consts.Websockets).
    /// </summary>
    public class WebSocketClient
    {
        public static Action<string, BasicLogger.LogLevels> _Log = (msg, level) => { };

        public event Action<string, string, string>? MessageReceived;

        private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan LastRetry = TimeSpan.FromMinutes(2);
        private const int MaxMessageBytes = 1_048_576;

        private readonly string _publicKey;
        private readonly Uri _uri;
        private readonly object _lock = new();
        private CancellationTokenSource? _cts;
        private Task? _loop;

        public WebSocketClient(string techPublicKey, string url)
        {
            _publicKey = techPublicKey ?? "";
            _uri = ToSocketUri(url);
        }

        /// <summary>http becomes ws and https becomes wss; ws and wss stay.</summary>
        private static Uri ToSocketUri(string url)
        {
            var builder = new UriBuilder(url);
            if (builder.Scheme == Uri.UriSchemeHttps) { builder.Scheme = "wss"; }
            else if (builder.Scheme == Uri.UriSchemeHttp) { builder.Scheme = "ws"; }
            return builder.Uri;
        }

        /// <summary>
        /// Starts connecting in the background and returns at once (it is awaited on the UI
        /// thread). Calling it again while running does nothing.
        /// </summary>
        public Task StartAsync()
        {
            lock (_lock)
            {
                if (_loop == null)
                {
                    _cts = new CancellationTokenSource();
                    var ct = _cts.Token;
                    _loop = Task.Run(() => RunAsync(ct));
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the socket and ends the background loop.
        /// </summary>
        public async Task StopAsync()
        {
            Task? loop;
            lock (_lock)
            {
                loop = _loop;
                _cts?.Cancel();
                _loop = null;
            }
            if (loop != null)
            {
                try { await loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                catch (Exception) { /* closing anyway */ }
            }
        }

        private async Task RunAsync(CancellationToken ct)
        {
            TimeSpan retry = FirstRetry;
            while (!ct.IsCancellationRequested)
            {
                using var socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(_uri, ct).ConfigureAwait(false);
                    _Log($"WebSocket connected to {_uri}", BasicLogger.LogLevels.Debug);
                    retry = FirstRetry;
                    await SendAsync(socket, new { type = Consts.Websockets.Type.register, publicKey = _publicKey }, ct).ConfigureAwait(false);
                    await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _Log($"WebSocket {_uri}: {ex.Message}; retrying in {retry.TotalSeconds:F0}s", BasicLogger.LogLevels.Debug);
                }
                finally
                {
                    if (socket.State == WebSocketState.Open)
                    {
                        try
                        {
                            using var closing = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", closing.Token).ConfigureAwait(false);
                        }
                        catch (Exception) { /* ignore */ }
                    }
                }

                try { await Task.Delay(retry, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                retry = retry * 2 > LastRetry ? LastRetry : retry * 2;
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
        {
            var buffer = new byte[8192];
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _Log($"WebSocket closed by host: {result.CloseStatus} {result.CloseStatusDescription}", BasicLogger.LogLevels.Debug);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (message.Length > MaxMessageBytes) { throw new InvalidDataException("WebSocket message too large."); }
                } while (!result.EndOfMessage);

                if (result.MessageType != WebSocketMessageType.Text) { continue; }
                Dispatch(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            }
        }

        private void Dispatch(string text)
        {
            string type, target, data;
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) { return; }
                type = Field(doc.RootElement, "type") ?? "";
                target = Field(doc.RootElement, "target");
                data = Field(doc.RootElement, "data") ?? "";
            }
            catch (JsonException ex)
            {
                _Log($"WebSocket message could not be read: {ex.Message}", BasicLogger.LogLevels.Debug);
                return;
            }

            _Log($"WebSocket message: {type} {target} {data}", BasicLogger.LogLevels.Debug);
            try
            {
                MessageReceived?.Invoke(type, target, data);
            }
            catch (Exception ex)
            {
                _Log($"WebSocket message handler failed: {ex}", BasicLogger.LogLevels.Error);
            }
        }

        /// <summary>
        /// A field's text: a string as it is, a number or other value as written; null when the
        /// field is missing or null.
        /// </summary>
        private static string? Field(JsonElement message, string name)
        {
            if (!message.TryGetProperty(name, out var value)) { return null; }
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => value.GetRawText(),
            };
        }

        private static Task SendAsync(ClientWebSocket socket, object message, CancellationToken ct)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }
    }
}
