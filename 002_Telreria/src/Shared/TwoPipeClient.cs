using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
namespace Telreria.Shared
{
    /// <summary>
    /// Client that talks to a TwoNamedPipeServer counterpart.
    /// Request: client WRITES; Response: client READS.
    /// </summary>
    public sealed class TwoPipeClient : IDisposable
    {
        /// <summary>
        /// Caps each request and response at 1 MiB (1,048,576 bytes).
        /// </summary>
        private const int MaxBytes = 1_048_576;

        private readonly string _reqName;   // client writes here first
        private readonly string _respName;  // client reads here
        private NamedPipeClientStream? _req;   // connect AFTER the response pipe
        private NamedPipeClientStream? _resp;  // connect first
        private readonly object _lock = new();

        public TwoPipeClient(string _channelName)
        {
            var _name = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(_channelName);
            _reqName = $"Ipc_{_name}.req";
            _respName = $"Ipc_{_name}.resp";
        }

        private static NamedPipeClientStream NewClient(string name, PipeDirection dir)
    => WinPipe.CreateClient(name, dir);

        /// <summary>
        /// If either pipe has dropped, both are discarded and reopened, so the pair is always
        /// connected together.
        /// </summary>
        private void EnsureConnected(int timeoutMs)
        {
            if (_req is { IsConnected: true } && _resp is { IsConnected: true }) return;

            // (optional) clean up anything stale
            _resp?.Dispose();
            _req?.Dispose();

            // response must exist first
            _resp = NewClient(_respName, PipeDirection.In);
            // Only the response connect is bounded by the timeout, and the request connect waits
            // without one.
            _resp.Connect(timeoutMs);

            // then request
            _req = NewClient(_reqName, PipeDirection.Out);
            _req.Connect();
        }
        /// <summary>
        /// Sends <paramref name="message"/> and returns the server’s response.
        /// Throws TimeoutException if no response in <paramref name="timeoutMs"/>.
        /// </summary>
        public string SendAndReceive(string message, int timeoutMs = 5000)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            // Encodes once so that a string which cannot be encoded fails before anything is sent.
            _ = Encoding.UTF8.GetBytes(message);

            // Serialises callers so one request's reply cannot be read by another.
            lock (_lock)
            {
                EnsureConnected(timeoutMs);

                // Send request
                Io.WriteUtf8(_req!, message, MaxBytes);

                // Read response with a cancellation timeout.
                using var cts = new CancellationTokenSource(timeoutMs);
                // resp is already connected via EnsureConnected
                try
                {
                    return IoAsync.ReadUtf8Async(_resp!, MaxBytes, cts.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    // Drop both pipes so a late reply cannot be read by the next request.
                    try { _resp?.Dispose(); } catch { /* ignore */ }
                    try { _req?.Dispose(); } catch { /* ignore */ }
                    _resp = null;
                    _req = null;
                    // A cancelled read is reported as a timeout; the token starts counting only
                    // after connecting and writing.
                    throw new TimeoutException("Timed out waiting for response.");
                }
            }
        }

        public void Dispose()
        {
            try { _req?.Dispose(); } catch { /* ignore */ }
            try { _resp?.Dispose(); } catch { /* ignore */ }
        }
    }
}
