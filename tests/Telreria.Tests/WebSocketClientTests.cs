using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Telreria;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// The live refresh: MainWindow.StartSocketAsync starts the socket on the UI thread and gets
/// the host's refresh messages through MessageReceived.
/// </summary>
public class WebSocketClientTests
{
    [Fact]
    public async Task Registers_with_the_public_key_and_passes_on_refresh_messages()
    {
        string baseAddress = $"http://127.0.0.1:{LocalHost.FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseAddress + "ws/techidclient/");
        listener.Start();

        var registered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var received = new TaskCompletionSource<(string, string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var socket = new WebSocketClient("<RSAKeyValue>tech</RSAKeyValue>", baseAddress + "ws/techidclient");
        socket.MessageReceived += (type, target, data) => received.TrySetResult((type, target, data));

        // Returns before anything has connected: the UI thread waits on it.
        Assert.True(socket.StartAsync().IsCompleted);

        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
        var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var buffer = new byte[4096];
        var first = await ws.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));
        using (var register = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, first.Count)))
        {
            Assert.Equal(Consts.Websockets.Type.register, register.RootElement.GetProperty("type").GetString());
            Assert.Equal("<RSAKeyValue>tech</RSAKeyValue>", register.RootElement.GetProperty("publicKey").GetString());
        }

        var refresh = Encoding.UTF8.GetBytes("{\"type\":\"refresh\",\"target\":\"managedaccount\",\"data\":42}");
        await ws.SendAsync(refresh, WebSocketMessageType.Text, true, CancellationToken.None);
        Assert.Equal(("refresh", "managedaccount", "42"), await received.Task.WaitAsync(TimeSpan.FromSeconds(20)));

        await socket.StopAsync();
    }

}
