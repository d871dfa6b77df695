/*
 * Turns REST records into row objects for the tech client's data grids. VaultData wraps a vault
 * and records whether its private key was loaded into a KeysAES key ring. The three archive
 * classes extend the live account types and copy an archived record's names, encrypted fields and
 * local-time timestamps onto them, taking the record id from the live account they belong to.
 * VaultShareMessageRow, with one VaultCredentialData per shared credential, and ElevateRequestRow
 * flatten share and elevation requests into bindable properties. Each FromRestData is a lazy
 * Select, so rows are built only when enumerated and are rebuilt on every enumeration.
 */
using Telreria.TechClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Linq;
using Telreria.Shared;

namespace Telreria.Unencrypted
{
  /// <summary>
  /// Row in tech client data grid for a vault.
  /// </summary>
  public class VaultData : IdRow
  {
    /// <summary>
    /// Stays "" until SetLoadedPrivateKey accepts a key; a rejected key leaves it as it was.
    /// </summary>
    public string PrivateKey;
    public bool IsKeyDecryptable;
    /// <summary>
    /// Leaves Vault null; SelectionDescription handles that, but Id, EncryptedPrivateKey and
    /// IsShared read through Vault and need it set first.
    /// </summary>
    public VaultData()
    {
      PrivateKey = "";
    }
    public VaultData(RESTData.Vault vault)
    {
      Vault = vault;
      PrivateKey = "";
    }
    public RESTData.Vault Vault { get; set; }
    public override int Id { get { return Vault.VaultId; } }
    public string EncryptedPrivateKey { get { return Vault.EncryptedPrivateKey; } }
    /// <summary>
    /// A vault counts as shared when its record carries a non-empty encrypted private key.
    /// </summary>
    public bool IsShared {get { return !String.IsNullOrEmpty(Vault.EncryptedPrivateKey); } }
    public string SelectionDescription
    {
      get
      {
        if (Vault == null) return "";
        // A null Description is shown as a placeholder, e.g. "Mail (Description Empty)".
        return $"{Vault.Name} ({Vault.Description ?? "Description Empty"})";
      }
    }

    /// <summary>
    /// Loads the key into the ring under the name "Vault{id}" and the id "{id}", e.g. vault 42
    /// gives "Vault42" and "42", the same pair VaultShareMessageRow exposes. IsKeyDecryptable and
    /// PrivateKey are set only when the key is non-empty and ReplaceKey reports success. Otherwise
    /// a debug message is logged, the flag is cleared and PrivateKey keeps its old value.
    /// </summary>
    public bool SetLoadedPrivateKey(string vaultPrivateKey, ref KeysAES vaultKeys)
    {
      if (!string.IsNullOrEmpty(vaultPrivateKey))
      {
        if (vaultKeys.ReplaceKey($"Vault{Vault.VaultId}", $"{Vault.VaultId}", vaultPrivateKey))
        {
          IsKeyDecryptable = true;
          PrivateKey = vaultPrivateKey;
          return IsKeyDecryptable;
        }
      }
      // The logger is optional; with no LoggingFunction set, the failure shows only as the false
      // result.
      RESTClient.LoggingFunction?.Invoke($"Failed to decrypt vault key for ${Vault.VaultId}/{Vault.Name}.", BasicLogger.LogLevels.Debug);
      IsKeyDecryptable = false;
      return IsKeyDecryptable;
    }

