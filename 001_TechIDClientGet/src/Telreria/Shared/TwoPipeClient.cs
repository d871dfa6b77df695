/*
 * Request/response client over two one-way named pipes: requests are written to "Ipc_<name>.req"
 * and replies are read from "Ipc_<name>.resp". SendAndReceive opens the pipes lazily and reuses
 * them across calls. It holds a lock so each instance has only one exchange in flight at a time.
 * When a reply times out, both pipes are dropped so that the next call reconnects.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Telreria.Shared;

public sealed class TwoPipeClient : IDisposable
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes) limit passed to the Io helpers for both the written request and the
    /// read reply.
    /// </summary>
    private const int MaxBytes = 1024 * 1024;

    private readonly string _reqName;
    private readonly string _respName;

    private NamedPipeClientStream? _req;   // client writes requests
    private NamedPipeClientStream? _resp;  // client reads responses

    private readonly object _lock = new();

    public TwoPipeClient(string _channelName)
    {
        // keep names filesystem/pipe-safe
        var safe = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(_channelName);
        _reqName = $"Ipc_{safe}.req";
        _respName = $"Ipc_{safe}.resp";
    }

    private static NamedPipeClientStream NewClient(string name, PipeDirection dir)
    {
        return WinPipe.CreateClient(name, dir);
    }

    private void EnsureConnected(int timeoutMs)
    {
        // Pipes are reused only while both are connected; if either has dropped, both are rebuilt
        // so they stay paired.
        if (_req is { IsConnected: true } && _resp is { IsConnected: true })
            return;

        _resp?.Dispose();
        _req?.Dispose();

        // The response pipe connects first and honours timeoutMs; the request pipe's parameterless
        // Connect waits with no time limit.
        _resp = NewClient(_respName, PipeDirection.In);
        _resp.Connect(timeoutMs);

        _req = NewClient(_reqName, PipeDirection.Out);
        _req.Connect();
    }

    public string SendAndReceive(string message, int timeoutMs = 5000)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));

        lock (_lock)
        {
            EnsureConnected(timeoutMs);

            // Send request
            Io.WriteUtf8(_req!, message, MaxBytes);

            // Read response
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                // Blocks on the async read so that the token can end the wait after timeoutMs.
                return IoAsync.ReadUtf8Async(_resp!, MaxBytes, cts.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Drop both pipes so a late reply cannot be read by the next request.
                try { _resp?.Dispose(); } catch { }
                try { _req?.Dispose(); } catch { }
                _resp = null;
                _req = null;
                throw new TimeoutException("Timed out waiting for response.");
            }
        }
    }

    public void Dispose()
    {
        // Each disposal is wrapped separately, so a failure disposing one pipe does not prevent
        // disposing the other.
        try { _req?.Dispose(); } catch { }
        try { _resp?.Dispose(); } catch { }
    }
}
