using Telreria;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// Which saved sites a browser page gets (TechPasswords/VaultPasswords.GetMatchesBySite,
/// browser.match and browser.matchmultiple), and the hosts the Pipe Activity list shows.
/// </summary>
public class SiteMatchTests
{
    [Theory]
    [InlineData("example.com", "https://example.com/login", true)]
    [InlineData("EXAMPLE.com/", "https://Example.COM/path?x=1", true)]
    [InlineData("https://example.com", "https://www.example.com/", true)]
    [InlineData("example.co.uk", "https://login.example.co.uk/", true)]
    [InlineData("www.example.com", "https://example.com/", false)]
    [InlineData("login.example.com", "https://www.example.com/", false)]
    [InlineData("example.com", "https://example.com.evil.net/", false)]
    [InlineData("example.com", "https://notexample.com/", false)]
    [InlineData("co.uk", "https://example.co.uk/", false)]
    [InlineData("com", "https://example.com/", false)]
    [InlineData("https://router.local:8443", "https://router.local:8443/login", true)]
    [InlineData("router.local:8443", "https://router.local/", false)]
    [InlineData("example.com", "https://example.com:8443/", true)]
    [InlineData("example.com:443", "https://example.com/", true)]
    [InlineData("192.168.1.1", "http://192.168.1.1/admin", true)]
    [InlineData("", "https://example.com/", false)]
    [InlineData("example.com", "about:blank", false)]
    public void Matches(string site, string page, bool expected)
    {
        Assert.Equal(expected, SiteMatch.Matches(site, page));
    }

    [Theory]
    [InlineData("https://example.com/login", true)]
    [InlineData("example.com", true)]
    [InlineData("http://localhost:8080", true)]
    [InlineData("about:blank", false)]
    [InlineData("chrome://extensions", false)]
    [InlineData("file:///C:/x.html", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("mailto:a@example.com", false)]
    [InlineData("   ", false)]
    [InlineData("not a host", false)]
    public void IsMatchableSite(string site, bool expected)
    {
        Assert.Equal(expected, SiteMatch.IsMatchableSite(site));
    }

    [Theory]
    [InlineData("https://login.example.com", "https://www.example.com", true)]
    [InlineData("https://example.com:8443", "http://example.com", true)]
    [InlineData("https://a.example.co.uk", "https://b.example.co.uk", true)]
    [InlineData("https://example.co.uk", "https://other.co.uk", false)]
    [InlineData("https://example.com", "https://example.net", false)]
    [InlineData("http://10.0.0.1", "http://10.0.0.2", false)]
    [InlineData("about:blank", "https://example.com", false)]
    public void SameRegistrableDomain(string first, string second, bool expected)
    {
        Assert.Equal(expected, SiteMatch.SameRegistrableDomain(first, second));
    }

    [Theory]
    [InlineData("https://Shop.Example.com:8443/cart", "shop.example.com", 8443)]
    [InlineData("https://example.com/", "example.com", -1)]
    [InlineData("example.com:8080/login", "example.com", 8080)]
    [InlineData("https://[::1]:5001/", "[::1]", 5001)]
    public void Parse_gives_host_and_written_port(string text, string host, int port)
    {
        var target = SiteMatch.Parse(text);
        Assert.False(target.IsEmpty);
        Assert.Equal(host, target.Host);
        Assert.Equal(port, target.Port);
    }
}
