using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Telreria.Shared
{
    /// <summary>
    /// The server end of TwoPipeClient. Request: server READS; Response: server WRITES.
    /// One client is served at a time; each request is answered by the handler before the next
    /// is read, and when the client leaves the pipes are made again for the next one.
    /// </summary>
    public sealed class TwoPipeServer : IDisposable
    {
        /// <summary>
        /// Caps each request and response at 1 MiB (1,048,576 bytes), as the client does.
        /// </summary>
        private const int MaxBytes = 1_048_576;

        private readonly string _reqName;   // client writes here
        private readonly string _respName;  // client reads here
        private readonly Func<string, PipeClientInfo, string> _handler;
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _loop;

        /// <summary>
        /// Starts listening on background threads and returns at once.
        /// </summary>
        public TwoPipeServer(string _channelName, Func<string, PipeClientInfo, string> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            var _name = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(_channelName);
            _reqName = $"Ipc_{_name}.req";
            _respName = $"Ipc_{_name}.resp";
            _loop = Task.Run(() => ListenAsync(_cts.Token));
        }

        private async Task ListenAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? resp = null;
                NamedPipeServerStream? req = null;
                bool connected = false;
                try
                {
                    resp = WinPipe.CreateServer(_respName, PipeDirection.Out);
                    req = WinPipe.CreateServer(_reqName, PipeDirection.In);

                    // The client connects the response pipe first, then the request pipe.
                    await resp.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    await req.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    connected = true;

                    var client = PipeClientInfo.FromPipe(req);
                    while (!ct.IsCancellationRequested)
                    {
                        string request = await IoAsync.ReadUtf8Async(req, MaxBytes, ct).ConfigureAwait(false);
                        Reply(resp, Handle(request, client));
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (EndOfStreamException)
                {
                    // The client closed its end: listen for the next one.
                }
                catch (IOException) when (connected)
                {
                    // Broken pipe or a frame that can't be read: the exchange can't go on.
                }
                catch (PlatformNotSupportedException)
                {
                    // The pipe access list can only be made on Windows.
                    break;
                }
                catch (Exception)
                {
                    // Could not make or connect the pipes (for example another server holds the
                    // names): try again shortly rather than spin.
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                finally
                {
                    try { req?.Dispose(); } catch { /* ignore */ }
                    try { resp?.Dispose(); } catch { /* ignore */ }
                }
            }
        }

        private string Handle(string request, PipeClientInfo client)
        {
            try
            {
                return _handler(request, client) ?? "";
            }
            catch (Exception)
            {
                return "error";
            }
        }

        private static void Reply(Stream resp, string reply)
        {
            try
            {
                Io.WriteUtf8(resp, reply, MaxBytes);
            }
            catch (ArgumentException)
            {
                // Larger than a frame may be: nothing has been written yet.
                Io.WriteUtf8(resp, "error", MaxBytes);
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { /* ignore */ }
            _cts.Dispose();
        }
    }
}
