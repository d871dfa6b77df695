/*
 * Holds a managed account's REST record in memory, with encrypted credential fields and plain
 * descriptive fields, and derives user-name forms, search terms, CSV rows and credential pairs
 * from it. Instances come from the REST constructor or FromRestData, and UpdateFromRest later
 * refreshes them in place, clearing IsDirty and rebuilding SearchHash. The normalized user name is
 * cached lazily and has to be dropped whenever the user name, machine name or account type
 * changes, which UpdateFromRest does. GetCredential builds its results from the normalization
 * helpers and blanks them for disabling or disabled JIT accounts.
 */
using Telreria.TechClient;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Telreria.Unencrypted
{

    public class UnencryptedManagedAccount : UnencryptedAccount
    {
        #region JIT

        /// <summary>
        /// Filled from the REST record's DomainGuid, and used as the only entry of SearchHashGuids.
        /// </summary>
        public System.Guid AgentGuid { get; set; }
        public bool ForcePasswordRotationRequest { get; set; }
        public bool CanForcePasswordRotationRequest { get; set; }

        #endregion JIT

        #region Database

        public int DomainId { get; set; }

        #endregion Database

        #region lazy

        /// <summary>
        /// Backing cache for NormalizedUserName; null means it has not been computed since the last
        /// reset.
        /// </summary>
        string? normalizedUserName;
        public string NormalizedUserName
        {
            get
            {
                normalizedUserName ??= NormalizeAccountInfoUsername(UserName, AccountType, MachineName);
                return normalizedUserName;
            }
            set
            {
                // The assigned value is ignored: assignment only empties the cache, so the next
                // read recomputes from UserName, AccountType and MachineName.
                normalizedUserName = null;
            }
        }
        #endregion lazy


        public string DomainName { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public string RmmName { get; set; } = string.Empty;

        public string AccountType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string AgentType { get; set; } = string.Empty;

        public string AccountLeaf { get; set; } = string.Empty;


        #region Id

        /// <summary>
        /// The account's identity is its DomainId, so two objects with the same DomainId report the
        /// same Id.
        /// </summary>
        public override int Id => DomainId;

        #endregion Id

        public UnencryptedManagedAccount() { }
        /// <summary>
        /// Copies the stored fields, including the encrypted ones; the name cache, IsPolling and
        /// TimesPolled are not carried over, so the copy recomputes its normalized name on first
        /// read and starts with the polling values at their defaults.
        /// </summary>
        public UnencryptedManagedAccount(UnencryptedManagedAccount src)
        {
            DomainId = src.DomainId;

            IsHidden = src.IsHidden;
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

        public UnencryptedManagedAccount(RESTData.AccountInfo src)
        {
            // DomainId is set only here; UpdateFromRest copies everything else but never changes
            // it.
            DomainId = src.DomainId;
            UpdateFromRest(src);
        }

        public void UpdateFromRest(RESTData.AccountInfo src)
        {
            // Each field is written only when it differs from the incoming value, so unchanged
            // fields are left untouched.
            if (IsHidden != src.IsHidden) IsHidden = src.IsHidden;
            var localLastChanged = src.CreatedDateTime.ToLocalTime(); // Date returned in UTC
            if (LastChanged != localLastChanged) LastChanged = localLastChanged;

            // The cached normalized name is cleared when the encrypted user name, machine name or account type changes.
            if (EncryptedUserName != src.EncryptedUserName)
            {
                normalizedUserName = null; // Cache clear
                EncryptedUserName = src.EncryptedUserName;
            }

            if (EncryptedPassword != src.EncryptedPassword) EncryptedPassword = src.EncryptedPassword;
            if (EncryptedSecondFactor != src.EncryptedSecondFactor) EncryptedSecondFactor = src.EncryptedSecondFactor;

            if (AccountLeaf != src.AccountLeaf) AccountLeaf = src.AccountLeaf;
            if (DomainName != src.DomainName) DomainName = src.DomainName;
            if (MachineName != src.MachineName) { MachineName = src.MachineName; normalizedUserName = null; }
            if (FriendlyName != src.FriendlyName) FriendlyName = src.FriendlyName;
            if (RmmName != src.RmmName) RmmName = src.RmmName;
            if (AccountType != src.AccountType) { AccountType = src.AccountType; normalizedUserName = null; }
            if (Status != src.Status) Status = src.Status;
            if (AgentType != src.AgentType) AgentType = src.AgentType;
            // AgentGuid takes the REST record's DomainGuid.
            if (AgentGuid != src.DomainGuid) AgentGuid = src.DomainGuid;
            if (ForcePasswordRotationRequest != src.ForcePasswordRotationRequest) ForcePasswordRotationRequest = src.ForcePasswordRotationRequest;
            if (CanForcePasswordRotationRequest != src.CanForcePasswordRotationRequest) CanForcePasswordRotationRequest = src.CanForcePasswordRotationRequest;

            // After syncing, the object matches the server, so it is marked clean and its search
            // terms are rebuilt from the new names.
            IsDirty = false;
            UpdateSearchHash();
        }

        public static IEnumerable<UnencryptedManagedAccount> FromRestData(IEnumerable<RESTData.AccountInfo> ais)
        {
            // Select is lazy: each enumeration of the result builds fresh account objects, so
            // enumerating twice yields different instances.
            return ais.Select(ai => new UnencryptedManagedAccount(ai));
        }

        public string GetDecryptedUserNameManually(KeysAES keys)
        {
            // A null result from TryDecryptS becomes an empty string, so this never returns null.
            return keys.TryDecryptS(EncryptedUserName, "") ?? "";
        }

        public (List<string>, string) GetUpdatedSearchHashAndUserName(KeysAES keys)
        {
            return (GetUpdatedSearchHash(),
                GetDecryptedUserNameManually(keys));
        }

        #region Search Hash

        /// <summary>
        /// Example: DomainName " Corp ", FriendlyName "", MachineName "PC1" and RmmName null give
        /// ["corp", "pc1"]; a whitespace-only value passes the filter and ends up as an empty entry
        /// after trimming.
        /// </summary>
        public List<string> GetUpdatedSearchHash()
        {
            return new List<string>() { DomainName, FriendlyName, MachineName, RmmName }
            .Where(part => (part != string.Empty) && (part != null))
            .Select(part => part.Trim().ToLower())
            .ToList();
        }

        public override void UpdateSearchHash()
        {
            SearchHash = GetUpdatedSearchHash();
        }

        public override void UpdateSearchHashGuids()
        {
            SearchHashGuids = [AgentGuid.ToString()];
        }
        #endregion Search Hash

        #region Cheap Get Normalization Functions (Strings only)

        /// <summary>
        /// Prefixes the machine name only for LocalMachine account types and bare names: ("bob",
        /// "LocalMachine", "PC1") gives "PC1\bob", while "bob@corp" or "DOM\bob" come back
        /// unchanged, as does any input with an empty machine name or account type.
        /// </summary>
        public static string NormalizeAccountInfoUsername(string UserName, string? AccountType, string? MachineName = "")
        {
            if (!string.IsNullOrEmpty(UserName) &&
                !string.IsNullOrEmpty(MachineName) &&
                !string.IsNullOrEmpty(AccountType) &&
                AccountType.Contains("LocalMachine") &&
                !UserName.Contains('\\') &&
                !UserName.Contains('@'))
                return MachineName + "\\" + UserName;

            return UserName;
        }

        /// <summary>
        /// Cuts everything from the first '@', then a leading "MachineName\" prefix: "PC1\bob@corp"
        /// with "PC1" becomes "PC1\bob" and then "bob"; a prefix naming a different machine is
        /// kept.
        /// </summary>
        public static string StripDomainFromUsername(string UserName, string MachineName = "")
        {
            string NoDomain = UserName;
            if (NoDomain.Contains('@')) NoDomain = NoDomain[..NoDomain.IndexOf('@')];
            if (NoDomain.StartsWith($@"{MachineName}\")) NoDomain = NoDomain[(MachineName + @"\").Length..];
            return NoDomain;
        }

        public string StripDomainFromUsername()
        {
            return StripDomainFromUsername(NormalizedUserName, MachineName);
        }
        /// <summary>
        /// With MachineName "PC1" and normalized name "bob@corp" this gives "PC1\bob";
        /// GetUPNUsername builds "bob@PC1" from the same parts.
        /// </summary>
        public string GetSAMUsername()
        {
            return $@"{MachineName}\{StripDomainFromUsername()}";
        }
        public string GetUPNUsername()
        {
            return $@"{StripDomainFromUsername()}@{MachineName}";
        }
        #endregion Cheap Get Normalization Functions (Strings only)

        #region JIT Functions

        public bool IsPolling { get; set; }
        public int TimesPolled { get; set; }

        /// <summary>
        /// True only when AgentType equals the JIT constant exactly.
        /// </summary>
        public bool IsJIT => AgentType == Consts.AgentType.JIT;

        #endregion JIT Functions

        #region Get

        /// <summary>
        /// Finds a loaded managed account by DomainId; set by the program that holds the list.
        /// </summary>
        public static Func<int, UnencryptedManagedAccount?> ManagedAccountLookup = (DomainId) => null;

        /// <summary>
        /// Delegates to ManagedAccountLookup, so it returns null until the holding program replaces
        /// the default.
        /// </summary>
        public static UnencryptedManagedAccount? GetUnencryptedManagedAccountById(int DomainId)
        {
            return ManagedAccountLookup(DomainId);
        }

        #endregion Get

        public override string AccountTypeString() { return "Managed"; }

        /// <returns>True if the usage post was authenticated by the server.</returns>
        public override bool PostUsage(string usageType)
        {
            // Sends the DomainId and usage type, signed with MainKeys.RSAWrapper, and returns the
            // result of that call.
            return
                CentralHost.tech.PostAccountUsageSigned(
                    DomainId,
                    usageType,
                    MainKeys.RSAWrapper);
        }

        /// <summary>
        /// The header's seven columns match the order of GetCSVUnescaped, so both have to change
        /// together; the values are returned unescaped.
        /// </summary>
        public override string CSVHeader => "DomainName,FriendlyName,MachineName,AccountLeaf,NormalizedUsername,Password,SecondFactor";
        public override List<string> GetCSVUnescaped()
        {
            return [ DomainName,
                 FriendlyName,
                 MachineName,
                 AccountLeaf,
                 NormalizedUserName,
                 Password,
                 SecondFactor ];
        }

        public override string[] GetCredential(Consts.GetWhat getWhat)
        {
            // This check runs before the switch, so a disabling or disabled JIT account returns
            // two empty strings for any request, even one the switch would reject.
            if ((Status == Consts.AccountStatus.jit_disabling) || (Status == Consts.AccountStatus.jit_disable))
            {
                return ["", ""];
            }

            // Element 0 holds the user-name form and element 1 the password; the OTP case puts the
            // code in element 0, and unrecognized values throw.
            return getWhat switch
            {
                Consts.GetWhat.Both => [NormalizedUserName, Password],
                Consts.GetWhat.BothNoDomain => [StripDomainFromUsername(), Password],
                Consts.GetWhat.BothUPN => [GetUPNUsername(), Password],
                Consts.GetWhat.BothSAM => [GetSAMUsername(), Password],
                Consts.GetWhat.UserName => [NormalizedUserName, ""],
                Consts.GetWhat.UserNameUPN => [GetUPNUsername(), ""],
                Consts.GetWhat.UserNameSAM => [GetSAMUsername(), ""],
                Consts.GetWhat.UserNameNoDomain => [StripDomainFromUsername(), ""],
                Consts.GetWhat.Password => ["", Password],
                Consts.GetWhat.OTP => [OTPCode, ""],
                _ => throw new Exception("Called GetCredential with no credentialType."),
            };
        }
    }
}
