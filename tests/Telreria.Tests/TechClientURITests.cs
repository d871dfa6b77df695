using Telreria;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// Item links as "Copy Link" and BrowserCandidate.Uri make them (GenerateTCURI), read back the
/// way browser.get, techclientlink.get and a passed link read them, with the what= list the
/// browser host adds.
/// </summary>
public class TechClientURITests
{
    static readonly Guid ItemGuid = Guid.Parse("6f1a2b3c-4d5e-4b7a-9d2e-0b5f1c9e3c1d");

    [Fact]
    public void A_copied_link_with_a_what_list_reads_back()
    {
        string link = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Vault, ItemGuid) + "&what=username,password";

        Assert.True(TechClientURI.IsTechIDManagerURI(link));
        Assert.True(TechClientURI.IsForTechClient(link));
        var query = TechClientURI.ParseQueryFromWhole(link);
        Assert.Equal(TechClientURI.URIGuidTypes.Vault, query["type"]);
        Assert.Equal(ItemGuid, Guid.Parse(query["guid"]));
        var whats = BrowserBridge.What.Parse(query["what"]);
        Assert.Equal(["username", "password"], whats);
        Assert.True(BrowserBridge.What.AreValid(whats));
    }

    [Fact]
    public void An_encoded_what_list_reads_back()
    {
        string link = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Tech, ItemGuid) + "&what=" + Uri.EscapeDataString("otp, username") + "+password";
        var whats = BrowserBridge.What.Parse(TechClientURI.ParseQueryFromWhole(link)["what"]);
        Assert.Equal(["otp", "username", "password"], whats);
    }

    [Theory]
    [InlineData("techidmanager://techclient?tab=settings", true, true)]
    [InlineData("TECHIDMANAGER://TechClient/?tab=agent", true, true)]
    [InlineData("techidmanager://othertool?tab=settings", true, false)]
    [InlineData("https://example.com/?type=tech&guid=6f1a2b3c-4d5e-4b7a-9d2e-0b5f1c9e3c1d", false, false)]
    [InlineData("", false, false)]
    public void Tab_and_foreign_links(string link, bool isProductLink, bool isForTechClient)
    {
        Assert.Equal(isProductLink, TechClientURI.IsTechIDManagerURI(link));
        Assert.Equal(isForTechClient, TechClientURI.IsForTechClient(link));
        if (isForTechClient) { Assert.True(TechClientURI.ParseQueryFromWhole(link).ContainsKey("tab")); }
    }
}
