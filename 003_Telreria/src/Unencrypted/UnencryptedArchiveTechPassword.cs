/*
 * Represents one archived version of a tech password, built from a server archive record and the
 * live tech password it belongs to. UpdateData copies the record's ciphertext, text fields and
 * timestamps, then takes TechPasswordId from the live entry. That id ties usage posts to the
 * parent. Credentials come back as the same two-slot arrays as the live type, and search terms
 * come only from Name, Site and Description.
 */
namespace Telreria.Unencrypted;



/// <summary>
/// A server account, closely moddeled after the RESTData AccountInfo class.
/// </summary>
// Same fields as the UnencryptedTechAccount, just an extra timestamp
public class UnencryptedArchiveTechPassword : UnencryptedTechAccount
{
    public DateTime DateCreated { get; set; }
    public DateTime DateArchived { get; set; }
    /// <summary>
    /// Returns the user name and the password in two slots, with the slot not asked for left empty.
    /// An OTP code goes in the first slot, and any other GetWhat value throws.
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
    /// Unlike the live tech password's UpdateData, this sets no Guid, LastChanged or IsOld.
    /// </summary>
    public void UpdateData(RESTData.TechPasswordArchive tp, UnencryptedTechAccount originalAccount)
    {
        DateCreated = tp.CreatedDateTime.ToLocalTime();
        DateArchived = tp.ArchivedDateTime.ToLocalTime();
        Name = tp.Name;
        Site = tp.Site;
        Description = tp.Description;

        EncryptedUserName = tp.EncryptedUserName;
        EncryptedPassword = tp.EncryptedPassword;
        EncryptedSecondFactor = tp.EncryptedSecondFactor;
        EncryptedNote = tp.EncryptedNote;

        // needed
        TechPasswordId = originalAccount.TechPasswordId;
    }


    // -----------------------------------------------------------------------------
    public UnencryptedArchiveTechPassword(RESTData.TechPasswordArchive tp, UnencryptedTechAccount originalAccount)
    {
        UpdateData(tp, originalAccount);
    }
    public static IEnumerable<UnencryptedArchiveTechPassword> FromRestData(UnencryptedTechAccount originalAccount, IEnumerable<RESTData.TechPasswordArchive> ais)
    {
        return ais.Select(ai => new UnencryptedArchiveTechPassword(ai, originalAccount));
    }
    public override void UpdateSearchHash()
    {
        // Null and empty parts are dropped before trimming, so a whitespace-only part survives as
        // an empty term; e.g. Name " Mail " with an empty Site gives ["mail"].
        var parts = new List<string>
        {
            Name,
            Site,
            Description,
        }.Where(part => part != string.Empty && part != null);
        SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
    }
    /// <summary>
    /// Empty override: archived entries add no GUID search terms, and SearchHashGuids is left as it
    /// was.
    /// </summary>
    public override void UpdateSearchHashGuids()
    {
    }
    public override bool PostUsage(string usageType)
    {
        // This reports through the tech-password endpoint that the base class uses, with the
        // parent's TechPasswordId as the id.
        return
            base.PostUsage(
                usageType + "history");
    }

}
