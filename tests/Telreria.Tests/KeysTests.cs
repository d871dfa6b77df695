using OtpNet;
using Telreria.TechClient;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// The tech's keys as the desktop creates, saves, unlocks, exports, imports and upgrades them.
/// </summary>
[Collection("desktop folder")]
public class KeysTests
{
    const string PassPhrase = "correct horse battery";
    static readonly string ClientGuid = "6f1a2b3c-4d5e-4b7a-9d2e-0b5f1c9e3c1d";

    public KeysTests() => TestHome.Clean();

    static RSA NewRSA()
    {
        var rsa = new RSA();
        rsa.CreateKey();
        return rsa;
    }

    /// <summary>New keys as the setup wizard saves them (MainWindow.RunSetupWizard).</summary>
    static KeysAES SaveNewKeys(RSA rsa, string? totpSecret = null, string? removalCode = null)
    {
        var keys = new KeysAES
        {
            PP = PassPhrase,
            FirstName = "Ada",
            LastName = "Lovelace",
            TechName = "ada",
            Email = "ada@example.test",
            Phone = "",
            ClientGuid = ClientGuid,
        };
        keys.AddKey(rsa, "Tech");
        Assert.True(keys.SavePP(false, totpSecret, removalCode));
        Assert.True(keys.Save(false));
        return keys;
    }

    [Fact]
    public void New_keys_are_saved_and_unlocked_with_the_passphrase_only()
    {
        var rsa = NewRSA();
        SaveNewKeys(rsa);

        Assert.False(new KeysAES().TryLogin(new AuthResult { Password = "wrong passphrase" }));

        var unlocked = new KeysAES();
        Assert.True(unlocked.TryLogin(new AuthResult { Password = PassPhrase }));
        Assert.Equal(rsa.PrivateKey, unlocked.PrivateKey);
        Assert.Equal(ClientGuid, unlocked.ClientGuid);
        Assert.False(unlocked.PPHasTOTP(PassPhrase));
    }

    [Fact]
    public void Keys_with_a_TOTP_secret_unlock_only_with_a_current_code_or_the_removal_code()
    {
        string secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        SaveNewKeys(NewRSA(), secret, "REMOVE-ME");
        string code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

        Assert.True(new KeysAES().PPHasTOTP(PassPhrase));
        Assert.False(KeysAES.CheckAuth(PassPhrase, ""));
        Assert.False(KeysAES.CheckAuth(PassPhrase, code == "000000" ? "111111" : "000000"));
        Assert.False(KeysAES.CheckAuth("wrong passphrase", code));
        Assert.True(KeysAES.CheckAuth(PassPhrase, code));
        Assert.True(KeysAES.CheckAuth(PassPhrase, "REMOVE-ME"));
    }

    [Fact]
    public void Exported_keys_are_imported_with_the_export_password_only()
    {
        var rsa = NewRSA();
        var keys = SaveNewKeys(rsa);
        string exported = Path.Combine(TestHome.Root, "TechClientExport.txt");
        keys.Export(exported, "export password");
        TestHome.Clean();

        string? alert = null;
        KeysAES.AlertUser = msg => alert = msg;
        try
        {
            Assert.False(new KeysAES().Import(exported, "not the export password", true));
            Assert.Contains("Importing AES keys failed", alert);

            var imported = new KeysAES();
            Assert.True(imported.Import(exported, "export password", true));
            Assert.Equal(rsa.PrivateKey, imported.PrivateKey);
            Assert.Equal("ada", imported.TechName);
        }
        finally
        {
            KeysAES.AlertUser = msg => { };
        }
    }

    [Fact]
    public void Keys_that_fail_verification_are_neither_saved_nor_imported()
    {
        var keys = new KeysAES { PP = PassPhrase, FirstName = "Ada", LastName = "Lovelace", TechName = "ada", ClientGuid = "not a guid" };
        keys.AddKey(NewRSA(), "Tech");
        Assert.False(keys.SavePP(false));
        Assert.False(File.Exists(Consts.AESPath));

        string exported = Path.Combine(TestHome.Root, "TechClientExport.txt");
        keys.Export(exported, "export password");
        Assert.False(new KeysAES().Import(exported, "export password", true));
        Assert.False(File.Exists(Consts.AESPath));
    }

