using System.Text.Json;
using Telreria.TechClient;
using Telreria.Unencrypted;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// The candidates browser.match and browser.selected send for the accounts on the password tabs
/// (TechPasswords/VaultPasswords.GetMatchesBySite, MainWindow.BrowserSelected).
/// </summary>
[Collection("desktop folder")]
public class BrowserCandidatesTests
{
    static KeysAES NewKeys(string name, string id = "")
    {
        var rsa = new RSA();
        rsa.CreateKey();
        var keys = new KeysAES { IsVault = name != "Tech" };
        keys.AddKey(rsa, name, id);
        return keys;
    }

    [Fact]
    public void A_matching_tech_password_is_offered_by_its_link_without_its_secrets()
    {
        UnencryptedAccount.MainKeys = NewKeys("Tech");
        var guid = Guid.NewGuid();
        var accounts = new List<UnencryptedTechAccount>
        {
            new() { GuidAsGuid = guid, Name = "Mail", Site = "mail.example.com", UserName = "ada", Password = "s3cret!", SecondFactor = "JBSWY3DPEHPK3PXP" },
            new() { GuidAsGuid = Guid.NewGuid(), Name = "Bank", Site = "bank.example.net", UserName = "ada", Password = "other" },
        };

        // As TechPasswordsControl.GetMatchesBySite picks them.
        var candidates = accounts
            .Where(ua => !ua.IsHidden && SiteMatch.Matches(ua.Site, "https://mail.example.com/login"))
            .Select(ua => BrowserCandidates.From(ua)!)
            .ToList();

        var candidate = Assert.Single(candidates);
        Assert.Equal("Mail", candidate.Name);
        Assert.Equal("mail.example.com", candidate.Site);
        Assert.Equal("ada", candidate.UserName);
        Assert.True(candidate.HasPassword);
        Assert.True(candidate.HasOTP);
        Assert.Equal("login", candidate.AccountType);

        // browser.get comes back with this link.
        var query = TechClientURI.ParseQueryFromWhole(candidate.Uri);
        Assert.Equal(TechClientURI.URIGuidTypes.Tech, query["type"]);
        Assert.Equal(guid, Guid.Parse(query["guid"]));

        string sent = JsonSerializer.Serialize(candidate);
        Assert.DoesNotContain("s3cret!", sent);
        Assert.DoesNotContain("JBSWY3DPEHPK3PXP", sent);
    }

    [Fact]
    public void A_vault_password_without_its_key_is_offered_without_values()
    {
        UnencryptedAccount.MainKeys = NewKeys("Tech");
        var vaultKeys = NewKeys("Vault5", "5");
        UnencryptedAccount.VaultKeys = vaultKeys;
        var guid = Guid.NewGuid();
        var account = new UnencryptedVaultAccount { VaultId = 5, VaultName = "Clients", IsShared = true, VaultCredentialGuid = guid, Name = "Router", Site = "10.0.0.1", UserName = "admin", Password = "hunter2" };

        var shared = BrowserCandidates.From(account)!;
        Assert.True(shared.IsShared);
        Assert.True(shared.HasPassword);
        Assert.Equal("Clients", shared.VaultName);
        Assert.Equal(TechClientURI.URIGuidTypes.Vault, TechClientURI.ParseQueryFromWhole(shared.Uri)["type"]);
        Assert.Equal(guid, Guid.Parse(TechClientURI.ParseQueryFromWhole(shared.Uri)["guid"]));

        vaultKeys.ClearKeyRing();
        account.CheckIfVaultPasswordIsShared();
        var unshared = BrowserCandidates.From(account)!;
        Assert.False(unshared.IsShared);
        Assert.False(unshared.HasPassword);
    }

    [Fact]
    public void An_MFA_only_credential_is_an_otp_candidate_and_no_selection_is_none()
    {
        UnencryptedAccount.MainKeys = NewKeys("Tech");
        var account = new UnencryptedTechAccount { GuidAsGuid = Guid.NewGuid(), Name = "Portal MFA", SecondFactor = "JBSWY3DPEHPK3PXP" };

        Assert.Equal("otp", BrowserCandidates.From(account)!.AccountType);
        Assert.Null(BrowserCandidates.From(null));
    }
}
