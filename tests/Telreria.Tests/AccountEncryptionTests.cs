using Telreria.TechClient;
using Telreria.Unencrypted;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// An account's secret fields, encrypted and decrypted with the keys the desktop hands the rows
/// (UnencryptedAccount.MainKeys / VaultKeys).
/// </summary>
[Collection("desktop folder")]
public class AccountEncryptionTests
{
    static KeysAES TechKeys()
    {
        var rsa = new RSA();
        rsa.CreateKey();
        var keys = new KeysAES();
        keys.AddKey(rsa, "Tech");
        return keys;
    }

    [Fact]
    public void A_user_password_is_encrypted_with_the_tech_keys_and_read_back_from_the_host_copy()
    {
        var keys = TechKeys();
        UnencryptedAccount.MainKeys = keys;
        var account = new UnencryptedTechAccount { TechPasswordId = 7, Name = "Mail", UserName = "ada", Password = "s3cret!", SecondFactor = "JBSWY3DPEHPK3PXP", Note = "desk drawer" };

        Assert.NotEqual("s3cret!", account.EncryptedPassword);
        Assert.Equal("s3cret!", keys.DecryptS(account.EncryptedPassword));

        // What the host stores and sends back.
        RESTData.TechPassword stored = account.ToRESTDataTechPassword();
        var fromHost = new UnencryptedTechAccount(stored);
        Assert.Equal(["ada", "s3cret!"], fromHost.GetCredential(Consts.GetWhat.Both));
        Assert.Equal("desk drawer", fromHost.Note);
        Assert.Equal(6, fromHost.OTPCode.Length);

        // Another tech's keys read nothing.
        UnencryptedAccount.MainKeys = TechKeys();
        Assert.Equal("", new UnencryptedTechAccount(stored).Password);
    }

    [Fact]
    public void A_vault_password_is_readable_only_while_its_vault_key_is_held()
    {
        UnencryptedAccount.MainKeys = TechKeys();
        var vaultKey = new RSA();
        vaultKey.CreateKey();
        var vaultKeys = new KeysAES { IsVault = true };
        vaultKeys.AddKey(vaultKey, "Vault3", "3");
        UnencryptedAccount.VaultKeys = vaultKeys;

        var account = new UnencryptedVaultAccount { VaultId = 3, VaultPasswordId = 11, IsShared = true, Name = "Router", UserName = "admin", Password = "hunter2" };
        RESTData.VaultPassword stored = account.ToRESTDataVaultPassword();
        stored.VaultId = 3; // the host sends the vault id with the password
        var fromHost = new UnencryptedVaultAccount(stored);
        Assert.True(fromHost.IsShared);
        Assert.Equal("hunter2", fromHost.Password);
        Assert.Equal("admin", fromHost.GetUpdatedSearchHashAndUserName(vaultKeys).Item2);

        vaultKeys.ClearKeyRing();
        fromHost.CheckIfVaultPasswordIsShared();
        Assert.False(fromHost.IsShared);
        Assert.Equal("", fromHost.Password);
        Assert.Equal("", fromHost.GetUpdatedSearchHashAndUserName(vaultKeys).Item2);
    }
}