    /// <summary>
    /// True when the tech keys decrypt the vault's private key; an empty key gives false.
    /// </summary>
    public static bool TestDecryptable(KeysAES techKeys, string EncryptedPrivateKey)
    {
      if (string.IsNullOrEmpty(EncryptedPrivateKey)) return false;
      try
      {
        // The decrypted text is discarded; any exception while decrypting with the "Tech" key
        // counts as not decryptable.
        techKeys.DecryptS(EncryptedPrivateKey, "Tech", "");
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

  }
  #region Unencrypted Archive create from their originals.

  /// <summary>
  /// ManagedAccount archive data ready for WPF
  /// </summary>
  public class UnencryptedManagedArchive : UnencryptedManagedAccount
  {
    public DateTime DateCreated { get; set; } // When the original was created
    public DateTime DateArchived { get; set; } // When this archive copy was made.
    public override string AccountTypeString()
    {
      return "ManagedArchive";
    }

    /// <summary>
    /// Copies the archived record's fields, storing encrypted values unchanged and converting each
    /// timestamp to local time.
    /// </summary>
    public void UpdateData(RESTData.ArchiveAccountInfo ai, UnencryptedManagedAccount originalAccount)
    {
      DateCreated = ai.CreatedDateTime.ToLocalTime();
      DateArchived = ai.ArchivedDateTime.ToLocalTime();
      // LastChanged takes the original's creation time, not the time the archive was made.
      LastChanged = ai.CreatedDateTime.ToLocalTime();
      EncryptedUserName = ai.EncryptedUserName;
      EncryptedPassword = ai.EncryptedPassword;
      EncryptedSecondFactor = ai.EncryptedSecondFactor;
      DomainName = ai.DomainName;
      MachineName = ai.MachineName;
      FriendlyName = ai.FriendlyName;
      RmmName = ai.RmmName;
      // DomainId comes from the live account, which ties the copy to that account.
      DomainId = originalAccount.DomainId;
    }

    public UnencryptedManagedArchive()
    {
    }
    public UnencryptedManagedArchive(RESTData.ArchiveAccountInfo archive, UnencryptedManagedAccount originalAccount)
    {
      UpdateData(archive, originalAccount);
    }
    public static IEnumerable<UnencryptedManagedArchive> FromRestData(UnencryptedManagedAccount originalAccount, IEnumerable<RESTData.ArchiveAccountInfo> ais)
    {
      // Each archive row is built only when the result is enumerated, and every row shares the
      // same originalAccount.
      return ais.Select(ai => new UnencryptedManagedArchive(ai, originalAccount));
    }
  }

  /// <summary>
  /// TechAccount archive data ready for WPF
  /// </summary>
  public class UnencryptedTechArchive : UnencryptedTechAccount
  {
    public DateTime DateCreated { get; set; } // When the original was created
    public DateTime DateArchived { get; set; } // When this archive copy was made.
    public override string AccountTypeString()
    {
      return "UserArchive";
    }

    /// <summary>
    /// Returns two slots, user name first and password second, with "" in any unused slot; the OTP
    /// code goes in the first slot. For example, Password gives ["", Password]. Any other GetWhat
    /// value throws.
    /// </summary>
    public override string[] GetCredential(Consts.GetWhat getWhat)
    {
      switch (getWhat)
      {
        case Consts.GetWhat.UserName:
          return [UserName, ""];
        case Consts.GetWhat.Password:
          return ["", Password];
        case Consts.GetWhat.Both:
          return [UserName, Password];
        case Consts.GetWhat.OTP:
          return [OTPCode, ""];
        default:
          throw new Exception("Called GetCredential with no credentialType.");
      }
    }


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
      // TechPasswordId is taken from the live account, so the archive row carries the original's
      // id.
      TechPasswordId = originalAccount.TechPasswordId;
    }

    public UnencryptedTechArchive(RESTData.TechPasswordArchive tp, UnencryptedTechAccount originalAccount)
    {
      UpdateData(tp, originalAccount);
    }
    public static IEnumerable<UnencryptedTechArchive> FromRestData(UnencryptedTechAccount originalAccount, IEnumerable<RESTData.TechPasswordArchive> archives)
    {
      return archives.Select(archive => new UnencryptedTechArchive(archive, originalAccount));
    }
    public override void UpdateSearchHash()
    {
      // Null and empty fields are dropped and the rest are trimmed and lowercased; Name " Mail ",
      // Site null and Description "Box" give ["mail", "box"]. A whitespace-only field passes the
      // filter and becomes "".
      var parts = new List<string> { Name, Site, Description }.Where(part => (part != string.Empty) && (part != null));
      SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
    }
    // NOTE: Archive does not have associated machine and vault names so no pseudo search names here.
    public override void UpdateSearchHashGuids()
    {
      return;
    }

  }
  /// <summary>
  /// VaultAccount archive data ready for WPF
  /// </summary>
  public class UnencryptedVaultArchive : UnencryptedVaultAccount
  {
    public DateTime DateCreated { get; set; } // When the original was created
    public DateTime DateArchived { get; set; } // When this archive copy was made.
    public override string AccountTypeString()
    {
      return "VaultArchive";
    }

