using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;

namespace Telreria.Tests;

/// <summary>
/// A listener on 127.0.0.1 that plays the central host for one test: it records each request and
/// answers with what the test's handler returns.
/// </summary>
sealed class LocalHost : IDisposable
{
    public record Request(string Method, string Path, NameValueCollection Headers, string Body);

    readonly HttpListener listener = new();
    readonly Func<Request, (int status, string body)> answer;
    public readonly List<Request> Requests = new();
    public string Address { get; }

    public LocalHost(Func<Request, (int status, string body)> answer)
    {
        this.answer = answer;
        Address = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Task.Run(Serve);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }

            using var reader = new StreamReader(context.Request.InputStream);
            var request = new Request(context.Request.HttpMethod, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath), context.Request.Headers, await reader.ReadToEndAsync());
            lock (Requests) Requests.Add(request);

            var (status, body) = answer(request);
            context.Response.StatusCode = status;
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
