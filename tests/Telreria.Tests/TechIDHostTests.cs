using CentralHostStub;
using Microsoft.AspNetCore.Builder;
using Telreria;
using Telreria.TechClient;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// TechIDHost, the desktop's REST client, as the desktop uses it (a tech RSA key, signed calls),
/// against the central host stand-in started in-process on a free 127.0.0.1 port. The host
/// address is found the desktop's way: Consts.CentralHostAddress answers with the stand-in's own
/// base address, so these tests share the collection of the others that set it.
/// </summary>
[Collection("desktop folder")]
public class TechIDHostTests : IDisposable
{
    readonly string savedHostAddress = Consts.CentralHostAddress;

    public void Dispose() => Consts.CentralHostAddress = savedHostAddress;

    const string ElevateSeed = """
        {
          "ElevateRequests": [
            { "ElevateRequestId": 7, "Reason": "install printer driver", "ExePath": "C:\\Temp\\setup.exe", "UserName": "jdoe", "MachineName": "WS-07", "Status": "pending", "Domain": { "DomainId": 3, "Name": "ACME" } },
            { "ElevateRequestId": 8, "Reason": "update", "UserName": "asmith", "MachineName": "WS-08", "Status": "pending" }
          ]
        }
        """;

    /// <summary>The stand-in, and a host client made as the desktop makes it, for a new tech key.</summary>
    static async Task<(WebApplication Host, TechIDHost Client, RSA Rsa, SimpleRSAWrapper Keys)> Connect(string? seed = null)
    {
        var host = await CentralHostStandIn.StartAsync("http://127.0.0.1:0", seed);
        Consts.CentralHostAddress = host.Urls.First() + "/";
        var rsa = new RSA();
        rsa.CreateKey();
        var keys = new KeysAES();
        keys.AddKey(rsa, "Tech");
        var client = new TechIDHost(Guid.NewGuid().ToString(), keys.PublicKey);
        Assert.Equal(host.Urls.First() + "/", client.BaseAddress);
        return (host, client, rsa, keys.RSAWrapper);
    }

    [Fact]
    public async Task Tech_password_is_saved_listed_and_deleted()
    {
        var (host, client, rsa, keys) = await Connect();
        await using var _ = host;

        var saved = client.tech.PostTechPassword(new RESTData.TechPassword { Name = "router", Site = "https://router.local", EncryptedPassword = rsa.EncryptS("s3cret!"), CreatedDateTime = DateTime.Now }, keys);
        Assert.True(saved.Success, saved.Message);
        Assert.NotEqual(0, saved.Id);

        var listed = Assert.Single(client.GetTechPasswordList(rsa.PublicKey, keys));
        Assert.Equal(saved.Id, listed.TechPasswordId);
        Assert.Equal("router", listed.Name);
        Assert.Equal("s3cret!", rsa.DecryptS(listed.EncryptedPassword));

        var deleted = client.tech.DeleteTechPassword(saved.Id, keys);
        Assert.True(deleted.Success, deleted.Message);
        Assert.Empty(client.GetTechPasswordList(rsa.PublicKey, keys));
        Assert.False(client.HasLastException());
    }

    /// <summary>
    /// The calls behind the pipe's elevaterequest.list and .approve (deny is the same reply with
    /// another status): list the pending requests, set the status of one, post it back.
    /// </summary>
    [Fact]
    public async Task Elevate_request_is_listed_and_approved()
    {
        var (host, client, _, keys) = await Connect(ElevateSeed);
        await using var _h = host;

        var pending = client.elevate.GetRequestList(keys);
        Assert.Equal(new[] { 7, 8 }, pending.Select(r => r.ElevateRequestId));
        var request = pending[0];
        Assert.Equal("install printer driver", request.Reason);
        Assert.Equal("ACME", request.Domain.Name);

        request.Status = Consts.ElevateRequestStatus.approved;
        var reply = client.elevate.PostRequestReply(keys, request);
        Assert.True(reply.Success, reply.Message);

        Assert.Equal(new[] { 8 }, client.elevate.GetRequestList(keys).Select(r => r.ElevateRequestId));
        Assert.False(client.HasLastException());
    }
}