    public override void UpdateSearchHash()
    {
      // Same rule as UnencryptedTechArchive.UpdateSearchHash: null and empty fields are dropped,
      // and the rest are trimmed and lowercased.
      var parts = new List<string> { Name, Site, Description }.Where(part => (part != string.Empty) && (part != null));
      SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
    }
    // NOTE: Archive does not have associated machine and vault names so no pseudo search names here.
    public override void UpdateSearchHashGuids()
    {
      return;
    }

    /// <summary>
    /// Same two-slot layout as UnencryptedTechArchive.GetCredential, with the OTP code in the first
    /// slot.
    /// </summary>
    public override string[] GetCredential(Consts.GetWhat getWhat)
    {
      switch (getWhat)
      {
        case Consts.GetWhat.UserName:
          return [UserName, ""];
        case Consts.GetWhat.Password:
          return ["", Password];
        case Consts.GetWhat.Both:
          return [UserName, Password];
        case Consts.GetWhat.OTP:
          return [OTPCode, ""];
        default:
          throw new Exception("Called GetCredential with no credentialType.");
      }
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
      VaultId = archive.VaultId;
      // IsShared reflects whether the static UnencryptedAccount.VaultKeys ring holds this vault's
      // key at the moment the archive is built, so keys loaded later do not change it.
      if (UnencryptedAccount.VaultKeys.HasKey(VaultKeyName, VaultKeyId))
      {
        IsShared = true;
      }
      else
      {
        IsShared = false;
      }
      // VaultId comes from the archive record, but VaultPasswordId comes from the live account.
      VaultPasswordId = originalAccount.VaultPasswordId;
    }

    public UnencryptedVaultArchive(RESTData.VaultPasswordArchive archive, UnencryptedVaultAccount originalAccount)
    {
      UpdateData(archive, originalAccount);
    }
    public static IEnumerable<UnencryptedVaultArchive> FromRestData(UnencryptedVaultAccount originalAccount, IEnumerable<RESTData.VaultPasswordArchive> archives)
    {
      return archives.Select(archive => new UnencryptedVaultArchive(archive, originalAccount));
    }
  }

  #endregion


  /// <summary>
  /// Partial credential data for modified share.
  /// </summary>
  public class VaultCredentialData : IdRow
  {
    public string Name { get; set; }
    public string Site { get; set; }
    public string Description { get; set; }
    public DateTime CreatedDateTime { get; set; }
    public string AccountLeaf { get; set; }
    /// <summary>
    /// Get-only, and assigned only in the constructor from VaultPasswordId.
    /// </summary>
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

