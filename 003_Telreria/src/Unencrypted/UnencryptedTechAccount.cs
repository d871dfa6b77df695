/*
 * Models a tech password held by the client: ciphertext plus Name, Site, Description and a GUID
 * kept as a string. It is filled from a REST TechPassword or copied from another instance.
 * ToRESTDataTechPassword goes back the other way by encrypting the current decrypted values with
 * the "Tech" key. UpdateFromRest is the refresh path that also resets the cached user name, the
 * dirty flag and the search terms.
 */
namespace Telreria.Unencrypted;
public class UnencryptedTechAccount : UnencryptedAccount
{
    public int TechPasswordId { get; set; }
    public override int Id => TechPasswordId;
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Site { get; set; } = "";
    /// <summary>
    /// Kept as a string. GuidAsGuid parses it and falls back to Guid.Empty when it does not parse,
    /// and its setter writes the string form back.
    /// </summary>
    public string Guid { get; set; } = System.Guid.Empty.ToString();
    public System.Guid GuidAsGuid
    {
        get => System.Guid.TryParse(Guid, out System.Guid result) ? result : System.Guid.Empty;
        set => Guid = value.ToString();
    }
    /// <summary>
    /// Cache behind IsSiteURI, computed from Site on the first read; assigning IsSiteURI replaces
    /// it.
    /// </summary>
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
    public UnencryptedTechAccount() { }
    /// <summary>
    /// Copies ciphertext rather than decrypted values, along with the id and GUID; IsOld is not
    /// copied.
    /// </summary>
    public UnencryptedTechAccount(UnencryptedTechAccount utp)
    {
        EncryptedUserName = utp.EncryptedUserName;
        EncryptedPassword = utp.EncryptedPassword;
        EncryptedSecondFactor = utp.EncryptedSecondFactor;
        EncryptedNote = utp.EncryptedNote;
        Name = utp.Name;
        Site = utp.Site;
        Description = utp.Description;
        LastChanged = utp.LastChanged;
        TechPasswordId = utp.TechPasswordId;
        Guid = utp.Guid;
    }
    /// <summary>
    /// TechPasswordId is not set here, so a refresh keeps the id the constructor gave.
    /// </summary>
    public void UpdateData(RESTData.TechPassword tp)
    {
        LastChanged = tp.CreatedDateTime.ToLocalTime();
        EncryptedUserName = tp.EncryptedUserName;
        EncryptedPassword = tp.EncryptedPassword;
        EncryptedSecondFactor = tp.EncryptedSecondFactor;
        EncryptedNote = tp.EncryptedNote;

        Name = tp.Name;
        Description = tp.Description;
        Site = tp.Site;
        Guid = tp.TechPasswordGuid.ToString();

        // IsOld is true once now is past CreatedDateTime plus TechPasswordMaxDays days; at exactly
        // the limit the comparison is 0 and the password is not yet old.
        var ageComparison = DateTime.Now.CompareTo(tp.CreatedDateTime.AddDays(Consts.TechPasswordMaxDays));
        IsOld = (0 < ageComparison);
    }
    /// <summary>
    /// UpdateData, then the cached user name is dropped, the row is no longer dirty and its
    /// search hash is rebuilt.
    /// </summary>
    public void UpdateFromRest(RESTData.TechPassword tp)
    {
        UpdateData(tp);
        OverrideSetUserName(null);
        IsDirty = false;
        UpdateSearchHash();
    }
    public UnencryptedTechAccount(RESTData.TechPassword tp)
    {
        TechPasswordId = tp.TechPasswordId;
        UpdateData(tp);
    }
    /// <summary>
    /// LastChanged goes back to UTC, undoing the local conversion in UpdateData, and each secret is
    /// encrypted afresh from its current value.
    /// </summary>
    public RESTData.TechPassword ToRESTDataTechPassword()
    {
        var result = new RESTData.TechPassword
        {
            CreatedDateTime = LastChanged.ToUniversalTime(),
            Description = Description,
            Name = Name,
            EncryptedPassword = EncryptS(Password, "Tech", ""),
            EncryptedUserName = EncryptS(UserName, "Tech", ""),
            EncryptedSecondFactor = EncryptS(SecondFactor, "Tech", ""),
            EncryptedNote = EncryptS(Note, "Tech", ""),
            Site = Site,
            TechPasswordId = TechPasswordId,
            TechPasswordGuid = GuidAsGuid,
        };
        return result;
    }
    public static IEnumerable<UnencryptedTechAccount> FromRestData(IEnumerable<RESTData.TechPassword> ais)
    {
        return ais.Select(ai => new UnencryptedTechAccount(ai));
    }
    /// <summary>
    /// An OTP code goes in the first slot, and unlisted GetWhat values throw.
    /// </summary>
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
    /// <summary>
    /// Null and empty parts are dropped before trimming, so a whitespace-only part survives as an
    /// empty term; e.g. Name " Mail ", an empty Site and a null Description give ["mail"].
    /// </summary>
    public override void UpdateSearchHash()
    {
        var parts = new List<string>
        {
            Name,
            Site,
            Description
        }.Where(part => part != string.Empty  && part != null);
        SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
    }
    public override void UpdateSearchHashGuids()
    {
        SearchHashGuids = [Guid];
    }
    public override string AccountTypeString() { return "User"; }

    /// <summary>
    /// The header columns and the GetCSVUnescaped values are in the same order and must stay
    /// aligned.
    /// </summary>
    public override string CSVHeader => "Name,Site,Description,UserName,Password,SecondFactor,Note";
    public override List<string> GetCSVUnescaped()
    {
        return [Name, Site, Description, UserName, Password, SecondFactor, Note];
    }
    /// <returns>True if the usage post was authenticated by the server.</returns>
    public override bool PostUsage(string usageType)
    {
        // Records the usage against TechPasswordId; archived tech passwords reach this with
        // "history" appended.
        return
            CentralHost.tech.PostTechPasswordUsageSigned(
                TechPasswordId,
                usageType,
                MainKeys.RSAWrapper);

    }
} // end UnencryptedTechAccount class
