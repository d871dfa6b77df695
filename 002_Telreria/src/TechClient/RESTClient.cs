using System.Collections.Specialized;
using System.Net.Http;
using System.Runtime.ExceptionServices;

namespace Telreria.TechClient;

/// <summary>
/// HTTP client for the central host. Every header in nvc goes out with every request. A failed
/// call does not throw: it returns "" (null for bytes) and keeps the exception until
/// ClearLastException; ThrowIfLastException rethrows it.
/// </summary>
public class RESTClient
{
    public static Action<string, BasicLogger.LogLevels> LoggingFunction;

    /// <summary>
    /// A host lookup that answers with this address has no host for the guid.
    /// </summary>
    private const string HoneypotAddress = "https://honeypot.meldabex.com";

    public NameValueCollection nvc = new NameValueCollection();

    /// <summary>
    /// Root URL of the host, ending in "/"; null while no host is set.
    /// </summary>
    public string BaseAddress { get; private set; }

    private HttpClient client = new HttpClient();
    private Exception lastException;
    private DateTime lastExceptionTime;
    private string lastExceptionContext = "";

    /// <summary>
    /// No host until Setup.
    /// </summary>
    public RESTClient(bool setupLater)
    {
    }

    public RESTClient(string baseAddress, int timeoutSeconds)
    {
        Setup(baseAddress, timeoutSeconds);
    }

    public void Setup(string address, int timeoutSeconds = 30)
    {
        BaseAddress = string.IsNullOrWhiteSpace(address) ? null : address.Trim().TrimEnd('/') + "/";
        client = new HttpClient() { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
    }

    /// <summary>
    /// Asks the central host which host serves this client guid. A guid that does not parse, an
    /// empty answer, the honeypot answer or a failed call (kept as the last exception) give fallback.
    /// </summary>
    public string GetHostAddress(string clientGuid, string fallback)
    {
        if (!Guid.TryParse(clientGuid, out _)) return fallback;

        var lookup = new RESTClient(Consts.CentralHostAddress, 30);
        lookup.nvc.Add("ClientGuid", clientGuid);
        string address = lookup.Get("/management/host/clientguid").Trim();
        if (lookup.HasLastException())
        {
            lastException = lookup.lastException;
            lastExceptionTime = lookup.lastExceptionTime;
            lastExceptionContext = lookup.lastExceptionContext;
            return fallback;
        }

        if (address == "" || address == HoneypotAddress) return fallback;
        return address;
    }

    public string Get(string path) => Send(HttpMethod.Get, path, null);

    public string Delete(string path) => Send(HttpMethod.Delete, path, null);

    public string Put(string path, HttpContent content) => Send(HttpMethod.Put, path, content);

    public string Post(string path, HttpContent content) => Send(HttpMethod.Post, path, content);

    /// <summary>
    /// Sends content with method (GET without a body, POST with one, when method is null).
    /// </summary>
    public string SendConnected(string path, HttpContent content, object jsonBody, HttpMethod method)
    {
        return Send(method ?? (content == null ? HttpMethod.Get : HttpMethod.Post), path, content);
    }

    public async Task<string> AsyncGet(string path)
    {
        try
        {
            using var response = await client.SendAsync(NewRequest(HttpMethod.Get, path, null));
            if (response.IsSuccessStatusCode) return await response.Content.ReadAsStringAsync();
            Record(StatusException(HttpMethod.Get, path, response), HttpMethod.Get, path, false);
        }
        catch (Exception e)
        {
            Record(e, HttpMethod.Get, path, false);
        }
        return "";
    }

    /// <param name="quiet">true: a failure is kept as the last exception but not logged.</param>
    public byte[] GetBytes(string path, bool quiet)
    {
        using var response = Respond(HttpMethod.Get, path, null, quiet);
        return response?.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }

    public T Deserialize<T>(string json, T defaultValue) => JSON.TryDeserialize(json, defaultValue);

    /// <summary>
    /// Asks the host for its time. With log, an unreachable host is logged and its exception
    /// thrown; without, the answer is only the result.
    /// </summary>
    public bool CheckConnection(bool log = false)
    {
        using var response = Respond(HttpMethod.Get, "/management/time", null, !log);
        if (response != null) return true;
        if (log)
        {
            ThrowIfLastException();
        }
        return false;
    }

    public void ClearLastException()
    {
        lastException = null;
        lastExceptionTime = DateTime.MinValue;
        lastExceptionContext = "";
    }

    public bool HasLastException() => lastException != null;

    /// <param name="context">The method and path of the call that failed.</param>
    public void GetLastException(out Exception exception, out DateTime when, out string context)
    {
        exception = lastException;
        when = lastExceptionTime;
        context = lastExceptionContext;
    }

    public void ThrowIfLastException()
    {
        if (lastException != null) ExceptionDispatchInfo.Capture(lastException).Throw();
    }

    private string Send(HttpMethod method, string path, HttpContent content)
    {
        using var response = Respond(method, path, content, false);
        return response?.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
    }

    /// <summary>
    /// The response when the host answered with success; otherwise null, with the failure kept.
    /// </summary>
    private HttpResponseMessage Respond(HttpMethod method, string path, HttpContent content, bool quiet)
    {
        try
        {
            var response = client.Send(NewRequest(method, path, content));
            if (response.IsSuccessStatusCode) return response;
            Record(StatusException(method, path, response), method, path, quiet);
            response.Dispose();
        }
        catch (Exception e)
        {
            Record(e, method, path, quiet);
        }
        return null;
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path, HttpContent content)
    {
        if (BaseAddress == null) throw new InvalidOperationException("No host address is set.");

        var request = new HttpRequestMessage(method, BaseAddress + path.TrimStart('/')) { Content = content };
        foreach (string name in nvc.AllKeys)
        {
            request.Headers.TryAddWithoutValidation(name, nvc.GetValues(name));
        }
        return request;
    }

    private static HttpRequestException StatusException(HttpMethod method, string path, HttpResponseMessage response)
    {
        // The status name (e.g. "NotFound") is part of the message; callers test for it.
        return new HttpRequestException($"{method} {path} answered {(int)response.StatusCode} {response.StatusCode}: {response.ReasonPhrase}.", null, response.StatusCode);
    }

    private void Record(Exception e, HttpMethod method, string path, bool quiet)
    {
        lastException = e;
        lastExceptionTime = DateTime.Now;
        lastExceptionContext = $"{method} {path}";
        if (!quiet) LoggingFunction?.Invoke($"{lastExceptionContext} failed: {e.Message}", BasicLogger.LogLevels.Debug);
    }
}