    /// <summary>
    /// Has no setter and is not assigned, so it reads false.
    /// </summary>
    public bool IsHidden { get; }
  }
  /// <summary>
  /// For viewing / control of vaults sharing.
  /// </summary>
  public class VaultShareMessageRow : IdRow
  {
    public RESTData.VaultShareRequestMessage Original;
    public VaultShareMessageRow(RESTData.VaultShareRequestMessage vsrm)
    {
      // Reads Request, Vault, Tech and Credentials from the message, so each of them must be
      // present.
      Id = vsrm.Request.VaultShareRequestId;
      Original = vsrm;
      ShareByManagerEmail = vsrm.Request.ShareByManagerEmail;
      VaultName = vsrm.Vault.Name;
      Description = vsrm.Vault.Description;
      TechEmail = vsrm.Tech.Email;
      TechUserName = vsrm.Tech.Name;
      ShareRequestDateTime = vsrm.Request.ShareRequestDateTime.ToLocalTime();
      // Credentials are copied into a list straight away, unlike the lazy FromRestData.
      VaultCredentials = [.. vsrm.Credentials.Select(c => new VaultCredentialData(c))];
    }
    public override int Id { get; }
    public string ShareByManagerEmail { get; set; }
    public string VaultName { get; set; }
    public string Description { get; set; }
    public string TechEmail { get; set; }
    public string TechUserName { get; set; }
    public DateTime ShareRequestDateTime { get; set; }
    public List<VaultCredentialData> VaultCredentials { get; set; }

    /// <summary>
    /// Uses the same "Vault{id}" and "{id}" pair that VaultData.SetLoadedPrivateKey uses, e.g.
    /// vault 7 gives "Vault7" and "7", so a share row can find that vault's key in the ring.
    /// </summary>
    public string VaultKeyName { get { return $"Vault{Original.Vault.VaultId}"; } }
    public string VaultKeyId { get { return $"{Original.Vault.VaultId}"; } }
    public int VaultId { get { return Original.Vault.VaultId; } }

    public static IEnumerable<VaultShareMessageRow> FromRestData(IEnumerable<RESTData.VaultShareRequestMessage> messages)
    {
      return messages.Select(message => new VaultShareMessageRow(message));
    }

    public bool IsHidden { get; }
  }
  /// <summary>
  /// Row in tech client data grid for an elevate (runAs) request
  /// </summary>
  public class ElevateRequestRow : IdRow
  {
    /// <summary>
    /// Most grid columns read through Original on each access, so replacing Original changes them,
    /// while Id and the two request times stay as they were at construction.
    /// </summary>
    public RESTData.ElevateRequest Original { get; set; }
    public RESTData.Domain Domain { get; set; }
    #region bindings to Data Grid column names
    public DateTime RequestCentralHostDateTime { get; set; }
    public DateTime RequestDateTime { get; set; }
    public string UserName { get { return Original.UserName; } }
    public string Reason { get { return Original.Reason; } }
    public string ExePath { get { return Original.ExePath; } }
    public string ExeArgs { get { return Original.ExeArgs; } }
    public string ExeHash { get { return Original.ExeHash; } }
    public string ExeCert { get { return Original.ExeCert; } }
    public string ExeCertTrust { get { return Original.ExeCertTrust; } }
    public string MachineName { get { return Original.MachineName; } }
    public string IPAddress { get { return Original.IPAddress; } }
    /// <summary>
    /// These read Original.Domain, not the Domain property, so assigning Domain does not change
    /// them.
    /// </summary>
    public string AgentName { get { return Original.Domain.Name; } }
    public string FriendlyName { get { return Original.Domain.FriendlyName; } }
    public string RmmName { get { return Original.Domain.RmmName; } }
    public bool IsHidden { get { return false; } }
    #endregion
    public override int Id { get; }
    public ElevateRequestRow(RESTData.ElevateRequest src)
    {
      Original = src;
      Domain = src.Domain;
      // The unconverted value is kept alongside the local-time copy held in RequestDateTime.
      RequestCentralHostDateTime = src.RequestCentralHostDateTime;
      RequestDateTime = src.RequestCentralHostDateTime.ToLocalTime();
      Id = src.ElevateRequestId;
    }
    public static IEnumerable<ElevateRequestRow> FromRestData(IEnumerable<RESTData.ElevateRequest> requests)
    {
      return requests.Select(request => new ElevateRequestRow(request));
    }
  }



}
