/*
 * Holds the plain display fields of one vault password from a REST record: its id, name, site,
 * description, leaf and creation time in local time, with no ciphertext.
 */
namespace Telreria.Unencrypted;

public class VaultCredentialData : DataRow
{
    public string Name { get; set; }
    public string Site { get; set; }
    public string Description { get; set; }
    public DateTime CreatedDateTime { get; set; }
    public string AccountLeaf { get; set; }
    public override int Id { get; }

    public VaultCredentialData(RESTData.VaultPassword p)
    {
        Id = p.VaultPasswordId;
        Name = p.Name;
        Site = p.Site;
        Description = p.Description;
        CreatedDateTime = p.CreatedDateTime.ToLocalTime();
        AccountLeaf = p.AccountLeaf;
    }
}
