using System.Diagnostics;
using System.IO.Pipes;
using Telreria;
using Telreria.Shared;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// TechIDClientGet as its users run it: the built program with the arguments they type. Where a
/// job needs the desktop client, the test plays its end of the two pipes, with the same names and
/// framing, in a temp folder of its own (pipes are Unix sockets under TMPDIR here).
/// </summary>
public class TechIDClientGetTests
{
    record Run(int ExitCode, string Out, string Err, string? Request);

    static string Channel => "Ipc_" + ActiveDirectoryUtility.SanitizeForActiveDirectoryName("TechIDClient-" + Environment.UserName);

    static async Task<Run> RunCli(string? reply, params string[] args)
    {
        string tmp = Directory.CreateTempSubdirectory("tidc").FullName;
        try
        {
            Task<string>? server = reply == null ? null : Task.Run(async () =>
            {
                using var resp = new NamedPipeServerStream(Path.Combine(tmp, "CoreFxPipe_" + Channel + ".resp"), PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                using var req = new NamedPipeServerStream(Path.Combine(tmp, "CoreFxPipe_" + Channel + ".req"), PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await resp.WaitForConnectionAsync(cts.Token);
                await req.WaitForConnectionAsync(cts.Token);
                string request = await IoAsync.ReadUtf8Async(req, 1 << 20, cts.Token);
                Io.WriteUtf8(resp, reply, 1 << 20);
                return request;
            });

            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TechIDClientGet.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["TMPDIR"] = tmp + "/";
            using var p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            string? request = server == null ? null : await server.WaitAsync(TimeSpan.FromSeconds(30));
            return new Run(p.ExitCode, await stdout, await stderr, request);
        }
        finally
        {
            Directory.Delete(tmp, true);
        }
    }

    static readonly string Link = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Tech, Guid.Parse("0b5f1c9e-3c1d-4b7a-9d2e-6f1a2b3c4d5e"));

    [Fact]
    public async Task Version_prints_the_version()
    {
        var r = await RunCli(null, "version");
        Assert.Equal(0, r.ExitCode);
        Assert.Equal(Consts.Version, r.Out);
    }

    [Fact]
    public async Task Help_lists_the_commands()
    {
        var r = await RunCli(null, "HELP");
        Assert.Equal(0, r.ExitCode);
        Assert.Contains("elevaterequest.approve ElevateRequestId", r.Out);
        Assert.Contains("{TechIDClientLinkURL} [Piece]", r.Out);
    }

    [Fact]
    public async Task Passphrase_is_sent_and_the_reply_printed()
    {
        var r = await RunCli("Unlocked", "passphrase", "correct horse");
        Assert.Equal("passphrase:correct horse", r.Request);
        Assert.Equal(0, r.ExitCode);
        Assert.Equal("Unlocked" + Environment.NewLine, r.Out);
    }

    [Fact]
    public async Task Lock_is_sent_and_the_reply_printed()
    {
        var r = await RunCli("locking", "lock");
        Assert.Equal("lock", r.Request);
        Assert.Equal("locking" + Environment.NewLine, r.Out);
    }

    [Fact]
    public async Task Elevaterequest_list_prints_the_json()
    {
        var r = await RunCli("[{\"ElevateRequestId\":3}]", "elevaterequest.list");
        Assert.Equal("elevaterequest.list", r.Request);
        Assert.Equal(0, r.ExitCode);
        Assert.Equal("[{\"ElevateRequestId\":3}]", r.Out);
    }

    [Fact]
    public async Task Elevaterequest_approve_sends_the_parsed_id()
    {
        var r = await RunCli("Approved", "elevaterequest.approve", "007");
        Assert.Equal("elevaterequest.approve:7", r.Request);
        Assert.Equal(0, r.ExitCode);
        Assert.Equal("Approved", r.Out);
    }

    [Fact]
    public async Task Elevaterequest_deny_sends_the_id()
    {
        var r = await RunCli("Unknown ID (12)", "elevaterequest.deny", "12");
        Assert.Equal("elevaterequest.deny:12", r.Request);
        Assert.Equal("Unknown ID (12)", r.Out);
    }

    [Fact]
    public async Task Link_prints_the_whole_credential_json()
    {
        const string json = "{\"Name\":\"Router\",\"UserName\":\"admin\",\"Password\":\"p@ss\"}";
        var r = await RunCli(json, Link);
        Assert.Equal("techclientlink.get:" + Link, r.Request);
        Assert.Equal(0, r.ExitCode);
        Assert.Equal(json, r.Out);
    }

    [Fact]
    public async Task Link_with_a_piece_prints_only_that_value()
    {
        var r = await RunCli("{\"UserName\":\"admin\",\"Password\":\"p@ss\"}", Link, "Password");
        Assert.Equal(0, r.ExitCode);
        Assert.Equal("p@ss", r.Out);

        r = await RunCli("{\"UserName\":\"admin\"}", Link, "password");
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("property not found", r.Err);
    }

    [Fact]
    public async Task Missing_argument_and_bad_id_are_usage_errors()
    {
        var r = await RunCli(null, "passphrase");
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("Usage: passphrase", r.Err);

        r = await RunCli(null, "elevaterequest.approve", "seven");
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("Must be an integer", r.Err);
    }

    [Fact]
    public async Task A_string_that_is_not_a_link_is_refused()
    {
        var r = await RunCli(null, "notalink");
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("URI is not a TechIDManagerURI", r.Err);
    }

    [Fact]
    public async Task A_link_with_no_client_running_reports_no_response()
    {
        var r = await RunCli(null, Link);
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("No response from TechIDClient", r.Err);
    }

    [Theory]
    [InlineData("locked", "TechIDClient is locked.")]
    [InlineData("not found", "Credential Not Found")]
    [InlineData("error", "Internal Error")]
    public async Task Link_error_replies_exit_1(string reply, string message)
    {
        var r = await RunCli(reply, Link);
        Assert.Equal(1, r.ExitCode);
        Assert.Contains(message, r.Err);
        Assert.Equal("", r.Out);
    }
}