    [Fact]
    public void Legacy_3DES_exports_are_imported_with_their_password()
    {
        var rsa = NewRSA();
        // A legacy export from a key ring that held no keys beside the tech's own: name and value
        // lines, 3DES-encrypted with the export password. Blank
        // lines are skipped on import; they make the cipher text an odd number of 8-byte blocks,
        // which the AES attempt always refuses before the legacy one runs.
        string lines = string.Join("\n", "ClientGuid", ClientGuid, "TechName", "ada", "FirstName", "Ada", "LastName", "Lovelace", "Email", "ada@example.test", "KeyStore", "[]", "PrivateKey", rsa.PrivateKey, "PublicKey", rsa.PublicKey);
        while (System.Text.Encoding.UTF8.GetByteCount(lines) / 8 % 2 != 0)
            lines += "\n";
        string exported = Path.Combine(TestHome.Root, "TechClientExport.txt");
        File.WriteAllText(exported, CryptoEngineTripleDES.Encrypt(lines, "export password"));

        var imported = new KeysAES();
        Assert.True(imported.Import(exported, "export password", true));
        Assert.Equal(rsa.PrivateKey, imported.PrivateKey);
        Assert.Equal("ada", imported.TechName);
    }

    [Fact]
    public void Legacy_keys_with_a_TOTP_secret_and_no_removal_code_refuse_an_empty_code()
    {
        string secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        var legacy = new KeysPPDES { PP = PassPhrase, ClientGuid = ClientGuid, TechName = "ada", FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.test", KeyStore = new() };
        legacy.AddKey(NewRSA(), "Tech", "", false);
        Assert.True(legacy.SavePP(false, secret, ""));
        Assert.True(legacy.Save(false));

        Assert.False(new KeysAES().TryLogin(new AuthResult { Password = PassPhrase, SecondFactorCode = "" }));
        Assert.True(KeysPPDES.CheckForTripleDESVersion());
    }

    [Fact]
    public void Legacy_3DES_key_files_are_upgraded_on_the_first_unlock()
    {
        var rsa = NewRSA();
        string secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        // The legacy files, written by the legacy store itself.
        var legacy = new KeysPPDES { PP = PassPhrase, ClientGuid = ClientGuid, TechName = "ada", FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.test", KeyStore = new() };
        legacy.AddKey(rsa, "Tech", "", false);
        Assert.True(legacy.SavePP(false, secret, "REMOVE-ME"));
        Assert.True(legacy.Save(false));
        Assert.False(File.Exists(Consts.AESPath));

        Assert.True(new KeysAES().NeedsUpgrade);
        Assert.False(new KeysAES().TryLogin(new AuthResult { Password = "wrong passphrase", SecondFactorCode = "REMOVE-ME" }));
        Assert.True(KeysPPDES.CheckForTripleDESVersion());

        string code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
        var keys = new KeysAES();
        Assert.True(keys.TryLogin(new AuthResult { Password = PassPhrase, SecondFactorCode = code }));

        Assert.False(keys.NeedsUpgrade);
        Assert.True(File.Exists(Consts.AESPath));
        Assert.False(KeysPPDES.CheckForTripleDESVersion());
        Assert.Equal(rsa.PrivateKey, keys.PrivateKey);
        Assert.Equal(secret, keys.TOTPSecret);

        var reopened = new KeysAES();
        Assert.False(reopened.NeedsUpgrade);
        Assert.True(reopened.TryLogin(new AuthResult { Password = PassPhrase, SecondFactorCode = code }));
        Assert.Equal(ClientGuid, reopened.ClientGuid);
    }
}
