/*
 * Builds read-only views of earlier versions of a managed account from the server's archive
 * records. UpdateData copies the record's ciphertext, names and timestamps onto the inherited
 * managed-account fields. It then takes DomainId from the live account, so lookups by Id and usage
 * posts land on the parent. FromRestData maps a whole list of records against one parent account.
 */
using Telreria.Unencrypted;

namespace Telreria.Unencrypted;

/// <summary>
/// A server account, closely moddeled after the RESTData AccountInfo class.
/// </summary>
// Same fields as the UnencryptedManagedAccount, just no status and an extra timestamp
public class UnencryptedArchiveAccountInfo : UnencryptedManagedAccount
{
    public DateTime DateCreated { get; set; }
    public DateTime DateArchived { get; set; }

    public void UpdateData(RESTData.ArchiveAccountInfo ai, UnencryptedManagedAccount originalAccount)
    {
        DateCreated = ai.CreatedDateTime.ToLocalTime();
        DateArchived = ai.ArchivedDateTime.ToLocalTime();
        // LastChanged takes the creation time of this archived version, not its archive time,
        // converted to local time like the other two timestamps.
        LastChanged = ai.CreatedDateTime.ToLocalTime();

        EncryptedUserName = ai.EncryptedUserName;
        EncryptedPassword = ai.EncryptedPassword;
        EncryptedSecondFactor = ai.EncryptedSecondFactor;

        DomainName = ai.DomainName;
        MachineName = ai.MachineName;
        FriendlyName = ai.FriendlyName;
        RmmName = ai.RmmName;

        // Needed
        DomainId = originalAccount.DomainId;
    }


    // -----------------------------------------------------------------------------
    // default constructor needed for deserialization
    public UnencryptedArchiveAccountInfo() { }
    public UnencryptedArchiveAccountInfo(RESTData.ArchiveAccountInfo ai, UnencryptedManagedAccount originalAccount)
    {
        UpdateData(ai, originalAccount);
    }
    public static IEnumerable<UnencryptedArchiveAccountInfo> FromRestData(UnencryptedManagedAccount originalAccount, IEnumerable<RESTData.ArchiveAccountInfo> ais)
    {
        // Select is lazy: nothing is built until the result is enumerated, and each enumeration
        // builds new objects.
        return ais.Select(ai => new UnencryptedArchiveAccountInfo(ai, originalAccount));
    }

    public override bool PostUsage(string usageType)
    {
        // Posts against the parent's DomainId with "history" appended to the usage type, so a
        // usage type "x" is sent as "xhistory".
        return
            CentralHost.tech.PostAccountUsageSigned(
                DomainId,
                usageType + "history",
                MainKeys.RSAWrapper);
    }
}
