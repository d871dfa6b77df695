namespace Telreria.Unencrypted;

/// <summary>
/// A server account, based on the RESTData class. This usually has only one
/// username / password pair, but does optionally have a description, site, and name.
/// </summary>
public class UnencryptedVaultAccount : UnencryptedAccount
{
    public int VaultId { get; set; }
    public string VaultKeyName { get { return $"Vault{VaultId}"; } }
    public string VaultKeyId { get { return $"{VaultId}"; } }
    public bool IsShared { get; set; }
    /// <summary>
    /// With no shared vault key, decryption returns an empty string instead of failing.
    /// </summary>
    protected override string TryDecrypt(string value)
    {
        if (!IsShared)
        {
            return "";
        }

        return VaultKeys.TryDecryptS(value, VaultKeyName, VaultKeyId, "Error Decrypting");
    }
    protected override string TryEncrypt(string value)
    {
        // Encrypting without the vault key alerts the user, if anyone is listening, and returns an
        // empty string.
        if (IsShared)
        {
            return VaultKeys.EncryptS(value, VaultKeyName, VaultKeyId);
        }

        AlertUser?.Invoke($"Can't encrypt with Vault {VaultId}; the key for that vault is not shared.");
        return "";
    }

    public Guid VaultCredentialGuid { get; set; }
    public Guid VaultPasswordGuid { get => VaultCredentialGuid; set => VaultCredentialGuid = value; }
    public int VaultPasswordId { get; set; }
    public override int Id => VaultPasswordId;

    public string VaultName { get; set; } = "";


    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Site { get; set; } = "";
    private bool? isSiteURI;
    public bool IsSiteURI
    {
        get
        {
            if (!isSiteURI.HasValue)
            {
                isSiteURI = IsURIValid(Site);
            }
            return isSiteURI.Value;
        }
        set => isSiteURI = value;
    }
    public string AccountLeaf { get; set; } = "";

    // -------------------------------------------------------------------------
    /// <summary>
    /// default constructor needed for deserialization
    /// </summary>
    public UnencryptedVaultAccount() { }
    public UnencryptedVaultAccount(UnencryptedVaultAccount src)
    {
        VaultId = src.VaultId;
        EncryptedUserName = src.EncryptedUserName;
        EncryptedPassword = src.EncryptedPassword;
        EncryptedSecondFactor = src.EncryptedSecondFactor;
        EncryptedNote = src.EncryptedNote;
        Name = src.Name;
        Site = src.Site;
        Description = src.Description;
        LastChanged = src.LastChanged;
        VaultPasswordId = src.VaultPasswordId;
        AccountLeaf = src.AccountLeaf;
        IsShared = src.IsShared;
        VaultCredentialGuid = src.VaultCredentialGuid;
        VaultName = src.VaultName;
    }
    public void UpdateData(RESTData.VaultPassword ai)
    {
        LastChanged = ai.CreatedDateTime.ToLocalTime();
        EncryptedUserName = ai.EncryptedUserName;
        EncryptedPassword = ai.EncryptedPassword;
        EncryptedSecondFactor = ai.EncryptedSecondFactor;
        EncryptedNote = ai.EncryptedNote;
        VaultCredentialGuid = ai.VaultPasswordGuid;

        AccountLeaf = ai.AccountLeaf;
        Name = ai.Name;
        Description = ai.Description;
        Site = ai.Site;
        VaultId = ai.VaultId;
        VaultName = ai.VaultName;



        // IsShared depends on whether a key for this vault is held locally when the data arrives,
        // so VaultId has to be set before this check.
        if (VaultKeys.HasKey(VaultKeyName, VaultKeyId))
        {
            IsShared = true;
        }
        else
        {
            IsShared = false;
        }

    }
    /// <summary>
    /// UpdateData, then the cached user name is dropped, the row is no longer dirty and its
    /// search hash is rebuilt.
    /// </summary>
    public void UpdateFromRest(RESTData.VaultPassword ai)
    {
        UpdateData(ai);
        OverrideSetUserName(null);
        IsDirty = false;
        UpdateSearchHash();
    }
    /// <summary>
    /// Shared when the vault keys hold this vault's key now.
    /// </summary>
    public void CheckIfVaultPasswordIsShared()
    {
        IsShared = VaultKeys.HasKey(VaultKeyName, VaultKeyId);
    }
    /// <summary>
    /// A new search hash and the user name decrypted with the given vault keys ("" when they
    /// hold no key for this vault), without changing the row.
    /// </summary>
    public (List<string>, string) GetUpdatedSearchHashAndUserName(Telreria.TechClient.KeysAES vaultKeys)
    {
        return (GetUpdatedSearchHash(),
            vaultKeys.HasKey(VaultKeyName, VaultKeyId) ? vaultKeys.TryDecryptS(EncryptedUserName, VaultKeyName, VaultKeyId, "") : "");
    }
    public UnencryptedVaultAccount(RESTData.VaultPassword ai)
    {
        VaultPasswordId = ai.VaultPasswordId;
        UpdateData(ai);
    }
    /// <summary>
    /// The stored ciphertext is passed through as it is. VaultId and VaultPasswordGuid are not set
    /// on the result.
    /// </summary>
    public RESTData.VaultPassword ToRESTDataVaultPassword()
    {
        var result = new RESTData.VaultPassword
        {
            CreatedDateTime = LastChanged.ToUniversalTime(),
            Description = Description,
            Name = Name,
            EncryptedPassword = EncryptedPassword,
            EncryptedUserName = EncryptedUserName,
            EncryptedSecondFactor = EncryptedSecondFactor,
            EncryptedNote = EncryptedNote,
            Site = Site,
            AccountLeaf = AccountLeaf,
            VaultPasswordId = VaultPasswordId,
        };
        return result;
    }
    public static IEnumerable<UnencryptedVaultAccount> FromRestData(IEnumerable<RESTData.VaultPassword> eads)
    {
        return eads.Select(ead => new UnencryptedVaultAccount(ead));
    }
    public override string[] GetCredential(Consts.GetWhat getWhat)
    {
        string[] t;
        switch (getWhat)
        {
            case Consts.GetWhat.UserName:
                t = [UserName, string.Empty];
                break;
            case Consts.GetWhat.Password:
                t = [string.Empty, Password];
                break;
            case Consts.GetWhat.Both:
                t = [UserName, Password];
                break;
            case Consts.GetWhat.OTP:
                t = [OTPCode, string.Empty];
                break;
            default:
                throw new Exception("Called GetCredential with no credentialType.");
        }

        return t;
    }
    public override void UpdateSearchHash()
    {
        SearchHash = GetUpdatedSearchHash();
    }
    public List<string> GetUpdatedSearchHash()
    {
        var parts = new List<string>
        {
            Name,
            Site,
            Description
        }.Where(part => part != string.Empty && part != null);
        return parts.Select(part => part.Trim().ToLower()).ToList();
    }
    /// <summary>
    /// Vault passwords add no GUID search terms.
    /// </summary>
    public override void UpdateSearchHashGuids()
    {
    }
    public override string AccountTypeString() { return "Vault"; }

