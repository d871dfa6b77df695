using System.Net.Sockets;
using Telreria.TechClient;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// The desktop's host client (TechIDHost over RESTClient) against a host on 127.0.0.1: the
/// signed headers it sends, checked with the project's own RSA, and what it does when the host
/// answers an error or does not answer.
/// </summary>
[Collection("desktop folder")]
public class RESTClientTests : IDisposable
{
    const string ClientGuid = "0b5f1c9e-3c1d-4b7a-9d2e-6f1a2b3c4d5e";
    readonly string savedHostAddress = Consts.TechIDHostAddress;
    readonly KeysAES keys = new();

    public RESTClientTests()
    {
        var rsa = new RSA();
        rsa.CreateKey();
        keys.AddKey(rsa, "Tech");
    }

    public void Dispose() => Consts.TechIDHostAddress = savedHostAddress;

    /// <summary>A host that names itself as the client's host and answers the time.</summary>
    static LocalHost Host(Func<LocalHost.Request, (int, string)> rest)
    {
        LocalHost? host = null;
        host = new LocalHost(r => r.Path switch
        {
            "/management/host/clientguid" => (200, host!.Address),
            "/management/time" => (200, "2024-03-05 14:07:09"),
            _ => rest(r),
        });
        return host;
    }

    static bool SignedBy(LocalHost.Request r, string text)
    {
        // A body-signed request carries the signature twice (content and shared headers).
        string signature = r.Headers["Signature"]!.Split(',')[0].Trim();
        return new RSA { PublicKey = r.Headers["TechPublicKey"]! }.VerifySignature(text, signature);
    }

    [Fact]
    public void Requests_carry_the_client_headers_and_a_signature_the_host_can_check()
    {
        using var host = Host(r => (200, r.Method == "GET" ? "[{\"TechPasswordId\":4,\"Name\":\"Mail\"}]" : "{\"Success\":true,\"Id\":9}"));
        Consts.TechIDHostAddress = host.Address;

        var techIDHost = new TechIDHost(ClientGuid, keys.PublicKey);
        Assert.Equal(host.Address, techIDHost.BaseAddress);
        Assert.Equal(ClientGuid, host.Requests[0].Headers["ClientGuid"]);

        var list = techIDHost.GetTechPasswordList(keys.PublicKey, keys.RSAWrapper);
        Assert.Equal("Mail", Assert.Single(list).Name);
        var get = host.Requests.Single(r => r.Path == "/tech/techpassword");
        Assert.Equal(ClientGuid.ToUpper(), get.Headers["ClientGuid"]);
        Assert.Equal(keys.PublicKey, get.Headers["TechPublicKey"]);
        Assert.Equal(Consts.Version, get.Headers["TechClientVersion"]);
        Assert.True(SignedBy(get, get.Headers["Time"] + " *** /tech/techpassword"));
        Assert.False(SignedBy(get, get.Headers["Time"] + " *** /tech/vault/listall"));

        var posted = techIDHost.tech.PostTechPassword(new RESTData.TechPassword { TechPasswordId = 0, Name = "New" }, keys.RSAWrapper);
        Assert.True(posted.Success);
        var put = host.Requests.Single(r => r.Method == "PUT");
        Assert.Equal("/tech/techpassword/0", put.Path);
        Assert.Contains("\"Name\":\"New\"", put.Body);
        Assert.True(SignedBy(put, put.Body));
        Assert.False(techIDHost.HasLastException());
    }

    [Fact]
    public void An_error_answer_is_kept_as_the_last_exception_with_its_status_name()
    {
        using var host = Host(r => (404, "no such password"));
        Consts.TechIDHostAddress = host.Address;
        var techIDHost = new TechIDHost(ClientGuid, keys.PublicKey);

        // As TechPasswordsControl.PostCredential: clear, post, then look at the last exception.
        techIDHost.ClearLastException();
        var result = techIDHost.tech.PostTechPassword(new RESTData.TechPassword { TechPasswordId = 5 }, keys.RSAWrapper);

        Assert.False(result.Success);
        Assert.True(techIDHost.HasLastException());
        techIDHost.GetLastException(out var exception, out _, out string context);
        Assert.Contains("NotFound", exception.Message);
        Assert.Equal("PUT /tech/techpassword/5", context);
        Assert.Contains("NotFound", Assert.ThrowsAny<Exception>(techIDHost.ThrowIfLastException).Message);
    }

    [Fact]
    public void A_host_that_is_not_there_leaves_no_address_and_a_last_exception()
    {
        Consts.TechIDHostAddress = $"http://127.0.0.1:{LocalHost.FreePort()}/";

        // MainWindow.CreateCentralHost, then its check before registering.
        var techIDHost = new TechIDHost(ClientGuid, keys.PublicKey);
        Assert.True(techIDHost.HasLastException());
        Assert.Null(techIDHost.BaseAddress);

        techIDHost.Setup(Consts.TechIDHostAddress, 30);
        Assert.False(techIDHost.CheckConnection(false));
        Assert.ThrowsAny<Exception>(() => techIDHost.CheckConnection(true));
        Assert.Empty(techIDHost.GetTechPasswordList(keys.PublicKey, keys.RSAWrapper));
        Assert.True(techIDHost.HasLastException());
    }

    [Fact]
    public void A_host_that_never_answers_times_out_into_the_last_exception()
    {
        var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var client = new RESTClient($"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/", 1);
            Assert.Equal("", client.Get("/management/time"));
            Assert.True(client.HasLastException());
        }
        finally
        {
            silent.Stop();
        }
    }
}
