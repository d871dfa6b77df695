using System.Text.Json;
using Telreria;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// The browser.* pipe vocabulary as MainWindow.HandlePipeCommand, BrowserGet, BrowserGenerate
/// and the Pipe Activity list use it.
/// </summary>
public class BrowserBridgeTests
{
    [Theory]
    [InlineData("browser.match", true)]
    [InlineData("browser.matchmultiple", true)]
    [InlineData("browser.selected", true)]
    [InlineData("browser.get", true)]
    [InlineData("browser.generate", true)]
    [InlineData("browser.save", true)]
    [InlineData("browser.other", true)]
    [InlineData("browser.", false)]
    [InlineData("browserx", false)]
    [InlineData("BROWSER.SELECTED", false)]
    [InlineData("techclientlink.get", false)]
    [InlineData("", false)]
    public void IsBrowserCommand(string command, bool expected)
    {
        Assert.Equal(expected, BrowserBridge.Commands.IsBrowserCommand(command));
    }

    [Theory]
    [InlineData(null, "", false)]
    [InlineData("", "", false)]
    [InlineData("username", "username", true)]
    [InlineData("username,password", "username,password", true)]
    [InlineData(" Password, OTP ", "password,otp", true)]
    [InlineData("username password", "username,password", true)]
    [InlineData("otp,otp", "otp", true)]
    [InlineData("username,secret", "username,secret", false)]
    public void What_parse_and_validate(string? what, string parsed, bool valid)
    {
        var whats = BrowserBridge.What.Parse(what);
        Assert.Equal(parsed, string.Join(",", whats));
        Assert.Equal(valid, BrowserBridge.What.AreValid(whats));
    }

    [Theory]
    [InlineData(0, 16)]
    [InlineData(-3, 16)]
    [InlineData(4, 8)]
    [InlineData(20, 20)]
    [InlineData(100000, 128)]
    public void ClampPasswordLength(int requested, int expected)
    {
        Assert.Equal(expected, BrowserBridge.Limits.ClampPasswordLength(requested));
    }

    [Fact]
    public void Bare_statuses_are_told_from_replies()
    {
        Assert.True(BrowserBridge.Status.IsBare("locked"));
        Assert.True(BrowserBridge.Status.IsBare("error"));
        Assert.False(BrowserBridge.Status.IsBare(""));
        Assert.False(BrowserBridge.Status.IsBare(JsonSerializer.Serialize(BrowserReply.Of("locked"))));
        Assert.False(BrowserBridge.Status.IsBare(JsonSerializer.Serialize(BrowserReply.Ok())));
    }
}
