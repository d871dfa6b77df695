/*
 * Models a managed server account as the client holds it: ciphertext plus domain, machine, agent
 * and type details, copied from a REST AccountInfo or from another instance. Both UpdateData
 * overloads refresh the content fields and drop the cached normalized user name, while DomainId
 * and IsHidden are set only by the constructors. User names come in layers: NormalizedUserName
 * prefixes local-machine accounts with the machine name, and the stripping helper removes that
 * prefix or an @ suffix. The SAM and UPN forms rebuild a name from the stripped one. Read-only
 * properties turn AccountType and Status into labels and overlay flags.
 */
using Telreria.Unencrypted;

namespace Telreria.Unencrypted;

/// <summary>
/// A server account, closely moddeled after the RESTData AccountInfo class.
/// </summary>
public class UnencryptedManagedAccount : UnencryptedAccount
{
    public int DomainId { get; set; }
    /// <summary>
    /// Generic code keyed on Id finds managed accounts by their DomainId.
    /// </summary>
    public override int Id => DomainId;
    public System.Guid AgentGuid { get; set; }
    public string DomainName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string RmmName { get; set; } = string.Empty;
    public string AccountType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string AgentType { get; set; } = string.Empty;
    public bool ForcePasswordRotationRequest { get; set; }
    public bool CanForcePasswordRotationRequest { get; set; }

    public string AccountLeaf { get; set; } = string.Empty;
    /// <summary>
    /// Search terms are the trimmed, lowercased, non-empty DomainName, FriendlyName, MachineName
    /// and RmmName, in that order.
    /// </summary>
    public override void UpdateSearchHash()
    {
        var parts = new List<string>
        {
            DomainName,
            FriendlyName,
            MachineName,
            RmmName
        }.Where(part => part != string.Empty && part != null);
        SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();

    }
    public override void UpdateSearchHashGuids()
    {
        // The agent GUID is the only GUID search term; an unset AgentGuid is stored as the string
        // of Guid.Empty.
        SearchHashGuids = [AgentGuid.ToString()];
    }
    /// <summary>
    /// Computed on first read and then cached; UpdateData clears the cache, so a refresh that
    /// changes UserName, AccountType or MachineName is reflected here.
    /// </summary>
    private string normalizedUserName;
    public string NormalizedUserName
    {
        get
        {
            if (normalizedUserName == null)
            {
                normalizedUserName = NormalizeAccountInfoUsername(UserName, AccountType, MachineName);
            }
            return normalizedUserName;
        }
    }
    /// <summary>
    /// Each result has two slots, user name then password, with an empty string in the slot not
    /// asked for. The OTP code goes in the user slot. Both and UserName use NormalizedUserName, the
    /// NoDomain, UPN and SAM forms are derived from it, and any GetWhat value not listed throws.
    /// </summary>
    public override string[] GetCredential(Consts.GetWhat getWhat)
    {
        string[] t;
        switch (getWhat)
        {
            case Consts.GetWhat.Both:
                t = [NormalizedUserName, Password];
                break;
            case Consts.GetWhat.BothNoDomain:
                t = [StripDomainFromUsername(), Password];
                break;
            case Consts.GetWhat.BothUPN:
                t = [GetUPNUsername(), Password];
                break;
            case Consts.GetWhat.BothSAM:
                t = [GetSAMUsername(), Password];
                break;
            case Consts.GetWhat.UserName:
                t = [NormalizedUserName, string.Empty];
                break;
            case Consts.GetWhat.UserNameUPN:
                t = [GetUPNUsername(), string.Empty];
                break;
            case Consts.GetWhat.UserNameSAM:
                t = [GetSAMUsername(), string.Empty];
                break;
            case Consts.GetWhat.UserNameNoDomain:
                t = [StripDomainFromUsername(), string.Empty];
                break;
            case Consts.GetWhat.Password:
                t = [string.Empty, Password];
                break;
            case Consts.GetWhat.OTP:
                t = [OTPCode, string.Empty];
                break;
            default:
                throw new Exception("Called GetCredential with no credentialType.");
        }
        return t;
    }
    /// <summary>
    /// Cache behind TypeImage, filled by the first read that yields a non-empty image.
    /// </summary>
    string typeImage = "";

    public bool IsChanged;

    // -------------------------------------------------------------------------
    /// <summary>
    /// default constructor needed for deserialization
    /// </summary>
    public UnencryptedManagedAccount()
    {
    }