    public override string CSVHeader => "Name,Site,Description,AccountLeaf,UserName,Password,SecondFactor,Note";
    public override List<string> GetCSVUnescaped()
    {
        return [Name, Site, Description, AccountLeaf, UserName, Password, SecondFactor, Note];
    }
    /// <returns>True if the usage post was authenticated by the server.</returns>
    public override bool PostUsage(string usageType)
    {
        return
            CentralHost.tech.PostVaultPasswordUsageSigned(
                VaultPasswordId,
                usageType,
                MainKeys.RSAWrapper);
    }

} // end UnencryptedVaultAccount class






#if !TELRERIA_DESKTOP
// The desktop builds 002's Telreria.Unencrypted.VaultData (002_Telreria/src/Unencrypted/UnencryptedAccounts.cs),
// which holds these members too.
public class VaultData
{
    public RESTData.Vault Vault { get; set; }
    public string EncryptedPrivateKey { get { return Vault?.EncryptedPrivateKey; } }
    public bool IsKeyDecryptable;
    /// <summary>
    /// A vault counts as shared when it carries an encrypted private key; a null Vault gives false.
    /// </summary>
    public bool IsShared { get { return !string.IsNullOrEmpty(Vault?.EncryptedPrivateKey); } }
    public string SelectionDescription { get { if (Vault == null) { return ""; } return Vault.Name + " (" + (Vault.Description == null ? "Description Empty" : Vault.Description) + ")"; } }
    /// <summary>
    /// Decryptable means the key decrypts with the tech "Tech" key without throwing. An empty or
    /// null key gives false.
    /// </summary>
    public static bool TestDecryptable(Telreria.TechClient.KeysAES techKeys, string EncryptedPrivateKey)
    {
        if (string.IsNullOrEmpty(EncryptedPrivateKey))
        {
            return false;
        }

        try
        {
            techKeys.DecryptS(EncryptedPrivateKey, "Tech", "");
            return true;
        }
        catch (Exception)
        {
            return false;
        }

    }
} // end VaultData class
#endif
