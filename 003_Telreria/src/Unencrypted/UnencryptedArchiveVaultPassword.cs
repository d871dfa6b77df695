/*
 * Represents one archived version of a vault password, built from a server archive record and the
 * live vault password it came from. UpdateData copies the record's ciphertext and text and takes
 * VaultId from the record. It then sets IsShared by whether a key for that vault is held locally,
 * which the inherited TryDecrypt and TryEncrypt depend on. VaultPasswordId comes from the live
 * entry, so usage posts land on it. Usage types get "history" appended.
 */
namespace Telreria.Unencrypted;

/// <summary>
/// A server account, closely moddeled after the RESTData AccountInfo class.
/// </summary>
// Same fields as the UnencryptedVaultPassword, just an extra timestamp
public class UnencryptedArchiveVaultPassword : UnencryptedVaultAccount
{
    public DateTime DateCreated { get; set; }
    public DateTime DateArchived { get; set; }

    /// <summary>
    /// Search terms are the trimmed, lowercased, non-empty Name, Site and Description.
    /// </summary>
    public override void UpdateSearchHash()
    {
        var parts = new List<string>
        {
            Name,
            Site,
            Description,
        }.Where(part => part != string.Empty && part != null);
        SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
    }
    public override void UpdateSearchHashGuids()
    {
    }
    /// <summary>
    /// The unrequested slot is empty and an OTP code goes in the first slot. Unlisted GetWhat
    /// values throw.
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
    public void UpdateData(RESTData.VaultPasswordArchive archive, UnencryptedVaultAccount originalAccount)
    {
        DateCreated = archive.CreatedDateTime.ToLocalTime();
        DateArchived = archive.ArchivedDateTime.ToLocalTime();
        Name = archive.Name;
        Site = archive.Site;
        Description = archive.Description;

        EncryptedUserName = archive.EncryptedUserName;
        EncryptedPassword = archive.EncryptedPassword;
        EncryptedSecondFactor = archive.EncryptedSecondFactor;
        EncryptedNote = archive.EncryptedNote;

        // VaultId has to be set before the key check because VaultKeyName and VaultKeyId are built
        // from it; with VaultId 7 the check looks for "Vault7" and "7".
        VaultId = archive.VaultId;
        if (VaultKeys.HasKey(VaultKeyName, VaultKeyId))
        {
            IsShared = true;
        }
        else
        {
            IsShared = false;
        }

        // needed
        VaultPasswordId = originalAccount.VaultPasswordId;
    }
    public UnencryptedArchiveVaultPassword(RESTData.VaultPasswordArchive archive, UnencryptedVaultAccount originalAccount)
    {
        UpdateData(archive, originalAccount);
    }
    public static IEnumerable<UnencryptedArchiveVaultPassword> FromRestData(UnencryptedVaultAccount originalAccount, IEnumerable<RESTData.VaultPasswordArchive> ais)
    {
        // Lazy: each enumeration builds new archive objects for the same parent.
        return ais.Select(ai => new UnencryptedArchiveVaultPassword(ai, originalAccount));
    }
    public override bool PostUsage(string usageType)
    {
        // Posts on the parent's VaultPasswordId, with "history" appended to the usage type.
        return
            CentralHost.tech.PostVaultPasswordUsageSigned(
                VaultPasswordId,
                usageType + "history",
                MainKeys.RSAWrapper);
    }
}