    /// <summary>
    /// Identity fields are copied here, then every content field goes through UpdateData.
    /// </summary>
    public UnencryptedManagedAccount(UnencryptedManagedAccount src)
    {
        DomainId = src.DomainId;
        IsHidden = src.IsHidden;
        UpdateData(src);
    }
    /// <summary>
    /// DomainId and IsHidden are not touched here; only the constructors set them, so a refresh
    /// cannot change which account this is.
    /// </summary>
    public void UpdateData(UnencryptedManagedAccount src)
    {
        normalizedUserName = null;
        LastChanged = src.LastChanged;

        EncryptedUserName = src.EncryptedUserName;
        EncryptedPassword = src.EncryptedPassword;
        EncryptedSecondFactor = src.EncryptedSecondFactor;
        AccountLeaf = src.AccountLeaf;

        DomainName = src.DomainName;
        MachineName = src.MachineName;
        FriendlyName = src.FriendlyName;
        RmmName = src.RmmName;

        AccountType = src.AccountType;
        Status = src.Status;
        AgentType = src.AgentType;
        AgentGuid = src.AgentGuid;
        ForcePasswordRotationRequest = src.ForcePasswordRotationRequest;
        CanForcePasswordRotationRequest = src.CanForcePasswordRotationRequest;
    }
    /// <summary>
    /// Same as the copy overload, except LastChanged is the server's creation time converted to
    /// local time and AgentGuid comes from DomainGuid.
    /// </summary>
    public void UpdateData(RESTData.AccountInfo src)
    {
        normalizedUserName = null;
        LastChanged = src.CreatedDateTime.ToLocalTime();

        EncryptedUserName = src.EncryptedUserName;
        EncryptedPassword = src.EncryptedPassword;
        EncryptedSecondFactor = src.EncryptedSecondFactor;
        AccountLeaf = src.AccountLeaf;

        DomainName = src.DomainName;
        MachineName = src.MachineName;
        FriendlyName = src.FriendlyName;
        RmmName = src.RmmName;

        AccountType = src.AccountType;
        Status = src.Status;
        AgentType = src.AgentType;
        AgentGuid = src.DomainGuid;
        ForcePasswordRotationRequest = src.ForcePasswordRotationRequest;
        CanForcePasswordRotationRequest = src.CanForcePasswordRotationRequest;

    }
    public UnencryptedManagedAccount(RESTData.AccountInfo src)
    {
        DomainId = src.DomainId;
        IsHidden = src.IsHidden;
        UpdateData(src);

    }
    /// <summary>
    /// Lazy mapping: two enumerations of the result give distinct account objects.
    /// </summary>
    public static IEnumerable<UnencryptedManagedAccount> FromRestData(IEnumerable<RESTData.AccountInfo> ais)
    {
        return ais.Select(ai => new UnencryptedManagedAccount(ai));
    }
    /// <summary>
    /// Prefixes the machine name only when AccountType contains "LocalMachine", MachineName is
    /// non-empty and the name has neither a backslash nor an @. For example, "admin" on "SRV1"
    /// gives "SRV1\admin", while "admin@corp" comes back as given.
    /// </summary>
    public static string NormalizeAccountInfoUsername(string UserName, string AccountType, string MachineName = "")
    {
        if (!string.IsNullOrEmpty(MachineName)
            && !string.IsNullOrEmpty(AccountType)
            && AccountType.Contains("LocalMachine")
            && !UserName.Contains(@"\")
            && !UserName.Contains("@"))
        {
            return $"{MachineName}\\{UserName}";
        }
        return UserName;
    }
    /// <summary>
    /// Cuts everything from the first @, then removes a leading "MachineName\". For example,
    /// "SRV1\admin" with MachineName "SRV1" gives "admin", and "bob@corp" gives "bob". With an
    /// empty MachineName only a leading backslash is removed, and another machine's prefix stays.
    /// </summary>
    public static string StripDomainFromUsername(string UserName, string MachineName = "")
    {
        var stripped = UserName;

        // Remove the '@', if present
        if (stripped.Contains("@"))
        {
            stripped = stripped.Substring(0, stripped.IndexOf("@"));
        }

        // Or remove machine name domain, if present
        if (stripped.StartsWith($"{MachineName}\\"))
        {
            stripped = stripped.Substring(($"{MachineName}\\").Length);
        }

        return stripped;
    }
    /// <summary>
    /// Starts from NormalizedUserName, so a local account stored as "admin" goes through
    /// "SRV1\admin" and comes back as "admin".
    /// </summary>
    public string StripDomainFromUsername()
    {
        return StripDomainFromUsername(NormalizedUserName, MachineName);
    }
    /// <summary>
    /// Both forms use MachineName as the domain part: stripped name "admin" on "SRV1" gives
    /// "SRV1\admin" here and "admin@SRV1" from GetUPNUsername.
    /// </summary>
    public string GetSAMUsername()
    {
        return $"{MachineName}\\{StripDomainFromUsername()}";
    }
    public string GetUPNUsername()
    {
        return $"{StripDomainFromUsername()}@{MachineName}";
    }

    /// <returns>True if the usage post was authenticated by the server.</returns>
    public override bool PostUsage(string usageType)
    {
        // Records the usage against DomainId, passing MainKeys.RSAWrapper to the signed post.
        return
            CentralHost.tech.PostAccountUsageSigned(
                DomainId,
                usageType,
                MainKeys.RSAWrapper);
    }

    /// <summary>
    /// Tracks whether or not a given account is expanded to show JIT timer output
    /// because it's been polled for that information. We track this because if it's
    /// rebuilt from scratch, then it'll have lost that information.
    /// </summary>
    public bool IsPolling { get; set; }

    /// <summary>
    /// Tracks how many times we've tried to poll this information from the server
    /// for use in deciding whether or not to give up, for situations where the JIT
    /// timer polling returns faster than the timer in the PAM endpoint and therefore
    /// responds with no time left.
    /// </summary>
    public int TimesPolled { get; set; }

    /// <summary>
    /// JIT is decided by AgentType alone; Status only matters for the enable and overlay checks
    /// below.
    /// </summary>
    public bool IsJIT { get { return AgentType == Consts.AgentType.JIT; } }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true for a JIT account in jit_enable status or
    /// for any account in enable status.
    /// </summary>
    public bool IsEnabled { get { return IsJIT && Status == Consts.AccountStatus.jit_enable   || Status == Consts.AccountStatus.enable;  } }

    /// <summary>
    /// Empty unless Status starts with "jit.". Then jit_enable reads "Enabled", jit_enabling reads
    /// "Requested" and every other jit status reads "Disabled".
    /// </summary>
    public string JITStatus        { get
        {
            return Status.StartsWith("jit.")
                ?
                Status == Consts.AccountStatus.jit_enable
                ?
                    "Enabled"
                :
                Status == Consts.AccountStatus.jit_enabling
                ?
                    "Requested"
                :
                    "Disabled"
                :
                    "";
        }
    }
    /// <summary>
    /// Names the action a toggle would offer: "Enable" while the status is jit_disable or
    /// jit_disabling, "Disable" for any other jit status, and empty for statuses without the "jit."
    /// prefix.
    /// </summary>
    public string JITEnableLabel { get  {
            return Status.StartsWith("jit.")
                ?
                    Status == Consts.AccountStatus.jit_disable || Status == Consts.AccountStatus.jit_disabling
                    ?
                        "Enable"
                    :
                        "Disable"
                : "";
        }
    }

    /// <summary>
    /// The suffix is "-J" for JIT accounts and two spaces otherwise, so short descriptions keep the
    /// same width when the type codes do.
    /// </summary>
    public string AccountShortDescription { get { return Consts.AccountType.AccountTypeToCode(AccountType) + (IsJIT ? "-J" : "  "); } }


    public string AccountDescription { get { return ((IsJIT ? "JIT " + JITStatus + " " : "") + Consts.AccountType.AccountTypeToDescription(AccountType)); } }
    /// <summary>
    /// If AccountTypeImage returns an empty value, the lookup is repeated on every read.
    /// </summary>
    public string TypeImage
    {
        get
        {
            if (string.IsNullOrEmpty(typeImage))
            {
                typeImage = Consts.AccountType.AccountTypeImage(AccountType);
            }
            return typeImage;
        }
    }
    /// <summary>
    /// Type tests go by the prefix or suffix of AccountType, so one type string can be both shared
    /// and domain, and IsTypeUnique is simply not shared.
    /// </summary>
    public bool IsTypeDomain { get { return AccountType.EndsWith("Domain"); } }
    public bool IsTypeAzureAD { get { return AccountType.EndsWith("AzureAD"); } }
    public bool IsTypeLocalMachine { get { return AccountType.EndsWith("LocalMachine"); } }
    public bool HasOverlayRotationHourglass => ForcePasswordRotationRequest;
    public bool IsTypeShared { get { return AccountType.StartsWith("Shared"); } }
    public bool IsTypeUnique { get { return !IsTypeShared; } }
    /// <summary>
    /// "jit.disabl" matches both "jit.disable" and "jit.disabling", while the hourglass and plus
    /// overlays compare whole statuses ignoring case.
    /// </summary>
    public bool HasOverlayJITX { get { return IsJIT && Status.StartsWith("jit.disabl"); } }
    public bool HasOverlayJITHourglass { get { return IsJIT && Status.Equals("jit.enabling", StringComparison.InvariantCultureIgnoreCase); } }
    public bool HasOverlayJITPlus { get { return IsJIT && Status.Equals("jit.enable", StringComparison.InvariantCultureIgnoreCase); } }

    /// <summary>
    /// Static method that returns the managed account from the cache, using the DomainId as the key
    /// </summary>
    /// <param name="DomainId"></param>
    /// <returns></returns>
    public static UnencryptedManagedAccount GetUnencryptedManagedAccountById(int DomainId)
    {
        // Linear search of the app's managed items; it returns the first match, or null when no
        // account has that DomainId.
        return Telreria.TechClient.Mobile.App.AppViewModel.ItemsManaged
            .FirstOrDefault(m => m.DomainId == DomainId);
    }

} // end UnencryptedManagedAccount class
